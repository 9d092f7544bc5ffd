/*
 * Builds a modal two-tab dialog that either gathers settings for a new check or picks a saved run
 * from history. On the "New Check" tab, each of the four checks has a card whose toggle shows or
 * hides its settings table, and the controls start from saved options or defaults. "Check Now"
 * validates the choices, packs them into a new CheckOptions in Options and closes with OK. The
 * "Check History" tab lists the given runs, and opening one stores it in SelectedHistoryRun and
 * also closes with OK. After an OK result, the caller tells which path was taken by whether
 * SelectedHistoryRun is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath.ModelCheck.Core;
using Rocks.ArrayFamilyByPath.ModelCheck.Services;

namespace Rocks.ArrayFamilyByPath.ModelCheck.UI;

/// <summary>
/// The responsive shell and version footer come from the ModelCheckToolForm base; the helpers below
/// create and place every control.
/// </summary>
internal sealed class ModelCheckOptionsForm : ModelCheckToolForm
{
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
	private readonly Control coordinateSettings;
	private readonly Control dimensionSettings;
	private readonly Control tinySettings;
	private readonly Control offAxisSettings;
	private readonly ListView historyList;
	private readonly Button openHistoryButton;
	/// <summary>
	/// A single ToolTip instance is shared by the constructor and by CreateCard and AddSetting, so
	/// all help text in the dialog is registered on it.
	/// </summary>
	private readonly ToolTip toolTip = new();

	public ModelCheckOptionsForm(
		CheckOptions savedOptions,
		IReadOnlyList<ZalnetraCheckRun> history)
	{
		// With null saved options, every control is seeded from CheckOptions.CreateDefault
		// instead.
		var options = savedOptions ?? CheckOptions.CreateDefault();
		var sizing = ModelCheckWindowLayout.OptionsDefaultClientSize;
		ClientSize = sizing;
		StartPosition = FormStartPosition.CenterScreen;
		ZalnetraUi.ConfigureToolForm(this, "Zalnetra Check");

		var shell = new Panel
		{
			Padding = new Padding(28),
			BackColor = ZalnetraUi.WindowBackground
		};
		Controls.Add(shell);

		var tabs = new TabControl
		{
			Dock = DockStyle.Fill,
			Margin = Padding.Empty
		};
		var newCheckTab = new TabPage("New Check")
		{
			BackColor = ZalnetraUi.WindowBackground
		};
		var historyTab = new TabPage("Check History")
		{
			BackColor = ZalnetraUi.WindowBackground
		};
		tabs.TabPages.Add(newCheckTab);
		tabs.TabPages.Add(historyTab);
		tabs.SelectedIndex = 0;
		shell.Controls.Add(tabs);

		var newLayout = CreateOneColumnTable();
		newLayout.Dock = DockStyle.Fill;
		newLayout.RowCount = 2;
		newLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
		newLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
		newCheckTab.Controls.Add(newLayout);

		var optionsPanel = new Panel
		{
			Dock = DockStyle.Fill,
			AutoScroll = true,
			Margin = Padding.Empty
		};
		var fields = CreateOneColumnTable();
		fields.Dock = DockStyle.Top;
		fields.AutoSize = true;
		optionsPanel.Controls.Add(fields);
		newLayout.Controls.Add(optionsPanel, 0, 0);

		var tool = CreateLabel("Zalnetra Check");
		tool.Height = 30;
		ZalnetraUi.StyleToolTitle(tool);
		AddRow(fields, tool);

		var guidance = CreateLabel(
			"Create a read-only accuracy check. Each check keeps its own settings.");
		guidance.Height = 34;
		ZalnetraUi.StyleNote(guidance);
		AddRow(fields, guidance);

		var scopeTable = CreateSettingsTable();
		scopeComboBox = CreateComboBox(
			"Active view",
			"Current selection",
			"Entire model");
		// The stored enum is cast to an index and clamped to the three items, so a stored value of
		// 5 selects index 2 and -1 selects index 0.
		scopeComboBox.SelectedIndex = Math.Max(
			0,
			Math.Min(2, (int)options.Scope));
		elementKindComboBox = CreateComboBox(
			"All eligible elements",
			"Model elements only",
			"Non-model elements only");
		elementKindComboBox.SelectedIndex = Math.Max(
			0,
			Math.Min(2, (int)options.ElementKind));
		includeDetailLinesCheckBox = CreateCheckBox(
			"Include detail lines",
			options.IncludeDetailLines);
		AddSetting(
			scopeTable,
			"Elements to inspect",
			scopeComboBox,
			"Choose the active view, current selection, or entire model.");
		AddSetting(
			scopeTable,
			"Element kind",
			elementKindComboBox,
			"Limit the check to model or non-model elements when needed.");
		AddSetting(
			scopeTable,
			"Detail lines",
			includeDetailLinesCheckBox,
			"Clear this option to exclude detail lines from the check.");
		AddRow(fields, CreateCard("SCOPE", null, scopeTable));

		// Checked is set here, before OnCheckStateChanged is attached near the end of the
		// constructor, so no handler runs during setup and UpdateCheckSections must apply the
		// initial visibility itself.
		coordinateCheckBox = CreateCheckBox(
			"Coordinate Check",
			options.RunCoordinateCheck);
		toolTip.SetToolTip(
			coordinateCheckBox,
			"Check element control-point coordinates against the selected zalnetra.");
		var coordinateTable = CreateSettingsTable();
		coordinateZalnetraComboBox = CreateZalnetraCombo(
			options.CoordinateDecimalPlaces);
		referenceComboBox = CreateComboBox(
			"Internal Origin",
			"Project Base Point",
			"Pick Point");
		referenceComboBox.SelectedIndex = Math.Max(
			0,
			Math.Min(2, (int)options.ReferenceMode));
		var axisPanel = new FlowLayoutPanel
		{
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			WrapContents = false,
			Dock = DockStyle.Left,
			Margin = Padding.Empty
		};
		xAxisCheckBox = CreateCheckBox("X", options.CheckX);
		yAxisCheckBox = CreateCheckBox("Y", options.CheckY);
		zAxisCheckBox = CreateCheckBox("Z", options.CheckZ);
		// The chained assignment gives all three axis boxes the same 64-pixel width.
		xAxisCheckBox.Width = yAxisCheckBox.Width = zAxisCheckBox.Width = 64;
		axisPanel.Controls.Add(xAxisCheckBox);
		axisPanel.Controls.Add(yAxisCheckBox);
		axisPanel.Controls.Add(zAxisCheckBox);
		AddSetting(
			coordinateTable,
			"Zalnetra",
			coordinateZalnetraComboBox,
			"The smallest allowed coordinate step. For example, 0.001 mm equals three decimal places.");
		AddSetting(
			coordinateTable,
			"Reference",
			referenceComboBox,
			"Coordinates are measured from the selected reference point.");
		AddSetting(
			coordinateTable,
			"Axes",
			axisPanel,
			"Choose which coordinate axes are checked.");
		// The note spans both table columns and sits inside the coordinate table, so it is hidden
		// along with the other coordinate settings when that check is off.
		var pickPointNote = CreateLabel(
			"Pick Point is requested after this window closes.");
		pickPointNote.Height = 24;
		ZalnetraUi.StyleNote(pickPointNote);
		AddSpanningSetting(coordinateTable, pickPointNote);
		// Only the settings table is stored for toggling; the check box lives outside it in the
		// card, so it stays visible and can switch the section back on.
		coordinateSettings = coordinateTable;
		AddRow(fields, CreateCard("COORDINATES", coordinateCheckBox, coordinateTable));

		dimensionCheckBox = CreateCheckBox(
			"Dimension Check",
			options.RunDimensionCheck);
		toolTip.SetToolTip(
			dimensionCheckBox,
			"Check curve lengths against the selected dimension zalnetra.");
		var dimensionTable = CreateSettingsTable();
		dimensionZalnetraComboBox = CreateZalnetraCombo(
			options.DimensionDecimalPlaces);
		AddSetting(
			dimensionTable,
			"Zalnetra",
			dimensionZalnetraComboBox,
			"The smallest allowed curve-length step.");
		dimensionSettings = dimensionTable;
		AddRow(fields, CreateCard("DIMENSIONS", dimensionCheckBox, dimensionTable));

		tinyElementCheckBox = CreateCheckBox(
			"Tiny Element Finder",
			options.RunTinyElementCheck);
		toolTip.SetToolTip(
			tinyElementCheckBox,
			"Find curve-based elements shorter than the selected limit.");
		var tinyTable = CreateSettingsTable();
		tinyThresholdInput = CreateNumericInput(
			0,
			1000000,
			(decimal)options.TinyThresholdMillimeters,
			3);
		AddSetting(
			tinyTable,
			"Tiny threshold (mm)",
			tinyThresholdInput,
			"Curves shorter than this length are reported.");
		tinySettings = tinyTable;
		AddRow(fields, CreateCard("SMALL ELEMENTS", tinyElementCheckBox, tinyTable));

		offAxisCheckBox = CreateCheckBox(
			"Off-Axis Check",
			options.RunOffAxisCheck);
		toolTip.SetToolTip(
			offAxisCheckBox,
			"Find straight elements outside the allowed directions and tolerance.");
		var axisTable = CreateSettingsTable();
		// The lowest allowed increment is 0.000001 rather than zero, while the tolerance below can
		// go down to 0; both stop at 180 degrees.
		axisIncrementInput = CreateNumericInput(
			0.000001M,
			180,
			(decimal)options.AllowedAxisIncrementDegrees,
			6);
		axisToleranceInput = CreateNumericInput(
			0,
			180,
			(decimal)options.OffAxisToleranceDegrees,
			6);
		AddSetting(
			axisTable,
			"Axis increment (°)",
			axisIncrementInput,
			"Allowed direction spacing, such as 45 degrees.");
		AddSetting(
			axisTable,
			"Tolerance (°)",
			axisToleranceInput,
			"Maximum accepted angular deviation from an allowed direction.");
		offAxisSettings = axisTable;
		AddRow(fields, CreateCard("OFF-AXIS ELEMENTS", offAxisCheckBox, axisTable));

		// The action bar flows right to left, so "Check Now", added first, ends up rightmost and
		// "Cancel" sits to its left.
		var actions = CreateActionBar();
		var cancel = CreateButton("Cancel", 96);
		// A button DialogResult of Cancel closes the modal dialog on click without any handler,
		// leaving Options unset.
		cancel.DialogResult = DialogResult.Cancel;
		toolTip.SetToolTip(cancel, "Close without starting a new check.");
		var run = CreateButton("Check Now", 110);
		// "Check Now" has no DialogResult of its own, so the form closes only when OnRun passes
		// validation and closes it itself.
		run.Click += OnRun;
		toolTip.SetToolTip(run, "Run a new read-only check with these settings.");
		actions.Controls.Add(run);
		actions.Controls.Add(cancel);
		newLayout.Controls.Add(actions, 0, 1);

		var historyLayout = CreateOneColumnTable();
		historyLayout.Dock = DockStyle.Fill;
		historyLayout.RowCount = 3;
		historyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
		historyLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
		historyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
		historyTab.Controls.Add(historyLayout);
		var historyGuidance = CreateLabel(
			"Open an earlier check without running it again.");
		historyGuidance.Dock = DockStyle.Fill;
		ZalnetraUi.StyleNote(historyGuidance);
		historyLayout.Controls.Add(historyGuidance, 0, 0);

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
		// A null history is treated as an empty list, which leaves the history tab with no rows.
		var historyRuns = history ?? new List<ZalnetraCheckRun>();
		foreach (var saved in historyRuns)
		{
			var row = new ListViewItem(saved.Name);
			row.SubItems.Add(saved.RevitUser);
			// The run object itself is kept in Tag so OnOpenHistory can hand it back unchanged.
			row.Tag = saved;
			historyList.Items.Add(row);
		}
		// The lambda reads openHistoryButton only when the event fires; the field is assigned a
		// few lines below, before the form can be shown.
		historyList.SelectedIndexChanged += (_, _) =>
			openHistoryButton.Enabled = historyList.SelectedItems.Count == 1;
		// Double-click and the "Open Check" button share one handler, so both go through the same
		// single-selection check.
		historyList.DoubleClick += OnOpenHistory;
		toolTip.SetToolTip(historyList, "Each row is a saved check from this Revit session.");
		historyLayout.Controls.Add(historyList, 0, 1);

		var historyActions = CreateActionBar();
		openHistoryButton = CreateButton("Open Check", 112);
		openHistoryButton.Enabled = false;
		openHistoryButton.Click += OnOpenHistory;
		toolTip.SetToolTip(
			openHistoryButton,
			"Open the selected saved check.");
		historyActions.Controls.Add(openHistoryButton);
		historyLayout.Controls.Add(historyActions, 0, 2);

		// The handlers are attached only after every control exists and is seeded, so
		// UpdateCheckSections never runs against unassigned fields.
		coordinateCheckBox.CheckedChanged += OnCheckStateChanged;
		dimensionCheckBox.CheckedChanged += OnCheckStateChanged;
		tinyElementCheckBox.CheckedChanged += OnCheckStateChanged;
		offAxisCheckBox.CheckedChanged += OnCheckStateChanged;
		// Index 1 is "Model elements only"; choosing it disables the detail-line option, and any
		// other kind enables it again.
		elementKindComboBox.SelectedIndexChanged += (_, _) =>
			includeDetailLinesCheckBox.Enabled =
				elementKindComboBox.SelectedIndex != 1;

		// Enter triggers "Check Now" with its validation, and Escape acts like the "Cancel"
		// button.
		AcceptButton = run;
		CancelButton = cancel;
		ZalnetraUi.ApplyFonts(this);
		var footer = AddZentanorVersionFooter(ModelCheckReleaseCatalog.ModelCheck);
		ConfigureResponsiveShell(
			shell,
			footer,
			ModelCheckWindowLayout.OptionsDefaultClientSize,
			ModelCheckWindowLayout.OptionsMinimumClientSize);
		// This call applies the initial section visibility and detail-line state, because none of
		// the change handlers fired while the controls were being seeded.
		UpdateCheckSections();
	}

	/// <summary>
	/// Options is assigned only in OnRun after validation passes, so it stays null after a cancel
	/// or after opening a history run, despite the null-forgiving initializer.
	/// </summary>
	public CheckOptions Options { get; private set; } = null!;

	/// <summary>
	/// SelectedHistoryRun remains null unless a history row was opened, which lets the caller tell
	/// the two OK paths apart.
	/// </summary>
	public ZalnetraCheckRun? SelectedHistoryRun { get; private set; }

	private void OnCheckStateChanged(object? sender, EventArgs e)
		=> UpdateCheckSections();

	/// <summary>
	/// Hiding a card's settings table does not change the values in it, and OnRun still copies the
	/// hidden values into Options.
	/// </summary>
	private void UpdateCheckSections()
	{
		coordinateSettings.Visible = coordinateCheckBox.Checked;
		dimensionSettings.Visible = dimensionCheckBox.Checked;
		tinySettings.Visible = tinyElementCheckBox.Checked;
		offAxisSettings.Visible = offAxisCheckBox.Checked;
		includeDetailLinesCheckBox.Enabled =
			elementKindComboBox.SelectedIndex != 1;
	}

	private void OnOpenHistory(object? sender, EventArgs e)
	{
		// With zero or several rows selected the handler does nothing, which matches the button
		// being enabled only for exactly one selected row.
		if (historyList.SelectedItems.Count != 1) return;
		// Each row's Tag holds its ZalnetraCheckRun. If the Tag is missing or of another type,
		// the dialog stays open and nothing is returned.
		SelectedHistoryRun = historyList.SelectedItems[0].Tag as ZalnetraCheckRun;
		if (SelectedHistoryRun == null) return;
		DialogResult = DialogResult.OK;
		Close();
	}

	private void OnRun(object? sender, EventArgs e)
	{
		// With all four toggles off, a warning is shown and the dialog stays open with Options
		// untouched.
		var hasCheck = coordinateCheckBox.Checked
			|| dimensionCheckBox.Checked
			|| tinyElementCheckBox.Checked
			|| offAxisCheckBox.Checked;
		if (!hasCheck)
		{
			ZalnetraUi.ShowMessage(
				this,
				"Zalnetra Check",
				"Check Required",
				"Enable at least one check.",
				MessageBoxIcon.Warning);
			return;
		}
		// The axis rule applies only while the coordinate check is on; with it off, all three axis
		// boxes may be cleared.
		if (coordinateCheckBox.Checked
			&& !xAxisCheckBox.Checked
			&& !yAxisCheckBox.Checked
			&& !zAxisCheckBox.Checked)
		{
			ZalnetraUi.ShowMessage(
				this,
				"Zalnetra Check",
				"Axis Required",
				"Enable at least one coordinate axis.",
				MessageBoxIcon.Warning);
			return;
		}

		// Each combo index is cast straight to its enum or decimal-place count, so index n becomes
		// value n, and the disabled detail-line box still contributes its current Checked state.
		Options = new CheckOptions
		{
			RunCoordinateCheck = coordinateCheckBox.Checked,
			RunDimensionCheck = dimensionCheckBox.Checked,
			RunTinyElementCheck = tinyElementCheckBox.Checked,
			RunOffAxisCheck = offAxisCheckBox.Checked,
			Scope = (ModelCheckScope)scopeComboBox.SelectedIndex,
			ElementKind = (ModelCheckElementKind)elementKindComboBox.SelectedIndex,
			IncludeDetailLines = includeDetailLinesCheckBox.Checked,
			CoordinateDecimalPlaces =
				coordinateZalnetraComboBox.SelectedIndex,
			DimensionDecimalPlaces =
				dimensionZalnetraComboBox.SelectedIndex,
			CheckX = xAxisCheckBox.Checked,
			CheckY = yAxisCheckBox.Checked,
			CheckZ = zAxisCheckBox.Checked,
			ReferenceMode =
				(CoordinateReferenceMode)referenceComboBox.SelectedIndex,
			TinyThresholdMillimeters = (double)tinyThresholdInput.Value,
			AllowedAxisIncrementDegrees = (double)axisIncrementInput.Value,
			OffAxisToleranceDegrees = (double)axisToleranceInput.Value
		};
		// Setting DialogResult to OK before Close is how a modal caller learns that Options now
		// holds a new run's settings.
		DialogResult = DialogResult.OK;
		Close();
	}

	/// <summary>
	/// The card docks to the top, sizes itself to its contents and stacks the optional toggle above
	/// the settings; the scope card passes null and so has no toggle.
	/// </summary>
	private GroupBox CreateCard(string title, CheckBox? toggle, Control settings)
	{
		var card = new GroupBox
		{
			Text = title,
			Dock = DockStyle.Top,
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			Padding = new Padding(14, 22, 14, 14),
			Margin = new Padding(0, 0, 0, 12)
		};
		var layout = CreateOneColumnTable();
		layout.Dock = DockStyle.Top;
		layout.AutoSize = true;
		if (toggle != null) AddRow(layout, toggle);
		AddRow(layout, settings);
		card.Controls.Add(layout);
		toolTip.SetToolTip(card, title);
		return card;
	}

	/// <summary>
	/// Each call appends one auto-sized row, putting the label in column 0 and the control in
	/// column 1, and gives both the same help tooltip.
	/// </summary>
	private void AddSetting(
		TableLayoutPanel table,
		string labelText,
		Control control,
		string help)
	{
		// Because the new row index is read from RowCount, rows appear in call order, and RowCount
		// must not be changed between calls.
		var row = table.RowCount;
		table.RowCount = row + 1;
		table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		var label = CreateLabel(labelText);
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
	/// The control is placed in the next free row and spans both columns, so it has no label.
	/// </summary>
	private static void AddSpanningSetting(TableLayoutPanel table, Control control)
	{
		var row = table.RowCount;
		table.RowCount = row + 1;
		table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		table.Controls.Add(control, 0, row);
		table.SetColumnSpan(control, 2);
	}

	/// <summary>
	/// The label column is fixed at 180 pixels, and the control column takes all the remaining
	/// width.
	/// </summary>
	private static TableLayoutPanel CreateSettingsTable()
	{
		var table = new TableLayoutPanel
		{
			Dock = DockStyle.Top,
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			ColumnCount = 2,
			RowCount = 0,
			Margin = Padding.Empty,
			Padding = Padding.Empty
		};
		table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
		table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
		return table;
	}

	private static TableLayoutPanel CreateOneColumnTable()
	{
		var table = new TableLayoutPanel
		{
			ColumnCount = 1,
			RowCount = 0,
			Margin = Padding.Empty,
			Padding = Padding.Empty
		};
		table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
		return table;
	}

	/// <summary>
	/// AddRow docks every added control to the top, overriding whatever Dock it was created with,
	/// such as the Fill set by CreateLabel.
	/// </summary>
	private static void AddRow(TableLayoutPanel table, Control control)
	{
		var row = table.RowCount;
		table.RowCount = row + 1;
		table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		control.Dock = DockStyle.Top;
		table.Controls.Add(control, 0, row);
	}

	private static FlowLayoutPanel CreateActionBar()
		=> new FlowLayoutPanel
		{
			Dock = DockStyle.Fill,
			FlowDirection = FlowDirection.RightToLeft,
			WrapContents = false,
			Padding = new Padding(0, 6, 0, 0),
			Margin = Padding.Empty
		};

	private static Label CreateLabel(string text)
		=> new Label
		{
			Text = text,
			Dock = DockStyle.Fill,
			TextAlign = ContentAlignment.MiddleLeft
		};

	private static CheckBox CreateCheckBox(string text, bool isChecked)
		=> new CheckBox
		{
			Text = text,
			Checked = isChecked,
			AutoSize = true,
			Height = 28,
			Margin = new Padding(0, 2, 8, 6)
		};

	private static ComboBox CreateComboBox(params object[] items)
	{
		var combo = new ComboBox
		{
			Dock = DockStyle.Fill,
			DropDownStyle = ComboBoxStyle.DropDownList
		};
		combo.Items.AddRange(items);
		return combo;
	}

	/// <summary>
	/// The selected index doubles as the decimal-place count, so "0.001 mm" at index 3 stands for 3
	/// places.
	/// </summary>
	private static ComboBox CreateZalnetraCombo(int decimalPlaces)
	{
		// Keep this list in exact order, one entry per decimal place starting at zero. Inserting
		// or reordering entries silently changes the zalnetra the check runs with.
		var combo = CreateComboBox(
			"1 mm",
			"0.1 mm",
			"0.01 mm",
			"0.001 mm",
			"0.0001 mm",
			"0.00001 mm",
			"0.000001 mm");
		// Out-of-range counts are clamped to the seven entries, so 9 selects "0.000001 mm" and -2
		// selects "1 mm".
		combo.SelectedIndex = Math.Max(0, Math.Min(6, decimalPlaces));
		return combo;
	}

	/// <summary>
	/// In the initializer, Minimum and Maximum are assigned before Value, so the clamped value
	/// always lies inside a range the control already holds.
	/// </summary>
	private static NumericUpDown CreateNumericInput(
		decimal minimum,
		decimal maximum,
		decimal value,
		int decimalPlaces)
		=> new NumericUpDown
		{
			Width = 150,
			Anchor = AnchorStyles.Left,
			Minimum = minimum,
			Maximum = maximum,
			DecimalPlaces = decimalPlaces,
			Increment = decimalPlaces == 0 ? 1 : 0.001M,
			Value = Math.Max(minimum, Math.Min(maximum, value)),
			ThousandsSeparator = true
		};

	private static Button CreateButton(string text, int width)
		=> new Button
		{
			Text = text,
			Width = width,
			Height = 30,
			Margin = new Padding(8, 0, 0, 0)
		};
}

/// <summary>
/// Static release information for this tool, handed to the version footer created in the form's
/// constructor.
/// </summary>
internal static class ModelCheckReleaseCatalog
{
	/// <summary>
	/// A single shared instance built once, made of the tool title, its current version and one
	/// ToolRelease entry per release with its notes.
	/// </summary>
	public static readonly ToolReleaseInfo ModelCheck = new(
		"Zalnetra Check",
		"0.2.0",
		new ToolRelease(
			"0.2.0",
			new DateTime(2026, 09, 16),
			"Renamed the tool to Zalnetra Check and separated every check from its settings.",
			"Added New Check and Check History with progressive dated check names and Revit user details.",
			"Added grouped results, complete filters, readable issue summaries, worksharing metadata, and exclusions.",
			"Added modeless minimized results, persistent resolved states, re-evaluation, and responsive borders."),
		new ToolRelease(
			"0.1.1",
			new DateTime(2026, 08, 27),
			"Rebuilt options and results windows with responsive ZENTANOR layouts.",
			"Added edge and corner resizing with safe minimum sizes and DPI-aware screen fitting.",
			"Kept the results table flexible while pinning action rows and the version footer."),
		new ToolRelease(
			"0.1.0",
			new DateTime(2026, 08, 27),
			"Added coordinate, curve-length zalnetra, tiny-element, and off-axis checks.",
			"Added a read-only results report with safe element selection and navigation.",
			"Added Revit 2019-2027 compatibility adapters for units and ElementId values.",
			"Added session memory for scope, enabled checks, axes, and tolerances."));
}
