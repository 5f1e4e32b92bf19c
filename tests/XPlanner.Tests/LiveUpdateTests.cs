/*
 * Checks that the engine follows changes to wall curves in the document without being asked,
 * starting from Plan's two rooms of 28. Plan.Regenerated makes a change and waits up to ten
 * seconds for RoomChanged. The tests also show that a regeneration never starts while another is
 * still raising RoomChanged, and that curves on layers outside MonitoredLayers are ignored.
 */
using Rhino.DocObjects;
using Xunit;
using static XPlanner.Tests.Plan;

namespace XPlanner.Tests
{
    /// <summary>The engine follows the document: DocumentWatcher → batch → RegenerateRoomsAsync.</summary>
    public class LiveUpdateTests
    {
        [Fact]
        public async Task AddingMovingAndDeletingAWallRegeneratesTheRooms()
        {
            using var plan = new Plan();
            int walls = plan.WallLayer("0.2");
            plan.DrawTwoRooms(walls);
            await plan.Generate();

            var wall = Guid.Empty;
            // A wall across the right room at y = 3 splits it into two equal rooms; moved to y = 2
            // it splits it unequally.
            await plan.Regenerated(() => wall = plan.Add(walls, Pt(5, 3), Pt(10, 3)));
            Assert.Equal(new double[] { 13, 13, 28 }, plan.Areas());

            await plan.Regenerated(() => plan.Doc.Objects.Replace(wall, Curve(Pt(5, 2), Pt(10, 2))));
            Assert.Equal(new double[] { 9, 18, 28 }, plan.Areas());

            await plan.Regenerated(() => plan.Doc.Objects.Delete(wall, true));
            Assert.Equal(new double[] { 28, 28 }, plan.Areas());
        }

        [Fact]
        public async Task AWallDrawnDuringARegenerationWaitsForIt()
        {
            using var plan = new Plan();
            int walls = plan.WallLayer("0.2");
            plan.DrawTwoRooms(walls);
            await plan.Generate();
            int running = 0, overlaps = 0, runs = 0;
            plan.Engine.RoomChanged += (_, _) =>
            {
                // Interlocked is used because RoomChanged may be raised off the test's thread;
                // running above 1 would mean two regenerations overlapped.
                if (Interlocked.Increment(ref running) > 1) Interlocked.Increment(ref overlaps);
                // On the first run only, a second wall is drawn and the handler then holds the
                // regeneration for 300 ms, so the new wall arrives mid-run.
                if (Interlocked.Increment(ref runs) == 1) { plan.Add(walls, Pt(5, 3), Pt(10, 3)); Thread.Sleep(300); }
                Interlocked.Decrement(ref running);
            };

            plan.Add(walls, Pt(0, 3), Pt(5, 3));
            // Polls for up to ten seconds until the second regeneration has raised RoomChanged.
            for (int i = 0; i < 100 && runs < 2; i++) await Task.Delay(100);

            Assert.Equal(0, overlaps);
            // Both walls at y = 3 end up applied, giving four equal rooms.
            Assert.Equal(new double[] { 13, 13, 13, 13 }, plan.Areas());
        }

        [Fact]
        public async Task CurveOnAnUnmonitoredLayerIsIgnored()
        {
            using var plan = new Plan();
            plan.Add(plan.WallLayer("0.2"), Rectangle(0, 0, 10, 6));
            await plan.Generate();
            int changes = 0;
            plan.Engine.RoomChanged += (_, _) => changes++;

            // Layer 0 is not among the wall layers that Generate puts into MonitoredLayers.
            plan.Doc.Objects.AddCurve(Curve(Pt(5, 0), Pt(5, 6)), new ObjectAttributes { LayerIndex = 0 });
            // With nothing to wait on, the test allows 300 ms for any regeneration before checking
            // that none happened.
            await Task.Delay(300);

            Assert.Equal(0, changes);
            Assert.Single(plan.Engine.Rooms);
        }
    }
}
