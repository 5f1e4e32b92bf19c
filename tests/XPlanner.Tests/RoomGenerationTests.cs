/*
 * Tests room generation from wall curves on wall layers. Each test draws curves on a layer named
 * with a thickness, generates, and checks room count, area, tag text, listed walls and holes.
 * Areas are compared to whole numbers because the expected values are rounded.
 */
using XPlanner.Model;
using Xunit;
using static XPlanner.Tests.Plan;

namespace XPlanner.Tests
{
    /// <summary>Rooms from the monitored layer's wall layers (PlanningEngine.GenerateRoomsAsync).</summary>
    public class RoomGenerationTests
    {
        [Fact]
        public async Task RectangleAndPartitionMakeTwoTaggedRoomsListingTheirWalls()
        {
            using var plan = new Plan();
            int walls = plan.WallLayer("0.2");
            var partition = plan.DrawTwoRooms(walls);

            var rooms = await plan.Generate();

            Assert.Equal(2, rooms.Count);
            Assert.Single(rooms, r => r.TagPosition.X < 5);
            // The partition curve yields exactly one wall, which both rooms must list.
            var partitionWall = Assert.Single(plan.Engine.Walls, w => w.SourceCurveId == partition);
            foreach (var room in rooms)
            {
                Assert.Equal(28, room.Area); // 4.8 × 5.8 between the walls' faces
                Assert.True(room.Contains(room.TagPosition));
                Assert.Equal("Unassigned\n28 M²", room.Tag.PlainText);
                Assert.Equal(4, room.WallIds.Count);
                Assert.Contains(partitionWall.Id, room.WallIds);
                // Each listed wall runs along the room, half its thickness from the room's edge.
                foreach (var id in room.WallIds)
                {
                    var middle = plan.Engine.Walls.Single(w => w.Id == id).SourceCurve.PointAtNormalizedLength(0.5);
                    room.BoundaryCurves[0].ClosestPoint(middle, out double t);
                    // 0.1 is half the 0.2 thickness, checked to six decimal places.
                    Assert.Equal(0.1, room.BoundaryCurves[0].PointAt(t).DistanceTo(middle), 6);
                }
            }
        }

        [Fact]
        public async Task FreeStandingWallMakesAHoleInTheRoom()
        {
            using var plan = new Plan();
            int walls = plan.WallLayer("0.2");
            plan.Add(walls, Rectangle(0, 0, 10, 6));
            // A 2 m wall standing free inside the 10 × 6 rectangle.
            plan.Add(walls, Pt(3, 3), Pt(5, 3));

            var room = Assert.Single(await plan.Generate());

            // One outer boundary plus the hole cut by the free-standing wall.
            Assert.Equal(2, room.BoundaryCurves.Length);
            // 9.8 × 5.8 = 56.84, less the 2 × 0.2 = 0.4 hole, gives 56.44, rounded to 56.
            Assert.Equal(Math.Round(9.8 * 5.8 - 2 * 0.2), room.Area);
            // (4, 3) lies on the free-standing wall's centerline, inside the hole.
            Assert.False(room.Contains(Pt(4, 3)));
        }

        [Fact]
        public async Task OpenPlanMakesNoRoom()
        {
            using var plan = new Plan();
            // An open U of three segments encloses nothing but still gives three walls.
            plan.Add(plan.WallLayer("0.2"), Pt(0, 6), Pt(0, 0), Pt(10, 0), Pt(10, 6));

            Assert.Empty(await plan.Generate());
            Assert.Equal(3, plan.Engine.Walls.Count());
        }

        [Fact]
        public async Task CurveShorterThanTheToleranceMakesNoWall()
        {
            using var plan = new Plan();
            // A curve only 0.0005 long.
            plan.Add(plan.WallLayer("0.2"), Pt(1, 1), Pt(1.0005, 1));

            Assert.Empty(await plan.Generate());
            Assert.Empty(plan.Engine.Walls);
        }

        [Fact]
        public async Task RegionNoBiggerThanAWallStripIsNotARoom()
        {
            using var plan = new Plan();
            plan.Add(plan.WallLayer("0.2"), Rectangle(0, 0, 10, 6));
            // A zero-thickness partition closing off an 8 × 0.2 strip along the bottom wall's face.
            plan.Add(plan.WallLayer("0"), Pt(1, 0.1), Pt(1, 0.3), Pt(9, 0.3), Pt(9, 0.1));

            // The thin strip yields no second room.
            var room = Assert.Single(await plan.Generate());

            // 56.84 − 1.6 = 55.24, rounded to 55, so the strip is cut from the room's area.
            Assert.Equal(Math.Round(9.8 * 5.8 - 8 * 0.2), room.Area);
        }
    }
}
