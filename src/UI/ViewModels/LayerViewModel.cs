/*
 * A WPF view model for one Rhino layer. Each setter stores its value and raises PropertyChanged,
 * so bound views refresh. LayerColorBrush is computed from LayerColor on every read, and setting
 * LayerColor raises change notices for both properties.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace XPlanner.UI.ViewModels
{
    /// <summary>
    /// ViewModel representing a Rhino layer for WPF binding.
    /// </summary>
    public class LayerViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private string _layerName;
        private string _fullPath;
        private int _layerIndex;
        private System.Windows.Media.Color _layerColor;
        private Guid _layerId;
        private Guid _parentLayerId;

        public string LayerName
        {
            get => _layerName;
            set { _layerName = value; OnPropertyChanged(nameof(LayerName)); }
        }

        /// <summary>Full Rhino layer path e.g. "Master::Space". Falls back to LayerName.</summary>
        public string FullPath
        {
            // While no full path has been set, this returns LayerName. Setting LayerName alone
            // raises no FullPath change notice.
            get => _fullPath ?? _layerName;
            set { _fullPath = value; OnPropertyChanged(nameof(FullPath)); }
        }

        public int LayerIndex
        {
            get => _layerIndex;
            set { _layerIndex = value; OnPropertyChanged(nameof(LayerIndex)); }
        }

        public System.Windows.Media.Color LayerColor
        {
            get => _layerColor;
            // A second notice is raised for LayerColorBrush because that brush has no setter of
            // its own. Without it, XAML bound to the brush would keep the old color.
            set { _layerColor = value; OnPropertyChanged(nameof(LayerColor)); OnPropertyChanged(nameof(LayerColorBrush)); }
        }

        public Guid LayerId
        {
            get => _layerId;
            set { _layerId = value; OnPropertyChanged(nameof(LayerId)); }
        }

        public Guid ParentLayerId
        {
            get => _parentLayerId;
            set { _parentLayerId = value; OnPropertyChanged(nameof(ParentLayerId)); }
        }

        /// <summary>WPF brush derived from LayerColor for binding in XAML.</summary>
        public System.Windows.Media.Brush LayerColorBrush => new SolidColorBrush(LayerColor);

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // No subscribers means nothing is invoked. Every setter passes its name explicitly, so
            // CallerMemberName only supplies a default.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
