// Stand-in for Rhino 8's RhinoCommon, written from the plug-in's calls: views and display
// conduits. Nothing is rendered: a redraw runs every enabled conduit against a pipeline that
// counts what it was asked to draw, by kind. The viewport is a top view of a fixed client
// size, mapped to the world through a zoom that the host's part sets.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum PointStyle { Simple = 1, ControlPoint = 2, RoundControlPoint = 3, ActivePoint = 4, RoundActivePoint = 5, X = 7 }

    public class DisplayMaterial
    {
        public DisplayMaterial(Color diffuse) { }
    }

    /// <summary>Counts the draw calls it receives, by kind.</summary>
    public class DisplayPipeline
    {
        private readonly Dictionary<string, int> _counts = new();

        /// <summary>Number of draw calls per kind ("Curve", "Hatch", "Annotation", ...).</summary>
        public IReadOnlyDictionary<string, int> Counts => _counts;

        private void Count(string kind) => _counts[kind] = _counts.GetValueOrDefault(kind) + 1;

        public void DrawCurve(Curve curve, Color color, int thickness) => Count("Curve");
        public void DrawHatch(Hatch hatch, Color hatchColor, Color boundaryColor) => Count("Hatch");
        public void DrawAnnotation(AnnotationBase annotation, Color color) => Count("Annotation");
        public void DrawLine(Line line, Color color, int thickness) => Count("Line");
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) => Count("Point");
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => Count("MeshShaded");
        public void Draw2dRectangle(Rectangle rectangle, Color strokeColor, int thickness, Color fillColor) => Count("2dRectangle");
        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height, string fontface) => Count("2dText");
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoViewport viewport, DisplayPipeline display) { Viewport = viewport; Display = display; }
        public RhinoViewport Viewport { get; }
        public DisplayPipeline Display { get; }
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        internal CalculateBoundingBoxEventArgs(RhinoViewport viewport, DisplayPipeline display) : base(viewport, display) { }
        public BoundingBox BoundingBox { get; private set; } = BoundingBox.Unset;

        public void IncludeBoundingBox(BoundingBox box)
        {
            var b = BoundingBox;
            b.Union(box);
            BoundingBox = b;
        }
    }

    /// <summary>Draws into every view while enabled.</summary>
    public class DisplayConduit
    {
        private static readonly EnabledSet<DisplayConduit> Active = new();

        public bool Enabled { get => Active.Contains(this); set => Active.Set(this, value); }

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }

        internal static void DrawAll(RhinoViewport viewport, DisplayPipeline pipeline)
        {
            var conduits = Active.Snapshot();
            foreach (var c in conduits) c.CalculateBoundingBox(new CalculateBoundingBoxEventArgs(viewport, pipeline));
            foreach (var c in conduits) c.DrawForeground(new DrawEventArgs(viewport, pipeline));
        }
    }

    public class RhinoView
    {
        public RhinoViewport MainViewport { get; } = new();
        public RhinoViewport ActiveViewport => MainViewport;

        /// <summary>The pipeline of the latest redraw: what the conduits drew.</summary>
        public DisplayPipeline DisplayPipeline { get; private set; } = new();

        public void Redraw()
        {
            var pipeline = new DisplayPipeline();
            DisplayConduit.DrawAll(MainViewport, pipeline);
            DisplayPipeline = pipeline;
        }
    }

    /// <summary>A top view of 1000 × 800 pixels.</summary>
    public class RhinoViewport
    {
        private const int Width = 1000, Height = 800;
        private Point3d _center = Point3d.Origin;
        private double _pixelsPerUnit = 10;

        public Rectangle Bounds => new(0, 0, Width, Height);
        public Plane ConstructionPlane() => Plane.WorldXY;

        /// <summary>Centres the view on the box and zooms so that it fills the view.</summary>
        public bool ZoomBoundingBox(BoundingBox box)
        {
            if (!box.IsValid) return false;
            _center = box.Center;
            double w = Math.Max(box.Max.X - box.Min.X, 1e-9), h = Math.Max(box.Max.Y - box.Min.Y, 1e-9);
            _pixelsPerUnit = Math.Min(Width / w, Height / h);
            return true;
        }

        public Point2d WorldToClient(Point3d worldPoint) => new(
            (worldPoint.X - _center.X) * _pixelsPerUnit + Width / 2.0,
            Height / 2.0 - (worldPoint.Y - _center.Y) * _pixelsPerUnit);

        /// <summary>The vertical line through the world point under the client point.</summary>
        public Line ClientToWorld(Point clientPoint)
        {
            double x = _center.X + (clientPoint.X - Width / 2.0) / _pixelsPerUnit;
            double y = _center.Y - (clientPoint.Y - Height / 2.0) / _pixelsPerUnit;
            return new Line(new Point3d(x, y, 1000), new Point3d(x, y, -1000));
        }
    }
}
