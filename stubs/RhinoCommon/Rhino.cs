// Stand-in for Rhino's RhinoCommon API: documents, the application and unit conversion (namespace Rhino).
using System.Reflection;
using System.Text.Json;
using Rhino.Commands;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.PlugIns;

namespace Rhino;

public enum UnitSystem
{
    None, Microns, Millimeters, Centimeters, Meters, Kilometers, Microinches, Mils, Inches, Feet, Yards, Miles,
    CustomUnits, Angstroms, Nanometers, Decimeters, Dekameters, Hectometers, Megameters, Gigameters,
    PrinterPoints, PrinterPicas, NauticalMiles, AstronomicalUnits, LightYears, Parsecs
}

public static class RhinoMath
{
    /// <summary>The factor that turns a length in <paramref name="from"/> into <paramref name="to"/>
    /// (e.g. Millimeters to Centimeters gives 0.1). None and CustomUnits scale by 1.</summary>
    public static double UnitScale(UnitSystem from, UnitSystem to)
    {
        if (from == to || IsUnitless(from) || IsUnitless(to)) return 1;
        return Meters(from) / Meters(to);
    }

    private static bool IsUnitless(UnitSystem units) => units is UnitSystem.None or UnitSystem.CustomUnits;

    private static double Meters(UnitSystem units) => units switch
    {
        UnitSystem.Angstroms => 1e-10,
        UnitSystem.Nanometers => 1e-9,
        UnitSystem.Microns => 1e-6,
        UnitSystem.Millimeters => 1e-3,
        UnitSystem.Centimeters => 1e-2,
        UnitSystem.Decimeters => 0.1,
        UnitSystem.Meters => 1,
        UnitSystem.Dekameters => 10,
        UnitSystem.Hectometers => 100,
        UnitSystem.Kilometers => 1e3,
        UnitSystem.Megameters => 1e6,
        UnitSystem.Gigameters => 1e9,
        UnitSystem.Microinches => 0.0254e-6,
        UnitSystem.Mils => 0.0254e-3,
        UnitSystem.Inches => 0.0254,
        UnitSystem.Feet => 0.3048,
        UnitSystem.Yards => 0.9144,
        UnitSystem.Miles => 1609.344,
        UnitSystem.PrinterPoints => 0.0254 / 72,
        UnitSystem.PrinterPicas => 0.0254 / 6,
        UnitSystem.NauticalMiles => 1852,
        UnitSystem.AstronomicalUnits => 1.495978707e11,
        UnitSystem.LightYears => 9.4607304725808e15,
        UnitSystem.Parsecs => 3.0856775814913673e16,
        _ => 1
    };
}

public sealed class DocumentEventArgs : EventArgs
{
    internal DocumentEventArgs(RhinoDoc? document) => Document = document;

    public RhinoDoc? Document { get; }
}

public sealed class RhinoDoc
{
    private static readonly List<RhinoDoc> OpenDocuments = [];
    private static uint s_nextSerialNumber = 1;
    private static RhinoDoc? s_activeDoc;

    private readonly Stack<UndoRecord> _undoRecords = new();
    private UndoRecord? _openUndoRecord;
    private uint _nextUndoSerialNumber = 1;

    private RhinoDoc(string name, UnitSystem units)
    {
        RuntimeSerialNumber = s_nextSerialNumber++;
        Name = name;
        ModelUnitSystem = units;
        Objects = new ObjectTable(this);
        Layers = new LayerTable(this);
        Materials = new MaterialTable(this);
        Views = new ViewTable(this);
        Layers.Add("Default");
        Modified = false;
    }

    public static event EventHandler<DocumentEventArgs>? ActiveDocumentChanged;

    public static RhinoDoc? ActiveDoc => s_activeDoc;

    /// <summary>Stand-in helper: opens a new, unmodified document with a "Default" layer and makes it active.</summary>
    public static RhinoDoc Create(string? name = null, UnitSystem units = UnitSystem.Millimeters)
    {
        var document = new RhinoDoc(name ?? "", units);
        OpenDocuments.Add(document);
        document.Activate();
        return document;
    }

    /// <summary>Null for an unknown or closed document.</summary>
    public static RhinoDoc? FromRuntimeSerialNumber(uint serialNumber)
        => OpenDocuments.FirstOrDefault(document => document.RuntimeSerialNumber == serialNumber);

    public uint RuntimeSerialNumber { get; }
    public string Name { get; private set; }
    /// <summary>"" until the document is written with UpdateDocumentPath.</summary>
    public string Path { get; private set; } = "";
    public bool Modified { get; set; }
    public bool IsClosed { get; private set; }
    public UnitSystem ModelUnitSystem { get; set; }
    public double ModelAbsoluteTolerance { get; set; } = 0.001;
    public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180;
    public ObjectTable Objects { get; }
    public LayerTable Layers { get; }
    public MaterialTable Materials { get; }
    public ViewTable Views { get; }

    /// <summary>Stand-in helper: makes this document the active one (raises ActiveDocumentChanged when it changes).</summary>
    public void Activate()
    {
        if (IsClosed) throw new InvalidOperationException("The document is closed.");
        SetActive(this);
    }

    /// <summary>Stand-in helper: closes the document; when it was active, no document is active afterwards.</summary>
    public void Close()
    {
        if (IsClosed) return;
        IsClosed = true;
        OpenDocuments.Remove(this);
        if (s_activeDoc == this) SetActive(null);
    }

    internal static void CloseAll()
    {
        foreach (var document in OpenDocuments.ToArray()) document.Close();
    }

    private static void SetActive(RhinoDoc? document)
    {
        if (s_activeDoc == document) return;
        s_activeDoc = document;
        ActiveDocumentChanged?.Invoke(null, new DocumentEventArgs(document));
    }

    /// <summary>Opens an undo record; returns 0 when one is already open.</summary>
    public uint BeginUndoRecord(string description)
    {
        if (_openUndoRecord is not null) return 0;
        _openUndoRecord = new UndoRecord(_nextUndoSerialNumber++, description);
        return _openUndoRecord.SerialNumber;
    }

    public bool EndUndoRecord(uint undoRecordSerialNumber)
    {
        if (_openUndoRecord is null || _openUndoRecord.SerialNumber != undoRecordSerialNumber) return false;
        _undoRecords.Push(_openUndoRecord);
        _openUndoRecord = null;
        return true;
    }

    /// <summary>Stand-in helper: reverts the changes of the last closed undo record; false when there is none.</summary>
    public bool Undo()
    {
        if (_openUndoRecord is not null || !_undoRecords.TryPop(out var record)) return false;
        for (var i = record.Reverts.Count - 1; i >= 0; i--) record.Reverts[i]();
        Modified = true;
        return true;
    }

    /// <summary>Every change goes through here: it marks the document modified and, inside an undo
    /// record, remembers how to revert it.</summary>
    internal void Changed(Action revert)
    {
        Modified = true;
        _openUndoRecord?.Reverts.Add(revert);
    }

    /// <summary>Reads a glTF binary (.glb) or an OBJ file; adds one mesh object per mesh in the file,
    /// and the added objects become the selection. False, with nothing added, for a malformed or unsupported file.</summary>
    public bool Import(string filePath)
    {
        if (System.IO.Path.GetExtension(filePath).Equals(".obj", StringComparison.OrdinalIgnoreCase))
            return FileObj.Read(filePath, this, new FileObjReadOptions(new FileReadOptions { ImportMode = true }));
        var boxes = GlbReader.ReadMeshBounds(filePath);
        if (boxes is null || boxes.Count == 0) return false;
        Objects.UnselectAll();
        foreach (var box in boxes) Objects.Select(Objects.Add(Geometry.Mesh.CreateFromBox(box)));
        return true;
    }

    /// <summary>Writes the document as a JSON listing of its layers, materials and objects.</summary>
    public bool WriteFile(string path, FileWriteOptions options)
    {
        var objects = options.WriteSelectedObjectsOnly ? Objects.Where(item => item.IsSelected) : Objects;
        var content = new
        {
            format = "RhinoCommon stand-in document",
            name = options.UpdateDocumentPath ? System.IO.Path.GetFileName(path) : Name,
            units = ModelUnitSystem.ToString(),
            layers = options.WriteGeometryOnly ? null : Enumerable.Range(0, Layers.Count).Select(i => Layers[i]!.FullPath).ToArray(),
            materials = options.WriteGeometryOnly ? null : Enumerable.Range(0, Materials.Count).Select(i => Materials[i]!.Name).ToArray(),
            objects = objects.Select(item =>
            {
                var box = item.Geometry.GetBoundingBox(true);
                return new
                {
                    id = item.Id,
                    type = item.ObjectType.ToString(),
                    layer = options.WriteGeometryOnly ? (int?)null : item.Attributes.LayerIndex,
                    material = options.WriteGeometryOnly ? (int?)null : item.Attributes.MaterialIndex,
                    min = new[] { box.Min.X, box.Min.Y, box.Min.Z },
                    max = new[] { box.Max.X, box.Max.Y, box.Max.Z }
                };
            }).ToArray()
        };
        try
        {
            File.WriteAllText(path, JsonSerializer.Serialize(content, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
        if (options.UpdateDocumentPath)
        {
            Path = System.IO.Path.GetFullPath(path);
            Name = System.IO.Path.GetFileName(path);
        }
        if (!options.WriteSelectedObjectsOnly) Modified = false;
        return true;
    }

    private sealed record UndoRecord(uint SerialNumber, string Description)
    {
        public List<Action> Reverts { get; } = [];
    }
}

public static class RhinoApp
{
    private static readonly List<PlugIn> PlugIns = [];
    private static readonly List<Command> Commands = [];

    public static event EventHandler? Closing;

    public static void WriteLine(string message) => Console.WriteLine(message);

    /// <summary>Runs "_-New _None" (a new, empty, active document) or the English name of a loaded
    /// plug-in's command (prefixes "_", "-" and "!" are ignored). False for anything else.</summary>
    public static bool RunScript(string script, bool echo)
    {
        if (echo) WriteLine(script);
        var words = script.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(word => word.TrimStart('_', '-', '!'))
            .ToArray();
        if (words.Length == 0) return false;
        if (words[0].Equals("New", StringComparison.OrdinalIgnoreCase))
        {
            if (words.Length > 2 || (words.Length == 2 && !words[1].Equals("None", StringComparison.OrdinalIgnoreCase)))
                return false;
            RhinoDoc.Create();
            return true;
        }
        var command = Commands.FirstOrDefault(item => item.EnglishName.Equals(words[0], StringComparison.OrdinalIgnoreCase));
        var document = RhinoDoc.ActiveDoc;
        if (command is null || words.Length > 1 || document is null) return false;
        return command.Run(document, RunMode.Interactive) == Result.Success;
    }

    /// <summary>Stand-in helper: constructs the assembly's plug-in, calls its OnLoad (throws with its
    /// error message unless it succeeds) and registers every concrete command in the assembly.</summary>
    public static PlugIn LoadPlugIn(Assembly assembly)
    {
        var plugInType = assembly.GetTypes().SingleOrDefault(type => type.IsSubclassOf(typeof(PlugIn)) && !type.IsAbstract)
            ?? throw new InvalidOperationException($"{assembly.GetName().Name} contains no plug-in class.");
        if (PlugIns.Any(item => item.GetType() == plugInType))
            throw new InvalidOperationException($"{plugInType.Name} is already loaded.");
        var plugIn = (PlugIn)Activator.CreateInstance(plugInType, nonPublic: true)!;
        var errorMessage = "";
        var code = plugIn.Load(ref errorMessage);
        if (code != LoadReturnCode.Success)
            throw new InvalidOperationException($"{plugInType.Name} did not load ({code}): {errorMessage}");
        PlugIns.Add(plugIn);
        foreach (var type in assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(Command)) && !type.IsAbstract))
            Commands.Add((Command)Activator.CreateInstance(type, nonPublic: true)!);
        return plugIn;
    }

    /// <summary>Stand-in helper: closes the host. Raises Closing, shuts the loaded plug-ins down (and
    /// forgets them and their commands), then closes every document.</summary>
    public static void Close()
    {
        Closing?.Invoke(null, EventArgs.Empty);
        var plugIns = PlugIns.ToArray();
        PlugIns.Clear();
        Commands.Clear();
        foreach (var plugIn in plugIns) plugIn.Shutdown();
        RhinoDoc.CloseAll();
    }
}
