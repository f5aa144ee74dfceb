/*
 * Drives the plug-in window through a full generation flow for each kind of job (sketch rendering,
 * image to 3D, text to 3D, and a refused generation), clicking and reading the texts a user sees.
 * Each test opens a window with RhinoWindow.Open, signs in with a granted balance, and answers
 * every confirmation with Headless.AnswerNextDialog before the click that raises it. Results are
 * checked in three places: in the window's labels and preview, in the Rhino document's objects,
 * and in the services host's credits and task status. Most tests end by confirming in the Assets
 * tab that the job was recorded.
 */
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;
using EtoHeadless;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace DaldaRen.RhinoAgent.Tests;

[Collection(RhinoWindowCollection.Name)]
public class GenerationTests
{
    /// <summary>
    /// Typed as the text-to-3D prompt, and also used to match the history entry that the job leaves
    /// in Assets.
    /// </summary>
    private const string Chair = "A walnut lounge chair";

    [Fact]
    public void RenderCapturesRendersSwitchesSavesPlacesAndCancels()
    {
        // AddBox gives the view a 40 × 20 × 15 box, so the capture and the render have something
        // to show.
        using var rhino = RhinoWindow.Open(AddBox);
        rhino.SignIn(credits: 10);
        rhino.Tab("Home");
        rhino.Click("Sketch Rendering");
        // The answer is queued before the click because the click raises a confirmation that must
        // be answered for the flow to go on.
        Headless.AnswerNextDialog("Yes");
        rhino.Click("Capture Current View");
        // The capture's flow ends (and Render turns on) after the asset list reloads.
        rhino.WaitEnabled("Render with DaldaRen");
        Assert.True(rhino.Shows("Capture saved to DaldaRen assets and ready for AI Render"));
        // The pixel at (400, 300) of the preview is kept so that later steps can tell which image
        // the preview holds.
        var capture = PreviewPixel(rhino);

        rhino.TypeInto<TextArea>(_ => true, "Warm evening light, oak floor");
        Headless.Pick(rhino.Find<DropDown>(), "V3");
        Headless.AnswerNextDialog("Yes");
        rhino.Click("Render with DaldaRen");
        rhino.WaitForLabel("Render ready · Saved to Assets");
        var result = PreviewPixel(rhino);
        // The render must change that pixel; otherwise the Show Capture and Show Result checks
        // below could not tell the two images apart.
        Assert.NotEqual(capture, result);
        rhino.Click("Show Capture");
        Assert.True(rhino.Shows("Captured Rhino view") && PreviewPixel(rhino) == capture);
        rhino.Click("Show Result");
        Assert.True(rhino.Shows("DaldaRen render result") && PreviewPixel(rhino) == result);

        // Each run gets a new temporary folder, so the fixed name render.png cannot meet a file
        // left by an earlier run.
        var png = Path.Combine(Directory.CreateTempSubdirectory().FullName, "render.png");
        Headless.AnswerNextFileDialog(png);
        rhino.Click("Save Result");
        Assert.True(rhino.Shows("Saved render.png"));
        // A PNG file starts with one non-ASCII byte followed by "PNG", so bytes 1 to 3 read "PNG"
        // only if the saved file really is a PNG.
        Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(png), 1, 3));

        rhino.Place("This Document");
        var frame = rhino.Document.Objects.Last().Geometry.GetBoundingBox(true);
        // The document holds the box plus the placed frame, so it has 2 objects, and the frame
        // measures 200 × 150 in X and Y.
        Assert.Equal((2, 200.0, 150.0), (rhino.Document.Objects.Count, frame.Max.X - frame.Min.X, frame.Max.Y - frame.Min.Y));
        // "Continue Without Saving" answers the save prompt for the current document before a new
        // document opens.
        Assert.True(File.Exists(rhino.Place("New Document", "Continue Without Saving")));
        // After placing into a new document, the frame is the only object in it, so Single() fails
        // if anything else was added.
        frame = RhinoDoc.ActiveDoc!.Objects.Single().Geometry.GetBoundingBox(true);
        Assert.Equal((200.0, 150.0), (frame.Max.X - frame.Min.X, frame.Max.Y - frame.Min.Y));
        // The new document starts without a capture, so cancelling a render needs a new one.
        Headless.AnswerNextDialog("Yes");
        rhino.Click("Capture Current View");
        rhino.WaitEnabled("Render with DaldaRen");

        // The host's generation time is stretched to one minute so the render is still running
        // when Cancel is clicked; the finally block puts back the old value for later tests.
        var duration = TestServices.Host.GenerationDuration;
        TestServices.Host.GenerationDuration = TimeSpan.FromMinutes(1);
        try
        {
            // Clicked without waiting for idle: the render runs until the user cancels it.
            Headless.AnswerNextDialog("Yes");
            var render = rhino.Find<Button>(button => button.Text == "Render with DaldaRen");
            // PerformClick runs on the UI thread directly rather than through rhino.Click, because
            // this test must act while the render is still busy.
            Headless.OnUi(render.PerformClick);
            // Polls every 20 ms for up to 20 seconds until the rendering status appears.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!rhino.Shows("DaldaRen is rendering…") && DateTime.UtcNow < deadline) Thread.Sleep(20);
            // The task id is never shown in the window, so it is read from the window's private
            // _renderTaskId field by reflection, on the UI thread, so that the host can be asked
            // about that task.
            var taskId = Headless.OnUi(() => (string)typeof(AgentWindow).GetField("_renderTaskId", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(rhino.Window)!);
            rhino.Click("Cancel");
            Assert.True(rhino.Shows("Render cancelled"));
            Assert.Equal("cancelled", TestServices.Host.TaskStatus(taskId));
            // The balance is checked in the host rather than in the window: after the granted 10
            // credits, a completed render and a cancelled one, it must read 7.
            Assert.Equal(7, TestServices.Host.Credits(rhino.Email!));
        }
        finally { TestServices.Host.GenerationDuration = duration; }

        // The history entry is the job's label followed by its prompt.
        InHistory(rhino, "AI Render · Warm evening light, oak floor");
    }

    [Fact]
    public void ImageTo3DTakesEachSourceFollowsThePriceAndImportsInOneUndoStep()
    {
        using var rhino = RhinoWindow.Open(AddBox);
        // The single free 3D use makes the first job cost nothing; after that job the price comes
        // from the settings.
        rhino.SignIn(credits: 25, free3DUses: 1);
        rhino.Tab("Home");
        rhino.Click("Image to 3D");
        Assert.Equal("Estimated cost · 0 coins (Free 3D use · 1 remaining)", rhino.Label("Estimated cost"));
        // Without a source image, Generate 3D stays off.
        Assert.False(rhino.Find<Button>(button => button.Text == "Generate 3D").Enabled);

        Headless.AnswerNextDialog("Yes");
        rhino.Click("Capture Rhino View");
        rhino.WaitEnabled("Generate 3D");
        // The capture names the document, which RhinoWindow.Open calls "Test model".
        Assert.True(rhino.Shows("Private asset · Rhino view from Test model"));

        rhino.Tab("Assets");
        rhino.WaitForLabel("DaldaRen assets · 1");
        // Selecting the only asset, the capture just taken, lets "Use Selected Asset" take it as
        // the source.
        Headless.Pick(rhino.Find<ListBox>(), 0);
        rhino.Tab("Home");
        rhino.Click("Image to 3D");
        rhino.Click("Use Selected Asset");
        rhino.WaitForLabel("DaldaRen asset · Active view capture");

        var source = Path.Combine(Directory.CreateTempSubdirectory().FullName, "chair.png");
        // A blank 64 × 48 PNG is enough to serve as a local source file.
        using (var image = new System.Drawing.Bitmap(64, 48)) image.Save(source, System.Drawing.Imaging.ImageFormat.Png);
        Headless.AnswerNextFileDialog(source);
        rhino.Click("Choose Local Image");
        Assert.True(rhino.Shows("Source: chair.png"));

        Headless.AnswerNextDialog("Yes");
        rhino.Click("Generate 3D");
        rhino.WaitForLabel("3D model ready · Import into Rhino");
        // The job used the free 3D use, so the granted 25 credits are untouched.
        Assert.Equal(25, TestServices.Host.Credits(rhino.Email!));
        // The free use is spent, so the price follows the settings.
        rhino.WaitForLabel("Estimated cost · 20 coins");
        // The first two drop-downs in the window are the settings that set the price; each pick is
        // checked right away, so the estimate updates without waiting: 20, then 35 after "Master",
        // 30 after "Clay", and 40 once the check box is ticked.
        var settings = Headless.FindAll<DropDown>(rhino.Window);
        Headless.Pick(settings[0], "Master");
        Assert.Equal("Estimated cost · 35 coins", rhino.Label("Estimated cost"));
        Headless.Pick(settings[1], "Clay");
        Assert.Equal("Estimated cost · 30 coins", rhino.Label("Estimated cost"));
        Headless.Check(rhino.Find<CheckBox>());
        Assert.Equal("Estimated cost · 40 coins", rhino.Label("Estimated cost"));

        ImportAndUndo(rhino);
        InHistory(rhino, "Image to 3D · chair.png");
    }

    [Fact]
    public void TextTo3DTakesAPromptOfUpTo1024CharactersAndImports()
    {
        // No model is added, because a text-to-3D job needs no view content.
        using var rhino = RhinoWindow.Open();
        rhino.SignIn(credits: 5, free3DUses: 2);
        // A source chosen for image to 3D is not a text-to-3D input.
        rhino.Tab("Home");
        rhino.Click("Image to 3D");
        Headless.AnswerNextDialog("Yes");
        rhino.Click("Capture Rhino View");
        rhino.WaitEnabled("Generate 3D");
        rhino.Tab("Home");
        rhino.Click("Text to 3D");
        // With free uses left, the estimate still reads 1 coin, and the balance drops from 5 to 4
        // after the job.
        Assert.Equal("Estimated cost · 1 coin (Free 3D use · 2 remaining)", rhino.Label("Estimated cost"));
        // 1025 characters is one over the limit, so Generate 3D turns off; the short prompt typed
        // next turns it back on.
        rhino.TypeInto<TextArea>(_ => true, new string('a', 1025));
        Assert.False(rhino.Find<Button>(button => button.Text == "Generate 3D").Enabled);
        rhino.TypeInto<TextArea>(_ => true, Chair);

        Headless.AnswerNextDialog("Yes");
        rhino.Click("Generate 3D");
        rhino.WaitForLabel("3D model ready · Import into Rhino");
        Assert.Equal(4, TestServices.Host.Credits(rhino.Email!));
        ImportAndUndo(rhino);
        InHistory(rhino, "Text to 3D · " + Chair);
        // InHistory left the Assets tab open, so item 0 is the newest asset, the model just
        // generated.
        Headless.Pick(rhino.Find<ListBox>(), 0);
        Assert.True(rhino.Shows("3D asset ready to save or import"));
    }

    [Fact]
    public void WithoutCreditsAGenerationIsRefusedInTheStatus()
    {
        using var rhino = RhinoWindow.Open();
        // SignIn with no arguments grants nothing, so the balance is 0.
        rhino.SignIn();
        rhino.Tab("Home");
        rhino.Click("Text to 3D");
        rhino.TypeInto<TextArea>(_ => true, Chair);
        Headless.AnswerNextDialog("Yes");
        rhino.Click("Generate 3D");
        rhino.WaitForLabel("3D generation failed: ");
        // The refusal shows the price of the job and the balance in the status label, and nothing
        // becomes importable.
        Assert.Equal("3D generation failed: Not enough credits: this generation costs 21 coins and your balance is 0.", rhino.Label("3D generation failed: "));
        Assert.False(rhino.Find<Button>(button => button.Text == "Import into Rhino").Enabled);
    }

    private static void AddBox(RhinoDoc document) =>
        document.Objects.Add(Brep.CreateFromBox(new BoundingBox(new Point3d(-20, -10, 0), new Point3d(20, 10, 15))));

    /// <summary>
    /// The preview image is read on the UI thread; the fixed point (400, 300) serves as a
    /// fingerprint of the image.
    /// </summary>
    private static Color PreviewPixel(RhinoWindow rhino) =>
        Headless.OnUi(() => ((Bitmap)rhino.Find<ScaledImageView>().Image!).GetPixel(400, 300));

    /// <summary>Imports the generated model into this document, checks it is framed, and undoes it in one step.</summary>
    private static void ImportAndUndo(RhinoWindow rhino)
    {
        // Objects added by the import are the ones after this count.
        var before = rhino.Document.Objects.Count;
        Headless.AnswerNextDialog("This Document");
        rhino.Click("Import into Rhino");
        rhino.WaitForLabel("Imported ");
        // The bounding boxes of every imported object are combined into one box for the model.
        var model = rhino.Document.Objects.Skip(before).Select(item => item.Geometry.GetBoundingBox(true)).Aggregate(BoundingBox.Union);
        Assert.True(rhino.Document.Objects.Count > before);
        var target = rhino.Document.Views.ActiveView!.ActiveViewport.CameraTarget;
        // Only the X and Y of the camera target are compared with the centre of the model's box.
        Assert.Equal(((model.Min.X + model.Max.X) / 2, (model.Min.Y + model.Max.Y) / 2), (target.X, target.Y));
        // One Undo must remove every imported object, which shows that the import was a single
        // undo step.
        Assert.True(Headless.OnUi(rhino.Document.Undo));
        Assert.Equal(before, rhino.Document.Objects.Count);
    }

    private static void InHistory(RhinoWindow rhino, string entry)
    {
        rhino.Tab("Assets");
        // Opening the tab loads the list too; Refresh is off while it loads.
        rhino.WaitEnabled("Refresh");
        rhino.Click("Refresh");
        // Matches by prefix, with an ordinal comparison, because list items may carry more text
        // after the entry.
        rhino.WaitFor(() => rhino.Find<ListBox>().Items.Any(item => item.Text.StartsWith(entry, StringComparison.Ordinal)), "the asset " + entry);
    }
}
