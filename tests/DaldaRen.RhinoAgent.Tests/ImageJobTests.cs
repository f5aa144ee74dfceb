/*
 * Tests the image jobs (text to image, region rendering and upscaling) by comparing pixels instead
 * of single sample points. Every image on screen, in a saved file or in a placed frame's texture
 * is decoded into Image32, a width, a height and one ARGB int per pixel, and compared with
 * PixelsComparer. SaveAs and rhino.Place return the written file, so the test can check that the
 * candidate on screen is the same one that was saved and placed.
 */
using System.Runtime.InteropServices;
using DaldaRen.RhinoAgent.Capture;
using Eto.Drawing;
using Eto.Forms;
using EtoHeadless;
using Rhino.Geometry;
using Xunit;
using SD = System.Drawing;

namespace DaldaRen.RhinoAgent.Tests;

[Collection(RhinoWindowCollection.Name)]
public class ImageJobTests
{
    [Fact]
    public void TextToImageFillsTheGalleryThenSavesAndPlacesTheSelectedCandidate()
    {
        using var rhino = RhinoWindow.Open();
        rhino.SignIn(credits: 50);
        rhino.Tab("Home");
        rhino.Click("Text to Image");
        // Without a prompt Generate stays off, so "Enter a prompt first." cannot be reached.
        rhino.TypeInto<TextArea>(_ => true, "   ");
        Assert.False(rhino.Find<Button>(button => button.Text == "Generate images").Enabled);

        rhino.TypeInto<TextArea>(_ => true, "A walnut lounge chair");
        rhino.TypeInto<TextBox>(box => box.PlaceholderText == "Optional: elements to avoid", "people");
        Headless.Pick(rhino.Find<DropDown>(), "Nano Banana 2");
        Headless.Pick(rhino.Find<DropDown>(list => list.Items.Any(item => item.Text == "16:9")), "16:9");
        Headless.SetValue(rhino.Find<NumericStepper>(), 3);
        // The estimate is the price per image times the count: 6 × 3 = 18.
        Assert.Equal("Estimated cost · 18 coins (6 × 3)", rhino.Label("Estimated cost"));
        Headless.AnswerNextDialog("Yes");
        rhino.Click("Generate images");
        rhino.WaitForLabel("Results ready: 3");
        Assert.Contains("18 coins (6 × 3)", Headless.ShownDialogs[^1].Text);
        // 50 granted credits minus the 18-coin job leaves 32.
        Assert.Equal(32m, TestServices.Host.Credits(rhino.Email!));

        // The gallery buttons labelled 1 to 3 carry the candidate images; reading their pixels
        // gives the reference for each candidate.
        var candidates = new[] { "1", "2", "3" }.Select(text => Pixels(rhino.Find<Button>(button => button.Text == text).Image)).ToArray();
        Assert.Equal(3, candidates.Distinct(PixelsComparer).Count());
        // Before any pick, the preview shows the first candidate.
        Assert.Equal(candidates[0], Pixels(rhino.Find<ScaledImageView>().Image), PixelsComparer);
        rhino.Click("2");
        Assert.StartsWith("Selected 2 of 3", rhino.Label("Selected"));
        Assert.Equal(candidates[1], Pixels(rhino.Find<ScaledImageView>().Image), PixelsComparer);

        var saved = SaveAs(rhino, "Save selected");
        Assert.Equal(candidates[1], saved, PixelsComparer);
        // 768 × 432 has the 16:9 ratio that was picked.
        Assert.Equal((768, 432), (saved.Width, saved.Height));
        Assert.Equal(candidates[1], Pixels(File.ReadAllBytes(rhino.Place("This Document"))), PixelsComparer);
        // The document started empty, so placing adds only the frame.
        Assert.Single(rhino.Document.Objects);
        Assert.Equal(candidates[1], Pixels(File.ReadAllBytes(rhino.Place("New Document", "Continue Without Saving"))), PixelsComparer);
    }

    [Fact]
    public void RegionRenderingReplacesOnlyTheDraggedRectangle()
    {
        // A lambda is needed because AddBox has an optional second parameter, and a method group
        // with that signature does not convert to Action<RhinoDoc>.
        using var rhino = RhinoWindow.Open(document => RhinoWindow.AddBox(document));
        rhino.SignIn(credits: 10);
        rhino.Tab("Home");
        rhino.Click("Region Rendering");
        Headless.AnswerNextDialog("Yes");
        rhino.Click("Capture current view");
        rhino.WaitForLabel("Private asset saved");
        // The last dialog shown is the save confirmation that came with the capture.
        Assert.Equal("Save Rhino capture to DaldaRen", Headless.ShownDialogs[^1].Title);
        rhino.Tab("Assets");
        rhino.WaitFor(() => rhino.Find<ListBox>().Items.Any(item => item.Text.StartsWith("Rhino Capture")), "the capture in Assets");
        rhino.Tab("Home");
        rhino.Click("Region Rendering");

        // The drag runs from (400, 300) back to (200, 150), so the region is 200 × 150 pixels,
        // selected from its far corner.
        Headless.Drag(rhino.Find<RegionSelectionView>(), new PointF(400, 300), new PointF(200, 150));
        rhino.TypeInto<TextArea>(_ => true, "A glass door");
        Headless.AnswerNextDialog("Yes");
        rhino.Click("Render selected region");
        rhino.WaitForLabel("Region render ready · Saved to Assets");
        // The editor shows the result with no selection, so another render needs a new drag.
        Assert.False(rhino.Find<Button>(button => button.Text == "Render selected region").Enabled);

        // A fresh capture of the unchanged view stands in for the image that was sent, to compare
        // with the saved result.
        var source = Pixels(Headless.OnUi(() => ViewCaptureService.Capture(rhino.Document).PngBytes));
        var result = SaveAs(rhino, "Save result");
        Assert.Equal((source.Width, source.Height), (result.Width, result.Height));
        // These are the indices of pixels that differ; index i is pixel (i % width, i / width).
        var changed = Enumerable.Range(0, source.Argb.Length).Where(i => source.Argb[i] != result.Argb[i]).ToArray();
        // More than 90% of the 200 × 150 region (27,000 pixels) must change.
        Assert.True(changed.Length > 200 * 150 * 9 / 10);
        // The changed pixels must fit exactly in x 200–399 and y 150–299, so nothing outside the
        // dragged rectangle was touched.
        Assert.Equal((200, 150, 399, 299), (changed.Min(i => i % source.Width), changed.Min(i => i / source.Width),
            changed.Max(i => i % source.Width), changed.Max(i => i / source.Width)));
        Assert.Equal(result, Pixels(File.ReadAllBytes(rhino.Place("New Document"))), PixelsComparer);
    }

    [Fact]
    public void UpscalerEnlargesAChosenImageThenSavesAndPlacesIt()
    {
        using var rhino = RhinoWindow.Open(document => RhinoWindow.AddBox(document));
        rhino.SignIn(credits: 10);
        rhino.Tab("Home");
        rhino.Click("Image Upscaler");
        var chosen = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sketch.png");
        using (var sketch = new SD.Bitmap(300, 200))
        {
            // A purple ellipse keeps the 300 × 200 source from being a blank image.
            using (var graphics = SD.Graphics.FromImage(sketch)) graphics.FillEllipse(SD.Brushes.Purple, 50, 40, 200, 120);
            sketch.Save(chosen, SD.Imaging.ImageFormat.Png);
        }
        Headless.AnswerNextFileDialog(chosen);
        rhino.Click("Choose image");
        Assert.Equal("Source · sketch.png", rhino.Label("Source"));

        // The two drop-downs are found by one of their items, since neither can be picked out
        // otherwise.
        var creativity = rhino.Find<DropDown>(list => list.Items.Any(item => item.Text == "Medium"));
        var resolution = rhino.Find<DropDown>(list => list.Items.Any(item => item.Text == "4K"));
        Headless.Pick(creativity, "Medium");
        // With "Medium" creativity the resolution drop-down is off; "Low" turns it on again.
        Assert.False(resolution.Enabled);
        Headless.Pick(creativity, "Low");
        Headless.Pick(resolution, "4K");
        Headless.AnswerNextDialog("Yes");
        rhino.Click("Upscale");
        rhino.WaitForLabel("Upscale complete · 4K · Saved to Assets");
        // The 300 × 200 source comes back as 900 × 600, three times larger on each side.
        Assert.Equal(new Size(900, 600), rhino.Find<ScaledImageView>().Image!.Size);
        // 10 granted credits minus the upscale leaves 8.
        Assert.Equal(8m, TestServices.Host.Credits(rhino.Email!));

        var saved = SaveAs(rhino, "Save result");
        Assert.Equal((900, 600), (saved.Width, saved.Height));
        Assert.Equal(saved, Pixels(File.ReadAllBytes(rhino.Place("New Document"))), PixelsComparer);
    }

    /// <summary>
    /// Record equality would compare the Argb array by reference, so pixel comparisons use
    /// PixelsComparer instead.
    /// </summary>
    private sealed record Image32(int Width, int Height, int[] Argb);

    /// <summary>
    /// Images are equal when their size and every ARGB value match; the hash uses only the size.
    /// </summary>
    private static readonly IEqualityComparer<Image32> PixelsComparer = EqualityComparer<Image32>.Create(
        (a, b) => a!.Width == b!.Width && a.Height == b.Height && a.Argb.SequenceEqual(b.Argb), image => image.Width ^ image.Height);

    /// <summary>
    /// The Eto image is encoded to PNG on the UI thread, then decoded by the byte overload.
    /// </summary>
    private static Image32 Pixels(Image? image) => Pixels(Headless.OnUi(() => ((Bitmap)image!).ToByteArray(ImageFormat.Png)));

    private static Image32 Pixels(byte[] png)
    {
        using var bitmap = new SD.Bitmap(new MemoryStream(png));
        // Locking as 32bpp ARGB gives one int per pixel, whatever the file's own format.
        var data = bitmap.LockBits(new SD.Rectangle(0, 0, bitmap.Width, bitmap.Height), SD.Imaging.ImageLockMode.ReadOnly, SD.Imaging.PixelFormat.Format32bppArgb);
        var argb = new int[bitmap.Width * bitmap.Height];
        // Rows are copied one at a time at Stride offsets, so any padding at the end of a row is
        // skipped.
        for (var y = 0; y < bitmap.Height; y++) Marshal.Copy(data.Scan0 + y * data.Stride, argb, y * bitmap.Width, bitmap.Width);
        bitmap.UnlockBits(data);
        return new Image32(bitmap.Width, bitmap.Height, argb);
    }

    /// <summary>Clicks the save button, answers the save dialog with a new path and reads what was written.</summary>
    private static Image32 SaveAs(RhinoWindow rhino, string button)
    {
        // A new folder per call keeps the fixed name saved.png from meeting an earlier file.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "saved.png");
        Headless.AnswerNextFileDialog(path);
        rhino.Click(button);
        Assert.Equal("Saved saved.png", rhino.Label("Saved"));
        return Pixels(File.ReadAllBytes(path));
    }
}
