// Stand-in for Rhino's RhinoCommon API: document objects, attributes, layers and materials (namespace Rhino.DocObjects).
using Rhino.Geometry;

namespace Rhino.DocObjects;

public enum ObjectType
{
    None, Point, PointSet, Curve, Surface, Brep, Mesh, Light, Annotation, InstanceReference, Hatch, Extrusion, SubD, Unknown
}

public enum ObjectMaterialSource { MaterialFromLayer, MaterialFromObject, MaterialFromParent }

public enum TextureType { PBR_BaseColor, Bump, PBR_Roughness, PBR_Metallic, PBR_AmbientOcclusion }

public sealed class RhinoObject
{
    internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
    {
        Geometry = geometry;
        Attributes = attributes;
    }

    public Guid Id { get; } = Guid.NewGuid();
    public GeometryBase Geometry { get; }
    public ObjectType ObjectType => Geometry.ObjectType;
    /// <summary>Change it through ObjectTable.ModifyAttributes with a duplicate, so the change can be undone.</summary>
    public ObjectAttributes Attributes { get; internal set; }
    public bool IsSelected { get; internal set; }
}

public sealed class ObjectAttributes
{
    public int LayerIndex { get; set; }
    /// <summary>-1 until a material is assigned.</summary>
    public int MaterialIndex { get; set; } = -1;
    public ObjectMaterialSource MaterialSource { get; set; } = ObjectMaterialSource.MaterialFromLayer;

    public ObjectAttributes Duplicate() => (ObjectAttributes)MemberwiseClone();
}

public sealed class Layer
{
    internal Layer(int index, string fullPath)
    {
        Index = index;
        FullPath = fullPath;
    }

    public int Index { get; }
    /// <summary>For example "Default" or "Parent::Child".</summary>
    public string FullPath { get; }
}

public sealed class Texture
{
    public string FileName { get; set; } = "";
}

public sealed class Material
{
    public string Name { get; set; } = "";
    public bool IsPhysicallyBased { get; private set; }
    public PhysicallyBasedMaterial PhysicallyBased { get; } = new();

    public void ToPhysicallyBased() => IsPhysicallyBased = true;
}

public sealed class PhysicallyBasedMaterial
{
    private readonly Dictionary<TextureType, Texture> _textures = [];

    /// <summary>False, leaving the slot unchanged, for a texture without a file name.</summary>
    public bool SetTexture(Texture texture, TextureType which)
    {
        if (string.IsNullOrWhiteSpace(texture.FileName)) return false;
        _textures[which] = new Texture { FileName = texture.FileName };
        return true;
    }

    /// <summary>Stand-in helper: the texture in a slot, or null when the slot is empty.</summary>
    public Texture? GetTexture(TextureType which) => _textures.GetValueOrDefault(which);

    /// <summary>The stand-in keeps only the PBR slots, so there are no legacy fields to bring in step.</summary>
    public void SynchronizeLegacyMaterial()
    {
    }
}
