/*
 * Holds the export settings and the dialog that edits them. The options default to Detailed
 * quality, linked models included and opening after export, and map quality to a tessellation
 * level. The form seeds its controls from saved options or those defaults and lets the user browse
 * for a file. On Export it validates the path and writes the normalized path back to the text box,
 * and only then captures Options. OutputPath and Options therefore stay null until the input is
 * accepted.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class ThreeDPdfOptions
    {
        public ThreeDPdfOptions()
        {
            // An empty path means none is set, and the form shows its default path in that case.
            OutputPath = String.Empty;
            Quality = ThreeDPdfQuality.Detailed;
            IncludeLinkedModels = true;
            OpenAfterExport = true;
        }

        public string OutputPath { get; set; }
        public ThreeDPdfQuality Quality { get; set; }
        public bool IncludeLinkedModels { get; set; }
        public bool OpenAfterExport { get; set; }

        public int LevelOfDetail
        {
            get
            {
                // Balanced gives 8 and Maximum 15; Detailed or any other value falls back to 12.
                switch (Quality)
                {
                    case ThreeDPdfQuality.Balanced:
                        return 8;

                    case ThreeDPdfQuality.Maximum:
                        return 15;

                    default:
                        return 12;
                }
            }
        }
    }

    internal sealed partial class ThreeDPdfOptionsForm : Form
    {
        /// <summary>
        /// Controls kept as fields because CaptureCurrentOptions and the handlers read them later;
        /// labels and buttons stay local to the constructor.
        /// </summary>
        private readonly TextBox outputPathTextBox;
        private readonly ComboBox qualityComboBox;
        private readonly CheckBox includeLinksCheckBox;
        private readonly CheckBox openAfterExportCheckBox;

        public ThreeDPdfOptionsForm(
            string viewName,
            string defaultOutputPath,
            ThreeDPdfOptions savedOptions)
        {
            // A null savedOptions falls back to the defaults from the options constructor.
            ThreeDPdfOptions options = savedOptions ?? new ThreeDPdfOptions();

            // Pixel sizes below assume 96 dpi and are scaled with the display DPI.
            AutoScaleDimensions = new SizeF(96.0F, 96.0F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(680, 404);
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            SuspendLayout();

            ZalnetraUi.ConfigureToolForm(
                this,
                "Interactive 3D PDF");

            Label titleLabel = new Label();
            titleLabel.Left = 28;
            titleLabel.Top = 28;
            // Full client width minus a 28-pixel margin on each side: 680 - 56 = 624.
            titleLabel.Width = ClientSize.Width - 56;
            titleLabel.Height = 30;
            titleLabel.Name = "toolTitle";
            titleLabel.Text = "Interactive 3D PDF";
            Controls.Add(titleLabel);

            Label viewLabel = CreateLabel("3D view", 28, 82, 116);
            Controls.Add(viewLabel);

            Label viewValue = new Label();
            viewValue.Left = 152;
            viewValue.Top = 82;
            viewValue.Width = 500;
            viewValue.Height = 24;
            viewValue.Name = "viewValue";
            viewValue.AutoEllipsis = true;
            viewValue.Text = viewName;
            Controls.Add(viewValue);

            Label pathLabel = CreateLabel("PDF file", 28, 122, 116);
            Controls.Add(pathLabel);

            outputPathTextBox = new TextBox();
            outputPathTextBox.Left = 152;
            outputPathTextBox.Top = 118;
            outputPathTextBox.Width = 408;
            outputPathTextBox.Height = 24;
            outputPathTextBox.Name = "outputPathTextBox";
            // A blank saved path shows the caller's default instead.
            outputPathTextBox.Text = String.IsNullOrWhiteSpace(options.OutputPath)
                ? defaultOutputPath
                : options.OutputPath;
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
            // DropDownList forbids typed text, so the selection is one of the three items or none.
            qualityComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            qualityComboBox.Items.Add("Balanced");
            qualityComboBox.Items.Add("Detailed");
            qualityComboBox.Items.Add("Maximum");
            // Item order must match the enum's integer values; this cast and CaptureCurrentOptions
            // both assume Balanced is 0, Detailed 1 and Maximum 2.
            qualityComboBox.SelectedIndex = (int)options.Quality;
            Controls.Add(qualityComboBox);

            includeLinksCheckBox = new CheckBox();
            includeLinksCheckBox.Left = 152;
            includeLinksCheckBox.Top = 210;
            includeLinksCheckBox.Width = 500;
            includeLinksCheckBox.Height = 24;
            includeLinksCheckBox.Name = "includeLinksCheckBox";
            includeLinksCheckBox.Text = "Include visible Revit links";
            includeLinksCheckBox.Checked = options.IncludeLinkedModels;
            Controls.Add(includeLinksCheckBox);

            openAfterExportCheckBox = new CheckBox();
            openAfterExportCheckBox.Left = 152;
            openAfterExportCheckBox.Top = 242;
            openAfterExportCheckBox.Width = 500;
            openAfterExportCheckBox.Height = 24;
            openAfterExportCheckBox.Name = "openAfterExportCheckBox";
            openAfterExportCheckBox.Text = "Open the PDF after export";
            openAfterExportCheckBox.Checked = options.OpenAfterExport;
            Controls.Add(openAfterExportCheckBox);

            Label noteLabel = new Label();
            noteLabel.Left = 28;
            noteLabel.Top = 286;
            noteLabel.Width = ClientSize.Width - 56;
            noteLabel.Height = 42;
            noteLabel.Name = "trustNote";
            noteLabel.AutoEllipsis = true;
            noteLabel.Text = "The PDF contains a true interactive model. Adobe Reader may ask "
                + "you to trust and enable 3D content before the model becomes active.";
            Controls.Add(noteLabel);

            Button exportButton = new Button();
            exportButton.Left = 452;
            exportButton.Top = 346;
            exportButton.Width = 96;
            exportButton.Height = 30;
            exportButton.Name = "exportButton";
            exportButton.Text = "Export";
            // The button's OK result would close the form after the click; ValidateAndClose sets
            // DialogResult back to None to keep it open on bad input.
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

            // Enter runs Export with its validation, and Escape cancels.
            AcceptButton = exportButton;
            CancelButton = cancelButton;

            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.StyleToolTitle(titleLabel);
            ZalnetraUi.StyleSectionTitle(viewLabel);
            ZalnetraUi.StyleSectionTitle(pathLabel);
            ZalnetraUi.StyleSectionTitle(qualityLabel);
            ZalnetraUi.StyleNote(noteLabel);
            ZalnetraUi.AddVersionFooter(
                this,
                ToolReleaseCatalog.InteractiveThreeDPdf);
            // Title, text fields and note stretch with the form's width, while the buttons stay on
            // the right and bottom edges.
            titleLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left
                | AnchorStyles.Right;
            viewValue.Anchor = AnchorStyles.Top | AnchorStyles.Left
                | AnchorStyles.Right;
            outputPathTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left
                | AnchorStyles.Right;
            browseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            qualityComboBox.Anchor = AnchorStyles.Top | AnchorStyles.Left
                | AnchorStyles.Right;
            includeLinksCheckBox.Anchor = AnchorStyles.Top | AnchorStyles.Left
                | AnchorStyles.Right;
            openAfterExportCheckBox.Anchor = AnchorStyles.Top
                | AnchorStyles.Left | AnchorStyles.Right;
            noteLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom
                | AnchorStyles.Left | AnchorStyles.Right;
            exportButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            ZalnetraUi.EnableResponsiveForm(
                this,
                new Size(620, 510));
            // Layout was suspended while controls were added; resuming and performing layout once
            // applies all positions and anchors together.
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Set only by ValidateAndClose once the path passes its checks.
        /// </summary>
        public string OutputPath { get; private set; }
        public ThreeDPdfOptions Options { get; private set; }

        public ThreeDPdfOptions CaptureCurrentOptions()
        {
            // Clamped to 0..2, so no selection (-1) maps to Balanced and the cast always yields a
            // listed quality.
            int qualityIndex = Math.Max(0, qualityComboBox.SelectedIndex);
            qualityIndex = Math.Min(2, qualityIndex);
            // The path is taken trimmed but otherwise as typed; it carries the .pdf suffix only
            // when ValidateAndClose has written it back first.
            return new ThreeDPdfOptions
            {
                OutputPath = (outputPathTextBox.Text ?? String.Empty).Trim(),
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

                // An existing path pre-fills the file name, and its folder becomes the starting
                // folder only if that folder exists.
                string currentPath = outputPathTextBox.Text.Trim();
                if (!String.IsNullOrWhiteSpace(currentPath))
                {
                    dialog.FileName = System.IO.Path.GetFileName(currentPath);
                    string directory = System.IO.Path.GetDirectoryName(currentPath);
                    if (!String.IsNullOrWhiteSpace(directory)
                        && System.IO.Directory.Exists(directory))
                    {
                        dialog.InitialDirectory = directory;
                    }
                }

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Only an OK result replaces the text; cancelling keeps the previous path.
                    outputPathTextBox.Text = dialog.FileName;
                }
            }
        }

        private void ValidateAndClose(object sender, EventArgs e)
        {
            string outputPath = outputPathTextBox.Text.Trim();
            if (String.IsNullOrWhiteSpace(outputPath))
            {
                ZalnetraUi.ShowMessage(
                    this,
                    "Interactive 3D PDF",
                    "Output Required",
                    "Choose where the PDF should be saved.",
                    MessageBoxIcon.Warning);
                // Cancels the OK result the button set, so the form stays open for correction.
                DialogResult = DialogResult.None;
                return;
            }

            // The suffix check ignores case, so report becomes report.pdf while report.PDF is kept
            // as is.
            if (!outputPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                outputPath += ".pdf";

            // A bare name such as report.pdf has no directory part, so it fails here just as a
            // folder that does not exist does.
            string directory = System.IO.Path.GetDirectoryName(outputPath);
            if (String.IsNullOrWhiteSpace(directory) || !System.IO.Directory.Exists(directory))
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

            OutputPath = outputPath;
            // The normalized path goes back into the text box before CaptureCurrentOptions reads
            // it, so Options.OutputPath includes the .pdf suffix.
            outputPathTextBox.Text = outputPath;
            Options = CaptureCurrentOptions();
        }

        /// <summary>
        /// Every label made here is 24 pixels high.
        /// </summary>
        private static Label CreateLabel(
            string text,
            int left,
            int top,
            int width)
        {
            return new Label
            {
                Left = left,
                Top = top,
                Width = width,
                Height = 24,
                Text = text
            };
        }
    }
}
