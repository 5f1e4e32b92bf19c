/*
 * Backs a WPF dockable panel inside Rhino. It mirrors the document's layer table into view models
 * and lets the user pick a monitoring layer; that layer's wall-named child layers are the input
 * for PlanningEngine room generation. The engine's rooms then feed a schedule, a pie chart,
 * planned-versus-actual bars and a breakdown list. It also bakes rooms, walls and tags to a
 * timestamped output layer, builds a legend, computes a gross boundary and a net-to-gross
 * multiplier, and manages hatch styles and tag presets stored in the document. Work arrives
 * through commands, Rhino document and layer events, and engine and settings events; the handlers
 * mostly post their work to the WPF dispatcher. The flags _isLoadingLayers, _isUpdatingSettings,
 * _isUpdatingWallLayers and _isBaking stop reentrant rebuilds while layers reload, settings are
 * written, the wall dropdown is rebuilt or objects are baked.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using Microsoft.Win32;
using XPlanner.Core;
using XPlanner.Commands;
using XPlanner.Extensions;
using XPlanner.Services;
using XPlanner.Model;
using XPlanner.Events;
using XPlanner;
using XPlanner.UI.Dialogs;
using XPlanner.UI.Commands;

namespace XPlanner.UI.ViewModels
{
    /// <summary>
    /// Holds one Rhino document at a time in _currentDoc and swaps it when Rhino opens or creates a
    /// document. Dispose must be called to detach the handlers on the static RhinoDoc events,
    /// because a static event keeps its subscribers reachable for as long as they stay attached.
    /// </summary>
    public class XPDockablePanelViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Every non-deleted layer of the current document, in layer sort order. LoadLayers
        /// rebuilds it as a new collection rather than editing it in place, and MonitoringLayers is
        /// a filtered view over whichever instance is current.
        /// </summary>
        private ObservableCollection<LayerViewModel> _allLayers = new ObservableCollection<LayerViewModel>();
        private ObservableCollection<RoomCategoryViewModel> _roomCategories = new ObservableCollection<RoomCategoryViewModel>();
        private ObservableCollection<RoomScheduleViewModel> _roomSchedule = new ObservableCollection<RoomScheduleViewModel>();
        private readonly PlanningEngine _planningEngine;
        private readonly SettingsManager _settingsManager;
        /// <summary>
        /// Captured from RhinoDoc.ActiveDoc at construction and re-read in OnDocumentChanged. It
        /// can be null, and most methods that touch the document return early in that case.
        /// </summary>
        private RhinoDoc _currentDoc;
        private readonly SettingsViewModel _settingsViewModel;
        private readonly RoomGenerationManager _roomGenerationManager;
        private readonly WallLayerManager _wallLayerManager;
        /// <summary>
        /// The default collection view of _allLayers, carrying a filter. It is re-fetched in the
        /// AllLayers setter, so it always belongs to the current collection instance.
        /// </summary>
        private ICollectionView _monitoringLayersView;
        private ProgramLibraryViewModel _programLibrary;

        /// <summary>
        /// Direct children of the selected monitoring layer whose names pass IsWallLayer. The
        /// entries are the same LayerViewModel objects held in _allLayers, not copies.
        /// </summary>
        private ObservableCollection<LayerViewModel> _wallLayers = new ObservableCollection<LayerViewModel>();
        /// <summary>
        /// The wall-layer dropdown's items. The shared add-new item always comes first, followed by
        /// one ExistingWallLayerViewModel per entry of WallLayers.
        /// </summary>
        private ObservableCollection<WallLayerDropdownItemViewModel> _wallLayerDropdownItems = new ObservableCollection<WallLayerDropdownItemViewModel>();
        private WallLayerDropdownItemViewModel _selectedWallLayerItem;
        /// <summary>
        /// Created lazily once and then reused on every rebuild. Because the instance never
        /// changes, comparing it with SelectedWallLayerItem by reference keeps working after the
        /// dropdown is rebuilt.
        /// </summary>
        private AddNewWallLayerViewModel _addNewWallLayerItem;

        // ── Wall Layer Dropdown UI State ────────────────────────────
        private string _wallLayerStatusText = "Changes will rename the layer automatically";
        private Brush _wallLayerStatusForeground = new SolidColorBrush(
            Color.FromRgb(0x64, 0x74, 0x8B)); // #64748B
        /// <summary>
        /// Starts at the enum's default value, which is Visible. The "no wall layers" panel
        /// therefore shows until UpdateWallLayerUI sets both visibilities.
        /// </summary>
        private Visibility _noWallLayersPanelVisibility;
        private Visibility _wallLayersExistPanelVisibility = Visibility.Collapsed;
        /// <summary>
        /// Set for the whole of UpdateWallLayers. Selection changes made by the rebuild then
        /// neither change Rhino's current layer nor start room generation, and a nested call to
        /// UpdateWallLayers returns at once.
        /// </summary>
        private bool _isUpdatingWallLayers;
        /// <summary>
        /// Guid.Empty means no monitoring layer is selected.
        /// </summary>
        private Guid _selectedMonitoringLayerId;

        // Label settings
        private string _labelSize = "0.50";
        private TagStylePreset _selectedTagStylePreset = TagStylePreset.NameAndArea;
        private ObservableCollection<RoomHatchStyleItemViewModel> _roomHatchStyles = new ObservableCollection<RoomHatchStyleItemViewModel>();
        private RoomHatchStyleItemViewModel _selectedRoomHatchStyle;

        // Excel linking properties
        private string _excelFileName = "No file linked";

        // Analysis
        private string _roomCountText = "0";
        private string _totalAreaText = "0";
        private string _averageAreaText = "0";
        private string _placedCountText = "0";
        private string _programmedCountText = "0";
        private ObservableCollection<PieSliceViewModel> _areaPieSlices = new ObservableCollection<PieSliceViewModel>();
        private ObservableCollection<BarSegmentViewModel> _plannedVsActualBars = new ObservableCollection<BarSegmentViewModel>();
        private ObservableCollection<DeptBreakdownViewModel> _deptBreakdown = new ObservableCollection<DeptBreakdownViewModel>();
        private string _donutCenterText = "0";
        private string _donutCenterLabel = "NET AREA";
        private string _areaUnitLabel = "SF";
        private string _multiplierText = "n/a";
        private string _grossAreaText = "n/a";
        /// <summary>
        /// Closed regions computed by ExecuteDefineGrossBoundary. An empty list means there is no
        /// gross boundary, and UpdateMultiplier then shows "n/a" for both gross area and
        /// multiplier.
        /// </summary>
        private List<Curve> _grossBoundaryCurves = new List<Curve>();
        /// <summary>
        /// Program UniqueIds whose rooms are left out of the net area used by the multiplier. When
        /// a listed node is a parent, UpdateGrossAreaAndMultiplier also excludes every node below
        /// it.
        /// </summary>
        private HashSet<string> _multiplierExcludedIds = new HashSet<string>();
        /// <summary>
        /// Starting color for the gross boundary, fully opaque. ExecutePickGrossBoundaryColor later
        /// stores the user's pick with its alpha forced to 200.
        /// </summary>
        private System.Drawing.Color _grossBoundaryColor = System.Drawing.Color.FromArgb(255, 255, 165, 0);
        /// <summary>
        /// Line weight for the gross boundary. The GrossBoundaryWeight setter keeps it within 1 to
        /// 10.
        /// </summary>
        private int _grossBoundaryWeight = 7;

        /// <summary>
        /// Last-resort colors for ResolveGroupColor. The index is the group's position modulo the
        /// array length of ten, so the eleventh group (index 10) reuses the first color.
        /// </summary>
        private static readonly System.Drawing.Color[] FallbackPalette = new[]
        {
            System.Drawing.Color.FromArgb(102, 126, 234),
            System.Drawing.Color.FromArgb(118, 75, 162),
            System.Drawing.Color.FromArgb(34, 197, 94),
            System.Drawing.Color.FromArgb(251, 191, 36),
            System.Drawing.Color.FromArgb(239, 68, 68),
            System.Drawing.Color.FromArgb(59, 130, 246),
            System.Drawing.Color.FromArgb(236, 72, 153),
            System.Drawing.Color.FromArgb(20, 184, 166),
            System.Drawing.Color.FromArgb(249, 115, 22),
            System.Drawing.Color.FromArgb(148, 163, 184)
        };

        private bool _disposed;
        private bool _isLoadingLayers;
        private bool _isUpdatingSettings;
        private bool _isBaking;

        /// <summary>
        /// The same flag that UpdateMonitoringLayerInSettings, OnSettingsChanged and the
        /// SelectedMonitoringLayerId setter check before reacting.
        /// </summary>
        public bool IsUpdatingSettings => _isUpdatingSettings;

        /// <summary>
        /// Lets outside callers wrap their own settings writes to suppress those reactions. It is a
        /// plain assignment with no nesting count, so the first call with false clears the guard
        /// even if another writer is still running.
        /// </summary>
        public void SetUpdatingSettings(bool value)
        {
            _isUpdatingSettings = value;
        }

        // ── Collections ──────────────────────────────────────────────

        public ObservableCollection<LayerViewModel> AllLayers
        {
            get => _allLayers;
            set
            {
                if (_allLayers != value)
                {
                    // A null assignment becomes an empty collection, so the view and its filter
                    // always have a source.
                    _allLayers = value ?? new ObservableCollection<LayerViewModel>();
                    // GetDefaultView hands back the view associated with this particular
                    // collection. A replaced collection therefore needs a freshly fetched view,
                    // and the filter has to be attached again.
                    _monitoringLayersView = CollectionViewSource.GetDefaultView(_allLayers);
                    // Hides wall and room layers, so the monitoring-layer picker lists only the
                    // other layers. The naming rules live in the WallLayerName and RoomLayerName
                    // helpers.
                    _monitoringLayersView.Filter = layer =>
                    {
                        var vm = (LayerViewModel)layer;
                        return !IsWallLayer(vm.LayerName) && !IsRoomLayer(vm.LayerName);
                    };
                    OnPropertyChanged(nameof(AllLayers));
                    // Raised as well because MonitoringLayers now returns a different view object.
                    OnPropertyChanged(nameof(MonitoringLayers));
                }
            }
        }

        public ICollectionView MonitoringLayers => _monitoringLayersView;

        public PlanningEngine PlanningEngine => _planningEngine;

        /// <summary>
        /// Reads CurrentSettings on every access, so it always reflects whatever object
        /// SettingsManager currently holds.
        /// </summary>
        public PlanningSettings Settings => _settingsManager.CurrentSettings;

        public ObservableCollection<RoomCategoryViewModel> RoomCategories
        {
            get => _roomCategories;
            set
            {
                _roomCategories = value;
                OnPropertyChanged(nameof(RoomCategories));
            }
        }

        public ObservableCollection<RoomScheduleViewModel> RoomSchedule
        {
            get => _roomSchedule;
            set
            {
                _roomSchedule = value;
                OnPropertyChanged(nameof(RoomSchedule));
            }
        }

        public ProgramLibraryViewModel ProgramLibrary
        {
            get => _programLibrary;
            private set
            {
                _programLibrary = value;
                OnPropertyChanged(nameof(ProgramLibrary));
            }
        }

        public Guid SelectedMonitoringLayerId
        {
            get => _selectedMonitoringLayerId;
            set
            {
                if (_selectedMonitoringLayerId != value)
                {
                    _selectedMonitoringLayerId = value;
                    OnPropertyChanged(nameof(SelectedMonitoringLayerId));
                    OnPropertyChanged(nameof(SelectedMonitoringLayer));
                    // While LoadLayers runs or settings are being written, the new id is only
                    // stored. Otherwise the monitored wall-layer list is recomputed and room
                    // generation is forced even when that list did not change.
                    if (!_isLoadingLayers && !_isUpdatingSettings)
                        UpdateMonitoringLayerInSettings(forceRebuild: true);
                }
            }
        }

        public LayerViewModel SelectedMonitoringLayer
        {
            // Looks the id up in AllLayers on each read, so it returns null when no layer is
            // selected or the selected layer has disappeared.
            get => AllLayers?.FirstOrDefault(l => l.LayerId == SelectedMonitoringLayerId);
            set
            {
                // Assigning null clears the selection, and assigning the layer that is already
                // selected does nothing. Any other layer goes through SelectedMonitoringLayerId,
                // which carries the side effects.
                if (value != null && value.LayerId != SelectedMonitoringLayerId)
                    SelectedMonitoringLayerId = value.LayerId;
                else if (value == null)
                    SelectedMonitoringLayerId = Guid.Empty;
            }
        }

        // ── Settings Properties ─────────────────────────────────────

        public string LabelSize
        {
            get => _labelSize;
            set { _labelSize = value; OnPropertyChanged(nameof(LabelSize)); }
        }

        public TagStylePreset SelectedTagStylePreset
        {
            get => _selectedTagStylePreset;
            set
            {
                if (_selectedTagStylePreset != value)
                {
                    _selectedTagStylePreset = value;
                    OnPropertyChanged(nameof(SelectedTagStylePreset));
                    // Runs three steps in order: store the preset in settings, persist it to the
                    // document strings, then re-apply it to every tag. UpdateSettingsFromManager
                    // also sets this property, so restoring a document's settings saves and
                    // re-applies the preset whenever it differs from the current one.
                    _settingsManager.CurrentSettings.LabelSettings.TagStylePreset = value;
                    SaveDocSettings();
                    ApplyTagStyleToAllRooms();
                }
            }
        }

        public ObservableCollection<RoomHatchStyleItemViewModel> RoomHatchStyles
        {
            get => _roomHatchStyles;
            set { _roomHatchStyles = value; OnPropertyChanged(nameof(RoomHatchStyles)); }
        }

        public RoomHatchStyleItemViewModel SelectedRoomHatchStyle
        {
            get => _selectedRoomHatchStyle;
            set
            {
                if (_selectedRoomHatchStyle != value)
                {
                    _selectedRoomHatchStyle = value;
                    OnPropertyChanged(nameof(SelectedRoomHatchStyle));
                    // Only a style that is present is saved and applied. Assigning null just
                    // clears the selection.
                    if (value?.Style != null)
                    {
                        // The selected style id is stored in the document first, so
                        // LoadRoomHatchStyles can find it again after the document reloads.
                        RoomHatchStyleService.SaveSelectedStyleId(_currentDoc, value.Style.Id);
                        ApplyRoomHatchStyleToAllRooms();
                    }
                }
            }
        }

        public ICommand AddRoomHatchStyleCommand { get; private set; }

        /// <summary>
        /// The fixed list shown in the tag-style picker. Each entry pairs a preset value with its
        /// display text.
        /// </summary>
        public TagStylePresetItem[] TagStylePresets { get; } = new[]
        {
            new TagStylePresetItem(TagStylePreset.None, "<None>"),
            new TagStylePresetItem(TagStylePreset.NameOnly, "Name Only"),
            new TagStylePresetItem(TagStylePreset.NameAndArea, "Name + Area"),
            new TagStylePresetItem(TagStylePreset.NameAreaAndProgram, "Name + Area + Program Area"),
        };

        public string ExcelFileName
        {
            get => _excelFileName;
            set { _excelFileName = value; OnPropertyChanged(nameof(ExcelFileName)); }
        }

        public string RoomCountText
        {
            get => _roomCountText;
            set { _roomCountText = value; OnPropertyChanged(nameof(RoomCountText)); }
        }

        public string TotalAreaText
        {
            get => _totalAreaText;
            set { _totalAreaText = value; OnPropertyChanged(nameof(TotalAreaText)); }
        }

        public string AverageAreaText
        {
            get => _averageAreaText;
            set { _averageAreaText = value; OnPropertyChanged(nameof(AverageAreaText)); }
        }

        public string PlacedCountText
        {
            get => _placedCountText;
            set { _placedCountText = value; OnPropertyChanged(nameof(PlacedCountText)); }
        }

        public string ProgrammedCountText
        {
            get => _programmedCountText;
            set { _programmedCountText = value; OnPropertyChanged(nameof(ProgrammedCountText)); }
        }

        public ObservableCollection<PieSliceViewModel> AreaPieSlices
        {
            get => _areaPieSlices;
            set { _areaPieSlices = value; OnPropertyChanged(nameof(AreaPieSlices)); }
        }

        public ObservableCollection<BarSegmentViewModel> PlannedVsActualBars
        {
            get => _plannedVsActualBars;
            set { _plannedVsActualBars = value; OnPropertyChanged(nameof(PlannedVsActualBars)); }
        }

        public ObservableCollection<DeptBreakdownViewModel> DeptBreakdown
        {
            get => _deptBreakdown;
            set { _deptBreakdown = value; OnPropertyChanged(nameof(DeptBreakdown)); }
        }

        public string DonutCenterText
        {
            get => _donutCenterText;
            set { _donutCenterText = value; OnPropertyChanged(nameof(DonutCenterText)); }
        }

        public string DonutCenterLabel
        {
            get => _donutCenterLabel;
            set { _donutCenterLabel = value; OnPropertyChanged(nameof(DonutCenterLabel)); }
        }

        public string AreaUnitLabel
        {
            get => _areaUnitLabel;
            set { if (_areaUnitLabel != value) { _areaUnitLabel = value; OnPropertyChanged(nameof(AreaUnitLabel)); } }
        }

        public string GrossAreaText
        {
            get => _grossAreaText;
            set { if (_grossAreaText != value) { _grossAreaText = value; OnPropertyChanged(nameof(GrossAreaText)); } }
        }

        public string MultiplierText
        {
            get => _multiplierText;
            set { if (_multiplierText != value) { _multiplierText = value; OnPropertyChanged(nameof(MultiplierText)); } }
        }

        /// <summary>
        /// Builds a new WPF brush from the System.Drawing color on every read. OnPropertyChanged
        /// for this property is raised after each color pick so the binding reads it again.
        /// </summary>
        public SolidColorBrush GrossBoundaryColorBrush
        {
            get
            {
                var c = _grossBoundaryColor;
                return new SolidColorBrush(System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B));
            }
        }

        public int GrossBoundaryWeight
        {
            get => _grossBoundaryWeight;
            set
            {
                if (_grossBoundaryWeight != value)
                {
                    // Clamps the value before storing it. For example, 15 is stored as 10 and 0 is
                    // stored as 1. The conduit, when it exists, receives the clamped weight
                    // straight away.
                    _grossBoundaryWeight = Math.Max(1, Math.Min(10, value));
                    OnPropertyChanged(nameof(GrossBoundaryWeight));
                    if (_planningEngine?.DisplayConduit != null)
                    {
                        _planningEngine.DisplayConduit.GrossBoundaryWeight = _grossBoundaryWeight;
                    }
                }
            }
        }

        public string GrossBoundaryWeightText
        {
            get => _grossBoundaryWeight.ToString();
            // Text that does not parse as an integer is ignored, so the stored weight stays
            // unchanged.
            set { if (int.TryParse(value, out int w)) GrossBoundaryWeight = w; }
        }

        /// <summary>
        /// Sends the stored weight to the display conduit again without changing it.
        /// </summary>
        public void ApplyGrossBoundaryWeight()
        {
            if (_planningEngine?.DisplayConduit != null)
            {
                _planningEngine.DisplayConduit.GrossBoundaryWeight = _grossBoundaryWeight;
            }
        }

        /// <summary>
        /// True once ExecuteDefineGrossBoundary has produced at least one closed region.
        /// </summary>
        public bool HasGrossBoundary => _grossBoundaryCurves.Count > 0;

        private int _pieGroupMode;
        /// <summary>
        /// Chooses how pie slices are grouped: 0 by department, 1 by sub-department, 2 by program
        /// name, as decided in ResolveGroupKey. A change rebuilds only the pie, from the current
        /// valid rooms.
        /// </summary>
        public int PieGroupMode
        {
            get => _pieGroupMode;
            set
            {
                if (_pieGroupMode != value)
                {
                    _pieGroupMode = value;
                    OnPropertyChanged(nameof(PieGroupMode));
                    // Room values that are null or not IsValid are skipped, and a null Area counts
                    // as 0 in the total, the same way RefreshAnalysis does it.
                    var rooms = _planningEngine.Rooms.Values.Where(r => r?.IsValid ?? false).ToList();
                    double totalArea = rooms.Sum(r => r.Area ?? 0);
                    BuildAreaPieChart(rooms, totalArea);
                }
            }
        }

        private int _barGroupMode;
        /// <summary>
        /// Uses the same grouping modes as PieGroupMode, but only for the planned-versus-actual
        /// bars. A change rebuilds just that chart.
        /// </summary>
        public int BarGroupMode
        {
            get => _barGroupMode;
            set
            {
                if (_barGroupMode != value)
                {
                    _barGroupMode = value;
                    OnPropertyChanged(nameof(BarGroupMode));
                    var rooms = _planningEngine.Rooms.Values.Where(r => r?.IsValid ?? false).ToList();
                    BuildPlannedVsActualBars(rooms);
                }
            }
        }

        private int _breakdownGroupMode;
        /// <summary>
        /// Uses the same grouping modes, but only for the breakdown list. A change rebuilds just
        /// that list.
        /// </summary>
        public int BreakdownGroupMode
        {
            get => _breakdownGroupMode;
            set
            {
                if (_breakdownGroupMode != value)
                {
                    _breakdownGroupMode = value;
                    OnPropertyChanged(nameof(BreakdownGroupMode));
                    var rooms = _planningEngine.Rooms.Values.Where(r => r?.IsValid ?? false).ToList();
                    BuildDeptBreakdown(rooms);
                }
            }
        }

        // ── Wall Layer Properties ───────────────────────────────────
        public ObservableCollection<LayerViewModel> WallLayers
        {
            get => _wallLayers;
            set
            {
                _wallLayers = value;
                OnPropertyChanged(nameof(WallLayers));
            }
        }

        public ObservableCollection<WallLayerDropdownItemViewModel> WallLayerDropdownItems
        {
            get => _wallLayerDropdownItems;
            set
            {
                _wallLayerDropdownItems = value;
                OnPropertyChanged(nameof(WallLayerDropdownItems));
            }
        }

        public WallLayerDropdownItemViewModel SelectedWallLayerItem
        {
            get => _selectedWallLayerItem;
            set
            {
                // Returns early when the same item is selected again. This keeps the dropdown's
                // own echo of the selection from resetting Rhino's current layer or starting room
                // generation a second time.
                if (_selectedWallLayerItem != value)
                {
                    _selectedWallLayerItem = value;
                    OnPropertyChanged(nameof(SelectedWallLayerItem));
                    OnPropertyChanged(nameof(SelectedWallLayerId));
                    OnPropertyChanged(nameof(IsSelectedWallLayerCurrent));

                    // When an existing wall layer is selected, make it the Rhino current layer
                    if (value is ExistingWallLayerViewModel existingVm &&
                        existingVm.LayerViewModel != null &&
                        !_isUpdatingWallLayers && !_isLoadingLayers)
                    {
                        // Only a choice the user makes directly gets here. Selections made while
                        // wall layers or all layers are being rebuilt are filtered out by the
                        // flags above. The generation task is started without being awaited, and
                        // it swallows its own errors.
                        SetCurrentLayer(existingVm.LayerViewModel.LayerId);
                        TriggerAutoRoomGenerationAsync();
                    }
                }
            }
        }

        public Guid SelectedWallLayerId
        {
            // Derived from the selected item rather than stored. The add-new item, or no selection
            // at all, gives Guid.Empty.
            get => SelectedWallLayerItem is ExistingWallLayerViewModel vm && vm.LayerViewModel != null
                ? vm.LayerViewModel.LayerId
                : Guid.Empty;
        }

        public string WallLayerStatusText
        {
            get => _wallLayerStatusText;
            set { _wallLayerStatusText = value; OnPropertyChanged(nameof(WallLayerStatusText)); }
        }

        public Brush WallLayerStatusForeground
        {
            get => _wallLayerStatusForeground;
            set { _wallLayerStatusForeground = value; OnPropertyChanged(nameof(WallLayerStatusForeground)); }
        }

        /// <summary>
        /// False both when the list is empty and when it is null.
        /// </summary>
        public bool HasWallLayers => WallLayers?.Count > 0;
        /// <summary>
        /// Read directly by bindings; the delete command's CanExecute performs the same check.
        /// </summary>
        public bool CanDeleteWallLayer => SelectedWallLayerId != Guid.Empty;

        public Visibility NoWallLayersPanelVisibility
        {
            get => _noWallLayersPanelVisibility;
            set { _noWallLayersPanelVisibility = value; OnPropertyChanged(nameof(NoWallLayersPanelVisibility)); }
        }

        public Visibility WallLayersExistPanelVisibility
        {
            get => _wallLayersExistPanelVisibility;
            set { _wallLayersExistPanelVisibility = value; OnPropertyChanged(nameof(WallLayersExistPanelVisibility)); }
        }

        // ── Commands ────────────────────────────────────────────────

        public ICommand BrowseExcelCommand { get; private set; }
        public ICommand LinkExcelCommand { get; private set; }
        public ICommand UpdateAllCommand { get; private set; }
        public ICommand RegenerateCommand { get; private set; }
        public ICommand RefreshAnalysisCommand { get; private set; }
        public ICommand BakeRoomsCommand { get; private set; }
        public ICommand ToggleEditModeCommand { get; private set; }
        public ICommand CreateWallLayerCommand { get; private set; }
        public ICommand DeleteWallLayerCommand { get; private set; }
        public ICommand AddWallLayerCommand { get; private set; }
        public ICommand MakeCurrentLayerCommand { get; private set; }
        public ICommand AlignTagsWithViewCommand { get; private set; }
        public ICommand EditAnnotationStyleCommand { get; private set; }
        public ICommand CreateLegendCommand { get; private set; }
        public ICommand DefineGrossBoundaryCommand { get; private set; }
        public ICommand ClearGrossBoundaryCommand { get; private set; }
        public ICommand PickGrossBoundaryColorCommand { get; private set; }
        public ICommand EditMultiplierExclusionsCommand { get; private set; }
        public ICommand StopMonitoringCommand { get; private set; }

        /// <summary>
        /// Compares Rhino's current layer index with the LayerIndex recorded for the selected wall
        /// layer. Rhino raises no property change for this, so SetCurrentLayer and CreateWallLayer
        /// raise it by hand.
        /// </summary>
        public bool IsSelectedWallLayerCurrent
        {
            get
            {
                var doc = _currentDoc;
                if (doc == null || SelectedWallLayerId == Guid.Empty) return false;
                var wallLayerVm = WallLayers.FirstOrDefault(w => w.LayerId == SelectedWallLayerId);
                return wallLayerVm != null && doc.Layers.CurrentLayerIndex == wallLayerVm.LayerIndex;
            }
        }

        /// <summary>
        /// Reads the static RoomEditMode state. Whatever toggles edit mode has to call
        /// NotifyEditModeChanged so that this property and the button text refresh.
        /// </summary>
        public bool IsEditModeActive => RoomEditMode.IsActive;

        public string EditModeButtonText => IsEditModeActive ? "✅ Done Editing" : "✏️ Edit Rooms";

        // ── Constructor ─────────────────────────────────────────────

        public XPDockablePanelViewModel()
        {
            // The active document is captured first because SettingsManager, DimStyleService and
            // later loading all depend on it. The engine is built from the settings manager, and
            // the three helper managers are built from both.
            _currentDoc = RhinoDoc.ActiveDoc;
            _settingsManager = new SettingsManager(_currentDoc);
            _planningEngine = new PlanningEngine(_settingsManager);
            _settingsViewModel = new SettingsViewModel(this, _settingsManager);
            _roomGenerationManager = new RoomGenerationManager(this, _planningEngine, _settingsManager);
            _wallLayerManager = new WallLayerManager(this);
            XPlanner.Services.DimStyleService.EnsureDimStyle(_currentDoc);
            // Commands are created before data is loaded, and event handlers are attached last.
            // The loading done in InitializeData therefore cannot trigger OnSettingsChanged,
            // OnRoomChanged or the layer-table handler.
            InitializeCommands();
            InitializeData();
            SetupEventHandlers();
        }

        // ── Initialization ──────────────────────────────────────────

        private void InitializeCommands()
        {
            // RelayCommand wraps a plain action. The create-wall-layer, delete-wall-layer and
            // make-current commands also get a CanExecute predicate.
            BrowseExcelCommand = new RelayCommand(ExecuteBrowseExcel);
            LinkExcelCommand = new RelayCommand(ExecuteLinkExcel);
            // Uses AsyncRelayCommand because ExecuteUpdateAll awaits room generation.
            UpdateAllCommand = new AsyncRelayCommand(ExecuteUpdateAll);
            RegenerateCommand = new RelayCommand(ExecuteRegenerate);
            RefreshAnalysisCommand = new RelayCommand(() => RefreshAnalysis());
            BakeRoomsCommand = new RelayCommand(ExecuteBakeRooms);
            ToggleEditModeCommand = new RelayCommand(ExecuteToggleEditMode);
            CreateWallLayerCommand = new RelayCommand(ExecuteCreateWallLayer, CanExecuteCreateWallLayer);
            DeleteWallLayerCommand = new RelayCommand(ExecuteDeleteWallLayer, CanExecuteDeleteWallLayer);
            AddWallLayerCommand = new RelayCommand(ExecuteAddWallLayer);
            MakeCurrentLayerCommand = new RelayCommand(ExecuteMakeCurrentLayer, CanExecuteMakeCurrentLayer);
            AlignTagsWithViewCommand = new RelayCommand(ExecuteAlignTagsWithView);
            EditAnnotationStyleCommand = new RelayCommand(ExecuteEditAnnotationStyle);
            AddRoomHatchStyleCommand = new RelayCommand(ExecuteAddRoomHatchStyle);
            CreateLegendCommand = new RelayCommand(ExecuteCreateLegend);
            DefineGrossBoundaryCommand = new RelayCommand(ExecuteDefineGrossBoundary);
            ClearGrossBoundaryCommand = new RelayCommand(ExecuteClearGrossBoundary);
            PickGrossBoundaryColorCommand = new RelayCommand(ExecutePickGrossBoundaryColor);
            EditMultiplierExclusionsCommand = new RelayCommand(ExecuteEditMultiplierExclusions);
            // Clearing SelectedMonitoringLayer sets the id to Guid.Empty. The id setter then
            // forces UpdateMonitoringLayerInSettings, which empties MonitoredLayers and runs
            // generation with an empty list of layers.
            StopMonitoringCommand = new RelayCommand(() => SelectedMonitoringLayer = null);
        }

        private void ExecuteToggleEditMode()
        {
            // Toggles edit mode on the engine's rooms, then refreshes the bound state.
            RoomEditMode.Toggle(_planningEngine);
            NotifyEditModeChanged();
        }

        /// <summary>
        /// Public so that other code that changes RoomEditMode can refresh the panel's button text.
        /// </summary>
        public void NotifyEditModeChanged()
        {
            OnPropertyChanged(nameof(IsEditModeActive));
            OnPropertyChanged(nameof(EditModeButtonText));
        }

        private void InitializeData()
        {
            // The order matters. Layers load before analysis, and RestoreDocSettings runs before
            // UpdateSettingsFromManager so the restored preset reaches the UI. Any exception stops
            // the sequence silently and leaves the remaining defaults in place.
            try
            {
                // Assigning AllLayers sets up the filtered monitoring view before LoadLayers
                // replaces the collection again.
                AllLayers = new ObservableCollection<LayerViewModel>();
                RoomCategories = new ObservableCollection<RoomCategoryViewModel>();
                RoomSchedule = new ObservableCollection<RoomScheduleViewModel>();
                LoadLayers();
                LoadRoomData();
                RefreshAnalysis();
                LoadProgramLibrary();
                LoadRoomHatchStyles();
                RestoreDocSettings();
                // The XPlanner dimension style's text height, when positive, overrides the stored
                // default label size.
                var dimStyle = XPlanner.Services.DimStyleService.EnsureDimStyle(_currentDoc);
                if (dimStyle != null && dimStyle.TextHeight > 0)
                    _settingsManager.CurrentSettings.LabelSettings.DefaultTextSize = dimStyle.TextHeight;
                UpdateSettingsFromManager();
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// The RhinoDoc events are static, so the matching removals in Dispose are needed. A
        /// failure while subscribing is swallowed and leaves any remaining handlers unattached.
        /// </summary>
        private void SetupEventHandlers()
        {
            try
            {
                _planningEngine.RoomChanged += OnRoomChanged;
                _planningEngine.ProcessingStatusChanged += OnProcessingStatusChanged;
                _settingsManager.SettingsChanged += OnSettingsChanged;
                RhinoDoc.NewDocument += OnDocumentChanged;
                RhinoDoc.EndOpenDocument += OnDocumentChanged;
                RhinoDoc.LayerTableEvent += OnLayerTableEvent;
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Rebuilds AllLayers from the document's layer table and then refreshes the wall layers.
        /// With no document, it shows the single entry from AddDefaultLayers.
        /// </summary>
        private void LoadLayers()
        {
            var doc = _currentDoc;
            if (doc == null)
            {
                AddDefaultLayers();
                return;
            }

            try
            {
                // While this is set, replacing AllLayers or the monitoring id does not write
                // settings or start generation, and wall-layer selection does not change Rhino's
                // current layer.
                _isLoadingLayers = true;
                // Read before AllLayers is replaced, so the selection can be carried over to the
                // new collection.
                var currentMonitoringLayerId = SelectedMonitoringLayerId;
                var table = doc.Layers;
                var layerViewModels = new ObservableCollection<LayerViewModel>();

                var sortedLayers = new List<Rhino.DocObjects.Layer>();
                // Walking the table by index also returns deleted layers, so those are filtered
                // out here.
                for (int i = 0; i < table.Count; i++)
                {
                    var rhinoLayer = table[i];
                    if (rhinoLayer != null && !rhinoLayer.IsDeleted)
                        sortedLayers.Add(rhinoLayer);
                }
                // Orders the layers by SortIndex, so the list follows Rhino's layer ordering
                // rather than table index order.
                sortedLayers.Sort((a, b) => a.SortIndex.CompareTo(b.SortIndex));

                foreach (var rhinoLayer in sortedLayers)
                {
                    var layerViewModel = new LayerViewModel
                    {
                        LayerName = rhinoLayer.Name,
                        FullPath = rhinoLayer.FullPath,
                        LayerIndex = rhinoLayer.Index,
                        LayerId = rhinoLayer.Id,
                        ParentLayerId = rhinoLayer.ParentLayerId,
                        LayerColor = System.Windows.Media.Color.FromArgb(255, rhinoLayer.Color.R, rhinoLayer.Color.G, rhinoLayer.Color.B)
                    };

                    layerViewModels.Add(layerViewModel);
                }

                AllLayers = layerViewModels;

                // If the previously monitored layer still exists, the id is kept; the setter sees
                // an equal value and does nothing. If the layer is gone, the id is cleared. In
                // both cases the wall layers are rebuilt. Because _isLoadingLayers is set,
                // clearing the id here writes no settings; OnLayerTableEvent calls
                // UpdateMonitoringLayerInSettings after this method returns.
                if (currentMonitoringLayerId != Guid.Empty)
                {
                    if (AllLayers.FirstOrDefault(l => l.LayerId == currentMonitoringLayerId) != null)
                    {
                        SelectedMonitoringLayerId = currentMonitoringLayerId;
                        UpdateWallLayers();
                    }
                    else
                    {
                        SelectedMonitoringLayerId = Guid.Empty;
                        UpdateWallLayers();
                    }
                }
                else
                    UpdateWallLayers();
            }
            catch (System.Exception)
            {
                // If reading the layer table throws, the list falls back to the single default
                // entry.
                AddDefaultLayers();
            }
            finally
            {
                _isLoadingLayers = false;
            }
        }

        private void AddDefaultLayers()
        {
            // The fresh random id matches no document layer, so selecting this entry finds no wall
            // layers and no Rhino layer.
            var defaultLayers = new[]
            {
                new LayerViewModel { LayerName = "Default", LayerId = Guid.NewGuid(), LayerIndex = 0, LayerColor = System.Windows.Media.Colors.Black }
            };
            AllLayers = new ObservableCollection<LayerViewModel>(defaultLayers);
        }

        private void LoadRoomData()
        {
            RoomCategories.Clear();

            var officeRooms = new RoomCategoryViewModel
            {
                CategoryName = "Office Spaces",
                IsExpanded = true,
                Rooms = new ObservableCollection<RoomViewModel>
                {
                    new RoomViewModel { Name = "Office 101", Area = 150.5, RoomType = "Office", Color = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightBlue), IsVisible = true },
                    new RoomViewModel { Name = "Office 102", Area = 142.3, RoomType = "Office", Color = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightBlue), IsVisible = true },
                    new RoomViewModel { Name = "Office 103", Area = 158.7, RoomType = "Office", Color = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightBlue), IsVisible = true }
                }
            };

            var commonRooms = new RoomCategoryViewModel
            {
                CategoryName = "Common Areas",
                IsExpanded = true,
                Rooms = new ObservableCollection<RoomViewModel>
                {
                    new RoomViewModel { Name = "Lobby", Area = 245.8, RoomType = "Reception", Color = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGreen), IsVisible = true },
                    new RoomViewModel { Name = "Conference", Area = 189.2, RoomType = "Meeting", Color = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Orange), IsVisible = true, IsSelected = true },
                    new RoomViewModel { Name = "Break Room", Area = 98.4, RoomType = "Amenity", Color = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightPink), IsVisible = true }
                }
            };

            var utilityRooms = new RoomCategoryViewModel
            {
                CategoryName = "Utility Spaces",
                IsExpanded = true,
                Rooms = new ObservableCollection<RoomViewModel>
                {
                    new RoomViewModel { Name = "Storage", Area = 45.2, RoomType = "Storage", Color = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray), IsVisible = false },
                    new RoomViewModel { Name = "Mechanical", Area = 67.8, RoomType = "MEP", Color = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.DarkGray), IsVisible = false }
                }
            };

            RoomCategories.Add(officeRooms);
            RoomCategories.Add(commonRooms);
            RoomCategories.Add(utilityRooms);
        }

        /// <summary>
        /// Runs at startup and on every document switch, building a new library view model each
        /// time. The callbacks are wired before LoadFrom so that later node edits and deletions
        /// propagate to the rooms.
        /// </summary>
        private void LoadProgramLibrary()
        {
            // Assigns the field rather than the property, so PropertyChanged is raised only once,
            // at the end.
            _programLibrary = new ProgramLibraryViewModel(OnProgramLibraryChanged);
            _programLibrary.OnNodePropertyChanged = OnProgramNodePropertyChanged;
            _programLibrary.OnNodesDeleted = OnProgramNodesDeleted;

            var data = ProgramLibraryService.Load(_currentDoc);
            _programLibrary.LoadFrom(data);
            _programLibrary.CaptureInitialSnapshot();
            _programLibrary.UpdateAreaUnit(_currentDoc);
            OnPropertyChanged(nameof(ProgramLibrary));

            // Writes the loaded library straight back, so the document holds the form produced by
            // ToData.
            ProgramLibraryService.Save(_currentDoc, _programLibrary.ToData());
            // Gives the engine a way to turn a program id into a SpaceProgram through whichever
            // library is current.
            _planningEngine.ProgramResolver = ResolveProgramById;
        }

        private SpaceProgram ResolveProgramById(string programId)
        {
            // Returns null for a missing library or an empty id. Otherwise it searches the whole
            // flattened tree for an ordinal, case-sensitive UniqueId match.
            if (_programLibrary == null || string.IsNullOrEmpty(programId)) return null;
            var node = _programLibrary.GetFlatList()
                .FirstOrDefault(n => string.Equals(n.UniqueId, programId, StringComparison.Ordinal));
            return node?.ToSpaceProgram();
        }

        /// <summary>
        /// Called by the library on any change. It persists the whole library and then recomputes
        /// every figure. Errors are swallowed, so a failed save shows no message.
        /// </summary>
        private void OnProgramLibraryChanged()
        {
            try
            {
                ProgramLibraryService.Save(_currentDoc, _programLibrary.ToData());
                RefreshAnalysis();
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Copies the edited node's name, color, net area, department and sub-department onto every
        /// room whose program has the same UniqueId. Each such room then refreshes its tag and
        /// saves its data.
        /// </summary>
        private void OnProgramNodePropertyChanged(ProgramNodeViewModel node, string previousName)
        {
            try
            {
                var updated = false;
                foreach (var room in _planningEngine.Rooms.Values)
                {
                    if (string.Equals(room.Program.UniqueId, node.UniqueId, StringComparison.Ordinal))
                    {
                        room.Program.Name = node.Name;
                        room.Program.Color = node.DrawingColor;
                        room.Program.NetArea = node.NetArea;
                        room.Program.Department = node.GetDepartment();
                        room.Program.SubDepartment = node.GetSubDepartment();
                        room.RefreshTag();
                        _planningEngine.SaveRoomData(room);
                        updated = true;
                    }
                }
                // The redraw and the analysis refresh happen only when at least one room matched,
                // so edits to unused nodes cost nothing more.
                if (updated)
                {
                    _currentDoc?.Views?.Redraw();
                    RefreshAnalysis();
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Rooms whose program was among the deleted nodes fall back to SpaceProgram.Unassigned and
        /// are saved. The ids go into an ordinal HashSet so each room costs one lookup.
        /// </summary>
        private void OnProgramNodesDeleted(List<string> deletedIds)
        {
            try
            {
                var deletedSet = new HashSet<string>(deletedIds, StringComparer.Ordinal);
                var updated = false;
                foreach (var room in _planningEngine.Rooms.Values)
                {
                    if (deletedSet.Contains(room.Program.UniqueId))
                    {
                        room.UpdateProgram(SpaceProgram.Unassigned);
                        _planningEngine.SaveRoomData(room);
                        updated = true;
                    }
                }
                if (updated)
                {
                    _currentDoc?.Views?.Redraw();
                    RefreshAnalysis();
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Recomputes every figure from the engine's current rooms: the counts, totals, multiplier,
        /// schedule, pie, bars and breakdown. It is called after room changes, library changes and
        /// explicit refreshes.
        /// </summary>
        public void RefreshAnalysis()
        {
            if (_currentDoc != null)
            {
                var unitSystem = _currentDoc.ModelUnitSystem;
                // The six imperial unit systems get the "SF" label; every other unit system,
                // millimeters for example, gets "M²".
                bool isImperial = unitSystem == Rhino.UnitSystem.Feet ||
                                  unitSystem == Rhino.UnitSystem.Inches ||
                                  unitSystem == Rhino.UnitSystem.Yards ||
                                  unitSystem == Rhino.UnitSystem.Miles ||
                                  unitSystem == Rhino.UnitSystem.Mils ||
                                  unitSystem == Rhino.UnitSystem.Microinches;
                AreaUnitLabel = isImperial ? "SF" : "M²";
            }

            // Null and invalid rooms are dropped, and a null Area counts as 0. Every chart builder
            // below reuses this filtered list.
            var rooms = _planningEngine.Rooms.Values.Where(r => r?.IsValid ?? false).ToList();
            int count = rooms.Count;
            double totalArea = rooms.Sum(r => r.Area ?? 0);
            // With no rooms the average is 0 instead of a division by zero. For example, three
            // rooms totaling 450 give an average of 150.
            double avgArea = count > 0 ? totalArea / count : 0;

            // Compute total programmed quantity from the program library tree
            int totalProgrammed = 0;
            // Only leaf nodes count, so a parent's own Quantity is ignored. For example, leaves
            // with quantities 4 and 2 under one department give "6 programmed".
            if (_programLibrary != null)
            {
                foreach (var n in _programLibrary.GetFlatList())
                    if (n.Children.Count == 0) totalProgrammed += n.Quantity;
            }

            RoomCountText = count.ToString();
            // "N0" rounds to whole units and adds the current culture's group separator; for
            // example, 12345.6 becomes "12,346" under en-US.
            TotalAreaText = Math.Round(totalArea).ToString("N0");
            AverageAreaText = Math.Round(avgArea).ToString("N0");
            PlacedCountText = $"{count} placed";
            ProgrammedCountText = $"{totalProgrammed} programmed";

            // Update multiplier: gross area / net area
            UpdateGrossAreaAndMultiplier();

            RoomSchedule.Clear();
            // Schedule rows are one per program UniqueId, and all rooms without a program share
            // the "unassigned" key. Rows are ordered by the department and then the name of each
            // group's first room.
            var grouped = rooms
                .GroupBy(r => r.Program?.UniqueId ?? "unassigned")
                .OrderBy(g => g.First().Program?.Department ?? "")
                .ThenBy(g => g.First().Program?.Name ?? "");

            foreach (var group in grouped)
            {
                var first = group.First();
                // Groups without a program are drawn in LightGray.
                var color = first.Program?.Color ?? System.Drawing.Color.LightGray;
                double groupArea = group.Sum(r => r.Area ?? 0);

                RoomSchedule.Add(new RoomScheduleViewModel
                {
                    RoomName = first.Program?.Name ?? "Unassigned",
                    RoomType = first.Program?.Department ?? "",
                    Quantity = group.Count(),
                    Area = Math.Round(groupArea).ToString("N0"),
                    ColorBrush = new SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B))
                });
            }

            BuildAreaPieChart(rooms, totalArea);
            BuildPlannedVsActualBars(rooms);
            BuildDeptBreakdown(rooms);
        }

        /// <summary>
        /// Maps a room to a chart label. Mode 1 tries the sub-department, then the department, then
        /// the program name. Mode 2 uses the program name. Any other mode tries the department,
        /// then the name. A room without a program is "Unassigned". For example, in mode 1 a
        /// program with an empty sub-department and a department of "Clinic" groups under "Clinic".
        /// </summary>
        private static string ResolveGroupKey(Room r, int mode)
        {
            var prog = r.Program;
            if (prog == null) return "Unassigned";
            switch (mode)
            {
                case 1:
                    if (!string.IsNullOrEmpty(prog.SubDepartment)) return prog.SubDepartment;
                    if (!string.IsNullOrEmpty(prog.Department)) return prog.Department;
                    return prog.Name ?? "Unassigned";
                case 2: return prog.Name ?? "Unassigned";
                default:
                    if (!string.IsNullOrEmpty(prog.Department)) return prog.Department;
                    return prog.Name ?? "Unassigned";
            }
        }

        private string GetPieGroupKey(Room r)
        {
            return ResolveGroupKey(r, _pieGroupMode);
        }

        /// <summary>
        /// Looks for a color in three places. First, the first library node in flat-list order
        /// whose name matches the label, ignoring case, at the depth that fits the mode: root nodes
        /// for 0, depth 1 and then depth 0 for 1, leaves for 2. Next, the program color of a room
        /// that has this label. Last, the fallback palette.
        /// </summary>
        private System.Drawing.Color ResolveGroupColor(string label, List<Room> rooms, int fallbackIdx, int mode)
        {
            if (_programLibrary != null)
            {
                foreach (var node in _programLibrary.GetFlatList())
                {
                    bool match = false;
                    switch (mode)
                    {
                        case 0: match = node.Depth == 0 && string.Equals(node.Name, label, StringComparison.OrdinalIgnoreCase); break;
                        case 1: match = node.Depth == 1 && string.Equals(node.Name, label, StringComparison.OrdinalIgnoreCase);
                            if (!match) match = node.Depth == 0 && string.Equals(node.Name, label, StringComparison.OrdinalIgnoreCase);
                            break;
                        case 2: match = node.Children.Count == 0 && string.Equals(node.Name, label, StringComparison.OrdinalIgnoreCase); break;
                    }
                    if (match) return node.DrawingColor;
                }
            }

            var sample = rooms.FirstOrDefault(r => ResolveGroupKey(r, mode) == label);
            // Program.Color is a struct, so this test fails only when no room carries the label or
            // that room has no program. The palette is therefore used for the "Unassigned" group
            // and for labels that exist only in planned data.
            if (sample?.Program?.Color != null) return sample.Program.Color;

            return FallbackPalette[fallbackIdx % FallbackPalette.Length];
        }

        /// <summary>
        /// Builds donut slices for the grouped room areas. Each slice starts where the previous one
        /// ended, so all the sweeps together cover 360 degrees.
        /// </summary>
        private void BuildAreaPieChart(List<Room> rooms, double totalArea)
        {
            AreaPieSlices.Clear();
            // A zero or negative total clears the chart and shows "0", which avoids dividing by
            // zero below.
            if (totalArea <= 0)
            {
                DonutCenterText = "0";
                return;
            }

            // Slices are ordered largest area first, so the palette index follows size rank rather
            // than name.
            var grouped = rooms
                .GroupBy(r => GetPieGroupKey(r))
                .Select(g => new { Label = g.Key, Area = g.Sum(r => r.Area ?? 0) })
                .OrderByDescending(g => g.Area)
                .ToList();

            // Slices start at -90 degrees. For example, group areas of 300 and 100 out of 400 give
            // a first slice from -90 sweeping 270 degrees (75%) and a second slice starting at 180
            // sweeping 90 degrees (25%).
            double startAngle = -90;
            int fallbackIdx = 0;

            foreach (var g in grouped)
            {
                double pct = g.Area / totalArea * 100;
                double sweep = g.Area / totalArea * 360;
                var color = ResolveGroupColor(g.Label, rooms, fallbackIdx, _pieGroupMode);

                AreaPieSlices.Add(new PieSliceViewModel
                {
                    Label = g.Label,
                    Value = g.Area,
                    Percentage = pct,
                    StartAngle = startAngle,
                    SweepAngle = sweep,
                    Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B))
                });

                startAngle += sweep;
                fallbackIdx++;
            }

            DonutCenterText = Math.Round(totalArea).ToString("N0");
            // The label picks up whatever unit RefreshAnalysis last set.
            DonutCenterLabel = "NET AREA (" + _areaUnitLabel + ")";
        }

        private string GetBarGroupKey(Room r)
        {
            return ResolveGroupKey(r, _barGroupMode);
        }

        /// <summary>
        /// Pairs the placed area of each group with the area planned for it in the program library.
        /// Both bars are scaled against the single largest value so they share one axis.
        /// </summary>
        private void BuildPlannedVsActualBars(List<Room> rooms)
        {
            PlannedVsActualBars.Clear();

            // Actual area per group key is the sum of room areas, with a null Area counting as 0.
            var actualByGroup = rooms
                .GroupBy(r => GetBarGroupKey(r))
                .ToDictionary(g => g.Key, g => g.Sum(r => r.Area ?? 0));

            // Planned area comes only from named leaf nodes, as NetArea times Quantity; a leaf
            // with NetArea 120 and Quantity 3 adds 360. The key rules match ResolveGroupKey but
            // read the node's own department and sub-department.
            var plannedByGroup = new Dictionary<string, double>();
            if (_programLibrary != null)
            {
                foreach (var node in _programLibrary.GetFlatList())
                {
                    if (node.Children.Count == 0 && !string.IsNullOrEmpty(node.Name))
                    {
                        string key;
                        switch (_barGroupMode)
                        {
                            case 0: key = node.GetDepartment(); if (string.IsNullOrEmpty(key)) key = node.Name; break;
                            case 1: key = node.GetSubDepartment(); if (string.IsNullOrEmpty(key)) key = node.GetDepartment(); if (string.IsNullOrEmpty(key)) key = node.Name; break;
                            case 2: key = node.Name; break;
                            default: key = node.GetDepartment(); if (string.IsNullOrEmpty(key)) key = node.Name; break;
                        }
                        if (plannedByGroup.ContainsKey(key))
                            plannedByGroup[key] += node.NetArea * node.Quantity;
                        else
                            plannedByGroup[key] = node.NetArea * node.Quantity;
                    }
                }
            }

            // The union of both key sets gives a bar to groups that are only placed and to groups
            // that are only planned.
            var allLabels = actualByGroup.Keys
                .Union(plannedByGroup.Keys)
                .Distinct()
                .ToList();

            // Starting at 1 keeps the fractions finite when every value is zero.
            double maxVal = 1;
            var segments = new List<BarSegmentViewModel>();
            int fallbackIdx = 0;

            // Ordered by actual area, largest first, so groups that are only planned (actual 0)
            // come last.
            foreach (var label in allLabels.OrderByDescending(n => actualByGroup.ContainsKey(n) ? actualByGroup[n] : 0))
            {
                double actualVal = actualByGroup.ContainsKey(label) ? actualByGroup[label] : 0;
                double plannedVal = plannedByGroup.ContainsKey(label) ? plannedByGroup[label] : 0;

                maxVal = Math.Max(maxVal, Math.Max(actualVal, plannedVal));

                var color = ResolveGroupColor(label, rooms, fallbackIdx, _barGroupMode);
                segments.Add(new BarSegmentViewModel
                {
                    Label = label,
                    ActualValue = actualVal,
                    PlannedValue = plannedVal,
                    ActualText = Math.Round(actualVal).ToString("N0"),
                    PlannedText = Math.Round(plannedVal).ToString("N0"),
                    Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B))
                });
                fallbackIdx++;
            }

            // This second pass is needed because maxVal is known only after every label has been
            // seen. For example, actual 500 and planned 800 with a maximum of 800 give fractions
            // of 0.625 and 1.0.
            foreach (var seg in segments)
            {
                seg.ActualFraction = seg.ActualValue / maxVal;
                seg.PlannedFraction = seg.PlannedValue / maxVal;
                PlannedVsActualBars.Add(seg);
            }
        }

        private string GetBreakdownGroupKey(Room r)
        {
            return ResolveGroupKey(r, _breakdownGroupMode);
        }

        /// <summary>
        /// Lists each room group with its room count, placed area and programmed area. Groups come
        /// only from placed rooms, so a department that exists only in the library gets no row.
        /// </summary>
        private void BuildDeptBreakdown(List<Room> rooms)
        {
            DeptBreakdown.Clear();

            var groups = rooms
                .GroupBy(r => GetBreakdownGroupKey(r))
                .Select(g =>
                {
                    double placed = g.Sum(r => r.Area ?? 0);
                    // For each group the whole library is scanned, adding NetArea times Quantity
                    // of every leaf whose derived key equals the group key. The key rules mirror
                    // ResolveGroupKey for the current mode.
                    double programmed = 0;
                    if (_programLibrary != null)
                    {
                        foreach (var node in _programLibrary.GetFlatList())
                        {
                            if (node.Children.Count == 0)
                            {
                                string key;
                                if (_breakdownGroupMode == 1)
                                {
                                    key = node.GetSubDepartment();
                                    if (string.IsNullOrEmpty(key)) key = node.GetDepartment();
                                    if (string.IsNullOrEmpty(key)) key = node.Name;
                                }
                                else if (_breakdownGroupMode == 2) key = node.Name;
                                else
                                {
                                    key = node.GetDepartment();
                                    if (string.IsNullOrEmpty(key)) key = node.Name;
                                }
                                if (key == g.Key) programmed += node.NetArea * node.Quantity;
                            }
                        }
                    }
                    // The row color comes from the first room's program, not from
                    // ResolveGroupColor, so it can differ from the pie's color for the same group.
                    var color = g.First().Program?.Color ?? System.Drawing.Color.LightGray;
                    return new DeptBreakdownViewModel
                    {
                        Department = g.Key,
                        RoomCount = g.Count(),
                        PlacedAreaText = Math.Round(placed).ToString("N0"),
                        ProgrammedAreaText = programmed > 0 ? Math.Round(programmed).ToString("N0") : "—",
                        BarFraction = placed,
                        Fill = new SolidColorBrush(
                            System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B))
                    };
                })
                .OrderByDescending(d => d.BarFraction)
                .ToList();

            // With placed areas of 400 and 200 the bars become 1.0 and 0.5. A maximum of 0 gives
            // every bar a fraction of 0.
            double maxArea = groups.Count > 0 ? groups.Max(d => d.BarFraction) : 1;
            foreach (var d in groups)
            {
                d.BarFraction = maxArea > 0 ? d.BarFraction / maxArea : 0;
                DeptBreakdown.Add(d);
            }
        }

        // ── Settings Methods ────────────────────────────────────────

        private void UpdateSettingsFromManager()
        {
            // Pushes the stored label size and tag preset into the bound properties.
            var settings = _settingsManager.CurrentSettings;
            // "F2" formats with the current culture, and ApplyLabelSize parses with the current
            // culture too, so the text round-trips on machines that use a decimal comma.
            LabelSize = settings.LabelSettings.DefaultTextSize.ToString("F2");
            // Goes through the property setter, so a preset that differs from the current one is
            // also saved and re-applied to the rooms.
            SelectedTagStylePreset = settings.LabelSettings.TagStylePreset;
        }

        /// <summary>
        /// Stores the base plane and the tag preset in the document's "XPlanner" string section.
        /// RestoreDocSettings reads them back when the document is loaded again.
        /// </summary>
        private void SaveDocSettings()
        {
            if (_currentDoc == null) return;
            var settings = _settingsManager.CurrentSettings;

            var bp = settings.DocSettings.BasePlane;
            // Nine numbers in this order: origin x,y,z, then x-axis x,y,z, then y-axis x,y,z.
            // Invariant culture is required because comma is the separator; a culture that uses a
            // decimal comma would otherwise produce extra parts.
            string basePlaneStr = string.Create(CultureInfo.InvariantCulture, $"{bp.OriginX},{bp.OriginY},{bp.OriginZ},{bp.XAxis.X},{bp.XAxis.Y},{bp.XAxis.Z},{bp.YAxis.X},{bp.YAxis.Y},{bp.YAxis.Z}");
            _currentDoc.Strings.SetString("XPlanner", "BasePlane", basePlaneStr);
            // The preset is stored as its integer enum value.
            _currentDoc.Strings.SetString("XPlanner", "TagStylePreset", ((int)settings.LabelSettings.TagStylePreset).ToString());
        }

        private void RestoreDocSettings()
        {
            if (_currentDoc == null) return;
            var basePlaneStr = _currentDoc.Strings.GetValue("XPlanner", "BasePlane");
            var styleStr = _currentDoc.Strings.GetValue("XPlanner", "TagStylePreset");

            // The plane is restored only when there are exactly nine parts and every one parses
            // with invariant culture. Anything else leaves the current base plane untouched.
            if (!string.IsNullOrEmpty(basePlaneStr))
            {
                var parts = basePlaneStr.Split(',');
                if (parts.Length == 9 &&
                    double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double ox) && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double oy) && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double oz) &&
                    double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double xx) && double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double xy) && double.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out double xz) &&
                    double.TryParse(parts[6], NumberStyles.Float, CultureInfo.InvariantCulture, out double yx) && double.TryParse(parts[7], NumberStyles.Float, CultureInfo.InvariantCulture, out double yy) && double.TryParse(parts[8], NumberStyles.Float, CultureInfo.InvariantCulture, out double yz))
                {
                    var origin = new Point3d(ox, oy, oz);
                    var xAxis = new Vector3d(xx, xy, xz);
                    var yAxis = new Vector3d(yx, yy, yz);
                    // The plane is built from the origin and the two stored axes.
                    var plane = new Plane(origin, xAxis, yAxis);
                    _settingsManager.CurrentSettings.DocSettings.SetNewBasePlane(plane);
                }
            }

            // The stored integer is cast straight to TagStylePreset. This only changes settings;
            // UpdateSettingsFromManager carries it to the UI.
            if (!string.IsNullOrEmpty(styleStr) && int.TryParse(styleStr, out int styleInt))
                _settingsManager.CurrentSettings.LabelSettings.TagStylePreset = (TagStylePreset)styleInt;
        }

        // ── Wall Layer Methods ──────────────────────────────────────

        private void RefreshMonitoringLayersView()
        {
            // Re-runs the filter on the current view without changing the source collection.
            _monitoringLayersView?.Refresh();
        }

        private bool IsWallLayer(string layerName) => XPlanner.Extensions.WallLayerName.IsWallLayer(layerName);

        private bool IsRoomLayer(string layerName) => XPlanner.Extensions.RoomLayerName.IsRoomLayer(layerName);

        /// <summary>
        /// Rebuilds WallLayers from the selected monitoring layer's wall children, then rebuilds
        /// the dropdown and panel visibility. A nested call while a rebuild is already running
        /// returns at once.
        /// </summary>
        private void UpdateWallLayers()
        {
            if (_isUpdatingWallLayers) return;
            _isUpdatingWallLayers = true;

            try
            {
                // Read before WallLayers is replaced, because SelectedWallLayerId is derived from
                // the current item.
                var currentWallLayerId = SelectedWallLayerId;
                var wallLayerViewModels = new ObservableCollection<LayerViewModel>();

                // Only direct children count, by ParentLayerId equality; wall layers nested deeper
                // are not found. With no monitoring layer the list stays empty.
                if (SelectedMonitoringLayerId != Guid.Empty)
                {
                    foreach (var layerViewModel in AllLayers)
                    {
                        if (layerViewModel.ParentLayerId == SelectedMonitoringLayerId &&
                            IsWallLayer(layerViewModel.LayerName))
                        {
                            wallLayerViewModels.Add(layerViewModel);
                        }
                    }
                }

                WallLayers = wallLayerViewModels;

                // Restore selection: only re-select if the previously selected layer
                // still exists. If it was deleted, stay on the "Enter layer name..." empty state.
                if (currentWallLayerId != Guid.Empty)
                {
                    var layerStillExists = WallLayers.FirstOrDefault(w => w.LayerId == currentWallLayerId) != null;
                    SelectWallLayerById(layerStillExists ? currentWallLayerId : Guid.Empty);
                }

                // Runs while _isUpdatingWallLayers is still set, so the selection it makes does
                // not change Rhino's current layer.
                UpdateWallLayerDropdownItems();
                UpdateWallLayerUI();
            }
            finally
            {
                _isUpdatingWallLayers = false;
            }
        }

        /// <summary>
        /// Rebuilds the dropdown as the shared add-new item followed by freshly created items for
        /// each wall layer. It then picks the selection, matching by layer id because the old item
        /// objects are discarded.
        /// </summary>
        private void UpdateWallLayerDropdownItems()
        {
            var currentSelectedWallLayerId = SelectedWallLayerId;
            var oldSelectedItem = _selectedWallLayerItem;

            var items = new ObservableCollection<WallLayerDropdownItemViewModel>();

            if (_addNewWallLayerItem == null)
                _addNewWallLayerItem = new AddNewWallLayerViewModel(this);

            items.Add(_addNewWallLayerItem);

            foreach (var layer in WallLayers)
            {
                var existingVm = new ExistingWallLayerViewModel(layer, this);
                items.Add(existingVm);
            }

            WallLayerDropdownItems = items;

            // If an existing layer was selected, the same layer is reselected by id; failing that,
            // the first wall layer, or the add-new item when there are none. With no wall layers
            // the add-new item is chosen. Otherwise, including when add-new was selected, the
            // first wall layer is picked.
            if (currentSelectedWallLayerId != Guid.Empty && oldSelectedItem is ExistingWallLayerViewModel)
            {
                var existingItem = items.OfType<ExistingWallLayerViewModel>()
                    .FirstOrDefault(e => e.LayerViewModel != null && e.LayerViewModel.LayerId == currentSelectedWallLayerId);
                SelectedWallLayerItem = existingItem ?? (WallLayers.Count > 0 ? items.OfType<ExistingWallLayerViewModel>().FirstOrDefault() : (WallLayerDropdownItemViewModel)_addNewWallLayerItem);
            }
            else if (WallLayers.Count == 0)
            {
                SelectedWallLayerItem = _addNewWallLayerItem;
            }
            else
            {
                SelectedWallLayerItem = items.OfType<ExistingWallLayerViewModel>().FirstOrDefault();
            }
        }

        private void UpdateWallLayerUI()
        {
            // Posted to the dispatcher, so it runs after the current rebuild has finished and its
            // guard flags are reset. A selection made here therefore goes through the setter's
            // side effects: making the layer current and starting generation.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (WallLayers.Count == 0)
                {
                    NoWallLayersPanelVisibility = Visibility.Visible;
                    WallLayersExistPanelVisibility = Visibility.Collapsed;
                    return;
                }

                NoWallLayersPanelVisibility = Visibility.Collapsed;
                WallLayersExistPanelVisibility = Visibility.Visible;

                // Selects the first wall layer when layers exist but none is selected.
                if (SelectedWallLayerId == Guid.Empty)
                    SelectWallLayerById(WallLayers[0].LayerId);
            }));
        }

        /// <summary>
        /// Public so that dropdown item view models can drive the selection. An id that matches no
        /// existing item leaves the selection unchanged.
        /// </summary>
        public void SelectWallLayerById(Guid layerId)
        {
            // Empty Guid means "no existing layer selected" — show AddNew placeholder
            if (layerId == Guid.Empty)
            {
                SelectedWallLayerItem = WallLayerDropdownItems.OfType<AddNewWallLayerViewModel>().FirstOrDefault();
                return;
            }

            var existingItem = WallLayerDropdownItems
                .OfType<ExistingWallLayerViewModel>()
                .FirstOrDefault(item => item.LayerViewModel != null && item.LayerViewModel.LayerId == layerId);
            if (existingItem != null)
            {
                SelectedWallLayerItem = existingItem;
            }
        }

        /// <summary>
        /// Makes a wall layer Rhino's current layer by its stored index. Ids that are not in
        /// WallLayers are ignored, and failures are swallowed.
        /// </summary>
        private void SetCurrentLayer(Guid selectedLayerId)
        {
            var doc = _currentDoc;
            if (selectedLayerId == Guid.Empty || doc == null)
                return;

            try
            {
                var wallLayerVm = WallLayers.FirstOrDefault(w => w.LayerId == selectedLayerId);
                if (wallLayerVm == null) return;

                doc.Layers.SetCurrentLayerIndex(wallLayerVm.LayerIndex, true);
                // Raised by hand because Rhino's current-layer change does not notify this
                // property.
                OnPropertyChanged(nameof(IsSelectedWallLayerCurrent));
            }
            catch (System.Exception)
            {
            }
        }

        private void ExecuteMakeCurrentLayer()
        {
            if (SelectedWallLayerId != Guid.Empty)
                SetCurrentLayer(SelectedWallLayerId);
        }

        private bool CanExecuteMakeCurrentLayer()
        {
            // Disabled when nothing is selected or the selected layer is already current.
            return SelectedWallLayerId != Guid.Empty && !IsSelectedWallLayerCurrent;
        }

        private void ExecuteCreateWallLayer()
        {
            // Passes a fixed thickness string through the same parsing and validation as typed
            // input.
            CreateWallLayer("6.75");
        }

        private bool CanExecuteCreateWallLayer()
        {
            // A wall layer needs a parent, so creation is disabled until a monitoring layer is
            // chosen.
            return SelectedMonitoringLayerId != Guid.Empty;
        }

        /// <summary>
        /// Asks for confirmation before deleting. DeleteWallLayer may then ask a second question
        /// when the layer still contains objects.
        /// </summary>
        private void ExecuteDeleteWallLayer()
        {
            if (SelectedWallLayerId == Guid.Empty) return;

            var selectedLayer = WallLayers.FirstOrDefault(w => w.LayerId == SelectedWallLayerId);
            if (selectedLayer == null) return;

            var result = System.Windows.MessageBox.Show(
                $"Are you sure you want to delete the wall layer '{selectedLayer.LayerName}'?",
                "Delete Wall Layer", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
                DeleteWallLayer();
        }

        private bool CanExecuteDeleteWallLayer()
        {
            return SelectedWallLayerId != Guid.Empty;
        }

        private void ExecuteAddWallLayer()
        {
            // Behaves the same as the create command, using the same fixed thickness string.
            CreateWallLayer("6.75");
        }

        /// <summary>
        /// Only records the chosen path in ExcelFileName. Cancelling the dialog leaves the previous
        /// value.
        /// </summary>
        private void ExecuteBrowseExcel()
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Excel Files (*.xlsx)|*.xlsx|All Files (*.*)|*.*",
                Title = "Select Excel Template"
            };

            if (dialog.ShowDialog() == true)
            {
                ExcelFileName = dialog.FileName;
            }
        }

        private void ExecuteLinkExcel()
        {
            System.Windows.MessageBox.Show("Excel linking functionality will be implemented in Phase 3", "Feature Coming Soon",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Generates rooms from the indices of the direct wall children of the monitoring layer. A
        /// missing monitoring layer or an empty wall list shows a warning instead, and any
        /// exception from generation is shown in an error box.
        /// </summary>
        private async Task ExecuteUpdateAll()
        {
            try
            {
                if (SelectedMonitoringLayerId != Guid.Empty)
                {
                    var wallLayers = AllLayers.Where(l => l.ParentLayerId == SelectedMonitoringLayerId && IsWallLayer(l.LayerName)).ToList();

                    if (wallLayers.Count == 0)
                    {
                        System.Windows.MessageBox.Show("No wall layers found under the selected monitoring layer. Please create wall layers first.",
                            "No Wall Layers", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    var selectedLayers = wallLayers.Select(w => w.LayerIndex).ToList();
                    await _planningEngine.GenerateRoomsAsync(selectedLayers);
                }
                else
                {
                    System.Windows.MessageBox.Show("Please select a monitoring layer first.", "No Layer Selected",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error updating rooms: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Clears the engine's data only after confirmation, then starts a full update without
        /// awaiting it. ExecuteUpdateAll catches its own exceptions, so discarding the task loses
        /// no error.
        /// </summary>
        private void ExecuteRegenerate()
        {
            var result = System.Windows.MessageBox.Show("This will regenerate all rooms and may overwrite existing room data. Continue?", "Regenerate Rooms",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                _planningEngine.ClearAllData();
                _ = ExecuteUpdateAll();
            }
        }

        // ── Event Handlers ──────────────────────────────────────────

        private void OnDocumentChanged(object sender, EventArgs e)
        {
            // Deferred to the dispatcher, where it re-reads the active document, points the engine
            // at it and reloads layers, the program library, hatch styles and document settings.
            // The dimension style's text height is reapplied to the label size in the same way as
            // at startup.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                _currentDoc = RhinoDoc.ActiveDoc;

                var dimStyle = XPlanner.Services.DimStyleService.EnsureDimStyle(_currentDoc);

                if (_planningEngine != null && _currentDoc != null)
                    _planningEngine.SetCurrentDocument(_currentDoc);

                LoadLayers();
                LoadProgramLibrary();
                LoadRoomHatchStyles();
                RestoreDocSettings();

                if (dimStyle != null && dimStyle.TextHeight > 0)
                    _settingsManager.CurrentSettings.LabelSettings.DefaultTextSize = dimStyle.TextHeight;

                UpdateSettingsFromManager();
            }));
        }

        /// <summary>
        /// Reloads the layer list after any add, delete, modify, sort or undelete in the layer
        /// table. Each event queues its own reload, so a burst of changes causes several reloads in
        /// a row.
        /// </summary>
        private void OnLayerTableEvent(object sender, Rhino.DocObjects.Tables.LayerTableEventArgs e)
        {
            // Ignored while baking, because the bake adds and re-parents its output layer and
            // those events would otherwise reload the panel mid-bake.
            if (_isBaking) return;
            try
            {
                if (e.EventType == LayerTableEventType.Added || e.EventType == LayerTableEventType.Deleted || e.EventType == LayerTableEventType.Modified || e.EventType == LayerTableEventType.Sorted || e.EventType == LayerTableEventType.Undeleted)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        LoadLayers();
                        // Called without forceRebuild, so generation runs only when the ordered
                        // list of monitored wall-layer indices changed. Renaming an unrelated
                        // layer, for example, leaves the list equal and starts nothing.
                        UpdateMonitoringLayerInSettings();
                    }));
                }
            }
            catch (System.Exception)
            {
            }
        }

        private void OnRoomChanged(object sender, RoomChangedEventArgs e)
        {
            // Posted to the dispatcher before it touches the bound collections and the analysis
            // figures.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                LoadRoomData();
                RefreshAnalysis();
            }));
        }

        private void OnProcessingStatusChanged(object sender, ProcessingStatusChangedEventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => { }));
        }

        /// <summary>
        /// Ignored while this class is writing settings itself. Otherwise the UI is refreshed from
        /// the settings on the dispatcher.
        /// </summary>
        private void OnSettingsChanged(object sender, SettingsChangedEventArgs e)
        {
            if (_isUpdatingSettings) return;
            Application.Current.Dispatcher.BeginInvoke(new Action(() => UpdateSettingsFromManager()));
        }

        /// <summary>
        /// Parses LabelSize with the current culture and ignores text that does not parse or is not
        /// positive. A valid size goes to the settings, the XPlanner dimension style and the text
        /// entity of every room tag, followed by a redraw.
        /// </summary>
        public void ApplyLabelSize()
        {
            if (!double.TryParse(LabelSize, out var textSize) || textSize <= 0) return;
            _settingsManager.CurrentSettings.LabelSettings.DefaultTextSize = textSize;

            var dimStyle = XPlanner.Services.DimStyleService.EnsureDimStyle(_currentDoc);
            if (dimStyle != null && _currentDoc != null)
            {
                dimStyle.TextHeight = textSize;
                // Commits the changed text height to the document's dimension style table.
                _currentDoc.DimStyles.Modify(dimStyle, dimStyle.Index, false);
            }

            var rooms = _planningEngine?.Rooms?.Values;
            if (rooms != null)
            {
                foreach (var room in rooms)
                {
                    if (room.RoomTag?.TextEntity != null)
                        room.RoomTag.TextEntity.TextHeight = textSize;
                }
            }
            _currentDoc?.Views?.Redraw();
        }

        /// <summary>
        /// Applies the selected preset to every room tag whose style is not marked
        /// IsTagStyleOverwritten, refreshing each one. Rooms with overwritten styles keep their own
        /// setup.
        /// </summary>
        private void ApplyTagStyleToAllRooms()
        {
            XPlanner.Services.DimStyleService.EnsureDimStyle(_currentDoc);

            var rooms = _planningEngine?.Rooms?.Values;
            if (rooms == null) return;

            foreach (var room in rooms)
            {
                if (room.RoomTag?.Style != null)
                {
                    var style = room.RoomTag.Style;
                    if (!style.IsTagStyleOverwritten)
                    {
                        style.ApplyPreset(_selectedTagStylePreset);
                        room.RefreshTag();
                    }
                }
            }
            _currentDoc?.Views?.Redraw();
        }

        private void ExecuteEditAnnotationStyle()
        {
            XPlanner.Services.DimStyleService.EnsureDimStyle(_currentDoc);
            // Makes sure the XPlanner dimension style exists, then opens Rhino's document
            // properties so the user can edit it.
            RhinoApp.RunScript("_DocumentProperties", false);
        }

        /// <summary>
        /// Makes the active viewport's construction plane the new base plane and saves it. Each tag
        /// then takes that plane's orientation while keeping its own origin, so tags turn but do
        /// not move.
        /// </summary>
        private void ExecuteAlignTagsWithView()
        {
            var activeView = _currentDoc?.Views?.ActiveView;
            if (activeView == null) return;

            var viewCPlane = activeView.ActiveViewport.ConstructionPlane();

            // Save base plane
            _settingsManager.CurrentSettings.DocSettings.SetNewBasePlane(viewCPlane);
            SaveDocSettings();

            // Reorient each tag to the view plane, keeping its location
            var rooms = _planningEngine?.Rooms?.Values;
            if (rooms == null) return;

            foreach (var room in rooms)
            {
                if (room.RoomTag?.TextEntity != null)
                {
                    var textEntity = room.RoomTag.TextEntity;
                    // Plane is a struct, so each tag gets its own copy before the origin is
                    // changed.
                    var newPlane = new Plane(viewCPlane);
                    newPlane.Origin = textEntity.Plane.Origin;
                    textEntity.Plane = newPlane;
                }
            }

            _currentDoc?.Views?.Redraw();
        }

        /// <summary>
        /// Lists the built-in presets first and the document's user styles after them. It then
        /// restores the saved selection, or the first entry if the saved id is not found.
        /// </summary>
        private void LoadRoomHatchStyles()
        {
            var styles = new ObservableCollection<RoomHatchStyleItemViewModel>();

            foreach (var preset in RoomHatchStyle.BuiltInPresets)
            {
                styles.Add(new RoomHatchStyleItemViewModel(preset, this));
            }
            foreach (var user in RoomHatchStyleService.LoadUserStyles(_currentDoc))
            {
                styles.Add(new RoomHatchStyleItemViewModel(user, this));
            }

            RoomHatchStyles = styles;

            var savedId = RoomHatchStyleService.LoadSelectedStyleId(_currentDoc);
            var found = styles.FirstOrDefault(i => i.Style.Id == savedId);
            // Sets the field directly, bypassing the setter, so loading neither re-saves the id
            // nor rewrites the room hatches. Only the display conduit is told the active style.
            _selectedRoomHatchStyle = found ?? styles.FirstOrDefault();
            OnPropertyChanged(nameof(SelectedRoomHatchStyle));

            if (_selectedRoomHatchStyle?.Style != null)
            {
                if (_planningEngine?.DisplayConduit != null)
                    _planningEngine.DisplayConduit.ActiveHatchStyle = _selectedRoomHatchStyle.Style;
            }
        }

        /// <summary>
        /// Records the active style's id in settings and copies its pattern index, scale and
        /// rotation onto every room hatch that has no HatchStyleOverride. Opacity is not copied
        /// onto the hatch; it is used at bake and legend time.
        /// </summary>
        private void ApplyRoomHatchStyleToAllRooms()
        {
            var activeStyle = _selectedRoomHatchStyle?.Style;
            if (activeStyle == null) return;

            _settingsManager.CurrentSettings.SelectedRoomHatchStyleId = activeStyle.Id;

            if (_planningEngine?.Rooms != null)
            {
                foreach (var room in _planningEngine.Rooms.Values)
                {
                    if (room.RoomHatch != null && room.HatchStyleOverride == null)
                    {
                        room.RoomHatch.PatternIndex = activeStyle.HatchPatternIndex;
                        room.RoomHatch.PatternScale = activeStyle.PatternScale;
                        room.RoomHatch.PatternRotation = activeStyle.PatternRotation;
                    }
                }
            }

            if (_planningEngine?.DisplayConduit != null)
                _planningEngine.DisplayConduit.ActiveHatchStyle = activeStyle;

            _currentDoc?.Views?.Redraw();
        }

        /// <summary>
        /// Adds a user-defined style from the dialog's values with a fresh 32-hex-digit id, saves
        /// the user styles, then selects it through the property so the selection is persisted and
        /// applied to rooms.
        /// </summary>
        private void ExecuteAddRoomHatchStyle()
        {
            try
            {
                var dialog = new XPlanner.UI.Dialogs.AddRoomStyleDialog();
                if (dialog.ShowDialog() == true)
                {
                    var newStyle = new RoomHatchStyle
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        Name = dialog.StyleName,
                        HatchPatternIndex = dialog.SelectedHatchPatternIndex,
                        Opacity = dialog.Opacity,
                        PatternScale = dialog.PatternScaleValue,
                        PatternRotation = dialog.PatternRotationValue,
                        IsUserDefined = true
                    };

                    RoomHatchStyles.Add(new RoomHatchStyleItemViewModel(newStyle, this));
                    SaveUserHatchStyles();
                    SelectedRoomHatchStyle = RoomHatchStyles.Last();
                }
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("[XPlanner] AddRoomHatchStyle error: " + ex.Message);
            }
        }

        /// <summary>
        /// Built-in styles cannot be removed. When the removed style was selected, or nothing is
        /// selected, the first remaining entry becomes the selection and is applied.
        /// </summary>
        internal void DeleteRoomHatchStyle(RoomHatchStyleItemViewModel item)
        {
            if (item?.Style == null || !item.Style.IsUserDefined) return;
            RoomHatchStyles.Remove(item);
            SaveUserHatchStyles();
            if (SelectedRoomHatchStyle == item || SelectedRoomHatchStyle == null)
                SelectedRoomHatchStyle = RoomHatchStyles.FirstOrDefault();
        }

        /// <summary>
        /// Writes the dialog values into the same style object and saves the user styles. It then
        /// updates rooms that override with this style and, when it is the selected style, rooms
        /// with no override.
        /// </summary>
        internal void EditRoomHatchStyle(RoomHatchStyleItemViewModel item)
        {
            if (item?.Style == null || !item.Style.IsUserDefined) return;
            try
            {
                var dialog = new XPlanner.UI.Dialogs.AddRoomStyleDialog(item.Style);
                if (dialog.ShowDialog() == true)
                {
                    item.Style.Name = dialog.StyleName;
                    item.Style.HatchPatternIndex = dialog.SelectedHatchPatternIndex;
                    item.Style.Opacity = dialog.Opacity;
                    item.Style.PatternScale = dialog.PatternScaleValue;
                    item.Style.PatternRotation = dialog.PatternRotationValue;

                    SaveUserHatchStyles();

                    var updatedStyle = item.Style;
                    bool wasSelected = _selectedRoomHatchStyle?.Style?.Id == updatedStyle.Id;

                    // Update all rooms using this style
                    if (_planningEngine?.Rooms != null)
                    {
                        foreach (var room in _planningEngine.Rooms.Values)
                        {
                            if (room.RoomHatch == null) continue;
                            if (room.HatchStyleOverride?.Id == updatedStyle.Id)
                            {
                                room.RoomHatch.PatternIndex = updatedStyle.HatchPatternIndex;
                                room.RoomHatch.PatternScale = updatedStyle.PatternScale;
                                room.RoomHatch.PatternRotation = updatedStyle.PatternRotation;
                            }
                            else if (wasSelected && room.HatchStyleOverride == null)
                            {
                                room.RoomHatch.PatternIndex = updatedStyle.HatchPatternIndex;
                                room.RoomHatch.PatternScale = updatedStyle.PatternScale;
                                room.RoomHatch.PatternRotation = updatedStyle.PatternRotation;
                            }
                        }
                    }

                    // Force the ComboBox to refresh display with updated Style data
                    int index = RoomHatchStyles.IndexOf(item);
                    if (index >= 0)
                    {
                        // Remove and re-add to force rebuild the ViewModel
                        RoomHatchStyles.RemoveAt(index);
                        // The new item wraps the same, already updated style. Reselecting it saves
                        // the id again and re-applies it to the rooms without an override.
                        RoomHatchStyles.Insert(index, new RoomHatchStyleItemViewModel(updatedStyle, this));
                        // Restore selection to the new VM instance, if it was the selected one
                        if (wasSelected)
                            SelectedRoomHatchStyle = RoomHatchStyles[index];
                    }

                    _currentDoc?.Views?.Redraw();
                }
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("[XPlanner] EditRoomHatchStyle error: " + ex.Message);
            }
        }

        /// <summary>
        /// Only user-defined styles are persisted, in list order; built-ins always come from
        /// RoomHatchStyle.BuiltInPresets.
        /// </summary>
        private void SaveUserHatchStyles()
        {
            var userStyles = RoomHatchStyles
                .Select(i => i.Style)
                .Where(s => s.IsUserDefined)
                .ToList();
            RoomHatchStyleService.SaveUserStyles(_currentDoc, userStyles);
        }

        /// <summary>
        /// Falls back to RoomHatchStyle.Default when nothing is selected.
        /// </summary>
        public RoomHatchStyle GetActiveRoomHatchStyle()
        {
            return _selectedRoomHatchStyle?.Style ?? RoomHatchStyle.Default;
        }

        /// <summary>
        /// Copies the current walls, rooms and tags into real document objects on a new child layer
        /// of the monitoring layer. The output is split into separate groups: wall outlines, wall
        /// hatches, room hatches, tags and the outer boundary.
        /// </summary>
        private void ExecuteBakeRooms()
        {
            var doc = _currentDoc;
            if (doc == null) return;

            var rooms = _planningEngine?.Rooms?.Values?
                .Where(r => r?.IsValid ?? false).ToList();
            var walls = _planningEngine?.Walls?.ToList();

            // Stops only when there are neither rooms nor walls; either one alone is enough to
            // bake.
            if ((rooms == null || rooms.Count == 0) && (walls == null || walls.Count == 0))
            {
                Rhino.RhinoApp.WriteLine("[XPlanner] Nothing to bake — no rooms or walls found.");
                return;
            }

            // Set before any layer work so OnLayerTableEvent skips the events this bake causes.
            // The finally block resets it even on the early return below.
            _isBaking = true;
            try
            {
                var bs = Settings?.BakeSettings ?? new BakeSettings();

                // Baking needs a monitoring layer to act as the parent of the output layer.
                var monitoringLayer = doc.Layers.FindId(_selectedMonitoringLayerId);
                if (monitoringLayer == null)
                {
                    Rhino.RhinoApp.WriteLine("[XPlanner] No monitoring layer selected — cannot bake.");
                    return;
                }

                var baked = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // The name carries the local time to the second, so each bake lands on its own
                // layer.
                var bakeLayerName = "<XP_OUTPUT_" + baked + ">";
                var bakeLayerIdx = doc.Layers.Add(bakeLayerName, System.Drawing.Color.Black);
                doc.Layers.FindIndex(bakeLayerIdx).ParentLayerId = monitoringLayer.Id;

                // Both bounds start at 0, so the range always includes 0. With existing display
                // orders of 3 and 10, for example, hatches land at -100, wall lines at -50, the
                // outer boundary at -25 and tags at 110. Hatches draw behind lines, and tags on
                // top.
                int minDO = 0;
                int maxDO = 0;
                foreach (var o in doc.Objects)
                {
                    minDO = Math.Min(minDO, o.Attributes.DisplayOrder);
                    maxDO = Math.Max(maxDO, o.Attributes.DisplayOrder);
                }

                var wallGroup = new List<Guid>();
                var wallHatchGroup = new List<Guid>();

                // solidAttrs and zeroAttrs carry the same values and are used for the two kinds of
                // wall line.
                if (walls != null && walls.Count > 0)
                {
                    var solidAttrs = new ObjectAttributes
                    {
                        LayerIndex = bakeLayerIdx,
                        PlotColorSource = ObjectPlotColorSource.PlotColorFromObject,
                        ColorSource = ObjectColorSource.ColorFromObject,
                        ObjectColor = bs.WallBoundaryLineColor,
                        PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromObject,
                        PlotWeight = bs.WallBoundaryLineWeight,
                        DisplayOrder = minDO - 50
                    };
                    var zeroAttrs = new ObjectAttributes
                    {
                        LayerIndex = bakeLayerIdx,
                        PlotColorSource = ObjectPlotColorSource.PlotColorFromObject,
                        ColorSource = ObjectColorSource.ColorFromObject,
                        ObjectColor = bs.WallBoundaryLineColor,
                        PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromObject,
                        PlotWeight = bs.WallBoundaryLineWeight,
                        DisplayOrder = minDO - 50
                    };
                    var hatchAttrs = new ObjectAttributes
                    {
                        LayerIndex = bakeLayerIdx,
                        PlotColorSource = ObjectPlotColorSource.PlotColorFromObject,
                        ColorSource = ObjectColorSource.ColorFromObject,
                        ObjectColor = bs.WallHatchColor,
                        DisplayOrder = minDO - 100
                    };

                    var solidBoundaries = new List<Curve>();
                    var zeroCurves = new List<Curve>();
                    // Solid walls contribute their valid outline to the union. Zero-thickness
                    // walls contribute only their first offset curve, which is added as a line.
                    foreach (var w in walls)
                    {
                        if (w.Boundary != null && w.Boundary.IsValid && !w.IsZeroThickness)
                            solidBoundaries.Add(w.Boundary);
                        else if (w.IsZeroThickness)
                        {
                            var oc = w.OffsetCurves?[0];
                            if (oc != null) zeroCurves.Add(oc);
                        }
                    }

                    // Unioning the outlines merges walls that touch into fewer closed regions. The
                    // result is null when there are no solid walls.
                    var tempUnion = solidBoundaries.Count > 0
                        ? Curve.CreateBooleanUnion(solidBoundaries, doc.ModelAbsoluteTolerance)
                        : null;

                    if (tempUnion != null)
                    {
                        // Each region is replaced by its simplified form only when
                        // SimplifyBoundary returns a different object.
                        for (int i = 0; i < tempUnion.Length; i++)
                        {
                            var simplified = Room.SimplifyBoundary(tempUnion[i], doc.ModelAbsoluteTolerance);
                            if (!ReferenceEquals(simplified, tempUnion[i]))
                                tempUnion[i] = simplified;
                        }
                    }

                    if (tempUnion != null)
                    {
                        foreach (var boundary in tempUnion)
                            wallGroup.Add(doc.Objects.AddCurve(boundary, solidAttrs));
                    }

                    foreach (var zc in zeroCurves)
                        wallGroup.Add(doc.Objects.AddCurve(zc, zeroAttrs));

                    if (tempUnion != null && tempUnion.Length > 0)
                    {
                        // The wall hatch uses fixed values: pattern index 0, rotation 0 and scale
                        // 1.
                        var hatches = Rhino.Geometry.Hatch.Create(tempUnion, 0, 0.0, 1.0, doc.ModelAbsoluteTolerance);
                        if (hatches != null)
                            foreach (var hatch in hatches)
                                wallHatchGroup.Add(doc.Objects.AddHatch(hatch, hatchAttrs));
                    }

                    if (wallGroup.Count > 0)
                        doc.Groups.Add(wallGroup);
                    if (wallHatchGroup.Count > 0)
                        doc.Groups.Add(wallHatchGroup);
                }

                var roomGroup = new List<Guid>();
                var tagGroup = new List<Guid>();

                if (rooms != null && rooms.Count > 0)
                {
                    foreach (var room in rooms)
                    {
                        // Rooms without a program use a default color; its alpha is replaced by
                        // the style's opacity below.
                        var col = room.Program?.Color ?? System.Drawing.Color.FromArgb(80, 100, 150, 255);
                        // Style precedence is the room's own override, then the conduit's active
                        // style, then the default.
                        var hatchStyle = room.HatchStyleOverride ?? _planningEngine.DisplayConduit?.ActiveHatchStyle ?? RoomHatchStyle.Default;
                        // Maps an Opacity of 0 to 100 onto alpha 0 to 255; 50 gives 127 after
                        // truncation, and the clamp caps 120 at 255.
                        int opacity = (int)((hatchStyle?.Opacity ?? 50) * 2.55);
                        opacity = Math.Max(0, Math.Min(255, opacity));
                        var matColor = System.Drawing.Color.FromArgb(opacity, col.R, col.G, col.B);

                        var roomAttrs = new ObjectAttributes
                        {
                            LayerIndex = bakeLayerIdx,
                            ColorSource = ObjectColorSource.ColorFromObject,
                            ObjectColor = matColor,
                            PlotColorSource = ObjectPlotColorSource.PlotColorFromObject,
                            DisplayOrder = minDO - 100
                        };

                        if (room.RoomHatch?.IsValid ?? false)
                        {
                            // A duplicate is added so the baked hatch does not share geometry with
                            // the engine's live room.
                            var hatchCopy = (Rhino.Geometry.Hatch)room.RoomHatch.Duplicate();
                            roomGroup.Add(doc.Objects.AddHatch(hatchCopy, roomAttrs));
                        }

                        // Only visible tags are baked. Their leader line is added as well when it
                        // is visible and longer than zero.
                        if (room.RoomTag?.TextEntity != null && room.IsTagVisible)
                        {
                            var tagAttrs = new ObjectAttributes
                            {
                                LayerIndex = bakeLayerIdx,
                                ColorSource = ObjectColorSource.ColorFromObject,
                                ObjectColor = room.RoomTag.TextColor,
                                PlotColorSource = ObjectPlotColorSource.PlotColorFromObject,
                                DisplayOrder = maxDO + 100
                            };
                            var tagCopy = (Rhino.Geometry.TextEntity)room.RoomTag.TextEntity.Duplicate();
                            tagGroup.Add(doc.Objects.AddText(tagCopy, tagAttrs));

                            if (room.IsTagLeaderVisible)
                            {
                                var leader = room.TagLeader;
                                if (leader.IsValid && leader.Length > 0)
                                    tagGroup.Add(doc.Objects.AddLine(leader, tagAttrs));
                            }
                        }
                    }

                    if (roomGroup.Count > 0)
                        doc.Groups.Add(roomGroup);
                    if (tagGroup.Count > 0)
                        doc.Groups.Add(tagGroup);
                }

                // Recomputes the wall union from scratch and unions it again with each room's
                // closed original outer boundary. This is the same calculation as
                // ExecuteDefineGrossBoundary, but _grossBoundaryCurves is left untouched.
                var wallOuterBoundaryGroup = new List<Guid>();
                var wallAllBoundaries = new List<Curve>();
                {
                    var wallBoundariesList = new List<Curve>();
                    if (walls != null)
                        foreach (var w in walls)
                            if (w.Boundary != null && w.Boundary.IsValid && !w.IsZeroThickness)
                                wallBoundariesList.Add(w.Boundary);

                    if (wallBoundariesList.Count > 0)
                    {
                        var unionResult = Curve.CreateBooleanUnion(wallBoundariesList, doc.ModelAbsoluteTolerance);
                        if (unionResult != null)
                        {
                            var allInputs = new List<Curve>();
                            foreach (var c in unionResult)
                                if (c != null && c.IsValid && c.IsClosed)
                                    allInputs.Add(c);
                            if (rooms != null)
                                foreach (var room in rooms)
                                    if ((room.OriginalOuterBoundary?.IsValid ?? false)
                                        && room.OriginalOuterBoundary.IsClosed)
                                        allInputs.Add(room.OriginalOuterBoundary);

                            // Rooms are added only when the wall union succeeded, so a plan
                            // without solid walls bakes no outer boundary.
                            var finalUnion = Curve.CreateBooleanUnion(allInputs, doc.ModelAbsoluteTolerance);
                            if (finalUnion != null)
                                foreach (var c in finalUnion)
                                    if (c != null && c.IsValid && c.IsClosed)
                                        wallAllBoundaries.Add(Room.SimplifyBoundary(c, doc.ModelAbsoluteTolerance));
                        }
                    }

                    if (wallAllBoundaries.Count > 0)
                    {
                        var outerAttrs = new ObjectAttributes
                        {
                            LayerIndex = bakeLayerIdx,
                            PlotColorSource = ObjectPlotColorSource.PlotColorFromObject,
                            ColorSource = ObjectColorSource.ColorFromObject,
                            ObjectColor = bs.WallOuterBoundaryLineColor,
                            PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromObject,
                            PlotWeight = bs.WallOuterBoundaryLineWeight,
                            DisplayOrder = minDO - 25
                        };
                        foreach (var boundary in wallAllBoundaries)
                        {
                            if (boundary != null && boundary.IsValid)
                                wallOuterBoundaryGroup.Add(doc.Objects.AddCurve(boundary, outerAttrs));
                        }
                        if (wallOuterBoundaryGroup.Count > 0)
                            doc.Groups.Add(wallOuterBoundaryGroup);
                    }
                }

                doc.Views.Redraw();

                // The count in the message is the number of ids collected across all five groups.
                var total = wallGroup.Count + wallHatchGroup.Count
                    + roomGroup.Count + tagGroup.Count + wallOuterBoundaryGroup.Count;
                Rhino.RhinoApp.WriteLine($"[XPlanner] Baked {total} objects to layer '{bakeLayerName}'");
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("[XPlanner] Bake failed: " + ex.Message);
            }
            finally
            {
                _isBaking = false;
            }
        }

        /// <summary>
        /// Computes the gross boundary as the union of solid wall outlines, extended by the rooms'
        /// closed original outer boundaries. The result goes to the display conduit and then to the
        /// multiplier.
        /// </summary>
        private void ExecuteDefineGrossBoundary()
        {
            var doc = _currentDoc;
            if (doc == null) return;

            var walls = _planningEngine?.Walls?.ToList();

            // No walls, or no solid wall outlines, clears the boundary and gives the conduit an
            // empty list, so the gross figures show "n/a".
            if (walls == null || walls.Count == 0)
            {
                Rhino.RhinoApp.WriteLine("[XPlanner] No walls to compute gross boundary from.");
                _grossBoundaryCurves.Clear();
                _planningEngine.DisplayConduit.GrossBoundaries = new System.Collections.Generic.List<Rhino.Geometry.Curve>();
                UpdateGrossAreaAndMultiplier();
                return;
            }

            var boundaries = new System.Collections.Generic.List<Curve>();
            foreach (var wall in walls)
            {
                if (wall.Boundary != null && wall.Boundary.IsValid && !wall.IsZeroThickness)
                    boundaries.Add(wall.Boundary);
            }

            if (boundaries.Count == 0)
            {
                Rhino.RhinoApp.WriteLine("[XPlanner] No wall boundaries to union.");
                _grossBoundaryCurves.Clear();
                _planningEngine.DisplayConduit.GrossBoundaries = new System.Collections.Generic.List<Rhino.Geometry.Curve>();
                UpdateGrossAreaAndMultiplier();
                return;
            }

            double tolerance = doc.ModelAbsoluteTolerance;
            var unionResult = Curve.CreateBooleanUnion(boundaries, tolerance);

            // Only valid closed curves from the union are kept.
            _grossBoundaryCurves.Clear();
            if (unionResult != null)
            {
                foreach (var c in unionResult)
                {
                    if (c != null && c.IsValid && c.IsClosed)
                        _grossBoundaryCurves.Add(c);
                }
            }

            // Also union room boundaries (includes centerline extensions for split plans)
            var rooms = _planningEngine?.Rooms?.Values?
                .Where(r => r?.IsValid ?? false).ToList();
            // Rooms are added only after the walls produced a region. The combined union replaces
            // the wall-only result only when it yields at least one curve; otherwise the wall-only
            // result stands.
            if (rooms != null && _grossBoundaryCurves.Count > 0)
            {
                var allInputs = new List<Curve>(_grossBoundaryCurves);
                foreach (var room in rooms)
                {
                    if (room.OriginalOuterBoundary?.IsValid ?? false)
                        if (room.OriginalOuterBoundary.IsClosed)
                            allInputs.Add(room.OriginalOuterBoundary);
                }
                var finalUnion = Curve.CreateBooleanUnion(allInputs, tolerance);
                if (finalUnion != null && finalUnion.Length > 0)
                {
                    _grossBoundaryCurves.Clear();
                    foreach (var c in finalUnion)
                        if (c != null && c.IsValid && c.IsClosed)
                            _grossBoundaryCurves.Add(c);
                }
            }

            // Hands the conduit the computed curves, then recomputes the gross area and the
            // multiplier.
            _planningEngine.DisplayConduit.GrossBoundaries = _grossBoundaryCurves;
            UpdateGrossAreaAndMultiplier();
            Rhino.RhinoApp.WriteLine($"[XPlanner] Gross boundary computed: {_grossBoundaryCurves.Count} region(s)");
        }

        /// <summary>
        /// Empties the boundary and the conduit's copy, so the gross area and multiplier return to
        /// "n/a".
        /// </summary>
        private void ExecuteClearGrossBoundary()
        {
            _grossBoundaryCurves.Clear();
            if (_planningEngine?.DisplayConduit != null)
                _planningEngine.DisplayConduit.GrossBoundaries = new System.Collections.Generic.List<Rhino.Geometry.Curve>();
            OnPropertyChanged(nameof(HasGrossBoundary));
            UpdateGrossAreaAndMultiplier();
            Rhino.RhinoApp.WriteLine("[XPlanner] Gross boundary cleared.");
        }

        private void ExecutePickGrossBoundaryColor()
        {
            var currentColor = _grossBoundaryColor;
            // The dialog writes the chosen color into currentColor and returns true on OK.
            // Cancelling leaves the stored color as it was.
            if (Rhino.UI.Dialogs.ShowColorDialog(ref currentColor))
            {
                // Alpha is fixed at 200 whatever the dialog returns.
                _grossBoundaryColor = System.Drawing.Color.FromArgb(200,
                    currentColor.R, currentColor.G, currentColor.B);
                OnPropertyChanged(nameof(GrossBoundaryColorBrush));
                if (_planningEngine?.DisplayConduit != null)
                    _planningEngine.DisplayConduit.GrossBoundaryColor = _grossBoundaryColor;
            }
        }

        private void ExecuteEditMultiplierExclusions()
        {
            if (_programLibrary == null) return;

            // The dialog starts from the current exclusion set. The set is replaced only when the
            // dialog closes with OK and reports that it was applied.
            var dialog = new XPlanner.UI.Dialogs.MultiplierExclusionDialog(_programLibrary, _multiplierExcludedIds);
            if (dialog.ShowDialog() == true && dialog.WasApplied)
            {
                _multiplierExcludedIds = dialog.ExcludedIds;
                UpdateGrossAreaAndMultiplier();
            }
        }

        /// <summary>
        /// Sums the area of valid rooms whose program id is not excluded and passes it on as the
        /// net area for the multiplier. Rooms without a program are checked under the empty-string
        /// key.
        /// </summary>
        private void UpdateGrossAreaAndMultiplier()
        {
            var rooms = _planningEngine?.Rooms?.Values?
                .Where(r => r?.IsValid ?? false).ToList();

            // Works on a copy, so expanding parents to their descendants does not grow the stored
            // set. For example, excluding a department with leaves A and B also excludes rooms
            // assigned to A or B.
            var effectiveExclusions = new System.Collections.Generic.HashSet<string>(_multiplierExcludedIds);
            if (_programLibrary != null && _multiplierExcludedIds.Count > 0)
            {
                foreach (var node in _programLibrary.GetFlatList())
                {
                    if (effectiveExclusions.Contains(node.UniqueId) && node.Children.Count > 0)
                    {
                        foreach (var childId in GetDescendantIds(node))
                            effectiveExclusions.Add(childId);
                    }
                }
            }

            double totalNetArea = rooms != null
                ? rooms.Where(r => !effectiveExclusions.Contains(r.Program?.UniqueId ?? ""))
                       .Sum(r => r.Area ?? 0)
                : 0;

            UpdateMultiplier(totalNetArea);
        }

        /// <summary>
        /// Yields every descendant in depth-first preorder, but never the starting node itself.
        /// </summary>
        private static IEnumerable<string> GetDescendantIds(ProgramNodeViewModel node)
        {
            foreach (var child in node.Children)
            {
                yield return child.UniqueId;
                foreach (var id in GetDescendantIds(child))
                    yield return id;
            }
        }

        /// <summary>
        /// Gross area is the sum of absolute region areas, and the multiplier is gross over net.
        /// For example, 1200 over 1000 shows "1.20". A gross or net area of zero or less shows
        /// "n/a".
        /// </summary>
        private void UpdateMultiplier(double totalNetArea)
        {
            if (_grossBoundaryCurves.Count == 0)
            {
                GrossAreaText = "n/a";
                MultiplierText = "n/a";
                OnPropertyChanged(nameof(HasGrossBoundary));
                return;
            }

            double totalGross = 0;
            foreach (var boundary in _grossBoundaryCurves)
            {
                var amp = AreaMassProperties.Compute(boundary);
                // Regions whose area cannot be computed are skipped.
                if (amp != null)
                    totalGross += Math.Abs(amp.Area);
            }

            GrossAreaText = totalGross > 0 ? Math.Round(totalGross).ToString("N0") : "n/a";
            OnPropertyChanged(nameof(HasGrossBoundary));

            if (totalGross <= 0 || totalNetArea <= 0)
            {
                MultiplierText = "n/a";
            }
            else
            {
                double multiplier = totalGross / totalNetArea;
                MultiplierText = multiplier.ToString("F2");
            }
        }

        /// <summary>
        /// Asks for a point, then writes one swatch and one label per distinct program to a
        /// "&lt;XP_Legend&gt;" child layer of the monitoring layer, stacking rows downward from the
        /// picked point.
        /// </summary>
        private void ExecuteCreateLegend()
        {
            var doc = _currentDoc;
            if (doc == null) return;

            var rooms = _planningEngine?.Rooms?.Values?
                .Where(r => r?.IsValid ?? false).ToList();

            if (rooms == null || rooms.Count == 0)
            {
                Rhino.RhinoApp.WriteLine("[XPlanner] No rooms to create legend from.");
                return;
            }

            var gp = new Rhino.Input.Custom.GetPoint();
            gp.SetCommandPrompt("Pick top-left corner for legend placement");
            gp.Get();
            // Cancelling the point pick, or any result other than success, ends without changes.
            if (gp.CommandResult() != Rhino.Commands.Result.Success)
                return;
            var ptOrigin = gp.Point();

            try
            {
                var monitoringLayer = doc.Layers.FindId(_selectedMonitoringLayerId);
                if (monitoringLayer == null)
                {
                    Rhino.RhinoApp.WriteLine("[XPlanner] No monitoring layer selected — cannot create legend.");
                    return;
                }

                int legendLayerIdx = -1;
                // An existing legend layer under this monitoring layer is emptied and reused, so
                // the legend is rebuilt in place instead of stacked again.
                foreach (var lay in doc.Layers)
                {
                    if (lay.Name == "<XP_Legend>" && lay.ParentLayerId == monitoringLayer.Id && !lay.IsDeleted)
                    {
                        legendLayerIdx = lay.Index;
                        var existing = doc.Objects.FindByLayer(lay);
                        if (existing != null)
                        {
                            foreach (var obj in existing)
                                doc.Objects.Delete(obj, true);
                        }
                        break;
                    }
                }

                if (legendLayerIdx < 0)
                {
                    legendLayerIdx = doc.Layers.Add("<XP_Legend>", System.Drawing.Color.Black);
                    doc.Layers.FindIndex(legendLayerIdx).ParentLayerId = monitoringLayer.Id;
                }

                // Sizes come from the tag dimension style's text height h. The swatch is an h by h
                // square whose top-left corner is the current point, the label starts 0.4h to its
                // right, and each row steps down 1.5h. With h = 1, the rows sit at y, y-1.5, y-3.
                var tagStyle = XPlanner.Services.DimStyleService.FindDimStyle(doc)
                    ?? XPlanner.Services.DimStyleService.EnsureDimStyle(doc);
                double textHeight = tagStyle.TextHeight;
                double swatchSize = textHeight * 0.5;
                double gap = textHeight * 0.4;

                // Deduplicate by program type — one entry per unique program name + color
                var uniqueRooms = rooms
                    .GroupBy(r => (r.Program?.Name ?? "Unassigned", r.Program?.Color ?? System.Drawing.Color.LightGray))
                    .Select(g => g.First())
                    .OrderBy(r => r.Program?.Department ?? "")
                    .ThenBy(r => r.Program?.Name ?? "")
                    .ToList();

                var worldXY = Rhino.Geometry.Plane.WorldXY;
                double x = ptOrigin.X;
                double y = ptOrigin.Y;
                var bakedGroup = new List<Guid>();

                foreach (var room in uniqueRooms)
                {
                    var color = room.Program?.Color ?? System.Drawing.Color.LightGray;
                    var label = room.Program?.Name ?? "Unassigned";

                    var hatchStyle = room.HatchStyleOverride ?? _planningEngine.DisplayConduit?.ActiveHatchStyle ?? RoomHatchStyle.Default;
                    int opacity = (int)((hatchStyle?.Opacity ?? 50) * 2.55);
                    opacity = Math.Max(0, Math.Min(255, opacity));
                    var matColor = System.Drawing.Color.FromArgb(opacity, color.R, color.G, color.B);

                    var sqPt1 = new Rhino.Geometry.Point3d(x, y - textHeight, 0);
                    var sqPt2 = new Rhino.Geometry.Point3d(x + textHeight, y, 0);
                    var rect = new Rhino.Geometry.Rectangle3d(worldXY, sqPt1, sqPt2);
                    var sqCurve = rect.ToNurbsCurve();

                    // The swatch outline uses the program color at alpha 180.
                    var sqAttrs = new ObjectAttributes
                    {
                        LayerIndex = legendLayerIdx,
                        ColorSource = ObjectColorSource.ColorFromObject,
                        ObjectColor = System.Drawing.Color.FromArgb(180, color.R, color.G, color.B),
                        PlotColorSource = ObjectPlotColorSource.PlotColorFromObject
                    };
                    bakedGroup.Add(doc.Objects.AddCurve(sqCurve, sqAttrs));

                    int hatchPattern = hatchStyle?.HatchPatternIndex ?? 0;
                    double patRotation = hatchStyle?.PatternRotation ?? 0.0;
                    double patScale = hatchStyle?.PatternScale ?? 1.0;

                    // The swatch fill uses the same pattern, rotation, scale and opacity that the
                    // room's hatch would get when baked.
                    var swatchHatches = Rhino.Geometry.Hatch.Create(new Rhino.Geometry.Curve[] { sqCurve }, hatchPattern, patRotation, patScale, doc.ModelAbsoluteTolerance);
                    if (swatchHatches != null)
                    {
                        var hatchAttrs = new ObjectAttributes
                        {
                            LayerIndex = legendLayerIdx,
                            ColorSource = ObjectColorSource.ColorFromObject,
                            ObjectColor = matColor,
                            PlotColorSource = ObjectPlotColorSource.PlotColorFromObject
                        };
                        foreach (var h in swatchHatches)
                            bakedGroup.Add(doc.Objects.AddHatch(h, hatchAttrs));
                    }

                    var textPt = new Rhino.Geometry.Point3d(x + textHeight + gap, y - textHeight * 0.5, 0);
                    var textPlane = new Rhino.Geometry.Plane(textPt, Rhino.Geometry.Vector3d.ZAxis);
                    // The label is left-aligned and vertically centred on y - h/2, which lines it
                    // up with the middle of the swatch. The plane is set again after the alignment
                    // changes.
                    var txt = Rhino.Geometry.TextEntity.Create(label, textPlane, tagStyle, false, 0, 0);
                    if (txt != null)
                    {
                        txt.TextHorizontalAlignment = Rhino.DocObjects.TextHorizontalAlignment.Left;
                        txt.TextVerticalAlignment = Rhino.DocObjects.TextVerticalAlignment.Middle;
                        txt.Plane = textPlane;
                        var txtAttrs = new ObjectAttributes
                        {
                            LayerIndex = legendLayerIdx,
                            ColorSource = ObjectColorSource.ColorFromObject,
                            ObjectColor = System.Drawing.Color.Black,
                            PlotColorSource = ObjectPlotColorSource.PlotColorFromObject
                        };
                        bakedGroup.Add(doc.Objects.AddText(txt, txtAttrs));
                    }
                    y -= (textHeight + swatchSize);
                }

                // All legend objects go into a single group.
                if (bakedGroup.Count > 0)
                    doc.Groups.Add(bakedGroup);

                doc.Views.Redraw();
                Rhino.RhinoApp.WriteLine($"[XPlanner] Created legend with {uniqueRooms.Count} entries ({bakedGroup.Count} objects) on layer '<XP_Legend>'");
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("[XPlanner] Create legend failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the settings' monitored layer list from the direct wall children of the
        /// monitoring layer, then refreshes the wall layers. Room generation starts when forced or
        /// when the ordered index list changed.
        /// </summary>
        private void UpdateMonitoringLayerInSettings(bool forceRebuild = false)
        {
            // Returns when a settings write is already running, which also blocks reentry from the
            // SelectedMonitoringLayerId setter.
            if (_isUpdatingSettings) return;

            bool newRoomsReady = false;
            try
            {
                _isUpdatingSettings = true;
                var settings = _settingsManager.CurrentSettings;
                var monitoringLayer = AllLayers?.FirstOrDefault(l => l.LayerId == SelectedMonitoringLayerId);

                var newMonitoredLayers = new List<int>();
                // With no monitoring layer, or one that is gone, the list is empty. That differs
                // from any non-empty previous list, so generation still runs, with no layers.
                if (monitoringLayer != null)
                {
                    newMonitoredLayers = AllLayers
                        .Where(l => l.ParentLayerId == SelectedMonitoringLayerId && IsWallLayer(l.LayerName))
                        .Select(l => l.LayerIndex)
                        .ToList();
                }

                // The count check is a cheap first test; SequenceEqual also catches a reordering
                // of the same indices.
                newRoomsReady = forceRebuild
                    || settings.MonitoredLayers.Count != newMonitoredLayers.Count
                    || !settings.MonitoredLayers.SequenceEqual(newMonitoredLayers);

                // MonitoredLayers is updated in place, so the settings object keeps its list
                // instance.
                settings.MonitoredLayers.Clear();
                settings.MonitoredLayers.AddRange(newMonitoredLayers);
                UpdateWallLayers();
            }
            catch (System.Exception ex)
            {
                RhinoApp.WriteLine($"[XPlanner] Updating monitored layers failed: {ex.Message}");
            }
            finally
            {
                _isUpdatingSettings = false;
            }

            // Generation starts only after the guard is reset and is not awaited.
            if (newRoomsReady)
            {
                _ = TriggerAutoRoomGenerationAsync();
            }
        }

        /// <summary>
        /// Computes the same direct-wall-child indices as UpdateMonitoringLayerInSettings and asks
        /// the engine to generate rooms from them. Exceptions are swallowed without any message.
        /// </summary>
        private async Task TriggerAutoRoomGenerationAsync()
        {
            if (_planningEngine == null) return;
            try
            {
                var selectedLayers = SelectedMonitoringLayerId != Guid.Empty
                    ? AllLayers
                        .Where(l => l.ParentLayerId == SelectedMonitoringLayerId && IsWallLayer(l.LayerName))
                        .Select(w => w.LayerIndex).ToList()
                    : new List<int>();
                await _planningEngine.GenerateRoomsAsync(selectedLayers);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Entry point for typed thickness text from the dropdown's add-new item.
        /// </summary>
        public void CreateWallLayerFromDropdown(string rawInput)
        {
            CreateWallLayer(rawInput);
        }

        /// <summary>
        /// Validates the thickness against the model units, then creates a red wall layer under the
        /// monitoring layer and makes it current.
        /// </summary>
        private void CreateWallLayer(string rawInput)
        {
            var doc = _currentDoc;
            if (doc == null) return;

            var unitSystem = doc.ModelUnitSystem;
            // Input that fails to parse, or whose parsed value WallLayerName.AreValidValues
            // rejects, is refused with a warning.
            if (!ThicknessParser.TryParse(rawInput, unitSystem, out double thickness) || !WallLayerName.AreValidValues(thickness))
            {
                System.Windows.MessageBox.Show($"Invalid thickness: '{rawInput}'.",
                    "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var monitoringLayer = doc.Layers.FindId(SelectedMonitoringLayerId);
                if (monitoringLayer == null)
                {
                    System.Windows.MessageBox.Show("Monitoring layer not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The layer name is built from the raw text, while the parsed value is used only
                // for validation.
                var wallLayerName = WallLayerName.Format(rawInput);

                // Duplicates are checked by exact name only among the wall layers of the current
                // monitoring layer.
                var existingLayer = WallLayers.FirstOrDefault(w => w.LayerName == wallLayerName);
                if (existingLayer != null)
                {
                    System.Windows.MessageBox.Show($"Wall layer '{wallLayerName}' already exists under '{monitoringLayer.Name}'.",
                        "Layer Exists", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var wallLayer = new Rhino.DocObjects.Layer
                {
                    Name = wallLayerName,
                    ParentLayerId = SelectedMonitoringLayerId,
                    Color = System.Drawing.Color.Red
                };

                var index = doc.Layers.Add(wallLayer);
                // A negative index from Add means creation failed.
                if (index >= 0)
                {
                    doc.Layers.SetCurrentLayerIndex(index, true);
                    // Posted at Background priority, so it runs after the layer-table reload
                    // (queued at the default, higher priority) has added the new layer to
                    // WallLayers, and can then select it.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var newLayer = WallLayers.FirstOrDefault(w => w.LayerName == wallLayerName);
                        if (newLayer != null)
                        {
                            SelectWallLayerById(newLayer.LayerId);
                            OnPropertyChanged(nameof(IsSelectedWallLayerCurrent));
                        }
                    }), DispatcherPriority.Background);
                }
                else
                {
                    System.Windows.MessageBox.Show("Failed to create wall layer.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (System.Exception e)
            {
                System.Windows.MessageBox.Show($"Error creating wall layer: {e.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Renames a wall layer after the same thickness validation as creation. The conflict check
        /// ignores the layer itself, so renaming a layer to its current name is allowed.
        /// </summary>
        private void RenameWallLayer(Guid layerId, string rawInput)
        {
            if (_currentDoc == null) return;

            var unitSystem = _currentDoc.ModelUnitSystem;
            if (!ThicknessParser.TryParse(rawInput, unitSystem, out double thickness) || !WallLayerName.AreValidValues(thickness))
            {
                System.Windows.MessageBox.Show($"Invalid thickness: '{rawInput}'.",
                    "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var wallLayer = _currentDoc.Layers.FindId(layerId);
                if (wallLayer == null)
                {
                    System.Windows.MessageBox.Show("Wall layer not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var newLayerName = WallLayerName.Format(rawInput);

                var existingLayer = WallLayers.FirstOrDefault(w => w.LayerName == newLayerName && w.LayerId != layerId);
                if (existingLayer != null)
                {
                    System.Windows.MessageBox.Show($"Wall layer '{newLayerName}' already exists.",
                        "Layer Name Conflict", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                wallLayer.Name = newLayerName;
                // Modify commits the new name. The resulting layer-table event reloads the panel.
                _currentDoc.Layers.Modify(wallLayer, wallLayer.Index, false);
            }
            catch (System.Exception e)
            {
                System.Windows.MessageBox.Show($"Error renaming wall layer: {e.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Deletes the currently selected wall layer. Objects on it are either deleted or moved to
        /// another layer, depending on the user's answer.
        /// </summary>
        private void DeleteWallLayer()
        {
            var doc = _currentDoc;
            if (doc == null) return;

            try
            {
                var wallLayerViewModel = WallLayers.FirstOrDefault(w => w.LayerId == SelectedWallLayerId);
                if (wallLayerViewModel == null) return;

                var wallLayer = doc.Layers.FindId(SelectedWallLayerId);
                if (wallLayer == null)
                {
                    System.Windows.MessageBox.Show("Wall layer not found in document.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // If the layer is current, the current layer moves first to "Default", or to index
                // 0 when no layer has that name.
                if (doc.Layers.CurrentLayerIndex == wallLayer.Index)
                    doc.Layers.SetCurrentLayerIndex(doc.Layers.FindName("Default")?.Index ?? 0, false);

                var containedObjects = doc.Objects.FindByLayer(wallLayer);
                // Yes deletes the objects, No moves them to "Default" or the layer at index 0, and
                // Cancel aborts before the layer is touched.
                if (containedObjects != null && containedObjects.Length > 0)
                {
                    var choice = System.Windows.MessageBox.Show(
                        $"The wall layer '{wallLayer.Name}' contains {containedObjects.Length} objects. Delete them too?",
                        "Layer Contains Objects",
                        MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                    if (choice == MessageBoxResult.Cancel) return;

                    if (choice == MessageBoxResult.Yes)
                    {
                        foreach (var obj in containedObjects)
                            doc.Objects.Delete(obj, true);
                    }
                    else
                    {
                        var defaultLayer = doc.Layers.FindName("Default") ?? doc.Layers.FindIndex(0);
                        if (defaultLayer != null)
                        {
                            foreach (var obj in containedObjects)
                            {
                                var newAttrs = obj.Attributes.Duplicate();
                                newAttrs.LayerIndex = defaultLayer.Index;
                                doc.Objects.ModifyAttributes(obj, newAttrs, true);
                            }
                        }
                    }
                    doc.Views.Redraw();
                }

                doc.Layers.Delete(wallLayer.Index, true);
            }
            catch (System.Exception e)
            {
                System.Windows.MessageBox.Show($"Error deleting wall layer: {e.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Renames the layer, then queues generation at Background priority so it runs after the
        /// reload triggered by the rename.
        /// </summary>
        public void UpdateWallLayerFromDropdown(Guid layerId, string rawInput)
        {
            RenameWallLayer(layerId, rawInput);
            Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
            {
                await TriggerAutoRoomGenerationAsync();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Selects the layer first because DeleteWallLayer acts on SelectedWallLayerId. That
        /// selection also makes the layer current and starts generation before the delete runs.
        /// </summary>
        public void DeleteWallLayerFromDropdown(Guid layerId)
        {
            if (WallLayers.FirstOrDefault(w => w.LayerId == layerId) != null)
            {
                SelectWallLayerById(layerId);
                DeleteWallLayer();
            }
        }

        // ── Dispose ─────────────────────────────────────────────────

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Lets other view models raise change notifications for this object.
        /// </summary>
        public void NotifyPropertyChanged(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Detaches engine, settings and static RhinoDoc handlers and disposes the engine and
        /// settings manager. _disposed makes any later call a no-op, and errors during cleanup are
        /// ignored.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    try
                    {
                        if (_planningEngine != null)
                        {
                            _planningEngine.RoomChanged -= OnRoomChanged;
                            _planningEngine.ProcessingStatusChanged -= OnProcessingStatusChanged;
                        }
                        if (_settingsManager != null)
                        {
                            _settingsManager.SettingsChanged -= OnSettingsChanged;
                        }
                        _planningEngine?.Dispose();
                        _settingsManager?.Dispose();

                        RhinoDoc.NewDocument -= OnDocumentChanged;
                        RhinoDoc.EndOpenDocument -= OnDocumentChanged;
                        RhinoDoc.LayerTableEvent -= OnLayerTableEvent;
                    }
                    catch (Exception)
                    {
                    }
                }

                _disposed = true;
            }
        }
    }
}
