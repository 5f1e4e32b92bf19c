using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using Rhino.UI.Controls;
using XPlanner.Core;
using XPlanner.Model;
using XPlanner.UI;
using XPlanner.UI.Controls;
using XPlanner.UI.Dialogs;
using XPlanner.UI.ViewModels;

namespace XPlanner.Commands
{
    /// <summary>
    /// EditRoom command — activates Room Edit Mode.
    /// In this mode the mouse cursor picks rooms directly in the 3D viewport;
    /// clicking a room opens RoomEditorDialog, left-dragging a room's preview point
    /// repositions the label tag anywhere (even outside the boundary),
    /// and dragging an empty area draws a window-selection rectangle
    /// (right-to-left = crossing mode).
    /// Right-click or re-running the command exits the mode.
    /// </summary>
    public class EditRoomCommand : Command
    {
        public EditRoomCommand()
        {
            // Instance points to the object most recently constructed.
            Instance = this;
        }

        public static EditRoomCommand Instance { get; private set; }
        public override string EnglishName => "EditRoom";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                // The mode works on the panel's engine, so the panel must be open with an engine.
                var panel = Panels.GetPanel<UI.Controls.XPDockablePanel>(doc);
                if (panel?.ViewModel?.PlanningEngine == null)
                {
                    RhinoApp.WriteLine("XPlanner panel is not open. Run 'XPlanner' command first.");
                    return Result.Cancel;
                }

                RoomEditMode.Toggle(panel.ViewModel.PlanningEngine);
                // Notify after Toggle so the panel reads the new IsActive state.
                panel.ViewModel.NotifyEditModeChanged();
                return Result.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[XPlanner] EditRoom error: {ex.Message}");
                return Result.Failure;
            }
        }
    }

    // ─────────────────────────────────────────────
    // Room Edit Mode — MouseCallback + conduit display
    // ─────────────────────────────────────────────
    public sealed class RoomEditMode : MouseCallback
    {
        private static RoomEditMode _instance;

        // ── Active engine ──
        private readonly PlanningEngine _engine;

        // ── Display conduit (overlay hint text) ──
        private readonly RoomEditOverlayConduit _overlay;

        // ── Current hovered room (for highlight) ──
        internal Room HoveredRoom;

        // ── Drag state ──
        private Room _activeRoom;          // room currently being dragged
        private bool _isDragging;          // true once mouse moved > threshold
        private System.Drawing.Point _mouseDownPt;
        private System.Drawing.Point _prevDragPt;

        // ── Window selection state ──
        private bool _isWindowSelecting;
        internal System.Drawing.Point WindowStartPt;
        internal System.Drawing.Point WindowCurrentPt;
        private const int DragThresholdPx = 5;
        private const int TagHitRadiusPx = 20;

        // ──────────────────────── Public ────────────────────────
        /// <summary>Returns true if room edit mode is currently active.</summary>
        public static bool IsActive => _instance != null && _instance.Enabled;

        /// <summary>Rooms to highlight as preview during window mode drag.</summary>
        internal List<Room> PreviewSelectedRooms = new List<Room>();

        private RoomEditMode(PlanningEngine engine)
        {
            _engine = engine;
            _overlay = new RoomEditOverlayConduit(this);
        }

        /// <summary>
        /// Toggle room-edit mode on/off for the given engine.
        /// </summary>
        public static void Toggle(PlanningEngine engine)
        {
            // IsActive requires an enabled instance. A disabled leftover, for example after a
            // right-click exit, falls to the else branch and is replaced.
            if (IsActive)
            {
                // Deactivation keeps _instance, so IsActive turns false while the object remains.
                _instance.SetActive(false);
            }
            else
            {
                // ALWAYS clean up any existing instance before creating a new one
                if (_instance != null)
                {
                    _instance.Enabled = false;
                    _instance = null;
                }
                // A new instance is created on each activation, so it binds the engine passed in
                // this call.
                _instance = new RoomEditMode(engine);
                _instance.SetActive(true);
            }
        }

        private void SetActive(bool active)
        {
            Enabled = active;
            _overlay.Enabled = active;

            if (!active)
            {
                // Transient drag and selection state is cleared so a later activation starts from
                // idle.
                HoveredRoom = null;
                _activeRoom = null;
                _isDragging = false;
                _isWindowSelecting = false;
                PreviewSelectedRooms.Clear();
            }
            // Redraw so the overlay appears or disappears immediately.
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        // ──────────────────────── Mouse events ────────────────────────

        protected override void OnMouseMove(MouseCallbackEventArgs e)
        {
            // Drag active: move the room tag with the mouse
            if (e.MouseButton == Rhino.UI.MouseButton.Left && _activeRoom != null)
            {
                // Check movement threshold before committing to drag
                int dx = e.ViewportPoint.X - _mouseDownPt.X;
                int dy = e.ViewportPoint.Y - _mouseDownPt.Y;
                // Movement under DragThresholdPx counts as a click. The distance is Euclidean:
                // dx=3, dy=4 gives exactly 5, which is not below 5, so the drag starts. Once
                // _isDragging is set, the threshold is no longer checked, so small moves keep
                // dragging.
                if (!_isDragging && Math.Sqrt(dx * dx + dy * dy) < DragThresholdPx)
                    return;

                _isDragging = true;

                // Compute world-space delta from the last frame's mouse position
                Point3d prevWorld = ScreenToWorld(e.View.MainViewport, _prevDragPt);
                Point3d currWorld = ScreenToWorld(e.View.MainViewport, e.ViewportPoint);
                Vector3d delta = currWorld - prevWorld;

                if (delta.Length > 0)
                {
                    _activeRoom.DragRoomTag(delta);
                    // Advance the reference point only after applying the delta. If the delta is
                    // zero, the point stays put so the motion still accumulates.
                    _prevDragPt = e.ViewportPoint;

                    e.View.Redraw();
                }
                // Returning here keeps HoveredRoom fixed while a tag is being dragged.
                return; // don't hit-test while dragging a tag
            }

            // Window selection active: update preview
            if (e.MouseButton == Rhino.UI.MouseButton.Left && _isWindowSelecting)
            {
                WindowCurrentPt = e.ViewportPoint;
                // The preview is recomputed on every move so the highlighted rooms track the
                // rectangle.
                PreviewSelectedRooms = SelectRoomsInWindow(e.View.MainViewport);
                e.View.Redraw();
                return;
            }

            // Hover highlight
            if (e.MouseButton == Rhino.UI.MouseButton.None)
            {
                Room newHover = HitTest(e.View.MainViewport, e.ViewportPoint);
                // Redraw only when the hovered room changes.
                if (newHover != HoveredRoom)
                {
                    HoveredRoom = newHover;
                    e.View.Redraw();
                }
            }
        }

        protected override void OnMouseDown(MouseCallbackEventArgs e)
        {
            if (e.MouseButton == Rhino.UI.MouseButton.Right)
            {
                SetActive(false);
                // Cancel suppresses Rhino's own right-click handling after exiting the mode.
                e.Cancel = true;
                return;
            }
            // Middle and other buttons pass through to Rhino untouched.
            if (e.MouseButton != Rhino.UI.MouseButton.Left)
                return;

            // Hit test to decide what kind of drag this is
            Room hit = HitTest(e.View.MainViewport, e.ViewportPoint);
            if (hit != null)
            {
                // Hit a room tag → single-room drag or click
                _activeRoom = hit;
                _mouseDownPt = e.ViewportPoint;
                _prevDragPt = e.ViewportPoint;
                _isDragging = false;
                // Cancel stops Rhino's own selection from acting on this press.
                e.Cancel = true;
            }
            else
            {
                // Empty space → begin window selection
                _isWindowSelecting = true;
                WindowStartPt = e.ViewportPoint;
                WindowCurrentPt = e.ViewportPoint;
                PreviewSelectedRooms.Clear();
                // Cancel stops Rhino's own selection from acting on this press.
                e.Cancel = true;
            }
        }

        protected override void OnEndMouseUp(MouseCallbackEventArgs e)
        {
            // Only left-button releases end a drag or window selection.
            if (e.MouseButton != Rhino.UI.MouseButton.Left)
                return;

            // ── End single-room drag or click ──
            if (_activeRoom != null)
            {
                Room room = _activeRoom;
                // Cleared before saving or opening the dialog so later mouse moves do not continue
                // dragging this room.
                _activeRoom = null;

                // Not dragging means the mouse never passed the threshold, so the release is
                // treated as a click.
                if (_isDragging)
                {
                    // The label tag has already been moved during the drag;
                    // just persist the final position.
                    _engine.SaveRoomData(room);
                }
                else
                {
                    // Simple click — open editor with single room
                    OpenDialogForRooms(new List<Room> { room });
                }
                _isDragging = false;
                return;
            }

            // ── End window selection ──
            if (_isWindowSelecting)
            {
                _isWindowSelecting = false;

                // Recomputed from WindowCurrentPt, which was last set on mouse-move. A click
                // without movement gives a 0×0 rectangle that contains no point, so nothing is
                // selected and no dialog opens.
                List<Room> selectedRooms = SelectRoomsInWindow(e.View.MainViewport);
                PreviewSelectedRooms.Clear();
                e.View.Redraw();

                // No dialog opens when the window caught no rooms.
                if (selectedRooms.Count > 0)
                    OpenDialogForRooms(selectedRooms);
            }
        }

        /// <summary>Open RoomEditorDialog for one or more rooms.</summary>
        private void OpenDialogForRooms(List<Room> rooms)
        {
            if (rooms == null || rooms.Count == 0) return;

            RhinoApp.InvokeOnUiThread(() =>
            {
                try
                {
                    // First room is the source for dialog initialization
                    var room = rooms[0];

                    ProgramLibraryViewModel programLibrary = null;
                    TagStylePreset tagStylePreset = TagStylePreset.NameAndArea;
                    XPDockablePanel panel = null;
                    // Panel lookups failing leaves the defaults in place: no library, the
                    // NameAndArea preset, and no hatch list. The dialog still opens.
                    try
                    {
                        panel = Panels.GetPanel<XPDockablePanel>(RhinoDoc.ActiveDoc);
                        programLibrary = panel?.ViewModel?.ProgramLibrary;
                        if (panel?.ViewModel != null)
                            tagStylePreset = panel.ViewModel.SelectedTagStylePreset;
                    }
                    catch { }

                    List<RoomHatchStyle> hatchStyles = null;
                    try
                    {
                        var xpPanel = Panels.GetPanel<XPDockablePanel>(RhinoDoc.ActiveDoc);
                        // Only user-defined hatch styles are offered to the dialog.
                        hatchStyles = xpPanel?.ViewModel?.RoomHatchStyles?
                            .Where(s => s.Style.IsUserDefined)
                            .Select(s => s.Style)
                            .ToList();
                    }
                    catch { }

                    var dlg = new RoomEditorDialog(rooms, programLibrary, tagStylePreset, hatchStyles);
                    // Changes are applied only when the dialog returns OK and reports WasApplied.
                    if (dlg.ShowDialog() == true && dlg.WasApplied)
                    {
                        var tagChoice = dlg.SelectedTagStyleChoice;
                        var hatchChoice = dlg.SelectedHatchStyleChoice;

                        // ── Apply to primary room ──
                        if (hatchChoice != null)
                            ApplyHatchStyleToRoom(room, hatchChoice.Style);

                        // The primary room is saved before the loop. The remaining rooms copy
                        // their values from it.
                        _engine.SaveRoomData(room);

                        // ── Batch sync remaining rooms ──
                        foreach (var r in rooms.Skip(1))
                        {
                            // Each change flag gates its own group of fields. Fields the user did
                            // not change keep each room's own values.
                            if (dlg.WasNameChanged)
                            {
                                // UniqueId is copied along with the name. The colour branch below
                                // then looks up the library node of the primary room's program.
                                r.Program.UniqueId = room.Program.UniqueId;
                                r.Program.Name = room.Program.Name;
                                r.Program.Department = room.Program.Department;
                                r.Program.SubDepartment = room.Program.SubDepartment;
                                r.Program.NetArea = room.Program.NetArea;
                            }
                            if (dlg.WasColorChanged)
                            {
                                r.Program.Color = room.Program.Color;
                                if (programLibrary != null && !string.IsNullOrEmpty(r.Program.UniqueId))
                                {
                                    var node = programLibrary.GetFlatList()
                                        .FirstOrDefault(n => string.Equals(n.UniqueId, r.Program.UniqueId, StringComparison.Ordinal));
                                    // The node is written only when its ARGB actually differs from
                                    // the room colour.
                                    if (node != null && node.DrawingColor.ToArgb() != r.Program.Color.ToArgb())
                                        node.DrawingColor = r.Program.Color;
                                }
                            }
                            // Tag style is applied to every secondary room regardless of the
                            // change flags.
                            RoomEditorDialog.ApplyTagStyleToRoom(r, tagChoice, tagStylePreset);
                            if (hatchChoice != null)
                                ApplyHatchStyleToRoom(r, hatchChoice.Style);
                            // Refresh after all property changes and before saving, so the saved
                            // tag reflects them.
                            r.RefreshTag();
                            _engine.SaveRoomData(r);
                        }

                        RhinoDoc.ActiveDoc?.Views.Redraw();
                        panel?.ViewModel?.RefreshAnalysis();
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"[XPlanner] Edit dialog error: {ex.Message}");
                }
            });
        }

        /// <summary>Apply a hatch style override to a single room and sync to Rhino hatch.</summary>
        private void ApplyHatchStyleToRoom(Room room, RoomHatchStyle style)
        {
            // A null style clears the override.
            room.HatchStyleOverride = style;
            // Immediately update the Rhino hatch object if it exists
            if (room.RoomHatch != null)
            {
                // Without an override, the Rhino hatch follows the conduit's active style, then
                // RoomHatchStyle.Default.
                var s = style ?? _engine.DisplayConduit?.ActiveHatchStyle ?? RoomHatchStyle.Default;
                room.RoomHatch.PatternIndex = s.HatchPatternIndex;
                room.RoomHatch.PatternScale = s.PatternScale;
                room.RoomHatch.PatternRotation = s.PatternRotation;
            }
        }

        /// <summary>Find all valid rooms whose tag points fall within the window rectangle.</summary>
        private List<Room> SelectRoomsInWindow(Rhino.Display.RhinoViewport viewport)
        {
            var result = new List<Room>();
            var rect = GetSelectionRect();
            // Right-to-left drag means crossing. Equal X, including no movement, means window
            // mode. The overlay colour uses the same rule.
            bool crossingMode = WindowCurrentPt.X < WindowStartPt.X;

            foreach (var room in _engine.Rooms.Values)
            {
                if (!room.IsValid) continue;

                // Check if room tag point is within the screen rectangle
                if (room.Tag == null) continue;
                var center2d = viewport.WorldToClient(room.Tag.Plane.Origin);
                // Client coordinates are truncated to int before the containment test.
                var centerScreen = new System.Drawing.Point((int)center2d.X, (int)center2d.Y);

                if (crossingMode)
                {
                    // Crossing mode: select if the tag point or any sampled boundary curve point lies in the rectangle
                    bool intersects = rect.Contains(centerScreen);

                    // Also check if room boundary curves have points inside the rectangle
                    if (!intersects && room.BoundaryCurves != null)
                    {
                        foreach (var curve in room.BoundaryCurves)
                        {
                            if (curve == null) continue;
                            // Each boundary curve is sampled at 8 segments, and only these sample
                            // points are tested against the rectangle.
                            curve.DivideByCount(8, true, out Point3d[] pts);
                            if (pts == null) continue;
                            if (pts.Any(pt =>
                            {
                                var p2 = viewport.WorldToClient(pt);
                                return rect.Contains((int)p2.X, (int)p2.Y);
                            }))
                            { intersects = true; break; }
                        }
                    }

                    if (intersects) result.Add(room);
                }
                else
                {
                    // Window mode: only select if tag point is within the rectangle
                    if (rect.Contains(centerScreen)) result.Add(room);
                }
            }
            return result;
        }

        /// <summary>Get normalized selection rectangle from window start/current.</summary>
        private System.Drawing.Rectangle GetSelectionRect()
        {
            // Normalised for any drag direction. Start (100,50) and current (40,80) give x=40,
            // y=50, w=60, h=30.
            int x = Math.Min(WindowStartPt.X, WindowCurrentPt.X);
            int y = Math.Min(WindowStartPt.Y, WindowCurrentPt.Y);
            int w = Math.Abs(WindowCurrentPt.X - WindowStartPt.X);
            int h = Math.Abs(WindowCurrentPt.Y - WindowStartPt.Y);
            return new System.Drawing.Rectangle(x, y, w, h);
        }

        /// <summary>
        /// Multi-strategy hit test:
        /// 1) Screen-space check: is mouse near any room's label point?
        /// 2) World-space check: is mouse inside any room's boundary polygon?
        /// </summary>
        private Room HitTest(RhinoViewport viewport, System.Drawing.Point screenPt)
        {
            // ── Strategy 1: Proximity to room label points (screen distance) ──
            Room bestCenter = null;
            // Starts at the squared radius (20*20 = 400), so only tags strictly closer than 20 px
            // qualify. Among those, the nearest tag wins.
            double bestScreenDist = TagHitRadiusPx * TagHitRadiusPx; // squared pixels

            foreach (var room in _engine.Rooms.Values)
            {
                if (!room.IsValid) continue;
                if (room.Tag == null) continue;

                Point2d tagClient = viewport.WorldToClient(room.Tag.Plane.Origin);
                double dx = screenPt.X - tagClient.X;
                double dy = screenPt.Y - tagClient.Y;
                double dist2 = dx * dx + dy * dy;

                if (dist2 < bestScreenDist)
                {
                    bestScreenDist = dist2;
                    bestCenter = room;
                }
            }
            // Tag proximity beats boundary containment. A tag dragged outside its room, even over
            // another room, is still picked by its tag.
            if (bestCenter != null) return bestCenter;

            // ── Strategy 2: Mouse cursor inside boundary polygon ──
            Point3d worldPt = ScreenToWorld(viewport, screenPt);
            // When boundaries overlap, the first containing room in Rooms enumeration order is
            // returned.
            foreach (var room in _engine.Rooms.Values)
            {
                if (!room.IsValid) continue;
                if (room.Contains(worldPt)) return room;
            }

            return null;
        }

        /// <summary>Project a screen point onto the Z=0 construction plane in world space.</summary>
        private static Point3d ScreenToWorld(RhinoViewport viewport, System.Drawing.Point screenPt)
        {
            Line ray = viewport.ClientToWorld(screenPt);
            if (Rhino.Geometry.Intersect.Intersection.LinePlane(ray, Plane.WorldXY, out double t))
                return ray.PointAt(t);
            // If the ray is parallel to the Z=0 plane, no intersection exists and the ray start
            // point is returned instead.
            return ray.From; // fallback: parallel to plane
        }

        // ──────────────────────── Overlay Conduit ────────────────────────

        /// <summary>Draws hint text and hover highlight during room edit mode.</summary>
        private sealed class RoomEditOverlayConduit : DisplayConduit
        {
            private readonly RoomEditMode _mode;

            public RoomEditOverlayConduit(RoomEditMode mode)
            {
                _mode = mode;
            }

            protected override void DrawForeground(DrawEventArgs e)
            {
                var vp = e.Viewport;
                var bounds = vp.Bounds;

                // ── Draw border rectangle ──
                e.Display.Draw2dRectangle(
                    new System.Drawing.Rectangle(2, 2, bounds.Width - 4, bounds.Height - 4),
                    System.Drawing.Color.OrangeRed, 4, System.Drawing.Color.Transparent);

                // ── Hint text at top center ──
                e.Display.Draw2dText(
                    "ROOM EDIT MODE  ·  Click room to edit  ·  Drag label to move  ·  Drag empty space to select  ·  Right-click to exit",
                    System.Drawing.Color.OrangeRed,
                    new Point2d(bounds.Width / 2, 20),
                    true, // centerAlign
                    11, "Arial");

                // ── Hover highlight ──
                if (!_mode._isWindowSelecting)
                {
                    var hovered = _mode.HoveredRoom;
                    if (hovered?.IsValid == true)
                    {
                        // Draw boundary curves in highlight color
                        if (hovered.BoundaryCurves != null)
                        {
                            foreach (var curve in hovered.BoundaryCurves)
                            {
                                if (curve != null)
                                    e.Display.DrawCurve(curve, System.Drawing.Color.OrangeRed, 3);
                            }
                        }

                        // Draw hover marker at tag position
                        if (hovered.Tag != null)
                        {
                            e.Display.DrawPoint(
                                hovered.Tag.Plane.Origin,
                                Rhino.Display.PointStyle.RoundActivePoint,
                                8,
                                System.Drawing.Color.OrangeRed);
                        }
                    }
                }

                // ── Window selection rectangle ──
                if (_mode._isWindowSelecting)
                {
                    bool crossingMode = _mode.WindowCurrentPt.X < _mode.WindowStartPt.X;
                    // Fill uses alpha 60 and the border uses alpha 180, so rooms underneath remain
                    // visible.
                    var selFill = crossingMode
                        ? System.Drawing.Color.FromArgb(60, 0, 200, 80)   // green = crossing
                        : System.Drawing.Color.FromArgb(60, 0, 120, 255);  // blue = window
                    var selBorder = crossingMode
                        ? System.Drawing.Color.FromArgb(180, 0, 200, 80)
                        : System.Drawing.Color.FromArgb(180, 0, 120, 255);

                    // Must match GetSelectionRect so the drawn rectangle equals the one used for
                    // selection.
                    int x = Math.Min(_mode.WindowStartPt.X, _mode.WindowCurrentPt.X);
                    int y = Math.Min(_mode.WindowStartPt.Y, _mode.WindowCurrentPt.Y);
                    int w = Math.Abs(_mode.WindowCurrentPt.X - _mode.WindowStartPt.X);
                    int h = Math.Abs(_mode.WindowCurrentPt.Y - _mode.WindowStartPt.Y);

                    e.Display.Draw2dRectangle(
                        new System.Drawing.Rectangle(x, y, w, h),
                        selBorder, 1, selFill);

                    // ── Preview: highlight rooms that will be selected ──
                    foreach (var room in _mode.PreviewSelectedRooms)
                    {
                        if (room?.BoundaryCurves != null)
                        {
                            foreach (var curve in room.BoundaryCurves)
                            {
                                if (curve != null)
                                    e.Display.DrawCurve(curve, selBorder, 3);
                            }
                            if (room.Tag != null)
                            {
                                e.Display.DrawPoint(
                                    room.Tag.Plane.Origin,
                                    Rhino.Display.PointStyle.RoundActivePoint, 8, selBorder);
                            }
                        }
                    }
                }
            }
        }
    } // end class RoomEditMode
} // end namespace XPlanner.Commands
