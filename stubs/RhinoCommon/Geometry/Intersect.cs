// Stand-in for Rhino 8's RhinoCommon, written from the plug-in's calls: intersections of
// straight-segment curves, computed segment by segment in world XY.
using System.Collections;

namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        public bool IsPoint => !IsOverlap;
        public bool IsOverlap { get; internal set; }
        public Point3d PointA { get; internal set; }
        public Point3d PointB { get; internal set; }
        public double ParameterA { get; internal set; }
        public double ParameterB { get; internal set; }
        public Interval OverlapA { get; internal set; }
        public Interval OverlapB { get; internal set; }
    }

    public class CurveIntersections : IEnumerable<IntersectionEvent>
    {
        private readonly List<IntersectionEvent> _events;
        internal CurveIntersections(List<IntersectionEvent> events) { _events = events; }
        public int Count => _events.Count;
        public IntersectionEvent this[int index] => _events[index];
        public IEnumerator<IntersectionEvent> GetEnumerator() => _events.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class Intersection
    {
        /// <summary>
        /// Point events where the curves cross or touch (ends included) and overlap events
        /// where collinear pieces lie on one another.
        /// </summary>
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            var events = new List<IntersectionEvent>();
            if (curveA == null || curveB == null) return new CurveIntersections(events);
            // Only the straight segments between each curve's stored points are tested, and
            // overlapTolerance is never read. RhinoCommon intersects the curves' true shapes, arcs
            // and splines included, and uses overlapTolerance when it finds overlaps.
            for (int i = 0; i + 1 < curveA.P.Length; i++)
                for (int j = 0; j + 1 < curveB.P.Length; j++)
                    foreach (var ev in Segments(curveA, i, curveB, j, tolerance))
                        Merge(events, ev, tolerance);
            return new CurveIntersections(events);
        }

        /// <summary>Where the curve crosses or touches itself, away from the vertices that neighbouring segments share.</summary>
        public static CurveIntersections CurveSelf(Curve curve, double tolerance)
        {
            var events = new List<IntersectionEvent>();
            int n = curve.P.Length - 1;
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                {
                    bool neighbours = j == i + 1 || (curve.IsClosed && i == 0 && j == n - 1);
                    foreach (var ev in Segments(curve, i, curve, j, tolerance))
                    {
                        bool atSharedVertex = neighbours && !ev.IsOverlap
                            && (ev.PointA.DistanceTo(curve.P[j]) <= tolerance || ev.PointA.DistanceTo(curve.P[i]) <= tolerance);
                        if (!atSharedVertex) Merge(events, ev, tolerance);
                    }
                }
            return new CurveIntersections(events);
        }

        /// <summary>Parameter on the line (0 at From, 1 at To) where it meets the plane.</summary>
        public static bool LinePlane(Line line, Plane plane, out double lineParameter)
        {
            double denominator = line.Direction * plane.ZAxis;
            lineParameter = 0;
            if (Math.Abs(denominator) < 1e-12) return false;
            lineParameter = (plane.Origin - line.From) * plane.ZAxis / denominator;
            return true;
        }

        private static void Merge(List<IntersectionEvent> events, IntersectionEvent ev, double tolerance)
        {
            foreach (var other in events)
            {
                if (ev.IsOverlap && other.IsOverlap && Math.Abs(other.OverlapA.T1 - ev.OverlapA.T0) <= 1e-12)
                {
                    other.OverlapA = new Interval(other.OverlapA.T0, ev.OverlapA.T1);
                    other.OverlapB = new Interval(Math.Min(other.OverlapB.Min, ev.OverlapB.Min), Math.Max(other.OverlapB.Max, ev.OverlapB.Max));
                    return;
                }
                if (!ev.IsOverlap && (other.IsOverlap
                        ? other.OverlapA.IncludesParameter(ev.ParameterA)
                        : other.PointA.DistanceTo(ev.PointA) <= tolerance))
                    return;
            }
            if (ev.IsOverlap) events.RemoveAll(e => !e.IsOverlap && ev.OverlapA.IncludesParameter(e.ParameterA));
            events.Add(ev);
        }

        private static double Param(Curve c, int segment, double s) => c.T[segment] + s * (c.T[segment + 1] - c.T[segment]);

        /// <summary>Events between segment i of curve a and segment j of curve b.</summary>
        private static IEnumerable<IntersectionEvent> Segments(Curve a, int i, Curve b, int j, double tol)
        {
            Point3d a0 = a.P[i], a1 = a.P[i + 1], b0 = b.P[j], b1 = b.P[j + 1];
            double dax = a1.X - a0.X, day = a1.Y - a0.Y, dbx = b1.X - b0.X, dby = b1.Y - b0.Y;
            double la = Math.Sqrt(dax * dax + day * day), lb = Math.Sqrt(dbx * dbx + dby * dby);
            if (la <= 0 || lb <= 0) yield break;
            double cross = dax * dby - day * dbx;
            double offset = Math.Abs((b0.X - a0.X) * day - (b0.Y - a0.Y) * dax) / la;

            if (Math.Abs(cross) <= 1e-9 * la * lb)
            {
                if (offset > tol) yield break;
                // Collinear: the part of b lying on a, as fractions of a.
                double sb0 = ((b0.X - a0.X) * dax + (b0.Y - a0.Y) * day) / (la * la);
                double sb1 = ((b1.X - a0.X) * dax + (b1.Y - a0.Y) * day) / (la * la);
                double s0 = Math.Max(0, Math.Min(sb0, sb1)), s1 = Math.Min(1, Math.Max(sb0, sb1));
                if ((s1 - s0) * la > tol)
                {
                    double u0 = Curve.ClosestOnSegment(b0, b1, a0 + (a1 - a0) * s0);
                    double u1 = Curve.ClosestOnSegment(b0, b1, a0 + (a1 - a0) * s1);
                    yield return new IntersectionEvent
                    {
                        IsOverlap = true,
                        PointA = a0 + (a1 - a0) * s0,
                        PointB = b0 + (b1 - b0) * u0,
                        ParameterA = Param(a, i, s0),
                        ParameterB = Param(b, j, u0),
                        OverlapA = new Interval(Param(a, i, s0), Param(a, i, s1)),
                        OverlapB = new Interval(Math.Min(Param(b, j, u0), Param(b, j, u1)), Math.Max(Param(b, j, u0), Param(b, j, u1))),
                    };
                }
                else if ((s1 - s0) * la >= -tol)
                {
                    double s = Math.Clamp(0.5 * (s0 + s1), 0, 1);
                    yield return PointEvent(a, i, s, b, j, Curve.ClosestOnSegment(b0, b1, a0 + (a1 - a0) * s));
                }
                yield break;
            }

            // Crossing lines: accept the crossing when it lies on both segments within the tolerance.
            double sa = ((b0.X - a0.X) * dby - (b0.Y - a0.Y) * dbx) / cross;
            double ub = ((b0.X - a0.X) * day - (b0.Y - a0.Y) * dax) / cross;
            if (sa * la < -tol || (sa - 1) * la > tol || ub * lb < -tol || (ub - 1) * lb > tol) yield break;
            double cs = Math.Clamp(sa, 0, 1), cu = Math.Clamp(ub, 0, 1);
            var pa = a0 + (a1 - a0) * cs;
            var pb = b0 + (b1 - b0) * cu;
            if (pa.DistanceTo(pb) > tol) yield break;
            yield return PointEvent(a, i, cs, b, j, cu);
        }

        private static IntersectionEvent PointEvent(Curve a, int i, double s, Curve b, int j, double u) => new()
        {
            PointA = a.P[i] + (a.P[i + 1] - a.P[i]) * s,
            PointB = b.P[j] + (b.P[j + 1] - b.P[j]) * u,
            ParameterA = Param(a, i, s),
            ParameterB = Param(b, j, u),
        };
    }
}
