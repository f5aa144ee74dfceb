/*
 * Checks the window's life cycle: the command opens one window on its start page, running it again
 * brings that same window forward without opening a second, and closing Rhino closes the window.
 */
using Eto.Forms;
using EtoHeadless;
using Rhino;
using Xunit;

namespace DaldaRen.RhinoAgent.Tests;

[Collection(RhinoWindowCollection.Name)]
public class StartTests
{
    [Fact]
    public void CommandOpensOneWindowBringsItForwardAgainAndRhinoClosesIt()
    {
        var (_, window) = RhinoWindow.RunDaldaRen("Start");
        Assert.Equal("DaldaRen for Rhino", window.Title);
        Assert.Contains("[Enter workspace  →]", Headless.Dump(window));

        // The count is read before the second run, so exactly one bring-forward can be counted.
        var broughtForward = Headless.BringToFrontCount;
        Headless.OnUi(() => Assert.True(RhinoApp.RunScript("DaldaRen", false)));
        Headless.RunUntilIdle();
        Assert.Same(window, Assert.Single(Headless.Windows));
        Assert.Equal(broughtForward + 1, Headless.BringToFrontCount);

        var closed = false;
        // The handler records the close, which Rhino's shutdown should trigger.
        window.Closed += (_, _) => closed = true;
        Headless.OnUi(RhinoApp.Close);
        Headless.RunUntilIdle();
        Assert.True(closed);
        Assert.Empty(Headless.Windows);
    }
}
