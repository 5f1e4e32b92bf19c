/*
 * Tests WallGenerator and Wall directly, without a plan. Sync runs one generator's three steps in
 * order: sync the curves, resolve affected joints, then compute wall boundaries. The checks cover
 * mitred corners, splitting a wall where another meets it, walls created from crossing curves,
 * zero-thickness walls, removal of collinear boundary vertices, and the engine's spatial room
 * index.
 */
using Rhino;
using Rhino.Geometry;
using XPlanner.Algorithms;
using XPlanner.Model;
using XPlanner.Services;
using Xunit;
using static XPlanner.Tests.Plan;

namespace XPlanner.Tests
{
    /// <summary>Walls from wall curves (WallGenerator, Wall, JointResolver) and the room geometry built on them.</summary>
    public class WallGeneratorTests
    {
        /// <summary>
        /// Each generator gets a new document set to meters.
        /// </summary>
        private static WallGenerator Generator()
        {
            var doc = RhinoDoc.Create(null);
            doc.ModelUnitSystem = UnitSystem.Meters;
            return new WallGenerator(new PlanningSettings(doc));
        }

        private static async Task Sync(WallGenerator generator, Guid id, Curve curve)
        {
            // Every curve is synced at thickness 0.2, with an empty second list.
            await generator.SanitizeAndSyncWallsAsync(new List<(Guid, Curve, double)> { (id, curve, 0.2) }, new List<Guid>());
            await generator.ResolveAffectedJointsAsync();
            await generator.ComputeAllWallBoundariesAsync();
        }

        private static bool HasVertex(Curve boundary, double x, double y)
        {
            boundary.TryGetPolyline(out Polyline polyline);
            // A vertex counts as present within 1e-9 of (x, y).
            return polyline.Any(p => p.DistanceTo(Pt(x, y)) < 1e-9);
        }

        [Fact]
        public async Task ClosedRectangleBecomesFourWallsMitredAtTheCorners()
        {
            var generator = Generator();
            await Sync(generator, Guid.NewGuid(), Curve(Rectangle(0, 0, 10, 6)));

            var walls = generator.AllWalls.ToList();
            Assert.Equal(4, walls.Count);
            foreach (var wall in walls)
            {
                Assert.True(wall.Boundary.IsClosed);
                double length = wall.SourceCurve.GetLength();
                // Mitred ends keep each wall's area at centerline length × thickness: a 10 m side
                // gives 2 m².
                Assert.Equal(length * 0.2, AreaMassProperties.Compute(wall.Boundary).Area, 9); // as wide as thick
            }
            // Both walls at each corner end on the same mitre line through the outer and inner corners.
            foreach (var (x, y, sx, sy) in new[] { (0, 0, 1, 1), (10, 0, -1, 1), (10, 6, -1, -1), (0, 6, 1, -1) })
                Assert.Equal(2, walls.Count(w => HasVertex(w.Boundary, x - 0.1 * sx, y - 0.1 * sy) && HasVertex(w.Boundary, x + 0.1 * sx, y + 0.1 * sy)));
        }

        [Fact]
        public async Task InteriorWallSplitsTheWallItMeets()
        {
            var generator = Generator();
            var outline = Guid.NewGuid();
            await Sync(generator, outline, Curve(Rectangle(0, 0, 10, 6)));
            // The interior wall meets the bottom side at its midpoint (5, 0).
            await Sync(generator, Guid.NewGuid(), Curve(Pt(5, 0), Pt(5, 3)));

            var pieces = generator.GetWallsBySourceId(outline).Where(w => w.SourceCurve.PointAtStart.Y == 0 && w.SourceCurve.PointAtEnd.Y == 0).ToList();
            // The bottom side is split into two 5 m pieces.
            Assert.Equal(new[] { 5.0, 5.0 }, pieces.Select(w => w.SourceCurve.GetLength()));
            var joint = Assert.Single(generator.AllJoints, j => j.Position == Pt(5, 0));
            // Three connections: the two bottom pieces and the interior wall.
            Assert.Equal(3, joint.ConnectionCount);
            // The interior wall's 0.1 side face meets the bottom wall's inner face at (4.9, 0.1).
            Assert.True(HasVertex(generator.AllWalls.Single(w => w.SourceCurveId != outline).Boundary, 4.9, 0.1));
        }

        [Fact]
        public async Task CrossingCurvesInOneBatchReturnOnlyTheWallsThatStay()
        {
            var generator = Generator();
            var curves = new List<(Guid, Curve, double)> { (Guid.NewGuid(), Curve(Pt(0, 0), Pt(10, 0)), 0.2), (Guid.NewGuid(), Curve(Pt(5, -3), Pt(5, 3)), 0.2) };

            var changed = await generator.SanitizeAndSyncWallsAsync(curves, new List<Guid>());

            // Each curve is split at the crossing (5, 0), giving four walls.
            Assert.Equal(4, changed.Count);
            // Each returned wall is the instance the generator holds under its Id.
            Assert.All(changed, w => Assert.Same(w, generator.GetWallById(w.Id)));
        }

        [Fact]
        public void ZeroThicknessWallIsBoundedByItsCurve()
        {
            var doc = RhinoDoc.Create(null);
            var wall = new Wall(0, Guid.NewGuid(), Curve(Pt(0, 0), Pt(4, 0)), 0, new PlanningSettings(doc));

            Assert.Equal(CurveHealthResult.ZeroThicknessWall, wall.ComputeWallBoundary());
            // The boundary length equals the 4 m curve.
            Assert.Equal(4, wall.Boundary.GetLength(), 9);
        }

        [Fact]
        public void SimplifyBoundaryDropsCollinearVertices()
        {
            // (4, 0) and (0, 3) lie on straight runs.
            var boundary = new PolylineCurve(new[] { Pt(0, 0), Pt(4, 0), Pt(10, 0), Pt(10, 6), Pt(0, 6), Pt(0, 3), Pt(0, 0) });

            Room.SimplifyBoundary(boundary, 0.001).TryGetPolyline(out Polyline simple);

            Assert.Equal(new[] { Pt(0, 0), Pt(10, 0), Pt(10, 6), Pt(0, 6), Pt(0, 0) }, simple);
        }

        [Fact]
        public async Task SpatialIndexFindsRoomsByRegion()
        {
            using var plan = new Plan();
            int walls = plan.WallLayer("0.2");
            plan.DrawTwoRooms(walls);
            var rooms = await plan.Generate();
            var left = rooms.Single(r => r.TagPosition.X < 5);

            var found = plan.Engine.SpatialIndex.FindRoomsInRegion(new BoundingBox(Pt(1, 1), Pt(2, 2)));

            Assert.Same(left, Assert.Single(found));
            // The box spans x = 4 to 6 and so overlaps both rooms.
            Assert.Equal(2, plan.Engine.SpatialIndex.FindRoomsInRegion(new BoundingBox(Pt(4, 1), Pt(6, 2))).Count());
            // A point outside the plan, with a 1.5 radius reaching only the left room.
            Assert.Same(left, Assert.Single(plan.Engine.SpatialIndex.FindRoomsNearPoint(Pt(-1, 3), 1.5)));
        }
    }
}
