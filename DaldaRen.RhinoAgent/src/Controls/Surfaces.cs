using Eto.Drawing;
using Eto.Forms;

namespace DaldaRen.RhinoAgent;

/// <summary>
/// A drawable that paints itself from its size, so a resize repaints it. Only a control on screen
/// is repainted; one not loaded yet (or any more) paints fresh when shown.
/// </summary>
internal abstract class PaintedDrawable : Drawable
{
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        Repaint();
    }

    protected void Repaint()
    {
        if (Loaded) Invalidate();
    }
}

/// <summary>
/// A page background: a soft vertical gradient in canvas tones painted behind the content.
/// </summary>
internal sealed class GradientSurface : PaintedDrawable
{
    private static readonly Color Top = Color.FromArgb(252, 251, 255, 255);
    private static readonly Color Bottom = Color.FromArgb(240, 234, 255, 255);

    public GradientSurface()
    {
        // Shown where a platform paints the background colour but not the gradient.
        BackgroundColor = AgentWindow.CanvasColor;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (Width <= 0 || Height <= 0) return;
        using var brush = new LinearGradientBrush(Top, Bottom, new PointF(0, 0), new PointF(0, Height));
        e.Graphics.FillRectangle(brush, new RectangleF(0, 0, Width, Height));
    }
}

/// <summary>
/// A rounded card behind its content, with an optional one-pixel border and a soft shadow
/// below it.
/// </summary>
internal class RoundedSurface : PaintedDrawable
{
    private readonly Color _fill;
    private readonly float _radius;
    private readonly Color? _border;
    private readonly Color? _shadow;

    public RoundedSurface(Color fill, float radius, Padding padding, Color? border = null, Color? shadow = null)
    {
        _fill = fill;
        _radius = radius;
        _border = border;
        _shadow = shadow;
        Padding = padding;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        PaintCard(e.Graphics, new SizeF(Width, Height), _fill, _radius, _border, _shadow);
    }

    /// <summary>
    /// Paints a rounded rectangle filling the area. A visible shadow takes the bottom two pixels,
    /// drawn as the same shape offset downwards.
    /// </summary>
    internal static void PaintCard(Graphics graphics, SizeF area, Color fill, float radius, Color? border, Color? shadow)
    {
        if (area.Width <= 1 || area.Height <= 1) return;
        graphics.AntiAlias = true;
        var hasShadow = shadow is { A: > 0 };
        var card = new RectangleF(0, 0, area.Width, area.Height - (hasShadow ? 2 : 0));
        // The radius never exceeds half the shorter side, which would fold the corners.
        var corner = Math.Min(radius, Math.Min(card.Width, card.Height) / 2);
        if (hasShadow)
        {
            using var shadowPath = GraphicsPath.GetRoundRect(new RectangleF(0, 2, card.Width, card.Height), corner);
            graphics.FillPath(shadow!.Value, shadowPath);
        }
        using (var path = GraphicsPath.GetRoundRect(card, corner))
            graphics.FillPath(fill, path);
        if (border is { A: > 0 } line)
        {
            // Inset by half a pixel so the one-pixel stroke lies inside the card.
            using var edge = GraphicsPath.GetRoundRect(new RectangleF(0.5f, 0.5f, card.Width - 1, card.Height - 1), Math.Max(0, corner - 0.5f));
            using var pen = new Pen(line, 1);
            graphics.DrawPath(pen, edge);
        }
    }
}

/// <summary>
/// A translucent white rounded card with a faint violet edge, used to group content on the
/// gradient pages.
/// </summary>
internal sealed class FrostedSurface(Padding padding) : RoundedSurface(
    Color.FromArgb(255, 255, 255, 200), 16, padding, Color.FromArgb(226, 216, 250, 255), Color.FromArgb(91, 33, 182, 14));
