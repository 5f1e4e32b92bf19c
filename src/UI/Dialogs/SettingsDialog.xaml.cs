/*
 * Dialog window that edits the command alias and wall bake styling and opens beside the mouse. The
 * constructor fills its fields from the given alias and BakeSettings. Save_Click checks and
 * registers the alias, then exposes EditRoomAlias and BakeSettingsResult with DialogResult true;
 * cancel, the close button and Enter return false. RandomAssign_Click, in the panel shown only
 * when DEV_MODE is set, needs the optional engine and program library and gives every room a
 * random program from the library.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using XPlanner.Model;
using XPlanner.Services;
using XPlanner.UI.ViewModels;

namespace XPlanner.UI.Dialogs
{
    public partial class SettingsDialog : Window
    {
        // Shows the dev-mode debug tools
        public static bool DEV_MODE = false;

        private readonly string _previousAlias;
        private readonly Core.PlanningEngine _engine;
        private readonly ProgramLibraryViewModel _programLibrary;

        public string EditRoomAlias { get; private set; }
        public BakeSettings BakeSettingsResult { get; private set; }

        public SettingsDialog(string currentAlias, BakeSettings bakeSettings,
            Core.PlanningEngine engine = null, ProgramLibraryViewModel programLibrary = null)
        {
            InitializeComponent();

            // A null alias falls back to "er", so _previousAlias is never null.
            _previousAlias = currentAlias ?? "er";
            EditRoomAlias = _previousAlias;
            EditRoomAliasBox.Text = EditRoomAlias;

            _engine = engine;
            _programLibrary = programLibrary;

            // Missing settings fall back to a fresh BakeSettings for the initial colours and
            // weights.
            var bs = bakeSettings ?? new BakeSettings();
            WallHatchColorSwatch.GHColour = bs.WallHatchColor;
            WallBoundaryColorSwatch.GHColour = bs.WallBoundaryLineColor;
            WallOuterColorSwatch.GHColour = bs.WallOuterBoundaryLineColor;
            // The "0.##" format shows at most two decimals, so 0.5 shows as "0.5", 1.0 as "1" and
            // 0.333 as "0.33".
            WallBoundaryWeightBox.Text = bs.WallBoundaryLineWeight.ToString("0.##");
            WallOuterWeightBox.Text = bs.WallOuterBoundaryLineWeight.ToString("0.##");

            // Show dev tools panel in dev mode
            if (DEV_MODE)
            {
                DevToolsPanel.Visibility = Visibility.Visible;
            }

            // Allow dragging the borderless window
            MouseDown += (s, e) => { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); };

            // Enter closes the dialog without saving
            KeyDown += (s, e) => { if (e.Key == Key.Enter) Cancel_Click(s, e); };

            // Position near mouse
            PositionNearMouse();
        }

        private void PositionNearMouse()
        {
            // Converts the cursor's physical pixels to WPF units by dividing by the system DPI
            // over 96. At 144 DPI the factor is 1.5, so a cursor at x=1500 gives 1000, or 1012
            // with the 12-unit offset.
            double dpiX = 1.0, dpiY = 1.0;
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
            {
                dpiX = g.DpiX / 96.0;
                dpiY = g.DpiY / 96.0;
            }

            var mousePos = System.Windows.Forms.Control.MousePosition;
            double logicalX = mousePos.X / dpiX + 12;
            double logicalY = mousePos.Y / dpiY + 12;

            var screen = System.Windows.Forms.Screen.FromPoint(mousePos);
            double screenRight = screen.WorkingArea.Right / dpiX;
            double screenBottom = screen.WorkingArea.Bottom / dpiY;
            double screenLeft = screen.WorkingArea.Left / dpiX;
            double screenTop = screen.WorkingArea.Top / dpiY;

            // Right and bottom overflow shift the window back inside with an 8-unit margin. The
            // left and top checks run after, so they win when the window is larger than the
            // working area. Width and Height need numeric values here, since NaN makes every
            // comparison false.
            if (logicalX + Width > screenRight)
                logicalX = screenRight - Width - 8;
            if (logicalY + Height > screenBottom)
                logicalY = screenBottom - Height - 8;
            if (logicalX < screenLeft) logicalX = screenLeft + 8;
            if (logicalY < screenTop) logicalY = screenTop + 8;

            Left = logicalX;
            Top = logicalY;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Input of only whitespace trims to empty and keeps the dialog open with a hint.
            var alias = EditRoomAliasBox.Text?.Trim();
            if (string.IsNullOrEmpty(alias))
            {
                HintText.Text = "Alias cannot be empty.";
                return;
            }

            // The old alias is removed only when the name really changes. Going from "er" to "ER"
            // keeps the old one, yet the new spelling is still registered below.
            if (!string.IsNullOrEmpty(_previousAlias) &&
                !string.Equals(_previousAlias, alias, StringComparison.OrdinalIgnoreCase))
            {
                XPlannerPlugin.RemoveAlias(_previousAlias);
            }

            XPlannerPlugin.RegisterAlias(alias, "_EditRoom");
            EditRoomAlias = alias;

            // Weight text that cannot be parsed falls back to 0.5 and 1.0 rather than blocking the
            // save. Parsing uses the current culture, matching the format used on load.
            double wallBoundaryWeight = 0.5;
            double wallOuterWeight = 1.0;
            if (double.TryParse(WallBoundaryWeightBox.Text, out var parsedBoundaryWeight)) wallBoundaryWeight = parsedBoundaryWeight;
            if (double.TryParse(WallOuterWeightBox.Text, out var parsedOuterWeight)) wallOuterWeight = parsedOuterWeight;

            BakeSettingsResult = new BakeSettings
            {
                WallHatchColor = WallHatchColorSwatch.GHColour,
                WallBoundaryLineColor = WallBoundaryColorSwatch.GHColour,
                WallBoundaryLineWeight = wallBoundaryWeight,
                WallOuterBoundaryLineColor = WallOuterColorSwatch.GHColour,
                WallOuterBoundaryLineWeight = wallOuterWeight
            };

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
        private void CloseButton_Click(object sender, RoutedEventArgs e) { Cancel_Click(sender, e); }

        private void RandomAssign_Click(object sender, RoutedEventArgs e)
        {
            if (_engine == null || _programLibrary == null)
            {
                HintText.Text = "Engine or program library not available.";
                return;
            }

            // Flatten all leaf programs from the library tree
            var availablePrograms = new List<SpaceProgram>();
            // Only third-level nodes become programs, so a department or sub-department without
            // children adds none. Each program records its department and sub-department names.
            foreach (var dept in _programLibrary.RootNodes)
            {
                foreach (var subDept in dept.Children)
                {
                    foreach (var program in subDept.Children)
                    {
                        availablePrograms.Add(new SpaceProgram(
                            program.Name, program.DrawingColor, dept.Name, subDept.Name)
                        {
                            UniqueId = program.UniqueId
                        });
                    }
                }
            }

            if (availablePrograms.Count == 0)
            {
                HintText.Text = "No programs found in the library.";
                return;
            }

            // Each room draws independently with replacement, so several rooms can share one
            // program and some programs may go unused.
            var rng = new Random();
            var rooms = _engine.Rooms.Values.ToList();
            int assigned = 0;

            foreach (var room in rooms)
            {
                var prog = availablePrograms[rng.Next(availablePrograms.Count)];
                // Fields are copied into the room's existing Program. RefreshTag and SaveRoomData
                // then run per room, so each change is shown and stored before the single view
                // redraw after the loop.
                room.Program.UniqueId = prog.UniqueId;
                room.Program.Name = prog.Name;
                room.Program.Color = prog.Color;
                room.Program.Department = prog.Department;
                room.Program.SubDepartment = prog.SubDepartment;
                room.RefreshTag();
                _engine.SaveRoomData(room);
                assigned++;
            }

            Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
            HintText.Text = $"Assigned {assigned} rooms to {availablePrograms.Count} program types.";
            Rhino.RhinoApp.WriteLine($"[XPlanner] Random assign: {assigned} rooms assigned to {availablePrograms.Count} programs.");
        }
    }
}
