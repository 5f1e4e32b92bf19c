/*
 * Bindable room item with a name, area, type, colour brush, and selection and visibility flags.
 * Every setter stores the value and raises PropertyChanged for that property, even when the value
 * has not changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace XPlanner.UI.ViewModels
{
    public class RoomViewModel : INotifyPropertyChanged
    {
        private bool _isSelected;
        /// <summary>
        /// Defaults to false until IsVisible is set.
        /// </summary>
        private bool _isVisible;
        private string _name;
        private double _area;
        private string _roomType;
        private Brush _color;

        public string Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged(); }
        }

        public double Area
        {
            get => _area;
            set { _area = value; OnPropertyChanged(); }
        }

        public string RoomType
        {
            get => _roomType;
            set { _roomType = value; OnPropertyChanged(); }
        }

        public Brush Color
        {
            get => _color;
            set { _color = value; OnPropertyChanged(); }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(); }
        }

        public bool IsVisible
        {
            get => _isVisible;
            set { _isVisible = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters pass no argument. The
        /// method is virtual, so subclasses can override it.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
