/*
 * Collects floor-layer tag settings in a WinForms dialog and returns them as a FloorLayersOptions
 * object. The caller passes parameter, material and unit choices plus any saved options. The
 * constructor builds the controls, fills the lists and restores the saved options, then runs the
 * two enable handlers once so the controls match that state. On Update, OnUpdate checks the inputs
 * and builds Options; a failed check sets DialogResult to None so the dialog stays open.
 * ConfigureViewport then moves the fields into a scrolling body and the buttons into a bottom bar,
 * and FloorGlyphCheckBox toggles for the user only on glyph clicks or Space.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>Project parameter choice for readable ComboBox display.</summary>
    class FloorLayersParameterChoice
    {
        /// <summary>
        /// Defaults to a type-bound choice: the instance flag is false, so ToString shows "(type)".
        /// </summary>
        public FloorLayersParameterChoice(string name, System.Guid guid) : this(name, guid, false) { }
        public FloorLayersParameterChoice(string name, System.Guid guid, bool instance)
        {
            Name = name;
            Guid = guid;
            IsInstance = instance;
        }
        public string Name { get; private set; }
        public System.Guid Guid { get; private set; }
        public bool IsInstance { get; private set; }
        public override string ToString()
        {
            // Example: a choice named "Finish" with IsInstance true is listed as "Finish
            // (instance)".
            return Name + (IsInstance ? " (instance)" : " (type)");
        }
    }

    /// <summary>Floor material value choice. The Key is persisted; DisplayName is shown in the list.</summary>
    class FloorMaterialParameterChoice
    {
        /// <summary>
        /// SelectMaterial matches Key exactly first and falls back to a case-insensitive Name
        /// match; DisplayName is used only for display.
        /// </summary>
        public FloorMaterialParameterChoice(string key, string name, string displayName)
        {
            Key = key;
            Name = name;
            DisplayName = displayName;
        }
        public string Key { get; private set; }
        public string Name { get; private set; }
        public string DisplayName { get; private set; }
        public override string ToString()
        {
            return DisplayName;
        }
    }

    /// <summary>Length unit choice used for stratum thickness text.</summary>
    class FloorLengthUnitChoice
    {
        /// <summary>
        /// Chains with zero decimals, so selecting this unit resets the Decimals input to 0.
        /// </summary>
        public FloorLengthUnitChoice(string id, string name)
            : this(id, name, 0) { }
        public FloorLengthUnitChoice(string id, string name, int decimals)
        {
            Id = id;
            Name = name;
            DefaultDecimals = decimals;
        }
        public string Id { get; private set; }
        public string Name { get; private set; }
        /// <summary>
        /// Copied into the Decimals input whenever this unit is selected, clamped there to 0..10.
        /// </summary>
        public int DefaultDecimals { get; private set; }
        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>Normalized floor-layer tag options sent from the WinForms dialog.</summary>
    class FloorLayersOptions
    {
        public FloorLayersParameterSource ParameterSource { get; set; }

        /// <summary>Text parameter to receive the generated floor-layer value.</summary>
        public string ParameterName { get; set; }
        /// <summary>
        /// OnUpdate sets this to the Guid in "D" format (hyphenated, no braces) only for an
        /// existing project parameter, and null in the default mode; ApplySavedOptions matches on
        /// it before falling back to ParameterName.
        /// </summary>
        public string TargetParameterGuid { get; set; }
        /// <summary>
        /// True only when an existing project parameter is chosen and that choice is
        /// instance-bound.
        /// </summary>
        public bool TargetParameterIsInstance { get; set; }

        /// <summary>First material parameter. Use a stable builtin key for BIP-only values.</summary>
        public string MaterialInfoParameter1 { get; set; }

        /// <summary>Second material parameter. Use an empty string for none.</summary>
        public string MaterialInfoParameter2 { get; set; }

        /// <summary>Inserted between material descriptions and between materials and thickness.</summary>
        public string Separator { get; set; }

        public bool IncludeThickness { get; set; }
        /// <summary>
        /// OnUpdate maps combo index 1 to Start and any other index to End.
        /// </summary>
        public ThicknessPlacement ThicknessPlacement { get; set; }
        /// <summary>
        /// Comes from the NumericUpDown, so values from the dialog lie in 0..10.
        /// </summary>
        public int DecimalPlaces { get; set; }

        public double UnitFactor { get; set; }
        public string UnitLabel { get; set; }

        /// <summary>When true, the formatter uses Revit file base units rather than LengthUnitId.</summary>
        public bool UseFileUnits { get; set; }
        /// <summary>
        /// Null when no unit is selected; a unit whose Id is null or empty makes UseFileUnits true.
        /// </summary>
        public string LengthUnitId { get; set; }
        public bool IncludeUnitLabel { get; set; }

        /// <summary>Optional batch action.</summary>
        public bool AddTagsInViews { get; set; }

        /// <summary>
        /// Only these two flags default to true; the other flags start false and DecimalPlaces
        /// starts at 0.
        /// </summary>
        public FloorLayersOptions()
        {
            UseFileUnits = true;
            IncludeUnitLabel = true;
        }
    }

    /// <summary>Compact Floor Layers Tags UI separated from geometry traversal logic.</summary>
    class FloorLayersOptionsForm : Form
    {
        /// <summary>
        /// The two radio buttons share a parent, so checking one unchecks the other and raises
        /// CheckedChanged on both.
        /// </summary>
        readonly RadioButton zalnetraParameterRadioButton;
        readonly RadioButton customParameterRadioButton;
        readonly TextBox parameterNameTextBox;
        readonly TextBox separatorTextBox;
        readonly ComboBox customParameterComboBox;
        readonly ComboBox materialInfo1ComboBox;
        readonly ComboBox materialInfo2ComboBox;
        readonly ComboBox thicknessPlacementComboBox;
        readonly ComboBox unitsComboBox;
        readonly NumericUpDown decimalsInput;
        readonly CheckBox includeThicknessCheckBox;
        readonly CheckBox includeUnitLabelCheckBox;
        readonly CheckBox addTagsInViewsCheckBox;
        readonly Label note;
        readonly Panel content;
        /// <summary>
        /// Not readonly because ConfigureViewport assigns it after construction.
        /// </summary>
        Panel actions;
        /// <summary>
        /// Shown in the read-only name box while the default mode is active.
        /// </summary>
        readonly string zalnetraParameterName;

        /// <summary>
        /// Any of the three lists may be null, which leaves its combo box empty except for the
        /// "(None)" entry in the material combos.
        /// </summary>
        public FloorLayersOptionsForm(string zalnetraName, IList<FloorLayersParameterChoice> parameters, IList<FloorMaterialParameterChoice> materials, IList<FloorLengthUnitChoice> units, FloorLayersOptions savedOptions)
        {
            zalnetraParameterName = string.IsNullOrWhiteSpace(zalnetraName) ? "BRIVOTO_FLOOR LAYERS" : zalnetraName;
            ClientSize = new Size(560, 704);
            StartPosition = FormStartPosition.CenterScreen;
            ZalnetraUi.ConfigureToolForm(this, "Floor Layers Tags");
            // Every control is added here first; ConfigureViewport later moves them into a
            // scrolling body.
            content = new Panel { Left = 28, Top = 28, Width = 504, Height = 624, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
            Controls.Add(content);
            var toolTitle = new Label { Text = "Floor Layers Tags", Width = 504, Height = 32, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            content.Controls.Add(toolTitle);
            AddLabel("Parameter mode", 40);
            zalnetraParameterRadioButton = new RadioButton { Left = 148, Top = 40, Width = 356, Height = 24, Text = "Use ZALNETRA tag parameter", Checked = true };
            customParameterRadioButton = new RadioButton { Left = 148, Top = 72, Width = 356, Height = 24, Text = "Use existing project shared parameter" };
            content.Controls.Add(zalnetraParameterRadioButton);
            content.Controls.Add(customParameterRadioButton);
            zalnetraParameterRadioButton.Anchor = customParameterRadioButton.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            AddLabel("Parameter Name", 112);
            parameterNameTextBox = TextInput(112, zalnetraParameterName);
            // Read-only because OnParameterSourceChanged rewrites it from the mode and the
            // selected parameter.
            parameterNameTextBox.ReadOnly = true;
            AddLabel("Project parameter", 152);
            customParameterComboBox = Combo(152);
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    customParameterComboBox.Items.Add(parameter);
                }
            }
            // With an empty list SelectedItem stays null, and OnUpdate then rejects custom mode
            // with "Parameter Required".
            if (customParameterComboBox.Items.Count > 0)
            {
                customParameterComboBox.SelectedIndex = 0;
            }
            AddLabel("Material info 01", 192);
            // Material combos preselect a built-in entry named "Description" or "Comments" when
            // one exists.
            materialInfo1ComboBox = MaterialCombo(192, materials, "Description");
            AddLabel("Material info 02", 232);
            materialInfo2ComboBox = MaterialCombo(232, materials, "Comments");
            AddLabel("Separator", 272);
            separatorTextBox = TextInput(272, " | ");
            includeThicknessCheckBox = Check("Add layer thickness", 312, true);
            AddLabel("Thickness location", 344);
            thicknessPlacementComboBox = Combo(344);
            // Order matters: OnUpdate and ApplySavedOptions read index 0 as End and index 1 as
            // Start.
            thicknessPlacementComboBox.Items.Add("End");
            thicknessPlacementComboBox.Items.Add("Start");
            thicknessPlacementComboBox.SelectedIndex = 0;
            AddLabel("Decimals", 384);
            // NumericUpDown throws when Value falls outside Minimum..Maximum, so every assignment
            // below clamps to 0..10.
            decimalsInput = new NumericUpDown { Left = 148, Top = 388, Width = 356, Minimum = 0, Maximum = 10, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            content.Controls.Add(decimalsInput);
            AddLabel("Units", 424);
            unitsComboBox = Combo(424);
            if (units != null)
            {
                foreach (var unit in units)
                {
                    unitsComboBox.Items.Add(unit);
                }
            }
            // Subscribed before the first selection, so selecting index 0 already applies that
            // unit's default decimals.
            unitsComboBox.SelectedIndexChanged += delegate
            {
                var unit = unitsComboBox.SelectedItem as FloorLengthUnitChoice;
                if (unit != null) decimalsInput.Value = Math.Min(decimalsInput.Maximum, Math.Max(decimalsInput.Minimum, unit.DefaultDecimals));
            };
            if (unitsComboBox.Items.Count > 0)
            {
                unitsComboBox.SelectedIndex = 0;
            }
            includeUnitLabelCheckBox = Check("Add unit label", 464, true);
            addTagsInViewsCheckBox = Check("Add floor tags in selected views", 504, false);
            note = new Label { Top = 544, Width = 504, Height = 56, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            content.Controls.Add(note);
            var update = Button("Update", 312);
            var cancel = Button("Cancel", 412);
            // A button's DialogResult is set on the form before its Click handlers run, so Invalid
            // can reset it to None and keep the dialog open.
            update.DialogResult = DialogResult.OK;
            update.Click += OnUpdate;
            cancel.DialogResult = DialogResult.Cancel;
            AcceptButton = update;
            CancelButton = cancel;
            zalnetraParameterRadioButton.CheckedChanged += OnParameterSourceChanged;
            customParameterRadioButton.CheckedChanged += OnParameterSourceChanged;
            customParameterComboBox.SelectedIndexChanged += OnParameterSourceChanged;
            includeThicknessCheckBox.CheckedChanged += OnIncludeThicknessChanged;
            // Runs before the handler calls below so they act on the restored mode and thickness
            // state.
            ApplySavedOptions(savedOptions);
            // Called directly because restoring a value that equals the default raises no
            // CheckedChanged event.
            OnParameterSourceChanged(this, EventArgs.Empty);
            OnIncludeThicknessChanged(this, EventArgs.Empty);
            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.StyleToolTitle(toolTitle);
            ZalnetraUi.StyleNote(note);
            ZalnetraUi.AddVersionFooter(this, ToolReleaseCatalog.FloorLayersTags);
            // Must run last: it looks up the "versionFooter" control by name, and it moves every
            // control added so far.
            ConfigureViewport(600, update, cancel);
        }

        /// <summary>
        /// Moves every control except the two buttons into a docked body panel of the given height,
        /// and puts the buttons in a bottom-anchored bar so they stay visible while the body
        /// scrolls.
        /// </summary>
        void ConfigureViewport(int bodyHeight, Button first, Button second)
        {
            var body = new Panel { Width = content.Width, Height = bodyHeight, Dock = DockStyle.Top, Margin = Padding.Empty };
            // Copied to an array first because removing children while enumerating
            // content.Controls would change the collection during the loop.
            var controls = new Control[content.Controls.Count];
            content.Controls.CopyTo(controls, 0);
            foreach (var child in controls)
                if (child != first && child != second) { content.Controls.Remove(child); body.Controls.Add(child); }
            // Example: with a 24-pixel footer, Top = 704 - 24 - 60 = 620, 28 pixels from each
            // side.
            actions = new Panel { Left = 28, Width = ClientSize.Width - 56, Height = 32,
                Top = ClientSize.Height - Controls["versionFooter"].Height - 60,
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
            // The buttons keep their Left values of 312 and 412 inside the bar and stay
            // right-anchored as the window resizes.
            first.Top = second.Top = 0; first.Anchor = second.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            content.Controls.Remove(first); content.Controls.Remove(second); actions.Controls.Add(first); actions.Controls.Add(second);
            Controls.Add(actions);
            // Ends the content panel 16 pixels above the button bar; with the example above, 620 -
            // 28 - 16 = 576.
            content.Height = actions.Top - content.Top - 16;
            content.AutoScroll = true; content.Controls.Add(body);
            // Gives a scroll height of 600, so the body scrolls whenever the visible content is
            // shorter than that.
            content.AutoScrollMinSize = new Size(0, bodyHeight);
            MinimumSize = new Size(560, 400);
        }

        public FloorLayersOptions Options { get; private set; }

        void OnIncludeThicknessChanged(object sender, EventArgs e)
        {
            var includeThickness = includeThicknessCheckBox.Checked;
            // The placement, decimals, units and unit-label controls are enabled only while
            // thickness is included.
            thicknessPlacementComboBox.Enabled = decimalsInput.Enabled = unitsComboBox.Enabled = includeUnitLabelCheckBox.Enabled = includeThickness;
        }

        void OnParameterSourceChanged(object sender, EventArgs e)
        {
            var zalnetraMode = zalnetraParameterRadioButton.Checked;
            // Also runs when the combo selection changes, so the name box and note follow the
            // chosen parameter.
            customParameterComboBox.Enabled = !zalnetraMode;
            var selectedParameter = customParameterComboBox.SelectedItem as FloorLayersParameterChoice;
            // In custom mode with no selection, the name box is blank.
            parameterNameTextBox.Text = zalnetraMode ? zalnetraParameterName : (selectedParameter == null ? string.Empty : selectedParameter.Name);
            note.Text = zalnetraMode
                ? "Default mode uses the same shared parameter identity as the packaged ZALNETRA floor tag family."
                : (selectedParameter == null
                    ? "No shared Text or Multiline Text parameter is bound to Floors. Add one in Project Parameters, then reopen this tool."
                    : "Writes to the selected shared Text or Multiline Text parameter. Its current type or instance binding is preserved.");
        }

        /// <summary>
        /// Runs the checks in order and stops at the first failure; Options is assigned only when
        /// all checks pass.
        /// </summary>
        void OnUpdate(object sender, EventArgs e)
        {
            var selectedParameter = customParameterComboBox.SelectedItem as FloorLayersParameterChoice;
            if (!zalnetraParameterRadioButton.Checked && selectedParameter == null)
            {
                Invalid("Parameter Required", "Select an existing shared Text or Multiline Text parameter bound to Floors.");
                return;
            }
            // A separator of spaces only is also rejected.
            if (string.IsNullOrWhiteSpace(separatorTextBox.Text))
            {
                Invalid("Separator Required", "Separator cannot be empty.");
                return;
            }
            var unit = unitsComboBox.SelectedItem as FloorLengthUnitChoice;
            // A unit is required only with thickness on; otherwise a missing unit gives
            // UseFileUnits true and LengthUnitId null.
            if (includeThicknessCheckBox.Checked && unit == null)
            {
                Invalid("Units Required", "Choose file units or a length unit.");
                return;
            }
            Options = new FloorLayersOptions
            {
                ParameterSource = zalnetraParameterRadioButton.Checked ? FloorLayersParameterSource.ZalnetraDefault : FloorLayersParameterSource.ExistingProjectParameter,
                ParameterName = parameterNameTextBox.Text,
                TargetParameterGuid = selectedParameter == null || zalnetraParameterRadioButton.Checked ? null : selectedParameter.Guid.ToString("D"),
                TargetParameterIsInstance = !zalnetraParameterRadioButton.Checked && selectedParameter != null && selectedParameter.IsInstance,
                MaterialInfoParameter1 = MaterialKey(materialInfo1ComboBox),
                MaterialInfoParameter2 = MaterialKey(materialInfo2ComboBox),
                Separator = separatorTextBox.Text,
                IncludeThickness = includeThicknessCheckBox.Checked,
                ThicknessPlacement = thicknessPlacementComboBox.SelectedIndex == 1 ? ThicknessPlacement.Start : ThicknessPlacement.End,
                DecimalPlaces = decimal.ToInt32(decimalsInput.Value),
                UseFileUnits = unit == null || string.IsNullOrEmpty(unit.Id),
                LengthUnitId = unit == null ? null : unit.Id,
                IncludeUnitLabel = includeUnitLabelCheckBox.Checked,
                AddTagsInViews = addTagsInViewsCheckBox.Checked
            };
        }

        void Invalid(string title, string message)
        {
            ZalnetraUi.ShowMessage(this, "Floor Layers Tags", title, message, MessageBoxIcon.Warning);
            DialogResult = DialogResult.None;
        }

        /// <summary>
        /// Returns an empty string when nothing is selected or the "(None)" entry is chosen, since
        /// that entry's Key is empty.
        /// </summary>
        static string MaterialKey(ComboBox combo)
        {
            var value = combo.SelectedItem as FloorMaterialParameterChoice;
            return value == null ? string.Empty : value.Key;
        }

        /// <summary>
        /// A null options object leaves every default in place. If no saved parameter matches, the
        /// dialog stays in the default mode.
        /// </summary>
        void ApplySavedOptions(FloorLayersOptions options)
        {
            if (options == null) return;
            if (options.ParameterSource == FloorLayersParameterSource.ExistingProjectParameter)
            {
                for (var index = 0; index < customParameterComboBox.Items.Count; index++)
                {
                    var choice = (FloorLayersParameterChoice)customParameterComboBox.Items[index];
                    // Matches on the saved Guid when one exists; otherwise compares names
                    // case-insensitively.
                    var matches = !string.IsNullOrEmpty(options.TargetParameterGuid)
                        ? choice.Guid.ToString("D") == options.TargetParameterGuid
                        : string.Equals(choice.Name, options.ParameterName, StringComparison.OrdinalIgnoreCase);
                    if (matches)
                    {
                        customParameterComboBox.SelectedIndex = index;
                        customParameterRadioButton.Checked = true;
                        break;
                    }
                }
            }
            SelectMaterial(materialInfo1ComboBox, options.MaterialInfoParameter1);
            SelectMaterial(materialInfo2ComboBox, options.MaterialInfoParameter2);
            // A null separator keeps the current " | ".
            separatorTextBox.Text = options.Separator ?? separatorTextBox.Text;
            // This raises OnIncludeThicknessChanged if the value changes, because that handler is
            // already wired.
            includeThicknessCheckBox.Checked = options.IncludeThickness;
            thicknessPlacementComboBox.SelectedIndex = options.ThicknessPlacement == ThicknessPlacement.Start ? 1 : 0;
            decimalsInput.Value = Math.Min(decimalsInput.Maximum, Math.Max(decimalsInput.Minimum, options.DecimalPlaces));
            // In file-units mode the units combo keeps its first entry.
            if (!options.UseFileUnits)
            {
                for (var index = 0; index < unitsComboBox.Items.Count; index++)
                {
                    // Ids are compared exactly; no match leaves the current unit selected.
                    if (((FloorLengthUnitChoice)unitsComboBox.Items[index]).Id == options.LengthUnitId)
                    {
                        unitsComboBox.SelectedIndex = index;
                        break;
                    }
                }
            }
            // Applied again because selecting a unit above raises SelectedIndexChanged and
            // overwrites Decimals with that unit's default.
            decimalsInput.Value = Math.Min(decimalsInput.Maximum, Math.Max(decimalsInput.Minimum, options.DecimalPlaces));
            includeUnitLabelCheckBox.Checked = options.IncludeUnitLabel;
            addTagsInViewsCheckBox.Checked = options.AddTagsInViews;
        }

        static void SelectMaterial(ComboBox combo, string key)
        {
            // A null key keeps the current selection. An empty key matches the "(None)" entry,
            // whose Key is empty.
            if (key == null) return;
            // Prefer the persisted key. A legacy name-only setting is used only when exactly one
            // entry carries that name; otherwise the first entry is selected.
            var foundName = -1;
            for (var index = 0; index < combo.Items.Count; index++)
            {
                var choice = (FloorMaterialParameterChoice)combo.Items[index];
                if (choice.Key == key)
                {
                    combo.SelectedIndex = index;
                    return;
                }
                if (string.Equals(choice.Name, key, StringComparison.OrdinalIgnoreCase))
                {
                    // Example: two entries both named "Comments" make the name ambiguous, so index
                    // 0 is selected.
                    if (foundName >= 0) { combo.SelectedIndex = 0; return; }
                    foundName = index;
                }
            }
            // Falls back to index 0, which in MaterialCombo is the "(None)" entry.
            combo.SelectedIndex = foundName >= 0 ? foundName : 0;
        }

        /// <summary>
        /// Builds a material combo with a "(None)" entry first, then preselects defaultName,
        /// preferring a built-in entry with that name.
        /// </summary>
        ComboBox MaterialCombo(int top, IList<FloorMaterialParameterChoice> choices, string defaultName)
        {
            var combo = Combo(top);
            // Its empty Key makes MaterialKey return an empty string, which means no material
            // parameter.
            combo.Items.Add(new FloorMaterialParameterChoice(string.Empty, string.Empty, "(None)"));
            if (choices != null)
            {
                foreach (var choice in choices)
                {
                    combo.Items.Add(choice);
                }
            }
            combo.SelectedIndex = 0;
            var key = defaultName;
            if (choices != null)
            {
                foreach (var choice in choices)
                {
                    // Falls back to the plain name when no built-in entry matches, so
                    // SelectMaterial then needs exactly one entry with that Name.
                    if (choice.Key.StartsWith("builtin:") && string.Equals(choice.Name, defaultName, StringComparison.OrdinalIgnoreCase)) { key = choice.Key; break; }
                }
            }
            SelectMaterial(combo, key);
            return combo;
        }

        void AddLabel(string text, int top)
        {
            content.Controls.Add(new Label { Text = text, Top = top, Width = 140, Height = 32, TextAlign = ContentAlignment.MiddleLeft });
        }

        ComboBox Combo(int top)
        {
            // Offset 4 pixels down to line up with its 32-pixel label; DropDownList allows only
            // the listed items.
            var combo = new ComboBox { Left = 148, Top = top + 4, Width = 356, DropDownStyle = ComboBoxStyle.DropDownList, DropDownWidth = 480, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            content.Controls.Add(combo);
            return combo;
        }

        TextBox TextInput(int top, string value)
        {
            var textBox = new TextBox { Left = 148, Top = top + 4, Width = 356, Text = value, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            content.Controls.Add(textBox);
            return textBox;
        }

        CheckBox Check(string text, int top, bool value)
        {
            // Uses FloorGlyphCheckBox, so a click on the label text does not toggle it.
            var checkBox = new FloorGlyphCheckBox { Top = top, Width = 504, Height = 24, Text = text, Checked = value, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            content.Controls.Add(checkBox);
            return checkBox;
        }

        Button Button(string text, int left)
        {
            // Placed inside content here; ConfigureViewport later moves each button into the
            // bottom bar with Top 0.
            var button = new Button { Text = text, Left = left, Top = 592, Width = 92, Height = 32, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            content.Controls.Add(button);
            return button;
        }
    }

    /// <summary>
    /// AutoCheck is off, so the user toggles it only by pressing and releasing the left button on
    /// the glyph, or by pressing Space.
    /// </summary>
    sealed class FloorGlyphCheckBox : CheckBox
    {
        bool pressedGlyph;

        public FloorGlyphCheckBox()
        {
            AutoCheck = false;
        }

        bool IsGlyph(Point point)
        {
            Size size;
            using (var graphics = CreateGraphics())
            {
                size = CheckBoxRenderer.GetGlyphSize(graphics, System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
            }
            // Example: with a height of 24 and a 13-pixel glyph, the hit area spans y 5 to 18 at
            // the left edge.
            return new Rectangle(0, (Height - size.Height) / 2, size.Width, size.Height).Contains(point);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Records whether the press started on the glyph, so a drag that ends on the glyph
            // does not toggle.
            pressedGlyph = e.Button == MouseButtons.Left && IsGlyph(e.Location);
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            var click = pressedGlyph && e.Button == MouseButtons.Left && IsGlyph(e.Location);
            // Cleared before the base call so every release resets the press state.
            pressedGlyph = false;
            base.OnMouseUp(e);
            if (click) Checked = !Checked;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space)
            {
                Checked = !Checked;
                e.Handled = true;
                // Marks Space as handled and suppresses the key press so the key goes no further.
                e.SuppressKeyPress = true;
                return;
            }
            base.OnKeyDown(e);
        }
    }
}
