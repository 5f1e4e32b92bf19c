/*
 * Code-behind for the XPlanner dockable panel. Most commands go to an XPDockablePanelViewModel,
 * which the constructor creates and sets as DataContext; Excel import and export of the space
 * program, settings, and the feedback page are handled here directly. Two pieces of mouse state
 * run through several handlers. A press on a column divider records a start position and width,
 * mouse moves change that width, and release ends it. A press on a program-tree grip handle marks
 * a drag as pending, and moving past the system drag distance starts a drag that DragOver and Drop
 * handle. Every handler checks for a missing view model or library and returns early.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Rhino;
using Microsoft.Win32;
using XPlanner.Services;
using XPlanner.UI.Dialogs;
using XPlanner.UI.ViewModels;

namespace XPlanner.UI.Controls
{
    /// <summary>
    /// Dockable panel control for XPlanner.
    /// </summary>
    [Guid("B9C5D234-6789-4D9A-B023-234567890DEF")]
    public partial class XPDockablePanel : System.Windows.Controls.UserControl, IDisposable
    {
        /// <summary>
        /// Stays null if the constructor fails before assignment, which is why handlers reach the
        /// view model through null-conditional calls.
        /// </summary>
        private XPDockablePanelViewModel? _viewModel;
        /// <summary>
        /// Makes Dispose(bool) run its cleanup at most once.
        /// </summary>
        private bool _disposed = false;

        // Drag-and-drop state
        private System.Windows.Point _dragStartPoint;
        /// <summary>
        /// Set only by a grip-handle press in the program tree. Cleared by the first mouse move
        /// past the drag threshold, by any move without the left button, and by button release.
        /// </summary>
        private bool _isDragPending;
        /// <summary>
        /// The one tree item whose drop indicators may be showing, so ClearDropIndicator knows
        /// which item to reset.
        /// </summary>
        private TreeViewItem? _lastHighlightedItem;

        // Column divider resize state
        private Border? _resizingDivider;
        /// <summary>
        /// Measured relative to this panel by ColumnDivider_MouseDown, not in screen coordinates.
        /// MouseMove measures in the same frame, so the X difference is the drag distance.
        /// </summary>
        private System.Windows.Point _resizeStartScreen;
        /// <summary>
        /// Column width when the press began. Each move computes the new width from this value plus
        /// the total offset, not step by step, so rounding does not build up.
        /// </summary>
        private double _resizeStartWidth;

        /// <summary>
        /// Gets the view model for this panel.
        /// </summary>
        public XPDockablePanelViewModel? ViewModel => _viewModel;

        /// <summary>
        /// If loading the XAML or creating the view model throws, the error goes to the Rhino
        /// command line and the panel content is swapped for a plain message instead of failing the
        /// dock.
        /// </summary>
        public XPDockablePanel()
        {
            try
            {
                InitializeComponent();

                // Create a new view model
                _viewModel = new XPDockablePanelViewModel();

                // Set DataContext
                DataContext = _viewModel;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[XPlanner] Panel init failed: {ex}");

                // Fallback: show a simple message
                CreateEmptyPanel();
            }
        }

        /// <summary>
        /// Replaces all XAML content, so named elements and bindings are gone from that point on.
        /// </summary>
        private void CreateEmptyPanel()
        {
            Content = new TextBlock
            {
                Text = "XPlanner is loading...\nIf this persists, restart Rhino and try the XPlanner command again.",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(20),
                FontSize = 14,
                Foreground = Brushes.Gray
            };
        }

        /// <summary>
        /// Enter pushes the edited text into the bound property, then focuses the enclosing
        /// TreeView to leave the editor. Handled stops the key from going any further.
        /// </summary>
        private void TreeViewTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (sender is TextBox tb)
                {
                    tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                    FindAncestor<TreeView>(tb)?.Focus();
                }
                e.Handled = true;
            }
        }

        // ── Column divider resize ────────────────────────────────────────

        private void ColumnDivider_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a left-button press starts a resize. The border's Tag names which library
            // column it sizes.
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            if (sender is not Border border || border.Tag == null) return;
            if (DataContext is not XPlanner.UI.ViewModels.XPDockablePanelViewModel vm || vm.ProgramLibrary == null) return;

            _resizingDivider = border;
            _resizeStartScreen = e.GetPosition(this);
            // Tags map to library width properties, and "GFactor" maps to GrossColumnWidth. An
            // unknown tag clears the resize state and returns before the mouse is captured, so
            // nothing changes.
            switch (border.Tag.ToString())
            {
                case "Name":    _resizeStartWidth = vm.ProgramLibrary.NameColumnWidth;    break;
                case "Area":    _resizeStartWidth = vm.ProgramLibrary.AreaColumnWidth;    break;
                case "Qty":     _resizeStartWidth = vm.ProgramLibrary.QtyColumnWidth;     break;
                case "GFactor": _resizeStartWidth = vm.ProgramLibrary.GrossColumnWidth;   break;
                case "Remarks": _resizeStartWidth = vm.ProgramLibrary.RemarksColumnWidth; break;
                default: _resizingDivider = null; return;
            }

            // Capture keeps MouseMove and MouseUp going to this divider even when the pointer
            // leaves its thin strip.
            border.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Applies the same tag mapping as MouseDown. Moves from any other border, or with the
        /// button up, are ignored.
        /// </summary>
        private void ColumnDivider_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_resizingDivider == null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            if (sender is not Border border || border != _resizingDivider) return;
            if (DataContext is not XPlanner.UI.ViewModels.XPDockablePanelViewModel vm || vm.ProgramLibrary == null) return;

            System.Windows.Point currentScreen = e.GetPosition(this);
            double delta = currentScreen.X - _resizeStartScreen.X;
            // Widths never drop below 20. For example, starting at 100 and dragging 90 px left
            // gives 10, which is clamped to 20.
            double newWidth = Math.Max(20, _resizeStartWidth + delta);

            switch (border.Tag.ToString())
            {
                case "Name":    vm.ProgramLibrary.NameColumnWidth    = newWidth; break;
                case "Area":    vm.ProgramLibrary.AreaColumnWidth    = newWidth; break;
                case "Qty":     vm.ProgramLibrary.QtyColumnWidth     = newWidth; break;
                case "GFactor": vm.ProgramLibrary.GrossColumnWidth   = newWidth; break;
                case "Remarks": vm.ProgramLibrary.RemarksColumnWidth = newWidth; break;
            }
        }

        /// <summary>
        /// Releases capture and ends the resize. A release with no resize in progress does nothing.
        /// </summary>
        private void ColumnDivider_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_resizingDivider != null)
            {
                _resizingDivider.ReleaseMouseCapture();
                _resizingDivider = null;
            }
        }

        // ── Main tab control ───────────────────────────────────────────────

        private void MainTabControl_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Acts only when the press lands inside a TabItem, such as a header. Clicks in tab
            // content pass through untouched.
            var tabItem = FindAncestor<TabItem>(e.OriginalSource as DependencyObject);
            if (tabItem != null)
            {
                System.Diagnostics.Debug.WriteLine($"[XPlanner] MainTab clicked: {tabItem.Header}");

                // Focus the panel only when user interacts with the tab headers
                this.Focus();

                // Selects the tab in the preview phase, after the panel has taken focus, instead
                // of leaving selection to the later click.
                tabItem.IsSelected = true;
            }
        }

        /// <summary>
        /// Turns the wheel into tab switching, but only over the header strip.
        /// </summary>
        private void MainTabControl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not TabControl tabControl) return;

            // Check if the mouse is over the tab header area (top 35 pixels)
            var mousePos = e.GetPosition(tabControl);
            // Treats the top 35 px of the TabControl as the header band. Wheel events lower down
            // are not handled, so scrollable content still scrolls.
            if (mousePos.Y > 35) return;  // let pass through to tab content (Model tree, Program tree, etc.)

            // Wheel up (positive Delta) moves to the previous tab and wheel down to the next one.
            // Both stop at the ends instead of wrapping.
            if (e.Delta > 0 && tabControl.SelectedIndex > 0)
                tabControl.SelectedIndex--;
            else if (e.Delta < 0 && tabControl.SelectedIndex < tabControl.Items.Count - 1)
                tabControl.SelectedIndex++;

            // Marks the wheel as used even at the first or last tab, so a header scroll never
            // reaches the content.
            e.Handled = true;
        }


        /// <summary>
        /// Opens a closed ComboBox on any click, focusing it first. Marking the click handled stops
        /// further processing of that press. A click on an open ComboBox is left to normal
        /// handling.
        /// </summary>
        private void ComboBox_ClickOpen(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not ComboBox combo) return;
            if (!combo.IsDropDownOpen)
            {
                combo.Focus();
                combo.IsDropDownOpen = true;
                e.Handled = true;
            }
        }


        private void MonitoringLayerDropdown_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }


        /// <summary>
        /// Reopens the list after a pick, so several layers can be chosen one after another.
        /// </summary>
        private void WallLayerDropdown_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Keep dropdown open after selection
            if (sender is ComboBox combo && combo.IsDropDownOpen)
            {
                // Queued on the dispatcher so it runs after the current selection processing has
                // finished.
                combo.Dispatcher.BeginInvoke(new Action(() => combo.IsDropDownOpen = true));
            }
        }

        /// <summary>
        /// Enter commits the typed layer and moves focus to the next control, as tabbing away
        /// would.
        /// </summary>
        private void WallLayerTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CommitTextBoxBinding(sender as TextBox);
                (sender as TextBox)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
            }
        }


        /// <summary>
        /// Commits the text before ApplyLabelSize so the view model reads the new value, not the
        /// old one.
        /// </summary>
        private void LabelSizeInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CommitTextBoxBinding(sender as TextBox);
                _viewModel?.ApplyLabelSize();
                (sender as TextBox)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
            }
        }

        /// <summary>
        /// Leaving the field applies the label size the same way Enter does. After Enter moves
        /// focus away, this handler may apply it again.
        /// </summary>
        private void LabelSizeInput_LostFocus(object sender, RoutedEventArgs e)
        {
            CommitTextBoxBinding(sender as TextBox);
            _viewModel?.ApplyLabelSize();
        }

        private void WallLayerTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            CommitTextBoxBinding(sender as TextBox);
        }

        /// <summary>
        /// Pushes the TextBox's current text into its bound source. Does nothing if the box is null
        /// or has no Text binding.
        /// </summary>
        private void CommitTextBoxBinding(TextBox? textBox)
        {
            if (textBox != null)
            {
                textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            }
        }

        /// <summary>
        /// Browse for Excel file button click handler.
        /// </summary>
        private void BrowseExcel_Click(object sender, RoutedEventArgs e)
        {
            _viewModel?.BrowseExcelCommand?.Execute(null);
        }

        /// <summary>
        /// Button handlers forward to view-model commands. A missing view model or command makes
        /// them do nothing.
        /// </summary>
        private void LinkExcel_Click(object sender, RoutedEventArgs e)
        {
            _viewModel?.LinkExcelCommand?.Execute(null);
        }


        private void UpdateAll_Click(object sender, RoutedEventArgs e)
        {
            _viewModel?.UpdateAllCommand?.Execute(null);
        }

        private void Regenerate_Click(object sender, RoutedEventArgs e)
        {
            _viewModel?.RegenerateCommand?.Execute(null);
        }

        /// <summary>
        /// The library must exist before the file dialog opens. A cancelled dialog leaves the
        /// program unchanged.
        /// </summary>
        private void ImportProgram_Click(object sender, RoutedEventArgs e)
        {
            var library = _viewModel?.ProgramLibrary;
            if (library == null) return;

            var dialog = new OpenFileDialog
            {
                Title = "Import Space Program",
                Filter = "Excel Files (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx"
            };
            if (dialog.ShowDialog() != true) return;

            try
            {
                // Any exception from reading the workbook is logged and shown in an error box, not
                // thrown out of the handler.
                ProgramExcelService.Import(library, dialog.FileName);
                RhinoApp.WriteLine($"[XPlanner] Imported space program from {dialog.FileName}");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[XPlanner] Import failed: {ex.Message}");
                System.Windows.MessageBox.Show($"Import failed:\n{ex.Message}", "XPlanner",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Suggests SpaceProgram.xlsx as the default name. Nothing is written if the dialog is
        /// cancelled.
        /// </summary>
        private void ExportProgram_Click(object sender, RoutedEventArgs e)
        {
            var library = _viewModel?.ProgramLibrary;
            if (library == null) return;

            var dialog = new SaveFileDialog
            {
                Title = "Export Space Program",
                Filter = "Excel Files (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                FileName = "SpaceProgram.xlsx"
            };
            if (dialog.ShowDialog() != true) return;

            try
            {
                ProgramExcelService.Export(library, dialog.FileName);
                RhinoApp.WriteLine($"[XPlanner] Exported space program to {dialog.FileName}");
                // Opens the exported file with its shell-associated application. This sits in its
                // own try so a failure to open it is only logged and the export is not reported as
                // failed.
                try { Process.Start(new ProcessStartInfo { FileName = dialog.FileName, UseShellExecute = true }); }
                catch (Exception openEx) { RhinoApp.WriteLine($"[XPlanner] Could not open {dialog.FileName}: {openEx.Message}"); }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[XPlanner] Export failed: {ex.Message}");
                System.Windows.MessageBox.Show($"Export failed:\n{ex.Message}", "XPlanner",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs the same UpdateAllCommand as the Update All button.
        /// </summary>
        private void RefreshRooms_Click(object sender, RoutedEventArgs e)
        {
            _viewModel?.UpdateAllCommand?.Execute(null);
        }

        /// <summary>
        /// Commits the typed weight before ApplyGrossBoundaryWeight reads it, then moves focus on.
        /// </summary>
        private void GrossBoundaryWeight_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CommitTextBoxBinding(sender as TextBox);
                _viewModel?.ApplyGrossBoundaryWeight();
                (sender as TextBox)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
            }
        }

        /// <summary>
        /// Opens the feedback page through the shell. Failures are written to the Rhino command
        /// line only.
        /// </summary>
        private void FeedbackButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://feedback.example/forms/planner-feedback",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[XPlanner] Failed to open feedback page: {ex.Message}");
            }
        }

        /// <summary>
        /// The dialog gets the current alias, or "er" when there are no settings, and the bake
        /// settings, or a new default BakeSettings. Results are written back only when the dialog
        /// returns true and settings exist.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            var currentAlias = _viewModel?.Settings?.EditRoomAlias ?? "er";
            var bakeSettings = _viewModel?.Settings?.BakeSettings ?? new XPlanner.Services.BakeSettings();
            var dialog = new XPlanner.UI.Dialogs.SettingsDialog(currentAlias, bakeSettings, _viewModel?.PlanningEngine, _viewModel?.ProgramLibrary);
            if (dialog.ShowDialog() == true)
            {
                if (_viewModel?.Settings != null)
                {
                    _viewModel.Settings.EditRoomAlias = dialog.EditRoomAlias;
                    // A null BakeSettingsResult keeps the existing bake settings.
                    if (dialog.BakeSettingsResult != null)
                        _viewModel.Settings.BakeSettings = dialog.BakeSettingsResult;
                }
            }
        }

        /// <summary>
        /// Decides what a left press in the program tree means, checked in order: button, grip
        /// handle, name text box, then anything else on the row. Setting Handled stops the
        /// TreeView's own selection so the library's selection rules apply.
        /// </summary>
        private void ProgramTreeView_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var originalSource = e.OriginalSource as DependencyObject;
            // Clicks inside a button are left to the button and do not change tree selection.
            if (originalSource == null) return;

            // Check if clicking inside a button — let the button handle the click
            if (FindAncestor<System.Windows.Controls.Primitives.ButtonBase>(originalSource) != null)
                return;

            var tvi = FindAncestor<TreeViewItem>(originalSource);
            if (tvi == null) return;

            // Only rows bound to a ProgramNodeViewModel are handled. Other items keep the default
            // behaviour.
            var node = tvi.DataContext as ProgramNodeViewModel;
            if (node == null) return;

            var vm = _viewModel?.ProgramLibrary;
            if (vm == null) return;

            bool ctrlHeld = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            bool shiftHeld = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

            // Check if clicking on GripHandle — start drag, keep selection
            if (IsInsideGripHandle(originalSource))
            {
                // GetPosition(null) gives a point relative to the root element. PreviewMouseMove
                // uses the same frame to measure the drag distance.
                _dragStartPoint = e.GetPosition(null);
                _isDragPending = true;

                // Keep existing selection (it's a drag source)
                vm.EnsureNodeSelected(node);

                e.Handled = true;
                return;
            }

            // Check if clicking text editing — let TextBox handle it
            if (FindAncestor<TextBox>(originalSource) != null)
            {
                // Ctrl-click / Shift-click in name area = multi-select without edit
                if (ctrlHeld || shiftHeld)
                {
                    // With a modifier held, the click changes the selection and is handled, so the
                    // text box does not enter editing.
                    vm.HandleNodeClick(node, ctrlHeld, shiftHeld);
                    e.Handled = true;
                    return;
                }

                // Plain click in name — select the node, then TextBox handles edit
                vm.EnsureNodeSelected(node);

                // Left unhandled so the TextBox still gets the press and can take focus for
                // editing.
                return;
            }

            // Click on icon area — select node + handle click behavior
            vm.HandleNodeClick(node, ctrlHeld, shiftHeld);
            e.Handled = true;
        }

        private void GripHandle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Don't handle here - let the tree view handle selection
        }

        /// <summary>
        /// Walks up the visual tree from the source itself, the source included, looking for an
        /// element named GripHandle.
        /// </summary>
        private static bool IsInsideGripHandle(DependencyObject? source)
        {
            for (DependencyObject? d = source; d != null; d = VisualTreeHelper.GetParent(d))
            {
                if (d is FrameworkElement fe && fe.Name == "GripHandle")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Starts a drag only once a grip press is followed by a move past the system minimum drag
        /// distance on either axis.
        /// </summary>
        private void ProgramTreeView_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!_isDragPending || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
            {
                // Movement without the left button cancels any pending drag, so a later move
                // cannot start one by itself.
                _isDragPending = false;
                return;
            }

            // The gap between the press point and the current point, compared by absolute value so
            // any direction counts.
            Vector diff = _dragStartPoint - e.GetPosition(null);
            if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                // Cleared first so moves during and after the drag cannot start a second one.
                _isDragPending = false;

                // Collect all currently selected nodes
                var selectedNodes = _viewModel?.ProgramLibrary?.SelectedNodes?.ToList();
                // Takes a snapshot of the selected nodes as a List. DragOver and Drop read the
                // data back as List<ProgramNodeViewModel>, so this exact type matters.
                if (selectedNodes == null || selectedNodes.Count == 0) return;

                var data = new DataObject("ProgramNodes", selectedNodes);
                // DoDragDrop does not return until the drop ends or is cancelled. DragOver, Drop
                // and DragLeave run while it waits.
                DragDrop.DoDragDrop(sender as DependencyObject, data, DragDropEffects.Move);
            }
        }

        /// <summary>
        /// Releasing the button without moving far enough drops the pending drag, leaving only the
        /// selection from the press.
        /// </summary>
        private void ProgramTreeView_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _isDragPending = false;
        }

        /// <summary>
        /// Finds the item under the pointer and splits its row height into bands: top 30% means
        /// Before, bottom 30% means After, and the middle means Inside. Returns null if the pointer
        /// is not over a node-bound item.
        /// </summary>
        private (ProgramNodeViewModel target, DropPosition position)? GetDropInfo(DragEventArgs e)
        {
            var tvi = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
            if (tvi == null) return null;

            var target = tvi.DataContext as ProgramNodeViewModel;
            if (target == null) return null;

            // Get the Bd border height (Auto-height row) to avoid the placeholder's fixed height
            var borderElement = (tvi.Template?.FindName("Bd", tvi) as FrameworkElement);
            double tviHeight = borderElement?.ActualHeight ?? 24;
            var pos = e.GetPosition(borderElement ?? tvi);

            DropPosition position;
            // For a 24 px row, Y below 7.2 gives Before, Y above 16.8 gives After, and 7.2 to 16.8
            // gives Inside.
            if (pos.Y < tviHeight * 0.3)
                position = DropPosition.Before;
            else if (pos.Y > tviHeight * 0.7)
                position = DropPosition.After;
            else
                position = DropPosition.Inside;

            return (target, position);
        }

        private void ProgramTreeView_DragOver(object sender, DragEventArgs e)
        {
            // Starts from None, so leaving any check early shows a no-drop cursor.
            e.Effects = DragDropEffects.None;
            if (!e.Data.GetDataPresent("ProgramNodes")) return;

            var info = GetDropInfo(e);
            if (info == null) return;

            var (target, position) = info.Value;
            var nodes = e.Data.GetData("ProgramNodes") as List<ProgramNodeViewModel>;
            if (nodes == null) return;

            // A drop is refused if the target is one of the dragged nodes or lies under any of
            // them, because a node cannot move into its own subtree.
            bool valid = nodes.All(n => n != target && !IsDescendantOf(target, n));

            if (valid)
                e.Effects = DragDropEffects.Move;

            // The indicator is updated for invalid positions too, which hides any indicator shown
            // for that item.
            var tvi = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
            UpdateDropIndicator(tvi, position, valid);

            e.Handled = true;
        }

        private void ProgramTreeView_Drop(object sender, DragEventArgs e)
        {
            // Indicators are cleared before any check, so an early return does not leave a line
            // showing.
            ClearDropIndicator();
            if (!e.Data.GetDataPresent("ProgramNodes")) return;

            var info = GetDropInfo(e);
            if (info == null) return;

            var (target, position) = info.Value;
            var nodes = e.Data.GetData("ProgramNodes") as List<ProgramNodeViewModel>;
            if (nodes == null || nodes.Count == 0) return;

            // The library does the actual reordering or reparenting according to the Before, After
            // or Inside position.
            _viewModel?.ProgramLibrary?.MoveNodes(nodes, target, position);
            e.Handled = true;
        }

        private void ProgramTreeView_DragLeave(object sender, DragEventArgs e)
        {
            ClearDropIndicator();
        }

        /// <summary>
        /// Moving within the same item only changes which indicator is visible. Moving to a new
        /// item first clears the old item's indicators, then records the new one even when the drop
        /// is invalid.
        /// </summary>
        private void UpdateDropIndicator(TreeViewItem? tvi, DropPosition position, bool valid)
        {
            if (tvi == _lastHighlightedItem)
            {
                // Same item, just update visibility on existing indicators
                SetIndicatorVisibility(tvi, position, valid);
                return;
            }

            // Clear previous
            ClearDropIndicator();
            _lastHighlightedItem = tvi;

            if (tvi != null && valid)
            {
                // Just make the right indicator visible — no layout recalc
                SetIndicatorVisibility(tvi, position, valid);
            }
        }

        /// <summary>
        /// Shows at most one of the three template parts: DropBefore, DropAfter or DropInside,
        /// whichever matches the position. All three are collapsed when the drop is invalid.
        /// Missing parts are skipped.
        /// </summary>
        private void SetIndicatorVisibility(TreeViewItem? tvi, DropPosition position, bool valid)
        {
            if (tvi?.Template == null) return;

            var lineBefore = tvi.Template.FindName("DropBefore", tvi) as UIElement;
            var lineAfter  = tvi.Template.FindName("DropAfter",  tvi) as UIElement;
            var lineInside = tvi.Template.FindName("DropInside", tvi) as UIElement;

            if (lineBefore != null)
                lineBefore.Visibility = valid && position == DropPosition.Before ? Visibility.Visible : Visibility.Collapsed;
            if (lineAfter != null)
                lineAfter.Visibility  = valid && position == DropPosition.After  ? Visibility.Visible : Visibility.Collapsed;
            if (lineInside != null)
                lineInside.Visibility = valid && position == DropPosition.Inside  ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Collapses every indicator on the tracked item and forgets it. Safe to call when nothing
        /// is highlighted.
        /// </summary>
        private void ClearDropIndicator()
        {
            if (_lastHighlightedItem?.Template != null)
            {
                var lineBefore = _lastHighlightedItem.Template.FindName("DropBefore", _lastHighlightedItem) as UIElement;
                var lineAfter  = _lastHighlightedItem.Template.FindName("DropAfter",  _lastHighlightedItem) as UIElement;
                var lineInside = _lastHighlightedItem.Template.FindName("DropInside", _lastHighlightedItem) as UIElement;
                if (lineBefore != null) lineBefore.Visibility = Visibility.Collapsed;
                if (lineAfter != null) lineAfter.Visibility = Visibility.Collapsed;
                if (lineInside != null) lineInside.Visibility = Visibility.Collapsed;
            }
            _lastHighlightedItem = null;
        }

        /// <summary>
        /// Follows Parent links up from node, so a node is never counted as its own descendant.
        /// </summary>
        private static bool IsDescendantOf(ProgramNodeViewModel node, ProgramNodeViewModel potentialAncestor)
        {
            var current = node.Parent;
            while (current != null)
            {
                if (current == potentialAncestor) return true;
                current = current.Parent;
            }
            return false;
        }

        /// <summary>
        /// Starts at the parent, so the object passed in is never returned even if it is a T.
        /// Returns null when the root is reached without a match.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? obj) where T : DependencyObject
        {
            while (obj != null)
            {
                obj = VisualTreeHelper.GetParent(obj);
                if (obj is T ancestor) return ancestor;
            }
            return null;
        }

        /// <summary>
        /// Runs the managed cleanup once, and GC.SuppressFinalize keeps a finalizer from repeating
        /// it.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the view model is disposed. Any exception it throws is ignored so the panel is
        /// still marked disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    try
                    {
                        _viewModel?.Dispose();
                    }
                    catch (Exception)
                    {
                        // Ignore disposal exceptions
                    }
                }

                _disposed = true;
            }
        }
    }
}
