// Stand-in for Rhino 8's RhinoCommon, written from the plug-in's calls: curves.
// Only curves made of straight segments are modelled (LineCurve, PolylineCurve, degree-1
// NurbsCurve and PolyCurves of those); arcs and free-form curves are beyond this stand-in.
// Every curve is a chain of vertices, each with its curve parameter; between two vertices
// the parameter runs linearly. Planar work (offset, containment, orientation) is done in the
// given plane, intersections in world XY.
using Rhino.Geometry.Collections;
using Rhino.Runtime;

namespace Rhino.Runtime
{
    public abstract class CommonObject : IDisposable
    {
        public virtual bool IsValid => true;
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }
    }
}

namespace Rhino.Geometry
{
    public enum CurveEnd { None = 0, Start = 1, End = 2, Both = 3 }
    public enum CurveOrientation { Undefined = 0, Clockwise = -1, CounterClockwise = 1 }
    public enum PointContainment { Unset, Inside, Outside, Coincident }
    public enum CurveOffsetCornerStyle { None = 0, Sharp = 1, Round = 2, Smooth = 3, Chamfer = 4 }
    [Flags] public enum CurveSimplifyOptions { None = 0, SplitAtFullyMultipleKnots = 1, RebuildLines = 2, RebuildArcs = 4, RebuildRationals = 8, AdjustG1 = 16, Merge = 32, All = 63 }

    public abstract class GeometryBase : CommonObject
    {
        public abstract GeometryBase Duplicate();
        public abstract BoundingBox GetBoundingBox(bool accurate);
    }

    public abstract partial class Curve : GeometryBase
    {
        private const double Tiny = 1e-12;
        internal Point3d[] P;
        internal double[] T;

        internal Curve(Point3d[] points, double[] parameters) { P = points; T = parameters; }

        /// <summary>A curve of this kind through the given vertices and parameters.</summary>
        internal abstract Curve Make(Point3d[] points, double[] parameters);

        internal static double[] Indices(int count) => Enumerable.Range(0, count).Select(i => (double)i).ToArray();

        // ---------------------------------------------------------------- properties

        public Interval Domain => new(T[0], T[^1]);
        public Point3d PointAtStart => P[0];
        public Point3d PointAtEnd => P[^1];
        public virtual int Degree => 1;
        public int SpanCount => P.Length - 1;
        public bool IsClosed => P.Length >= 4 && P[0].DistanceTo(P[^1]) <= Tiny;
        public Vector3d TangentAtStart => Direction(0);
        public Vector3d TangentAtEnd => Direction(P.Length - 2);

        public override bool IsValid
        {
            get
            {
                if (P == null || P.Length < 2 || T.Length != P.Length) return false;
                for (int i = 0; i < P.Length; i++)
                    if (!P[i].IsValid || !RhinoMath.IsValidDouble(T[i]) || (i > 0 && T[i] <= T[i - 1])) return false;
                return GetLength() > Tiny;
            }
        }

        // ---------------------------------------------------------------- evaluation

        private Vector3d Direction(int segment)
        {
            var d = P[segment + 1] - P[segment];
            d.Unitize();
            return d;
        }

        /// <summary>Index of the segment whose parameter span holds t (end segments for t outside).</summary>
        internal int SegmentAt(double t)
        {
            for (int i = 0; i < P.Length - 2; i++)
                if (t < T[i + 1]) return i;
            return P.Length - 2;
        }

        public Point3d PointAt(double t)
        {
            int i = SegmentAt(t);
            double s = (t - T[i]) / (T[i + 1] - T[i]);
            return P[i] + (P[i + 1] - P[i]) * s;
        }

        public Vector3d TangentAt(double t) => Direction(SegmentAt(t));

        public double GetLength()
        {
            double l = 0;
            for (int i = 0; i + 1 < P.Length; i++) l += P[i].DistanceTo(P[i + 1]);
            return l;
        }

        public bool IsShort(double tolerance) => GetLength() <= tolerance;

        /// <summary>Parameter at the given arc length from the start.</summary>
        internal double ParameterAtLength(double length)
        {
            for (int i = 0; i + 1 < P.Length; i++)
            {
                double seg = P[i].DistanceTo(P[i + 1]);
                if (length <= seg || i == P.Length - 2)
                    return T[i] + (seg > 0 ? Math.Clamp(length / seg, 0, 1) : 0) * (T[i + 1] - T[i]);
                length -= seg;
            }
            return T[^1];
        }

        public Point3d PointAtNormalizedLength(double length) => PointAt(ParameterAtLength(length * GetLength()));

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = T[0];
            double best = double.MaxValue;
            for (int i = 0; i + 1 < P.Length; i++)
            {
                double s = ClosestOnSegment(P[i], P[i + 1], testPoint);
                double d = (P[i] + (P[i + 1] - P[i]) * s).DistanceTo(testPoint);
                if (d < best) { best = d; t = T[i] + s * (T[i + 1] - T[i]); }
            }
            return true;
        }

        internal static double ClosestOnSegment(Point3d a, Point3d b, Point3d p)
        {
            var d = b - a;
            double l2 = d * d;
            return l2 <= 0 ? 0 : Math.Clamp((p - a) * d / l2, 0, 1);
        }

        internal double DistanceTo(Point3d p)
        {
            ClosestPoint(p, out double t);
            return PointAt(t).DistanceTo(p);
        }

        public double[] DivideByCount(int segmentCount, bool includeEnds, out Point3d[] points)
        {
            var ts = new List<double>();
            double length = GetLength();
            int last = IsClosed ? segmentCount - 1 : segmentCount;
            for (int i = includeEnds ? 0 : 1; i <= (includeEnds ? last : segmentCount - 1); i++)
                ts.Add(ParameterAtLength(length * i / segmentCount));
            points = ts.Select(PointAt).ToArray();
            return ts.ToArray();
        }

        public bool TryGetPolyline(out Polyline polyline)
        {
            polyline = new Polyline(P);
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new(P);

        public override GeometryBase Duplicate() => DuplicateCurve();
        public virtual Curve DuplicateCurve() => Make((Point3d[])P.Clone(), (double[])T.Clone());

        // ---------------------------------------------------------------- editing

        public virtual bool Reverse()
        {
            Array.Reverse(P);
            T = T.Reverse().Select(t => -t).ToArray();
            return true;
        }

        public bool MakeClosed(double tolerance)
        {
            if (IsClosed) return true;
            if (P.Length < 3 || (tolerance > 0 && P[0].DistanceTo(P[^1]) > tolerance)) return false;
            if (P[0].DistanceTo(P[^1]) <= tolerance) P[^1] = P[0];
            else { P = P.Append(P[0]).ToArray(); T = T.Append(T[^1] + 1).ToArray(); }
            return true;
        }

        /// <summary>The piece between two parameters, keeping this curve's parameters.</summary>
        public Curve Trim(double t0, double t1)
        {
            t0 = Math.Max(t0, T[0]);
            t1 = Math.Min(t1, T[^1]);
            if (t1 - t0 <= Tiny) return null;
            var pts = new List<Point3d> { PointAt(t0) };
            var ts = new List<double> { t0 };
            for (int i = 0; i < P.Length; i++)
                if (T[i] > t0 && T[i] < t1) { pts.Add(P[i]); ts.Add(T[i]); }
            pts.Add(PointAt(t1));
            ts.Add(t1);
            var piece = Make(pts.ToArray(), ts.ToArray());
            return piece.GetLength() > Tiny ? piece : null;
        }

        /// <summary>The pieces between the given interior parameters.</summary>
        public Curve[] Split(IEnumerable<double> t)
        {
            var cuts = t.Where(x => x > T[0] && x < T[^1]).Distinct().OrderBy(x => x).ToList();
            if (cuts.Count == 0) return null;
            cuts.Insert(0, T[0]);
            cuts.Add(T[^1]);
            var pieces = new List<Curve>();
            for (int i = 0; i + 1 < cuts.Count; i++)
            {
                var piece = Trim(cuts[i], cuts[i + 1]);
                if (piece != null) pieces.Add(piece);
            }
            return pieces.ToArray();
        }

        /// <summary>Continues the end segments so the curve covers [t0, t1].</summary>
        public Curve Extend(double t0, double t1)
        {
            if (IsClosed) return null;
            var pts = (Point3d[])P.Clone();
            var ts = (double[])T.Clone();
            if (t0 < T[0]) { pts[0] = PointAt(t0); ts[0] = t0; }
            if (t1 > T[^1]) { pts[^1] = PointAt(t1); ts[^1] = t1; }
            return Make(pts, ts);
        }

        /// <summary>Drops vertices between collinear segments; null when nothing changes.</summary>
        public Curve Simplify(CurveSimplifyOptions options, double distanceTolerance, double angleToleranceRadians)
        {
            // The options are ignored in this stub: only vertices between collinear segments, or
            // closer than the distance tolerance, are dropped. Rhino applies the requested
            // options, such as rebuilding lines and arcs or merging segments.
            var keep = new List<int> { 0 };
            for (int i = 1; i + 1 < P.Length; i++)
            {
                var a = P[i] - P[keep[^1]];
                var b = P[i + 1] - P[i];
                if (a.Length <= distanceTolerance) continue;
                if (b.Length > distanceTolerance && Vector3d.VectorAngle(a, b) <= angleToleranceRadians) continue;
                keep.Add(i);
            }
            keep.Add(P.Length - 1);
            if (keep.Count == P.Length) return null;
            var pts = keep.Select(i => P[i]).ToArray();
            var ts = keep.Select(i => T[i]).ToArray();
            return pts.Length == 2 ? new LineCurve(pts[0], pts[1], ts[0], ts[1]) : Make(pts, ts);
        }

        /// <summary>
        /// Offsets by a distance to the right of the curve's direction seen from the plane's +Z
        /// (negative: to the left), corners mitred, keeping this curve's parameters.
        /// </summary>
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            // The tolerance and cornerStyle arguments are not read here, so every corner is mitred
            // whatever style is asked for. Rhino rounds, smooths or chamfers corners as requested
            // and fits the result within the tolerance.
            int n = P.Length;
            bool closed = IsClosed;
            var local = P.Select(p => plane.ToLocal(p)).ToArray();
            var shifted = new (double X, double Y, double DX, double DY)[n - 1];
            for (int i = 0; i + 1 < n; i++)
            {
                double dx = local[i + 1].X - local[i].X, dy = local[i + 1].Y - local[i].Y, l = Math.Sqrt(dx * dx + dy * dy);
                if (l <= Tiny) return null;
                shifted[i] = (local[i].X + distance * dy / l, local[i].Y - distance * dx / l, dx, dy);
            }
            var pts = new Point3d[n];
            for (int i = 0; i < n; i++)
            {
                int before = i - 1, after = i;
                if (closed && i == 0) before = n - 2;
                if (closed && i == n - 1) after = 0;
                var (x, y) = before < 0 ? (shifted[0].X, shifted[0].Y)
                    : after > n - 2 ? (shifted[n - 2].X + shifted[n - 2].DX, shifted[n - 2].Y + shifted[n - 2].DY)
                    : Mitre(shifted[before], shifted[after]);
                pts[i] = plane.PointAt(x, y, local[i].H);
            }
            return new[] { Make(pts, (double[])T.Clone()) };
        }

        private static (double, double) Mitre((double X, double Y, double DX, double DY) a, (double X, double Y, double DX, double DY) b)
        {
            double cross = a.DX * b.DY - a.DY * b.DX;
            if (Math.Abs(cross) <= 1e-9 * Math.Sqrt((a.DX * a.DX + a.DY * a.DY) * (b.DX * b.DX + b.DY * b.DY)))
                return (b.X, b.Y);
            double s = ((b.X - a.X) * b.DY - (b.Y - a.Y) * b.DX) / cross;
            return (a.X + s * a.DX, a.Y + s * a.DY);
        }

        // ---------------------------------------------------------------- regions

        /// <summary>Twice the signed area of the closed vertex chain in the plane (counter-clockwise positive).</summary>
        internal double SignedArea(Plane plane)
        {
            double a = 0;
            for (int i = 0; i + 1 < P.Length; i++)
            {
                var p = plane.ToLocal(P[i]);
                var q = plane.ToLocal(P[i + 1]);
                a += p.X * q.Y - q.X * p.Y;
            }
            return a / 2;
        }

        public CurveOrientation ClosedCurveOrientation(Plane plane)
        {
            if (!IsClosed) return CurveOrientation.Undefined;
            double a = SignedArea(plane);
            return a > 0 ? CurveOrientation.CounterClockwise : a < 0 ? CurveOrientation.Clockwise : CurveOrientation.Undefined;
        }

        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed) return PointContainment.Unset;
            if (DistanceTo(testPoint) <= tolerance) return PointContainment.Coincident;
            var q = plane.ToLocal(testPoint);
            bool inside = false;
            for (int i = 0; i + 1 < P.Length; i++)
            {
                var a = plane.ToLocal(P[i]);
                var b = plane.ToLocal(P[i + 1]);
                if ((a.Y > q.Y) != (b.Y > q.Y) && q.X < a.X + (q.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y))
                    inside = !inside;
            }
            return inside ? PointContainment.Inside : PointContainment.Outside;
        }

        // ---------------------------------------------------------------- joining

        /// <summary>Joins curves whose ends meet within the tolerance into chains.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) =>
            JoinCurves(inputCurves, joinTolerance, false);

        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection)
        {
            var open = inputCurves.Where(c => c != null).Select(c => c.DuplicateCurve()).ToList();
            var result = new List<Curve>();
            while (open.Count > 0)
            {
                var chain = new List<Curve> { open[0] };
                open.RemoveAt(0);
                for (bool grown = true; grown && !Closes(chain, joinTolerance);)
                {
                    grown = false;
                    foreach (var c in open)
                    {
                        var head = chain[0].PointAtStart;
                        var tail = chain[^1].PointAtEnd;
                        if (c.PointAtStart.DistanceTo(tail) <= joinTolerance) chain.Add(c);
                        else if (c.PointAtEnd.DistanceTo(head) <= joinTolerance) chain.Insert(0, c);
                        else if (!preserveDirection && c.PointAtEnd.DistanceTo(tail) <= joinTolerance) { c.Reverse(); chain.Add(c); }
                        else if (!preserveDirection && c.PointAtStart.DistanceTo(head) <= joinTolerance) { c.Reverse(); chain.Insert(0, c); }
                        else continue;
                        open.Remove(c);
                        grown = true;
                        break;
                    }
                }
                // Pieces joined into one chain come back as a single PolylineCurve in this stub,
                // whereas Rhino returns such a join as a PolyCurve made of the input segments.
                result.Add(chain.Count == 1 ? chain[0] : Chain(chain, joinTolerance));
            }
            return result.ToArray();
        }

        private static bool Closes(List<Curve> chain, double tolerance) => chain.Count == 1
            ? chain[0].IsClosed
            : chain[^1].PointAtEnd.DistanceTo(chain[0].PointAtStart) <= tolerance;

        /// <summary>One polyline through a chain of curves, parameters continued from piece to piece.</summary>
        private static Curve Chain(List<Curve> chain, double tolerance)
        {
            var pts = new List<Point3d>(chain[0].P);
            var ts = new List<double>(chain[0].T);
            foreach (var c in chain.Skip(1))
            {
                double shift = ts[^1] - c.T[0];
                for (int i = 1; i < c.P.Length; i++) { pts.Add(c.P[i]); ts.Add(c.T[i] + shift); }
            }
            if (Closes(chain, tolerance)) pts[^1] = pts[0];
            return new PolylineCurve(pts.ToArray(), ts.ToArray());
        }

        /// <summary>
        /// With radius 0 and trimming: each curve trimmed or extended, at its end nearer its pick
        /// point, to where the lines of the two end segments cross; both keep their parameters.
        /// </summary>
        public static Curve[] CreateFilletCurves(Curve curve0, Point3d point0, Curve curve1, Point3d point1,
            double radius, bool join, bool trim, bool arcExtension, double tolerance, double angleTolerance)
        {
            // The radius, join, arcExtension and both tolerances are not read. This stub always
            // returns the two curves trimmed or extended to meet at a sharp corner, whereas Rhino
            // builds a fillet arc for a positive radius and, with join set, returns the pieces
            // joined into one curve.
            if (curve0 == null || curve1 == null) return Array.Empty<Curve>();
            bool atStart0 = curve0.PointAtStart.DistanceTo(point0) <= curve0.PointAtEnd.DistanceTo(point0);
            bool atStart1 = curve1.PointAtStart.DistanceTo(point1) <= curve1.PointAtEnd.DistanceTo(point1);
            var (a0, a1) = curve0.EndSegment(atStart0);
            var (b0, b1) = curve1.EndSegment(atStart1);
            double dax = a1.X - a0.X, day = a1.Y - a0.Y, dbx = b1.X - b0.X, dby = b1.Y - b0.Y;
            double cross = dax * dby - day * dbx;
            if (Math.Abs(cross) <= 1e-12) return Array.Empty<Curve>();
            double s = ((b0.X - a0.X) * dby - (b0.Y - a0.Y) * dbx) / cross;
            var corner = a0 + (a1 - a0) * s;
            var c0 = curve0.MoveEnd(atStart0, corner);
            var c1 = curve1.MoveEnd(atStart1, corner);
            return c0 == null || c1 == null ? Array.Empty<Curve>() : new[] { c0, c1 };
        }

        private (Point3d, Point3d) EndSegment(bool atStart) => atStart ? (P[0], P[1]) : (P[^2], P[^1]);

        /// <summary>Copy with one end moved along its end segment's line to the given point.</summary>
        private Curve MoveEnd(bool atStart, Point3d point)
        {
            int i = atStart ? 0 : P.Length - 2;
            var d = P[i + 1] - P[i];
            double t = T[i] + (point - P[i]) * d / (d * d) * (T[i + 1] - T[i]);
            var pts = (Point3d[])P.Clone();
            var ts = (double[])T.Clone();
            if (atStart && t >= T[1] || !atStart && t <= T[^2]) return null;
            pts[atStart ? 0 : ^1] = point;
            ts[atStart ? 0 : ^1] = t;
            return Make(pts, ts);
        }
    }

    public class LineCurve : Curve
    {
        public LineCurve(Point3d from, Point3d to) : this(from, to, 0, from.DistanceTo(to)) { }
        public LineCurve(Line line) : this(line.From, line.To) { }
        internal LineCurve(Point3d from, Point3d to, double t0, double t1) : base(new[] { from, to }, new[] { t0, t1 }) { }
        public Line Line => new(P[0], P[1]);

        internal override Curve Make(Point3d[] points, double[] parameters) => points.Length == 2
            ? new LineCurve(points[0], points[1], parameters[0], parameters[1])
            : new PolylineCurve(points, parameters);
    }

    public class PolylineCurve : Curve
    {
        /// <summary>A polyline whose parameter i is its vertex i.</summary>
        public PolylineCurve(IEnumerable<Point3d> points) : this(points.ToArray(), null) { }
        internal PolylineCurve(Point3d[] points, double[] parameters) : base(points, parameters ?? Indices(points.Length)) { }
        public int PointCount => P.Length;
        public Point3d Point(int index) => P[index];
        public Polyline ToPolyline() => new(P);
        internal override Curve Make(Point3d[] points, double[] parameters) => new PolylineCurve(points, parameters);
    }

    /// <summary>Degree-1 NURBS curve: a polyline of control points with its knots as parameters.</summary>
    public class NurbsCurve : Curve
    {
        internal NurbsCurve(Point3d[] points, double[] parameters) : base(points, parameters) { }
        public NurbsCurvePointList Points => new(P.Length);
        internal override Curve Make(Point3d[] points, double[] parameters) => new NurbsCurve(points, parameters);
    }

    /// <summary>A chain of segment curves whose domains follow one another.</summary>
    public class PolyCurve : Curve
    {
        private readonly List<Curve> _segments = new();

        public PolyCurve() : base(Array.Empty<Point3d>(), Array.Empty<double>()) { }

        public int SegmentCount => _segments.Count;
        public Curve SegmentCurve(int index) => index >= 0 && index < _segments.Count ? _segments[index] : null;

        public int SegmentIndex(double t)
        {
            for (int i = 0; i < _segments.Count; i++)
                if (t <= _segments[i].Domain.T1) return i;
            return _segments.Count - 1;
        }

        /// <summary>Appends a segment, shifting its domain to follow the last one.</summary>
        public bool Append(Curve curve)
        {
            if (curve == null) return false;
            var c = curve.DuplicateCurve();
            double shift = (T.Length > 0 ? T[^1] : c.T[0]) - c.T[0];
            c.T = c.T.Select(t => t + shift).ToArray();
            _segments.Add(c);
            Rebuild();
            return true;
        }

        /// <summary>Replaces nested polycurves by their segments.</summary>
        public bool RemoveNesting()
        {
            if (!_segments.Any(s => s is PolyCurve)) return false;
            var flat = _segments.SelectMany(s => s is PolyCurve pc ? pc._segments : new List<Curve> { s }).ToList();
            _segments.Clear();
            _segments.AddRange(flat);
            Rebuild();
            return true;
        }

        private void Rebuild()
        {
            var pts = new List<Point3d>();
            var ts = new List<double>();
            foreach (var s in _segments)
                for (int i = pts.Count == 0 ? 0 : 1; i < s.P.Length; i++) { pts.Add(s.P[i]); ts.Add(s.T[i]); }
            P = pts.ToArray();
            T = ts.ToArray();
        }

        public override bool Reverse()
        {
            _segments.Reverse();
            foreach (var s in _segments) s.Reverse();
            Rebuild();
            return true;
        }

        public override Curve DuplicateCurve()
        {
            var copy = new PolyCurve();
            foreach (var s in _segments) copy.Append(s);
            return copy;
        }

        internal override Curve Make(Point3d[] points, double[] parameters)
        {
            var pc = new PolyCurve();
            for (int i = 0; i + 1 < points.Length; i++)
                pc.Append(new LineCurve(points[i], points[i + 1], parameters[i], parameters[i + 1]));
            return pc;
        }
    }

    public class AreaMassProperties
    {
        private AreaMassProperties(double area) { Area = area; }
        public double Area { get; }

        /// <summary>Area enclosed by a closed planar curve; null for an open one.</summary>
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed) return null;
            var n = new Vector3d();
            var p = closedPlanarCurve.P;
            for (int i = 0; i + 1 < p.Length; i++)
                n += Vector3d.CrossProduct(p[i] - p[0], p[i + 1] - p[0]);
            return new AreaMassProperties(n.Length / 2);
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class NurbsCurvePointList
    {
        internal NurbsCurvePointList(int count) { Count = count; }
        public int Count { get; }
    }
}
