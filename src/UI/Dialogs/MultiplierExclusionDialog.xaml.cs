/*
 * Lets the user choose which program nodes the total-quantity multiplier applies to by ticking
 * rows in a flattened program list. The constructor copies the incoming exclusion set. It marks
 * each node included unless the node's id is in that copy. Only Apply rewrites ExcludedIds from
 * the unticked rows and sets WasApplied. Cancel or the close button leave the copy exactly as
 * passed in.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Rhino;
using XPlanner.Model;
using XPlanner.UI.ViewModels;

namespace XPlanner.UI.Dialogs
{
    /// <summary>
    /// Show/hide dialog — user picks which program nodes the total-quantity multiplier applies to.
    /// </summary>
    public partial class MultiplierExclusionDialog : Window
    {
        public HashSet<string> ExcludedIds { get; private set; }
        public bool WasApplied { get; private set; }

        private List<ExclusionItem> _items;

        public MultiplierExclusionDialog(ProgramLibraryViewModel library, HashSet<string> currentExclusions)
        {
            InitializeComponent();

            _items = new List<ExclusionItem>();
            // Copies the caller's set so edits here never touch it. A null input becomes an empty
            // set, meaning every node starts included.
            ExcludedIds = new HashSet<string>(currentExclusions ?? new HashSet<string>());
            if (library != null)
            {
                foreach (var node in library.GetFlatList())
                {
                    _items.Add(new ExclusionItem(node, !ExcludedIds.Contains(node.UniqueId)));
                }
            }

            ProgramList.ItemsSource = _items;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Each setter raises PropertyChanged, so the checkboxes update without rebinding the
            // list.
            foreach (var item in _items) item.IsIncluded = true;
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // The set is rebuilt from scratch, so after Apply any incoming ids that are not in the
            // current library list are dropped.
            ExcludedIds.Clear();
            foreach (var item in _items)
            {
                if (!item.IsIncluded)
                    ExcludedIds.Add(item.UniqueId);
            }
            WasApplied = true;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }

    /// <summary>Flattened program node data for the exclusion list.</summary>
    internal class ExclusionItem : System.ComponentModel.INotifyPropertyChanged
    {
        public string UniqueId { get; }
        public string DisplayName { get; }
        public string Prefix { get; }
        public int Depth { get; }
        public Brush WpfBrush { get; }

        private bool _isIncluded;
        public bool IsIncluded
        {
            get => _isIncluded;
            set { _isIncluded = value; OnPropertyChanged(nameof(IsIncluded)); }
        }

        /// <summary>
        /// Indents 16 units per level, so depth 2 gives a left margin of 32.
        /// </summary>
        public Thickness IndentMargin => new Thickness(Depth * 16, 0, 0, 0);

        public Visibility PrefixVisibility => string.IsNullOrEmpty(Prefix) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// The top levels (depth 0 and 1) are semibold, and deeper ones are normal.
        /// </summary>
        public FontWeight FontWeight => Depth >= 2 ? FontWeights.Normal : FontWeights.SemiBold;

        /// <summary>
        /// Depth 2 and deeper use the darker slate color. A new brush is created on every read.
        /// </summary>
        public Brush TextForeground => Depth >= 2 ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 41, 59)) : new SolidColorBrush(System.Windows.Media.Color.FromRgb(71, 85, 105));

        public ExclusionItem(ProgramNodeViewModel node, bool isIncluded)
        {
            UniqueId = node.UniqueId;
            DisplayName = node.Name;
            Prefix = node.DepthPrefix;
            Depth = node.Depth;
            WpfBrush = node.WpfBrush;
            // Assigned to the field directly so no change notification fires during construction.
            _isIncluded = isIncluded;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
