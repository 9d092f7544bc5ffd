/*
 * Builds a modal dialog with two tabs: one collects the settings for a new read-only check, and
 * the other lists earlier check runs so one can be reopened. The constructor seeds every control
 * from the saved options, or from defaults when none are given, clamping combo indices and numeric
 * values into range. It then wires events that show or hide each check's settings panel as its
 * checkbox changes. Both exits set DialogResult to OK and close the form: Check Now fills Options
 * and leaves SelectedHistoryRun null, while Open Check does the reverse, so the caller tells the
 * two paths apart by which property is set. Several combo indices are cast straight to enum values
 * or decimal places, so the order of the combo items is part of that contract.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ModelCheckCheckOptions = Rocks.ArrayFamilyByPath.ModelCheck.Core.CheckOptions;
using ModelCheckCheckRun = Rocks.ArrayFamilyByPath.ModelCheck.Services.ZalnetraCheckRun;
using ModelCheckCoordinateReferenceMode = Rocks.ArrayFamilyByPath.ModelCheck.Core.CoordinateReferenceMode;
using ModelCheckKind = Rocks.ArrayFamilyByPath.ModelCheck.Core.ModelCheckElementKind;
using ModelCheckScope = Rocks.ArrayFamilyByPath.ModelCheck.Core.ModelCheckScope;

namespace Rocks.ArrayFamilyByPath.ModelCheck.UI
{
    internal sealed class ModelCheckOptionsForm : ModelCheckToolForm
    {
        /// <summary>
        /// Shared by the helper methods: AddSetting and CreateCard attach help text through this
        /// field, which is why those two are instance methods while the other builders are static.
        /// </summary>
        private readonly ToolTip toolTip = new ToolTip();
        private readonly ComboBox scopeComboBox;
        private readonly ComboBox elementKindComboBox;
        private readonly CheckBox includeDetailLinesCheckBox;
        private readonly CheckBox coordinateCheckBox;
        private readonly CheckBox dimensionCheckBox;
        private readonly CheckBox tinyElementCheckBox;
        private readonly CheckBox offAxisCheckBox;
        private readonly ComboBox coordinateZalnetraComboBox;
        private readonly ComboBox dimensionZalnetraComboBox;
        private readonly ComboBox referenceComboBox;
        private readonly CheckBox xAxisCheckBox;
        private readonly CheckBox yAxisCheckBox;
        private readonly CheckBox zAxisCheckBox;
        private readonly NumericUpDown tinyThresholdInput;
        private readonly NumericUpDown axisIncrementInput;
        private readonly NumericUpDown axisToleranceInput;
        /// <summary>
        /// These four panels are the ones UpdateCheckSections shows or hides. Each card's checkbox
        /// is placed outside its panel, so the checkbox stays visible even when its panel is
        /// hidden.
        /// </summary>
        private readonly Control coordinateSettings;
        private readonly Control dimensionSettings;
        private readonly Control tinySettings;
        private readonly Control offAxisSettings;
        /// <summary>
        /// Each item keeps its run object in Tag, and OnOpenHistory reads the run back from there.
        /// </summary>
        private readonly ListView historyList;
        private readonly Button openHistoryButton;

        public ModelCheckOptionsForm(ModelCheckCheckOptions savedOptions, IReadOnlyList<ModelCheckCheckRun> history)
        {
            // When savedOptions is null, the defaults are used instead, so every control below
            // always has a starting value.
            ModelCheckCheckOptions defaults = savedOptions ?? ModelCheckCheckOptions.CreateDefault();
            ClientSize = ModelCheckWindowLayout.OptionsDefaultClientSize;
            StartPosition = FormStartPosition.CenterScreen;
            ZalnetraUi.ConfigureToolForm(this, "Zalnetra Check");

            // This panel, together with the footer, is handed to ConfigureResponsiveShell at the
            // end of the constructor.
            Panel content = new Panel { Padding = new Padding(28), BackColor = ZalnetraUi.WindowBackground };
            Controls.Add(content);

            TabControl workflow = new TabControl { Dock = DockStyle.Fill, Margin = Padding.Empty };
            TabPage newCheckTab = new TabPage("New Check") { BackColor = ZalnetraUi.WindowBackground };
            TabPage historyTab = new TabPage("Check History") { BackColor = ZalnetraUi.WindowBackground };
            workflow.TabPages.Add(newCheckTab);
            workflow.TabPages.Add(historyTab);
            workflow.SelectedIndex = 0;
            content.Controls.Add(workflow);

            // Row 0 takes all remaining height for the scrollable settings. Row 1 is a fixed
            // 42-pixel action bar, so the buttons stay in view however many cards are expanded.
            TableLayoutPanel newCheckLayout = CreateOneColumnTable();
            newCheckLayout.Dock = DockStyle.Fill;
            newCheckLayout.RowCount = 2;
            newCheckLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            newCheckLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            newCheckTab.Controls.Add(newCheckLayout);

            // The inner settings table is docked Top and auto-sizes as its cards grow. This
            // AutoScroll panel adds a scrollbar once that table is taller than the tab.
            Panel settingsScroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Margin = Padding.Empty
            };
            TableLayoutPanel settings = CreateOneColumnTable();
            settings.Dock = DockStyle.Top;
            settings.AutoSize = true;
            settingsScroll.Controls.Add(settings);
            newCheckLayout.Controls.Add(settingsScroll, 0, 0);

            Label title = CreateLabel("Zalnetra Check");
            title.Height = 30;
            ZalnetraUi.StyleToolTitle(title);
            AddRow(settings, title);

            Label subtitle = CreateLabel("Create a read-only accuracy check. Each check keeps its own settings.");
            subtitle.Height = 34;
            ZalnetraUi.StyleNote(subtitle);
            AddRow(settings, subtitle);

            TableLayoutPanel scopePanel = CreateSettingsTable();
            scopeComboBox = CreateComboBox("Active view", "Current selection", "Entire model");
            // The combo index equals the enum value. Clamping to 0..2 means a stored value of 5
            // selects "Entire model" and -1 selects "Active view", instead of an out-of-range
            // SelectedIndex throwing.
            scopeComboBox.SelectedIndex = Math.Max(0, Math.Min(2, (int)defaults.Scope));
            elementKindComboBox = CreateComboBox("All eligible elements", "Model elements only", "Non-model elements only");
            elementKindComboBox.SelectedIndex = Math.Max(0, Math.Min(2, (int)defaults.ElementKind));
            includeDetailLinesCheckBox = CreateCheckBox("Include detail lines", defaults.IncludeDetailLines);
            AddSetting(scopePanel, "Elements to inspect", scopeComboBox, "Choose the active view, current selection, or entire model.");
            AddSetting(scopePanel, "Element kind", elementKindComboBox, "Limit the check to model or non-model elements when needed.");
            AddSetting(scopePanel, "Detail lines", includeDetailLinesCheckBox, "Clear this option to exclude detail lines from the check.");
            AddRow(settings, CreateCard("SCOPE", null, scopePanel));

            coordinateCheckBox = CreateCheckBox("Coordinate Check", defaults.RunCoordinateCheck);
            toolTip.SetToolTip(coordinateCheckBox, "Check element control-point coordinates against the selected zalnetra.");

            TableLayoutPanel coordinatePanel = CreateSettingsTable();
            // The zalnetra combo's index is the number of decimal places, so index 3 is "0.001
            // mm" and means three decimals.
            coordinateZalnetraComboBox = CreateZalnetraCombo(defaults.CoordinateDecimalPlaces);
            referenceComboBox = CreateComboBox("Internal Origin", "Project Base Point", "Pick Point");
            // The same clamping applies here, so the three items must stay in the same order as
            // the reference-mode enum values.
            referenceComboBox.SelectedIndex = Math.Max(0, Math.Min(2, (int)defaults.ReferenceMode));
            FlowLayoutPanel axisPanel = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Dock = DockStyle.Left,
                Margin = Padding.Empty
            };
            xAxisCheckBox = CreateCheckBox("X", defaults.CheckX);
            yAxisCheckBox = CreateCheckBox("Y", defaults.CheckY);
            zAxisCheckBox = CreateCheckBox("Z", defaults.CheckZ);
            xAxisCheckBox.Width = yAxisCheckBox.Width = zAxisCheckBox.Width = 64;
            axisPanel.Controls.Add(xAxisCheckBox);
            axisPanel.Controls.Add(yAxisCheckBox);
            axisPanel.Controls.Add(zAxisCheckBox);
            AddSetting(coordinatePanel, "Zalnetra", coordinateZalnetraComboBox, "The smallest allowed coordinate step. For example, 0.001 mm equals three decimal places.");
            AddSetting(coordinatePanel, "Reference", referenceComboBox, "Coordinates are measured from the selected reference point.");
            AddSetting(coordinatePanel, "Axes", axisPanel, "Choose which coordinate axes are checked.");
            // This note spans both columns of the coordinate table. It sits inside
            // coordinatePanel, so it is hidden together with the coordinate settings.
            Label pickPointHint = CreateLabel("Pick Point is requested after this window closes.");
            pickPointHint.Height = 24;
            ZalnetraUi.StyleNote(pickPointHint);
            AddSpanningSetting(coordinatePanel, pickPointHint);
            coordinateSettings = coordinatePanel;
            AddRow(settings, CreateCard("COORDINATES", coordinateCheckBox, coordinatePanel));

            dimensionCheckBox = CreateCheckBox("Dimension Check", defaults.RunDimensionCheck);
            toolTip.SetToolTip(dimensionCheckBox, "Check curve lengths against the selected dimension zalnetra.");
            TableLayoutPanel dimensionPanel = CreateSettingsTable();
            dimensionZalnetraComboBox = CreateZalnetraCombo(defaults.DimensionDecimalPlaces);
            AddSetting(dimensionPanel, "Zalnetra", dimensionZalnetraComboBox, "The smallest allowed curve-length step.");
            dimensionSettings = dimensionPanel;
            AddRow(settings, CreateCard("DIMENSIONS", dimensionCheckBox, dimensionPanel));

            tinyElementCheckBox = CreateCheckBox("Tiny Element Finder", defaults.RunTinyElementCheck);
            toolTip.SetToolTip(tinyElementCheckBox, "Find curve-based elements shorter than the selected limit.");
            TableLayoutPanel tinyPanel = CreateSettingsTable();
            // The range is 0 to 1,000,000 mm with three decimals. CreateNumericInput clamps the
            // saved value, so a stored -2 is shown and later returned as 0.
            tinyThresholdInput = CreateNumericInput(0, 1000000, (decimal)defaults.TinyThresholdMillimeters, 3);
            AddSetting(tinyPanel, "Tiny threshold (mm)", tinyThresholdInput, "Curves shorter than this length are reported.");
            tinySettings = tinyPanel;
            AddRow(settings, CreateCard("SMALL ELEMENTS", tinyElementCheckBox, tinyPanel));

            offAxisCheckBox = CreateCheckBox("Off-Axis Check", defaults.RunOffAxisCheck);
            toolTip.SetToolTip(offAxisCheckBox, "Find straight elements outside the allowed directions and tolerance.");
            TableLayoutPanel offAxisPanel = CreateSettingsTable();
            // The minimum is 0.000001 rather than 0, so a saved increment of 0 is shown and
            // returned as 0.000001. The tolerance below may be exactly 0. Both inputs are capped
            // at 180 degrees.
            axisIncrementInput = CreateNumericInput(0.000001M, 180, (decimal)defaults.AllowedAxisIncrementDegrees, 6);
            axisToleranceInput = CreateNumericInput(0, 180, (decimal)defaults.OffAxisToleranceDegrees, 6);
            AddSetting(offAxisPanel, "Axis increment (°)", axisIncrementInput, "Allowed direction spacing, such as 45 degrees.");
            AddSetting(offAxisPanel, "Tolerance (°)", axisToleranceInput, "Maximum accepted angular deviation from an allowed direction.");
            offAxisSettings = offAxisPanel;
            AddRow(settings, CreateCard("OFF-AXIS ELEMENTS", offAxisCheckBox, offAxisPanel));

            FlowLayoutPanel newCheckButtons = CreateActionBar();
            Button cancelButton = CreateButton("Cancel", 96);
            // Setting DialogResult on the button closes the dialog without running any handler, so
            // Options stays null after Cancel.
            cancelButton.DialogResult = DialogResult.Cancel;
            toolTip.SetToolTip(cancelButton, "Close without starting a new check.");
            Button runButton = CreateButton("Check Now", 110);
            runButton.Click += OnRun;
            toolTip.SetToolTip(runButton, "Run a new read-only check with these settings.");
            // The action bar flows right to left, so Check Now, added first, sits at the far right
            // with Cancel to its left.
            newCheckButtons.Controls.Add(runButton);
            newCheckButtons.Controls.Add(cancelButton);
            newCheckLayout.Controls.Add(newCheckButtons, 0, 1);

            TableLayoutPanel historyLayout = CreateOneColumnTable();
            historyLayout.Dock = DockStyle.Fill;
            historyLayout.RowCount = 3;
            historyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            historyLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            historyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            historyTab.Controls.Add(historyLayout);

            Label historyHint = CreateLabel("Open an earlier check without running it again.");
            historyHint.Dock = DockStyle.Fill;
            ZalnetraUi.StyleNote(historyHint);
            historyLayout.Controls.Add(historyHint, 0, 0);

            historyList = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                BorderStyle = BorderStyle.FixedSingle
            };
            historyList.Columns.Add("Check", 430);
            historyList.Columns.Add("Revit user", 180);
            // A null history produces an empty list rather than an exception.
            foreach (ModelCheckCheckRun run in history ?? new List<ModelCheckCheckRun>())
            {
                ListViewItem item = new ListViewItem(run.Name);
                item.SubItems.Add(run.RevitUser);
                item.Tag = run;
                historyList.Items.Add(item);
            }
            // MultiSelect is off, so this enables Open Check whenever any row is selected and
            // disables it when the selection is cleared.
            historyList.SelectedIndexChanged += delegate
            {
                openHistoryButton.Enabled = historyList.SelectedItems.Count == 1;
            };
            // Double-clicking a row and pressing the button share one handler, and that handler
            // repeats the single-selection check.
            historyList.DoubleClick += OnOpenHistory;
            toolTip.SetToolTip(historyList, "Each row is a saved check from this Revit session.");
            historyLayout.Controls.Add(historyList, 0, 1);

            FlowLayoutPanel historyButtons = CreateActionBar();
            openHistoryButton = CreateButton("Open Check", 112);
            openHistoryButton.Enabled = false;
            openHistoryButton.Click += OnOpenHistory;
            toolTip.SetToolTip(openHistoryButton, "Open the selected saved check.");
            historyButtons.Controls.Add(openHistoryButton);
            historyLayout.Controls.Add(historyButtons, 0, 2);

            // These handlers are attached only after every checkbox has been given its saved
            // state, so they do not fire during construction. The UpdateCheckSections call at the
            // end sets the initial visibility instead.
            coordinateCheckBox.CheckedChanged += OnCheckStateChanged;
            dimensionCheckBox.CheckedChanged += OnCheckStateChanged;
            tinyElementCheckBox.CheckedChanged += OnCheckStateChanged;
            offAxisCheckBox.CheckedChanged += OnCheckStateChanged;
            // Index 1 is "Model elements only". Choosing it disables the detail-lines checkbox but
            // leaves its checked state alone, and OnRun still copies that state into Options.
            elementKindComboBox.SelectedIndexChanged += delegate
            {
                includeDetailLinesCheckBox.Enabled = elementKindComboBox.SelectedIndex != 1;
            };
            // Enter triggers Check Now and Escape triggers Cancel, even while the history tab is
            // showing.
            AcceptButton = runButton;
            CancelButton = cancelButton;
            ZalnetraUi.ApplyFonts(this);
            Control footer = AddZentanorVersionFooter(ModelCheckReleaseCatalog.ModelCheck);
            ConfigureResponsiveShell(content, footer, ModelCheckWindowLayout.OptionsDefaultClientSize, ModelCheckWindowLayout.OptionsMinimumClientSize);
            // Runs once so that panel visibility and the detail-lines enabled state match the
            // saved options before the form is shown.
            UpdateCheckSections();
        }

        public ModelCheckCheckOptions Options { get; private set; }

        public ModelCheckCheckRun SelectedHistoryRun { get; private set; }

        private void OnCheckStateChanged(object sender, EventArgs e)
        {
            UpdateCheckSections();
        }

        /// <summary>
        /// Repeats the element-kind rule from the combo handler, so both the initial state and
        /// later checkbox changes apply it.
        /// </summary>
        private void UpdateCheckSections()
        {
            coordinateSettings.Visible = coordinateCheckBox.Checked;
            dimensionSettings.Visible = dimensionCheckBox.Checked;
            tinySettings.Visible = tinyElementCheckBox.Checked;
            offAxisSettings.Visible = offAxisCheckBox.Checked;
            includeDetailLinesCheckBox.Enabled = elementKindComboBox.SelectedIndex != 1;
        }

        /// <summary>
        /// Returns without closing when the selection count is not exactly one (for example, a
        /// double-click with nothing selected) or when the row's Tag is not a run. In both cases
        /// DialogResult is left unchanged.
        /// </summary>
        private void OnOpenHistory(object sender, EventArgs e)
        {
            if (historyList.SelectedItems.Count != 1) { return; }
            SelectedHistoryRun = historyList.SelectedItems[0].Tag as ModelCheckCheckRun;
            if (SelectedHistoryRun == null) { return; }
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Validation happens in order: at least one of the four checks must be on, then at least
        /// one axis, but only when the coordinate check is on. With only the dimension check on, an
        /// all-axes-off state is accepted.
        /// </summary>
        private void OnRun(object sender, EventArgs e)
        {
            if (!coordinateCheckBox.Checked && !dimensionCheckBox.Checked
                && !tinyElementCheckBox.Checked && !offAxisCheckBox.Checked)
            {
                ZalnetraUi.ShowMessage(this, "Zalnetra Check", "Check Required",
                    "Enable at least one check.", MessageBoxIcon.Warning);
                return;
            }
            if (coordinateCheckBox.Checked
                && !xAxisCheckBox.Checked && !yAxisCheckBox.Checked && !zAxisCheckBox.Checked)
            {
                ZalnetraUi.ShowMessage(this, "Zalnetra Check", "Axis Required",
                    "Enable at least one coordinate axis.", MessageBoxIcon.Warning);
                return;
            }

            // Every field is copied, including those from hidden panels, so settings for disabled
            // checks travel with the options. Each combo index becomes an enum value or a number
            // of decimal places; for example, index 3 in a zalnetra combo becomes 3.
            Options = new ModelCheckCheckOptions
            {
                RunCoordinateCheck = coordinateCheckBox.Checked,
                RunDimensionCheck = dimensionCheckBox.Checked,
                RunTinyElementCheck = tinyElementCheckBox.Checked,
                RunOffAxisCheck = offAxisCheckBox.Checked,
                Scope = (ModelCheckScope)scopeComboBox.SelectedIndex,
                ElementKind = (ModelCheckKind)elementKindComboBox.SelectedIndex,
                IncludeDetailLines = includeDetailLinesCheckBox.Checked,
                CoordinateDecimalPlaces = coordinateZalnetraComboBox.SelectedIndex,
                DimensionDecimalPlaces = dimensionZalnetraComboBox.SelectedIndex,
                CheckX = xAxisCheckBox.Checked,
                CheckY = yAxisCheckBox.Checked,
                CheckZ = zAxisCheckBox.Checked,
                ReferenceMode = (ModelCheckCoordinateReferenceMode)referenceComboBox.SelectedIndex,
                TinyThresholdMillimeters = (double)tinyThresholdInput.Value,
                AllowedAxisIncrementDegrees = (double)axisIncrementInput.Value,
                OffAxisToleranceDegrees = (double)axisToleranceInput.Value
            };
            // Options is already set at this point, so the caller can read it once the dialog
            // returns OK.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Builds a titled group box that holds the optional toggle followed by the settings
        /// control. The scope card passes a null toggle, so its settings have no checkbox and
        /// always stay visible.
        /// </summary>
        private GroupBox CreateCard(string title, CheckBox toggle, Control settings)
        {
            GroupBox card = new GroupBox
            {
                Text = title,
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(14, 22, 14, 14),
                Margin = new Padding(0, 0, 0, 12)
            };
            TableLayoutPanel layout = CreateOneColumnTable();
            layout.Dock = DockStyle.Top;
            layout.AutoSize = true;
            if (toggle != null) { AddRow(layout, toggle); }
            AddRow(layout, settings);
            card.Controls.Add(layout);
            toolTip.SetToolTip(card, title);
            return card;
        }

        /// <summary>
        /// RowCount++ returns the old count, which becomes the new row index. On an empty table,
        /// the first call uses row 0 and leaves RowCount at 1. The label goes in column 0 and the
        /// control in column 1, and both get the same tooltip.
        /// </summary>
        private void AddSetting(TableLayoutPanel table, string labelText, Control control, string help)
        {
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label label = CreateLabel(labelText);
            label.AutoSize = true;
            label.Anchor = AnchorStyles.Left;
            label.Margin = new Padding(0, 7, 12, 8);
            control.Margin = new Padding(0, 3, 0, 8);
            table.Controls.Add(label, 0, row);
            table.Controls.Add(control, 1, row);
            toolTip.SetToolTip(label, help);
            toolTip.SetToolTip(control, help);
        }

        /// <summary>
        /// Appends a row the same way as AddSetting, but the control spans both columns and has no
        /// label or tooltip.
        /// </summary>
        private static void AddSpanningSetting(TableLayoutPanel table, Control control)
        {
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(control, 0, row);
            table.SetColumnSpan(control, 2);
        }

        /// <summary>
        /// Column 0 is fixed at 180 pixels for labels, and column 1 takes the remaining width.
        /// RowCount starts at 0 because AddSetting and AddSpanningSetting append every row.
        /// </summary>
        private static TableLayoutPanel CreateSettingsTable()
        {
            TableLayoutPanel table = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 0,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            return table;
        }

        private static TableLayoutPanel CreateOneColumnTable()
        {
            TableLayoutPanel table = new TableLayoutPanel
            {
                ColumnCount = 1,
                RowCount = 0,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            return table;
        }

        /// <summary>
        /// Every row is auto-sized, and the control is re-docked to Top. This overrides any earlier
        /// Dock, such as the Fill that CreateLabel sets on the title and subtitle.
        /// </summary>
        private static void AddRow(TableLayoutPanel table, Control control)
        {
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            control.Dock = DockStyle.Top;
            table.Controls.Add(control, 0, row);
        }

        /// <summary>
        /// Used for both tabs' button rows. Right-to-left flow means controls added first appear at
        /// the right edge.
        /// </summary>
        private static FlowLayoutPanel CreateActionBar()
        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(0, 6, 0, 0),
                Margin = Padding.Empty
            };
        }

        private static Label CreateLabel(string text)
        {
            return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        }

        private static CheckBox CreateCheckBox(string text, bool isChecked)
        {
            return new CheckBox
            {
                Text = text,
                Checked = isChecked,
                AutoSize = true,
                Height = 28,
                Margin = new Padding(0, 2, 8, 6)
            };
        }

        /// <summary>
        /// DropDownList allows choosing only the listed items, so SelectedIndex is the only value
        /// the form reads back.
        /// </summary>
        private static ComboBox CreateComboBox(params object[] items)
        {
            ComboBox combo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            combo.Items.AddRange(items);
            return combo;
        }

        /// <summary>
        /// The seven items run from 1 mm down to 0.000001 mm, so the index equals the number of
        /// decimal places. A stored value of 8 is clamped to 6, and -1 is clamped to 0.
        /// </summary>
        private static ComboBox CreateZalnetraCombo(int decimalPlaces)
        {
            ComboBox combo = CreateComboBox(
                "1 mm", "0.1 mm", "0.01 mm", "0.001 mm",
                "0.0001 mm", "0.00001 mm", "0.000001 mm");
            combo.SelectedIndex = Math.Max(0, Math.Min(6, decimalPlaces));
            return combo;
        }

        /// <summary>
        /// Minimum and Maximum are assigned before Value in the initializer, and Value is clamped
        /// into that range first, so assigning it does not throw. Every shown call passes 3 or 6
        /// decimal places, so the arrows step by 0.001.
        /// </summary>
        private static NumericUpDown CreateNumericInput(decimal minimum, decimal maximum, decimal value, int decimalPlaces)
        {
            return new NumericUpDown
            {
                Width = 150,
                Anchor = AnchorStyles.Left,
                Minimum = minimum,
                Maximum = maximum,
                DecimalPlaces = decimalPlaces,
                Increment = decimalPlaces == 0 ? 1M : 0.001M,
                Value = Math.Max(minimum, Math.Min(maximum, value)),
                ThousandsSeparator = true
            };
        }

        private static Button CreateButton(string text, int width)
        {
            return new Button { Text = text, Width = width, Height = 30, Margin = new Padding(8, 0, 0, 0) };
        }
    }
}
