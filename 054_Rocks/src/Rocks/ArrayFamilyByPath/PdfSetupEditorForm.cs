/*
 * Builds a modal Windows Forms dialog for editing a PDF export setup tied to one named preset, and
 * returns the edited copy through PdfSetup when the user confirms. The constructor decides once
 * whether native Revit PDF export is available for the document, and that flag selects which
 * controls get created. In native mode the dialog builds the full paper, scale, quality and
 * visibility editors; otherwise it builds only a color choice and read-only notes. Editing any
 * supported control raises SupportedValueEdited, which turns on the override checkbox and calls
 * UpdateEnabledState to refresh visibility and the footer text. ApplyAndClose copies the control
 * values onto a clone of the starting setup, so fields the dialog does not show keep their values.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class PdfSetupEditorForm : Form
    {
        /// <summary>
        /// Marks whether the project override is on. Turning it off does not disable the other
        /// controls; it only changes the note text and the Enabled flag that gets saved.
        /// </summary>
        private readonly CheckBox enabledCheckBox;
        private readonly ComboBox colorComboBox;
        /// <summary>
        /// These four combos are created only in native mode and stay null otherwise, as do
        /// zoomNumeric, the raster and export quality combos and all the visibility checkboxes.
        /// </summary>
        private readonly ComboBox orientationComboBox, placementComboBox, paperComboBox, zoomTypeComboBox;
        private readonly NumericUpDown zoomNumeric;
        private readonly ComboBox rasterQualityComboBox;
        private readonly ComboBox exportQualityComboBox;
        private readonly CheckBox cropCheckBox, scopeCheckBox, referenceCheckBox, tagsCheckBox;
        private readonly CheckBox halftoneCheckBox, coincidentCheckBox, linksCheckBox;
        private readonly CheckBox stopOnErrorCheckBox;
        /// <summary>
        /// Never null, because the constructor replaces a null preset name with an empty string.
        /// </summary>
        private readonly string basePresetName;
        /// <summary>
        /// Fixed for the dialog's lifetime. It decides which controls exist, so code that touches
        /// native-only controls must check this flag or check for null first.
        /// </summary>
        private readonly bool nativePdf;
        /// <summary>
        /// Refers to the same label as the footer. UpdateEnabledState overwrites the footer text
        /// that the constructor first assigns.
        /// </summary>
        private readonly Label setupStateNote;
        /// <summary>
        /// Baseline for ApplyAndClose. Settings the dialog does not show are carried over from this
        /// clone rather than reset.
        /// </summary>
        private readonly SmartExporterPdfSetup initialSetup;
        /// <summary>
        /// Each note is placed in the same grid row and column as the control it replaces.
        /// UpdateEnabledState shows only one of each pair at a time.
        /// </summary>
        private readonly Label automaticOrientationNote, automaticZoomNote;

        public PdfSetupEditorForm(Document document, string presetName, SmartExporterPdfSetup currentSetup)
        {
            // Storing an empty string means the case-insensitive comparison below and the
            // BasePresetName written on OK never see null.
            basePresetName = presetName ?? string.Empty;
            nativePdf = RevitExportCompatibility.SupportsNativePdf(document);
            // The caller's setup is reused only when it belongs to the same preset, compared
            // case-insensitively. Otherwise the preset's values are read fresh from the document,
            // so edits made for another preset never carry over.
            SmartExporterPdfSetup setup = currentSetup != null &&
                string.Equals(currentSetup.BasePresetName ?? string.Empty, basePresetName, StringComparison.CurrentCultureIgnoreCase)
                    ? currentSetup.Clone() : RevitExportCompatibility.ReadPdfSetup(document, presetName);
            // A second clone keeps a baseline that is separate from the values loaded into the
            // controls.
            initialSetup = setup.Clone();
            // Layout sizes are given at 96 DPI and scaled to the monitor's DPI.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            ClientSize = new Size(820, 760);
            MinimumSize = new Size(720, 680);
            MaximizeBox = true; MinimizeBox = true;
            StartPosition = FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this, "PDF Setup");

            TableLayoutPanel root = new TableLayoutPanel(); root.Dock = DockStyle.Fill;
            // Below 660x540 the root panel scrolls instead of squeezing its rows.
            root.AutoScroll = true; root.AutoScrollMinSize = new Size(660, 540);
            root.Padding = new Padding(24, 18, 24, 16);
            root.ColumnCount = 1; root.RowCount = 5;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            Controls.Add(root);

            Label title = new Label(); title.Text = "PDF Setup"; title.Dock = DockStyle.Fill;
            title.TextAlign = ContentAlignment.MiddleLeft; root.Controls.Add(title, 0, 0);

            enabledCheckBox = new CheckBox();
            enabledCheckBox.Text = nativePdf
                ? "Override the selected Revit setup for this BRIVOTO Exporter project"
                : "Use custom PDF color for this project";
            enabledCheckBox.Checked = setup.Enabled;
            enabledCheckBox.Dock = DockStyle.Fill;
            // Toggling the override only refreshes the state note. It does not enable or disable
            // the other controls.
            enabledCheckBox.CheckedChanged += delegate { UpdateEnabledState(); };
            root.Controls.Add(enabledCheckBox, 0, 1);

            TableLayoutPanel master = new TableLayoutPanel();
            master.Name = "pdfSetupMasterGrid";
            master.Dock = DockStyle.Fill;
            master.AutoScroll = true;
            master.AutoScrollMinSize = new Size(640, 540);
            master.ColumnCount = 2; master.RowCount = 2;
            master.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            master.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            master.RowStyles.Add(new RowStyle(SizeType.Percent, 40f));
            master.RowStyles.Add(new RowStyle(SizeType.Percent, 60f));
            root.Controls.Add(master, 0, 2);

            // Native mode needs four rows (paper, orientation, placement, color). Legacy mode
            // needs two (color, processing note).
            TableLayoutPanel paperSetup = CreateGroupGrid(
                master,
                nativePdf ? "Paper and placement" : "PDF output",
                0, 0,
                nativePdf ? 4 : 2);
            if (nativePdf)
            {
                paperComboBox = AddComboRow(
                    paperSetup,
                    0,
                    "Paper format",
                    setup.PaperFormat,
                    RevitExportCompatibility.GetPdfPaperOptions(document));
                orientationComboBox = AddComboRow(
                    paperSetup, 1, "Orientation", setup.PageOrientation,
                    "Auto", "Portrait", "Landscape");
                // Shares row 1 with the orientation combo and is shown in its place when the paper
                // format is Default.
                automaticOrientationNote = AddReadOnlyValue(paperSetup, 1, "Automatic from Sheet");
                placementComboBox = AddComboRow(
                    paperSetup, 2, "Paper placement", setup.PaperPlacement,
                    "Center", "LowerLeft", "Margins");
            }
            // In legacy mode BlackLine is not offered, so a stored BlackLine loads as GrayScale.
            // Any other value goes through SelectText, which falls back to the first item if no
            // item matches.
            colorComboBox = AddComboRow(
                paperSetup,
                nativePdf ? 3 : 0,
                "Color depth",
                nativePdf || setup.ColorDepth != "BlackLine"
                    ? setup.ColorDepth
                    : "GrayScale",
                nativePdf
                    ? new[] { "BlackLine", "GrayScale", "Color" }
                    : new[] { "GrayScale", "Color" });
            colorComboBox.Name = "pdfColorDepth";

            TableLayoutPanel scaleQuality = CreateGroupGrid(
                master,
                nativePdf ? "Scale and quality" : "Automatic Sheet geometry",
                1, 0, nativePdf ? 5 : 3);
            if (nativePdf)
            {
                zoomTypeComboBox = AddComboRow(scaleQuality, 0, "Scale mode", setup.ZoomType, "FitToPage", "Zoom");
                // Out-of-range stored zoom values are clamped before they are assigned, since
                // NumericUpDown rejects values outside its range. For example, 5 loads as 10 and
                // 1500 loads as 1000.
                zoomNumeric = new NumericUpDown();
                zoomNumeric.Dock = DockStyle.Fill; zoomNumeric.Minimum = 10; zoomNumeric.Maximum = 1000;
                zoomNumeric.Value = Math.Max(10, Math.Min(1000, setup.ZoomPercentage));
                AddRow(scaleQuality, 1, "Zoom percentage", zoomNumeric);
                // Stands in for the zoom numeric whenever the scale mode is not Zoom.
                automaticZoomNote = AddReadOnlyValue(scaleQuality, 1, "Fit to page");
            }
            else
            {
                AddReadOnlyRow(scaleQuality, 0, "Paper size", "Complete Sheet size");
                AddReadOnlyRow(scaleQuality, 1, "Orientation", "Automatic from Sheet");
                AddReadOnlyRow(scaleQuality, 2, "Scale", "Actual Sheet dimensions");
            }
            if (nativePdf)
            {
                rasterQualityComboBox = AddComboRow(
                scaleQuality,
                2,
                "Image quality",
                setup.RasterQuality,
                "Low",
                "Medium",
                "High",
                "Presentation");
                rasterQualityComboBox.Name = "pdfRasterQuality";
            }
            else
            {
                // In legacy mode this fills the second of the two rows reserved in the paper
                // group. In native mode that row holds orientation.
                AddReadOnlyRow(paperSetup, 1, "Processing", "Vector / mixed content");
            }

            if (nativePdf)
            {
                exportQualityComboBox = AddComboRow(
                scaleQuality,
                3,
                "Export resolution",
                setup.ExportQuality,
                "DPI72",
                "DPI144",
                "DPI300",
                "DPI600",
                "DPI1200",
                "DPI2400",
                "DPI3600",
                "DPI4000");
                exportQualityComboBox.Name = "pdfVectorResolution";
                // Row 4 is the last of the five fixed rows reserved for the native scale group.
                AddReadOnlyRow(scaleQuality, 4, "Processing", "Vector / mixed content");
            }

            TableLayoutPanel visibility = CreateGroupGrid(
                master,
                nativePdf ? "View visibility" : "Current Sheet appearance",
                0, 1,
                nativePdf ? 8 : 3);
            if (nativePdf)
            {
                cropCheckBox = AddCheckRow(visibility, 0, "Hide crop boundaries", setup.HideCropBoundaries);
                scopeCheckBox = AddCheckRow(visibility, 1, "Hide scope boxes", setup.HideScopeBoxes);
                referenceCheckBox = AddCheckRow(visibility, 2, "Hide reference/work planes", setup.HideReferencePlanes);
                tagsCheckBox = AddCheckRow(visibility, 3, "Hide unreferenced view tags", setup.HideUnreferencedViewTags);
                halftoneCheckBox = AddCheckRow(visibility, 4, "Replace halftone with thin lines", setup.ReplaceHalftoneWithThinLines);
                coincidentCheckBox = AddCheckRow(visibility, 5, "Mask coincident lines", setup.MaskCoincidentLines);
                linksCheckBox = AddCheckRow(visibility, 6, "View links in blue", setup.ViewLinksInBlue);
                stopOnErrorCheckBox = AddCheckRow(visibility, 7, "Stop native PDF on first error", setup.StopOnError);
            }
            else
            {
                AddReadOnlyRow(visibility, 0, "Linework and text", "Vector from Revit");
                AddReadOnlyRow(visibility, 1, "Shadows and images", "Retained from Revit");
                AddReadOnlyRow(visibility, 2, "Visibility", "Current Sheet");
            }

            // Three fixed rows are reserved. Row 0 (description) is then widened to 68 px and row
            // 2 (guidance) to 102 px, because their text wraps.
            TableLayoutPanel image = CreateGroupGrid(master, "Image content", 1, 1, 3);
            Label description = new Label(); description.Dock = DockStyle.Fill; description.AutoSize = false;
            description.TextAlign = ContentAlignment.TopLeft;
            description.Text = "Shadows remain visible. Revit may supply shadowed or shaded views as image content.";
            image.SetColumnSpan(description, 2); image.Controls.Add(description, 0, 0);
            image.RowStyles[0].Height = 68f;
            image.RowStyles[2].Height = 102f;
            Button balancedButton = new Button();
            balancedButton.Name = "pdfShadowBalanced";
            balancedButton.Dock = DockStyle.Fill;
            balancedButton.Margin = new Padding(2);
            balancedButton.Text = "High image quality";
            balancedButton.Click += delegate
            {
                // Passing false picks the balanced-vector candidate. This button is the only
                // caller in this form.
                ApplyShadowQualityCandidate(false);
            };
            // The button and its row are hidden in legacy mode, so the quality candidate can only
            // be applied when native controls exist.
            balancedButton.Visible = nativePdf;
            TableLayoutPanel buttonRow = new TableLayoutPanel();
            buttonRow.Dock = DockStyle.Fill;
            buttonRow.Margin = Padding.Empty;
            buttonRow.ColumnCount = 1;
            buttonRow.RowCount = 1;
            buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            buttonRow.Controls.Add(balancedButton, 0, 0);
            buttonRow.Visible = nativePdf;
            image.SetColumnSpan(buttonRow, 2);
            image.Controls.Add(buttonRow, 0, 1);
            Label guidance = new Label();
            guidance.Dock = DockStyle.Fill; guidance.AutoSize = false; guidance.TextAlign = ContentAlignment.TopLeft;
            guidance.Text = nativePdf
                ? "High image quality: Presentation, Color, at least 600 DPI. " +
                    "Linework remains vector wherever Revit supports it."
                : "Embedded image resolution is supplied by Revit. Full-Sheet image conversion is disabled.";
            image.SetColumnSpan(guidance, 2); image.Controls.Add(guidance, 0, 2);

            Label footer = new Label();
            setupStateNote = footer;
            footer.Dock = DockStyle.Fill; footer.TextAlign = ContentAlignment.MiddleLeft;
            footer.Text = nativePdf
                ? "Native Revit PDF: these overrides are applied after the selected PDF setup, without changing the named setup."
                : "BRIVOTO vector PDF: automatic Sheet size and orientation, with current Sheet visibility.";
            root.Controls.Add(footer, 0, 3);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill; buttons.FlowDirection = FlowDirection.RightToLeft;
            root.Controls.Add(buttons, 0, 4);
            Button ok = new Button(); ok.Text = "Use This Setup"; ok.Width = 150; ok.Height = 30;
            ok.Click += delegate { ApplyAndClose(); }; buttons.Controls.Add(ok);
            Button cancel = new Button(); cancel.Text = "Cancel"; cancel.Width = 100; cancel.Height = 30;
            cancel.DialogResult = DialogResult.Cancel; buttons.Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
            ZalnetraUi.ApplyFonts(this);
            // After fonts are applied, the root panel switches from docking to explicit bounds.
            // This leaves 48 px at the top for the header, and later Layout passes recompute that
            // gap.
            root.Dock=DockStyle.None;
            root.Left=1; root.Top=48; root.Width=ClientSize.Width-2; root.Height=ClientSize.Height-48-1;
            root.Anchor=AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Layout += delegate { LayoutContent(root); };
            ZalnetraUi.StyleToolTitle(title);
            ZalnetraUi.StyleNote(footer);
            ZalnetraUi.StyleNote(description);
            ZalnetraUi.StyleNote(guidance);
            ZalnetraUi.EnableResponsiveForm(this, new Size(720, 680));
            // Handlers are attached only after every control holds its initial value. Otherwise
            // loading the values would fire SupportedValueEdited and turn the override on by
            // itself. The null checks skip controls that legacy mode never creates.
            foreach (ComboBox combo in new[] { colorComboBox, orientationComboBox, placementComboBox,
                paperComboBox, zoomTypeComboBox, rasterQualityComboBox, exportQualityComboBox })
                if (combo != null) combo.SelectedIndexChanged += SupportedValueEdited;
            if (zoomNumeric != null) zoomNumeric.ValueChanged += SupportedValueEdited;
            foreach (CheckBox check in new[] { cropCheckBox, scopeCheckBox, referenceCheckBox, tagsCheckBox,
                halftoneCheckBox, coincidentCheckBox, linksCheckBox, stopOnErrorCheckBox })
                if (check != null) check.CheckedChanged += SupportedValueEdited;
            // Sets the initial visibility of the orientation and zoom notes and replaces the
            // footer text with the state-dependent message.
            UpdateEnabledState();
        }
        /// <summary>
        /// Stays null unless the user confirms with the OK button. Cancel leaves it null.
        /// </summary>
        public SmartExporterPdfSetup PdfSetup { get; private set; }
        /// <summary>
        /// Keeps the root panel just below the header control when one exists, or 48 px from the
        /// top otherwise, with a 1 px inset on the other sides. Width and height are clamped to at
        /// least 1, so a tiny client area never produces a negative size.
        /// </summary>
        private void LayoutContent(Control root)
        {
            Control header = Controls["__zentanorHeader"];
            int top = header == null ? 48 : header.Bottom;
            var bounds = new Rectangle(1, top, Math.Max(1, ClientSize.Width - 2),
                Math.Max(1, ClientSize.Height - top - 1));
            // Bounds are assigned only when they differ, so a Layout pass that finds the panel
            // already in place does not set them again.
            if (root.Bounds != bounds) root.Bounds = bounds;
        }

        private void ApplyAndClose()
        {
            // Starts from the baseline clone, so properties with no control on this form keep
            // their loaded values.
            PdfSetup = initialSetup.Clone();
            PdfSetup.Enabled = enabledCheckBox.Checked; PdfSetup.BasePresetName = basePresetName;
            PdfSetup.ColorDepth = colorComboBox.Text;
            if (rasterQualityComboBox != null)
                PdfSetup.RasterQuality = rasterQualityComboBox.Text;
            // Cleared on every save in both modes, whatever the baseline held.
            PdfSetup.AlwaysUseRaster = false;
            // In legacy mode only Enabled, BasePresetName, ColorDepth and AlwaysUseRaster change.
            // The native-only properties keep their baseline values.
            if (nativePdf)
            {
                PdfSetup.PageOrientation = orientationComboBox.Text;
                PdfSetup.PaperPlacement = placementComboBox.Text;
                PdfSetup.PaperFormat = paperComboBox.Text;
                // Cleared so that only PaperFormat describes the paper choice after a native save.
                PdfSetup.PaperSizeName = string.Empty;
                // decimal.ToInt32 is safe here because the numeric is limited to 10 to 1000 and
                // has no decimal places.
                PdfSetup.ZoomType = zoomTypeComboBox.Text; PdfSetup.ZoomPercentage = decimal.ToInt32(zoomNumeric.Value);
                PdfSetup.ExportQuality = exportQualityComboBox.Text;
                PdfSetup.HideCropBoundaries = cropCheckBox.Checked; PdfSetup.HideScopeBoxes = scopeCheckBox.Checked;
                PdfSetup.HideReferencePlanes = referenceCheckBox.Checked; PdfSetup.HideUnreferencedViewTags = tagsCheckBox.Checked;
                PdfSetup.ReplaceHalftoneWithThinLines = halftoneCheckBox.Checked; PdfSetup.MaskCoincidentLines = coincidentCheckBox.Checked;
                PdfSetup.ViewLinksInBlue = linksCheckBox.Checked; PdfSetup.StopOnError = stopOnErrorCheckBox.Checked;
            }
            // DialogResult is set before Close so the caller reads OK.
            DialogResult = DialogResult.OK; Close();
        }

        /// <summary>
        /// Despite its name, this method only changes visibility and the note text. It does not
        /// enable or disable any control.
        /// </summary>
        private void UpdateEnabledState()
        {
            if (nativePdf)
            {
                // When the paper format is Default, orientation is treated as automatic from the
                // sheet, so the combo is replaced by the note. The comparison ignores case.
                bool manual = string.Equals(paperComboBox.Text, "Default", StringComparison.OrdinalIgnoreCase);
                orientationComboBox.Visible = !manual; automaticOrientationNote.Visible = manual;
                // The zoom percentage is shown only when the scale mode is Zoom. For FitToPage,
                // the Fit to page note is shown instead.
                bool zoomEnabled = string.Equals(zoomTypeComboBox.Text, "Zoom", StringComparison.OrdinalIgnoreCase);
                zoomNumeric.Visible = zoomEnabled; automaticZoomNote.Visible = !zoomEnabled;
            }
            if (setupStateNote != null)
            {
                setupStateNote.Text = nativePdf
                    ? (enabledCheckBox.Checked
                            ? "Project override is on. "
                            : "Override is off: the selected Revit setup is used. ") +
                        "Supported fields remain editable; editing enables the project override. " +
                        "Named Revit setups are never changed."
                    : (enabledCheckBox.Checked
                            ? "Custom PDF color is on. "
                            : "Current Sheet colors are used. ") +
                        "Vector PDF with automatic Sheet size and orientation. " +
                        "Image content is supplied by Revit.";
            }
        }

        /// <summary>
        /// Shared handler for every supported combo, the numeric and the visibility checkboxes. A
        /// user edit to an enabled control switches the project override on, and setting Checked
        /// also fires the override checkbox's own handler.
        /// </summary>
        private void SupportedValueEdited(object sender, EventArgs args)
        {
            Control control = sender as Control;
            if (control != null && control.Enabled && !enabledCheckBox.Checked) enabledCheckBox.Checked = true;
            // Called again so visibility follows changes to the paper format or scale mode even
            // when the override was already on.
            UpdateEnabledState();
        }

        /// <summary>
        /// Looks up a predefined quality candidate by id and loads its color, raster and vector
        /// resolution values into the controls.
        /// </summary>
        private void ApplyShadowQualityCandidate(bool maximumRaster)
        {
            string id = nativePdf
                ? (maximumRaster ? "native-maximum-raster" : "native-balanced-vector")
                : (maximumRaster ? "legacy-maximum-raster" : "legacy-balanced-vector");
            // First throws if no candidate in the comparison matrix has a matching id, compared
            // ordinally.
            BrivotoPdfQualityCandidate candidate = BrivotoPdfShadowQualityPolicy
                .BuildComparisonMatrix(false)
                .First(item => string.Equals(item.Id, id, StringComparison.Ordinal));
            // The override is switched on first, so the SelectText changes that follow find it
            // already checked.
            enabledCheckBox.Checked = true;
            // SelectText falls back to the first item when the candidate's value is not in the
            // list.
            SelectText(colorComboBox, candidate.ColorDepth);
            SelectText(rasterQualityComboBox, candidate.RasterQuality);
            if (nativePdf)
            {
                SelectText(exportQualityComboBox, candidate.VectorResolution);
            }
        }


        /// <summary>
        /// Casts the params array so the call goes to the IEnumerable overload instead of back to
        /// this one.
        /// </summary>
        private static ComboBox AddComboRow(TableLayoutPanel panel, int row, string label, string value, params string[] items)
        {
            return AddComboRow(panel, row, label, value, (System.Collections.Generic.IEnumerable<string>)items);
        }

        /// <summary>
        /// Builds a read-only drop-down list filled with the given items, preselects value, and
        /// places it in column 1 of the row with a label in column 0.
        /// </summary>
        private static ComboBox AddComboRow(TableLayoutPanel panel, int row, string label, string value, System.Collections.Generic.IEnumerable<string> items)
        {
            ComboBox combo = new ComboBox(); combo.Dock = DockStyle.Fill;
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.DrawMode = DrawMode.OwnerDrawFixed;
            // Owner drawing paints items on the form's input background color. The using block
            // disposes the brush after each draw.
            combo.DrawItem += delegate(object sender, DrawItemEventArgs args)
            {
                using (var background = new SolidBrush(ZalnetraUi.InputBackground))
                    args.Graphics.FillRectangle(background, args.Bounds);
                // An index below zero means the closed edit area with no item selected, so the
                // combo's current text is drawn instead.
                string itemText = args.Index < 0 ? combo.Text : Convert.ToString(combo.Items[args.Index]);
                TextRenderer.DrawText(args.Graphics, itemText, combo.Font, args.Bounds,
                    ZalnetraUi.TextPrimary, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                args.DrawFocusRectangle();
            };
            // Items are added before SelectText runs, so the stored value can be matched against
            // them.
            foreach (string item in items) combo.Items.Add(item);
            SelectText(combo, value); AddRow(panel, row, label, combo); return combo;
        }

        /// <summary>
        /// The checkbox spans both columns so its longer caption uses the full group width, and
        /// AutoEllipsis trims text that still does not fit.
        /// </summary>
        private static CheckBox AddCheckRow(TableLayoutPanel panel, int row, string text, bool isChecked)
        {
            CheckBox check = new CheckBox(); check.Text = text; check.Checked = isChecked;
            check.Dock = DockStyle.Fill; check.AutoEllipsis = true;
            panel.Controls.Add(check, 0, row); panel.SetColumnSpan(check, 2);
            return check;
        }

        private static void AddRow(TableLayoutPanel panel, int row, string labelText, Control control)
        {
            Label label = new Label(); label.Text = labelText; label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleLeft;
            panel.Controls.Add(label, 0, row); panel.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// Adds only a value label to column 1, with no caption. It is used for notes that sit in
        /// the same row as a control added earlier.
        /// </summary>
        private static Label AddReadOnlyValue(TableLayoutPanel panel, int row, string text)
        {
            Label label = new Label { Dock = DockStyle.Fill, Text = text, TextAlign = ContentAlignment.MiddleLeft };
            panel.Controls.Add(label, 1, row); return label;
        }

        private static void AddReadOnlyRow(TableLayoutPanel panel, int row, string label, string value)
        {
            AddRow(panel, row, label, new Label { Dock = DockStyle.Fill, Text = value, TextAlign = ContentAlignment.MiddleLeft });
        }

        /// <summary>
        /// Sets the row's height to 68 px for multi-line text. The row index must already exist in
        /// RowStyles, or the indexer throws.
        /// </summary>
        private static void AddDescription(TableLayoutPanel panel, int row, string text)
        {
            Label label = new Label();
            label.Dock = DockStyle.Fill; label.Text = text; label.TextAlign = ContentAlignment.TopLeft;
            panel.Controls.Add(label, 0, row); panel.SetColumnSpan(label, 2); panel.RowStyles[row].Height = 68f;
        }

        /// <summary>
        /// Wraps a two-column grid in a titled group placed at the given master cell. Column 0 is a
        /// fixed 152 px for labels and column 1 takes the remaining width.
        /// </summary>
        private static TableLayoutPanel CreateGroupGrid(
            TableLayoutPanel master,
            string title,
            int column,
            int row,
            int rowCount)
        {
            GroupBox group = new GroupBox();
            group.Text = title;
            group.Dock = DockStyle.Fill;
            group.Margin = new Padding(6);
            master.Controls.Add(group, column, row);

            TableLayoutPanel panel = new TableLayoutPanel();
            panel.Dock = DockStyle.Fill;
            panel.Padding = new Padding(8, 6, 8, 8);
            panel.ColumnCount = 2;
            // One row beyond rowCount is added as a 100% filler. With rowCount 3, rows 0 to 2 are
            // 34 px each and row 3 absorbs any leftover height.
            panel.RowCount = rowCount + 1;
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 152f));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            }
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            group.Controls.Add(panel);
            return panel;
        }

        /// <summary>
        /// Selects the first item whose text matches value, ignoring case, so "color" selects
        /// "Color". If no item matches, including when value is null, the first item is selected,
        /// and an empty list is left unselected.
        /// </summary>
        private static void SelectText(ComboBox combo, string value)
        {
            for (int index = 0; index < combo.Items.Count; index++)
                if (string.Equals(combo.Items[index] as string, value, StringComparison.OrdinalIgnoreCase)) { combo.SelectedIndex = index; return; }
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
        }
    }
}
