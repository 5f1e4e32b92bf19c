/*
 * Tree node for the program library. Each node holds a name, net area, quantity, gross factor,
 * remarks and colour, and its Depth marks it as a department (0), a sub-department (1) or
 * something deeper. Setters raise PropertyChanged and then report to the shared root view model.
 * Name, NetArea and DrawingColor report through NotifyNodePropertyChanged; Quantity, GrossFactor
 * and Remarks report through NotifyChanged. ToSpaceProgram flattens a node into a model record and
 * derives its department and sub-department from its ancestors. Two commands open a colour picker
 * and a properties dialog.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using XPlanner.Model;
using XPlanner.UI.Commands;
using Color = System.Drawing.Color;

namespace XPlanner.UI.ViewModels;

public class ProgramNodeViewModel : INotifyPropertyChanged
{
    private readonly ProgramLibraryViewModel _root;

    public ProgramNodeViewModel(ProgramLibraryViewModel root, ProgramNodeViewModel parent)
    {
        // Each node gets a fresh id of 32 hex digits with no hyphens (format "N"). The public
        // setter allows it to be replaced later.
        UniqueId = Guid.NewGuid().ToString("N");
        _root = root;
        Parent = parent;
        Children = new ObservableCollection<ProgramNodeViewModel>();
        // Adding or removing a direct child re-raises DescendantCount for this node only. Changes
        // further down the tree do not reach this handler.
        Children.CollectionChanged += (_, _) => OnPropertyChanged(nameof(DescendantCount));
        PickColorCommand = new RelayCommand(PickColor);
        EditPropertiesCommand = new RelayCommand(EditProperties);
    }

    public string UniqueId { get; set; }
    public ProgramNodeViewModel Parent { get; internal set; }

    /// <summary>
    /// Computed by walking up through Parent on every read: a root is 0, its child is 1 and a
    /// grandchild is 2.
    /// </summary>
    public int Depth => Parent == null ? 0 : Parent.Depth + 1;

    /// <summary>
    /// Indents 16 units per level. At depth 2, padding adds 32 on the left and compensation shifts
    /// by -32, so the two offset each other.
    /// </summary>
    public Thickness IndentCompensation => new(-Depth * 16, 1, 0, 0);
    public Thickness IndentPadding => new(Depth * 16, 0, 0, 0);
    /// <summary>
    /// Depth 0 shows "(D)", depth 1 shows "(S)", and deeper nodes show no prefix.
    /// </summary>
    public string DepthPrefix => Depth == 0 ? "(D)" : Depth == 1 ? "(S)" : "";

    private string _name;
    public string Name
    {
        get => _name;
        // The local notification fires first, then the root receives both the node and its
        // previous name.
        set { var old = _name; _name = value; OnPropertyChanged(); _root.NotifyNodePropertyChanged(this, old); }
    }

    private double _netArea;
    public double NetArea
    {
        get => _netArea;
        set { _netArea = value; OnPropertyChanged(); OnPropertyChanged(nameof(NetAreaText)); _root.NotifyNodePropertyChanged(this); }
    }

    public string NetAreaText
    {
        // Zero displays as an empty string; any other value is rounded to whole units, so 12.6
        // shows as "13".
        get => _netArea == 0 ? "" : _netArea.ToString("F0");
        set
        {
            // Blank text resets the area to 0. Text that fails to parse with the current culture
            // is ignored, and the area stays unchanged.
            if (string.IsNullOrWhiteSpace(value)) { NetArea = 0; return; }
            if (double.TryParse(value, out var v)) NetArea = v;
        }
    }

    /// <summary>
    /// New nodes start with quantity 1, gross factor 1.4, empty remarks and the colour SteelBlue.
    /// </summary>
    private int _quantity = 1;
    public int Quantity
    {
        get => _quantity;
        set { _quantity = value; OnPropertyChanged(); _root.NotifyChanged(); }
    }

    private double _grossFactor = 1.4;
    public double GrossFactor
    {
        get => _grossFactor;
        set { _grossFactor = value; OnPropertyChanged(); _root.NotifyChanged(); }
    }

    private string _remarks = "";
    public string Remarks
    {
        get => _remarks;
        // A null value is stored as "", so Remarks never returns null.
        set { _remarks = value ?? ""; OnPropertyChanged(); _root.NotifyChanged(); }
    }

    private Color _drawingColor = Color.SteelBlue;
    public Color DrawingColor
    {
        get => _drawingColor;
        set { _drawingColor = value; OnPropertyChanged(); OnPropertyChanged(nameof(WpfBrush)); _root.NotifyNodePropertyChanged(this); }
    }

    /// <summary>
    /// Copies the System.Drawing colour into a WPF brush channel by channel, and builds a new brush
    /// on every read.
    /// </summary>
    public SolidColorBrush WpfBrush => new(System.Windows.Media.Color.FromArgb(_drawingColor.A, _drawingColor.R, _drawingColor.G, _drawingColor.B));

    private bool _isExpanded = true;
    public bool IsExpanded
    {
        get => _isExpanded;
        set { _isExpanded = value; OnPropertyChanged(); }
    }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Only a real change raises the event; assigning the same value again does nothing.
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged();
            }
        }
    }

    public int DescendantCount
    {
        get
        {
            // Recursive: direct children plus each child's own count. A node with two children,
            // one of which has three children, gives 2 + 3 = 5.
            var count = Children.Count;
            foreach (var child in Children)
                count += child.DescendantCount;
            return count;
        }
    }

    public ObservableCollection<ProgramNodeViewModel> Children { get; }

    public ICommand PickColorCommand { get; }
    public ICommand EditPropertiesCommand { get; }

    public string GetDepartment()
    {
        // A root node is its own department, so it returns "".
        if (Depth == 0) return "";
        // Climbs to the topmost ancestor and returns that ancestor's name.
        var node = Parent;
        while (node?.Parent != null)
            node = node.Parent;
        return node?.Name ?? "";
    }

    public string GetSubDepartment()
    {
        // Only nodes at depth 2 or deeper have a sub-department, and it is the parent's name. A
        // depth-3 node therefore gets its depth-2 parent, not its depth-1 ancestor.
        if (Depth <= 1) return "";
        return Parent?.Name ?? "";
    }

    public SpaceProgram ToSpaceProgram()
    {
        // Department and sub-department are read from the node's position in the tree when this is
        // called, so moving a node changes what later calls produce.
        return new SpaceProgram(Name, DrawingColor, GetDepartment(), GetSubDepartment())
        {
            UniqueId = UniqueId,
            IsDepartment = Depth == 0,
            IsSubDepartment = Depth == 1,
            NetArea = NetArea,
            Quantity = Quantity,
            GrossFactor = GrossFactor,
            Remarks = Remarks,
        };
    }

    private void EditProperties()
    {
        // ShowDialog is modal and blocks until the dialog closes.
        var dialog = new Dialogs.ProgramNodePropertiesDialog(this);
        dialog.ShowDialog();
    }

    private void PickColor()
    {
        // Works on a local copy passed by ref. DrawingColor, with its notifications, is assigned
        // only when the dialog returns true, so cancelling leaves everything unchanged.
        var drawingColor = _drawingColor;
        if (Rhino.UI.Dialogs.ShowColorDialog(ref drawingColor))
        {
            DrawingColor = drawingColor;
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
