/*
 * Drives the plug-in's window through the headless Eto UI to check signing in, signing out and a
 * refused sign-in. Each test opens a RhinoWindow, finds controls by their text or placeholder,
 * reads labels with Shows and Label, and clicks buttons by text. ActionEnabled goes back to the
 * Home tab and opens a card's page before it reads whether that page's action button is enabled.
 * Both tests belong to RhinoWindowCollection, so xUnit does not run them in parallel with other
 * tests in that collection.
 */
using Eto.Forms;
using EtoHeadless;
using Xunit;

namespace DaldaRen.RhinoAgent.Tests;

[Collection(RhinoWindowCollection.Name)]
public class AccountTests
{
    /// <summary>
    /// ActionEnabled maps each of these action buttons to the Home card that shows it.
    /// </summary>
    private static readonly string[] AccountActions = ["Render with DaldaRen", "Generate 3D", "Generate images", "Render selected region", "Upscale"];

    [Fact]
    public void SignInFillsTheMePageAndSignOutReturnsToGuest()
    {
        using var rhino = RhinoWindow.Open();
        rhino.SignIn(credits: 12.5m);
        var email = rhino.Email!;

        Assert.True(rhino.Shows("Signed in as " + email));
        // The upper-cased first character of the email must also appear on its own.
        Assert.True(rhino.Shows(email[..1].ToUpperInvariant()));
        Assert.True(rhino.Shows(email));
        Assert.True(rhino.Shows("Plan · Free") && rhino.Shows("Credits · 12.5"));
        Assert.True(rhino.Shows("Agent service · Available"));
        Assert.True(rhino.Shows("Environment · development") && rhino.Shows("Plugin · 0.20.33"));
        // A signed-in window has no password box left anywhere in it.
        Assert.Empty(Headless.FindAll<PasswordBox>(rhino.Window));

        rhino.Click("Sign out");
        Assert.True(rhino.Shows("Guest") && rhino.Shows("Sign in to access DaldaRen"));
        Assert.True(rhino.Shows("Plan · —") && rhino.Shows("Credits · —"));
        Assert.NotNull(rhino.Find<PasswordBox>());
        Assert.All(AccountActions, action => Assert.False(ActionEnabled(rhino, action)));

        rhino.SignIn();
        // Generate images and Generate 3D are checked with a prompt typed in, and Generate 3D on
        // the Text to 3D page instead of its default Image to 3D card.
        Assert.True(ActionEnabled(rhino, "Generate images", prompt: true) && ActionEnabled(rhino, "Generate 3D", "Text to 3D", prompt: true));
    }

    [Fact]
    public void RefusedSignInKeepsTheFormAndClearsThePassword()
    {
        using var rhino = RhinoWindow.Open();
        rhino.SignIn();
        var email = rhino.Email!;
        rhino.Click("Sign out");

        // A wrong password and an empty one must both be refused in the same way.
        foreach (var password in new[] { "not-the-password", "" })
        {
            rhino.TypeInto<TextBox>(box => box.PlaceholderText == "DaldaRen account email", email);
            rhino.TypeInto<PasswordBox>(_ => true, password);
            rhino.Click("Sign in");
            // The failure message arrives later, so the test waits for a label with this prefix,
            // and Label then returns that label's full text.
            rhino.WaitForLabel("Sign-in failed: ");
            Assert.Equal("Sign-in failed: Incorrect email or password.", rhino.Label("Sign-in failed: "));
            Assert.Equal("", rhino.Find<PasswordBox>().Text);
            Assert.True(rhino.Find<PasswordBox>().Visible && rhino.Find<Button>(button => button.Text == "Sign in").Enabled);
            Assert.True(rhino.Shows("Guest"));
        }
    }

    /// <summary>
    /// A non-null page overrides the card chosen for the action, and any action not listed falls
    /// through to Image Upscaler. With prompt set, the page's only text area is filled first.
    /// </summary>
    private static bool ActionEnabled(RhinoWindow rhino, string action, string? page = null, bool prompt = false)
    {
        rhino.Tab("Home");
        rhino.Click(page ?? action switch
        {
            "Render with DaldaRen" => "Sketch Rendering",
            "Generate 3D" => "Image to 3D",
            "Generate images" => "Text to Image",
            "Render selected region" => "Region Rendering",
            _ => "Image Upscaler"
        });
        if (prompt) rhino.TypeInto<TextArea>(_ => true, "A walnut lounge chair");
        return rhino.Find<Button>(button => button.Text == action).Enabled;
    }
}
