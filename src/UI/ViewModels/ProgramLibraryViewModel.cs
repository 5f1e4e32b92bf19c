/*
 * A WPF view model for a program library tree up to three levels deep. The tree loads from and
 * saves to ProgramNodeData lists and flattens into SpacePrograms. Every structural change goes
 * through NotifyChanged, which pushes a JSON snapshot of ToData onto an undo stack and then calls
 * the owner's callback. Undo and Redo restore snapshots through LoadFrom, with _isUndoRedoing set
 * so the rebuild creates no new snapshots. Selection is kept both in each node's IsSelected flag
 * and in SelectedNodes, and the two must be updated together. Drag moves are checked against the
 * three-level cap before any node is detached.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Rhino;
using XPlanner.Model;
using XPlanner.Services;
using XPlanner.UI.Commands;

namespace XPlanner.UI.ViewModels
{
    /// <summary>
    /// ViewModel for the Program Library panel.
    /// Manages a tree of SpacePrograms with up to three levels
    /// (depth 0 = main program, depth 1 and 2 = sub programs).
    /// </summary>
    public class ProgramLibraryViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Supplied by the owner and called after every change or restore. Null is allowed.
        /// </summary>
        private readonly Action _onChanged;
        /// <summary>
        /// This is the node a Shift-click range starts from. Ctrl-click and normal click set it;
        /// Shift-click leaves it where it is.
        /// </summary>
        private ProgramNodeViewModel _selectionAnchor;
        private const int MaxUndoLevels = 50;
        /// <summary>
        /// True only while RestoreFromJson runs. During that time NotifyChanged neither snapshots
        /// nor clears the redo stack.
        /// </summary>
        private bool _isUndoRedoing;
        /// <summary>
        /// Each entry is the JSON of ToData taken after a change, so the top entry normally equals
        /// the current tree. CaptureInitialSnapshot seeds a baseline entry.
        /// </summary>
        private readonly List<string> _undoStack = new List<string>();
        private readonly List<string> _redoStack = new List<string>();

        /// <summary>Called on every user-initiated property edit with the node + previous name.</summary>
        public Action<ProgramNodeViewModel, string> OnNodePropertyChanged { get; set; }

        /// <summary>Called when programs are deleted, with IDs to clean up in XData.</summary>
        public Action<List<string>> OnNodesDeleted { get; set; }

        public ProgramLibraryViewModel(Action onChanged)
        {
            _onChanged = onChanged;
            SelectedNodes          = new ObservableCollection<ProgramNodeViewModel>();
            AddProgramCommand      = new RelayCommand(AddProgram);
            // Depth 2 is the deepest level allowed, so sub programs can only be added under depth
            // 0 or 1.
            AddSubProgramCommand   = new RelayCommand(AddSubProgram,    () => _selectedNode != null && _selectedNode.Depth < 2);
            // This command uses SelectedNodes rather than SelectedNode, so it acts on the whole
            // multi-selection.
            DeleteSelectedCommand  = new RelayCommand(DeleteSelected,   () => SelectedNodes.Count > 0);
            ExpandAllCommand       = new RelayCommand(() => SetAllExpanded(true));
            CollapseAllCommand     = new RelayCommand(() => SetAllExpanded(false));
            UndoCommand            = new RelayCommand(Undo, () => _undoStack.Count > 0);
            RedoCommand            = new RelayCommand(Redo, () => _redoStack.Count > 0);
        }

        // ------------------------------------------------------------------ //
        //  Bindable properties
        // ------------------------------------------------------------------ //

        private ObservableCollection<ProgramNodeViewModel> _rootNodes = new ObservableCollection<ProgramNodeViewModel>();
        public ObservableCollection<ProgramNodeViewModel> RootNodes
        {
            get => _rootNodes;
            set { _rootNodes = value; OnPropertyChanged(nameof(RootNodes)); }
        }

        /// <summary>All currently selected nodes (for multi-select).</summary>
        public ObservableCollection<ProgramNodeViewModel> SelectedNodes { get; }

        private ProgramNodeViewModel _selectedNode;
        public ProgramNodeViewModel SelectedNode
        {
            get => _selectedNode;
            set
            {
                if (_selectedNode != value)
                {
                    _selectedNode = value;
                    OnPropertyChanged(nameof(SelectedNode));
                    // Tells WPF to re-query CanExecute, so Add Sub Program enables or disables
                    // when the selection changes.
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        // ---- Area display ---- //

        private string _areaUnit = "SF";
        public string AreaUnit
        {
            get => _areaUnit;
            set { if (_areaUnit != value) { _areaUnit = value; OnPropertyChanged(nameof(AreaUnit)); } }
        }

        /// <summary>Update AreaUnit from Rhino document unit system.</summary>
        public void UpdateAreaUnit(Rhino.RhinoDoc doc)
        {
            // A null document leaves the current unit unchanged.
            if (doc == null) return;
            var unitSystem = doc.ModelUnitSystem;
            bool isImperial = unitSystem == Rhino.UnitSystem.Inches
                           || unitSystem == Rhino.UnitSystem.Feet
                           || unitSystem == Rhino.UnitSystem.Yards
                           || unitSystem == Rhino.UnitSystem.Miles
                           || unitSystem == Rhino.UnitSystem.Microinches
                           || unitSystem == Rhino.UnitSystem.Mils;
            // Any unit not in the imperial list, including metric or none, gives "M²". Feet gives
            // "SF".
            AreaUnit = isImperial ? "SF" : "M²";
        }

        // ---- Column visibility ---- //

        private bool _showArea = true;
        private bool _showQuantity;
        private bool _showGrossFactor;
        private bool _showRemarks;

        public bool ShowArea
        {
            get => _showArea;
            // Each Show setter also raises a notice for the matching Visibility property, because
            // those are read-only values derived from the flag.
            set { _showArea = value; OnPropertyChanged(nameof(ShowArea)); OnPropertyChanged(nameof(AreaColumnVisibility)); }
        }
        public bool ShowQuantity
        {
            get => _showQuantity;
            set { _showQuantity = value; OnPropertyChanged(nameof(ShowQuantity)); OnPropertyChanged(nameof(QuantityColumnVisibility)); }
        }
        public bool ShowGrossFactor
        {
            get => _showGrossFactor;
            set { _showGrossFactor = value; OnPropertyChanged(nameof(ShowGrossFactor)); OnPropertyChanged(nameof(GrossFactorColumnVisibility)); }
        }
        public bool ShowRemarks
        {
            get => _showRemarks;
            set { _showRemarks = value; OnPropertyChanged(nameof(ShowRemarks)); OnPropertyChanged(nameof(RemarksColumnVisibility)); }
        }

        public System.Windows.Visibility AreaColumnVisibility =>
            _showArea ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility QuantityColumnVisibility =>
            _showQuantity ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility GrossFactorColumnVisibility =>
            _showGrossFactor ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility RemarksColumnVisibility =>
            _showRemarks ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        // ---- Column widths ---- //

        private double _nameColumnWidth = 235;
        private double _areaColumnWidth = 45;
        private double _qtyColumnWidth = 30;
        private double _grossColumnWidth = 40;
        private double _remarksColumnWidth = 120;

        public double NameColumnWidth
        {
            get => _nameColumnWidth;
            // Each width is clamped to its own minimum. Setting NameColumnWidth to 60 stores 100,
            // while 300 stores 300.
            set { _nameColumnWidth = Math.Max(100, value); OnPropertyChanged(nameof(NameColumnWidth)); }
        }
        public double AreaColumnWidth
        {
            get => _areaColumnWidth;
            set { _areaColumnWidth = Math.Max(45, value); OnPropertyChanged(nameof(AreaColumnWidth)); }
        }
        public double QtyColumnWidth
        {
            get => _qtyColumnWidth;
            set { _qtyColumnWidth = Math.Max(30, value); OnPropertyChanged(nameof(QtyColumnWidth)); }
        }
        public double GrossColumnWidth
        {
            get => _grossColumnWidth;
            set { _grossColumnWidth = Math.Max(40, value); OnPropertyChanged(nameof(GrossColumnWidth)); }
        }
        public double RemarksColumnWidth
        {
            get => _remarksColumnWidth;
            set { _remarksColumnWidth = Math.Max(80, value); OnPropertyChanged(nameof(RemarksColumnWidth)); }
        }

        // ------------------------------------------------------------------ //
        //  Commands
        // ------------------------------------------------------------------ //

        public ICommand AddProgramCommand { get; }
        public ICommand AddSubProgramCommand { get; }
        public ICommand DeleteSelectedCommand { get; }
        public ICommand ExpandAllCommand { get; }
        public ICommand CollapseAllCommand { get; }
        public ICommand UndoCommand { get; }
        public ICommand RedoCommand { get; }

        /// <summary>
        /// Call this after a change has been applied. The snapshot must describe the new state for
        /// Undo's top-equals-current logic to work.
        /// </summary>
        internal void NotifyChanged()
        {
            if (!_isUndoRedoing)
            {
                // Snapshot current state onto undo stack
                string snapshot = Newtonsoft.Json.JsonConvert.SerializeObject(ToData());
                // The 51st push removes the oldest entry, which can be the initial baseline. Any
                // new edit also clears the redo history.
                _undoStack.Add(snapshot);
                if (_undoStack.Count > MaxUndoLevels)
                    _undoStack.RemoveAt(0);
                _redoStack.Clear();
            }
            _onChanged?.Invoke();
        }

        /// <summary>
        /// The handler runs before the snapshot is pushed. It receives the name the node had before
        /// the edit.
        /// </summary>
        internal void NotifyNodePropertyChanged(ProgramNodeViewModel node, string previousName = null)
        {
            OnNodePropertyChanged?.Invoke(node, previousName);
            NotifyChanged();
        }

        /// <summary>
        /// Call after loading a tree, so the stack starts with exactly one entry that matches the
        /// loaded state.
        /// </summary>
        internal void CaptureInitialSnapshot()
        {
            _undoStack.Clear();
            _redoStack.Clear();
            string snapshot = Newtonsoft.Json.JsonConvert.SerializeObject(ToData());
            _undoStack.Add(snapshot);
        }

        /// <summary>
        /// Trace: baseline A, then an edit to B gives stack [A,B]. Undo pushes B to redo, pops B,
        /// sees it equals the current state, and restores A without popping it. The stack becomes
        /// [A]. A second Undo returns early at the baseline check.
        /// </summary>
        private void Undo()
        {
            if (_undoStack.Count == 0) return;
            // Save current state to redo stack
            string current = Newtonsoft.Json.JsonConvert.SerializeObject(ToData());
            // Only the current state is left (the baseline): nothing to undo, and it stays
            if (_undoStack.Count == 1 && _undoStack[0] == current) return;
            // The current state is saved before anything is popped, so Redo can return to it.
            _redoStack.Add(current);
            // Pop previous state
            string json = _undoStack[_undoStack.Count - 1];
            _undoStack.RemoveAt(_undoStack.Count - 1);
            // Skip an entry identical to the current state; the state restored stays on the stack
            if (json == current && _undoStack.Count > 0)
            {
                // This entry is only peeked, not removed. The restored state stays on top, keeping
                // the rule that the top entry equals the tree.
                json = _undoStack[_undoStack.Count - 1];
            }
            RestoreFromJson(json);
        }

        private void Redo()
        {
            if (_redoStack.Count == 0) return;
            // Save current state to undo stack
            _undoStack.Add(Newtonsoft.Json.JsonConvert.SerializeObject(ToData()));
            // Pop next state
            string json = _redoStack[_redoStack.Count - 1];
            _redoStack.RemoveAt(_redoStack.Count - 1);
            RestoreFromJson(json);
        }

        /// <summary>
        /// Every restore goes through LoadFrom. This clears the selection and rebuilds every node,
        /// so view models held from before a restore are no longer in the tree.
        /// </summary>
        private void RestoreFromJson(string json)
        {
            try
            {
                _isUndoRedoing = true;
                var data = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<Services.ProgramLibraryService.ProgramNodeData>>(json);
                // A "null" JSON value restores an empty tree instead of throwing.
                LoadFrom(data ?? new System.Collections.Generic.List<Services.ProgramLibraryService.ProgramNodeData>());
                // The owner is told directly here, because NotifyChanged would skip only the
                // snapshot anyway and this keeps the restore path separate.
                _onChanged?.Invoke();
            }
            finally
            {
                // Clearing the flag in finally means a failed deserialize does not leave
                // snapshotting switched off.
                _isUndoRedoing = false;
            }
        }

        // ------------------------------------------------------------------ //
        //  Conversion to/from the canonical SpaceProgram list
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Flatten the tree into a SpacePrograms collection in depth-first order:
        /// [MainProgram, SubProgram_A, SubProgram_A1, ..., SubProgram_B, ..., MainProgram2, ...]
        /// </summary>
        public List<XPlanner.Model.SpaceProgram> ToSpacePrograms()
        {
            // Only three levels are walked. Children below a grandchild would not appear in the
            // list.
            var list = new List<XPlanner.Model.SpaceProgram>();
            foreach (var main in RootNodes)
            {
                list.Add(main.ToSpaceProgram());
                foreach (var sub in main.Children)
                {
                    list.Add(sub.ToSpaceProgram());
                    // Level 3 (grandchildren)
                    foreach (var grandchild in sub.Children)
                        list.Add(grandchild.ToSpaceProgram());
                }
            }
            return list;
        }

        // ------------------------------------------------------------------ //
        //  Multi-select tree operations
        // ------------------------------------------------------------------ //

        /// <summary>Handle a node click with modifier keys for selection.</summary>
        public void HandleNodeClick(ProgramNodeViewModel node, bool isCtrl, bool isShift)
        {
            // Ctrl toggles the clicked node in or out of the selection and moves the anchor to it,
            // even when it is being deselected.
            if (isCtrl)
            {
                if (node.IsSelected)
                {
                    node.IsSelected = false;
                    SelectedNodes.Remove(node);
                }
                else
                {
                    node.IsSelected = true;
                    SelectedNodes.Add(node);
                }
                _selectionAnchor = node;
            }
            else if (isShift && _selectionAnchor != null)
            {
                // Range select: select all visible nodes between anchor and clicked node
                var flatList = GetFlatList()
                    .Where(n => { for (var p = n.Parent; p != null; p = p.Parent) if (!p.IsExpanded) return false; return true; })
                    .ToList();
                int anchorIdx = flatList.IndexOf(_selectionAnchor);
                int clickIdx = flatList.IndexOf(node);
                // If either the anchor or the clicked node is hidden or no longer in the tree, the
                // click changes nothing. Shift with no anchor falls through to a normal click.
                if (anchorIdx >= 0 && clickIdx >= 0)
                {
                    ClearSelection();
                    // Anchor at index 5 and click at index 2 selects indices 2 through 5 in tree
                    // order, whichever end was clicked.
                    int start = Math.Min(anchorIdx, clickIdx);
                    int end = Math.Max(anchorIdx, clickIdx);
                    for (int i = start; i <= end; i++)
                    {
                        flatList[i].IsSelected = true;
                        SelectedNodes.Add(flatList[i]);
                    }
                }
            }
            else
            {
                // Normal click: single select
                ClearSelection();
                node.IsSelected = true;
                SelectedNodes.Add(node);
                _selectionAnchor = node;
            }

            // This is the last node added, not always the one clicked. A reverse range gives the
            // node at the higher index, and a Ctrl-deselect gives the most recent remaining one.
            SelectedNode = SelectedNodes.LastOrDefault();
        }

        /// <summary>Called on right-click (MouseDown preview) to ensure the clicked node is selected.</summary>
        public void EnsureNodeSelected(ProgramNodeViewModel node)
        {
            // An already-selected node keeps the whole multi-selection, so a context menu acts on
            // all selected nodes.
            if (!node.IsSelected)
            {
                ClearSelection();
                node.IsSelected = true;
                SelectedNodes.Add(node);
                _selectionAnchor = node;
            }
            SelectedNode = node;
            CommandManager.InvalidateRequerySuggested();
        }

        public void ClearSelection()
        {
            // Flags are cleared before the collection is emptied. Otherwise nodes would keep
            // showing as selected.
            foreach (var n in SelectedNodes)
                n.IsSelected = false;
            SelectedNodes.Clear();
        }

        /// <summary>Get flat list of all nodes in tree order (depth-first).</summary>
        public List<ProgramNodeViewModel> GetFlatList()
        {
            var list = new List<ProgramNodeViewModel>();
            foreach (var root in RootNodes)
                FlattenNode(root, list);
            return list;
        }

        /// <summary>
        /// Parent comes before children (pre-order), which is the visual top-to-bottom order when
        /// everything is expanded.
        /// </summary>
        private void FlattenNode(ProgramNodeViewModel node, List<ProgramNodeViewModel> list)
        {
            list.Add(node);
            foreach (var child in node.Children)
                FlattenNode(child, list);
        }

        /// <summary>
        /// Move multiple nodes to a new position in the tree.
        /// Supports reordering, reparenting, and depth-cap validation.
        /// </summary>
        public bool MoveNodes(List<ProgramNodeViewModel> nodes, ProgramNodeViewModel target, DropPosition position)
        {
            // Returns false without changing the tree when any check fails. Returns true after the
            // move and an undo snapshot.
            if (nodes == null || nodes.Count == 0 || target == null) return false;
            // A node moves with its selected ancestor, not on its own.
            nodes = nodes.Where(n => !nodes.Any(a => IsDescendantOf(n, a))).ToList();

            // Validate none of the nodes is the target or an ancestor of it
            foreach (var node in nodes)
            {
                if (node == target) return false;
                // Dropping a node onto one of its own descendants would create a cycle, so that is
                // refused.
                if (IsDescendantOf(target, node)) return false;
            }

            // Calculate depth change
            int targetDepth = position == DropPosition.Inside ? target.Depth : (target.Parent?.Depth ?? -1);
            foreach (var node in nodes)
            {
                int nodeMaxSubtreeDepth = GetSubtreeDepth(node);
                int delta = (targetDepth + 1) + nodeMaxSubtreeDepth;
                // Moving a node that has children Inside a depth-1 target gives (1+1)+1 = 3. That
                // is over 2, so the move is refused before anything is detached.
                if (delta > 2) return false; // Would exceed 3-level max
            }

            // Remove from old parents
            foreach (var node in nodes)
            {
                var oldParent = node.Parent;
                var oldList = oldParent?.Children ?? RootNodes;
                // Nodes are detached before the insert index is computed. This way target's index
                // reflects the list after removal, for example when a sibling above target is
                // dragged below it.
                oldList.Remove(node);
            }

            // Determine insert target
            ObservableCollection<ProgramNodeViewModel> insertList;
            int insertIdx;
            ProgramNodeViewModel newParent;

            switch (position)
            {
                case DropPosition.Before:
                    insertList = target.Parent?.Children ?? RootNodes;
                    newParent = target.Parent;
                    insertIdx = insertList.IndexOf(target);
                    break;
                case DropPosition.After:
                    insertList = target.Parent?.Children ?? RootNodes;
                    newParent = target.Parent;
                    insertIdx = insertList.IndexOf(target) + 1;
                    break;
                case DropPosition.Inside:
                default:
                    insertList = target.Children;
                    newParent = target;
                    insertIdx = target.Children.Count;
                    // Expanded so the newly added children are visible after the drop.
                    target.IsExpanded = true;
                    break;
            }

            foreach (var node in nodes)
            {
                node.Parent = newParent;
                if (insertIdx >= insertList.Count)
                    insertList.Add(node);
                else
                    insertList.Insert(insertIdx, node);
                // Each moved node goes after the previous one, so the nodes keep the order of the
                // nodes list.
                insertIdx++;
            }

            NotifyChanged();
            return true;
        }

        private bool IsDescendantOf(ProgramNodeViewModel node, ProgramNodeViewModel potentialAncestor)
        {
            // Starts at the parent, so a node is never treated as its own descendant.
            var current = node.Parent;
            while (current != null)
            {
                if (current == potentialAncestor) return true;
                current = current.Parent;
            }
            return false;
        }

        /// <summary>
        /// Returns how many levels lie below the node: 0 for a leaf, 1 with children only, 2 with
        /// grandchildren.
        /// </summary>
        private int GetSubtreeDepth(ProgramNodeViewModel node)
        {
            if (node.Children.Count == 0) return 0;
            int maxChild = 0;
            foreach (var child in node.Children)
            {
                int childDepth = 1 + GetSubtreeDepth(child);
                if (childDepth > maxChild) maxChild = childDepth;
            }
            return maxChild;
        }

        /// <summary>Load a list of program node data into the tree.</summary>
        public void LoadFrom(List<XPlanner.Services.ProgramLibraryService.ProgramNodeData> data)
        {
            // The old nodes are discarded: so is a selection of them.
            ClearSelection();
            _selectedNode = null;
            _selectionAnchor = null;
            // The existing collection is cleared rather than replaced, so bindings to RootNodes
            // keep the same instance and need no RootNodes change notice.
            _rootNodes.Clear();
            foreach (var d in data)
                _rootNodes.Add(LoadNode(d, null));
        }

        private ProgramNodeViewModel LoadNode(XPlanner.Services.ProgramLibraryService.ProgramNodeData data, ProgramNodeViewModel parent, int depth = 0)
        {
            var node = new ProgramNodeViewModel(this, parent)
            {
                UniqueId   = !string.IsNullOrEmpty(data.Id) ? data.Id : Guid.NewGuid().ToString("N"),
                Name       = data.Name,
                NetArea    = data.NetArea,
                Quantity   = data.Quantity,
                GrossFactor= data.GrossFactor,
                Remarks    = data.Remarks ?? "",
                DrawingColor = System.Drawing.Color.FromArgb(data.ColorArgb),
                IsExpanded = true
            };
            // Children are read only for depth 0 and 1. Anything nested below depth 2 in the data
            // is dropped.
            if (depth < 2)
            {
                foreach (var child in data.Children)
                    node.Children.Add(LoadNode(child, node, depth + 1));
            }
            return node;
        }

        public List<XPlanner.Services.ProgramLibraryService.ProgramNodeData> ToData()
        {
            // Produces the same shape LoadFrom reads. This is what undo snapshots serialize.
            return _rootNodes.Select(n => SaveNode(n, 0)).ToList();
        }

        private XPlanner.Services.ProgramLibraryService.ProgramNodeData SaveNode(ProgramNodeViewModel vm, int depth = 0)
        {
            return new XPlanner.Services.ProgramLibraryService.ProgramNodeData
            {
                Id          = vm.UniqueId,
                Name        = vm.Name,
                NetArea     = vm.NetArea,
                Quantity    = vm.Quantity,
                GrossFactor = vm.GrossFactor,
                Remarks     = vm.Remarks,
                ColorArgb   = vm.DrawingColor.ToArgb(),
                Children    = depth < 2
                    ? vm.Children.Select(c => SaveNode(c, depth + 1)).ToList()
                    : new System.Collections.Generic.List<XPlanner.Services.ProgramLibraryService.ProgramNodeData>()
            };
        }

        // ------------------------------------------------------------------ //
        //  Commands implementation
        // ------------------------------------------------------------------ //

        private void AddProgram()
        {
            // Add new program after the selected one, among its siblings
            if (_selectedNode?.Parent != null)
            {
                var parentChildren = _selectedNode.Parent.Children;
                int idx = parentChildren.IndexOf(_selectedNode) + 1;
                var newMain = new ProgramNodeViewModel(this, _selectedNode.Parent) { Name = "New Program" };
                parentChildren.Insert(idx, newMain);
            }
            else if (_selectedNode != null)
            {
                // Selected is a root-level main program — insert new main after it
                int rootIdx = _rootNodes.IndexOf(_selectedNode) + 1;
                var newMain = new ProgramNodeViewModel(this, null) { Name = "New Program" };
                _rootNodes.Insert(rootIdx, newMain);
            }
            else
            {
                // With nothing selected, the new program is appended to the end of the root list.
                // The new node is not selected in any branch.
                _rootNodes.Add(new ProgramNodeViewModel(this, null) { Name = "New Program" });
            }
            NotifyChanged();
        }

        private void AddSubProgram()
        {
            // Repeats the CanExecute check, so a direct call with a depth-2 selection does
            // nothing.
            if (_selectedNode == null || _selectedNode.Depth >= 2) return;
            _selectedNode.Children.Add(new ProgramNodeViewModel(this, _selectedNode) { Name = "New Program" });
            _selectedNode.IsExpanded = true;
            NotifyChanged();
        }

        private void SetAllExpanded(bool expanded)
        {
            // IsExpanded is not part of the snapshot and NotifyChanged is not called, so expanding
            // or collapsing is not an undo step.
            foreach (var node in GetFlatList())
                node.IsExpanded = expanded;
        }

        private void DeleteSelected()
        {
            if (SelectedNodes.Count == 0) return;

            // Snapshot before deletion
            var toRemove = SelectedNodes.ToList();
            var allIds = new List<string>();

            foreach (var node in toRemove)
            {
                // IDs are gathered before removal. Each deleted node's descendants are included,
                // since they leave the tree with it.
                CollectAllIds(node, allIds);
            }

            foreach (var node in toRemove)
            {
                // Each node is removed from its own parent's list. A selected child of a selected
                // parent is removed from the already-detached parent.
                var siblings = node.Parent?.Children ?? RootNodes;
                siblings.Remove(node);
                node.IsSelected = false;
            }
            SelectedNodes.Clear();
            SelectedNode = null;
            // The snapshot is pushed before the callback, so the undo history already reflects the
            // deletion.
            NotifyChanged();

            // Request detach of deleted program IDs from spaces
            if (allIds.Count > 0)
            {
                OnNodesDeleted?.Invoke(allIds);
            }
        }

        private void CollectAllIds(ProgramNodeViewModel node, List<string> ids)
        {
            // Nodes with empty IDs are left out, but their children are still visited.
            if (!string.IsNullOrEmpty(node.UniqueId))
                ids.Add(node.UniqueId);
            foreach (var child in node.Children)
                CollectAllIds(child, ids);
        }

        // ------------------------------------------------------------------ //
        //  INotifyPropertyChanged
        // ------------------------------------------------------------------ //

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
