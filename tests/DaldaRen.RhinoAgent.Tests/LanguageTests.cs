/*
 * Switches the window to German from the Me page, checks the translated labels and the saved
 * preference file, then reopens DaldaRen to see that German is kept. The window is opened without
 * using because it is closed partway through; the finally block switches back to English through
 * the picker and closes Rhino, so later tests start in English.
 */
using Eto.Forms;
using EtoHeadless;
using Rhino;
using Xunit;

namespace DaldaRen.RhinoAgent.Tests;

[Collection(RhinoWindowCollection.Name)]
public class LanguageTests
{
    [Fact]
    public void DeutschFromTheMePageTranslatesTheWindowAndIsKeptForTheNextOpening()
    {
        var rhino = RhinoWindow.Open();
        try
        {
            rhino.Tab("Me");
            Headless.Pick(rhino.Find<DropDown>(IsLanguagePicker), "Deutsch");
            Assert.True(rhino.Shows("Einstellungen") && rhino.Shows("Sprache") && rhino.Shows("Gast") && rhino.Shows("Tarif · —"));
            // The bottom navigation's five tab buttons are read in order.
            Assert.Equal(["Start", "Assets", "Chat", "3D", "Profil"], Tabs(rhino.Window).Select(tab => tab.Text));
            Headless.Click(Tabs(rhino.Window)[0]);
            rhino.WaitFor(() => rhino.Shows("Bilder erstellen"), "the German home page");
            Assert.True(rhino.Shows("Mit KI gestalten – direkt in Rhino"));
            Assert.NotNull(rhino.Find<Button>(button => button.Text == "3D-Modell importieren"));
            // The preference is written to a file under the local application data folder.
            var saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DaldaRen", "RhinoAgent", "language-v2.txt");
            Assert.Equal("de", File.ReadAllText(saved));

            rhino.Dispose();
            // Reopening runs the command again in a new document, so the language must come from
            // the saved file.
            var (_, window) = RhinoWindow.RunDaldaRen("Reopened");
            Assert.Equal("DaldaRen für Rhino", window.Title);
            Headless.Click(window, "Arbeitsbereich öffnen  →");
            // Tab index 4 is the profile tab, "Profil" in the German labels.
            Headless.Click(Tabs(window)[4]);
            Headless.WaitUntil(() => Headless.LabelTexts(window).Contains("Sprache"), TimeSpan.FromSeconds(5), "the German Me page");
            Assert.Contains("<Deutsch ▾>", Headless.Dump(window));
        }
        finally
        {
            // Back to English through the picker, so later tests see English.
            var window = (Form)Headless.Windows.Single();
            // If the start page is still showing, its one arrow button is clicked to enter the
            // workspace first.
            if (Headless.FindAll<Button>(window, button => button.Text.EndsWith('→')) is [var enter]) Headless.Click(enter);
            Headless.Click(Tabs(window)[4]);
            Headless.Pick(Headless.Find<DropDown>(window, IsLanguagePicker), "English");
            Headless.OnUi(RhinoApp.Close);
            Headless.RunUntilIdle();
        }
    }

    private static bool IsLanguagePicker(DropDown dropDown) => dropDown.Items.Any(item => item.Text == "Deutsch");

    private static IReadOnlyList<Button> Tabs(Form window) => Headless.FindAll<Button>(Headless.Find<BottomNavigation>(window));
}
