/*
 * Shows a modal progress dialog and runs an export delegate on the UI thread once the dialog is
 * visible. The export gets callbacks for progress, for polling a cancellation flag and for
 * switching a busy indicator. Run hooks Shown, posts the export with BeginInvoke, then blocks in
 * ShowDialog. While the export runs, the progress callbacks pump messages with
 * Application.DoEvents, so Cancel clicks are handled and can set the flag the export polls. When
 * the export returns, Complete shrinks the layout to a compact summary, sets running to false and
 * turns the Cancel button into Close.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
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
        private readonly Label title;
        private readonly TableLayoutPanel root;
        private readonly TableLayoutPanel details;
        private readonly TableLayoutPanel currentBlock;
        private readonly TableLayoutPanel overallBlock;
        private readonly Button minimizeButton;
        /// <summary>
        /// Set by Run. When it is null or blank, the Open output folder button stays hidden after
        /// completion.
        /// </summary>
        private string outputFolder;
        /// <summary>
        /// True from Run until Complete. While it is true, closing the window is vetoed and the
        /// Cancel button asks for confirmation instead of closing.
        /// </summary>
        private bool running;
        /// <summary>
        /// Set once by RequestCancellation and never reset. The export reads it through the
        /// IsCancellationRequested delegate.
        /// </summary>
        private bool cancellationRequested;
        /// <summary>
        /// Both cancel paths, the button and the window close, go through this delegate before
        /// setting the flag.
        /// </summary>
        private readonly Func<bool> cancellationConfirmation;
        /// <summary>
        /// Written by Run's posted delegate and by Complete. ShowDetails does nothing while it is
        /// null.
        /// </summary>
        private SmartExportSummary result;

        public SmartExporterProgressForm()
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            ClientSize = new System.Drawing.Size(620, 420);
            MinimumSize = new System.Drawing.Size(560, 456);
            MaximizeBox = true;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this, "Export Progress");
            // AddMinimizeButton looks for the header that ConfigureToolForm adds, so it must run
            // after that call. It returns null when there is no header or close button.
            minimizeButton = AddMinimizeButton();
            cancellationConfirmation = ShowCancellationConfirmation;

            root = new TableLayoutPanel();
            root.Name = "smartExporterProgressMasterGrid";
            root.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            root.Padding = new Padding(24, 18, 24, 16);
            root.ColumnCount = 1;
            // Complete later changes RowStyles[1] to [3] by index, so the order of these six rows
            // must stay fixed.
            root.RowCount = 6;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); // title
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 112)); // value grid
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70)); // sheet progress
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70)); // overall progress
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // summary
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); // footer
            Controls.Add(root);

            title = new Label();
            title.Text = "BRIVOTO Exporter Progress";
            title.Dock = DockStyle.Fill;
            title.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            root.Controls.Add(title, 0, 0);

            // Each details row starts at 34 px. Complete divides the later height of row 2 by 34
            // to get its scale factor.
            details = CreateDetailsGrid(3);
            root.Controls.Add(details, 0, 1);
            sheetValue = AddValueRow(details, 0, "Current sheet", "Preparing...");
            outputValue = AddValueRow(details, 1, "Current output", "—");
            countsValue = AddValueRow(details, 2, "Results", "0 succeeded  |  0 skipped  |  0 failed");

            currentBlock = CreateProgressBlock("Current sheet", out currentProgress, out currentPercentValue);
            root.Controls.Add(currentBlock, 0, 2);
            overallBlock = CreateProgressBlock("Overall operation", out overallProgress, out overallPercentValue);
            root.Controls.Add(overallBlock, 0, 3);

            finalSummary = new Label();
            finalSummary.Dock = DockStyle.Fill;
            finalSummary.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            finalSummary.Text = "Export is running. Cancellation is applied only at a safe boundary.";
            root.Controls.Add(finalSummary, 0, 4);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            // With right-to-left flow, the first button added (Cancel) sits at the right edge and
            // later buttons line up to its left.
            buttons.FlowDirection = FlowDirection.RightToLeft;
            root.Controls.Add(buttons, 0, 5);

            cancelButton = new Button();
            cancelButton.Width = 150;
            cancelButton.Height = 30;
            cancelButton.Text = "Cancel safely";
            // The same button cancels while running and closes the window after Complete.
            cancelButton.Click += delegate { RequestCancellationOrClose(); };
            buttons.Controls.Add(cancelButton);

            openFolderButton = new Button();
            openFolderButton.Name = "smartExporterOpenOutputFolder";
            openFolderButton.Text = "Open output folder";
            openFolderButton.Width = 150;
            openFolderButton.Height = 30;
            openFolderButton.Visible = false;
            openFolderButton.Click += delegate { OpenOutputFolder(); };
            buttons.Controls.Add(openFolderButton);

            detailsButton = new Button();
            detailsButton.Name = "smartExporterExportDetails";
            detailsButton.Text = "Details...";
            detailsButton.Width = 96;
            detailsButton.Height = 30;
            detailsButton.Visible = false;
            detailsButton.Click += delegate { ShowDetails(); };
            buttons.Controls.Add(detailsButton);
            FormClosing += OnFormClosing;
            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.StyleToolTitle(title);
            ZalnetraUi.StyleNote(finalSummary);
            ZalnetraUi.EnableResponsiveForm(this, new System.Drawing.Size(560, 456));
            // root is anchored, not docked. LayoutContent sets its bounds by hand below the header
            // on every layout pass.
            Layout += delegate { LayoutContent(); };
            LayoutContent();
        }

        public SmartExportSummary Run(
            IWin32Window owner,
            Func<SmartExportExecutionOptions, SmartExportSummary> execute,
            string folder = null)
        {
            if (execute == null)
                throw new ArgumentNullException("execute");
            outputFolder = folder;
            running = true;
            // Shown fires once the dialog is displayed. BeginInvoke queues the export so it runs
            // inside ShowDialog's modal loop after the window has painted, still on the UI thread.
            Shown += delegate
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    try
                    {
                        result = execute(new SmartExportExecutionOptions
                        {
                            ProgressChanged = UpdateProgress,
                            IsCancellationRequested = delegate { return cancellationRequested; },
                            ProductionChanged = SetProductionActive,
                        });
                    }
                    catch (Exception exc)
                    {
                        // A thrown exception becomes a summary whose Failed list holds the
                        // message. Complete still runs and the dialog shows a failure instead of
                        // passing the exception to the caller.
                        result = new SmartExportSummary();
                        result.Failed.Add(exc.Message);
                    }

                    Complete(result);
                });
            };
            // Blocks until the user closes the window. Closing is only allowed once running is
            // false.
            ShowDialog(owner);
            // Returns an empty summary when result is null, so callers never get null.
            return result ?? new SmartExportSummary();
        }

        private void UpdateProgress(SmartExportProgress progress)
        {
            if (progress == null)
                return;
            sheetValue.Text = progress.SheetNumber + " — " + progress.SheetName;
            outputValue.Text = progress.OutputType;
            // ProgressBar throws when Value is outside its default range of 0 to 100, so inputs
            // are clamped first. For example, 130 becomes 100 and -5 becomes 0.
            currentProgress.Value = ClampPercent(progress.CurrentSheetPercent);
            overallProgress.Value = ClampPercent(progress.OverallPercent);
            // The label reads the bar's clamped value, so the text always matches the bar.
            currentPercentValue.Text = currentProgress.Value + "%";
            overallPercentValue.Text = overallProgress.Value + "%  ("
                + progress.CompletedStages + " / " + progress.TotalStages + ")";
            countsValue.Text = progress.SucceededCount + " succeeded  |  "
                + progress.SkippedCount + " skipped  |  " + progress.FailedCount + " failed";
            // The export blocks the UI thread, so this is what lets the window repaint and handle
            // clicks. A Cancel click can run RequestCancellationOrClose from inside this call.
            Application.DoEvents();
        }

        private void SetProductionActive(bool active)
        {
            // Calls that arrive after Complete or after disposal are ignored.
            if (!running || IsDisposed)
                return;
            // Marquee shows an indeterminate bar while a stage is active. Turning it off restores
            // the last percentage in the label.
            currentProgress.Style = active ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            currentProgress.MarqueeAnimationSpeed = active ? 24 : 0;
            currentPercentValue.Text = active ? "In progress" : currentProgress.Value + "%";
            Application.DoEvents();
        }

        private void Complete(SmartExportSummary summary)
        {
            result = summary;
            running = false;
            currentProgress.Style = ProgressBarStyle.Continuous;
            currentProgress.MarqueeAnimationSpeed = 0;
            // A cancelled run counts as not ordinary even when it has no errors.
            bool ordinaryComplete = !summary.Cancelled && !summary.HasErrors;
            // Cancelled takes priority. With errors and 0 exported files the status is "Failed";
            // with errors and at least one export it is "With errors"; otherwise "Complete".
            string status = summary.Cancelled ? "Cancelled"
                : summary.HasErrors ? (summary.Exported.Count == 0 ? "Failed" : "With errors") : "Complete";
            currentProgress.Visible = ordinaryComplete;
            overallProgress.Visible = ordinaryComplete;
            if (ordinaryComplete)
            {
                currentProgress.Value = 100;
                overallProgress.Value = 100;
            }
            currentPercentValue.Text = ordinaryComplete ? "100%" : status;
            overallPercentValue.Text = ordinaryComplete ? "100% - Complete" : status;
            currentPercentValue.ForeColor = summary.HasErrors ? ZalnetraUi.Danger : ZalnetraUi.TextPrimary;
            overallPercentValue.ForeColor = currentPercentValue.ForeColor;
            // The failed count here comes from FailedOutputCount, not from the length of the
            // Failed list.
            countsValue.Text = summary.Exported.Count + " succeeded  |  "
                + summary.Skipped.Count + " skipped  |  " + summary.FailedOutputCount + " failed";
            title.Text = summary.Cancelled ? "Export cancelled"
                : summary.HasErrors ? "Export finished with errors" : "Export complete";
            finalSummary.Text = summary.Cancelled ? "Export cancelled. Completed files were kept."
                : summary.HasErrors ? (summary.Exported.Count == 0 ? "No files were exported."
                : "Export finished with errors.") : "Export completed successfully.";
            // Details shows only when there are errors or warnings, because those are the lists
            // ShowDetails reports.
            detailsButton.Visible = summary.HasErrors || summary.Warnings.Count > 0;
            openFolderButton.Visible = !string.IsNullOrWhiteSpace(outputFolder);
            // The ratio of the current height of row 2 to its original 34 px gives the scale
            // factor. At 51 px it is 1.5, so root row 1 becomes 60, the minimum size becomes 840
            // by 420, and the target client height becomes 480.
            float uiScale = details.RowStyles[2].Height / 34.0F;
            // Hides the sheet and output rows (0 and 1) and their two controls each. Only the
            // Results row stays visible.
            for (int row = 0; row < 2; row++)
            {
                details.RowStyles[row].Height = 0.0F;
                for (int column = 0; column < 2; column++)
                    details.GetControlFromPosition(column, row).Visible = false;
            }
            // Root row 1 shrinks to fit the single Results row. Rows 2 and 3, which hold the
            // progress blocks, collapse to zero.
            root.RowStyles[1].Height = 40.0F * uiScale;
            root.RowStyles[2].Height = 0.0F;
            root.RowStyles[3].Height = 0.0F;
            currentBlock.Visible = overallBlock.Visible = false;
            MinimumSize = new System.Drawing.Size((int)(560 * uiScale), (int)(280 * uiScale));
            // A maximized window keeps its size. Otherwise the width never shrinks below its
            // current value while the height is set to the compact value.
            if (WindowState != FormWindowState.Maximized)
                ClientSize = new System.Drawing.Size(Math.Max(ClientSize.Width, (int)(620 * uiScale)), (int)(320 * uiScale));
            LayoutContent();
            // Re-enables the button, since RequestCancellation may have disabled it, so the user
            // can close.
            cancelButton.Enabled = true;
            cancelButton.Text = "Close";
            cancelButton.Focus();
        }

        private void LayoutContent()
        {
            // Skips layout while minimized, when the client area is too small to position root.
            if (WindowState == FormWindowState.Minimized)
                return;
            Control header = Controls["__zentanorHeader"];
            // Falls back to a 48 px top offset when no header control exists.
            int top = header == null ? 48 : header.Bottom;
            var bounds = new System.Drawing.Rectangle(
                1,
                top,
                Math.Max(1, ClientSize.Width - 2),
                Math.Max(1, ClientSize.Height - top - 1));
            // Setting Bounds raises Layout, which calls this method again. Assigning only when the
            // value changed stops the repeated passes.
            if (root.Bounds != bounds)
                root.Bounds = bounds;
        }

        private void OpenOutputFolder()
        {
            try
            {
                // Throws into its own catch, so a missing folder is reported the same way as a
                // failure from Process.Start.
                if (string.IsNullOrWhiteSpace(outputFolder) || !Directory.Exists(outputFolder))
                    throw new DirectoryNotFoundException("The output folder is not available.");
                // UseShellExecute lets the operating system shell open the folder path.
                Process.Start(new ProcessStartInfo { FileName = Path.GetFullPath(outputFolder), UseShellExecute = true });
            }
            catch (Exception exc)
            {
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Could not open output folder", exc.Message);
            }
        }

        private void ShowDetails()
        {
            if (result == null)
                return;
            // Lists validation issues first, then failures, then warnings, one per line.
            string text = string.Join(Environment.NewLine, result.ValidationIssues
                .Concat(result.Failed).Concat(result.Warnings).ToArray());
            ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Export Details", text);
        }

        private void RequestCancellationOrClose()
        {
            // After Complete, the button simply closes the window.
            if (!running) { Close(); return; }
            // Further clicks after a request are ignored. If the user declines the prompt, the
            // export keeps running.
            if (cancellationRequested || !cancellationConfirmation()) return;
            RequestCancellation();
        }

        private void RequestCancellation()
        {
            cancellationRequested = true;
            cancelButton.Enabled = false;
            cancelButton.Text = "Cancellation requested";
            finalSummary.Text = "The current Revit operation will finish. Export stops before the next safe stage.";
        }

        private void OnFormClosing(object sender, FormClosingEventArgs eventArgs)
        {
            if (!running) return;
            // Closing is always vetoed while running, even after cancellation is accepted. The
            // window stays open until the export returns and Complete runs.
            eventArgs.Cancel = true;
            if (cancellationRequested || !cancellationConfirmation()) return;
            RequestCancellation();
        }

        private bool ShowCancellationConfirmation()
        {
            using (Form prompt = new Form())
            {
                prompt.ClientSize = new System.Drawing.Size(520, 220);
                prompt.MinimumSize = new System.Drawing.Size(500, 300);
                prompt.StartPosition = FormStartPosition.CenterParent;
                prompt.MaximizeBox = false;
                prompt.MinimizeBox = false;
                ZalnetraUi.ConfigureToolForm(prompt, "BRIVOTO Exporter");

                Label message = new Label();
                message.Name = "cancelExportQuestion";
                message.Text = "Cancel the export process?";
                message.SetBounds(24, 82, 472, 48);
                message.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                message.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                prompt.Controls.Add(message);

                Button no = new Button();
                no.Name = "cancelExportNo";
                no.Text = "No";
                no.SetBounds(292, 166, 96, 30);
                no.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                no.DialogResult = DialogResult.No;
                prompt.Controls.Add(no);

                Button yes = new Button();
                yes.Name = "cancelExportYes";
                yes.Text = "Yes";
                yes.SetBounds(400, 166, 96, 30);
                yes.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                yes.DialogResult = DialogResult.Yes;
                prompt.Controls.Add(yes);

                // Enter and Esc both map to No, so only clicking Yes confirms cancellation.
                prompt.AcceptButton = no;
                prompt.CancelButton = no;
                ZalnetraUi.ApplyFonts(prompt);
                ZalnetraUi.StyleToolTitle(message);
                ZalnetraUi.EnableResponsiveForm(prompt, new System.Drawing.Size(500, 300));
                // The using block disposes the prompt after it closes. Only a Yes result returns
                // true.
                return prompt.ShowDialog(this) == DialogResult.Yes;
            }
        }

        private Button AddMinimizeButton()
        {
            Control header = Controls["__zentanorHeader"];
            Control close = header == null ? null : header.Controls["__zentanorClose"];
            if (header == null || close == null)
                return null;
            Button button = new Button();
            button.Name = "__zentanorMinimize";
            // Places the button to the left of the close button, with the same size and a 6 px
            // gap.
            button.SetBounds(close.Left - close.Width - 6, close.Top, close.Width, close.Height);
            button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            button.Text = "–";
            button.AccessibleName = "Minimize export progress";
            button.Font = close.Font;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = ZalnetraUi.Border;
            button.FlatAppearance.MouseOverBackColor = ZalnetraUi.PanelBackground;
            button.BackColor = ZalnetraUi.RaisedBackground;
            button.ForeColor = ZalnetraUi.TextSecondary;
            button.TabStop = false;
            button.Click += delegate { WindowState = FormWindowState.Minimized; };
            header.Controls.Add(button);
            button.BringToFront();
            return button;
        }

        private static TableLayoutPanel CreateDetailsGrid(int rows)
        {
            TableLayoutPanel panel = new TableLayoutPanel();
            panel.Dock = DockStyle.Fill;
            panel.ColumnCount = 2;
            panel.RowCount = rows;
            // The first column is a fixed 136 px for captions. The value column takes the rest.
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 136));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int row = 0; row < rows; row++)
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            return panel;
        }

        private static Label AddValueRow(TableLayoutPanel panel, int row, string labelText, string valueText)
        {
            Label label = new Label();
            label.Text = labelText;
            label.Dock = DockStyle.Fill;
            label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            panel.Controls.Add(label, 0, row);
            Label value = new Label();
            value.Text = valueText;
            value.Dock = DockStyle.Fill;
            value.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            panel.Controls.Add(value, 1, row);
            return value;
        }

        /// <summary>
        /// Builds a two-row block: the title and the right-aligned percentage on top, then the bar
        /// spanning both columns. The bar and the percentage label are returned through out
        /// parameters.
        /// </summary>
        private static TableLayoutPanel CreateProgressBlock(
            string title, out ProgressBar bar, out Label percentage)
        {
            TableLayoutPanel panel = new TableLayoutPanel();
            panel.Dock = DockStyle.Fill;
            panel.ColumnCount = 2;
            panel.RowCount = 2;
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            Label label = new Label();
            label.Text = title;
            label.Dock = DockStyle.Fill;
            label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            panel.Controls.Add(label, 0, 0);
            percentage = new Label();
            percentage.Text = "0%";
            percentage.Dock = DockStyle.Fill;
            percentage.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            panel.Controls.Add(percentage, 1, 0);
            bar = new ProgressBar();
            bar.Dock = DockStyle.Fill;
            panel.SetColumnSpan(bar, 2);
            panel.Controls.Add(bar, 0, 1);
            return panel;
        }

        private static int ClampPercent(int value)
        {
            return Math.Max(0, Math.Min(100, value));
        }
    }
}
