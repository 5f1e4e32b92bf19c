// Stand-in for Rhino 8's RhinoCommon, written from the plug-in's calls: curve Boolean
// regions and unions, handed on to NetTopologySuite. The curves' linework is noded (snapped
// to a grid of the tolerance) and polygonized; each face of that arrangement is a region.
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.OverlayNG;
using NetTopologySuite.Operation.Polygonize;
using NtsGeometry = NetTopologySuite.Geometries.Geometry;
using NtsPolygon = NetTopologySuite.Geometries.Polygon;

namespace Rhino.Geometry
{
    /// <summary>The regions that a set of planar curves bound: the faces of their arrangement.</summary>
    public class CurveBooleanRegions : IDisposable
    {
        private readonly List<Curve[]> _regions = new();
        private readonly List<int[][]> _segmentCurves = new();

        public int RegionCount => _regions.Count;

        /// <summary>Outer boundary first, then the holes, as closed polylines.</summary>
        public Curve[] RegionCurves(int regionIndex) => _regions[regionIndex].Select(c => c.DuplicateCurve()).ToArray();
        public int BoundaryCount(int regionIndex) => _regions[regionIndex].Length;
        public int SegmentCount(int regionIndex, int boundaryIndex) => _segmentCurves[regionIndex][boundaryIndex].Length;

        /// <summary>
        /// Index of the input curve that the boundary segment lies on; -1 where it lies on none,
        /// or on more than one (input curves overlapping there).
        /// </summary>
        public int SegmentDetails(int regionIndex, int boundaryIndex, int segmentIndex, out Interval subDomain, out bool reversed)
        {
            var boundary = _regions[regionIndex][boundaryIndex];
            subDomain = new Interval(boundary.T[segmentIndex], boundary.T[segmentIndex + 1]);
            reversed = false;
            return _segmentCurves[regionIndex][boundaryIndex][segmentIndex];
        }

        public void Dispose() { }

        internal static CurveBooleanRegions Compute(List<Curve> curves, Plane plane, double tolerance)
        {
            var nts = new Nts(plane, tolerance);
            NtsGeometry lines = nts.Factory.CreateMultiLineString(curves.Select(nts.LineString).ToArray());
            var noded = UnaryUnionNG.Union(lines, nts.Precision);
            var polygonizer = new Polygonizer();
            polygonizer.Add(noded);
            var result = new CurveBooleanRegions();
            foreach (var face in polygonizer.GetPolygons().Cast<NtsPolygon>())
            {
                var rings = new[] { face.Shell }.Concat(face.Holes).ToArray();
                result._regions.Add(rings.Select(nts.Curve).ToArray<Curve>());
                result._segmentCurves.Add(rings.Select(r => SegmentSources(r, curves, tolerance, nts)).ToArray());
            }
            return result;
        }

        private static int[] SegmentSources(LinearRing ring, List<Curve> curves, double tolerance, Nts nts)
        {
            var c = ring.Coordinates;
            var sources = new int[c.Length - 1];
            for (int s = 0; s < sources.Length; s++)
            {
                var a = nts.Point(c[s]);
                var b = nts.Point(c[s + 1]);
                var mid = a + (b - a) * 0.5;
                var on = Enumerable.Range(0, curves.Count)
                    .Where(i => curves[i].DistanceTo(a) <= tolerance && curves[i].DistanceTo(b) <= tolerance && curves[i].DistanceTo(mid) <= tolerance)
                    .Take(2).ToList();
                sources[s] = on.Count == 1 ? on[0] : -1;
            }
            return sources;
        }
    }

    public abstract partial class Curve
    {
        /// <summary>Every region the curves bound (combineRegions is not modelled: faces are never merged).</summary>
        public static CurveBooleanRegions CreateBooleanRegions(IEnumerable<Curve> curves, Plane plane, bool combineRegions, double tolerance) =>
            CurveBooleanRegions.Compute(curves.Where(c => c != null && c.IsValid).ToList(), plane, tolerance);

        /// <summary>Boundaries of the union of the areas that closed curves enclose.</summary>
        public static Curve[] CreateBooleanUnion(IEnumerable<Curve> curves, double tolerance)
        {
            var plane = Plane.WorldXY;
            var nts = new Nts(plane, tolerance);
            var polygons = curves.Where(c => c != null && c.IsClosed)
                .Select(c => nts.Factory.CreatePolygon(nts.Ring(c)).Buffer(0)).ToList();
            if (polygons.Count == 0) return Array.Empty<Curve>();
            var union = UnaryUnionNG.Union(polygons, nts.Precision);
            var result = new List<Curve>();
            for (int i = 0; i < union.NumGeometries; i++)
                if (union.GetGeometryN(i) is NtsPolygon p)
                    result.AddRange(new[] { p.Shell }.Concat(p.Holes).Select(nts.Curve));
            return result.ToArray();
        }
    }

    /// <summary>Conversion between curves and NetTopologySuite geometry in a plane's coordinates.</summary>
    internal sealed class Nts
    {
        private readonly Plane _plane;
        public readonly PrecisionModel Precision;
        public readonly GeometryFactory Factory;

        public Nts(Plane plane, double tolerance)
        {
            _plane = plane;
            Precision = new PrecisionModel(1.0 / Math.Max(tolerance, 1e-9));
            Factory = new GeometryFactory(Precision);
        }

        private Coordinate[] Coordinates(Curve c) => c.P.Select(p => { var l = _plane.ToLocal(p); return new Coordinate(l.X, l.Y); }).ToArray();
        public LineString LineString(Curve c) => Factory.CreateLineString(Coordinates(c));
        public LinearRing Ring(Curve c) => Factory.CreateLinearRing(Coordinates(c));
        public Point3d Point(Coordinate c) => _plane.PointAt(c.X, c.Y);
        public PolylineCurve Curve(LineString ring) => new(ring.Coordinates.Select(Point));
    }
}
