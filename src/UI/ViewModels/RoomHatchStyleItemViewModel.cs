/*
 * Wraps style values for display in lists: a tag style preset with its label, and a room hatch
 * style with delete and edit commands. Both read their display text straight from the wrapped
 * value. The row commands hand the row back to the owning panel view model, which does the actual
 * work.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using XPlanner.Model;

namespace XPlanner.UI.ViewModels
{
    public class TagStylePresetItem
    {
        public TagStylePreset Value { get; }
        public string DisplayName { get; }

        public TagStylePresetItem(TagStylePreset value, string displayName)
        {
            Value = value;
            DisplayName = displayName;
        }

        /// <summary>
        /// Lets list controls show the label without a display member path.
        /// </summary>
        public override string ToString() => DisplayName;
    }

    public class RoomHatchStyleItemViewModel : INotifyPropertyChanged
    {
        private readonly XPDockablePanelViewModel _parent;

        public RoomHatchStyle Style { get; }

        public string DisplayName => Style.Name;

        public bool IsUserDefined => Style.IsUserDefined;

        /// <summary>
        /// The Delete and Edit buttons are shown only for user-defined styles and are collapsed for
        /// the others.
        /// </summary>
        public Visibility DeleteButtonVisibility => IsUserDefined ? Visibility.Visible : Visibility.Collapsed;

        public ICommand DeleteCommand { get; }

        public ICommand EditCommand { get; }

        public Visibility EditButtonVisibility => IsUserDefined ? Visibility.Visible : Visibility.Collapsed;

        public RoomHatchStyleItemViewModel(RoomHatchStyle style, XPDockablePanelViewModel parent)
        {
            Style = style;
            _parent = parent;

            // Each command passes this row to the parent, so the parent can find the wrapped style
            // through the Style property.
            DeleteCommand = new XPlanner.UI.Commands.RelayCommand(() => _parent.DeleteRoomHatchStyle(this));
            EditCommand = new XPlanner.UI.Commands.RelayCommand(() => _parent.EditRoomHatchStyle(this));
        }

        public override string ToString() => DisplayName;

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
