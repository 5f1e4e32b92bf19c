/*
 * Hosts a Grasshopper WinForms colour swatch inside WPF through WinFormsHost and mirrors its
 * colour in the two-way bindable GHColour property. When the user edits the swatch, it sets
 * GHColour and raises ColourChanged. When GHColour is set from outside, the colour is pushed into
 * the swatch and ColorDisplay is painted with its WPF equivalent.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Grasshopper.GUI;
using Color = System.Drawing.Color;

namespace XPlanner.UI.Controls
{
    public partial class GHColorSwatchControl : UserControl
    {
        private GH_ColourSwatchControl _swatch;

        public event EventHandler<Color> ColourChanged;

        /// <summary>
        /// The LightBlue default does not run OnGHColourChanged, so ColorDisplay stays unpainted
        /// until a value is assigned.
        /// </summary>
        public static readonly DependencyProperty GHColourProperty =
            DependencyProperty.Register("GHColour", typeof(Color), typeof(GHColorSwatchControl),
                new FrameworkPropertyMetadata(Color.LightBlue,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnGHColourChanged));

        public Color GHColour
        {
            get => (Color)GetValue(GHColourProperty);
            set => SetValue(GHColourProperty, value);
        }

        public GHColorSwatchControl()
        {
            InitializeComponent();

            _swatch = new GH_ColourSwatchControl();
            WinFormsHost.Child = _swatch;

            _swatch.ColourChanged += (s, e) =>
            {
                GHColour = _swatch.Colour;
                ColourChanged?.Invoke(this, _swatch.Colour);
            };
        }

        private static void OnGHColourChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is GHColorSwatchControl ctrl && e.NewValue is Color color)
            {
                // Empty colours are ignored, leaving the swatch and ColorDisplay unchanged.
                if (!color.IsEmpty)
                {
                    ctrl._swatch.Colour = color;
                    // Copies the alpha, red, green and blue channels one to one from
                    // System.Drawing to System.Windows.Media.
                    var mediaColor = System.Windows.Media.Color.FromArgb(
                        color.A, color.R, color.G, color.B);
                    ctrl.ColorDisplay.Background = new SolidColorBrush(mediaColor);
                }
            }
        }
    }
}
