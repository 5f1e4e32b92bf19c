/*
 * Tests that program assignments and tag positions saved on a room survive regeneration. TwoRooms
 * builds a two-room plan whose engine resolves program ids through the panel's program library,
 * then returns the plan, the library and the left room. Each test changes that room, saves it with
 * SaveRoomData, regenerates, and looks the room up again by location with RoomAt. The plan
 * returned by TwoRooms is disposed by each caller's using declaration.
 */
using System.Drawing;
using Rhino.UI;
using XPlanner.Commands;
using XPlanner.Model;
using XPlanner.Services;
using XPlanner.UI.ViewModels;
using Xunit;
using static XPlanner.Tests.Plan;

namespace XPlanner.Tests
{
    /// <summary>Room data kept on the wall curves (RoomDataStore), and the room edit mode that saves it.</summary>
    public class RoomDataTests
    {
        /// <summary>The panel's program library and its resolver, on a plan of two rooms.</summary>
        private static async Task<(Plan Plan, ProgramLibraryViewModel Library, Room Left)> TwoRooms()
        {
            var plan = new Plan();
            var library = new ProgramLibraryViewModel(null);
            library.LoadFrom(ProgramLibraryService.Load(plan.Doc));
            // The resolver searches the library's flat list on every call, so a node removed later
            // makes FirstOrDefault return null and the resolved program null.
            plan.Engine.ProgramResolver = id => library.GetFlatList().FirstOrDefault(n => n.UniqueId == id)?.ToSpaceProgram();
            int walls = plan.WallLayer("0.2");
            plan.DrawTwoRooms(walls);
            var rooms = await plan.Generate();
            // The left room is the one whose tag lies at x < 5.
            return (plan, library, rooms.Single(r => r.TagPosition.X < 5));
        }

        /// <summary>
        /// Single throws unless exactly one current room contains the point, so tests check the
        /// rooms the latest generation produced rather than an earlier reference.
        /// </summary>
        private static Room RoomAt(Plan plan, Rhino.Geometry.Point3d point) => plan.Engine.Rooms.Values.Single(r => r.Contains(point));

        [Fact]
        public async Task AssignedProgramSurvivesAFullRegeneration()
        {
            var (plan, library, left) = await TwoRooms();
            using var _ = plan;
            var program = library.GetFlatList().First(n => n.Name == "Exam").ToSpaceProgram();
            left.UpdateProgram(program);
            plan.Engine.SaveRoomData(left);

            await plan.Generate();

            var room = RoomAt(plan, Pt(2.5, 3));
            Assert.Equal(program.UniqueId, room.Program.UniqueId);
            Assert.Equal("Clinical Exam", room.Program.Department);
            // The tag shows the program name, then the area rounded to a whole number: 27.84 shows
            // as 28.
            Assert.Equal("Exam\n28 M²", room.Tag.PlainText);
            Assert.True(RoomAt(plan, Pt(7.5, 3)).Program.IsUnassigned);
        }

        [Fact]
        public async Task ProgramNoLongerInTheLibraryFallsBackToUnassigned()
        {
            var (plan, library, left) = await TwoRooms();
            using var _ = plan;
            var node = library.GetFlatList().First(n => n.Name == "Exam");
            left.UpdateProgram(node.ToSpaceProgram());
            plan.Engine.SaveRoomData(left);
            // After removal the node is no longer in GetFlatList, so the saved id cannot be
            // resolved.
            node.Parent.Children.Remove(node);

            await plan.Generate();

            var room = RoomAt(plan, Pt(2.5, 3));
            Assert.True(room.Program.IsUnassigned);
            Assert.Equal("Unassigned\n28 M²", room.Tag.PlainText);
        }

        [Fact]
        public async Task DraggedTagIsSavedUntilARightClickEndsEditMode()
        {
            var (plan, library, left) = await TwoRooms();
            using var _ = plan;
            left.UpdateProgram(library.GetFlatList().First(n => n.Name == "Exam").ToSpaceProgram());
            plan.Engine.SaveRoomData(left);
            var view = plan.Doc.Views.ActiveView;
            view.MainViewport.ZoomBoundingBox(new Rhino.Geometry.BoundingBox(Pt(0, 0), Pt(10, 8))); // 100 pixels a meter
            var tag = view.MainViewport.WorldToClient(left.TagPosition);
            // Client coordinates are truncated to whole pixels.
            var grab = new Point((int)tag.X, (int)tag.Y);

            RoomEditMode.Toggle(plan.Engine);
            Assert.True(RoomEditMode.IsActive);
            MouseCallback.SendMouseDown(view, grab, MouseButton.Left);
            // At 100 pixels a meter, 50 px right and 100 px up moves the tag 0.5 m in x and 1 m in
            // y, since client y grows downward.
            MouseCallback.SendMouseMove(view, new Point(grab.X + 50, grab.Y - 100), MouseButton.Left);
            MouseCallback.SendMouseUp(view, new Point(grab.X + 50, grab.Y - 100), MouseButton.Left);
            // So the tag moved from (2.5, 3) to (3, 4).
            Assert.Equal(Pt(3, 4), left.TagPosition);

            // A right button press at the grab point ends edit mode without moving the tag.
            MouseCallback.SendMouseDown(view, grab, MouseButton.Right);
            Assert.False(RoomEditMode.IsActive);

            // The regenerated room still has the dragged position, so the drag was saved to the
            // room data.
            await plan.Generate();
            Assert.Equal(Pt(3, 4), RoomAt(plan, Pt(2.5, 3)).TagPosition);
        }
    }
}
