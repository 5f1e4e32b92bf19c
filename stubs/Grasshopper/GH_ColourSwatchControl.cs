// Stand-in for Grasshopper's GH_ColourSwatchControl, written from the plug-in's calls:
// a Windows Forms control that shows a colour and raises ColourChanged when it changes.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Grasshopper.GUI
{
    public class GH_ColourSwatchControl : Control
    {
        private Color _colour = Color.Black;

        /// <summary>Raised when <see cref="Colour"/> changes.</summary>
        public event EventHandler ColourChanged;

        /// <summary>The colour shown by the swatch.</summary>
        public Color Colour
        {
            get => _colour;
            set
            {
                if (_colour == value) return;
                _colour = value;
                BackColor = value;
                ColourChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
