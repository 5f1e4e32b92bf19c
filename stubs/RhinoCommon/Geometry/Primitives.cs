// Stand-in for Rhino 8's RhinoCommon, written from the plug-in's calls: points, vectors,
// planes, intervals, lines, boxes and the other value types of Rhino.Geometry.
using System.Collections;
using Rhino.Collections;

namespace Rhino
{
    /// <summary>Rhino's sentinel for "no value".</summary>
    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321e+308;
        public static bool IsValidDouble(double x) => x != UnsetValue && double.IsFinite(x);
    }
}

namespace Rhino.Collections
{
    public class RhinoList<T> : IEnumerable<T>
    {
        protected readonly List<T> Items;
        public RhinoList() { Items = new List<T>(); }
        public RhinoList(IEnumerable<T> items) { Items = new List<T>(items); }
        public int Count => Items.Count;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        public void Add(T item) => Items.Add(item);
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.Geometry
{
    public struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Point3d Origin => new(0, 0, 0);
        public static Point3d Unset => new(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public double DistanceTo(Point3d other) => (this - other).Length;
        public static Point3d operator +(Point3d a, Point3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator +(Point3d a, Vector3d v) => new(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator -(Point3d a, Vector3d v) => new(a.X - v.X, a.Y - v.Y, a.Z - v.Z);
        public static Point3d operator /(Point3d a, double s) => new(a.X / s, a.Y / s, a.Z / s);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public bool Equals(Point3d other) => this == other;
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public override string ToString() => FormattableString.Invariant($"{X},{Y}");
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Vector3d XAxis => new(1, 0, 0);
        public static Vector3d YAxis => new(0, 1, 0);
        public static Vector3d ZAxis => new(0, 0, 1);
        public static Vector3d Unset => new(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public bool Unitize()
        {
            double l = Length;
            if (l <= 0 || !IsValid) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        /// <summary>Angle between two vectors, in [0, π].</summary>
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            if (!a.Unitize() || !b.Unitize()) return RhinoMath.UnsetValue;
            return Math.Acos(Math.Clamp(a * b, -1.0, 1.0));
        }

        /// <summary>Counter-clockwise angle from a to b about the plane's Z axis, in [0, 2π).</summary>
        public static double VectorAngle(Vector3d a, Vector3d b, Plane plane)
        {
            // Unlike RhinoCommon, which returns RhinoMath.UnsetValue when either vector has no
            // component in the plane, this stub carries on: Atan2(0, 0) is 0, so such a vector
            // counts as pointing along the plane's X axis.
            double ax = a * plane.XAxis, ay = a * plane.YAxis, bx = b * plane.XAxis, by = b * plane.YAxis;
            double angle = Math.Atan2(by, bx) - Math.Atan2(ay, ax);
            if (angle < 0) angle += 2 * Math.PI;
            return angle >= 2 * Math.PI ? 0 : angle;
        }

        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator *(Vector3d a, double s) => new(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator *(double s, Vector3d a) => a * s;
        public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new(-a.X, -a.Y, -a.Z);
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    public struct Plane
    {
        public Plane(Plane other) : this() { Origin = other.Origin; XAxis = other.XAxis; YAxis = other.YAxis; ZAxis = other.ZAxis; }

        public Plane(Point3d origin, Vector3d normal) : this()
        {
            normal.Unitize();
            var x = Math.Abs(normal.Z) > 0.9 ? Vector3d.XAxis : Vector3d.ZAxis;
            var y = Vector3d.CrossProduct(normal, x);
            y.Unitize();
            x = Vector3d.CrossProduct(y, normal);
            Origin = origin; XAxis = x; YAxis = y; ZAxis = normal;
        }

        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection) : this()
        {
            xDirection.Unitize();
            var z = Vector3d.CrossProduct(xDirection, yDirection);
            z.Unitize();
            var y = Vector3d.CrossProduct(z, xDirection);
            Origin = origin; XAxis = xDirection; YAxis = y; ZAxis = z;
        }

        public static Plane WorldXY => new(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public Point3d Origin { get; set; }
        public double OriginX => Origin.X;
        public double OriginY => Origin.Y;
        public double OriginZ => Origin.Z;
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }

        /// <summary>Plane coordinates (x, y, height) of a world point.</summary>
        public (double X, double Y, double H) ToLocal(Point3d p)
        {
            var v = p - Origin;
            return (v * XAxis, v * YAxis, v * ZAxis);
        }

        public Point3d PointAt(double x, double y, double h = 0) => Origin + XAxis * x + YAxis * y + ZAxis * h;
    }

    public struct Interval
    {
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double T0 { get; set; }
        public double T1 { get; set; }
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Mid => 0.5 * (T0 + T1);
        public static Interval Unset => new(RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public double ParameterAt(double normalizedParameter) => T0 + normalizedParameter * (T1 - T0);
        public bool IncludesParameter(double t) => t >= Min && t <= Max;
        public override string ToString() => FormattableString.Invariant($"{T0},{T1}");
    }

    public struct Line
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public Vector3d Direction => To - From;
        public double Length => From.DistanceTo(To);
        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public Point3d PointAt(double t) => From + Direction * t;
        public NurbsCurve ToNurbsCurve() => new(new[] { From, To }, new[] { 0.0, Length });
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

        public BoundingBox(IEnumerable<Point3d> points) : this(Point3d.Unset, Point3d.Unset)
        {
            foreach (var p in points) Union(p);
        }

        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public static BoundingBox Empty => new(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public static BoundingBox Unset => new(Point3d.Unset, Point3d.Unset);
        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => new(0.5 * (Min.X + Max.X), 0.5 * (Min.Y + Max.Y), 0.5 * (Min.Z + Max.Z));

        public void Union(Point3d p)
        {
            if (!IsValid) { Min = p; Max = p; return; }
            Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
            Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
        }

        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            Union(other.Min);
            Union(other.Max);
        }

        public void Inflate(double amount)
        {
            if (!IsValid) return;
            var d = new Vector3d(amount, amount, amount);
            Min -= d;
            Max += d;
        }

        public Point3d ClosestPoint(Point3d p) => new(
            Math.Clamp(p.X, Min.X, Max.X), Math.Clamp(p.Y, Min.Y, Max.Y), Math.Clamp(p.Z, Min.Z, Max.Z));

        public bool Intersects(BoundingBox other) =>
            IsValid && other.IsValid && Min.X <= other.Max.X && other.Min.X <= Max.X
            && Min.Y <= other.Max.Y && other.Min.Y <= Max.Y && Min.Z <= other.Max.Z && other.Min.Z <= Max.Z;
    }

    public struct Sphere
    {
        public Sphere(Point3d center, double radius) { Center = center; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
    }

    public struct Rectangle3d
    {
        private readonly Plane _plane;
        private readonly double _x0, _y0, _x1, _y1;

        /// <summary>A rectangle in the plane with the two given corners.</summary>
        public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerB)
        {
            _plane = plane;
            var a = plane.ToLocal(cornerA);
            var b = plane.ToLocal(cornerB);
            _x0 = Math.Min(a.X, b.X); _y0 = Math.Min(a.Y, b.Y); _x1 = Math.Max(a.X, b.X); _y1 = Math.Max(a.Y, b.Y);
        }

        public Point3d Corner(int i) => i switch
        {
            0 => _plane.PointAt(_x0, _y0),
            1 => _plane.PointAt(_x1, _y0),
            2 => _plane.PointAt(_x1, _y1),
            _ => _plane.PointAt(_x0, _y1),
        };

        /// <summary>The closed outline as a degree-1 curve, parameterised by length.</summary>
        public NurbsCurve ToNurbsCurve()
        {
            double w = _x1 - _x0, h = _y1 - _y0;
            return new NurbsCurve(new[] { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) },
                                  new[] { 0, w, w + h, 2 * w + h, 2 * w + 2 * h });
        }
    }

    /// <summary>An ordered list of points.</summary>
    public class Polyline : RhinoList<Point3d>
    {
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }
        public bool IsClosed => Count >= 4 && this[0].DistanceTo(this[Count - 1]) <= 1e-12;
        public PolylineCurve ToPolylineCurve() => Count < 2 ? null : new PolylineCurve(Items);
    }
}
