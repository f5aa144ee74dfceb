// Stand-in for Rhino's RhinoCommon API: file options and the OBJ and glTF binary readers (namespace Rhino.FileIO).
using System.Buffers.Binary;
using System.Globalization;
using System.Text.Json;
using Rhino.Geometry;

namespace Rhino.FileIO;

/// <summary>
/// FileObj.Read turns the vertex lines of an OBJ file into meshes added to the document, selecting
/// them in import mode. GlbReader pulls the bounds of each mesh primitive from a binary glTF file.
/// </summary>
public sealed class FileReadOptions
{
    public bool ImportMode { get; set; }
}

public sealed class FileObjReadOptions(FileReadOptions readOptions)
{
    public FileReadOptions ReadOptions { get; } = readOptions;
    public bool IgnoreTextures { get; set; }
    public bool DisplayColorFromObjMaterial { get; set; }
}

/// <summary>What WriteFile should include; the stand-in's plain listing honours WriteSelectedObjectsOnly,
/// WriteGeometryOnly and UpdateDocumentPath.</summary>
public sealed class FileWriteOptions : IDisposable
{
    public bool UpdateDocumentPath { get; set; }
    public bool WriteSelectedObjectsOnly { get; set; }
    public bool WriteGeometryOnly { get; set; }
    public bool WriteUserData { get; set; }
    public bool IncludeBitmapTable { get; set; }
    public bool IncludeHistory { get; set; }
    public bool IncludeRenderMeshes { get; set; }
    public bool IncludePreviewImage { get; set; }
    public bool SuppressDialogBoxes { get; set; }

    /// <summary>
    /// This Dispose frees nothing. RhinoCommon's FileWriteOptions wraps a native options object,
    /// and its Dispose releases that object.
    /// </summary>
    public void Dispose()
    {
    }
}

public static class FileObj
{
    /// <summary>Adds one mesh per "o"/"g" group that has "v x y z" lines (or one for the whole file).
    /// In import mode the added meshes become the selection. False, with nothing added, when a vertex
    /// line is malformed or there are no vertices.</summary>
    public static bool Read(string filename, RhinoDoc doc, FileObjReadOptions options)
    {
        string[] lines;
        try { lines = File.ReadAllLines(filename); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }

        var groups = new List<List<Point3d>> { new() };
        // Only "v", "o" and "g" lines count here, so faces, normals and texture coordinates are
        // skipped. Rhino's OBJ import, by contrast, builds its meshes from the "f" face lines.
        // IgnoreTextures and DisplayColorFromObjMaterial are never read.
        foreach (var line in lines)
        {
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            if ((parts[0] == "o" || parts[0] == "g") && groups[^1].Count > 0)
                groups.Add([]);
            else if (parts[0] == "v")
            {
                if (parts.Length < 4 || !TryParse(parts[1], out var x) || !TryParse(parts[2], out var y) || !TryParse(parts[3], out var z))
                    return false;
                groups[^1].Add(new Point3d(x, y, z));
            }
        }
        var meshes = groups.Where(group => group.Count > 0).ToArray();
        if (options.ReadOptions.ImportMode && meshes.Length > 0) doc.Objects.UnselectAll();
        foreach (var vertices in meshes)
        {
            var id = doc.Objects.Add(new Mesh(vertices));
            if (options.ReadOptions.ImportMode) doc.Objects.Select(id);
        }
        return meshes.Length > 0;
    }

    private static bool TryParse(string text, out double value)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
}

/// <summary>Reads the bounds of each mesh primitive of a glTF 2.0 binary (.glb): the POSITION
/// accessor's min/max, or else its float positions in the BIN chunk. Node transforms are not applied.</summary>
internal static class GlbReader
{
    private const uint Magic = 0x46546C67; // "glTF"
    private const uint JsonChunk = 0x4E4F534A; // "JSON"
    private const uint BinChunk = 0x004E4942; // "BIN\0"

    /// <summary>Null when the file is missing or malformed.</summary>
    public static List<BoundingBox>? ReadMeshBounds(string path)
    {
        try
        {
            return Read(File.ReadAllBytes(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
            or InvalidOperationException or KeyNotFoundException or FormatException or ArgumentException
            or IndexOutOfRangeException or OverflowException)
        {
            return null;
        }
    }

    private static List<BoundingBox>? Read(byte[] data)
    {
        if (data.Length < 20 || UInt(data, 0) != Magic || UInt(data, 4) != 2 || UInt(data, 8) > data.Length) return null;
        var length = (int)UInt(data, 8);
        JsonDocument? json = null;
        var bin = ReadOnlyMemory<byte>.Empty;
        for (var offset = 12; offset + 8 <= length;)
        {
            var chunkLength = (int)UInt(data, offset);
            var chunkType = UInt(data, offset + 4);
            if (chunkLength < 0 || offset + 8 + chunkLength > length) return null;
            var chunk = new ReadOnlyMemory<byte>(data, offset + 8, chunkLength);
            if (chunkType == JsonChunk && json is null) json = JsonDocument.Parse(chunk);
            else if (chunkType == BinChunk && bin.IsEmpty) bin = chunk;
            offset += 8 + chunkLength;
        }
        if (json is null) return null;
        using (json)
        {
            var root = json.RootElement;
            var boxes = new List<BoundingBox>();
            if (!root.TryGetProperty("meshes", out var meshes)) return boxes;
            foreach (var mesh in meshes.EnumerateArray())
            {
                foreach (var primitive in mesh.GetProperty("primitives").EnumerateArray())
                {
                    var accessor = root.GetProperty("accessors")[primitive.GetProperty("attributes").GetProperty("POSITION").GetInt32()];
                    var box = accessor.TryGetProperty("min", out var min) && accessor.TryGetProperty("max", out var max)
                        ? new BoundingBox(ToPoint(min), ToPoint(max))
                        : BoundingBox.FromPoints(ReadPositions(root, accessor, bin.Span));
                    if (!box.IsValid) return null;
                    boxes.Add(box);
                }
            }
            return boxes;
        }
    }

    private static IEnumerable<Point3d> ReadPositions(JsonElement root, JsonElement accessor, ReadOnlySpan<byte> bin)
    {
        if (accessor.GetProperty("componentType").GetInt32() != 5126 || accessor.GetProperty("type").GetString() != "VEC3")
            throw new FormatException("POSITION must be float VEC3.");
        var view = root.GetProperty("bufferViews")[accessor.GetProperty("bufferView").GetInt32()];
        if (view.GetProperty("buffer").GetInt32() != 0) throw new FormatException("Only the BIN chunk buffer is read.");
        var start = Optional(view, "byteOffset") + Optional(accessor, "byteOffset");
        var stride = Math.Max(12, Optional(view, "byteStride"));
        var count = accessor.GetProperty("count").GetInt32();
        var points = new Point3d[count];
        for (var i = 0; i < count; i++)
        {
            var at = bin.Slice(start + i * stride, 12);
            points[i] = new Point3d(
                BinaryPrimitives.ReadSingleLittleEndian(at),
                BinaryPrimitives.ReadSingleLittleEndian(at[4..]),
                BinaryPrimitives.ReadSingleLittleEndian(at[8..]));
        }
        return points;
    }

    private static int Optional(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) ? value.GetInt32() : 0;

    private static Point3d ToPoint(JsonElement array) => new(array[0].GetDouble(), array[1].GetDouble(), array[2].GetDouble());

    private static uint UInt(byte[] data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset, 4));
}
