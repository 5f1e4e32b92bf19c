/*
 * Modal WPF window that edits the program name, color, tag style and hatch style of one or more
 * rooms. The constructor fills the three combo boxes, then reads the rooms to find fields whose
 * values differ and shows <Multiple> placeholders for them, then wires events and places the
 * window near the cursor. Name and color edits collect in fields until Apply, which checks the
 * name, writes name, color and tag style to the first room only, matches the name against the
 * program library, and records the choices in result properties. Cancel writes the color captured
 * at open back to the first room when the colors matched.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using XPlanner.Model;
using XPlanner.UI.Controls;
using XPlanner.UI.ViewModels;
using Point = System.Drawing.Point;

namespace XPlanner.UI.Dialogs
{
    public partial class RoomEditorDialog : Window
    {
        /// <summary>
        /// Color of the first room's program when the dialog opened; Cancel writes it back when the
        /// rooms' colors matched.
        /// </summary>
        private System.Drawing.Color _originalColor;
        /// <summary>
        /// Color that Apply will write; the swatch, the quick color buttons and library picks
        /// update it, and it starts as the first room's color even when colors differ.
        /// </summary>
        private System.Drawing.Color _pendingColor;
        /// <summary>
        /// May be null; then the name combo has no items and Apply skips library syncing.
        /// </summary>
        private ProgramLibraryViewModel _library;
        /// <summary>
        /// One wrapper per node of the library's flat list, in that order; also the items source of
        /// the name combo.
        /// </summary>
        private List<ProgramComboItem> _programItems;
        /// <summary>
        /// Set while InitializeFromRooms selects the matching library item, so
        /// RoomNameCombo_SelectionChanged does not treat that as a user pick and overwrite the
        /// pending color.
        /// </summary>
        private bool _suppressSelectionChanged;

        // Multi-room support: all rooms being edited
        private List<Room> _allRooms;

        // Track which fields had mixed values
        private bool _isMultipleName;
        /// <summary>
        /// True only when more than one room is given and their program colors differ by ARGB
        /// value.
        /// </summary>
        private bool _isMultipleColor;
        /// <summary>
        /// True when the rooms' effective tag style choices differ; a &lt;Multiple&gt; item with no
        /// choice then sits at index 0 of the tag combo.
        /// </summary>
        private bool _isMultipleTagStyle;
        /// <summary>
        /// True when the rooms' hatch override Ids differ, with no override counted as its own
        /// value.
        /// </summary>
        private bool _isMultipleHatchStyle;
        /// <summary>
        /// Set only when a library item is selected in the name combo after initialization; Apply
        /// catches typed text by comparing it with the placeholder.
        /// </summary>
        private bool _nameUserEdited;
        /// <summary>
        /// Set by the swatch, the quick color buttons and library picks; lets Apply write the color
        /// even when the rooms started with mixed colors.
        /// </summary>
        private bool _colorUserEdited;
        /// <summary>
        /// Preset applied to a tag when the user picks &lt;Use Global&gt;.
        /// </summary>
        private TagStylePreset _globalPreset;
        /// <summary>
        /// Custom hatch styles listed after the built-in presets; not null after construction.
        /// </summary>
        private List<RoomHatchStyle> _availableHatchStyles;

        // ── Results ──

        /// <summary>
        /// The room being edited (for single-room compat).
        /// </summary>
        public Room EditedRoom { get; private set; }

        /// <summary>
        /// True only after Apply completes without an exception; Cancel and the close button set it
        /// false.
        /// </summary>
        public bool WasApplied { get; private set; }

        /// <summary>
        /// Library node matched or created by SyncWithLibrary; stays null when Apply changed
        /// neither name nor color or when there is no library.
        /// </summary>
        public ProgramNodeViewModel MatchedLibraryNode { get; private set; }

        /// <summary>
        /// The tag style choice after dialog closes. Null if user didn't change it.
        /// </summary>
        public TagStyleDialogChoice? SelectedTagStyleChoice { get; private set; }

        /// <summary>
        /// Whether the name field was actually edited (not &lt;Multiple&gt;).
        /// </summary>
        public bool WasNameChanged { get; private set; }

        /// <summary>
        /// Whether the color was actually edited.
        /// </summary>
        public bool WasColorChanged { get; private set; }

        /// <summary>
        /// The hatch style choice after dialog closes. Null if user didn't change it.
        /// </summary>
        public HatchStyleDialogChoice SelectedHatchStyleChoice { get; private set; }

        /// <summary>
        /// Wraps the single room in a list and uses the NameAndArea global preset and no custom
        /// hatch styles.
        /// </summary>
        public RoomEditorDialog(Room room, ProgramLibraryViewModel library = null, int roomCount = 1)
            : this(new List<Room> { room }, library, TagStylePreset.NameAndArea)
        {
        }

        /// <summary>
        /// Multi-room constructor. Handles mixed values across rooms.
        /// </summary>
        public RoomEditorDialog(List<Room> rooms, ProgramLibraryViewModel library = null, TagStylePreset globalPreset = TagStylePreset.NameAndArea, List<RoomHatchStyle> availableHatchStyles = null)
        {
            // Must run first so the named controls exist before the populate and initialize calls
            // use them.
            InitializeComponent();

            // The first room drives every displayed value, so an empty list cannot be shown.
            if (rooms == null || rooms.Count == 0)
                throw new ArgumentException("At least one room is required.", nameof(rooms));

            _allRooms = rooms;
            EditedRoom = rooms[0]; // For single-room compat, EditedRoom is the first room
            _library = library;
            _globalPreset = globalPreset;
            // An empty list lets the hatch combo loop run without a null check when no custom
            // styles are passed.
            _availableHatchStyles = availableHatchStyles ?? new List<RoomHatchStyle>();

            // Order matters: the combos must hold their items before InitializeFromRooms selects
            // entries or inserts placeholders at index 0, and handlers are attached afterwards, so
            // setting the swatch during initialization cannot reach the ColourChanged handler.
            PopulateProgramCombo();
            PopulateTagStyleCombo();
            PopulateHatchStyleCombo();
            InitializeFromRooms(rooms);
            SetupEventHandlers();
            PositionNearMouse();
        }

        private void PopulateProgramCombo()
        {
            _programItems = new List<ProgramComboItem>();

            if (_library != null)
            {
                // Items keep the library's flat order; each wrapper exposes depth-based
                // indentation for display.
                foreach (var node in _library.GetFlatList())
                {
                    _programItems.Add(new ProgramComboItem(node));
                }
            }

            RoomNameCombo.ItemsSource = _programItems;
        }

        private void PopulateTagStyleCombo()
        {
            // Index 0 is <Use Global> until InitializeFromRooms may insert a <Multiple>
            // placeholder ahead of it; SelectTagStyleChoice falls back to index 0.
            TagStyleCombo.Items.Clear();
            TagStyleCombo.Items.Add(new TagStyleComboItem(TagStyleDialogChoice.UseGlobal, "<Use Global>"));
            TagStyleCombo.Items.Add(new TagStyleComboItem(TagStyleDialogChoice.None, "<None>"));
            TagStyleCombo.Items.Add(new TagStyleComboItem(TagStyleDialogChoice.NameOnly, "Name Only"));
            TagStyleCombo.Items.Add(new TagStyleComboItem(TagStyleDialogChoice.NameAndArea, "Name + Area"));
            TagStyleCombo.Items.Add(new TagStyleComboItem(TagStyleDialogChoice.NameAreaAndProgram, "Name + Area + Program Area"));
        }

        private void PopulateHatchStyleCombo()
        {
            // A null style marks the <Use Global> entry; SelectHatchStyleChoice relies on it being
            // at index 0 when no placeholder is inserted.
            HatchStyleCombo.Items.Clear();
            // Default: "Use Global"
            HatchStyleCombo.Items.Add(new HatchStyleComboItem(null, "<Use Global>"));
            
            // Built-in presets
            foreach (var preset in RoomHatchStyle.BuiltInPresets)
            {
                HatchStyleCombo.Items.Add(new HatchStyleComboItem(preset, preset.Name));
            }
            
            // Custom styles from available list
            foreach (var customStyle in _availableHatchStyles)
            {
                HatchStyleCombo.Items.Add(new HatchStyleComboItem(customStyle, customStyle.Name));
            }
        }

        /// <summary>
        /// Initialize dialog state from one or more rooms.
        /// When rooms differ, show "&lt;Multiple&gt;" placeholders.
        /// </summary>
        private void InitializeFromRooms(List<Room> rooms)
        {
            // Selecting the matching library item below raises SelectionChanged; this flag keeps
            // that from marking the name and color as edited.
            _suppressSelectionChanged = true;

            // Names compare without regard to case, with null read as empty, so Office and office
            // count as one value; colors compare by their ARGB integer.
            var primary = rooms[0];

            // ── Detect mixed values ──
            _isMultipleName = rooms.Count > 1 &&
                rooms.Select(r => r.Program.Name ?? "").Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;

            _isMultipleColor = rooms.Count > 1 &&
                rooms.Select(r => r.Program.Color.ToArgb()).Distinct().Count() > 1;

            // For tag style, compare effective choices (UseGlobal vs specific)
            _isMultipleTagStyle = false;
            if (rooms.Count > 1)
            {
                // Each room maps to UseGlobal or a specific preset through GetEffectiveChoice; for
                // example, a room with no tag and a room whose style is not overwritten both give
                // UseGlobal and count as one value.
                var choices = rooms.Select(r => GetEffectiveChoice(r)).Distinct().ToList();
                _isMultipleTagStyle = choices.Count > 1;
            }

            // ── Populate ComboBox ──
            if (_isMultipleName)
            {
                // This is text on the editable combo, not a real item; Apply treats this exact
                // text as no name change.
                RoomNameCombo.Text = "<Multiple>";
                RoomNameCombo.IsEnabled = true;
            }
            else
            {
                // Case-insensitive match against library names; with no match the combo only shows
                // the text.
                var matchedNode = _programItems.FirstOrDefault(p =>
                    string.Equals(p.Node.Name, primary.Program.Name, StringComparison.OrdinalIgnoreCase));
                if (matchedNode != null)
                    RoomNameCombo.SelectedItem = matchedNode;

                // A null name displays as Unnamed Room, and Apply then writes that text as the
                // name unless the user edits it.
                RoomNameCombo.Text = primary.Program.Name ?? "Unnamed Room";
            }

            // Cleared here, so later selection changes come from the user.
            _suppressSelectionChanged = false;

            // ── Room count indicator ──
            RoomCountDisplay.Text = rooms.Count == 1
                ? "1 room selected"
                : $"{rooms.Count} rooms selected";

            // ── Color ──
            if (_isMultipleColor)
            {
                _originalColor = primary.Program.Color;
                _pendingColor = primary.Program.Color;
                // Light gray signals mixed colors; the pending color still holds the first room's
                // color and is written only if a color is picked.
                GHSwatch.GHColour = System.Drawing.Color.LightGray;
                CurrentColorText.Text = "<Multiple>";
            }
            else
            {
                _originalColor = primary.Program.Color;
                _pendingColor = primary.Program.Color;
                GHSwatch.GHColour = primary.Program.Color;
                // Hex RGB without alpha; for example, R=255, G=128, B=0 gives #FF8000.
                CurrentColorText.Text = $"#{primary.Program.Color.R:X2}{primary.Program.Color.G:X2}{primary.Program.Color.B:X2}";
            }

            // ── Tag style ──
            if (_isMultipleTagStyle)
            {
                // Insert a placeholder at index 0
                TagStyleCombo.Items.Insert(0, new TagStyleComboItem(null, "<Multiple>"));
                // The placeholder has a null Choice, so leaving it selected makes Apply pass null
                // and leave the tag style untouched.
                TagStyleCombo.SelectedIndex = 0;
            }
            else
            {
                var effective = GetEffectiveChoice(primary);
                SelectTagStyleChoice(effective);
            }

            // ── Hatch style ──
            _isMultipleHatchStyle = false;
            if (rooms.Count > 1)
            {
                // A room without an override gives null, so a mix of overridden and non-overridden
                // rooms counts as different.
                var hatchChoices = rooms.Select(r => r.HatchStyleOverride?.Id).Distinct().ToList();
                _isMultipleHatchStyle = hatchChoices.Count > 1;
            }
            
            if (_isMultipleHatchStyle)
            {
                // IsPlaceholder tells this null-style item apart from <Use Global>, which also has
                // a null style.
                HatchStyleCombo.Items.Insert(0, new HatchStyleComboItem(null, "<Multiple>") { IsPlaceholder = true });
                HatchStyleCombo.SelectedIndex = 0;
            }
            else
            {
                SelectHatchStyleChoice(primary.HatchStyleOverride);
            }

            // Cleared last so that nothing done during initialization counts as a user edit.
            _nameUserEdited = false;
            _colorUserEdited = false;
        }

        /// <summary>
        /// Maps a room's tag state to a combo choice: a missing tag or style, a style not marked
        /// overwritten, or an unknown preset all read as UseGlobal.
        /// </summary>
        private static TagStyleDialogChoice GetEffectiveChoice(Room room)
        {
            var style = room.RoomTag?.Style;
            if (style == null)
                return TagStyleDialogChoice.UseGlobal;

            if (!style.IsTagStyleOverwritten)
                return TagStyleDialogChoice.UseGlobal;

            switch (style.OverriddenPreset)
            {
                case TagStylePreset.None:
                    return TagStyleDialogChoice.None;
                case TagStylePreset.NameOnly:
                    return TagStyleDialogChoice.NameOnly;
                case TagStylePreset.NameAndArea:
                    return TagStyleDialogChoice.NameAndArea;
                case TagStylePreset.NameAreaAndProgram:
                    return TagStyleDialogChoice.NameAreaAndProgram;
                default:
                    return TagStyleDialogChoice.UseGlobal;
            }
        }

        /// <summary>
        /// Selects the first item whose Choice equals the value; with no match it selects index 0.
        /// </summary>
        private void SelectTagStyleChoice(TagStyleDialogChoice choice)
        {
            foreach (var item in TagStyleCombo.Items)
            {
                if (item is TagStyleComboItem tgsItem && tgsItem.Choice == choice)
                {
                    TagStyleCombo.SelectedItem = item;
                    return;
                }
            }
            TagStyleCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Matches by Id rather than by reference, so a style object with the same Id still selects
        /// the right item; a null or unknown override selects index 0, which is &lt;Use Global&gt;
        /// when no placeholder was inserted.
        /// </summary>
        private void SelectHatchStyleChoice(RoomHatchStyle overrideStyle)
        {
            if (overrideStyle == null)
            {
                HatchStyleCombo.SelectedIndex = 0; // "Use Global"
                return;
            }
            
            // Find the matching item by ID
            foreach (var item in HatchStyleCombo.Items)
            {
                if (item is HatchStyleComboItem hatchItem && hatchItem.Style?.Id == overrideStyle.Id)
                {
                    HatchStyleCombo.SelectedItem = item;
                    return;
                }
            }
            HatchStyleCombo.SelectedIndex = 0; // Fallback to "Use Global"
        }

        private void SetupEventHandlers()
        {
            // A left-button press anywhere on the window background starts a drag, because
            // DragMove requires the left button to be down.
            MouseDown += (s, e) =>
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                    this.DragMove();
            };

            // Swatch edits only update the pending state; nothing reaches the room until Apply.
            GHSwatch.ColourChanged += (s, color) =>
            {
                _pendingColor = color;
                _colorUserEdited = true;
                CurrentColorText.Text = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
            };

            KeyDown += OnKeyDown;
        }

        private void PositionNearMouse()
        {
            // WPF positions are in device-independent units of 1/96 inch, while the mouse and
            // screen bounds come in physical pixels, so each value is divided by the desktop DPI
            // scale.
            double dpiScaleX = 1.0, dpiScaleY = 1.0;
            using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                dpiScaleX = g.DpiX / 96.0;
                dpiScaleY = g.DpiY / 96.0;
            }

            var mousePos = System.Windows.Forms.Control.MousePosition;
            // Offset 12 units right and down; for example, at 144 DPI the scale is 1.5, so a
            // cursor at pixel (1500, 900) gives (1012, 612).
            double x = mousePos.X / dpiScaleX + 12;
            double y = mousePos.Y / dpiScaleY + 12;

            var screen = System.Windows.Forms.Screen.FromPoint(mousePos);
            double screenRight = screen.WorkingArea.Right / dpiScaleX;
            double screenBottom = screen.WorkingArea.Bottom / dpiScaleY;
            double screenLeft = screen.WorkingArea.Left / dpiScaleX;
            double screenTop = screen.WorkingArea.Top / dpiScaleY;

            // Clamp into the working area with an 8 unit margin; for example, with screenRight
            // 1280 and Width 400, x moves from 1012 to 872. The left and top checks run last, so
            // they win on a screen smaller than the window.
            if (x + Width > screenRight) x = screenRight - Width - 8;
            if (y + Height > screenBottom) y = screenBottom - Height - 8;
            if (x < screenLeft) x = screenLeft + 8;
            if (y < screenTop) y = screenTop + 8;

            Left = x;
            Top = y;
        }

        /// <summary>
        /// Escape cancels; Enter applies unless a dropdown is open, so Enter can first confirm a
        /// combo selection.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Cancel_Click(sender, e);
            }
            else if (e.Key == Key.Enter)
            {
                // If a ComboBox dropdown is open, don't close
                if (RoomNameCombo.IsDropDownOpen || TagStyleCombo.IsDropDownOpen || HatchStyleCombo.IsDropDownOpen)
                {
                    return;
                }

                e.Handled = true;
                Apply_Click(sender, e);
            }
        }

        private void RoomNameCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressSelectionChanged)
                return;

            // Only a real library item counts as a pick, and picking one also adopts that node's
            // library color, replacing any earlier color choice.
            if (RoomNameCombo.SelectedItem is ProgramComboItem progItem)
            {
                _nameUserEdited = true;
                var color = progItem.Node.DrawingColor;
                _pendingColor = color;
                _colorUserEdited = true;
                GHSwatch.GHColour = color;
                CurrentColorText.Text = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
            }
        }

        private void QuickColor_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds a color string parsed by WPF's ColorConverter; the text shows
            // that string as given rather than reformatted.
            if (sender is Button btn && btn.Tag is string colorHex)
            {
                var mediaColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colorHex);
                // Alpha is copied too, so an #AARRGGBB tag keeps its transparency.
                var drawingColor = System.Drawing.Color.FromArgb(mediaColor.A, mediaColor.R, mediaColor.G, mediaColor.B);
                _pendingColor = drawingColor;
                _colorUserEdited = true;
                GHSwatch.GHColour = drawingColor;
                CurrentColorText.Text = colorHex;
            }
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The combo's Text, not its selected item, supplies the name, so a typed name
                // works without a library match.
                var name = RoomNameCombo.Text?.Trim();

                // Determine what the user intends.
                // If the combo still shows "<Multiple>" and user never edited,
                // skip name update. Otherwise, validate and apply.
                bool shouldUpdateName = !_isMultipleName || _nameUserEdited || name != "<Multiple>";
                // With mixed colors, the first room's color sits in the pending value, so it is
                // written only after an explicit color pick.
                bool shouldUpdateColor = !_isMultipleColor || _colorUserEdited;

                // Runs before the placeholder check so that an emptied combo is rejected and the
                // dialog stays open.
                if (shouldUpdateName && string.IsNullOrWhiteSpace(name))
                {
                    MessageBox.Show("Room name cannot be empty.", "Validation Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    RoomNameCombo.Focus();
                    return;
                }

                // Any name equal to the placeholder text is dropped here, so <Multiple> never
                // becomes a room name.
                if (shouldUpdateName && name == "<Multiple>")
                {
                    shouldUpdateName = false;
                }

                // Store tag style choice
                TagStyleDialogChoice? tagStyleChoice = null;
                // A placeholder has no Choice, which leaves the result null.
                if (TagStyleCombo.SelectedItem is TagStyleComboItem tgsItem && tgsItem.Choice.HasValue)
                    tagStyleChoice = tgsItem.Choice.Value;

                SelectedTagStyleChoice = tagStyleChoice;
                
                // Store hatch style choice
                if (HatchStyleCombo.SelectedItem is HatchStyleComboItem hatchItem && !hatchItem.IsPlaceholder)
                    SelectedHatchStyleChoice = new HatchStyleDialogChoice { Style = hatchItem.Style };

                // Apply changes to EditedRoom
                if (shouldUpdateName)
                    EditedRoom.Program.Name = name;

                // Name and color go only to the first room's program, and they are written before
                // syncing, so SyncWithLibrary sees the new values on the room.
                if (shouldUpdateColor)
                    EditedRoom.Program.Color = _pendingColor;

                // When only one field changes, the room's current value fills the other; for
                // example, a color-only edit looks up the library by the existing name and pushes
                // the new color to that node.
                if (shouldUpdateName || shouldUpdateColor)
                    SyncWithLibrary(
                        shouldUpdateName ? name : EditedRoom.Program.Name,
                        shouldUpdateColor ? _pendingColor : EditedRoom.Program.Color);

                // Apply tag style to EditedRoom
                ApplyTagStyleToRoom(EditedRoom, tagStyleChoice, _globalPreset);

                // Refresh tag with new name/color/style
                EditedRoom.RefreshTag();

                // The flags report what was written; a name left as the placeholder reports false.
                WasNameChanged = shouldUpdateName;
                WasColorChanged = shouldUpdateColor;
                WasApplied = true;

                // ShowEditor checks this result together with WasApplied.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Any failure leaves the dialog open for another try; changes written before the
                // failure stay on the room.
                MessageBox.Show($"Error applying changes: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Apply tag style choice to a room.
        /// </summary>
        internal static void ApplyTagStyleToRoom(Room room, TagStyleDialogChoice? choice, TagStylePreset globalPreset = TagStylePreset.NameAndArea)
        {
            // A null choice, which comes from a placeholder, or a room without a tag style leaves
            // the tag as it is.
            if (!choice.HasValue || room.RoomTag?.Style == null)
                return;

            var style = room.RoomTag.Style;

            if (choice == TagStyleDialogChoice.UseGlobal)
            {
                // UseGlobal clears the override flag and reapplies the global preset;
                // OverriddenPreset keeps its old value, but GetEffectiveChoice ignores it while
                // the flag is off.
                style.IsTagStyleOverwritten = false;
                style.ApplyPreset(globalPreset);
            }
            else
            {
                style.IsTagStyleOverwritten = true;
                var preset = ChoiceToPreset(choice.Value);
                style.OverriddenPreset = preset;
                style.ApplyPreset(preset);
            }
        }

        /// <summary>
        /// Reverses the specific cases of GetEffectiveChoice; UseGlobal and unknown values fall to
        /// NameAndArea, though ApplyTagStyleToRoom handles UseGlobal before calling this.
        /// </summary>
        internal static TagStylePreset ChoiceToPreset(TagStyleDialogChoice choice)
        {
            switch (choice)
            {
                case TagStyleDialogChoice.None:
                    return TagStylePreset.None;
                case TagStyleDialogChoice.NameOnly:
                    return TagStylePreset.NameOnly;
                case TagStyleDialogChoice.NameAndArea:
                    return TagStylePreset.NameAndArea;
                case TagStyleDialogChoice.NameAreaAndProgram:
                    return TagStylePreset.NameAreaAndProgram;
                default:
                    return TagStylePreset.NameAndArea;
            }
        }

        /// <summary>
        /// Matches a library node by name without regard to case; a match gets the room's color and
        /// lends its id, department, subdepartment and net area to the room's program, while no
        /// match creates a new root node with the name and color and clears the department fields.
        /// </summary>
        private void SyncWithLibrary(string name, System.Drawing.Color color)
        {
            if (_library == null)
                return;

            var libraryNode = _library.GetFlatList().FirstOrDefault(n =>
                string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));

            if (libraryNode != null)
            {
                // The ARGB comparison skips the setter when the color is unchanged.
                if (libraryNode.DrawingColor.ToArgb() != color.ToArgb())
                    libraryNode.DrawingColor = color;

                MatchedLibraryNode = libraryNode;

                EditedRoom.Program.UniqueId = libraryNode.UniqueId;
                EditedRoom.Program.Department = libraryNode.GetDepartment();
                EditedRoom.Program.SubDepartment = libraryNode.GetSubDepartment();
                EditedRoom.Program.NetArea = libraryNode.NetArea;
            }
            else
            {
                // A null parent together with the add to RootNodes makes the node top-level;
                // NetArea is not copied here, so the program keeps its previous value.
                var newNode = new ProgramNodeViewModel(_library, null)
                {
                    Name = name,
                    DrawingColor = color
                };
                _library.RootNodes.Add(newNode);
                _library.NotifyChanged();

                MatchedLibraryNode = newNode;

                EditedRoom.Program.UniqueId = newNode.UniqueId;
                EditedRoom.Program.Department = "";
                EditedRoom.Program.SubDepartment = "";
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // With mixed colors no single original applies, so no color is restored.
            if (!_isMultipleColor)
                EditedRoom.Program.Color = _originalColor;

            WasApplied = false;
            DialogResult = false;
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Cancel_Click(sender, e);
        }

        /// <summary>
        /// Single-room helper: returns the same Room instance, changed in place, when applied, and
        /// null when cancelled or closed any other way.
        /// </summary>
        public static Room ShowEditor(Room room, ProgramLibraryViewModel library = null, int roomCount = 1)
        {
            var dialog = new RoomEditorDialog(room, library, roomCount);
            bool? result = dialog.ShowDialog();

            if (result == true && dialog.WasApplied)
                return dialog.EditedRoom;

            return null;
        }
    }

    /// <summary>
    /// Item for the tag combo; a null Choice marks the &lt;Multiple&gt; placeholder.
    /// </summary>
    internal class TagStyleComboItem
    {
        public TagStyleDialogChoice? Choice { get; }
        public string DisplayName { get; }

        public TagStyleComboItem(TagStyleDialogChoice? choice, string displayName)
        {
            Choice = choice;
            DisplayName = displayName;
        }

        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// A wrapper, so a null Style can mean &lt;Use Global&gt; while a null wrapper means the choice
    /// was left unset.
    /// </summary>
    public class HatchStyleDialogChoice
    {
        public RoomHatchStyle Style { get; set; }
    }

    internal class HatchStyleComboItem
    {
        public RoomHatchStyle Style { get; }
        public string DisplayName { get; }
        public bool IsPlaceholder { get; set; } // For "<Multiple>" placeholder
        
        public HatchStyleComboItem(RoomHatchStyle style, string displayName)
        {
            Style = style;
            DisplayName = displayName;
        }
        
        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// Wraps a library node for the name combo and exposes display values taken from the node.
    /// </summary>
    internal class ProgramComboItem : INotifyPropertyChanged
    {
        public ProgramNodeViewModel Node { get; }
        public event PropertyChangedEventHandler PropertyChanged;

        public ProgramComboItem(ProgramNodeViewModel node)
        {
            Node = node;
        }

        public string DisplayName => Node.Name;
        public string Prefix => Node.DepthPrefix;
        /// <summary>
        /// 16 units of left indent per depth level; for example, depth 2 gives a 32 unit margin.
        /// </summary>
        public System.Windows.Thickness IndentMargin => new System.Windows.Thickness(Node.Depth * 16, 0, 0, 0);
        /// <summary>
        /// Depths 0 and 1 count as groups.
        /// </summary>
        public bool IsGroup => Node.Depth < 2;
        public SolidColorBrush WpfBrush => Node.WpfBrush;

        /// <summary>
        /// Returns the node name, the text an editable combo can show for a selected item.
        /// </summary>
        public override string ToString() => Node.Name;
    }
}
