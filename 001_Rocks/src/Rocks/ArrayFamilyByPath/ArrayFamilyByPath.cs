/*
 * Runs an export delegate inside a modal progress window, then shrinks the window into a result
 * summary. Run shows the dialog, and its Shown handler queues the export with BeginInvoke, so the
 * work runs on the UI thread after the window first paints. The export reports back through three
 * callbacks: progress, a polled cancellation flag and a busy-state toggle. UpdateProgress and
 * SetProductionActive pump messages so clicks are handled between export steps. Cancellation is
 * cooperative: a confirmed request only sets a flag, and the export must check it. A second class
 * only holds references to workflow controls and four action delegates.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using PreciCorePanelsLibrary;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Shared state across calls: running is true from Run until Complete and decides whether the
    /// cancel button and window closing mean "cancel" or "close". result holds the summary that Run
    /// returns.
    /// </summary>
    internal sealed class SmartExporterProgressForm : Form
    {
        private readonly Label sheetValue;
        private readonly Label outputValue;
        private readonly Label currentPercentValue;
        private readonly Label overallPercentValue;
        private readonly Label countsValue;
        private readonly Label finalSummary;
        private readonly ProgressBar currentProgress;
        private readonly ProgressBar overallProgress;
        private readonly Button cancelButton;
        private readonly Button openFolderButton;
        private readonly Button detailsButton;
        private readonly Label title; private readonly TableLayoutPanel root, details, currentBlock,
            overallBlock;
        /// <summary>
        /// Both the cancel button and the closing handler ask for confirmation through
        /// cancellationConfirmation, which the constructor sets to ShowCancellationConfirmation.
        /// </summary>
        private readonly Button minimizeButton; private string outputFolder; private bool running; private bool cancellationRequested; private Func<bool> cancellationConfirmation; private SmartExportSummary result;
        public SmartExporterProgressForm()
        {
            // Dpi scaling uses a 96 DPI base, so the fixed pixel sizes below grow with the display
            // scale.
            AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96F, 96F); ClientSize = new Size(620, 420);
            MinimumSize = new Size(560, 456); MaximizeBox = true; MinimizeBox = true;
            StartPosition = FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this, "Export Progress");
            // AddMinimizeButton looks for the header control after the tool-form setup has run; if
            // no such header or close button exists, it returns null and no minimize button is
            // added.
            minimizeButton = AddMinimizeButton(); cancellationConfirmation = ShowCancellationConfirmation; root = new TableLayoutPanel();
            root.Name = "smartExporterProgressMasterGrid"; root.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            root.Padding = new Padding(24, 18, 24, 16);
            // The six rows hold the title (42), the three 34-pixel detail rows plus spacing (112),
            // the two progress blocks (70 each), the summary note that takes the remaining height,
            // and the button footer (44).
            root.ColumnCount = 1; root.RowCount = 6; root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 112)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            Controls.Add(root);
            title = new Label { Text = "BRIVOTO Exporter Progress", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            root.Controls.Add(title, 0, 0);
            details = CreateDetailsGrid(3); root.Controls.Add(details, 0, 1);
            sheetValue = AddValueRow(details, 0, "Current sheet", "Preparing...");
            outputValue = AddValueRow(details, 1, "Current output", "—");
            countsValue = AddValueRow(details, 2, "Results", "0 succeeded  |  0 skipped  |  0 failed");
            currentBlock = CreateProgressBlock("Current sheet", out currentProgress, out currentPercentValue); root.Controls.Add(currentBlock, 0, 2);
            overallBlock = CreateProgressBlock("Overall operation", out overallProgress, out overallPercentValue); root.Controls.Add(overallBlock, 0, 3);
            finalSummary = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = "Export is running. Cancellation is applied only at a safe boundary." };
            root.Controls.Add(finalSummary, 0, 4);
            // With right-to-left flow, the first button added (cancel) sits rightmost, and
            // open-folder and details line up to its left.
            var footer = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft }; root.Controls.Add(footer, 0, 5);
            // The same button later becomes "Close": once running is false,
            // RequestCancellationOrClose closes the form instead.
            cancelButton = new Button { Width = 150, Height = 30, Text = "Cancel safely" }; cancelButton.Click += (delegate { RequestCancellationOrClose(); }); footer.Controls.Add(cancelButton);
            openFolderButton = new Button { Name = "smartExporterOpenOutputFolder", Text = "Open output folder", Width = 150, Height = 30, Visible = false }; openFolderButton.Click += (delegate { OpenOutputFolder(); }); footer.Controls.Add(openFolderButton);
            detailsButton = new Button { Name = "smartExporterExportDetails", Text = "Details...", Width = 96, Height = 30, Visible = false }; detailsButton.Click += (delegate { ShowDetails(); }); footer.Controls.Add(detailsButton);
            // While the export runs, the closing handler turns any close attempt into a
            // cancellation request.
            FormClosing += OnFormClosing;
            ZalnetraUi.ApplyFonts(this); ZalnetraUi.StyleToolTitle(title); ZalnetraUi.StyleNote(finalSummary);
            ZalnetraUi.EnableResponsiveForm(this, new Size(560, 456));
            // root is anchored rather than docked, and LayoutContent places it below the header on
            // every layout pass; the direct call sets its first position.
            Layout += (delegate { LayoutContent(); }); LayoutContent();
        }
        /// <summary>
        /// ShowDialog blocks until the form closes. Meanwhile the queued export runs, and Complete
        /// then switches the form into its finished state.
        /// </summary>
        public SmartExportSummary Run(IWin32Window owner, Func<SmartExportExecutionOptions, SmartExportSummary> execute, string folder = null)
        {
            // A null execute is rejected before any state changes. A null or blank folder keeps
            // the open-folder button hidden after completion.
            if (execute == null) throw new ArgumentNullException("execute"); outputFolder = folder; running = true; Shown += delegate
            {
                BeginInvoke(new System.Windows.Forms.MethodInvoker(delegate
                {
                    try
                    {
                        // The export gets three callbacks: progress updates, a polled cancellation
                        // flag and a toggle for the indeterminate busy state.
                        result = execute(new SmartExportExecutionOptions
                        {
                            ProgressChanged = UpdateProgress,
                            IsCancellationRequested = delegate { return cancellationRequested; },
                            ProductionChanged = SetProductionActive
                        });
                    }
                    catch (Exception ex) { result = new SmartExportSummary(); result.Failed.Add(ex.Message); }
                    // Complete runs after both normal return and an exception; in the exception
                    // case the summary holds only the exception message under Failed.
                    Complete(result);
                }));
            };
            // If no summary was ever set, an empty one is returned, so the caller always gets a
            // non-null result.
            ShowDialog(owner); return result ?? new SmartExportSummary();
        }
        private void UpdateProgress(SmartExportProgress progress)
        {
            // A null progress report is ignored and leaves the last values on screen.
            if (progress == null) return;
            sheetValue.Text = progress.SheetNumber + " — " + progress.SheetName; outputValue.Text = progress.OutputType;
            // ProgressBar throws for values outside its 0–100 range, so both percentages are
            // clamped first, e.g. 130 shows as 100 and -5 as 0. The label shows the clamped value.
            currentProgress.Value = ClampPercent(progress.CurrentSheetPercent); overallProgress.Value = ClampPercent(progress.OverallPercent); currentPercentValue.Text = currentProgress.Value + "%";
            // Example: 40 percent after 3 of 8 stages reads "40%  (3 / 8)".
            overallPercentValue.Text = overallProgress.Value + "%  (" + progress.CompletedStages + " / " + progress.TotalStages + ")";
            countsValue.Text = progress.SucceededCount + " succeeded  |  " + progress.SkippedCount + " skipped  |  " + progress.FailedCount + " failed";
            // The export runs on the UI thread, so pumping messages here lets the bars repaint and
            // lets cancel or minimize clicks be handled between stages.
            Application.DoEvents();
        }
        private void SetProductionActive(bool active)
        {
            // Calls after Complete or after disposal are ignored. While active, the current-sheet
            // bar switches to marquee because no percentage is reported during that step.
            if (!running || IsDisposed) return; currentProgress.Style = active ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            // Switching back sets the marquee speed to 0 and shows the last clamped percentage
            // again.
            currentProgress.MarqueeAnimationSpeed = active ? 24 : 0; currentPercentValue.Text = active ? "In progress" : currentProgress.Value + "%";
            Application.DoEvents();
        }
        private void Complete(SmartExportSummary summary)
        {
            result = summary; running = false; currentProgress.Style = ProgressBarStyle.Blocks;
            currentProgress.MarqueeAnimationSpeed = 0;
            // The state is chosen in order. Cancelled wins over errors. Errors with zero exported
            // files give "Failed", errors with at least one exported file give "With errors", and
            // otherwise the state is "Complete".
            bool success = !summary.Cancelled && !summary.HasErrors; string state = summary.Cancelled ? "Cancelled" : summary.HasErrors ? (summary.Exported.Count == 0 ? "Failed" : "With errors") : "Complete";
            // Both bars stay visible only on full success and are then forced to 100. For any
            // other outcome they are hidden, and the percentage labels show the state text.
            currentProgress.Visible = overallProgress.Visible = success; if (success) { currentProgress.Value = 100; overallProgress.Value = 100; }
            currentPercentValue.Text = success ? "100%" : state; overallPercentValue.Text = success ? "100% - Complete" : state; currentPercentValue.ForeColor = summary.HasErrors ? ZalnetraUi.Danger : ZalnetraUi.TextPrimary;
            overallPercentValue.ForeColor = currentPercentValue.ForeColor;
            // The failed count here comes from FailedOutputCount, not from the Failed message
            // list.
            countsValue.Text = summary.Exported.Count + " succeeded  |  " + summary.Skipped.Count + " skipped  |  " + summary.FailedOutputCount + " failed";
            title.Text = summary.Cancelled ? "Export cancelled" : (summary.HasErrors ? "Export finished with errors" : "Export complete");
            finalSummary.Text = summary.Cancelled ? "Export cancelled. Completed files were kept." : (summary.HasErrors ? (summary.Exported.Count == 0 ? "No files were exported." : "Export finished with errors.") : "Export completed successfully.");
            // Details is offered when there are errors or warnings; ShowDetails lists both, along
            // with validation issues.
            detailsButton.Visible = summary.HasErrors || summary.Warnings.Count > 0;
            openFolderButton.Visible = !string.IsNullOrWhiteSpace(outputFolder);
            // scale is the results row's current height over its 34-pixel design height, so it
            // follows any scaling applied to the grid, e.g. 51/34 = 1.5. The sheet and output rows
            // are set to zero height, and their caption and value labels are hidden, leaving only
            // the results row.
            float scale = details.RowStyles[2].Height / 34F; for (int r = 0; r < 2; r++) { details.RowStyles[r].Height = 0; for (int c = 0; c < 2; c++) details.GetControlFromPosition(c, r).Visible = false; }
            // The details area shrinks to 40 × scale to fit the one remaining 34-pixel row, and
            // both progress rows collapse. At a scale of 1.5, the minimum size becomes 840 × 420.
            root.RowStyles[1].Height = 40F * scale; root.RowStyles[2].Height = 0; root.RowStyles[3].Height = 0; currentBlock.Visible = overallBlock.Visible = false; MinimumSize = new Size((int)(560F * scale), (int)(280F * scale));
            // While minimized, the size is left alone. Otherwise the width never shrinks below its
            // current value, and the height is set to 320 × scale.
            if (WindowState != FormWindowState.Minimized) ClientSize = new Size(Math.Max(ClientSize.Width, (int)(620F * scale)), (int)(320F * scale));
            LayoutContent(); cancelButton.Enabled = true; cancelButton.Text = "Close"; cancelButton.Focus();
        }
        private void LayoutContent()
        {
            // A minimized form has no usable client area, so layout is skipped until it is
            // restored.
            if (WindowState == FormWindowState.Minimized) return;
            // root starts below the header control if one exists; otherwise it falls back to a
            // 48-pixel top offset.
            Control header = Controls["__zentanorHeader"]; int top = header == null ? 48 : header.Bottom;
            // root is inset by one pixel on the left, right and bottom. Math.Max keeps width and
            // height at least 1 on very small windows.
            Rectangle bounds = new Rectangle(1, top, Math.Max(1, ClientSize.Width - 2), Math.Max(1, ClientSize.Height - top - 1));
            // Bounds are assigned only when they change, so the re-layout that a bounds change
            // causes stops on the next pass.
            if (root.Bounds != bounds) root.Bounds = bounds;
        }
        private void OpenOutputFolder()
        {
            try
            {
                // A missing folder is raised as an exception so that the single catch below
                // reports every failure the same way.
                if (string.IsNullOrWhiteSpace(outputFolder) || !Directory.Exists(outputFolder)) throw new DirectoryNotFoundException("The output folder is not available.");
                // Shell execution opens the folder in the system file browser instead of trying to
                // run it.
                Process.Start(new ProcessStartInfo { FileName = Path.GetFullPath(outputFolder), UseShellExecute = true });
            }
            catch (Exception ex) { ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Could not open output folder", ex.Message); }
        }
        private void ShowDetails()
        {
            // Before completion there is no summary and nothing is shown. Afterwards, validation
            // issues, failures and warnings appear one per line, in that order.
            if (result == null) return; string issues = string.Join(Environment.NewLine, result.ValidationIssues.Concat(result.Failed).Concat(result.Warnings).ToArray());
            ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Export Details", issues);
        }
        private void RequestCancellationOrClose()
        {
            // After completion this closes the form. While running, a request is ignored if
            // cancellation was already requested or if the user declines the confirmation.
            if (!running) { Close(); return; } if (cancellationRequested || !cancellationConfirmation()) return; RequestCancellation();
        }
        private void RequestCancellation()
        {
            // Work is not stopped here. The flag is only read when the export polls
            // IsCancellationRequested, and disabling the button blocks repeat requests.
            cancellationRequested = true; cancelButton.Enabled = false; cancelButton.Text = "Cancellation requested"; finalSummary.Text = "The current Revit operation will finish. Export stops before the next safe stage.";
        }
        private void OnFormClosing(object sender, FormClosingEventArgs eventArgs)
        {
            // While running, closing is always cancelled; a confirmed close attempt becomes a
            // cancellation request instead. After Complete, closing goes ahead.
            if (!running) return; eventArgs.Cancel = true; if (cancellationRequested || !cancellationConfirmation()) return; RequestCancellation();
        }
        private bool ShowCancellationConfirmation()
        {
            using (Form dialog = new Form()) {
                dialog.ClientSize = new Size(520, 220); dialog.MinimumSize = new Size(500, 300); dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.MaximizeBox = false; dialog.MinimizeBox = false;
                ZalnetraUi.ConfigureToolForm(dialog, "BRIVOTO Exporter");
                Label text = new Label { Name = "cancelExportQuestion", Text = "Cancel the export process?" }; text.SetBounds(24, 82, 472, 48); text.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; text.TextAlign = ContentAlignment.MiddleLeft; dialog.Controls.Add(text);
                Button no = new Button { Name = "cancelExportNo", Text = "No" }; no.SetBounds(292, 166, 96, 30); no.Anchor = AnchorStyles.Bottom | AnchorStyles.Right; no.DialogResult = DialogResult.No; dialog.Controls.Add(no);
                Button yes = new Button { Name = "cancelExportYes", Text = "Yes" }; yes.SetBounds(400, 166, 96, 30); yes.Anchor = AnchorStyles.Bottom | AnchorStyles.Right; yes.DialogResult = DialogResult.Yes; dialog.Controls.Add(yes);
                // "No" is both the accept and the cancel button, so Enter and Esc decline; only
                // clicking "Yes" returns true.
                dialog.AcceptButton = no; dialog.CancelButton = no; ZalnetraUi.ApplyFonts(dialog); ZalnetraUi.StyleToolTitle(text);
                ZalnetraUi.EnableResponsiveForm(dialog, new Size(500, 300));
                return dialog.ShowDialog(this) == DialogResult.Yes;
            }
        }
        private Button AddMinimizeButton()
        {
            Control header = Controls["__zentanorHeader"]; Control close = header == null ? null : header.Controls["__zentanorClose"];
            if (header == null || close == null) return null;
            // The button copies the close button's size and font and sits one button-width plus 6
            // pixels to its left. It is anchored top-right so it keeps that position when the
            // header resizes.
            Button button = new Button { Name = "__zentanorMinimize" }; button.SetBounds(close.Left - close.Width - 6, close.Top, close.Width, close.Height); button.Anchor = AnchorStyles.Top | AnchorStyles.Right; button.Text = "–"; button.AccessibleName = "Minimize export progress"; button.Font = close.Font;
            button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 1; button.FlatAppearance.BorderColor = ZalnetraUi.Border; button.FlatAppearance.MouseOverBackColor = ZalnetraUi.PanelBackground; button.BackColor = ZalnetraUi.RaisedBackground; button.ForeColor = ZalnetraUi.TextSecondary; button.TabStop = false;
            // BringToFront keeps the button above other header content that overlaps it.
            button.Click += (delegate { WindowState = FormWindowState.Minimized; }); header.Controls.Add(button); button.BringToFront(); return button;
        }
        private static TableLayoutPanel CreateDetailsGrid(int rows)
        {
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = rows };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 136F)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Every row is 34 pixels; Complete later derives its scale factor from this height.
            for (int i = 0; i < rows; i++) panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            return panel;
        }
        private static Label AddValueRow(TableLayoutPanel panel, int row, string labelText, string valueText)
        {
            Label label = new Label { Text = labelText, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            panel.Controls.Add(label, 0, row); Label value = new Label { Text = valueText, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            // Only the value label is returned, because the caller updates it later; the caption
            // label never changes.
            panel.Controls.Add(value, 1, row); return value;
        }
        private static TableLayoutPanel CreateProgressBlock(string title, out ProgressBar bar, out Label percentage)
        {
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            Label label = new Label { Text = title, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }; panel.Controls.Add(label, 0, 0);
            percentage = new Label { Text = "0%", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight }; panel.Controls.Add(percentage, 1, 0);
            // The caption and percentage share the top row, and the bar spans both columns below
            // them. The bar and percentage label go back through the out parameters so the form
            // can update them.
            bar = new ProgressBar { Dock = DockStyle.Fill }; panel.SetColumnSpan(bar, 2); panel.Controls.Add(bar, 0, 1);
            return panel;
        }
        /// <summary>
        /// Example: 250 becomes 100, -3 becomes 0, and 57 stays 57.
        /// </summary>
        private static int ClampPercent(int value) { return Math.Max(0, Math.Min(100, value)); }
    }

    /// <summary>
    /// A plain holder with no behavior of its own: public fields referencing the workflow's
    /// controls and four action delegates for updating, saving, renaming and deleting a set.
    /// </summary>
    internal sealed class SmartExporterWorkflowControls
    {
        public Control ProfileActions, SheetSet, SheetSetStatus, Collect, UpdateSet, SaveSet, RenameSet, DeleteSet, Search,
            SelectVisible, Clear, Naming, EditNaming, SheetGrid, FilterParameter, FilterOperator, FilterValue, ClearFilters,
            Formats, PdfPreset, EditPdf, DwgPreset, EditDwg, PdfSupport, PdfMode, CombinedName, KeepDwgPcp, Folder, Browse,
            Subfolders, ExistingFiles, Status, Preview, Export, Together, Cancel; public Action UpdateSetAction, SaveSetAction, RenameSetAction, DeleteSetAction;
    }
}
