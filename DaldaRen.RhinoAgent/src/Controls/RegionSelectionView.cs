using Eto.Drawing;
using Eto.Forms;
using SD = System.Drawing;

namespace DaldaRen.RhinoAgent;

/// <summary>
/// Shows an image scaled to fit and lets the user drag a rectangle over it with the primary mouse
/// button. The selection is kept in image pixels, so it survives resizing and becomes the mask.
/// </summary>
internal sealed class RegionSelectionView : PaintedDrawable
{
    /// <summary>A selection narrower or shorter than this many image pixels does not count.</summary>
    private const int MinimumSelection = 4;

    private Bitmap? _image;
    private Size _imageSize;
    private Rectangle _selection;
    private Point? _dragStart;

    public event EventHandler<EventArgs>? SelectionChanged;

    public bool HasSelection => _selection.Width >= MinimumSelection && _selection.Height >= MinimumSelection;

    public void SetImage(byte[] png)
    {
        // The stream stays open because the bitmap may keep reading from it while it lives.
        var image = new Bitmap(new MemoryStream(png));
        _image?.Dispose();
        _image = image;
        _imageSize = image.Size;
        _dragStart = null;
        SetSelection(Rectangle.Empty);
        Repaint();
    }

    public void DisposeImage()
    {
        _image?.Dispose();
        _image = null;
        _imageSize = Size.Empty;
        _dragStart = null;
        SetSelection(Rectangle.Empty);
        Repaint();
    }

    /// <summary>A PNG at the image's pixel size: the selected rectangle white, the rest black.</summary>
    public byte[] CreateMaskPng()
    {
        if (_imageSize.Width <= 0 || _imageSize.Height <= 0)
            throw new InvalidOperationException("No image to create a mask for.");
        return RenderMask(_imageSize, _selection);
    }

    /// <summary>The control's size, or the image's own size while the control has none yet.</summary>
    private Size ViewArea => Width > 0 && Height > 0 ? new Size(Width, Height) : _imageSize;

    internal static byte[] RenderMask(Size imageSize, Rectangle selection)
    {
        using var bitmap = new SD.Bitmap(imageSize.Width, imageSize.Height, SD.Imaging.PixelFormat.Format24bppRgb);
        using (var graphics = SD.Graphics.FromImage(bitmap))
        {
            graphics.Clear(SD.Color.Black);
            if (selection.Width > 0 && selection.Height > 0)
                graphics.FillRectangle(SD.Brushes.White, selection.X, selection.Y, selection.Width, selection.Height);
        }
        using var stream = new MemoryStream();
        bitmap.Save(stream, SD.Imaging.ImageFormat.Png);
        return stream.ToArray();
    }

    /// <summary>
    /// Maps a point in the control to an image pixel through the scaled-to-fit rectangle the
    /// image is painted in, clamped to the image.
    /// </summary>
    internal static Point ViewToImage(PointF location, Size imageSize, Size area)
    {
        var fit = ScaledImageView.FitRectangle(imageSize, area);
        if (fit.Width <= 0 || fit.Height <= 0) return Point.Empty;
        var x = (location.X - fit.X) * imageSize.Width / fit.Width;
        var y = (location.Y - fit.Y) * imageSize.Height / fit.Height;
        return new Point(
            Math.Clamp((int)Math.Round(x), 0, imageSize.Width),
            Math.Clamp((int)Math.Round(y), 0, imageSize.Height));
    }

    /// <summary>The inverse of <see cref="ViewToImage"/> for a rectangle, used for painting.</summary>
    internal static RectangleF ImageToView(Rectangle selection, Size imageSize, Size area)
    {
        var fit = ScaledImageView.FitRectangle(imageSize, area);
        if (fit.Width <= 0 || fit.Height <= 0) return RectangleF.Empty;
        var scale = fit.Width / imageSize.Width;
        return new RectangleF(fit.X + selection.X * scale, fit.Y + selection.Y * scale, selection.Width * scale, selection.Height * scale);
    }

    /// <summary>The rectangle spanned by two corners, in either order.</summary>
    internal static Rectangle Span(Point a, Point b) =>
        new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (_image is null || e.Buttons != MouseButtons.Primary) return;
        _dragStart = ViewToImage(e.Location, _imageSize, ViewArea);
        SetSelection(Rectangle.Empty);
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragStart is not { } start) return;
        // The button was released outside the control, where no MouseUp arrived.
        if ((e.Buttons & MouseButtons.Primary) == 0)
        {
            _dragStart = null;
            return;
        }
        SetSelection(Span(start, ViewToImage(e.Location, _imageSize, ViewArea)));
        e.Handled = true;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_dragStart is not { } start) return;
        _dragStart = null;
        SetSelection(Span(start, ViewToImage(e.Location, _imageSize, ViewArea)));
        e.Handled = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_image is null) return;
        var area = ViewArea;
        var target = ScaledImageView.FitRectangle(_imageSize, area);
        if (target.Width <= 0 || target.Height <= 0) return;
        e.Graphics.ImageInterpolation = ImageInterpolation.High;
        e.Graphics.DrawImage(_image, target);
        if (_selection.Width <= 0 || _selection.Height <= 0) return;
        var marked = ImageToView(_selection, _imageSize, area);
        e.Graphics.FillRectangle(Color.FromArgb(124, 58, 237, 60), marked);
        using var pen = new Pen(AgentWindow.AccentColor, 2);
        e.Graphics.DrawRectangle(pen, marked);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _image?.Dispose();
            _image = null;
        }
        base.Dispose(disposing);
    }

    private void SetSelection(Rectangle selection)
    {
        if (selection == _selection) return;
        _selection = selection;
        Repaint();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }
}
