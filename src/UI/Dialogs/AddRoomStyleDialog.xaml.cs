/*
 * Collects a room hatch style from the user: name, hatch pattern, opacity, pattern scale and
 * rotation. The fields start blank for a new style or are prefilled from an existing one. On load
 * it fills the pattern list from the active Rhino document, then prefills the fields when editing.
 * After the dialog returns true, the caller reads the result through the public properties. These
 * are computed from the controls on each read, with text parsed and degrees converted as needed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using XPlanner.Model;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;

namespace XPlanner.UI.Dialogs
{
    public partial class AddRoomStyleDialog : Window
    {
        /// <summary>
        /// Null when adding a style. When set, the load handler prefills the fields and relabels
        /// the title and main button for editing.
        /// </summary>
        private readonly RoomHatchStyle _editingStyle;

        public string StyleName => NameInput.Text?.Trim();
        /// <summary>
        /// Returns the document pattern index of the chosen item, falling back to 0 (the Solid
        /// entry) when nothing is selected.
        /// </summary>
        public int SelectedHatchPatternIndex => (HatchPatternCombo.SelectedItem as HatchPatternItem)?.Index ?? 0;
        /// <summary>
        /// Hides Window.Opacity, so code holding this dialog type gets the slider value as a whole
        /// percentage rather than the window's own opacity.
        /// </summary>
        public new int Opacity => (int)OpacitySlider.Value;
        /// <summary>
        /// Unparseable, zero or negative text falls back to 1.0, so "0" yields 1.0 while "2.5"
        /// yields 2.5. Parsing follows the current culture.
        /// </summary>
        public double PatternScaleValue => double.TryParse(PatternScaleInput.Text, out var v) && v > 0 ? v : 1.0;
        /// <summary>
        /// The box holds degrees, which are converted here to radians: "90" gives about 1.5708, and
        /// unparseable text gives 0.
        /// </summary>
        public double PatternRotationValue => double.TryParse(PatternRotationInput.Text, out var v) ? v * Math.PI / 180.0 : 0.0;

        private readonly List<HatchPatternItem> _hatchItems = new List<HatchPatternItem>();

        public AddRoomStyleDialog() : this(null) { }

        public AddRoomStyleDialog(RoomHatchStyle editingStyle)
        {
            _editingStyle = editingStyle;
            InitializeComponent();

            // Pattern loading waits for Loaded. PopulateFromStyle has to run after it because it
            // matches the style's pattern index against the filled item list.
            Loaded += (s, e) =>
            {
                LoadHatchPatterns();
                if (_editingStyle != null)
                {
                    PopulateFromStyle(_editingStyle);
                    if (FindName("TitleText") is System.Windows.Controls.TextBlock tb) tb.Text = "Edit Room Style";
                    if (FindName("AddButton") is System.Windows.Controls.Button btn) btn.Content = "Save";
                }
            };
        }

        private void PopulateFromStyle(RoomHatchStyle style)
        {
            NameInput.Text = style.Name;
            OpacitySlider.Value = style.Opacity;
            PatternScaleInput.Text = style.PatternScale.ToString();
            // Converts the stored radians back to degrees with at most six decimals, the inverse
            // of PatternRotationValue.
            PatternRotationInput.Text = (style.PatternRotation * 180.0 / Math.PI).ToString("0.######");
            // Selects the combo entry whose pattern index matches. If none matches, the Solid
            // selection made during loading stays.
            for (int i = 0; i < _hatchItems.Count; i++)
            {
                if (_hatchItems[i].Index == style.HatchPatternIndex)
                { HatchPatternCombo.SelectedIndex = i; break; }
            }
        }

        private void LoadHatchPatterns()
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;

                // 内置实体选项（Index = 0）
                _hatchItems.Add(new HatchPatternItem
                {
                    Index = 0,
                    Name = "Solid"
                });

                if (doc != null)
                {
                    var patterns = doc.HatchPatterns;
                    for (int i = 0; i < patterns.Count; i++)
                    {
                        var p = patterns[i];
                        if (p == null || p.IsDeleted) continue;
                        // 跳过 Index 0（默认 Solid 填充），已在上面添加
                        if (p.Index == 0) continue;

                        _hatchItems.Add(new HatchPatternItem
                        {
                            Index = p.Index,
                            Name = p.Name
                        });
                    }
                }

                // The list is bound directly and shows Name. The first entry is the Solid item
                // added above, which is why SelectedIndex 0 means Solid.
                HatchPatternCombo.ItemsSource = _hatchItems;
                HatchPatternCombo.DisplayMemberPath = "Name";
                HatchPatternCombo.SelectedIndex = 0;

                // 初始状态：如果默认选中 Solid，禁用图案相关参数
                UpdatePatternFieldsEnabled(true);

                // Attached after the initial selection, so later changes toggle the scale and
                // rotation boxes, including the change PopulateFromStyle makes. The boxes are
                // enabled for any pattern other than index 0.
                HatchPatternCombo.SelectionChanged += (s, e) =>
                {
                    var selected = HatchPatternCombo.SelectedItem as HatchPatternItem;
                    bool isSolid = selected != null && selected.Index == 0;
                    UpdatePatternFieldsEnabled(isSolid);
                };
            }
            catch (Exception ex)
            {
                // A failure is only reported on the Rhino command line, and the dialog keeps
                // whatever items were added before it.
                RhinoApp.WriteLine("[XPlanner] LoadHatchPatterns error: " + ex.Message);
            }
        }

        /// <summary>
        /// 当选中 Solid 填充时，禁用缩放比例和旋转角度输入框
        /// </summary>
        private void UpdatePatternFieldsEnabled(bool isSolid)
        {
            PatternScaleInput.IsEnabled = !isSolid;
            PatternRotationInput.IsEnabled = !isSolid;

            // 视觉灰度提示
            PatternScaleInput.Opacity = isSolid ? 0.4 : 1.0;
            PatternRotationInput.Opacity = isSolid ? 0.4 : 1.0;
        }

        private void OpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Guards against the label being null if the slider raises ValueChanged before the
            // label exists during InitializeComponent.
            if (OpacityLabel != null)
                OpacityLabel.Text = $"{(int)e.NewValue}%";
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // StyleName is trimmed, so a name made only of spaces is rejected and the dialog stays
            // open.
            if (string.IsNullOrWhiteSpace(StyleName))
            {
                MessageBox.Show("Please enter a style name.", "Missing Name", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Setting DialogResult on a dialog shown with ShowDialog closes it and returns true to
            // the caller.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a single click starts a drag, so a double-click on the title bar does nothing
            // here.
            if (e.ClickCount == 1)
                DragMove();
        }

        /// <summary>
        /// 辅助内部类
        /// </summary>
        private class HatchPatternItem
        {
            public int Index { get; set; }
            public string Name { get; set; }

            /// <summary>
            /// Lets the combo still show the name if DisplayMemberPath is not applied.
            /// </summary>
            public override string ToString() => Name;
        }
    }
}
