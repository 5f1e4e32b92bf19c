/*
 * Edits a program node's quantity, gross factor and remarks, and shows its name, net area and
 * derived totals. The editable values are copied into local fields and bound through the dialog
 * itself. The node is only written back in OK_Click, so closing the dialog any other way leaves
 * the node unchanged.
 */
using System.Windows;
using XPlanner.UI.ViewModels;

namespace XPlanner.UI.Dialogs
{
    /// <summary>
    /// Dialog for editing program node properties: Quantity, Gross Factor, Remarks.
    /// Shows read-only Name, Area, Calculated Areas.
    /// </summary>
    public partial class ProgramNodePropertiesDialog : Window, System.ComponentModel.INotifyPropertyChanged
    {
        private readonly ProgramNodeViewModel _node;
        private int _quantity;
        private double _grossFactor;
        private string _remarks;

        public ProgramNodePropertiesDialog(ProgramNodeViewModel node)
        {
            _node = node;
            _quantity = node.Quantity;
            _grossFactor = node.GrossFactor;
            _remarks = node.Remarks;
            InitializeComponent();
            // The fields are filled before this point, so the first binding pass already reads the
            // node's values.
            DataContext = this;
        }

        public string NodeName => _node.Name;
        public double NetArea => _node.NetArea;

        public int Quantity
        {
            get => _quantity;
            // Quantity feeds both derived totals, so both are re-announced to keep the bound
            // labels current.
            set { _quantity = value; OnPropertyChanged(nameof(Quantity)); OnPropertyChanged(nameof(TotalNet)); OnPropertyChanged(nameof(GrossArea)); }
        }

        public double GrossFactor
        {
            get => _grossFactor;
            // TotalNet does not depend on the factor, so only GrossArea is re-announced.
            set { _grossFactor = value; OnPropertyChanged(nameof(GrossFactor)); OnPropertyChanged(nameof(GrossArea)); }
        }

        public string Remarks
        {
            get => _remarks;
            set { _remarks = value; OnPropertyChanged(nameof(Remarks)); }
        }

        /// <summary>
        /// For example, NetArea 20 and Quantity 3 give TotalNet 60, and with GrossFactor 1.2
        /// GrossArea is 72.
        /// </summary>
        public double TotalNet => NetArea * Quantity;
        public double GrossArea => TotalNet * GrossFactor;

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            _node.Quantity = Quantity;
            _node.GrossFactor = GrossFactor;
            _node.Remarks = Remarks;
            DialogResult = true;
            Close();
        }

        // INotifyPropertyChanged
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
