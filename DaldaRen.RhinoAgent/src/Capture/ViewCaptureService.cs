/*
 * Renders the active viewport of a Rhino document to PNG without grid or axes, and returns the PNG
 * bytes alongside an Eto bitmap decoded from them.
 */
using System.Drawing.Imaging;
using Eto.Drawing;
using Rhino;
using Rhino.Display;

namespace DaldaRen.RhinoAgent.Capture;

internal static class ViewCaptureService
{
    public static CapturedView Capture(RhinoDoc document)
    {
        var activeView = document.Views.ActiveView ?? throw new InvalidOperationException("No active Rhino view is available.");
        var size = activeView.ActiveViewport.Size;
        // Sizes are clamped to at least 1, so a 0x0 viewport still requests a 1x1 capture.
        var capture = new ViewCapture
        {
            Width = Math.Max(1, size.Width),
            Height = Math.Max(1, size.Height),
            DrawAxes = false,
            DrawGrid = false,
            DrawGridAxes = false,
            TransparentBackground = false
        };

        using var systemBitmap = capture.CaptureToBitmap(activeView) ?? throw new InvalidOperationException("Rhino could not capture the active view.");
        using var stream = new MemoryStream();
        systemBitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        var bytes = stream.ToArray();

        // One PNG encoding feeds both outputs: a new stream over the bytes decodes the preview,
        // and the array itself is kept.
        return new CapturedView(new Bitmap(new MemoryStream(bytes)), bytes);
    }
}

internal sealed record CapturedView(Bitmap Preview, byte[] PngBytes);
