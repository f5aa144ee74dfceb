using System.Text;
using Eto.Forms;
using EtoHeadless;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace DaldaRen.RhinoAgent.Tests;

/// <summary>
/// These tests share one Rhino window collection, so they never run in parallel.
/// </summary>
[Collection(RhinoWindowCollection.Name)]
public class DocumentJobTests
{
    [Fact]
    public void CurrentSelectionFollowsRhinosSelection()
    {
        Guid brep = default, mesh = default;
        using var rhino = RhinoWindow.Open(document =>
        {
            brep = document.Objects.Add(Brep.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(10, 20, 30))));
            // A nested layer, so the summary must show the full "Site::Trees" path.
            mesh = document.Objects.Add(Mesh.CreateFromBox(new BoundingBox(new Point3d(-5, 1, 2), new Point3d(1, 2, 3.25))),
                new ObjectAttributes { LayerIndex = document.Layers.Add("Site::Trees") });
        });
        rhino.Click("Import 3D Model");
        Assert.Equal("No objects selected.", Selection(rhino));

        // Selection changes run on the UI thread and the summary updates later, so the test waits
        // instead of reading it at once.
        Headless.OnUi(() => { rhino.Document.Objects.Select(brep); rhino.Document.Objects.Select(mesh); });
        rhino.WaitFor(() => Selection(rhino) != "No objects selected.", "the selection summary");
        // The box is the union of both objects: the mesh gives x -5, the brep gives y 0, z 0 and
        // the whole maximum (10, 20, 30).
        Assert.Equal("Objects: 2\nTypes: Brep: 1, Mesh: 1\nLayers: Default, Site::Trees\nBounding box: (-5, 0, 0) – (10, 20, 30)\nUnits: Millimeters", Selection(rhino));

        Headless.OnUi(() => rhino.Document.Objects.UnselectAll());
        rhino.WaitFor(() => Selection(rhino) == "No objects selected.", "the emptied selection");
    }

    [Fact]
    public void ImportsGlbAndObjInOneUndoStepAndRefusesOtherFiles()
    {
        using var rhino = RhinoWindow.Open();
        var folder = Directory.CreateTempSubdirectory("daldaren-import-").FullName;
        var glb = WriteGlb(Path.Combine(folder, "chair.glb"));
        var obj = Path.Combine(folder, "table.obj");
        // Two "o" groups make two objects. Their points span (0,0,-3) to (4,2,1), so the view is
        // framed on (2, 1, -1).
        File.WriteAllText(obj, "o top\nv 0 0 0\nv 4 2 1\no leg\nv 1 1 -3\nv 1.5 1.5 0\n");
        var text = Path.Combine(folder, "notes.txt");
        File.WriteAllText(text, "not a model");
        rhino.Click("Import 3D Model");

        // The GLB points span (0,0,0) to (2,3,4), which gives the center (1, 1.5, 2).
        foreach (var (path, center) in new[] { (glb, new Point3d(1, 1.5, 2)), (obj, new Point3d(2, 1, -1)) })
        {
            Headless.AnswerNextFileDialog(path);
            Headless.AnswerNextDialog("Yes");
            rhino.Click("Import GLB / OBJ");
            Assert.StartsWith("Imported 2 object(s) in ", rhino.Label("Imported "));
            Assert.Contains(Path.GetFileName(path), Headless.ShownDialogs[^1].Text);
            Assert.Equal(2, rhino.Document.Objects.Count);
            Assert.Equal(center, rhino.Document.Views.ActiveView!.ActiveViewport.CameraTarget);
            Assert.StartsWith("Objects: 2\nTypes: Mesh: 2\n", Selection(rhino));
            // One undo must remove both imported objects, leaving the document empty for the next
            // file.
            Assert.True(Headless.OnUi(rhino.Document.Undo));
            Assert.Equal(0, rhino.Document.Objects.Count);
        }

        Headless.AnswerNextFileDialog(text);
        Headless.AnswerNextDialog("Yes");
        rhino.Click("Import GLB / OBJ");
        // A file other than GLB or OBJ is refused even though the prompt is answered Yes.
        Assert.True(rhino.Shows("Choose a GLB or OBJ file."));

        Headless.AnswerNextFileDialog(glb);
        // Answering No cancels the import and adds nothing.
        Headless.AnswerNextDialog("No");
        rhino.Click("Import GLB / OBJ");
        Assert.True(rhino.Shows("Import cancelled"));
        Assert.Equal(0, rhino.Document.Objects.Count);
    }

    [Fact]
    public void PbrMaterialAppliesItsMapsToTheSelectionInOneUndoStep()
    {
        // Only objects 0 and 2 get selected; object 1 must end up without the material.
        Guid[] ids = [];
        using var rhino = RhinoWindow.Open(document => ids =
        [
            document.Objects.Add(Brep.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(1, 1, 1)))),
            document.Objects.Add(Brep.CreateFromBox(new BoundingBox(new Point3d(2, 0, 0), new Point3d(3, 1, 1)))),
            document.Objects.Add(Brep.CreateFromBox(new BoundingBox(new Point3d(4, 0, 0), new Point3d(5, 1, 1))))
        ]);
        var folder = Directory.CreateTempSubdirectory("daldaren-maps-").FullName;
        string Map(string name, int size)
        {
            var path = Path.Combine(folder, name + ".png");
            Headless.OnUi(() => { using var bitmap = new Eto.Drawing.Bitmap(size, size, Eto.Drawing.PixelFormat.Format32bppRgba); bitmap.Save(path, Eto.Drawing.ImageFormat.Png); });
            return path;
        }
        rhino.Click("PBR Material");
        Button Apply() => rhino.Find<Button>(button => button.Text == "Apply to selection");

        Headless.AnswerNextFileDialog(Map("oak-normal", 8));
        rhino.Click("Normal");
        Headless.AnswerNextFileDialog(Map("oak-rough", 8));
        rhino.Click("Roughness");
        Headless.OnUi(() => { rhino.Document.Objects.Select(ids[0]); rhino.Document.Objects.Select(ids[2]); });
        // Lets pending UI updates run. Apply stays off because no base color or name has been
        // given yet.
        Headless.Run(TimeSpan.FromSeconds(0.7));
        Assert.False(Apply().Enabled);

        Headless.AnswerNextFileDialog(Map("oak-color", 24));
        rhino.Click("Base Color");
        // The chosen base color shows as a 24x24 preview.
        Assert.Contains("(image 24x24)", Headless.Dump(rhino.Window));
        rhino.TypeInto<TextBox>(box => box.PlaceholderText == "Material name", "Oak");
        Assert.True(Apply().Enabled);
        rhino.Click("Apply to selection");
        Assert.True(rhino.Shows("Applied “Oak” to 2 object(s). Undo restores the previous assignment."));

        var document = rhino.Document;
        var material = document.Materials[document.Materials.Count - 1]!;
        Assert.Equal("Oak", material.Name);
        string? Slot(TextureType slot) => Path.GetFileName(material.PhysicallyBased.GetTexture(slot)?.FileName);
        // Stored file names come from the slot, not from the picked files. The normal map goes to
        // the Bump slot, and the metallic slot stays empty.
        Assert.Equal(["base-color.png", "normal.png", "roughness.png", null], new[] { TextureType.PBR_BaseColor, TextureType.Bump, TextureType.PBR_Roughness, TextureType.PBR_Metallic }.Select(Slot));
        Assert.Equal(new[] { true, false, true }, ids.Select(id => document.Objects.FindId(id)!.Attributes.MaterialIndex == document.Materials.Count - 1));

        Assert.True(Headless.OnUi(document.Undo));
        // One undo removes the new material and every assignment, putting each object back on -1.
        Assert.Equal(0, document.Materials.Count);
        Assert.All(ids, id => Assert.Equal(-1, document.Objects.FindId(id)!.Attributes.MaterialIndex));

        Headless.OnUi(() => document.Objects.UnselectAll());
        // Apply must also turn off when the selection empties.
        rhino.WaitFor(() => !Apply().Enabled, "Apply turning off without a selection");
    }

    private static string Selection(RhinoWindow rhino) => Headless.OnUi(() => rhino.Find<TextArea>().Text);

    /// <summary>A glTF binary with two meshes sharing one POSITION accessor (min/max given) over a BIN chunk.</summary>
    private static string WriteGlb(string path)
    {
        // Three points of 12 bytes each make the 36-byte buffer that the JSON declares.
        float[] points = [0, 0, 0, 2, 3, 4, 1, 1, 1];
        var bin = new byte[points.Length * 4];
        Buffer.BlockCopy(points, 0, bin, 0, bin.Length);
        var json = """{"asset":{"version":"2.0"},"buffers":[{"byteLength":36}],"bufferViews":[{"buffer":0,"byteLength":36}],"accessors":[{"bufferView":0,"componentType":5126,"count":3,"type":"VEC3","min":[0,0,0],"max":[2,3,4]}],"meshes":[{"primitives":[{"attributes":{"POSITION":0}}]},{"primitives":[{"attributes":{"POSITION":0}}]}]}""";
        // The JSON chunk must be a multiple of four bytes long, so it is padded with spaces; in
        // ASCII the character count equals the byte count.
        var jsonBytes = Encoding.UTF8.GetBytes(json.PadRight((json.Length + 3) / 4 * 4));
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write(0x46546C67u);
        writer.Write(2u);
        // Total length = the 12-byte header + two 8-byte chunk headers + both chunk payloads.
        writer.Write((uint)(12 + 8 + jsonBytes.Length + 8 + bin.Length));
        writer.Write((uint)jsonBytes.Length);
        writer.Write(0x4E4F534Au);
        writer.Write(jsonBytes);
        writer.Write((uint)bin.Length);
        writer.Write(0x004E4942u);
        writer.Write(bin);
        return path;
    }
}
