/*
 * Checks the Assets tab: listing generated results, previewing one, saving it to disk, placing a
 * picture or importing a 3D model into the active document, and saving a zipped OBJ package. The
 * first test makes its assets through the Home pages with Generate. The second registers an asset
 * directly through RhinoAgentClient, using a session from CloudClientTests.SignInAsync. File and
 * confirmation dialogs are answered through Headless before the click that opens them.
 */
using System.IO.Compression;
using DaldaRen.RhinoAgent.Cloud;
using Eto.Forms;
using EtoHeadless;
using Rhino.DocObjects;
using Xunit;

namespace DaldaRen.RhinoAgent.Tests;

[Collection(RhinoWindowCollection.Name)]
public class AssetTests
{
    private const string Prompt = "A walnut lounge chair";

    [Fact]
    public async Task LibraryListsResultsNewestFirstThenSavesPlacesAndImportsThem()
    {
        using var rhino = RhinoWindow.Open();
        rhino.SignIn(credits: 20, free3DUses: 1);
        // The image result is made first, so the 3D result is the newest entry in the list.
        Generate(rhino, "Text to Image", "Generate images", "Results ready");
        Generate(rhino, "Text to 3D", "Generate 3D", "3D model ready");
        // CreateTempSubdirectory makes a fresh, uniquely named folder under the temp directory for
        // the saved files.
        var folder = Directory.CreateTempSubdirectory("daldaren-assets-").FullName;

        rhino.Tab("Assets");
        rhino.WaitEnabled("Refresh");
        rhino.Click("Refresh");
        // Three entries are expected: the 3D model, then the two image results.
        rhino.WaitForLabel("DaldaRen assets · 3");
        var list = rhino.Find<ListBox>();
        var items = Headless.OnUi(() => list.Items.Select(item => item.Text).ToArray());
        // Each entry reads kind · prompt · timestamp, where the timestamp is two digit pairs
        // joined by a dash, then an hh:mm-shaped time.
        Assert.Matches($@"^Text to 3D · {Prompt} · \d\d-\d\d \d\d:\d\d$", items[0]);
        Assert.All(items[1..], item => Assert.Matches($@"^Text to Image · {Prompt} · \d\d-\d\d \d\d:\d\d$", item));

        // Index 1 is an image, so Save and Place in Rhino are enabled and Import 3D is not.
        Headless.Pick(list, 1);
        rhino.WaitForLabel("Asset ready");
        Assert.NotNull(Headless.OnUi(() => rhino.Find<ScaledImageView>().Image));
        Assert.Equal((true, true, false), Actions(rhino));
        Headless.AnswerNextFileDialog(Path.Combine(folder, "chair.png"));
        rhino.Click("Save");
        rhino.WaitForLabel("Saved chair.png");
        // Without membership the saved file is the watermarked preview, not the generated image.
        var saved = File.ReadAllBytes(Path.Combine(folder, "chair.png"));
        // The last line of the image label is the server file name, which is used to look up the
        // original asset below.
        var fileName = rhino.Label("Text to Image · image").Split('\n')[^1];
        using (var session = await CloudClientTests.SignInAsync(rhino.Email!, RhinoWindow.Password))
        using (var client = new RhinoAgentClient())
        {
            var original = (await client.ListAssetsAsync(session.Token!)).Single(asset => asset.FileName == fileName);
            Assert.NotEqual(await client.DownloadAsync(original.Url), saved);
        }
        // The saved bytes still start with the PNG signature.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], saved[..4]);

        // The answer is queued before the click, and it puts the picture into the active document.
        Headless.AnswerNextDialog("This Document");
        rhino.Click("Place in Rhino");
        rhino.WaitForLabel("Watermarked preview placed in Rhino");
        // The placed picture is the document's only object, and its material's base-color texture
        // must point at a file that exists.
        var picture = Assert.Single(rhino.Document.Objects);
        Assert.True(File.Exists(rhino.Document.Materials[picture.Attributes.MaterialIndex]!.PhysicallyBased.GetTexture(TextureType.PBR_BaseColor)!.FileName));

        // Index 0 is the 3D model, so Save and Import 3D are enabled and Place in Rhino is not.
        Headless.Pick(list, 0);
        rhino.WaitForLabel("3D asset ready to save or import");
        Assert.Equal((true, false, true), Actions(rhino));
        Headless.AnswerNextFileDialog(Path.Combine(folder, "chair-model.glb"));
        rhino.Click("Save");
        rhino.WaitForLabel("Saved chair-model.glb · Ready for Rhino import");
        // The saved .glb begins with the four-byte glTF magic.
        Assert.Equal("glTF"u8.ToArray(), File.ReadAllBytes(Path.Combine(folder, "chair-model.glb"))[..4]);

        Headless.AnswerNextDialog("This Document");
        rhino.Click("Import 3D");
        // The status also reports how long the download took, which the next line checks for.
        rhino.WaitForLabel($"{Prompt} · Imported 1 object(s)");
        Assert.Contains("· Download 00:", rhino.Label($"{Prompt} · Imported"));
        // The imported model is added after the picture, so the count is 2 and Last() is the
        // model.
        Assert.Equal(2, rhino.Document.Objects.Count);
        var viewport = rhino.Document.Views.ActiveView!.ActiveViewport;
        Assert.Equal("Rendered", viewport.DisplayMode.EnglishName);
        var model = rhino.Document.Objects.Last().Geometry.GetBoundingBox(true);
        // Importing switches the viewport to Rendered and centers the camera target's X and Y on
        // the model's bounding box.
        Assert.Equal(((model.Min.X + model.Max.X) / 2, (model.Min.Y + model.Max.Y) / 2), (viewport.CameraTarget.X, viewport.CameraTarget.Y));

        rhino.Tab("Me");
        rhino.Click("Sign out");
        rhino.Tab("Assets");
        Assert.True(rhino.Shows("Sign in to view generated assets"));
        // After sign-out the list is emptied, not just hidden.
        Assert.Empty(Headless.OnUi(() => list.Items.ToArray()));
    }

    [Fact]
    public async Task ZippedObjPackageIsSavedAsAFolderWithItsMaterialAndTexture()
    {
        using var rhino = RhinoWindow.Open();
        rhino.SignIn();
        var folder = Directory.CreateTempSubdirectory("daldaren-assets-").FullName;
        // model.obj names model.mtl, which in turn names texture.png, so the three files make one
        // package.
        var files = new Dictionary<string, byte[]>
        {
            ["model.obj"] = "mtllib model.mtl\nv 0 0 0\nv 1 0 0\nv 0 1 0\nusemtl wood\nf 1 2 3\n"u8.ToArray(),
            ["model.mtl"] = "newmtl wood\nmap_Kd texture.png\n"u8.ToArray(),
            ["texture.png"] = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==")
        };
        var zip = Path.Combine(folder, "legacy-chair.zip");
        // Each entry stream is disposed before the next entry is created, and the archive is
        // closed before the upload.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var (name, bytes) in files)
            {
                using var entry = archive.CreateEntry(name).Open();
                entry.Write(bytes);
            }
        using (var session = await CloudClientTests.SignInAsync(rhino.Email!, RhinoWindow.Password))
        using (var client = new RhinoAgentClient())
            await client.RegisterAssetAsync(session.Token!, "legacy-chair", "model3d", await session.Upload3DSourceAsync(zip, CancellationToken.None),
                "application/zip", "legacy-chair.zip", "zip", "Image to 3D", "Legacy chair", "legacy-1", null);

        rhino.Tab("Assets");
        rhino.WaitForLabel("DaldaRen assets · 1");
        Headless.Pick(rhino.Find<ListBox>(), 0);
        // Saving as chair.obj writes the package into a folder named after the file stem.
        Headless.AnswerNextFileDialog(Path.Combine(folder, "chair.obj"));
        rhino.Click("Save");
        rhino.WaitForLabel("Saved chair.obj with material and textures · Ready for Rhino import");

        var package = Path.Combine(folder, "chair");
        // Only the .obj is renamed; model.mtl and texture.png keep their names, which matches the
        // mtllib line the .obj still contains. Order() makes the comparison independent of the
        // order the directory lists its files in.
        Assert.Equal(["chair.obj", "model.mtl", "texture.png"], Directory.GetFiles(package).Select(Path.GetFileName).Order());
        // All three files must be copied byte for byte, with no rewriting.
        Assert.Equal(files["model.obj"], File.ReadAllBytes(Path.Combine(package, "chair.obj")));
        Assert.Equal(files["model.mtl"], File.ReadAllBytes(Path.Combine(package, "model.mtl")));
        Assert.Equal(files["texture.png"], File.ReadAllBytes(Path.Combine(package, "texture.png")));
    }

    /// <summary>
    /// Opens the card's page from Home, types the shared prompt, queues "Yes" for the confirmation
    /// dialog, then clicks and waits for the done label.
    /// </summary>
    private static void Generate(RhinoWindow rhino, string card, string button, string done)
    {
        rhino.Tab("Home");
        rhino.Click(card);
        rhino.TypeInto<TextArea>(_ => true, Prompt);
        Headless.AnswerNextDialog("Yes");
        rhino.Click(button);
        rhino.WaitForLabel(done);
    }

    /// <summary>
    /// Reads each button's Enabled state on the UI thread, so the tuple reflects the current state
    /// of the window.
    /// </summary>
    private static (bool Save, bool Place, bool Import) Actions(RhinoWindow rhino)
    {
        bool Enabled(string text) => Headless.OnUi(() => rhino.Find<Button>(button => button.Text == text).Enabled);
        return (Enabled("Save"), Enabled("Place in Rhino"), Enabled("Import 3D"));
    }
}
