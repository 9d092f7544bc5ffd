/*
 * A dialog for editing one insulation type definition. It is prefilled from the definition passed
 * in, rebuilds a live preview whenever an input changes, and on Apply builds a new definition that
 * keeps the original Id. The chosen color is kept in selectedColor, which ChooseColor,
 * UpdatePreview and Apply all share. Controls are placed at fixed positions by ArrangeControls,
 * which runs again on every Layout and on Shown. Callers should read EditedDefinition only after
 * the dialog closes with OK, because only Apply sets it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class SmartInsulationTypeEditorForm : Form
    {
        /// <summary>
        /// Margin in pixels, used for the left, right and bottom edges in ArrangeControls.
        /// </summary>
        private const int Outer = 28;

        /// <summary>
        /// Taken from the incoming definition and passed unchanged into every rebuilt definition,
        /// so editing never changes the type's identity.
        /// </summary>
        private readonly string typeId;
        private readonly Label titleLabel;
        private readonly Label nameLabel;
        private readonly TextBox nameInput;
        private readonly Label shapeLabel;
        private readonly RadioButton waterproofRadio;
        private readonly RadioButton thermalRadio;
        private readonly Label widthLabel;
        private readonly NumericUpDown widthInput;
        private readonly Label widthUnitLabel;
        private readonly Label densityLabel;
        private readonly NumericUpDown densityInput;
        private readonly Label densityUnitLabel;
        private readonly Label colorLabel;
        private readonly Button colorButton;
        private readonly Panel colorSwatch;
        private readonly Label definitionNote;
        private readonly SmartInsulationPreviewControl preview;
        private readonly Button applyButton;
        private readonly Button cancelButton;
        /// <summary>
        /// The current color, kept as a field because the color dialog is the only control that
        /// edits it.
        /// </summary>
        private Color selectedColor;

        public SmartInsulationTypeEditorForm(SmartInsulationTypeDefinition definition)
        {
            if (definition == null) throw new ArgumentNullException("definition");
            typeId = definition.Id;
            Text = "ZENTANOR | Smart Insulation | Edit Type";
            ClientSize = new Size(700, 600);
            MinimumSize = new Size(620, 550);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ZalnetraUi.ConfigureToolForm(this, "Smart Insulation | Edit Type");

            titleLabel = NewLabel("Edit Insulation Type", "editorTitle");
            nameLabel = NewLabel("Type name", "editorNameLabel");
            nameInput = new TextBox { Name = "editorNameInput", Text = definition.Name };
            shapeLabel = NewLabel("Pattern shape", "editorShapeLabel");
            // If Mode is neither value, both radios start unchecked, and UpdatePreview and Apply
            // then treat the type as Thermal.
            waterproofRadio = NewRadio("Dashed ribbon", "editorWaterproofMode", definition.Mode == SmartInsulationMode.Waterproofing);
            thermalRadio = NewRadio("Thermal loops", "editorThermalMode", definition.Mode == SmartInsulationMode.Thermal);
            widthLabel = NewLabel("Width", "editorWidthLabel");
            // Minimum and Maximum are set before Value because initializer assignments run in
            // order, and a NumericUpDown throws when Value is outside its current range. Under the
            // default maximum of 100, a width of 500 would fail.
            widthInput = new NumericUpDown
            {
                Name = "editorWidthInput",
                DecimalPlaces = 1,
                Minimum = 1m,
                Maximum = 1000m,
                Increment = 5m,
                Value = Clamp((decimal)definition.WidthMillimeters, 1m, 1000m)
            };
            widthUnitLabel = NewLabel("mm", "editorWidthUnit");
            densityLabel = NewLabel("Density", "editorDensityLabel");
            densityInput = new NumericUpDown
            {
                Name = "editorDensityInput",
                DecimalPlaces = 1,
                Minimum = 0.5m,
                Maximum = 100m,
                Increment = 0.5m,
                Value = Clamp((decimal)definition.DensityPerMeter, 0.5m, 100m)
            };
            densityUnitLabel = NewLabel("repeats / m", "editorDensityUnit");
            colorLabel = NewLabel("Color", "editorColorLabel");
            // FromArgb(int) keeps the alpha byte, so a stored transparent color stays transparent
            // in the swatch and preview.
            selectedColor = Color.FromArgb(definition.ColorArgb);
            colorButton = NewButton("Choose Color", "editorColorButton");
            colorSwatch = new Panel { Name = "editorColorSwatch", BackColor = selectedColor };
            definitionNote = NewLabel("Thermal: one repeat is one batt loop. Waterproof: one repeat is an equal dash and gap.", "editorDefinitionNote");
            preview = new SmartInsulationPreviewControl { Name = "editorPreview" };
            applyButton = NewButton("Apply", "editorApplyButton");
            cancelButton = NewButton("Cancel", "editorCancelButton");

            Controls.AddRange(new Control[] {
                titleLabel, nameLabel, nameInput, shapeLabel, waterproofRadio, thermalRadio,
                widthLabel, widthInput, widthUnitLabel, densityLabel, densityInput, densityUnitLabel,
                colorLabel, colorButton, colorSwatch, definitionNote, preview, applyButton, cancelButton
            });
            // Handlers are attached only after every control exists, so UpdatePreview never reads
            // an unset field. Toggling the radios fires both handlers, which only rebuilds the
            // preview twice.
            waterproofRadio.CheckedChanged += delegate { UpdatePreview(); };
            thermalRadio.CheckedChanged += delegate { UpdatePreview(); };
            nameInput.TextChanged += delegate { UpdatePreview(); };
            widthInput.ValueChanged += delegate { UpdatePreview(); };
            densityInput.ValueChanged += delegate { UpdatePreview(); };
            colorButton.Click += ChooseColor;
            applyButton.Click += Apply;
            cancelButton.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            // Enter runs Apply, including its name check, and Esc runs the cancel handler.
            AcceptButton = applyButton;
            CancelButton = cancelButton;

            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.StyleToolTitle(titleLabel);
            ZalnetraUi.StyleSectionTitle(nameLabel); ZalnetraUi.StyleSectionTitle(shapeLabel);
            ZalnetraUi.StyleSectionTitle(widthLabel); ZalnetraUi.StyleSectionTitle(densityLabel); ZalnetraUi.StyleSectionTitle(colorLabel);
            ZalnetraUi.StyleNote(widthUnitLabel); ZalnetraUi.StyleNote(densityUnitLabel); ZalnetraUi.StyleNote(definitionNote);
            ZalnetraUi.AddVersionFooter(this, SmartInsulationReleaseInfo.Current);
            ZalnetraUi.EnableResponsiveForm(this, new Size(620, 550));
            // Resizing raises Layout, which re-runs the absolute placement. Shown runs it again
            // once the final client size is known.
            Layout += delegate { ArrangeControls(); };
            Shown += delegate { ArrangeControls(); };
            // Builds the first preview before any input has changed, so it shows the incoming
            // definition.
            UpdatePreview();
            ArrangeControls();
        }

        /// <summary>
        /// Stays null unless Apply passes its name check, so a cancelled or closed dialog yields
        /// null.
        /// </summary>
        public SmartInsulationTypeDefinition EditedDefinition { get; private set; }

        private void UpdatePreview()
        {
            // A blank name shows the placeholder "Insulation Type" here, but Apply still rejects a
            // blank name.
            preview.Definition = new SmartInsulationTypeDefinition(
                typeId,
                string.IsNullOrWhiteSpace(nameInput.Text) ? "Insulation Type" : nameInput.Text.Trim(),
                waterproofRadio.Checked ? SmartInsulationMode.Waterproofing : SmartInsulationMode.Thermal,
                (double)widthInput.Value,
                (double)densityInput.Value,
                selectedColor.ToArgb());
        }

        private void ChooseColor(object sender, EventArgs args)
        {
            using (ColorDialog dialog = new ColorDialog { Color = selectedColor, FullOpen = true })
            {
                // Cancelling the color dialog leaves selectedColor, the swatch and the preview
                // unchanged.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                selectedColor = dialog.Color;
                colorSwatch.BackColor = selectedColor;
                UpdatePreview();
            }
        }

        private void Apply(object sender, EventArgs args)
        {
            // Trimming means a name made only of spaces counts as empty.
            string cleanName = (nameInput.Text ?? string.Empty).Trim();
            if (cleanName.Length == 0)
            {
                ZalnetraUi.ShowMessage(this, "Smart Insulation", "Type Name Required",
                    "Enter a name for this insulation type.", MessageBoxIcon.Information);
                return;
            }
            EditedDefinition = new SmartInsulationTypeDefinition(
                typeId,
                cleanName,
                waterproofRadio.Checked ? SmartInsulationMode.Waterproofing : SmartInsulationMode.Thermal,
                (double)widthInput.Value,
                (double)densityInput.Value,
                selectedColor.ToArgb());
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Positions every control in absolute pixels, with inputs in a column at x = 160. For
        /// example, at 700x600 with no footer: footerTop = 572, contentWidth = 644 and buttonY =
        /// 534. The preview height is max(120, 534 - 328) = 206, Cancel sits at x = 576 and Apply
        /// at x = 470.
        /// </summary>
        private void ArrangeControls()
        {
            // The string indexer returns null when no child is named "versionFooter", and the
            // bottom margin is then used instead.
            Control footer = Controls["versionFooter"];
            int footerTop = footer == null ? ClientSize.Height - Outer : footer.Top - 14;
            // A floor of 100 keeps widths positive when the form is very narrow.
            int contentWidth = Math.Max(100, ClientSize.Width - (Outer * 2));
            const int labelW = 160;

            titleLabel.SetBounds(Outer, 22, contentWidth, 34);
            nameLabel.SetBounds(Outer, 72, 120, 26);
            // Input width is contentWidth - 132 so that, starting at x = 160, its right edge lands
            // at the same Outer margin as the title. The floor of 180 can push it past that edge
            // on narrow forms.
            nameInput.SetBounds(labelW, 70, Math.Max(180, contentWidth - 132), 30);
            shapeLabel.SetBounds(Outer, 114, 120, 26);
            waterproofRadio.SetBounds(labelW, 112, 156, 28);
            thermalRadio.SetBounds(labelW + 166, 112, 156, 28);
            widthLabel.SetBounds(Outer, 156, 120, 26);
            widthInput.SetBounds(labelW, 154, 130, 28);
            widthUnitLabel.SetBounds(labelW + 140, 157, 60, 24);
            densityLabel.SetBounds(Outer, 196, 120, 26);
            densityInput.SetBounds(labelW, 194, 130, 28);
            densityUnitLabel.SetBounds(labelW + 140, 197, 120, 24);
            colorLabel.SetBounds(Outer, 236, 120, 26);
            colorButton.SetBounds(labelW, 234, 130, 30);
            colorSwatch.SetBounds(labelW + 140, 238, 54, 22);
            definitionNote.SetBounds(Outer, 276, contentWidth, 28);

            int buttonY = footerTop - 38;
            // The preview fills the space between the note and the buttons, leaving a 16 px gap
            // above buttonY, but never drops below 120 px tall.
            preview.SetBounds(Outer, 312, contentWidth, Math.Max(120, buttonY - 328));
            cancelButton.SetBounds(ClientSize.Width - Outer - 96, buttonY, 96, 32);
            // Apply sits left of Cancel with a 10 px gap, following Cancel's right-anchored
            // position.
            applyButton.SetBounds(cancelButton.Left - 106, buttonY, 96, 32);
        }

        private static decimal Clamp(decimal value, decimal minimum, decimal maximum)
        {
            // Raising to minimum first and then lowering to maximum returns minimum for anything
            // below range, for example Clamp(0.2, 0.5, 100) = 0.5.
            return Math.Min(maximum, Math.Max(minimum, value));
        }

        private static Label NewLabel(string text, string name)
        {
            // AutoSize is off so the sizes from SetBounds in ArrangeControls stick.
            return new Label { Text = text, Name = name, AutoSize = false };
        }

        private static RadioButton NewRadio(string text, string name, bool value)
        {
            // AutoSize is off so the fixed 156 px widths hold. Both radios share this form as
            // parent, so checking one unchecks the other.
            return new RadioButton { Text = text, Name = name, Checked = value, AutoSize = false };
        }

        private static Button NewButton(string text, string name)
        {
            // Compatible text rendering draws button captions with GDI+ instead of GDI.
            return new Button { Text = text, Name = name, UseCompatibleTextRendering = true };
        }
    }
}
