using Eto.Drawing;
using Eto.Forms;

namespace DaldaRen.RhinoAgent;

/// <summary>
/// Shows an image scaled to fit the control, keeping its aspect ratio, centred. The view does
/// not own the image: callers dispose the bitmaps they assign.
/// </summary>
internal sealed class ScaledImageView : PaintedDrawable
{
    private Image? _image;

    public Image? Image
    {
        get => _image;
        set
        {
            _image = value;
            Repaint();
        }
    }

    /// <summary>
    /// The largest rectangle with the content's aspect ratio that fits in the area, centred in it.
    /// Empty when either size is not positive.
    /// </summary>
    internal static RectangleF FitRectangle(SizeF content, SizeF area)
    {
        if (content.Width <= 0 || content.Height <= 0 || area.Width <= 0 || area.Height <= 0)
            return RectangleF.Empty;
        var scale = Math.Min(area.Width / content.Width, area.Height / content.Height);
        var width = content.Width * scale;
        var height = content.Height * scale;
        return new RectangleF((area.Width - width) / 2, (area.Height - height) / 2, width, height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_image is null) return;
        var target = FitRectangle(_image.Size, new SizeF(Width, Height));
        if (target.Width <= 0 || target.Height <= 0) return;
        e.Graphics.ImageInterpolation = ImageInterpolation.High;
        e.Graphics.DrawImage(_image, target);
    }
}
