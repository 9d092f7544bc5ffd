/*
 * Builds a fixed-layout WinForms dialog that shows the 3D view name and lets the user choose the
 * PDF path, detail quality, link inclusion and opening after export, starting from saved options.
 * Export checks the path before the modal dialog may close with OK. A blank path or a missing
 * folder keeps it open with a warning, and a path without .pdf gets the extension added. On
 * success OutputPath and Options are filled from the controls; until then both stay null. Browse
 * opens a save dialog seeded from the typed path.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class ThreeDPdfOptionsForm : Form
    {
        private readonly TextBox outputPathTextBox;
        private readonly ComboBox qualityComboBox;
        private readonly CheckBox includeLinksCheckBox;
        private readonly CheckBox openAfterExportCheckBox;

        /// <summary>
        /// A null savedOptions falls back to a new ThreeDPdfOptions, so the controls start from its
        /// defaults. Positions are pixel values at 96 DPI, scaled by AutoScaleMode.Dpi.
        /// </summary>
        public ThreeDPdfOptionsForm(string viewName, string defaultOutputPath, ThreeDPdfOptions savedOptions)
        {
            ThreeDPdfOptions currentOptions = savedOptions ?? new ThreeDPdfOptions();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(680, 404);
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            // Layout stays suspended while controls are added, styled and anchored, and resumes at
            // the end of the constructor.
            SuspendLayout();

            ZalnetraUi.ConfigureToolForm(this, "Interactive 3D PDF");
            Label titleLabel = new Label();
            titleLabel.Left = 28;
            titleLabel.Top = 28;
            titleLabel.Width = ClientSize.Width - 56;
            titleLabel.Height = 30;
            titleLabel.Name = "toolTitle";
            titleLabel.Text = "Interactive 3D PDF";
            Controls.Add(titleLabel);

            Label viewCaption = CreateLabel("3D view", 28, 82, 116);
            Controls.Add(viewCaption);
            Label viewValue = new Label();
            viewValue.Left = 152;
            viewValue.Top = 82;
            viewValue.Width = 500;
            viewValue.Height = 24;
            viewValue.Name = "viewValue";
            viewValue.AutoEllipsis = true;
            viewValue.Text = viewName;
            Controls.Add(viewValue);

            Label outputLabel = CreateLabel("PDF file", 28, 122, 116);
            Controls.Add(outputLabel);
            outputPathTextBox = new TextBox();
            outputPathTextBox.Left = 152;
            outputPathTextBox.Top = 118;
            outputPathTextBox.Width = 408;
            outputPathTextBox.Height = 24;
            outputPathTextBox.Name = "outputPathTextBox";
            // A blank saved path shows defaultOutputPath instead.
            outputPathTextBox.Text = string.IsNullOrWhiteSpace(currentOptions.OutputPath)
                ? defaultOutputPath
                : currentOptions.OutputPath;
            Controls.Add(outputPathTextBox);

            Button browseButton = new Button();
            browseButton.Left = 572;
            browseButton.Top = 116;
            browseButton.Width = 80;
            browseButton.Height = 30;
            browseButton.Name = "browseButton";
            browseButton.Text = "Browse";
            browseButton.Click += BrowseForOutput;
            Controls.Add(browseButton);

            Label qualityLabel = CreateLabel("Detail", 28, 166, 116);
            Controls.Add(qualityLabel);
            qualityComboBox = new ComboBox();
            qualityComboBox.Left = 152;
            qualityComboBox.Top = 162;
            qualityComboBox.Width = 260;
            qualityComboBox.Name = "qualityComboBox";
            qualityComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            qualityComboBox.Items.Add("Balanced");
            qualityComboBox.Items.Add("Detailed");
            qualityComboBox.Items.Add("Maximum");
            // The enum value is used directly as the item index, so the item order must match
            // ThreeDPdfQuality's integer values; CaptureCurrentOptions casts back the same way.
            qualityComboBox.SelectedIndex = (int)currentOptions.Quality;
            Controls.Add(qualityComboBox);

            includeLinksCheckBox = new CheckBox();
            includeLinksCheckBox.Left = 152;
            includeLinksCheckBox.Top = 210;
            includeLinksCheckBox.Width = 500;
            includeLinksCheckBox.Height = 24;
            includeLinksCheckBox.Name = "includeLinksCheckBox";
            includeLinksCheckBox.Text = "Include visible Revit links";
            includeLinksCheckBox.Checked = currentOptions.IncludeLinkedModels;
            Controls.Add(includeLinksCheckBox);

            openAfterExportCheckBox = new CheckBox();
            openAfterExportCheckBox.Left = 152;
            openAfterExportCheckBox.Top = 242;
            openAfterExportCheckBox.Width = 500;
            openAfterExportCheckBox.Height = 24;
            openAfterExportCheckBox.Name = "openAfterExportCheckBox";
            openAfterExportCheckBox.Text = "Open the PDF after export";
            openAfterExportCheckBox.Checked = currentOptions.OpenAfterExport;
            Controls.Add(openAfterExportCheckBox);

            Label trustNote = new Label();
            trustNote.Left = 28;
            trustNote.Top = 286;
            trustNote.Width = ClientSize.Width - 56;
            trustNote.Height = 42;
            trustNote.Name = "trustNote";
            trustNote.AutoEllipsis = true;
            trustNote.Text = "The PDF contains a true interactive model. Adobe Reader may ask you to trust and enable 3D content before the model becomes active.";
            Controls.Add(trustNote);

            Button exportButton = new Button();
            exportButton.Left = 452;
            exportButton.Top = 346;
            exportButton.Width = 96;
            exportButton.Height = 30;
            exportButton.Name = "exportButton";
            exportButton.Text = "Export";
            // WinForms sets the form's DialogResult to OK before the Click handler runs, so
            // ValidateAndClose can cancel the close by setting it back to None.
            exportButton.DialogResult = DialogResult.OK;
            exportButton.Click += ValidateAndClose;
            Controls.Add(exportButton);

            Button cancelButton = new Button();
            cancelButton.Left = 560;
            cancelButton.Top = 346;
            cancelButton.Width = 92;
            cancelButton.Height = 30;
            cancelButton.Name = "cancelButton";
            cancelButton.Text = "Cancel";
            cancelButton.DialogResult = DialogResult.Cancel;
            Controls.Add(cancelButton);

            // Enter runs Export with its checks, and Escape closes with Cancel.
            AcceptButton = exportButton;
            CancelButton = cancelButton;
            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.StyleToolTitle(titleLabel);
            ZalnetraUi.StyleSectionTitle(viewCaption);
            ZalnetraUi.StyleSectionTitle(outputLabel);
            ZalnetraUi.StyleSectionTitle(qualityLabel);
            ZalnetraUi.StyleNote(trustNote);
            ZalnetraUi.AddVersionFooter(this, ToolReleaseCatalog.InteractiveThreeDPdf);
            // The fields stretch with the form's width, Browse and the bottom buttons stay at the
            // right edge, and the note grows with the height.
            titleLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            viewValue.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            outputPathTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            browseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            qualityComboBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            includeLinksCheckBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            openAfterExportCheckBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            trustNote.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            exportButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            ZalnetraUi.EnableResponsiveForm(this, new Size(620, 510));
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Null until ValidateAndClose succeeds; then it holds the trimmed path ending in .pdf.
        /// </summary>
        public string OutputPath { get; private set; }
        public ThreeDPdfOptions Options { get; private set; }

        /// <summary>
        /// Reads the controls into a new options object. A missing selection (-1) becomes 0 and any
        /// index above 2 becomes 2. The path is trimmed here but gets no extension.
        /// </summary>
        public ThreeDPdfOptions CaptureCurrentOptions()
        {
            int qualityIndex = Math.Max(0, qualityComboBox.SelectedIndex);
            if (qualityIndex > 2)
            {
                qualityIndex = 2;
            }
            return new ThreeDPdfOptions
            {
                OutputPath = (outputPathTextBox.Text ?? string.Empty).Trim(),
                Quality = (ThreeDPdfQuality)qualityIndex,
                IncludeLinkedModels = includeLinksCheckBox.Checked,
                OpenAfterExport = openAfterExportCheckBox.Checked
            };
        }

        private void BrowseForOutput(object sender, EventArgs e)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Export interactive 3D PDF";
                dialog.Filter = "PDF files (*.pdf)|*.pdf";
                dialog.DefaultExt = "pdf";
                dialog.AddExtension = true;
                dialog.OverwritePrompt = true;
                // The typed file name becomes the suggested name, and its folder becomes the start
                // folder only if that folder exists.
                string currentPath = outputPathTextBox.Text.Trim();
                if (!string.IsNullOrWhiteSpace(currentPath))
                {
                    dialog.FileName = System.IO.Path.GetFileName(currentPath);
                    string folder = System.IO.Path.GetDirectoryName(currentPath);
                    if (!string.IsNullOrWhiteSpace(folder) && System.IO.Directory.Exists(folder))
                    {
                        dialog.InitialDirectory = folder;
                    }
                }
                // Cancelling the save dialog leaves the typed path unchanged.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    outputPathTextBox.Text = dialog.FileName;
                }
            }
        }

        private void ValidateAndClose(object sender, EventArgs e)
        {
            string path = outputPathTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(path))
            {
                ZalnetraUi.ShowMessage(
                    this,
                    "Interactive 3D PDF",
                    "Output Required",
                    "Choose where the PDF should be saved.",
                    MessageBoxIcon.Warning);
                // None replaces the OK set by the button, keeping the dialog open for correction.
                DialogResult = DialogResult.None;
                return;
            }
            // The check ignores case, so "Model.PDF" stays as it is while "model" becomes
            // "model.pdf".
            if (!path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                path += ".pdf";
            }
            // A bare file name has an empty directory and is rejected, so the path must name an
            // existing folder; no folder is created.
            string folder = System.IO.Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(folder) || !System.IO.Directory.Exists(folder))
            {
                ZalnetraUi.ShowMessage(
                    this,
                    "Interactive 3D PDF",
                    "Folder Not Found",
                    "The selected PDF folder does not exist.",
                    MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }
            // The normalized path is written back to the text box before capture, so
            // Options.OutputPath equals OutputPath.
            OutputPath = path;
            outputPathTextBox.Text = path;
            Options = CaptureCurrentOptions();
        }

        /// <summary>
        /// Creates a plain label at the given position and width with a fixed height of 24.
        /// </summary>
        private static Label CreateLabel(string text, int left, int top, int width)
        {
            Label label = new Label();
            label.Left = left;
            label.Top = top;
            label.Width = width;
            label.Height = 24;
            label.Text = text;
            return label;
        }
    }
}
