using System.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using XPlanner.Core;
using XPlanner.Events;
using XPlanner.Extensions;
using XPlanner.Model;
using XPlanner.Services;
using Xunit;

// The engine listens to Rhino's static document events: one document at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XPlanner.Tests
{
    /// <summary>
    /// Rhino's part: a document in meters with the monitoring layer "Level 1", wall layers under
    /// it, and the settings and engine that the panel builds for the document.
    /// </summary>
    internal sealed class Plan : IDisposable
    {
        public RhinoDoc Doc { get; }
        public SettingsManager Settings { get; }
        public PlanningEngine Engine { get; }
        public Layer Level { get; }

        public Plan()
        {
            Doc = RhinoDoc.Create(null);
            Doc.ModelUnitSystem = UnitSystem.Meters;
            // Add returns the new layer's index; the indexer gives the Layer whose Id the wall
            // layers use as parent.
            Level = Doc.Layers[Doc.Layers.Add("Level 1", Color.Black)];
            Settings = new SettingsManager(Doc);
            // The engine is built from these settings and is disposed before them.
            Engine = new PlanningEngine(Settings);
        }

        public int WallLayer(string thickness) =>
            Doc.Layers.Add(new Layer { Name = WallLayerName.Format(thickness), ParentLayerId = Level.Id });

        public static Point3d[] Rectangle(double x0, double y0, double x1, double y1) =>
            new[] { new Point3d(x0, y0, 0), new Point3d(x1, y0, 0), new Point3d(x1, y1, 0), new Point3d(x0, y1, 0), new Point3d(x0, y0, 0) };

        public static Curve Curve(params Point3d[] points) =>
            points.Length == 2 ? new LineCurve(points[0], points[1]) : new PolylineCurve(points);

        public static Point3d Pt(double x, double y) => new(x, y, 0);

        public Guid Add(int layer, params Point3d[] points) =>
            Doc.Objects.AddCurve(Curve(points), new ObjectAttributes { LayerIndex = layer });

        /// <summary>A 10 × 6 rectangle of 0.2 walls split by a partition at x = 5; returns the partition's id.</summary>
        public Guid DrawTwoRooms(int wallLayer)
        {
            Add(wallLayer, Rectangle(0, 0, 10, 6));
            return Add(wallLayer, Pt(5, 0), Pt(5, 6));
        }

        /// <summary>Monitors the level's wall layers as SettingsViewModel does and generates all rooms.</summary>
        public async Task<List<Room>> Generate()
        {
            var wallLayers = Doc.Layers.Where(l => l.ParentLayerId == Level.Id && WallLayerName.IsWallLayer(l.Name)).Select(l => l.Index).ToList();
            // Cleared first so layers from an earlier call do not pile up; live updates only
            // follow these layers.
            Settings.CurrentSettings.MonitoredLayers.Clear();
            Settings.CurrentSettings.MonitoredLayers.AddRange(wallLayers);
            return (await Engine.GenerateRoomsAsync(wallLayers)).ToList();
        }

        /// <summary>Makes a change in the document and waits for the engine to regenerate the rooms.</summary>
        public async Task Regenerated(Action change)
        {
            var done = new TaskCompletionSource();
            // TrySetResult, because RoomChanged may fire more than once and a second SetResult
            // would throw.
            EventHandler<RoomChangedEventArgs> handler = (_, _) => done.TrySetResult();
            // Subscribed before the change, so an event raised during it is not missed.
            Engine.RoomChanged += handler;
            try
            {
                change();
                // The 10 s timeout fails the test instead of hanging it.
                Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(10000)));
            }
            finally { Engine.RoomChanged -= handler; }
        }

        /// <summary>
        /// A null area counts as 0; sorting makes the list independent of room order.
        /// </summary>
        public List<double> Areas() => Engine.Rooms.Values.Select(r => r.Area ?? 0).OrderBy(a => a).ToList();

        public void Dispose()
        {
            Engine.Dispose();
            Settings.Dispose();
        }
    }
}
