/*
 * Builds and edits the panel's wall-layer dropdown: one item per existing wall layer, a trailing
 * "add new" item, and WallLayerManager, which assembles them. The manager collects wall layers
 * directly under the selected monitoring layer, publishes them and the dropdown items to the
 * parent view model, restores or clears the wall layer selection and refreshes the status text.
 * Items pass user actions back to the parent: add goes to CreateWallLayerFromDropdown, a thickness
 * edit to UpdateWallLayerFromDropdown and delete to DeleteWallLayerFromDropdown. CreateWallLayer
 * adds a red Rhino layer named from the thickness and selects it later through the dispatcher.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Rhino;
using XPlanner.Extensions;
using XPlanner.UI.Commands;

namespace XPlanner.UI.ViewModels
{
    /// <summary>
    /// Base class for wall layer dropdown items (both existing layers and "Add New")
    /// </summary>
    public abstract class WallLayerDropdownItemViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Subclasses either pass a property name explicitly or let CallerMemberName supply it.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Represents the "Add New" wall layer option in the dropdown
    /// </summary>
    public class AddNewWallLayerViewModel : WallLayerDropdownItemViewModel
    {
        private readonly XPDockablePanelViewModel _parentViewModel;
        /// <summary>
        /// Starts empty. Empty or whitespace input means the default thickness "6.75" is used.
        /// </summary>
        private string _thickness = "";

        /// <summary>
        /// The add item always returns an empty display text.
        /// </summary>
        public string DisplayText => "";

        public AddNewWallLayerViewModel(XPDockablePanelViewModel parentViewModel)
        {
            _parentViewModel = parentViewModel ?? throw new ArgumentNullException(nameof(parentViewModel));
            // CanExecuteAdd runs again whenever WPF requeries commands, and the Thickness setter
            // requests a requery.
            AddCommand = new RelayCommand(ExecuteAdd, CanExecuteAdd);
        }

        public string Thickness
        {
            get => _thickness;
            set
            {
                _thickness = value;
                OnPropertyChanged(nameof(Thickness));
                // Asks WPF to re-run CanExecute on commands, so the add button's enabled state
                // follows the new text.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public ICommand AddCommand { get; private set; }

        private void ExecuteAdd()
        {
            // Blank input falls back to "6.75"; other input is trimmed. The text is parsed in the
            // active document's model units, or in UnitSystem.None when no document is open.
            var thicknessInput = string.IsNullOrWhiteSpace(Thickness) ? "6.75" : Thickness.Trim();
            var unit = RhinoDoc.ActiveDoc?.ModelUnitSystem ?? Rhino.UnitSystem.None;
            // Only a parsed, non-negative value goes ahead. The trimmed text, not the parsed
            // number, is passed to the parent. The monitoring-layer check happens only in
            // CanExecuteAdd.
            if (ThicknessParser.TryParse(thicknessInput, unit, out var thicknessValue) && thicknessValue >= 0)
            {
                _parentViewModel.CreateWallLayerFromDropdown(thicknessInput);
                // Clearing the field after a successful add returns it to the default-thickness
                // state and, through the setter, triggers a requery.
                Thickness = "";
            }
        }

        private bool CanExecuteAdd()
        {
            // Repeats ExecuteAdd's parse and also requires a chosen monitoring layer. For example,
            // empty text with a monitoring layer selected parses "6.75" and enables the command,
            // while the same text with none selected disables it.
            var thicknessInput = string.IsNullOrWhiteSpace(Thickness) ? "6.75" : Thickness.Trim();
            var unit = RhinoDoc.ActiveDoc?.ModelUnitSystem ?? Rhino.UnitSystem.None;
            var parsed = ThicknessParser.TryParse(thicknessInput, unit, out var thicknessValue);
            return parsed && thicknessValue >= 0
                   && _parentViewModel.SelectedMonitoringLayerId != Guid.Empty;
        }
    }

    /// <summary>
    /// Represents an existing wall layer option in the dropdown
    /// </summary>
    public class ExistingWallLayerViewModel : WallLayerDropdownItemViewModel
    {
        private string _editableThickness;
        private readonly LayerViewModel _layerViewModel;
        private readonly XPDockablePanelViewModel _parentViewModel;

        public ExistingWallLayerViewModel(LayerViewModel layerViewModel, XPDockablePanelViewModel parentViewModel)
        {
            _layerViewModel = layerViewModel ?? throw new ArgumentNullException(nameof(layerViewModel));
            _parentViewModel = parentViewModel ?? throw new ArgumentNullException(nameof(parentViewModel));
            // Writes the field directly, so construction raises no notification and does not
            // rename the layer.
            ParseLayerNameValues();
            DeleteCommand = new RelayCommand(ExecuteDelete);
        }

        public LayerViewModel LayerViewModel => _layerViewModel;

        /// <summary>
        /// Both values pass through to the wrapped layer view model and are read from it each time.
        /// </summary>
        public System.Windows.Media.Brush LayerColorBrush => _layerViewModel.LayerColorBrush;
        public string DisplayText => _layerViewModel.LayerName;

        public string EditableThickness
        {
            get => _editableThickness;
            set
            {
                // Only a changed value notifies and attempts a rename; assigning the same text
                // again does nothing.
                if (_editableThickness != value)
                {
                    _editableThickness = value;
                    OnPropertyChanged(nameof(EditableThickness));
                    UpdateLayerName();
                }
            }
        }

        public ICommand DeleteCommand { get; private set; }

        private void ParseLayerNameValues()
        {
            // The thickness shown is the suffix of the wall layer's name. A name with no suffix
            // shows "6.75".
            var suffix = WallLayerName.GetSuffix(_layerViewModel.LayerName);
            _editableThickness = string.IsNullOrEmpty(suffix) ? "6.75" : suffix;
        }

        private void UpdateLayerName()
        {
            // Trimmed text is parsed in the document's model units. The layer is updated only when
            // the value parses and passes AreValidValues; otherwise the edited text stays in the
            // box and the layer is left unchanged.
            var thicknessInput = EditableThickness?.Trim() ?? string.Empty;
            var unit = RhinoDoc.ActiveDoc?.ModelUnitSystem ?? Rhino.UnitSystem.None;
            if (ThicknessParser.TryParse(thicknessInput, unit, out var thicknessValue) &&
                WallLayerName.AreValidValues(thicknessValue))
            {
                _parentViewModel.UpdateWallLayerFromDropdown(_layerViewModel.LayerId, thicknessInput);
            }
        }

        private void ExecuteDelete()
        {
            // Passes only the layer id to the parent. The command has no CanExecute check, so it
            // is always enabled.
            _parentViewModel.DeleteWallLayerFromDropdown(_layerViewModel.LayerId);
        }
    }



    /// <summary>
    /// Manages wall layer creation, selection, and validation
    /// </summary>
    public class WallLayerManager
    {
        private readonly XPDockablePanelViewModel _parentViewModel;
        /// <summary>
        /// Set for the whole of UpdateWallLayers, so a nested call made while it runs returns
        /// immediately.
        /// </summary>
        private bool _isUpdatingWallLayers = false;

        public WallLayerManager(XPDockablePanelViewModel parentViewModel)
        {
            _parentViewModel = parentViewModel ?? throw new ArgumentNullException(nameof(parentViewModel));
        }

        /// <summary>
        /// Updates wall layers based on selected monitoring layer
        /// </summary>
        public void UpdateWallLayers()
        {
            if (_isUpdatingWallLayers) return;
            _isUpdatingWallLayers = true;
            
            try
            {
                // The current selection is captured before WallLayers is replaced, so it can be
                // restored afterwards.
                var currentWallLayerId = _parentViewModel.SelectedWallLayerId;
            var wallLayers = new System.Collections.ObjectModel.ObservableCollection<LayerViewModel>();
            // With no monitoring layer selected, the published list stays empty.
            if (_parentViewModel.SelectedMonitoringLayerId != Guid.Empty)
            {
                foreach (var layer in _parentViewModel.AllLayers)
                {
                    // Keeps only direct children of the monitoring layer that pass the wall-layer
                    // name check.
                    if (layer.ParentLayerId == _parentViewModel.SelectedMonitoringLayerId && IsWallLayer(layer.LayerName))
                    {
                        wallLayers.Add(layer);
                    }
                }
            }
            _parentViewModel.WallLayers = wallLayers;
            // If the previous wall layer still exists in the new list, it is selected again by id;
            // otherwise the selection is cleared to Guid.Empty. With no previous selection,
            // nothing is touched.
            if (currentWallLayerId != Guid.Empty) 
            {
                var wallLayerExists = _parentViewModel.WallLayers.FirstOrDefault(w => w.LayerId == currentWallLayerId);
                if (wallLayerExists != null)
                {
                    _parentViewModel.SelectWallLayerById(currentWallLayerId);
                }
                else
                {
                    _parentViewModel.SelectWallLayerById(Guid.Empty);
                }
            }
            // Both calls read the WallLayers just assigned, so they must come after that
            // assignment.
            UpdateWallLayerDropdownItems();
            UpdateWallLayerUI();
            
            }
            finally
            {
                _isUpdatingWallLayers = false;
            }
        }

        /// <summary>
        /// Updates wall layer dropdown items collection
        /// </summary>
        public void UpdateWallLayerDropdownItems()
        {
            try
            {
                // Each call builds a new collection and recreates every item. Items re-read their
                // thickness from layer names, so text being edited in the old items is discarded.
                var dropdownItems = new System.Collections.ObjectModel.ObservableCollection<WallLayerDropdownItemViewModel>();
                
                // Add existing wall layers
                foreach (var wallLayer in _parentViewModel.WallLayers)
                {
                    dropdownItems.Add(new ExistingWallLayerViewModel(wallLayer, _parentViewModel));
                }
                
                // Add the "Add New" option at the end
                dropdownItems.Add(new AddNewWallLayerViewModel(_parentViewModel));
                
                // The whole collection is replaced rather than modified, and the parent decides
                // how the new collection is announced.
                _parentViewModel.WallLayerDropdownItems = dropdownItems;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Updates wall layer UI status and validation
        /// </summary>
        public void UpdateWallLayerUI()
        {
            try
            {
                // The ?. operator makes a null WallLayers count as none. For example, three layers
                // give "3 wall layer(s) found".
                var hasWallLayers = _parentViewModel.WallLayers?.Count > 0;
                _parentViewModel.WallLayerStatusText = hasWallLayers 
                    ? $"{_parentViewModel.WallLayers.Count} wall layer(s) found"
                    : "No wall layers found under selected monitoring layer";
                
                // Notifications are raised here for the status text and for the two derived flags,
                // which depend on the wall layer list.
                _parentViewModel.NotifyPropertyChanged(nameof(_parentViewModel.WallLayerStatusText));
                _parentViewModel.NotifyPropertyChanged(nameof(_parentViewModel.HasWallLayers));
                _parentViewModel.NotifyPropertyChanged(nameof(_parentViewModel.CanDeleteWallLayer));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Creates a new wall layer with specified properties
        /// </summary>
        public void CreateWallLayer(double thickness, Rhino.RhinoDoc doc)
        {
            // With no document, nothing is created and no message is shown.
            if (doc == null) return;

            try
            {
                var layers = doc.Layers;
                
                // Looks up the selected monitoring layer id in the document's layer table; if it
                // is missing, an error box is shown and the method stops.
                var monitoringLayer = layers.FindId(_parentViewModel.SelectedMonitoringLayerId);
                if (monitoringLayer == null)
                {
                    System.Windows.MessageBox.Show("Monitoring layer not found.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }
                
                // The name comes from the thickness, so two thicknesses that format to the same
                // name count as the same layer in the duplicate check.
                var wallLayerName = WallLayerName.Format(thickness);
                
                // Check for duplicates
                var existingLayer = _parentViewModel.WallLayers.FirstOrDefault(w => w.LayerName == wallLayerName);
                // Checks only the parent's current list of wall layers under the monitoring layer,
                // matching by exact name.
                if (existingLayer != null)
                {
                    System.Windows.MessageBox.Show(
                        $"Wall layer '{wallLayerName}' already exists under monitoring layer '{monitoringLayer.Name}'.", 
                        "Layer Exists", 
                        System.Windows.MessageBoxButton.OK, 
                        System.Windows.MessageBoxImage.Information);
                    return;
                }
                
                // Create new wall layer
                var newLayer = new Rhino.DocObjects.Layer
                {
                    Name = wallLayerName,
                    ParentLayerId = _parentViewModel.SelectedMonitoringLayerId,
                    Color = System.Drawing.Color.Red
                };
                
                // Layers.Add returns the new layer's index, or a negative value when the layer is
                // not added.
                int layerIndex = layers.Add(newLayer);
                if (layerIndex >= 0)
                {
                    // Select the newly created layer once the UI has updated
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Looks up the created layer by name. If it is not yet in WallLayers when
                        // this runs, no selection is made.
                        var createdLayerViewModel = _parentViewModel.WallLayers.FirstOrDefault(w => w.LayerName == wallLayerName);
                        if (createdLayerViewModel != null)
                        {
                            _parentViewModel.SelectWallLayerById(createdLayerViewModel.LayerId);
                        }
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
                else
                {
                    System.Windows.MessageBox.Show("Failed to create wall layer.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Any exception is shown in a message box and not rethrown.
                System.Windows.MessageBox.Show($"Error creating wall layer: {ex.Message}", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private bool IsWallLayer(string layerName)
        {
            return WallLayerName.IsWallLayer(layerName);
        }
    }
}
