/*
 * Builds a WinForms dialog that edits the PDF export settings for a Revit document and, when
 * confirmed, exposes the result as a SmartExporterPdfSetup. The constructor picks a starting setup
 * and lays out four group boxes. Their content depends on whether the document supports native
 * Revit PDF export. Change handlers are wired only after every control has its starting value, so
 * filling the form never counts as an edit. A later edit goes through SupportedValueEdited, which
 * turns the override on and refreshes dependent visibility through UpdateEnabledState.
 * ApplyAndClose writes control values onto a clone of the starting setup, so fields the form does
 * not show pass through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class PdfSetupEditorForm : Form
    {
        private readonly CheckBox enabledCheckBox;
        private readonly ComboBox colorComboBox;
        /// <summary>
        /// Like the placement, paper, zoom, quality and visibility controls below, this is created
        /// only when nativePdf is true and stays null otherwise, which is why handler wiring checks
        /// for null and ApplyAndClose reads these only under nativePdf.
        /// </summary>
        private readonly ComboBox orientationComboBox;
        private readonly ComboBox placementComboBox;
        private readonly ComboBox paperComboBox;
        private readonly ComboBox zoomTypeComboBox;
        private readonly NumericUpDown zoomNumeric;
        private readonly ComboBox rasterQualityComboBox;
        private readonly ComboBox exportQualityComboBox;
        private readonly CheckBox cropCheckBox;
        private readonly CheckBox scopeCheckBox;
        private readonly CheckBox referenceCheckBox;
        private readonly CheckBox tagsCheckBox;
        private readonly CheckBox halftoneCheckBox;
        private readonly CheckBox coincidentCheckBox;
        private readonly CheckBox linksCheckBox;
        private readonly CheckBox stopOnErrorCheckBox;
        /// <summary>
        /// Never null, because the constructor turns a null preset name into an empty string; it is
        /// stamped onto the result as BasePresetName.
        /// </summary>
        private readonly string basePresetName;
        /// <summary>
        /// Fixed at construction; every branch that builds, reads or toggles the mode-specific
        /// controls depends on it.
        /// </summary>
        private readonly bool nativePdf;
        private readonly Label setupStateNote;
        /// <summary>
        /// Untouched copy of the starting setup. ApplyAndClose clones it so that properties without
        /// a control keep their starting values.
        /// </summary>
        private readonly SmartExporterPdfSetup initialSetup;
        /// <summary>
        /// Placed in the same value cell as orientationComboBox; UpdateEnabledState shows exactly
        /// one of the two.
        /// </summary>
        private readonly Label automaticOrientationNote;
        private readonly Label automaticZoomNote;

        public PdfSetupEditorForm(Document document, string presetName, SmartExporterPdfSetup currentSetup)
        {
            basePresetName = presetName ?? string.Empty;
            nativePdf = RevitExportCompatibility.SupportsNativePdf(document);
            // A passed-in setup is reused only when it was made for the same preset, compared
            // case-insensitively in the current culture. For example, a setup with base "A3 Color"
            // is reused for preset "a3 color", but for preset "A1" the document's stored setup is
            // read instead.
            SmartExporterPdfSetup setup = currentSetup != null
                && string.Equals(currentSetup.BasePresetName ?? string.Empty, basePresetName, StringComparison.CurrentCultureIgnoreCase)
                    ? currentSetup.Clone()
                    : RevitExportCompatibility.ReadPdfSetup(document, presetName);
            // Cloned again so the controls never share an instance with initialSetup.
            initialSetup = setup.Clone();

            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            ClientSize = new Size(820, 760);
            MinimumSize = new Size(720, 680);
            MaximizeBox = true;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this, "PDF Setup");

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.AutoScroll = true;
            root.AutoScrollMinSize = new Size(660, 540);
            root.Padding = new Padding(24, 18, 24, 16);
            root.ColumnCount = 1;
            root.RowCount = 5;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            Controls.Add(root);

            Label title = new Label();
            title.Text = "PDF Setup";
            title.Dock = DockStyle.Fill;
            title.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            root.Controls.Add(title, 0, 0);

            enabledCheckBox = new CheckBox();
            enabledCheckBox.Text = nativePdf
                ? "Override the selected Revit setup for this BRIVOTO Exporter project"
                : "Use custom PDF color for this project";
            // Checked is set before the CheckedChanged handler is attached on the next line, so
            // UpdateEnabledState does not run before the combo boxes it reads exist.
            enabledCheckBox.Checked = setup.Enabled;
            enabledCheckBox.Dock = DockStyle.Fill;
            enabledCheckBox.CheckedChanged += delegate { UpdateEnabledState(); };
            root.Controls.Add(enabledCheckBox, 0, 1);

            TableLayoutPanel contentGrid = new TableLayoutPanel();
            contentGrid.Name = "pdfSetupMasterGrid";
            contentGrid.Dock = DockStyle.Fill;
            contentGrid.AutoScroll = true;
            contentGrid.AutoScrollMinSize = new Size(640, 540);
            contentGrid.ColumnCount = 2;
            contentGrid.RowCount = 2;
            contentGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            contentGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            contentGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 40F));
            contentGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 60F));
            root.Controls.Add(contentGrid, 0, 2);

            // The row count must match the rows filled below: four in native mode (paper,
            // orientation, placement, color) and two otherwise (color, processing).
            TableLayoutPanel setupGrid = CreateGroupGrid(contentGrid, nativePdf ? "Paper and placement" : "PDF output", 0, 0, nativePdf ? 4 : 2);
            if (nativePdf)
            {
                // The paper list comes from the document. A saved format that is not in the list
                // falls back to the first option through SelectText.
                paperComboBox = AddComboRow(setupGrid, 0, "Paper format", setup.PaperFormat, RevitExportCompatibility.GetPdfPaperOptions(document));
                orientationComboBox = AddComboRow(setupGrid, 1, "Orientation", setup.PageOrientation, "Auto", "Portrait", "Landscape");
                // Goes into row 1 beside the orientation combo with no caption of its own; it is
                // the "Default" paper alternative to that combo.
                automaticOrientationNote = AddReadOnlyValue(setupGrid, 1, "Automatic from Sheet");
                placementComboBox = AddComboRow(setupGrid, 2, "Paper placement", setup.PaperPlacement, "Center", "LowerLeft", "Margins");
            }
            // BlackLine is offered only in native mode, so a stored BlackLine is shown as
            // GrayScale in the other mode. Confirming then saves GrayScale.
            colorComboBox = AddComboRow(setupGrid, nativePdf ? 3 : 0, "Color depth",
                !nativePdf && string.Equals(setup.ColorDepth, "BlackLine", StringComparison.Ordinal) ? "GrayScale" : setup.ColorDepth,
                nativePdf ? new string[] { "BlackLine", "GrayScale", "Color" } : new string[] { "GrayScale", "Color" });
            colorComboBox.Name = "pdfColorDepth";

            // Native mode fills five rows: scale mode, zoom, image quality, export resolution and
            // processing. The other mode fills three read-only rows.
            TableLayoutPanel rasterGrid = CreateGroupGrid(contentGrid, nativePdf ? "Scale and quality" : "Automatic Sheet geometry", 1, 0, nativePdf ? 5 : 3);
            if (nativePdf)
            {
                zoomTypeComboBox = AddComboRow(rasterGrid, 0, "Scale mode", setup.ZoomType, "FitToPage", "Zoom");
                zoomNumeric = new NumericUpDown();
                zoomNumeric.Dock = DockStyle.Fill;
                zoomNumeric.Minimum = 10M;
                zoomNumeric.Maximum = 1000M;
                // Clamped before assignment because NumericUpDown throws when Value is outside
                // Minimum..Maximum. For example, a stored 5 shows as 10 and a stored 1500 as 1000.
                zoomNumeric.Value = Math.Max(10, Math.Min(1000, setup.ZoomPercentage));
                AddRow(rasterGrid, 1, "Zoom percentage", zoomNumeric);
                // Shares row 1's value cell with zoomNumeric and is shown whenever the scale mode
                // is not "Zoom".
                automaticZoomNote = AddReadOnlyValue(rasterGrid, 1, "Fit to page");
            }
            else
            {
                AddReadOnlyRow(rasterGrid, 0, "Paper size", "Complete Sheet size");
                AddReadOnlyRow(rasterGrid, 1, "Orientation", "Automatic from Sheet");
                AddReadOnlyRow(rasterGrid, 2, "Scale", "Actual Sheet dimensions");
            }
            if (nativePdf)
            {
                rasterQualityComboBox = AddComboRow(rasterGrid, 2, "Image quality", setup.RasterQuality, "Low", "Medium", "High", "Presentation");
                rasterQualityComboBox.Name = "pdfRasterQuality";
            }
            else
            {
                // Fills the second row of the two-row setupGrid created for non-native mode.
                AddReadOnlyRow(setupGrid, 1, "Processing", "Vector / mixed content");
            }
            if (nativePdf)
            {
                exportQualityComboBox = AddComboRow(rasterGrid, 3, "Export resolution", setup.ExportQuality,
                    "DPI72", "DPI144", "DPI300", "DPI600", "DPI1200", "DPI2400", "DPI3600", "DPI4000");
                exportQualityComboBox.Name = "pdfVectorResolution";
                AddReadOnlyRow(rasterGrid, 4, "Processing", "Vector / mixed content");
            }

            TableLayoutPanel visibilityGrid = CreateGroupGrid(contentGrid, nativePdf ? "View visibility" : "Current Sheet appearance", 0, 1, nativePdf ? 8 : 3);
            if (nativePdf)
            {
                cropCheckBox = AddCheckRow(visibilityGrid, 0, "Hide crop boundaries", setup.HideCropBoundaries);
                scopeCheckBox = AddCheckRow(visibilityGrid, 1, "Hide scope boxes", setup.HideScopeBoxes);
                referenceCheckBox = AddCheckRow(visibilityGrid, 2, "Hide reference/work planes", setup.HideReferencePlanes);
                tagsCheckBox = AddCheckRow(visibilityGrid, 3, "Hide unreferenced view tags", setup.HideUnreferencedViewTags);
                halftoneCheckBox = AddCheckRow(visibilityGrid, 4, "Replace halftone with thin lines", setup.ReplaceHalftoneWithThinLines);
                coincidentCheckBox = AddCheckRow(visibilityGrid, 5, "Mask coincident lines", setup.MaskCoincidentLines);
                linksCheckBox = AddCheckRow(visibilityGrid, 6, "View links in blue", setup.ViewLinksInBlue);
                stopOnErrorCheckBox = AddCheckRow(visibilityGrid, 7, "Stop native PDF on first error", setup.StopOnError);
            }
            else
            {
                AddReadOnlyRow(visibilityGrid, 0, "Linework and text", "Vector from Revit");
                AddReadOnlyRow(visibilityGrid, 1, "Shadows and images", "Retained from Revit");
                AddReadOnlyRow(visibilityGrid, 2, "Visibility", "Current Sheet");
            }

            // Row 0 holds the note, row 1 the button host and row 2 the quality note. The
            // overrides below resize rows 0 and 2 and leave row 1 at the 34-pixel default.
            TableLayoutPanel tuningGrid = CreateGroupGrid(contentGrid, "Image content", 1, 1, 3);
            Label shadowTuningNote = new Label();
            shadowTuningNote.Dock = DockStyle.Fill;
            shadowTuningNote.AutoSize = false;
            shadowTuningNote.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            shadowTuningNote.Text = "Shadows remain visible. Revit may supply shadowed or shaded views as image content.";
            tuningGrid.SetColumnSpan(shadowTuningNote, 2);
            tuningGrid.Controls.Add(shadowTuningNote, 0, 0);
            tuningGrid.RowStyles[0].Height = 68F;
            tuningGrid.RowStyles[2].Height = 102F;

            Button maximumRasterButton = new Button();
            maximumRasterButton.Name = "pdfShadowBalanced";
            maximumRasterButton.Dock = DockStyle.Fill;
            maximumRasterButton.Margin = new Padding(2);
            maximumRasterButton.Text = "High image quality";
            // Always applies the balanced candidate (maximumRaster false), whatever the button's
            // text suggests.
            maximumRasterButton.Click += delegate { ApplyShadowQualityCandidate(false); };
            // Both the button and its host are hidden outside native mode, so the button can only
            // be clicked when the native-only combos exist.
            maximumRasterButton.Visible = nativePdf;
            TableLayoutPanel maximumRasterHost = new TableLayoutPanel();
            maximumRasterHost.Dock = DockStyle.Fill;
            maximumRasterHost.Margin = Padding.Empty;
            maximumRasterHost.ColumnCount = 1;
            maximumRasterHost.RowCount = 1;
            maximumRasterHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            maximumRasterHost.Controls.Add(maximumRasterButton, 0, 0);
            maximumRasterHost.Visible = nativePdf;
            tuningGrid.SetColumnSpan(maximumRasterHost, 2);
            tuningGrid.Controls.Add(maximumRasterHost, 0, 1);
            Label shadowQualityNote = new Label();
            shadowQualityNote.Dock = DockStyle.Fill;
            shadowQualityNote.AutoSize = false;
            shadowQualityNote.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            shadowQualityNote.Text = nativePdf
                ? "High image quality: Presentation, Color, at least 600 DPI. Linework remains vector wherever Revit supports it."
                : "Embedded image resolution is supplied by Revit. Full-Sheet image conversion is disabled.";
            tuningGrid.SetColumnSpan(shadowQualityNote, 2);
            tuningGrid.Controls.Add(shadowQualityNote, 0, 2);
            setupStateNote = new Label();
            setupStateNote.Dock = DockStyle.Fill;
            setupStateNote.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // Placeholder only: the UpdateEnabledState call at the end of the constructor replaces
            // this text.
            setupStateNote.Text = nativePdf
                ? "Native Revit PDF: these overrides are applied after the selected PDF setup, without changing the named setup."
                : "BRIVOTO vector PDF: automatic Sheet size and orientation, with current Sheet visibility.";
            root.Controls.Add(setupStateNote, 0, 3);

            FlowLayoutPanel buttonFlow = new FlowLayoutPanel();
            buttonFlow.Dock = DockStyle.Fill;
            buttonFlow.FlowDirection = FlowDirection.RightToLeft;
            root.Controls.Add(buttonFlow, 0, 4);
            Button okButton = new Button();
            okButton.Text = "Use This Setup";
            okButton.Width = 150;
            okButton.Height = 30;
            okButton.Click += delegate { ApplyAndClose(); };
            buttonFlow.Controls.Add(okButton);
            Button cancelButton = new Button();
            cancelButton.Text = "Cancel";
            cancelButton.Width = 100;
            cancelButton.Height = 30;
            // Closing through this button leaves PdfSetup null, because only ApplyAndClose assigns
            // it.
            cancelButton.DialogResult = DialogResult.Cancel;
            buttonFlow.Controls.Add(cancelButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;
            ZalnetraUi.ApplyFonts(this);
            // Switched from Dock to manual bounds with anchors so that LayoutContent can keep the
            // panel below the header that ZalnetraUi adds, which docking would overlap. The 48
            // pixels match the fallback header height used in LayoutContent.
            root.Dock = DockStyle.None;
            root.Left = 1;
            root.Top = 48;
            root.Width = ClientSize.Width - 2;
            root.Height = ClientSize.Height - 48 - 1;
            root.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Layout += delegate { LayoutContent(root); };
            ZalnetraUi.StyleToolTitle(title);
            ZalnetraUi.StyleNote(setupStateNote);
            ZalnetraUi.StyleNote(shadowTuningNote);
            ZalnetraUi.StyleNote(shadowQualityNote);
            ZalnetraUi.EnableResponsiveForm(this, new Size(720, 680));

            // In non-native mode every entry except colorComboBox is null and is skipped by the
            // loop's null check.
            ComboBox[] qualityCombos = new ComboBox[]
            {
                colorComboBox,
                orientationComboBox,
                placementComboBox,
                paperComboBox,
                zoomTypeComboBox,
                rasterQualityComboBox,
                exportQualityComboBox
            };
            foreach (ComboBox combo in qualityCombos)
            {
                if (combo != null) combo.SelectedIndexChanged += SupportedValueEdited;
            }
            if (zoomNumeric != null) zoomNumeric.ValueChanged += SupportedValueEdited;
            CheckBox[] qualityChecks = new CheckBox[]
            {
                cropCheckBox,
                scopeCheckBox,
                referenceCheckBox,
                tagsCheckBox,
                halftoneCheckBox,
                coincidentCheckBox,
                linksCheckBox,
                stopOnErrorCheckBox
            };
            foreach (CheckBox check in qualityChecks)
            {
                if (check != null) check.CheckedChanged += SupportedValueEdited;
            }
            // Runs once by hand because no handler has fired during construction; it sets the
            // note-versus-control visibility and the state text.
            UpdateEnabledState();
        }

        /// <summary>
        /// Null until the user confirms with ApplyAndClose.
        /// </summary>
        public SmartExporterPdfSetup PdfSetup { get; private set; }

        /// <summary>
        /// Runs on every Layout event and places the content panel below the header, inset one
        /// pixel on the left, right and bottom. For a client area of 820 by 760 whose header ends
        /// at 48, the result is (1, 48, 818, 711).
        /// </summary>
        private void LayoutContent(Control root)
        {
            Control header = Controls["__zentanorHeader"];
            // If no control with that name exists, the fixed 48-pixel offset used in the
            // constructor applies.
            int contentTop = header == null ? 48 : header.Bottom;
            Rectangle layout = new Rectangle(
                1,
                contentTop,
                Math.Max(1, ClientSize.Width - 2),
                Math.Max(1, ClientSize.Height - contentTop - 1));
            // Bounds are assigned only when they differ, because setting them can raise another
            // Layout on the form; repeating an identical assignment would only cause extra layout
            // passes.
            if (root.Bounds != layout)
            {
                root.Bounds = layout;
            }
        }

        /// <summary>
        /// Only Enabled, BasePresetName and ColorDepth come from controls in both modes; everything
        /// else is copied from initialSetup unless native mode supplies a control value.
        /// </summary>
        private void ApplyAndClose()
        {
            PdfSetup = initialSetup.Clone();
            PdfSetup.Enabled = enabledCheckBox.Checked;
            PdfSetup.BasePresetName = basePresetName;
            PdfSetup.ColorDepth = colorComboBox.Text;
            if (rasterQualityComboBox != null) PdfSetup.RasterQuality = rasterQualityComboBox.Text;
            // Forced off on every confirm, whatever the starting setup held.
            PdfSetup.AlwaysUseRaster = false;
            if (nativePdf)
            {
                PdfSetup.PageOrientation = orientationComboBox.Text;
                PdfSetup.PaperPlacement = placementComboBox.Text;
                PdfSetup.PaperFormat = paperComboBox.Text;
                // Cleared so that only PaperFormat, taken from the combo, describes the paper.
                PdfSetup.PaperSizeName = string.Empty;
                PdfSetup.ZoomType = zoomTypeComboBox.Text;
                // The control shows no decimal places by default, so the value is already whole
                // and the clamp of 10 to 1000 holds.
                PdfSetup.ZoomPercentage = decimal.ToInt32(zoomNumeric.Value);
                PdfSetup.ExportQuality = exportQualityComboBox.Text;
                PdfSetup.HideCropBoundaries = cropCheckBox.Checked;
                PdfSetup.HideScopeBoxes = scopeCheckBox.Checked;
                PdfSetup.HideReferencePlanes = referenceCheckBox.Checked;
                PdfSetup.HideUnreferencedViewTags = tagsCheckBox.Checked;
                PdfSetup.ReplaceHalftoneWithThinLines = halftoneCheckBox.Checked;
                PdfSetup.MaskCoincidentLines = coincidentCheckBox.Checked;
                PdfSetup.ViewLinksInBlue = linksCheckBox.Checked;
                PdfSetup.StopOnError = stopOnErrorCheckBox.Checked;
            }
            // DialogResult must be set before Close so the caller sees OK and not Cancel.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// In native mode it pairs each optional control with its note. In both modes it rewrites
        /// the state note to match the override checkbox.
        /// </summary>
        private void UpdateEnabledState()
        {
            if (nativePdf)
            {
                // Paper "Default", in any letter case, hides the orientation choice. The saved
                // PageOrientation is still the combo's value, even while hidden.
                bool automaticOrientation = string.Equals(paperComboBox.Text, "Default", StringComparison.OrdinalIgnoreCase);
                orientationComboBox.Visible = !automaticOrientation;
                automaticOrientationNote.Visible = automaticOrientation;
                // Only the "Zoom" scale mode shows the percentage; any other value, such as
                // "FitToPage", shows the "Fit to page" note.
                bool fixedZoom = string.Equals(zoomTypeComboBox.Text, "Zoom", StringComparison.OrdinalIgnoreCase);
                zoomNumeric.Visible = fixedZoom;
                automaticZoomNote.Visible = !fixedZoom;
            }
            if (setupStateNote != null)
            {
                setupStateNote.Text = nativePdf
                    ? (enabledCheckBox.Checked ? "Project override is on. " : "Override is off: the selected Revit setup is used. ")
                      + "Supported fields remain editable; editing enables the project override. Named Revit setups are never changed."
                    : (enabledCheckBox.Checked ? "Custom PDF color is on. " : "Current Sheet colors are used. ")
                      + "Vector PDF with automatic Sheet size and orientation. Image content is supplied by Revit.";
            }
        }

        /// <summary>
        /// Shared handler for every supported combo, the zoom box and the visibility checkboxes.
        /// Setting enabledCheckBox here also raises its own CheckedChanged, so UpdateEnabledState
        /// can run twice for one edit.
        /// </summary>
        private void SupportedValueEdited(object sender, EventArgs args)
        {
            Control changed = sender as Control;
            // Disabled controls do not switch the override on.
            if (changed != null && changed.Enabled && !enabledCheckBox.Checked)
            {
                enabledCheckBox.Checked = true;
            }
            UpdateEnabledState();
        }

        /// <summary>
        /// Picks a candidate id from the mode and the maximumRaster flag, finds it in the policy's
        /// comparison matrix and copies its color, raster and vector values into the combos.
        /// Enumerable.First throws if no candidate has that id.
        /// </summary>
        private void ApplyShadowQualityCandidate(bool maximumRaster)
        {
            string candidateId = nativePdf
                ? (maximumRaster ? "native-maximum-raster" : "native-balanced-vector")
                : (maximumRaster ? "legacy-maximum-raster" : "legacy-balanced-vector");
            BrivotoPdfQualityCandidate candidate = System.Linq.Enumerable.First(
                BrivotoPdfShadowQualityPolicy.BuildComparisonMatrix(false),
                delegate(BrivotoPdfQualityCandidate item) { return string.Equals(item.Id, candidateId, StringComparison.Ordinal); });
            // Set first; the SelectText calls below raise SelectedIndexChanged, which would also
            // set it through SupportedValueEdited.
            enabledCheckBox.Checked = true;
            SelectText(colorComboBox, candidate.ColorDepth);
            SelectText(rasterQualityComboBox, candidate.RasterQuality);
            // Non-native mode has no export resolution combo, so the candidate's vector resolution
            // is not applied there.
            if (nativePdf) SelectText(exportQualityComboBox, candidate.VectorResolution);
        }

        private static ComboBox AddComboRow(TableLayoutPanel panel, int row, string label, string value, params string[] items)
        {
            // The cast is needed. Passing the string[] unchanged would resolve to this params
            // overload again and recurse without end.
            return AddComboRow(panel, row, label, value, (IEnumerable<string>)items);
        }

        /// <summary>
        /// Builds a drop-down-only combo, so the stored value must match one of the items.
        /// SelectText settles that before the row is added to the grid.
        /// </summary>
        private static ComboBox AddComboRow(TableLayoutPanel panel, int row, string label, string value, IEnumerable<string> items)
        {
            ComboBox combo = new ComboBox();
            combo.Dock = DockStyle.Fill;
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            // Owner-drawn so the drop-down list uses the ZalnetraUi input colors. Index -1 is the
            // closed box with no item highlighted, so its current text is drawn instead.
            combo.DrawMode = DrawMode.OwnerDrawFixed;
            combo.DrawItem += delegate(object sender, DrawItemEventArgs args) {
                // A new brush is made and disposed on each item draw.
                using (Brush background = new SolidBrush(ZalnetraUi.InputBackground))
                {
                    args.Graphics.FillRectangle(background, args.Bounds);
                }
                string text = args.Index < 0 ? combo.Text : Convert.ToString(combo.Items[args.Index]);
                TextRenderer.DrawText(args.Graphics, text, combo.Font, args.Bounds, ZalnetraUi.TextPrimary, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                args.DrawFocusRectangle();
            };
            // Items are added in the given order; SelectText's fallback makes the first one the
            // default.
            foreach (string item in items) combo.Items.Add(item);
            SelectText(combo, value);
            AddRow(panel, row, label, combo);
            return combo;
        }

        /// <summary>
        /// The checkbox spans both grid columns because it carries its own text and has no separate
        /// caption.
        /// </summary>
        private static CheckBox AddCheckRow(TableLayoutPanel panel, int row, string text, bool isChecked)
        {
            CheckBox check = new CheckBox();
            check.Text = text;
            check.Checked = isChecked;
            check.Dock = DockStyle.Fill;
            check.AutoEllipsis = true;
            panel.Controls.Add(check, 0, row);
            panel.SetColumnSpan(check, 2);
            return check;
        }

        /// <summary>
        /// The caption goes in column 0 (152 pixels wide, from CreateGroupGrid) and the control in
        /// column 1.
        /// </summary>
        private static void AddRow(TableLayoutPanel panel, int row, string labelText, Control control)
        {
            Label label = new Label();
            label.Text = labelText;
            label.Dock = DockStyle.Fill;
            label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            panel.Controls.Add(label, 0, row);
            panel.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// Adds only a value label in column 1 and returns it so its visibility can be toggled
        /// against a control in the same row.
        /// </summary>
        private static Label AddReadOnlyValue(TableLayoutPanel panel, int row, string text)
        {
            Label value = new Label { Dock = DockStyle.Fill, Text = text, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            panel.Controls.Add(value, 1, row);
            return value;
        }

        /// <summary>
        /// A caption and a fixed text value that is never updated.
        /// </summary>
        private static void AddReadOnlyRow(TableLayoutPanel panel, int row, string label, string value)
        {
            AddRow(panel, row, label, new Label { Dock = DockStyle.Fill, Text = value, TextAlign = System.Drawing.ContentAlignment.MiddleLeft });
        }

        /// <summary>
        /// Spans both columns and sets that row to 68 pixels. RowStyles must already hold an entry
        /// at the row index, as CreateGroupGrid provides.
        /// </summary>
        private static void AddDescription(TableLayoutPanel panel, int row, string text)
        {
            Label description = new Label();
            description.Dock = DockStyle.Fill;
            description.Text = text;
            description.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            panel.Controls.Add(description, 0, row);
            panel.SetColumnSpan(description, 2);
            panel.RowStyles[row].Height = 68F;
        }

        /// <summary>
        /// Wraps a two-column grid in a titled group box placed at (column, row) of the master grid
        /// and returns the inner grid for filling.
        /// </summary>
        private static TableLayoutPanel CreateGroupGrid(TableLayoutPanel master, string title, int column, int row, int rowCount)
        {
            GroupBox group = new GroupBox();
            group.Text = title;
            group.Dock = DockStyle.Fill;
            group.Margin = new Padding(6);
            master.Controls.Add(group, column, row);
            TableLayoutPanel inner = new TableLayoutPanel();
            inner.Dock = DockStyle.Fill;
            inner.Padding = new Padding(8, 6, 8, 8);
            inner.ColumnCount = 2;
            // One row beyond rowCount takes the leftover height, so the fixed 34-pixel rows stay
            // at the top when the group grows.
            inner.RowCount = rowCount + 1;
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 152F));
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int rowIndex = 0; rowIndex < rowCount; rowIndex++) inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            group.Controls.Add(inner);
            return inner;
        }

        /// <summary>
        /// Selects the first item equal to the value, ignoring letter case. For example, "color"
        /// selects "Color". A null or unmatched value selects index 0, and an empty list is left
        /// with no selection.
        /// </summary>
        private static void SelectText(ComboBox combo, string value)
        {
            for (int index = 0; index < combo.Items.Count; index++)
            {
                // The as-cast yields null for non-string items, and such items never match a
                // non-null value.
                if (string.Equals(combo.Items[index] as string, value, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = index;
                    return;
                }
            }
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
        }
    }
}
