// Stand-in for Rhino's RhinoCommon API: points, vectors, planes, boxes and geometry (namespace Rhino.Geometry).
using Rhino.DocObjects;

namespace Rhino.Geometry;

public readonly struct Point3d(double x, double y, double z)
{
    public double X { get; } = x;
    public double Y { get; } = y;
    public double Z { get; } = z;

    public static Point3d Origin => new(0, 0, 0);

    public static Point3d operator +(Point3d point, Vector3d vector) => new(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);
    public static Point3d operator -(Point3d point, Vector3d vector) => new(point.X - vector.X, point.Y - vector.Y, point.Z - vector.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
}

public readonly struct Vector3d(double x, double y, double z)
{
    public double X { get; } = x;
    public double Y { get; } = y;
    public double Z { get; } = z;

    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);

    public static Vector3d operator *(Vector3d vector, double t) => new(vector.X * t, vector.Y * t, vector.Z * t);
    public static Vector3d operator *(double t, Vector3d vector) => vector * t;
    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    internal static double Dot(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    internal static Vector3d Cross(Vector3d a, Vector3d b)
        => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    internal Vector3d Unitized() => Length > 0 ? this * (1 / Length) : this;

    public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
}

public struct Plane
{
    /// <summary>A plane through <paramref name="origin"/>; the axes are made unit length.</summary>
    public Plane(Point3d origin, Vector3d xAxis, Vector3d yAxis)
    {
        Origin = origin;
        XAxis = xAxis.Unitized();
        YAxis = yAxis.Unitized();
    }

    public static Plane WorldXY => new(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);

    public Point3d Origin { get; set; }
    public Vector3d XAxis { get; }
    public Vector3d YAxis { get; }
    public readonly Vector3d ZAxis => Vector3d.Cross(XAxis, YAxis).Unitized();

    /// <summary>The foot of the perpendicular from <paramref name="testPoint"/> onto the plane.</summary>
    public readonly Point3d ClosestPoint(Point3d testPoint)
    {
        var normal = ZAxis;
        return testPoint - normal * Vector3d.Dot(testPoint - Origin, normal);
    }

    internal readonly Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
}

public struct BoundingBox
{
    public BoundingBox(Point3d min, Point3d max)
    {
        Min = min;
        Max = max;
    }

    /// <summary>A box holding nothing; the first Union takes the other box.</summary>
    public static BoundingBox Empty => new(
        new Point3d(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity),
        new Point3d(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity));

    /// <summary>A box that was never set; invalid like Empty.</summary>
    public static BoundingBox Unset => new(
        new Point3d(double.NaN, double.NaN, double.NaN),
        new Point3d(double.NaN, double.NaN, double.NaN));

    public Point3d Min { get; set; }
    public Point3d Max { get; set; }

    /// <summary>Finite corners with Min no greater than Max on every axis (a single point is valid).</summary>
    public readonly bool IsValid =>
        double.IsFinite(Min.X) && double.IsFinite(Min.Y) && double.IsFinite(Min.Z) &&
        double.IsFinite(Max.X) && double.IsFinite(Max.Y) && double.IsFinite(Max.Z) &&
        Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

    internal readonly Point3d Center => new((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);

    /// <summary>Grows this box to hold <paramref name="other"/>; an invalid box takes the other box.</summary>
    public void Union(BoundingBox other) => this = Union(this, other);

    /// <summary>The box holding both; when one is invalid, the other one.</summary>
    public static BoundingBox Union(BoundingBox a, BoundingBox b)
    {
        if (!a.IsValid) return b;
        if (!b.IsValid) return a;
        return new BoundingBox(
            new Point3d(Math.Min(a.Min.X, b.Min.X), Math.Min(a.Min.Y, b.Min.Y), Math.Min(a.Min.Z, b.Min.Z)),
            new Point3d(Math.Max(a.Max.X, b.Max.X), Math.Max(a.Max.Y, b.Max.Y), Math.Max(a.Max.Z, b.Max.Z)));
    }

    internal static BoundingBox FromPoints(IEnumerable<Point3d> points)
    {
        var box = Empty;
        foreach (var point in points) box = Union(box, new BoundingBox(point, point));
        return box;
    }

    internal readonly Point3d[] Corners() =>
    [
        new(Min.X, Min.Y, Min.Z), new(Max.X, Min.Y, Min.Z), new(Max.X, Max.Y, Min.Z), new(Min.X, Max.Y, Min.Z),
        new(Min.X, Min.Y, Max.Z), new(Max.X, Min.Y, Max.Z), new(Max.X, Max.Y, Max.Z), new(Min.X, Max.Y, Max.Z)
    ];

    public override readonly string ToString() => $"{Min} - {Max}";
}

/// <summary>Geometry given by its points; its bounds are those of the points.</summary>
public abstract class GeometryBase
{
    private protected GeometryBase(IEnumerable<Point3d> points) => Points = points.ToArray();

    private protected IReadOnlyList<Point3d> Points { get; }

    public abstract ObjectType ObjectType { get; }

    /// <summary>The stand-in's boxes are always exact, whatever <paramref name="accurate"/> says.</summary>
    public BoundingBox GetBoundingBox(bool accurate) => BoundingBox.FromPoints(Points);
}

public sealed class Mesh : GeometryBase
{
    public Mesh(IEnumerable<Point3d> vertices) : base(vertices)
    {
    }

    public IReadOnlyList<Point3d> Vertices => Points;

    public override ObjectType ObjectType => ObjectType.Mesh;

    /// <summary>A mesh with the eight corners of <paramref name="box"/>.</summary>
    public static Mesh CreateFromBox(BoundingBox box)
        => box.IsValid ? new Mesh(box.Corners()) : throw new ArgumentException("The box is not valid.", nameof(box));
}

public sealed class Brep : GeometryBase
{
    private Brep(IEnumerable<Point3d> corners) : base(corners)
    {
    }

    public override ObjectType ObjectType => ObjectType.Brep;

    /// <summary>A solid box with the corners of <paramref name="box"/>.</summary>
    public static Brep CreateFromBox(BoundingBox box)
        => box.IsValid ? new Brep(box.Corners()) : throw new ArgumentException("The box is not valid.", nameof(box));

    /// <summary>A planar surface with the given corners.</summary>
    internal static Brep CreatePlanar(IEnumerable<Point3d> corners) => new(corners);
}
