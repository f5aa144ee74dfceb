// Stand-in for Rhino's RhinoCommon API: a document's object, layer, material and view tables (namespace Rhino.DocObjects.Tables).
using System.Collections;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables;

public sealed class ObjectTable : IEnumerable<RhinoObject>
{
    private readonly RhinoDoc _document;
    private readonly List<RhinoObject> _objects = [];

    internal ObjectTable(RhinoDoc document) => _document = document;

    public int Count => _objects.Count;

    /// <summary>Stand-in helper: adds an object (on the given attributes' layer, else the Default layer) and returns its id.</summary>
    public Guid Add(GeometryBase geometry, ObjectAttributes? attributes = null)
    {
        var item = new RhinoObject(geometry, attributes?.Duplicate() ?? new ObjectAttributes());
        _objects.Add(item);
        _document.Changed(() => _objects.Remove(item));
        return item.Id;
    }

    public RhinoObject? FindId(Guid id) => _objects.FirstOrDefault(item => item.Id == id);

    /// <summary>The selected objects; lights only when <paramref name="includeLights"/> (the stand-in has no grips).</summary>
    public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips)
        => _objects.Where(item => item.IsSelected && (includeLights || item.ObjectType != ObjectType.Light)).ToArray();

    public bool Select(Guid objectId)
    {
        var item = FindId(objectId);
        if (item is null) return false;
        item.IsSelected = true;
        return true;
    }

    /// <summary>Returns how many objects were selected before.</summary>
    public int UnselectAll()
    {
        var selected = _objects.Where(item => item.IsSelected).ToArray();
        foreach (var item in selected) item.IsSelected = false;
        return selected.Length;
    }

    public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
    {
        var item = FindId(objectId);
        if (item is null) return false;
        var previous = item.Attributes;
        item.Attributes = newAttributes.Duplicate();
        _document.Changed(() => item.Attributes = previous);
        return true;
    }

    /// <summary>Adds a width x height rectangle on <paramref name="plane"/> (its origin is the lower-left
    /// corner) with a material showing the picture. Guid.Empty when the texture file does not exist.</summary>
    public Guid AddPictureFrame(Plane plane, string texturePath, bool asMesh, double width, double height, bool selfIllumination, bool embedBitmap)
    {
        if (!File.Exists(texturePath) || !(width > 0) || !(height > 0)) return Guid.Empty;
        Point3d[] corners = [plane.PointAt(0, 0), plane.PointAt(width, 0), plane.PointAt(width, height), plane.PointAt(0, height)];
        var material = new Material { Name = Path.GetFileNameWithoutExtension(texturePath) };
        material.ToPhysicallyBased();
        material.PhysicallyBased.SetTexture(new Texture { FileName = Path.GetFullPath(texturePath) }, TextureType.PBR_BaseColor);
        var attributes = new ObjectAttributes
        {
            MaterialIndex = _document.Materials.Add(material),
            MaterialSource = ObjectMaterialSource.MaterialFromObject
        };
        return Add(asMesh ? new Mesh(corners) : Brep.CreatePlanar(corners), attributes);
    }

    public IEnumerator<RhinoObject> GetEnumerator() => _objects.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class LayerTable
{
    private readonly RhinoDoc _document;
    private readonly List<Layer> _layers = [];

    internal LayerTable(RhinoDoc document) => _document = document;

    public int Count => _layers.Count;

    /// <summary>Null for an index outside the table.</summary>
    public Layer? this[int index] => index >= 0 && index < _layers.Count ? _layers[index] : null;

    /// <summary>Stand-in helper: adds a layer by full path ("Parent::Child") and returns its index, or
    /// the index of the existing layer with that path.</summary>
    public int Add(string fullPath)
    {
        var existing = _layers.FindIndex(layer => layer.FullPath.Equals(fullPath, StringComparison.OrdinalIgnoreCase));
        if (existing >= 0) return existing;
        var layer = new Layer(_layers.Count, fullPath);
        _layers.Add(layer);
        _document.Changed(() => _layers.Remove(layer));
        return layer.Index;
    }
}

public sealed class MaterialTable
{
    private readonly RhinoDoc _document;
    private readonly List<Material> _materials = [];

    internal MaterialTable(RhinoDoc document) => _document = document;

    public int Count => _materials.Count;

    /// <summary>Null for an index outside the table.</summary>
    public Material? this[int index] => index >= 0 && index < _materials.Count ? _materials[index] : null;

    /// <summary>Adds the material and returns its index.</summary>
    public int Add(Material material)
    {
        _materials.Add(material);
        _document.Changed(() => _materials.Remove(material));
        return _materials.Count - 1;
    }
}

public sealed class ViewTable
{
    internal ViewTable(RhinoDoc document) => ActiveView = new RhinoView(document, "Top");

    /// <summary>The document's only view.</summary>
    public RhinoView? ActiveView { get; }

    /// <summary>Nothing is on screen; a capture draws the document as it is when taken.</summary>
    public void Redraw()
    {
    }
}
