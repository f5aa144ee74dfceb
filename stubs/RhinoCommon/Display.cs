// Stand-in for Rhino's RhinoCommon API: views, viewports, display modes and view capture (namespace Rhino.Display).
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Rhino.Geometry;

namespace Rhino.Display;

public sealed class DisplayModeDescription
{
    private static readonly DisplayModeDescription Wireframe = new(new Guid("5e3f1c0a-7b2d-4c86-9a41-d0b8e6f21a01"), "Wireframe");
    private static readonly DisplayModeDescription Rendered = new(new Guid("5e3f1c0a-7b2d-4c86-9a41-d0b8e6f21a02"), "Rendered");

    private DisplayModeDescription(Guid id, string englishName)
    {
        Id = id;
        EnglishName = englishName;
    }

    public static Guid WireframeId => Wireframe.Id;
    public static Guid RenderedId => Rendered.Id;

    public Guid Id { get; }
    public string EnglishName { get; }

    /// <summary>Throws for an id that names no display mode.</summary>
    public static DisplayModeDescription GetDisplayMode(Guid id)
        => id == Wireframe.Id ? Wireframe
            : id == Rendered.Id ? Rendered
            : throw new ArgumentException($"No display mode has the id {id}.", nameof(id));
}

public sealed class RhinoView
{
    internal RhinoView(RhinoDoc document, string name)
    {
        Document = document;
        ActiveViewport = new RhinoViewport(document, name);
    }

    public RhinoDoc Document { get; }
    public RhinoViewport ActiveViewport { get; }
}

/// <summary>A plan view onto the world XY plane showing a region of the model.</summary>
public sealed class RhinoViewport
{
    private readonly RhinoDoc _document;

    internal RhinoViewport(RhinoDoc document, string name)
    {
        _document = document;
        Name = name;
    }

    public string Name { get; }
    public System.Drawing.Size Size { get; set; } = new(800, 600);
    public DisplayModeDescription DisplayMode { get; set; } = DisplayModeDescription.GetDisplayMode(DisplayModeDescription.WireframeId);

    /// <summary>The part of the model in view, in model units; a new view shows 200 x 150 around the origin.</summary>
    internal BoundingBox VisibleRegion { get; private set; } = new(new Point3d(-100, -75, 0), new Point3d(100, 75, 0));

    public Point3d CameraTarget => VisibleRegion.Center;

    public Plane ConstructionPlane() => Plane.WorldXY;

    public bool ZoomBoundingBox(BoundingBox box)
    {
        if (!box.IsValid) return false;
        VisibleRegion = box;
        return true;
    }

    /// <summary>Shows every object; false when the document has none.</summary>
    public bool ZoomExtents()
        => ZoomBoundingBox(_document.Objects.Aggregate(BoundingBox.Empty, (box, item) => BoundingBox.Union(box, item.Geometry.GetBoundingBox(true))));
}

/// <summary>Draws a view into a bitmap: the background, optionally the grid and axes, then each
/// object's bounds seen from above (filled in the Rendered mode), selected objects in yellow.</summary>
public sealed class ViewCapture
{
    /// <summary>0 or less takes the viewport's size.</summary>
    public int Width { get; set; }
    public int Height { get; set; }
    public bool DrawAxes { get; set; }
    public bool DrawGrid { get; set; }
    public bool DrawGridAxes { get; set; }
    public bool TransparentBackground { get; set; }

    /// <summary>Null when the view's document is closed.</summary>
    public Bitmap? CaptureToBitmap(RhinoView sourceView)
    {
        if (sourceView.Document.IsClosed) return null;
        var viewport = sourceView.ActiveViewport;
        var width = Width > 0 ? Width : viewport.Size.Width;
        var height = Height > 0 ? Height : viewport.Size.Height;
        var bitmap = new Bitmap(Math.Max(1, width), Math.Max(1, height), PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(TransparentBackground ? Color.Transparent : Color.FromArgb(190, 190, 190));

        // The visible region is fitted into the bitmap with a 5% margin, keeping its proportions.
        var region = viewport.VisibleRegion;
        var center = region.Center;
        var regionWidth = Math.Max(region.Max.X - region.Min.X, 1e-9);
        var regionHeight = Math.Max(region.Max.Y - region.Min.Y, 1e-9);
        var scale = Math.Min(bitmap.Width * 0.9 / regionWidth, bitmap.Height * 0.9 / regionHeight);
        PointF ToPixel(double x, double y)
            => new((float)(bitmap.Width / 2.0 + (x - center.X) * scale), (float)(bitmap.Height / 2.0 - (y - center.Y) * scale));
        var viewMin = (X: center.X - bitmap.Width / 2.0 / scale, Y: center.Y - bitmap.Height / 2.0 / scale);
        var viewMax = (X: center.X + bitmap.Width / 2.0 / scale, Y: center.Y + bitmap.Height / 2.0 / scale);

        if (DrawGrid)
        {
            // Grid lines one power of ten apart, at least 10 pixels apart.
            var spacing = Math.Pow(10, Math.Ceiling(Math.Log10(10 / scale)));
            using var gridPen = new Pen(Color.FromArgb(160, 160, 160));
            for (var x = Math.Ceiling(viewMin.X / spacing) * spacing; x <= viewMax.X; x += spacing)
                graphics.DrawLine(gridPen, ToPixel(x, viewMin.Y), ToPixel(x, viewMax.Y));
            for (var y = Math.Ceiling(viewMin.Y / spacing) * spacing; y <= viewMax.Y; y += spacing)
                graphics.DrawLine(gridPen, ToPixel(viewMin.X, y), ToPixel(viewMax.X, y));
        }
        if (DrawGridAxes)
        {
            using var xPen = new Pen(Color.FromArgb(150, 60, 60));
            using var yPen = new Pen(Color.FromArgb(60, 150, 60));
            graphics.DrawLine(xPen, ToPixel(viewMin.X, 0), ToPixel(viewMax.X, 0));
            graphics.DrawLine(yPen, ToPixel(0, viewMin.Y), ToPixel(0, viewMax.Y));
        }

        var rendered = viewport.DisplayMode.Id == DisplayModeDescription.RenderedId;
        foreach (var item in sourceView.Document.Objects.OrderBy(item => item.IsSelected))
        {
            var box = item.Geometry.GetBoundingBox(true);
            if (!box.IsValid) continue;
            var corner = ToPixel(box.Min.X, box.Max.Y);
            var opposite = ToPixel(box.Max.X, box.Min.Y);
            // Objects seen edge-on still show as at least 2 pixels.
            var rectangle = new RectangleF(corner.X, corner.Y, Math.Max(2, opposite.X - corner.X), Math.Max(2, opposite.Y - corner.Y));
            if (rendered)
            {
                using var fill = new SolidBrush(item.IsSelected ? Color.FromArgb(200, 250, 230, 120) : Color.FromArgb(200, 110, 140, 190));
                graphics.FillRectangle(fill, rectangle);
            }
            using var outline = new Pen(item.IsSelected ? Color.Yellow : Color.Black, 2);
            graphics.DrawRectangle(outline, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
        }

        if (DrawAxes)
        {
            // The world axes icon in the lower-left corner.
            var origin = new PointF(20, bitmap.Height - 20);
            using var xAxis = new Pen(Color.Red, 2);
            using var yAxis = new Pen(Color.Green, 2);
            graphics.DrawLine(xAxis, origin, new PointF(origin.X + 30, origin.Y));
            graphics.DrawLine(yAxis, origin, new PointF(origin.X, origin.Y - 30));
        }
        return bitmap;
    }
}
