/*
 * Builds a fixed-size dialog that gathers settings for writing floor layer text into a tag
 * parameter and returns them as a FloorLayersOptions object. The constructor lays out the
 * controls, fills the project-parameter list from the caller's choices, restores any saved
 * options, and then syncs which dependent controls are enabled. Pressing Update validates the
 * inputs and builds Options only if every check passes. A failed check resets DialogResult so the
 * dialog stays open. Options stays null after Cancel or until an Update passes validation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

#pragma warning disable CS0618

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Pairs a parameter's display name with its GUID. ToString returns the name, so the combo box
    /// lists each choice by name.
    /// </summary>
    internal class FloorLayersParameterChoice
    {
        public FloorLayersParameterChoice(string name, Guid guid)
        {
            this.Name = name;
            this.Guid = guid;
        }

        public string Name { get; private set; }

        public Guid Guid { get; private set; }

        public override string ToString()
        {
            return this.Name;
        }
    }

    /// <summary>
    /// Settings produced by the dialog on Update. The same type is passed back in as saved options
    /// to prefill the dialog next time.
    /// </summary>
    internal class FloorLayersOptions
    {
        public FloorLayersParameterSource ParameterSource { get; set; }

        public string ParameterName { get; set; }

        public string MaterialInfoParameter1 { get; set; }

        public string MaterialInfoParameter2 { get; set; }

        public string Separator { get; set; }

        public bool IncludeThickness { get; set; }

        public ThicknessPlacement ThicknessPlacement { get; set; }

        /// <summary>
        /// When produced by the dialog, DecimalPlaces is 0 to 10 and UnitFactor is 0.0001 to
        /// 1000000, the bounds of their inputs.
        /// </summary>
        public int DecimalPlaces { get; set; }

        public double UnitFactor { get; set; }

        public string UnitLabel { get; set; }

        public bool AddTagsInViews { get; set; }
    }

    internal class FloorLayersOptionsForm : Form
    {
        private readonly RadioButton zalnetraParameterRadioButton;
        private readonly RadioButton customParameterRadioButton;
        private readonly TextBox parameterNameTextBox;
        private readonly ComboBox customParameterComboBox;
        private readonly TextBox materialInfo1TextBox;
        private readonly TextBox materialInfo2TextBox;
        private readonly TextBox separatorTextBox;
        private readonly CheckBox includeThicknessCheckBox;
        private readonly ComboBox thicknessPlacementComboBox;
        private readonly NumericUpDown decimalsInput;
        private readonly NumericUpDown unitFactorInput;
        private readonly TextBox unitLabelTextBox;
        private readonly CheckBox addTagsInViewsCheckBox;

        /// <summary>
        /// Controls sit at fixed pixel positions in two columns: labels at left 28, inputs at left
        /// 184, each input 308 wide. customParameterChoices may be null or empty. savedOptions may
        /// be null, in which case the built-in defaults stay.
        /// </summary>
        public FloorLayersOptionsForm(string zalnetraParameterName, IList<FloorLayersParameterChoice> customParameterChoices, FloorLayersOptions savedOptions)
        {
            this.ClientSize = new Size(520, 678);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            ZalnetraUi.ConfigureToolForm(this, "Floor Layers Tags");

            Label lblTitle = new Label { Left = 28, Top = 28, Width = 464, Height = 30, Text = "Floor Layers Tags" };
            this.Controls.Add(lblTitle);

            this.Controls.Add(CreateLabel("Parameter mode", 28, 64));
            // Checked is set before the handler is attached, so no event fires here. The explicit
            // OnParameterSourceChanged call at the end of the constructor applies the matching
            // enabled states.
            this.zalnetraParameterRadioButton = new RadioButton { Left = 184, Top = 62, Width = 308, Text = "Use ZALNETRA tag parameter", Checked = true };
            this.zalnetraParameterRadioButton.CheckedChanged += OnParameterSourceChanged;
            this.Controls.Add(this.zalnetraParameterRadioButton);

            this.customParameterRadioButton = new RadioButton { Left = 184, Top = 90, Width = 308, Text = "Use existing project shared parameter" };
            this.customParameterRadioButton.CheckedChanged += OnParameterSourceChanged;
            this.Controls.Add(this.customParameterRadioButton);

            this.Controls.Add(CreateLabel("ZALNETRA name", 28, 130));
            // Falls back to a fixed default name when the caller passes null or whitespace. The
            // box is read-only, so this name is shown but not edited.
            this.parameterNameTextBox = CreateTextBox(184, 126, string.IsNullOrWhiteSpace(zalnetraParameterName) ? "BRIVOTO_FLOOR LAYERS" : zalnetraParameterName);
            this.parameterNameTextBox.ReadOnly = true;
            this.Controls.Add(this.parameterNameTextBox);

            this.Controls.Add(CreateLabel("Project parameter", 28, 170));
            this.customParameterComboBox = new ComboBox { Left = 184, Top = 166, Width = 308, DropDownStyle = ComboBoxStyle.DropDownList };
            if (customParameterChoices != null)
            {
                foreach (FloorLayersParameterChoice choice in customParameterChoices)
                {
                    this.customParameterComboBox.Items.Add(choice);
                }
            }

            // With no choices, the custom mode cannot be chosen at all. ApplySavedOptions and
            // OnParameterSourceChanged both test this Enabled flag.
            if (this.customParameterComboBox.Items.Count > 0)
            {
                this.customParameterComboBox.SelectedIndex = 0;
            }
            else
            {
                this.customParameterRadioButton.Enabled = false;
            }

            this.Controls.Add(this.customParameterComboBox);

            this.Controls.Add(CreateLabel("Material info 01", 28, 214));
            this.materialInfo1TextBox = CreateTextBox(184, 210, "Description");
            this.Controls.Add(this.materialInfo1TextBox);

            this.Controls.Add(CreateLabel("Material info 02", 28, 254));
            this.materialInfo2TextBox = CreateTextBox(184, 250, "Comments");
            this.Controls.Add(this.materialInfo2TextBox);

            this.Controls.Add(CreateLabel("Separator", 28, 294));
            this.separatorTextBox = CreateTextBox(184, 290, " | ");
            this.Controls.Add(this.separatorTextBox);

            this.includeThicknessCheckBox = new CheckBox { Left = 28, Top = 334, Width = 464, Height = 24, Text = "Add layer thickness", Checked = true };
            this.includeThicknessCheckBox.CheckedChanged += OnIncludeThicknessChanged;
            this.Controls.Add(this.includeThicknessCheckBox);

            this.Controls.Add(CreateLabel("Thickness location", 28, 374));
            this.thicknessPlacementComboBox = new ComboBox { Left = 184, Top = 370, Width = 308, DropDownStyle = ComboBoxStyle.DropDownList };
            this.thicknessPlacementComboBox.Items.Add("End");
            this.thicknessPlacementComboBox.Items.Add("Start");
            // Item order matters: OnUpdate and ApplySavedOptions map index 1 to Start and any
            // other index to End.
            this.thicknessPlacementComboBox.SelectedIndex = 0;
            this.Controls.Add(this.thicknessPlacementComboBox);

            this.Controls.Add(CreateLabel("Decimals", 28, 414));
            this.decimalsInput = new NumericUpDown { Left = 184, Top = 410, Width = 308, Minimum = 0, Maximum = 10, Value = 0 };
            this.Controls.Add(this.decimalsInput);

            this.Controls.Add(CreateLabel("Units factor", 28, 454));
            // The minimum above zero keeps the factor positive, and four decimal places allow
            // values down to 0.0001.
            this.unitFactorInput = new NumericUpDown { Left = 184, Top = 450, Width = 308, Minimum = 0.0001m, Maximum = 1000000, DecimalPlaces = 4, Value = 1 };
            this.Controls.Add(this.unitFactorInput);

            this.Controls.Add(CreateLabel("Units label", 28, 494));
            this.unitLabelTextBox = CreateTextBox(184, 490, "mm");
            this.Controls.Add(this.unitLabelTextBox);

            this.addTagsInViewsCheckBox = new CheckBox { Left = 28, Top = 534, Width = 464, Height = 24, Text = "Add floor tags in selected views", Checked = false };
            this.Controls.Add(this.addTagsInViewsCheckBox);

            Label lblHint = new Label
            {
                Left = 28,
                Top = 568,
                Width = 464,
                Height = 38,
                Text = "Default mode uses the same shared parameter identity as the packaged ZALNETRA floor tag family."
            };
            this.Controls.Add(lblHint);

            // With DialogResult.OK set, the form closes after Click runs, unless OnUpdate resets
            // DialogResult to None when validation fails.
            Button okButton = new Button { Text = "Update", Left = 304, Top = 620, Width = 90, Height = 30, DialogResult = DialogResult.OK };
            okButton.Click += OnUpdate;
            this.Controls.Add(okButton);

            Button cancelButton = new Button { Text = "Cancel", Left = 404, Top = 620, Width = 88, Height = 30, DialogResult = DialogResult.Cancel };
            this.Controls.Add(cancelButton);
            this.AcceptButton = okButton;
            this.CancelButton = cancelButton;

            // Order matters here. Saved values are applied first, then the parameter-source state
            // is synced explicitly, because the zalnetra radio may already be checked and so raise
            // no CheckedChanged.
            ApplySavedOptions(savedOptions);
            OnParameterSourceChanged(this, EventArgs.Empty);
            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.StyleToolTitle(lblTitle);
            ZalnetraUi.StyleNote(lblHint);
            ZalnetraUi.AddVersionFooter(this, ToolReleaseCatalog.FloorLayersTags);
        }

        /// <summary>
        /// Null until Update passes validation, and still null after Cancel.
        /// </summary>
        public FloorLayersOptions Options { get; private set; }

        /// <summary>
        /// Placement, decimals, factor and label only matter when thickness is included, so they
        /// follow the checkbox's state.
        /// </summary>
        private void OnIncludeThicknessChanged(object sender, EventArgs e)
        {
            bool enabled = this.includeThicknessCheckBox.Checked;
            this.thicknessPlacementComboBox.Enabled = enabled;
            this.decimalsInput.Enabled = enabled;
            this.unitFactorInput.Enabled = enabled;
            this.unitLabelTextBox.Enabled = enabled;
        }

        /// <summary>
        /// Shared by both radio buttons. The name box is enabled only in zalnetra mode. The combo
        /// box is enabled only in custom mode, and only when the custom radio is enabled because
        /// choices exist.
        /// </summary>
        private void OnParameterSourceChanged(object sender, EventArgs e)
        {
            bool useZalnetraName = this.zalnetraParameterRadioButton.Checked;
            this.parameterNameTextBox.Enabled = useZalnetraName;
            this.customParameterComboBox.Enabled = !useZalnetraName && this.customParameterRadioButton.Enabled;
        }

        /// <summary>
        /// Checks run in order: parameter name, then separator, then units label. The first failure
        /// shows a warning and returns without setting Options.
        /// </summary>
        private void OnUpdate(object sender, EventArgs e)
        {
            string selectedParameterName = GetSelectedParameterName();
            if (selectedParameterName.Length == 0)
            {
                ZalnetraUi.ShowMessage(this, "Floor Layers Tags", "Parameter Required", "Select a shared parameter.", MessageBoxIcon.Warning);
                this.DialogResult = DialogResult.None;
                return;
            }

            // Whitespace-only separators are rejected, but an accepted separator is stored
            // untrimmed, so the default " | " keeps its spaces.
            if (string.IsNullOrWhiteSpace(this.separatorTextBox.Text))
            {
                ZalnetraUi.ShowMessage(this, "Floor Layers Tags", "Separator Required", "Separator cannot be empty.", MessageBoxIcon.Warning);
                this.DialogResult = DialogResult.None;
                return;
            }

            string unitLabel = this.unitLabelTextBox.Text.Trim();
            // The units label is required only when thickness is on. An empty label is accepted
            // when thickness is off.
            if (this.includeThicknessCheckBox.Checked && unitLabel.Length == 0)
            {
                ZalnetraUi.ShowMessage(this, "Floor Layers Tags", "Units Required", "Units label cannot be empty when thickness is enabled.", MessageBoxIcon.Warning);
                this.DialogResult = DialogResult.None;
                return;
            }

            // Material info names are trimmed and may be empty, since nothing validates them.
            // ParameterName carries only the choice's name, not its GUID.
            this.Options = new FloorLayersOptions
            {
                ParameterSource = this.zalnetraParameterRadioButton.Checked ? FloorLayersParameterSource.ZalnetraParameter : FloorLayersParameterSource.ExistingProjectParameter,
                ParameterName = selectedParameterName,
                MaterialInfoParameter1 = this.materialInfo1TextBox.Text.Trim(),
                MaterialInfoParameter2 = this.materialInfo2TextBox.Text.Trim(),
                Separator = this.separatorTextBox.Text,
                IncludeThickness = this.includeThicknessCheckBox.Checked,
                ThicknessPlacement = this.thicknessPlacementComboBox.SelectedIndex == 1 ? ThicknessPlacement.Start : ThicknessPlacement.End,
                DecimalPlaces = decimal.ToInt32(this.decimalsInput.Value),
                UnitFactor = decimal.ToDouble(this.unitFactorInput.Value),
                UnitLabel = unitLabel,
                AddTagsInViews = this.addTagsInViewsCheckBox.Checked
            };
        }

        /// <summary>
        /// In zalnetra mode, returns the read-only box's trimmed text. In custom mode, returns the
        /// selected choice's name, or an empty string when nothing is selected, which OnUpdate then
        /// rejects.
        /// </summary>
        private string GetSelectedParameterName()
        {
            if (this.zalnetraParameterRadioButton.Checked)
            {
                return this.parameterNameTextBox.Text.Trim();
            }

            FloorLayersParameterChoice choice = this.customParameterComboBox.SelectedItem as FloorLayersParameterChoice;
            return choice == null ? string.Empty : choice.Name;
        }

        /// <summary>
        /// Null leaves every default in place. A null string inside the saved options also keeps
        /// that control's current default text.
        /// </summary>
        private void ApplySavedOptions(FloorLayersOptions savedOptions)
        {
            if (savedOptions == null)
            {
                return;
            }

            // A saved custom parameter is restored only if a choice with the same name, ignoring
            // case, is still listed; if not, the form keeps the zalnetra mode checked in the
            // constructor.
            if (savedOptions.ParameterSource == FloorLayersParameterSource.ExistingProjectParameter && this.customParameterRadioButton.Enabled)
            {
                int customIndex = FindCustomParameterIndex(savedOptions.ParameterName);
                if (customIndex >= 0)
                {
                    this.customParameterComboBox.SelectedIndex = customIndex;
                    this.customParameterRadioButton.Checked = true;
                }
            }
            else
            {
                // Reached for any saved zalnetra source, and also for a saved custom source when
                // the custom radio is disabled because no choices exist.
                this.zalnetraParameterRadioButton.Checked = true;
            }

            this.materialInfo1TextBox.Text = savedOptions.MaterialInfoParameter1 ?? this.materialInfo1TextBox.Text;
            this.materialInfo2TextBox.Text = savedOptions.MaterialInfoParameter2 ?? this.materialInfo2TextBox.Text;
            this.separatorTextBox.Text = savedOptions.Separator ?? this.separatorTextBox.Text;
            this.includeThicknessCheckBox.Checked = savedOptions.IncludeThickness;
            this.thicknessPlacementComboBox.SelectedIndex = savedOptions.ThicknessPlacement == ThicknessPlacement.Start ? 1 : 0;
            // NumericUpDown throws when Value falls outside Minimum..Maximum, so saved numbers are
            // clamped first. For example, a saved factor of 0 becomes 0.0001, and 12 decimals
            // become 10.
            this.decimalsInput.Value = ClampDecimal(savedOptions.DecimalPlaces, this.decimalsInput.Minimum, this.decimalsInput.Maximum);
            this.unitFactorInput.Value = ClampDecimal((decimal)savedOptions.UnitFactor, this.unitFactorInput.Minimum, this.unitFactorInput.Maximum);
            this.unitLabelTextBox.Text = savedOptions.UnitLabel ?? this.unitLabelTextBox.Text;
            this.addTagsInViewsCheckBox.Checked = savedOptions.AddTagsInViews;
            // Called directly so the thickness controls match the restored checkbox even when
            // Checked did not change and no event fired.
            OnIncludeThicknessChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Linear scan that returns the index of the first case-insensitive name match, or -1 if
        /// there is none. With duplicate names, the earlier item wins.
        /// </summary>
        private int FindCustomParameterIndex(string parameterName)
        {
            for (int index = 0; index < this.customParameterComboBox.Items.Count; index++)
            {
                FloorLayersParameterChoice choice = this.customParameterComboBox.Items[index] as FloorLayersParameterChoice;
                if (choice != null && string.Equals(choice.Name, parameterName, StringComparison.OrdinalIgnoreCase))
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns minimum when the value is below the range, maximum when above it, and the value
        /// itself otherwise. For example, (12, 0, 10) gives 10.
        /// </summary>
        private static decimal ClampDecimal(decimal value, decimal minimum, decimal maximum)
        {
            if (value < minimum)
            {
                return minimum;
            }

            return value > maximum ? maximum : value;
        }

        private static Label CreateLabel(string text, int left, int top)
        {
            // Places the label 3 pixels below the top given for its row, which is the top used for
            // that row's input.
            return new Label { Text = text, Left = left, Top = top + 3, Width = 140, Height = 22 };
        }

        private static TextBox CreateTextBox(int left, int top, string text)
        {
            return new TextBox { Left = left, Top = top, Width = 308, Text = text };
        }
    }

}
