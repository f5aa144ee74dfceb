using System.Runtime.CompilerServices;
using Eto.Forms;
using EtoHeadless;
using Rhino;
using Xunit;

namespace DaldaRen.RhinoAgent.Tests;

/// <summary>
/// The plug-in as Rhino and a user drive it: the Rhino stand-in loads the plug-in and runs the
/// DaldaRen command on the headless Eto platform; tests click, type, pick and answer dialogs by
/// the texts a user sees, with the services stand-in in-process.
/// </summary>
internal sealed class RhinoWindow : IDisposable
{
    public const string Password = "rhino-secret";

    private RhinoWindow(RhinoDoc document, Form window)
    {
        Document = document;
        Window = window;
    }

    public RhinoDoc Document { get; }

    public Form Window { get; }

    public string? Email { get; private set; }

#pragma warning disable CA2255 // Saved preferences and placed images go to a folder of this test run.
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void UseOwnDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("daldaren-tests-").FullName);

    /// <summary>Opens a document (filled by populate), loads the plug-in, runs DaldaRen and enters the workspace.</summary>
    public static RhinoWindow Open(Action<RhinoDoc>? populate = null)
    {
        var (document, window) = RunDaldaRen("Test model", populate);
        Headless.Click(window, "Enter workspace  →");
        return new RhinoWindow(document, window);
    }

    /// <summary>Does Rhino's part: opens a document, loads the plug-in and runs DaldaRen; returns its one window.</summary>
    public static (RhinoDoc Document, Form Window) RunDaldaRen(string documentName, Action<RhinoDoc>? populate = null)
    {
        Headless.Reset();
        var document = Headless.OnUi(() =>
        {
            var created = RhinoDoc.Create(documentName);
            populate?.Invoke(created);
            created.Modified = false;
            RhinoApp.LoadPlugIn(typeof(DaldaRenAgentPlugin).Assembly);
            Assert.True(RhinoApp.RunScript("DaldaRen", false));
            return created;
        });
        Headless.RunUntilIdle();
        return (document, (Form)Assert.Single(Headless.Windows));
    }

    public void Click(string text) => Headless.Click(Window, text);

    public void Tab(string name) => Headless.Click(Headless.Find<BottomNavigation>(Window), name);

    public T Find<T>(Func<T, bool>? predicate = null) where T : Control => Headless.Find(Window, predicate);

    public bool Shows(string text) => Headless.LabelTexts(Window).Contains(text);

    public string Label(string startsWith) => Headless.LabelTexts(Window).First(text => text.StartsWith(startsWith, StringComparison.Ordinal));

    public void WaitFor(Func<bool> condition, string what)
    {
        try { Headless.WaitUntil(condition, TimeSpan.FromSeconds(30), what); }
        catch (TimeoutException timeout) { throw new TimeoutException(timeout.Message + "\nThe window shows:\n" + Headless.Dump(Window)); }
    }

    public void WaitForLabel(string startsWith) =>
        WaitFor(() => Headless.LabelTexts(Window).Any(text => text.StartsWith(startsWith, StringComparison.Ordinal)), $"a label starting \"{startsWith}\"");

    public void WaitEnabled(string button) =>
        WaitFor(() => Find<Button>(item => item.Text == button).Enabled, $"\"{button}\" to turn on");

    /// <summary>A 10 mm box for a document that needs something to capture or select.</summary>
    public static void AddBox(RhinoDoc document, bool select = false)
    {
        var id = document.Objects.Add(Rhino.Geometry.Brep.CreateFromBox(new Rhino.Geometry.BoundingBox(new Rhino.Geometry.Point3d(0, 0, 0), new Rhino.Geometry.Point3d(10, 10, 10))));
        if (select) document.Objects.Select(id);
    }

    /// <summary>Clicks "Place in Rhino", answers the destination dialog (and any save prompt) and
    /// returns the picture file that the new, selected frame in the active document shows. A new document holds the frame alone.</summary>
    public string Place(params string[] answers)
    {
        var shown = Headless.ShownDialogs.Count;
        foreach (var answer in answers) Headless.AnswerNextDialog(answer);
        Click("Place in Rhino");
        Assert.Equal((shown + answers.Length, "Choose Rhino Destination"), (Headless.ShownDialogs.Count, Headless.ShownDialogs[shown].Title));
        return Headless.OnUi(() =>
        {
            var frame = RhinoDoc.ActiveDoc!.Objects.Last();
            Assert.True(frame.ObjectType == Rhino.DocObjects.ObjectType.Mesh && frame.IsSelected);
            Assert.True(answers[0] != "New Document" || RhinoDoc.ActiveDoc != Document && RhinoDoc.ActiveDoc.Objects.Count == 1);
            return RhinoDoc.ActiveDoc.Materials[frame.Attributes.MaterialIndex]!.PhysicallyBased.GetTexture(Rhino.DocObjects.TextureType.PBR_BaseColor)!.FileName;
        });
    }

    public void TypeInto<T>(Func<T, bool> field, string text) where T : TextControl => Headless.Type(Find(field), text);

    /// <summary>Signs in on Me with a new account; credits, free 3D uses and membership come from the test's own grant.</summary>
    public void SignIn(decimal credits = 0, int free3DUses = 0, bool member = false)
    {
        Email = TestServices.NewEmail();
        Tab("Me");
        TypeInto<TextBox>(box => box.PlaceholderText == "DaldaRen account email", Email);
        TypeInto<PasswordBox>(_ => true, Password);
        Click("Sign in");
        WaitForLabel("Signed in as " + Email);
        if (credits == 0 && free3DUses == 0 && !member) return;
        TestServices.Host.Grant(Email, credits, free3DUses, member);
        // Opening Me reloads the page in the background; its button is off until that ends.
        WaitEnabled("Refresh status");
        Click("Refresh status");
        WaitFor(() => !Shows("Credits · 0.0"), "the granted credits");
    }

    public void Dispose()
    {
        Headless.OnUi(RhinoApp.Close);
        Headless.RunUntilIdle();
    }
}

/// <summary>Window tests share the one Rhino host and UI thread, so they run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class RhinoWindowCollection
{
    public const string Name = "Rhino window";
}
