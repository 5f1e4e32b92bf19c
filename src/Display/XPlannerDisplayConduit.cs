/*
 * Draws rooms, walls and outer boundary curves into Rhino viewports from lists that callers
 * replace through the update and clear methods. Each update swaps the list contents under one
 * lock, then turns the conduit on or off by whether any list holds items, and asks the views to
 * redraw. During a redraw, Rhino calls CalculateBoundingBox so nothing is clipped, then
 * DrawForeground, which copies the lists under the lock and draws from those copies. Display
 * settings are plain fields; setting one to a new value also triggers a redraw.
 */
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Runtime;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using XPlanner.Model;

namespace XPlanner.Display
{
    /// <summary>
    /// XPlanner 显示管道，用于在 Rhino 视口中绘制房间填充和标记
    /// </summary>
    public class XPlannerDisplayConduit : DisplayConduit
    {
        /// <summary>
        /// Guards the four geometry lists. Every update, clear, bounding-box pass and draw snapshot
        /// takes it, so a list is never read while another thread is swapping its contents.
        /// </summary>
        private readonly object _lock = new object();
        private List<Room> _rooms = new List<Room>();
        private List<Wall> _walls = new List<Wall>();
        private List<WallJoint> _graphJoints = new List<WallJoint>();
        
        // 显示设置
        private bool _showRoomHatches = true;
        private bool _showRoomLabels = true;
        /// <summary>
        /// Off by default so wall outlines are not drawn on top of the wall curves already in the
        /// document, which would show as a double line.
        /// </summary>
        private bool _showWallBoundaries;  // 默认关闭，避免双线显示
        private double _labelTextSize = 12.0;
        private double _wallLineWeight = 2.0;
        /// <summary>
        /// Used as the hatch base colour only when a room has no program colour. Only its RGB is
        /// kept, because DrawRoomHatch replaces the alpha from the hatch style opacity.
        /// </summary>
        private System.Drawing.Color _defaultRoomColor = System.Drawing.Color.FromArgb(80, 100, 150, 255);
        private System.Drawing.Color _defaultWallColor = System.Drawing.Color.FromArgb(180, 70, 70, 70);
        private RoomHatchStyle _activeHatchStyle = RoomHatchStyle.Default;
        
        // 总净去除边界显示
        private List<Curve> _grossBoundaries = new List<Curve>();
        /// <summary>
        /// Kept opaque so the outer boundary stays visible above the semi-transparent room fills.
        /// </summary>
        private System.Drawing.Color _grossBoundaryColor = System.Drawing.Color.FromArgb(255, 165, 0); // 橙色
        private int _grossBoundaryWeight = 7;

        public RhinoDoc CurrentDoc { get; private set; }

        public List<Wall> Walls
        {
            // Returns a copy taken under the lock, so callers can enumerate it while the conduit's
            // own list is being replaced.
            get { lock (_lock) { return new List<Wall>(_walls); } }
            set
            {
                lock (_lock)
                {
                    // Copies the incoming sequence so later changes to the caller's collection do
                    // not reach the drawn list; null becomes an empty list.
                    _walls = value?.ToList() ?? new List<Wall>();
                }
                CurrentDoc?.Views?.Redraw();
            }
        }

        public bool ShowRoomHatches
        {
            get { return _showRoomHatches; }
            set
            {
                if (_showRoomHatches != value)
                {
                    _showRoomHatches = value;
                    CurrentDoc?.Views?.Redraw();
                }
            }
        }

        public bool ShowRoomLabels
        {
            get { return _showRoomLabels; }
            set
            {
                if (_showRoomLabels != value)
                {
                    _showRoomLabels = value;
                    CurrentDoc?.Views?.Redraw();
                }
            }
        }

        public double LabelTextSize
        {
            get { return _labelTextSize; }
            set
            {
                // Changes of 0.01 or less are ignored to avoid redraws from rounding noise; for
                // example, setting 12.005 over 12.0 keeps 12.0.
                if (Math.Abs(_labelTextSize - value) > 0.01)
                {
                    _labelTextSize = value;
                    CurrentDoc?.Views?.Redraw();
                }
            }
        }

        public System.Drawing.Color DefaultRoomColor
        {
            get { return _defaultRoomColor; }
            set
            {
                if (_defaultRoomColor != value)
                {
                    _defaultRoomColor = value;
                    CurrentDoc?.Views?.Redraw();
                }
            }
        }

        public bool ShowWallBoundaries
        {
            get { return _showWallBoundaries; }
            set
            {
                if (_showWallBoundaries != value)
                {
                    _showWallBoundaries = value;
                    CurrentDoc?.Views?.Redraw();
                }
            }
        }

        public System.Drawing.Color DefaultWallColor
        {
            get { return _defaultWallColor; }
            set
            {
                if (_defaultWallColor != value)
                {
                    _defaultWallColor = value;
                    CurrentDoc?.Views?.Redraw();
                }
            }
        }

        public double WallLineWeight
        {
            get { return _wallLineWeight; }
            set
            {
                if (Math.Abs(_wallLineWeight - value) > 0.01)
                {
                    // The change test uses the raw value but the stored value is clamped to at
                    // least 1; for example, 0.5 is stored as 1.0. DrawWall later truncates it to
                    // an int, so 2.7 draws at weight 2.
                    _wallLineWeight = Math.Max(1.0, value);
                    CurrentDoc?.Views?.Redraw();
                }
            }
        }


        public RoomHatchStyle ActiveHatchStyle
        {
            get { return _activeHatchStyle; }
            set
            {
                // Null falls back to the default style, so DrawRoomHatch always has a style unless
                // a room supplies its own override.
                _activeHatchStyle = value ?? RoomHatchStyle.Default;
                CurrentDoc?.Views?.Redraw();
            }
        }
        
        public List<Curve> GrossBoundaries
        {
            get { lock (_lock) { return new List<Curve>(_grossBoundaries); } }
            set
            {
                lock (_lock)
                {
                    _grossBoundaries = value?.ToList() ?? new List<Curve>();
                }
                // Unlike the Walls setter, this re-evaluates Enabled, so assigning the first
                // boundary curves alone is enough to switch the conduit on.
                UpdateEnabledState();
                CurrentDoc?.Views?.Redraw();
            }
        }

        public Color GrossBoundaryColor
        {
            get { return _grossBoundaryColor; }
            set
            {
                _grossBoundaryColor = value;
                CurrentDoc?.Views?.Redraw();
            }
        }

        public int GrossBoundaryWeight
        {
            get { return _grossBoundaryWeight; }
            set
            {
                // Clamped to at least 1 so a zero or negative weight cannot make the curve
                // disappear.
                _grossBoundaryWeight = Math.Max(1, value);
                CurrentDoc?.Views?.Redraw();
            }
        }

        public XPlannerDisplayConduit(RhinoDoc currentDoc)
        {
            CurrentDoc = currentDoc;
            // Starts disabled so Rhino does not call the draw overrides until one of the update
            // methods supplies geometry.
            Enabled = false;
        }

        /// <summary>
        /// Replaces joints, walls and rooms in one locked step, so a redraw never sees new walls
        /// paired with old rooms. A null argument clears that list instead of failing.
        /// </summary>
        public void UpdateGraphDisplay(
            IEnumerable<WallJoint> joints,
            IEnumerable<Wall> walls,
            IEnumerable<Room> rooms)
        {
            lock (_lock)
            {
                _graphJoints.Clear();
                if (joints != null) _graphJoints.AddRange(joints);

                _walls.Clear();
                if (walls != null) _walls.AddRange(walls);

                _rooms.Clear();
                if (rooms != null) _rooms.AddRange(rooms);
            }

            UpdateEnabledState();
            CurrentDoc?.Views?.Redraw();
        }

        public void UpdateRoomDisplay(IEnumerable<Room> rooms)
        {
            lock (_lock)
            {
                _rooms.Clear();
                if (rooms != null)
                    _rooms.AddRange(rooms);
            }

            UpdateEnabledState();
            CurrentDoc?.Views?.Redraw();
        }

        public void UpdateWallDisplay(IEnumerable<Wall> walls)
        {
            lock (_lock)
            {
                _walls.Clear();
                if (walls != null)
                    _walls.AddRange(walls);
            }

            UpdateEnabledState();
            CurrentDoc?.Views?.Redraw();
        }

        public void ClearRoomDisplay()
        {
            lock (_lock)
            {
                _rooms.Clear();
            }

            UpdateEnabledState();
            CurrentDoc?.Views?.Redraw();
        }

        public void ClearWallDisplay()
        {
            lock (_lock)
            {
                _walls.Clear();
            }

            UpdateEnabledState();
            CurrentDoc?.Views?.Redraw();
        }

        public void ClearAllDisplays()
        {
            lock (_lock)
            {
                _rooms.Clear();
                _walls.Clear();
                _graphJoints.Clear();
            }

            UpdateEnabledState();
            CurrentDoc?.Views?.Redraw();
        }

        /// <summary>
        /// The conduit stays enabled while any of the four lists holds an item, including joints,
        /// even though joints only affect the bounding box.
        /// </summary>
        private void UpdateEnabledState()
        {
            Enabled = _graphJoints.Count > 0 || _walls.Count > 0 || _rooms.Count > 0 || _grossBoundaries.Count > 0;
        }

        /// <summary>
        /// Widens the scene box with every shown item so Rhino does not clip it against the near or
        /// far planes, or leave it out of zoom extents.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            base.CalculateBoundingBox(e);

            lock (_lock)
            {
                // 包含墙体边界
                foreach (var wall in _walls)
                {
                    if (wall.SourceCurve != null)
                    {
                        e.IncludeBoundingBox(wall.SourceCurve.GetBoundingBox(true));
                    }
                }

                // 包含房间边界
                foreach (var room in _rooms)
                {
                    // Each room contributes its boundary curves. The hatch box stands in for each
                    // null curve, or for the whole room when it has no curve list.
                    if (room.BoundaryCurves != null)
                    {
                        foreach (var curve in room.BoundaryCurves)
                        {
                            if (curve != null)
                            {
                                e.IncludeBoundingBox(curve.GetBoundingBox(true));
                            }
                            else if (room.RoomHatch != null)
                            {
                                e.IncludeBoundingBox(room.RoomHatch.GetBoundingBox(true));
                            }
                        }
                    }
                    else if (room.RoomHatch != null)
                    {
                        e.IncludeBoundingBox(room.RoomHatch.GetBoundingBox(true));
                    }
                }

                foreach (var gb in _grossBoundaries)
                {
                    if (gb != null)
                    {
                        e.IncludeBoundingBox(gb.GetBoundingBox(true));
                    }
                }

                // 包含连接点
                foreach (var joint in _graphJoints)
                {
                    // A joint is a single point, so its box is inflated by 1.0 on every side, for
                    // example from (5,5,0) to a 2 by 2 by 2 box spanning (4,4,-1) to (6,6,1).
                    var bbox = new BoundingBox(joint.Position, joint.Position);
                    bbox.Inflate(1.0);
                    e.IncludeBoundingBox(bbox);
                }
            }
        }

        /// <summary>
        /// Draws after shaded geometry, so the fills and labels sit on top of model objects. Order
        /// matters: outer boundaries first, then walls, hatches and labels, each drawn over the
        /// ones before.
        /// </summary>
        protected override void DrawForeground(DrawEventArgs e)
        {
            if (!Enabled) return;

            List<Room> rooms;
            List<Wall> walls;
            List<Curve> grossBoundaries;

            lock (_lock)
            {
                // Joints alone never lead to drawing, so the method returns here when only joints
                // are present.
                if (_rooms.Count == 0 && _walls.Count == 0 && _grossBoundaries.Count == 0) return;
                
                // Drawing works from these copies, so the lock is held only briefly and updates
                // from other threads do not wait on rendering.
                rooms = new List<Room>(_rooms);
                walls = new List<Wall>(_walls);
                grossBoundaries = new List<Curve>(_grossBoundaries);
            }

            try
            {
                // 绘制总净去除边界
                if (grossBoundaries.Count > 0)
                {
                    foreach (var gb in grossBoundaries)
                    {
                        if (gb != null && gb.IsValid)
                        {
                            e.Display.DrawCurve(gb, _grossBoundaryColor, _grossBoundaryWeight);
                        }
                    }
                }

                // 绘制墙体边界
                if (_showWallBoundaries)
                {
                    foreach (var wall in walls)
                    {
                        DrawWall(e, wall);
                    }
                }

                // 绘制房间填充
                if (_showRoomHatches)
                {
                    foreach (var room in rooms)
                    {
                        DrawRoomHatch(e, room);
                    }
                }

                // 绘制房间标记
                if (_showRoomLabels)
                {
                    foreach (var room in rooms)
                    {
                        if (room.RoomTag != null && room.IsTagVisible)
                        {
                            DrawRoomTag(e, room);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[XPlanner] Display conduit error: {ex.Message}");
            }
        }

        private void DrawWall(DrawEventArgs e, Wall wall)
        {
            try
            {
                if (wall.Boundary == null || !wall.Boundary.IsValid)
                    return;

                // 使用墙体自己的颜色
                var wallColor = wall.Properties?.Color ?? _defaultWallColor;

                // 绘制墙体边界线
                e.Display.DrawCurve(wall.Boundary, wallColor, (int)_wallLineWeight);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[XPlanner] Wall draw error: {ex.Message}");
            }
        }

        /// <summary>
        /// Fills one room. A valid hatch, along with any extra hatches, is drawn first; otherwise
        /// the display mesh is shaded and its boundary curves are outlined. A room with neither
        /// draws nothing.
        /// </summary>
        private void DrawRoomHatch(DrawEventArgs e, Room room)
        {
            try
            {
                var baseColor = room.Program?.Color ?? _defaultRoomColor;
                // A per-room override wins over the active style, which lets a single room be
                // highlighted without changing the others.
                var style = room.HatchStyleOverride ?? _activeHatchStyle;

                // 从 style.Opacity (0-100) 计算 alpha (0-255)
                int opacity = style?.Opacity ?? 50;
                // Maps the 0–100 opacity onto 0–255 with truncation, for example 50 → 127.5 → 127
                // and 100 → 255. Out-of-range input such as 120 (306) is clamped to 255, and
                // negative input is clamped to 0.
                int alpha = (int)(opacity * 2.55);
                alpha = Math.Max(0, Math.Min(255, alpha));

                var fillColor = System.Drawing.Color.FromArgb(alpha, baseColor.R, baseColor.G, baseColor.B);
                // The border keeps a fixed alpha of 180, so outlines stay readable even when the
                // fill opacity is near zero.
                var borderColor = System.Drawing.Color.FromArgb(180, baseColor.R, baseColor.G, baseColor.B);

                if (room.RoomHatch?.IsValid == true)
                {
                    e.Display.DrawHatch(room.RoomHatch, fillColor, borderColor);

                    // Extra hatches are drawn only when the main hatch is valid, and they share
                    // its colours.
                    if (room.MultiHatches != null)
                    {
                        foreach (var multiHatch in room.MultiHatches)
                        {
                            if (multiHatch != null && multiHatch.IsValid)
                            {
                                e.Display.DrawHatch(multiHatch, fillColor, borderColor);
                            }
                        }
                    }
                }
                else if (room.DisplayMesh != null)
                {
                    // Fallback for rooms without a usable hatch; the mesh takes the same
                    // translucent fill colour.
                    var displayMaterial = new DisplayMaterial(fillColor);
                    e.Display.DrawMeshShaded(room.DisplayMesh, displayMaterial);

                    if (room.BoundaryCurves != null)
                    {
                        foreach (var curve in room.BoundaryCurves)
                        {
                            if (curve != null && curve.IsValid)
                            {
                                e.Display.DrawCurve(curve, borderColor, 1);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[XPlanner] Room hatch draw error: {ex.Message}");
            }
        }

        private void DrawRoomTag(DrawEventArgs e, Room room)
        {
            try
            {
                var tag = room.RoomTag;
                // A tag without a text entity is skipped entirely, leader included.
                if (tag?.TextEntity == null) return;

                // 绘制引线
                if (room.IsTagLeaderVisible)
                {
                    var leader = room.TagLeader;
                    // Zero-length leaders are skipped, since they would only draw a stray dot
                    // under the label.
                    if (leader.IsValid && leader.Length > 0)
                    {
                        // The leader uses the tag's text colour at alpha 160 so it reads as
                        // secondary to the label. A dot marks its start point.
                        var leaderColor = System.Drawing.Color.FromArgb(160, tag.TextColor); // 稍微透明的引线颜色
                        e.Display.DrawLine(leader, leaderColor, 1);
                        e.Display.DrawPoint(leader.From, PointStyle.RoundActivePoint, 3, leaderColor);
                    }
                }

                e.Display.DrawAnnotation(tag.TextEntity, tag.TextColor);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[XPlanner] Room tag draw error: {ex.Message}");
            }
        }

        /// <summary>
        /// Disables drawing first so no redraw runs while the lists are being emptied.
        /// </summary>
        public void Dispose()
        {
            Enabled = false;
            lock (_lock)
            {
                _rooms.Clear();
                _walls.Clear();
                _graphJoints.Clear();
            }
        }
    }
}
