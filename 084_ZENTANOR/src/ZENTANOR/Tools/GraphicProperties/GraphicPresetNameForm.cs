/*
 * A modal dialog that asks for a preset name and returns it trimmed through PresetName when the
 * user saves. Every edit re-runs UpdateState, which enables Save only for a non-blank name and
 * changes the note to a replace warning when the name is already taken. Layout is recomputed on
 * each Layout event and again on Shown, so the controls follow both the form size and the header
 * and footer that ZalnetraUi adds. The caller reads PresetName only after the dialog returns
 * DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;

namespace ZENTANOR.Tools.GraphicProperties
{
    internal sealed class GraphicPresetNameForm : Form
    {
        private const int MarginSize = 28;
        private readonly HashSet<string> existingNames;
        private readonly Panel masterGrid;
        private readonly Label titleLabel;
        private readonly Label nameLabel;
        private readonly TextBox nameTextBox;
        private readonly Label noteLabel;
        private readonly Button saveButton;
        private readonly Button cancelButton;

        public GraphicPresetNameForm(IEnumerable<string> existingNames)
        {
            // A null sequence becomes an empty set. The current-culture, case-insensitive comparer
            // makes "Wall" and "wall" the same name for the duplicate warning.
            this.existingNames = new HashSet<string>(existingNames ?? Enumerable.Empty<string>(), StringComparer.CurrentCultureIgnoreCase);
            ClientSize = new System.Drawing.Size(560, 300);
            MinimumSize = new System.Drawing.Size(500, 290);
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            ZalnetraUi.ConfigureToolForm(this, "Graphic Properties");

            masterGrid = new Panel { Name = "MasterGrid" }; Controls.Add(masterGrid);
            titleLabel = NewLabel("Save Graphic Properties", "toolTitle"); masterGrid.Controls.Add(titleLabel);
            nameLabel = NewLabel("Preset name", "nameLabel"); masterGrid.Controls.Add(nameLabel);
            nameTextBox = new TextBox { Name = "presetName" };
            // Each keystroke re-checks blankness and duplication, so the Save button and the note
            // always match the current text.
            nameTextBox.TextChanged += (_, __) => UpdateState();
            masterGrid.Controls.Add(nameTextBox);
            noteLabel = NewLabel("The complete source state is stored in this project.", "nameNote"); masterGrid.Controls.Add(noteLabel);
            saveButton = NewButton("Save", "saveButton"); saveButton.Click += OnSave; masterGrid.Controls.Add(saveButton);
            // Cancel closes the dialog through its DialogResult without running any handler, so
            // PresetName stays null.
            cancelButton = NewButton("Cancel", "cancelButton"); cancelButton.DialogResult = DialogResult.Cancel; masterGrid.Controls.Add(cancelButton);
            // Enter and Escape map to Save and Cancel. OnSave still checks for a blank name, so
            // Enter cannot save an empty one.
            AcceptButton = saveButton; CancelButton = cancelButton;

            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.StyleToolTitle(titleLabel); ZalnetraUi.StyleSectionTitle(nameLabel); ZalnetraUi.StyleNote(noteLabel);
            ZalnetraUi.AddVersionFooter(this, GraphicPropertiesReleaseInfo.Current);
            ZalnetraUi.EnableResponsiveForm(this, MinimumSize);
            Layout += (_, __) => ArrangeControls();
            Shown += (_, __) => { ArrangeControls(); nameTextBox.Focus(); };
            // The name box starts empty, so this first UpdateState leaves Save disabled.
            UpdateState(); ArrangeControls();
        }

        /// <summary>
        /// Null unless OnSave accepted a non-blank name.
        /// </summary>
        public string PresetName { get; private set; }

        private void ArrangeControls()
        {
            Control footer = Controls["versionFooter"];
            Control header = Controls["__zentanorHeader"];
            // Controls are looked up by name in the form, so these names must match what
            // ZalnetraUi adds; when either is missing the client edge is used.
            int top = (header == null ? 0 : header.Bottom) + 18;
            int bottom = (footer == null ? ClientSize.Height : footer.Top) - 14;
            // Horizontal margins are 28 px on each side. For the default 560 px client width, the
            // grid is 504 px wide, with a floor of 300.
            int width = Math.Max(300, ClientSize.Width - (MarginSize * 2));
            masterGrid.SetBounds(MarginSize, top, width, Math.Max(160, bottom - top));
            // This is the buttons' top: the grid height minus 34 leaves room for a 30 px button
            // row. For example, a 268 px grid puts the buttons at 234, and a small grid keeps them
            // at 126 or lower.
            int gridHeight = Math.Max(126, masterGrid.ClientSize.Height - 34);
            titleLabel.SetBounds(0, 0, width, 30);
            nameLabel.SetBounds(0, 50, 110, 24);
            nameTextBox.SetBounds(120, 48, Math.Max(120, width - 120), 26);
            noteLabel.SetBounds(0, 92, width, Math.Max(30, gridHeight - 100));
            cancelButton.SetBounds(width - 96, gridHeight, 96, 30);
            // Save sits 108 px left of Cancel, which leaves a 12 px gap between the two 96 px
            // buttons.
            saveButton.SetBounds(cancelButton.Left - 108, gridHeight, 96, 30);
        }

        private void UpdateState()
        {
            string name = (nameTextBox.Text ?? string.Empty).Trim();
            saveButton.Enabled = name.Length > 0;
            // The name is trimmed before lookup, so " wall " still matches a stored "Wall".
            noteLabel.Text = existingNames.Contains(name)
                ? "This name already exists. Save will replace its stored source state."
                : "The complete source state is stored in this project.";
        }

        private void OnSave(object sender, EventArgs args)
        {
            string name = (nameTextBox.Text ?? string.Empty).Trim();
            // This guard covers Enter on AcceptButton as well as the click.
            if (name.Length == 0) return;
            PresetName = name;
            DialogResult = DialogResult.OK;
            Close();
        }

        private static Label NewLabel(string text, string name)
        {
            // AutoSize is off so the fixed bounds from ArrangeControls are not overridden by text
            // measurement.
            return new Label { Text = text, Name = name, AutoSize = false };
        }

        private static Button NewButton(string text, string name)
        {
            return new Button { Text = text, Name = name, UseCompatibleTextRendering = true };
        }
    }
}
