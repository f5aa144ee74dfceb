using Eto.Drawing;
using Eto.Forms;

namespace DaldaRen.RhinoAgent;

/// <summary>
/// The decorative orb on the chat welcome panel: a violet gradient circle with a white sparkle,
/// centred in a row of fixed height.
/// </summary>
internal sealed class AssistantOrb : PaintedDrawable
{
    private const int Diameter = 64;

    public AssistantOrb()
    {
        Height = 76;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (Width <= 0 || Height <= 0) return;
        var graphics = e.Graphics;
        graphics.AntiAlias = true;
        var center = new PointF(Width / 2f, Height / 2f);
        // A soft halo, then the orb itself shading from lilac at the top left to the accent.
        var halo = Math.Min(Height, Diameter + 12);
        graphics.FillEllipse(AgentWindow.AccentSoftColor, center.X - halo / 2f, center.Y - halo / 2f, halo, halo);
        var orb = new RectangleF(center.X - Diameter / 2f, center.Y - Diameter / 2f, Diameter, Diameter);
        using (var brush = new LinearGradientBrush(Color.FromArgb(196, 170, 255, 255), AgentWindow.AccentColor, orb.TopLeft, orb.BottomRight))
            graphics.FillEllipse(brush, orb);
        using var sparkle = new GraphicsPath();
        sparkle.AddLines(SparklePoints(center, Diameter * 0.3f));
        sparkle.CloseFigure();
        graphics.FillPath(Colors.White, sparkle);
    }

    /// <summary>A four-pointed star: tips on the axes, narrow waist on the diagonals.</summary>
    private static PointF[] SparklePoints(PointF center, float radius)
    {
        var points = new PointF[8];
        for (var i = 0; i < points.Length; i++)
        {
            var angle = i * Math.PI / 4 - Math.PI / 2;
            var distance = i % 2 == 0 ? radius : radius * 0.28f;
            points[i] = new PointF(center.X + (float)(Math.Cos(angle) * distance), center.Y + (float)(Math.Sin(angle) * distance));
        }
        return points;
    }
}
