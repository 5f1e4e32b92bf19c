// Stand-in for Rhino 8's RhinoCommon, written from the plug-in's calls: hatches, text,
// the spatial tree, and the brep and mesh types. Breps and meshes are not modelled (they
// stay empty); Room only reaches them when a hatch cannot be made.
using Rhino.DocObjects;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public class Hatch : GeometryBase
    {
        private Curve _outer;
        private List<Curve> _inner = new();

        public int PatternIndex { get; set; }
        public double PatternRotation { get; set; }
        public double PatternScale { get; set; } = 1.0;
        public Plane Plane { get; private set; } = Plane.WorldXY;

        public override bool IsValid => _outer != null && _outer.IsClosed && (AreaMassProperties.Compute(_outer)?.Area ?? 0) > 0;

        public static Hatch Create(Plane hatchPlane, Curve outerLoop, IEnumerable<Curve> innerLoops, int hatchPatternIndex, double rotationRadians, double scale)
        {
            if (outerLoop == null || !outerLoop.IsClosed) return null;
            return new Hatch
            {
                Plane = hatchPlane,
                _outer = outerLoop.DuplicateCurve(),
                _inner = (innerLoops ?? Enumerable.Empty<Curve>()).Where(c => c != null && c.IsClosed).Select(c => c.DuplicateCurve()).ToList(),
                PatternIndex = hatchPatternIndex,
                PatternRotation = rotationRadians,
                PatternScale = scale,
            };
        }

        /// <summary>One hatch per outer loop; a closed curve inside an odd number of the others is a hole of the smallest one holding it.</summary>
        public static Hatch[] Create(IEnumerable<Curve> curves, int hatchPatternIndex, double rotationRadians, double scale, double tolerance)
        {
            var closed = curves.Where(c => c != null && c.IsClosed).OrderByDescending(c => AreaMassProperties.Compute(c).Area).ToList();
            var holders = closed.Select(c => closed.Where(o => o != c && o.Contains(c.PointAtStart, Plane.WorldXY, tolerance) == PointContainment.Inside).ToList()).ToList();
            var hatches = new List<Hatch>();
            for (int i = 0; i < closed.Count; i++)
            {
                if (holders[i].Count % 2 != 0) continue;
                var holes = closed.Where((c, j) => holders[j].Count == holders[i].Count + 1 && holders[j].Contains(closed[i]));
                hatches.Add(Create(Plane.WorldXY, closed[i], holes, hatchPatternIndex, rotationRadians, scale));
            }
            return hatches.ToArray();
        }

        public override BoundingBox GetBoundingBox(bool accurate) => _outer?.GetBoundingBox(accurate) ?? BoundingBox.Unset;

        public override GeometryBase Duplicate() => Create(Plane, _outer, _inner, PatternIndex, PatternRotation, PatternScale);
    }

    public enum TextJustification { None = 0, Left = 1, Center = 2, Right = 4, Bottom = 65536, Middle = 131072, Top = 262144, BottomLeft = 65537, MiddleCenter = 131074 }

    public abstract class AnnotationBase : GeometryBase
    {
        public Plane Plane { get; set; } = Plane.WorldXY;
        public string PlainText { get; set; } = string.Empty;
        public double TextHeight { get; set; } = 1.0;
        public DimensionStyle ParentDimensionStyle { get; set; }
        /// <summary>
        /// This clears nothing and only returns true, unlike RhinoCommon, which removes the
        /// annotation's style overrides.
        /// </summary>
        public bool ClearPropertyOverrides() => true;

        /// <summary>A box around the text's origin, as wide as its longest line.</summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            // The box is only estimated from character count and text height, whereas RhinoCommon
            // measures the laid-out glyphs.
            double half = 0.5 * TextHeight * Math.Max(1, (PlainText ?? "").Split('\n').Max(l => l.Length));
            var box = new BoundingBox(new[] { Plane.PointAt(-half, -TextHeight), Plane.PointAt(half, TextHeight) });
            return box;
        }
    }

    public class TextEntity : AnnotationBase
    {
        public TextJustification Justification { get; set; }
        public TextHorizontalAlignment TextHorizontalAlignment { get; set; }
        public TextVerticalAlignment TextVerticalAlignment { get; set; }

        /// <summary>
        /// Here wrapped, rectWidth and rotationRadians are ignored and the justification and
        /// alignments stay at their defaults, unlike RhinoCommon, which wraps to rectWidth when
        /// asked and turns the text by rotationRadians.
        /// </summary>
        public static TextEntity Create(string text, Plane plane, DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians) => new()
        {
            PlainText = text,
            Plane = plane,
            ParentDimensionStyle = style,
            TextHeight = style?.TextHeight ?? 1.0,
        };

        public override GeometryBase Duplicate() => new TextEntity
        {
            Plane = Plane, PlainText = PlainText, TextHeight = TextHeight, ParentDimensionStyle = ParentDimensionStyle,
            Justification = Justification, TextHorizontalAlignment = TextHorizontalAlignment, TextVerticalAlignment = TextVerticalAlignment,
        };
    }

    /// <summary>Not modelled: no breps are made.</summary>
    public class Brep : GeometryBase
    {
        /// <summary>
        /// This always gives null, as if no planar brep could be made, whereas RhinoCommon builds
        /// planar breps from closed planar loops.
        /// </summary>
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance) => null;
        public override GeometryBase Duplicate() => new Brep();
        public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Unset;
    }

    public class MeshingParameters
    {
        public static MeshingParameters FastRenderMesh => new();
    }

    /// <summary>Not modelled: meshes stay empty.</summary>
    public class Mesh : GeometryBase
    {
        public MeshVertexList Vertices { get; } = new();
        public MeshVertexNormalList Normals { get; } = new();
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) => null;
        /// <summary>
        /// Nothing is added here, whereas RhinoCommon copies the other mesh's vertices and faces
        /// into this one.
        /// </summary>
        public void Append(Mesh other) { }
        public bool Compact() => true;
        public override GeometryBase Duplicate() => new Mesh();
        public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Unset;
    }

    public class RTreeEventArgs : EventArgs
    {
        internal RTreeEventArgs(int id) { Id = id; }
        public int Id { get; }
    }

    /// <summary>A spatial index over boxes, kept as a plain list.</summary>
    public class RTree : IDisposable
    {
        private readonly List<(BoundingBox Box, int Id)> _items = new();

        public bool Insert(BoundingBox box, int elementId) { _items.Add((box, elementId)); return true; }
        public bool Insert(Point3d point, int elementId) => Insert(new BoundingBox(point, point), elementId);
        /// <summary>
        /// The box is ignored and every entry with this id is dropped, unlike RhinoCommon, which
        /// removes the element only when both the box and the id match.
        /// </summary>
        public bool Remove(BoundingBox box, int elementId) => _items.RemoveAll(i => i.Id == elementId) > 0;
        public void Clear() => _items.Clear();
        public void Dispose() => _items.Clear();

        public bool Search(BoundingBox box, EventHandler<RTreeEventArgs> callback)
        {
            foreach (var item in _items.Where(i => i.Box.Intersects(box)).ToList())
                callback(this, new RTreeEventArgs(item.Id));
            return true;
        }

        public bool Search(Sphere sphere, EventHandler<RTreeEventArgs> callback)
        {
            foreach (var item in _items.Where(i => i.Box.ClosestPoint(sphere.Center).DistanceTo(sphere.Center) <= sphere.Radius).ToList())
                callback(this, new RTreeEventArgs(item.Id));
            return true;
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList { public int Count => 0; }
    public class MeshVertexNormalList { public bool ComputeNormals() => false; }
}
