/*
 * Drives the plug-in end to end and checks what the viewport draws for generated rooms and where
 * the tag optimizer places a label. The first test reads the active view's per-kind draw counts
 * after each redraw, before and after tag styles change. The second test needs no document: it
 * gives TagPositionOptimizer a bare outline.
 */
using Rhino.Geometry;
using XPlanner.Algorithms;
using XPlanner.Model;
using Xunit;
using static XPlanner.Tests.Plan;

namespace XPlanner.Tests
{
    /// <summary>What the viewport shows: the conduit's hatches and tags, and where tags go.</summary>
    public class DisplayTests
    {
        [Fact]
        public async Task RedrawDrawsAHatchAndATagPerRoom()
        {
            using var plan = new Plan();
            int walls = plan.WallLayer("0.2");
            plan.DrawTwoRooms(walls);
            await plan.Generate();

            // After a redraw the pipeline holds a count per drawn kind, so two rooms should give
            // two hatches and two tags.
            plan.Doc.Views.Redraw();
            var drawn = plan.Doc.Views.ActiveView.DisplayPipeline.Counts;
            Assert.Equal((2, 2), (drawn["Hatch"], drawn["Annotation"]));

            // The panel's "<None>" tag style, applied to every room.
            foreach (var room in plan.Engine.Rooms.Values)
                room.RoomTag.Style.ApplyPreset(TagStylePreset.None);
            plan.Doc.Views.Redraw();
            Assert.Equal(2, plan.Doc.Views.ActiveView.DisplayPipeline.Counts["Hatch"]);
            // With the "<None>" preset the hatches still draw, but no annotation is drawn at all,
            // so the key is missing rather than zero.
            Assert.False(plan.Doc.Views.ActiveView.DisplayPipeline.Counts.ContainsKey("Annotation"));
        }

        [Fact]
        public void TagOfAnLShapedRoomSitsInsideItAwayFromItsWalls()
        {
            // An L of arms 2 wide: inside an arm no point is more than 1 from a wall, but where
            // the arms meet the clearance reaches about 1.17.
            var outline = new PolylineCurve(new[] { Pt(0, 0), Pt(10, 0), Pt(10, 2), Pt(2, 2), Pt(2, 10), Pt(0, 10), Pt(0, 0) });

            var tag = TagPositionOptimizer.FindOptimalPosition(new Curve[] { outline }, 0.01f);

            Assert.Equal(PointContainment.Inside, outline.Contains(tag, Plane.WorldXY, 0.001));
            outline.ClosestPoint(tag, out double t);
            Assert.True(outline.PointAt(t).DistanceTo(tag) > 1.1); // the widest spot is where the arms meet
            // The bounding box centre (5, 5) falls outside the L, so a tag at the box centre would
            // land outside the room.
            Assert.Equal(PointContainment.Outside, outline.Contains(outline.GetBoundingBox(false).Center, Plane.WorldXY, 0.001));
        }
    }
}
