using Eto.Forms;
using EtoHeadless;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace DaldaRen.RhinoAgent.Tests;

[Collection(RhinoWindowCollection.Name)]
public class ChatTests
{
    [Fact]
    public void ChatStreamsRepliesMakesImagesAnd3DModelsAndRunsRhinoActions()
    {
        // The document starts with one box, so later object counts include it.
        using var rhino = RhinoWindow.Open(document => RhinoWindow.AddBox(document));
        rhino.SignIn(credits: 200);
        rhino.Tab("Chat");
        rhino.TypeInto<TextBox>(IsPrompt, "Hello there");
        rhino.Click("➤");
        WaitForReply(rhino);
        Assert.True(rhino.Shows("Hello there") && rhino.Shows("I read your 2-word message but found no task in it. I can generate an image, " +
            "a 3D model or a PBR material, render the captured view, place results in Rhino, and read the document or the selection."));

        rhino.Click("New conversation");
        rhino.Click("Create an image");
        rhino.Click("Nano Banana");
        rhino.WaitForLabel("Image ready");
        Assert.True(rhino.Shows("Use image model · Nano Banana") && rhino.Shows("Here is your image of “Create an image”, made with Nano Banana for 6 coins."));
        Assert.Matches(@"\(image 768x768\)\ndaldaren-agent-image-\w+\.png\n\[Place in Rhino\]", Headless.Dump(rhino.Window));
        rhino.Click("Place in Rhino");
        Choose(rhino, "This Document");
        rhino.WaitForLabel("Image placed in Rhino");
        var saved = Path.Combine(Directory.CreateTempSubdirectory().FullName, "chat.png");
        Headless.AnswerNextFileDialog(saved);
        rhino.Click("Save Image");
        Assert.True(File.Exists(saved) && rhino.Shows("Saved chat.png"));
        Send(rhino, "Place the image in Rhino", wait: false);
        Choose(rhino, "This Document");
        WaitForReply(rhino);
        Assert.StartsWith("Done: Inserted daldaren-agent-image-", rhino.Label("Done: "));
        // Three objects: the box, the image placed with the button, and the image placed through
        // chat.
        Assert.Equal(3, rhino.Document.Objects.Count);

        // Generation is lengthened so "Stop generating" can be clicked while it runs. The finally
        // block restores one second so later steps are not slowed.
        TestServices.Host.GenerationDuration = TimeSpan.FromSeconds(10);
        try
        {
            Send(rhino, "Draw a cat with Nano Banana", wait: false);
            rhino.WaitForLabel("DaldaRen is generating…");
            rhino.Click("Stop generating");
            rhino.WaitForLabel("Agent request cancelled");
        }
        finally { TestServices.Host.GenerationDuration = TimeSpan.FromSeconds(1); }
        WaitForReply(rhino);
        // 200 − 6 = 194: only the Nano Banana image was charged; the cancelled generation cost
        // nothing.
        Assert.Equal(194m, TestServices.Host.Credits(rhino.Email!));

        rhino.Click("New conversation");
        rhino.Click("Generate a 3D model");
        rhino.Click("Master");
        rhino.Click("Clay");
        // The form refuses to estimate until Fast Mode is also set.
        Assert.True(rhino.Shows("Please choose every setting"));
        rhino.Click("On");
        Assert.True(rhino.Shows("Estimated cost: 41"));
        rhino.Click("Generate 3D");
        rhino.WaitForLabel("3D model downloaded");
        Assert.True(rhino.Shows("Generate 3D · hi3d-master · clay · Fast Mode On") && rhino.Shows("Your 3D model is ready (Master · Clay · Fast Mode On, 41 coins)."));
        // The import button's handler awaits the destination choice, so its click is not waited for.
        Headless.OnUi(rhino.Find<Button>(button => button.Text == "Import 3D Model" && button.Enabled).PerformClick);
        Choose(rhino, "This Document");
        rhino.WaitForLabel("3D model imported into Rhino");
        // The imported model makes the fourth object.
        Assert.Equal(4, rhino.Document.Objects.Count);

        var box = rhino.Document.Objects.First();
        // Selection changes on the UI thread so that only the box is selected.
        Headless.OnUi(() => { rhino.Document.Objects.UnselectAll(); rhino.Document.Objects.Select(box.Id); });
        Send(rhino, "What is in the document?");
        Assert.True(rhino.Shows("Document “Test model” uses Millimeters with an absolute tolerance of 0.001. It has 4 object(s) on 1 layer(s); the active view is Top."));
        Send(rhino, "Describe the selection");
        Assert.StartsWith("1 object(s) selected. Objects: 1\nTypes: Brep: 1", rhino.Label("1 object(s) selected."));
        Headless.AnswerNextDialog("Yes");
        Send(rhino, "Capture a screenshot");
        Assert.True(rhino.Shows("I captured the active view at 800 × 600; it is saved in your assets."));
        Headless.AnswerNextDialog("Yes");
        Send(rhino, "Apply a walnut wood material");
        Assert.True(rhino.Shows("Done: Applied “Walnut Wood” to 1 object(s). Undo restores the previous assignment."));
        Assert.Equal("Walnut Wood", rhino.Document.Materials[box.Attributes.MaterialIndex]!.Name);

        // Opening a new document first asks whether to save the current one, so that answer is
        // queued ahead of it.
        Headless.AnswerNextDialog("Continue Without Saving");
        Send(rhino, "Import the 3D model", wait: false);
        Choose(rhino, "New Document");
        WaitForReply(rhino);
        Assert.Equal("Save Current Document?", Headless.ShownDialogs[^1].Title);
        var created = RhinoDoc.ActiveDoc!;
        // The imported model goes into the newly active document, while rhino.Document keeps the
        // original.
        Assert.True(created != rhino.Document && created.Objects.Count == 1);
        Assert.StartsWith("Done: Imported 1 object(s)", rhino.Label("Done: Imported"));

        rhino.Click("New conversation");
        // Credits are captured to show that asking for a render without an attached view costs
        // nothing.
        var credits = TestServices.Host.Credits(rhino.Email!);
        rhino.Click("Render this view");
        WaitForReply(rhino);
        Assert.True(rhino.Shows("I need the current Rhino view first. Attach it with the ＋ button, then ask me again to render it."));
        Assert.Equal(credits, TestServices.Host.Credits(rhino.Email!));
        rhino.Click("New conversation");
        Headless.AnswerNextDialog("Yes");
        rhino.Click("＋");
        Assert.True(rhino.Shows("⌁  DaldaRen asset attached · Untitled") && rhino.Shows("View saved to assets · Agent ready"));
        rhino.Click("Render this view");
        rhino.WaitForLabel("Image ready");
        // The render charges exactly 3 coins against the captured balance.
        Assert.True(rhino.Shows("Here is the V3 render of your view (3 coins).") && TestServices.Host.Credits(rhino.Email!) == credits - 3);
        Assert.Matches(@"daldaren-render-v3-\w+\.png\n\[Place in Rhino\]", Headless.Dump(rhino.Window));
        Assert.True(rhino.Find<Button>(button => button.Text == "Save Image").Enabled);
    }

    [Fact]
    public void MaterialActionIsDeclinedByTheUserAndRefusedWhenTheSelectionChanged()
    {
        // Two boxes, with only the first one selected.
        using var rhino = RhinoWindow.Open(document => { RhinoWindow.AddBox(document, select: true); RhinoWindow.AddBox(document); });
        rhino.SignIn(credits: 10);
        rhino.Tab("Chat");
        // Declining must show exactly one confirmation dialog and add no material.
        Headless.AnswerNextDialog("No");
        Send(rhino, "Apply an oak material");
        Assert.True(rhino.Shows("The action was declined. The user declined the Rhino action."));
        Assert.Equal("Confirm Rhino action", Assert.Single(Headless.ShownDialogs).Title);

        // Here the selection is cleared while the reply is generating. The request is refused
        // without a second dialog and without adding a material.
        Send(rhino, "Apply an oak material", wait: false);
        rhino.WaitForLabel("DaldaRen is generating…");
        Headless.OnUi(() => rhino.Document.Objects.UnselectAll());
        WaitForReply(rhino);
        Assert.True(rhino.Shows("The action was declined. The Rhino selection changed after the material action was requested. " +
            "Select the original objects and try again."));
        Assert.Single(Headless.ShownDialogs);
        Assert.Equal(0, rhino.Document.Materials.Count);

        // Approved, then the user selects the other box while the texture maps download.
        var (first, other) = (rhino.Document.Objects.First(), rhino.Document.Objects.Last());
        // When the texture download starts, the selection switches to the other box. The approved
        // action must then abort before any material is added.
        foreach (var label in Headless.FindAll<Label>(rhino.Window))
            label.TextChanged += (_, _) =>
            {
                if (label.Text != "Downloading PBR texture maps…") return;
                rhino.Document.Objects.UnselectAll();
                rhino.Document.Objects.Select(other.Id);
            };
        Headless.OnUi(() => rhino.Document.Objects.Select(first.Id));
        Headless.AnswerNextDialog("Yes");
        Send(rhino, "Apply an oak material");
        Assert.True(rhino.Shows("The Rhino action did not complete: The Rhino selection changed after the material action was requested. " +
            "Select the original objects and try again."));
        Assert.Equal(0, rhino.Document.Materials.Count);
    }

    [Fact]
    public void PickingAPastConversationRebuildsItsBubblesAndLatestImage()
    {
        using var rhino = RhinoWindow.Open();
        rhino.SignIn(credits: 20);
        rhino.Tab("Chat");
        Send(rhino, "Hello");
        rhino.Click("New conversation");
        rhino.Click("Create an image");
        rhino.Click("Nano Banana");
        rhino.WaitForLabel("Image ready");
        rhino.Click("New conversation");
        Assert.True(rhino.Shows("Hi, can I help you?") && !rhino.Shows("Use image model · Nano Banana"));

        // The conversation picker is the dropdown with three entries. Index 1 restores the image
        // conversation, not the "Hello" one.
        var picker = rhino.Find<DropDown>(dropDown => dropDown.Items.Count == 3);
        Headless.Pick(picker, 1);
        rhino.WaitForLabel("Restored 4 messages · Ready");
        var shown = Headless.Dump(rhino.Window);
        Assert.Contains("Create an image\nWhich image model should I use?\nUse image model · Nano Banana\n" +
            "Here is your image of “Create an image”, made with Nano Banana for 6 coins.\n(image 768x768)\n(image 768x768)\ndaldaren-agent-image-", shown);
        Assert.DoesNotContain("Hello", shown);
        Assert.True(rhino.Find<Button>(button => button.Text == "Place in Rhino").Enabled);
    }

    private static bool IsPrompt(TextBox box) => box.PlaceholderText == "Write here…";

    /// <summary>Sends with Enter; unless told not to, waits until the reply (and any Rhino action) has finished.</summary>
    private static void Send(RhinoWindow rhino, string prompt, bool wait = true)
    {
        rhino.TypeInto<TextBox>(IsPrompt, prompt);
        Headless.PressKey(rhino.Find<TextBox>(IsPrompt), Keys.Enter);
        if (wait) WaitForReply(rhino);
    }

    /// <summary>
    /// A reply counts as finished once no "Stop generating" button remains anywhere in the window.
    /// </summary>
    private static void WaitForReply(RhinoWindow rhino) =>
        rhino.WaitFor(() => Headless.FindAll<Button>(rhino.Window, button => button.Text == "Stop generating").Count == 0, "the reply to finish");

    /// <summary>Clicks the choice on the chat's destination card once it shows (the waiting handler keeps the UI from idling).</summary>
    private static void Choose(RhinoWindow rhino, string choice)
    {
        // Polls every 20 ms for up to 30 seconds. On timeout the assertion fails with a dump of
        // the window.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (Headless.FindAll<Button>(rhino.Window, button => button.Text == choice && button.Enabled).Count == 0)
        {
            Assert.True(DateTime.UtcNow < deadline, $"No \"{choice}\" button shows:\n{Headless.Dump(rhino.Window)}");
            Thread.Sleep(20);
        }
        Headless.Click(rhino.Window, button => button.Text == choice && button.Enabled);
    }
}
