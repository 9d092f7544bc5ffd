/*
 * Shows a modal progress window around an export that the caller passes in as a delegate, then
 * turns the same window into a result summary. Run opens the dialog, and once it is shown it posts
 * the export onto the form's own message loop. The export gets callbacks that fill the labels and
 * bars, read the cancel flag and switch the current bar into marquee mode. The running and
 * cancellationRequested fields tie the Cancel button and window closing together: while running,
 * both ask for confirmed cancellation, and after Complete the same button closes the form. Because
 * the export runs on the UI thread, the callbacks pump messages with Application.DoEvents so the
 * window repaints and clicks are handled.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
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
        /// Set by Run. When it is blank, the open-folder button stays hidden after completion.
        /// </summary>
        private string outputFolder;
        /// <summary>
        /// True from Run until Complete. It decides whether the Cancel button and a close attempt
        /// ask for cancellation or simply close the form.
        /// </summary>
        private bool running;
        /// <summary>
        /// Set once by RequestCancellation and never reset. The export reads it through
        /// IsCancellationRequested at its own stopping points.
        /// </summary>
        private bool cancellationRequested;
        /// <summary>
        /// Asked before a cancellation is recorded. A false answer leaves the export running
        /// untouched.
        /// </summary>
        private Func<bool> cancellationConfirmation;
        private SmartExportSummary result;

        public SmartExporterProgressForm()
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            ClientSize = new Size(620, 420);
            MinimumSize = new Size(560, 456);
            MaximizeBox = true;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this, "Export Progress");
            // Runs after ConfigureToolForm so that any header it added can be found by name. With
            // no header, minimizeButton stays null.
            minimizeButton = AddMinimizeButton();
            cancellationConfirmation = ShowCancellationConfirmation;

            // Six rows: title, details, current block, overall block, the note that takes the
            // remaining height, and buttons. The grid is anchored rather than docked because
            // LayoutContent places it below the header.
            root = new TableLayoutPanel
            {
                Name = "smartExporterProgressMasterGrid",
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Padding = new Padding(24, 18, 24, 16),
                ColumnCount = 1,
                RowCount = 6,
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Complete later rewrites rows 1 to 3 to collapse the progress area.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, ZalnetraUi.Scale(42)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, ZalnetraUi.Scale(112)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, ZalnetraUi.Scale(70)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, ZalnetraUi.Scale(70)));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, ZalnetraUi.Scale(44)));
            Controls.Add(root);

            title = new Label
            {
                Text = "BRIVOTO Exporter Progress",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
            };
            root.Controls.Add(title, 0, 0);

            // Three rows: sheet, output and results. Complete hides the first two and keeps only
            // the results row.
            details = CreateDetailsGrid(3);
            root.Controls.Add(details, 0, 1);
            sheetValue = AddValueRow(details, 0, "Current sheet", "Preparing...");
            outputValue = AddValueRow(details, 1, "Current output", "—");
            countsValue = AddValueRow(details, 2, "Results", "0 succeeded  |  0 skipped  |  0 failed");

            currentBlock = CreateProgressBlock("Current sheet", out currentProgress, out currentPercentValue);
            root.Controls.Add(currentBlock, 0, 2);
            overallBlock = CreateProgressBlock("Overall operation", out overallProgress, out overallPercentValue);
            root.Controls.Add(overallBlock, 0, 3);

            finalSummary = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "Export is running. Cancellation is applied only at a safe boundary.",
            };
            root.Controls.Add(finalSummary, 0, 4);

            // Right-to-left flow puts the first button added at the far right, so the order is
            // Cancel, then Open output folder, then Details.
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
            };
            root.Controls.Add(buttons, 0, 5);

            cancelButton = new Button { Width = 150, Height = ZalnetraUi.Scale(30), Text = "Cancel safely" };
            cancelButton.Height = ZalnetraUi.Scale(30);
            // The same button requests cancellation while running and closes the form after
            // Complete relabels it.
            cancelButton.Click += delegate(object sender, EventArgs eventArgs) { RequestCancellationOrClose(); };
            buttons.Controls.Add(cancelButton);
            openFolderButton = new Button
            {
                Name = "smartExporterOpenOutputFolder",
                Text = "Open output folder",
                Width = 150,
                Height = ZalnetraUi.Scale(30),
                Visible = false,
            };
            openFolderButton.Click += delegate(object sender, EventArgs eventArgs) { OpenOutputFolder(); };
            buttons.Controls.Add(openFolderButton);
            detailsButton = new Button
            {
                Name = "smartExporterExportDetails",
                Text = "Details...",
                Width = 96,
                Height = ZalnetraUi.Scale(30),
                Visible = false,
            };
            detailsButton.Click += delegate(object sender, EventArgs eventArgs) { ShowDetails(); };
            buttons.Controls.Add(detailsButton);

            // Closing is refused while running; see OnFormClosing.
            FormClosing += OnFormClosing;
            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.StyleToolTitle(title);
            ZalnetraUi.StyleNote(finalSummary);
            ZalnetraUi.EnableResponsiveForm(this, new Size(560, 456));
            // Re-placing root on every layout keeps it below the header after a resize. The direct
            // call sets the first placement.
            Layout += delegate(object sender, LayoutEventArgs eventArgs) { LayoutContent(); };
            LayoutContent();
        }

        /// <summary>
        /// Blocks in ShowDialog until the form closes. The export starts from Shown through
        /// BeginInvoke, so the dialog is visible and its message loop is running before execute
        /// begins. The result is never null: an empty summary is returned if none was set.
        /// </summary>
        public SmartExportSummary Run(IWin32Window owner, Func<SmartExportExecutionOptions, SmartExportSummary> execute, string folder = null)
        {
            if (execute == null) throw new ArgumentNullException("execute");
            outputFolder = folder;
            running = true;
            Shown += delegate(object sender, EventArgs eventArgs)
            {
                BeginInvoke(new MethodInvoker(delegate()
                {
                    // Any exception from execute becomes a single Failed entry holding its
                    // message. Complete then still runs, and the failure appears in the summary
                    // instead of escaping the dialog.
                    try
                    {
                        result = execute(new SmartExportExecutionOptions
                        {
                            ProgressChanged = UpdateProgress,
                            IsCancellationRequested = delegate() { return cancellationRequested; },
                            ProductionChanged = SetProductionActive
                        });
                    }
                    catch (Exception error)
                    {
                        result = new SmartExportSummary();
                        result.Failed.Add(error.Message);
                    }
                    Complete(result);
                }));
            };
            ShowDialog(owner);
            return result ?? new SmartExportSummary();
        }

        private void UpdateProgress(SmartExportProgress progress)
        {
            // A null report is ignored.
            if (progress == null) return;
            sheetValue.Text = progress.SheetNumber + " — " + progress.SheetName;
            outputValue.Text = progress.OutputType;
            // ProgressBar.Value rejects values outside 0..100, so reports are clamped first. For
            // example, 130 shows as 100 and -5 as 0.
            currentProgress.Value = ClampPercent(progress.CurrentSheetPercent);
            overallProgress.Value = ClampPercent(progress.OverallPercent);
            currentPercentValue.Text = currentProgress.Value + "%";
            // Reads, for example, "45%  (9 / 20)" when 9 of 20 stages are done.
            overallPercentValue.Text = overallProgress.Value + "%  (" + progress.CompletedStages + " / " + progress.TotalStages + ")";
            countsValue.Text = progress.SucceededCount + " succeeded  |  " + progress.SkippedCount + " skipped  |  " + progress.FailedCount + " failed";
            // Lets pending messages run while execute holds the UI thread, so the form repaints
            // and a Cancel click is processed mid-export.
            Application.DoEvents();
        }

        // The progress bar has no native percentage while APIs export several
        // files.  Say that plainly instead of leaving "0%" looking frozen.
        private void SetProductionActive(bool active)
        {
            // Ignored after Complete or disposal, so a late call cannot restart the marquee on the
            // finished view.
            if (!running || IsDisposed) return;
            currentProgress.Style = active ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            currentProgress.MarqueeAnimationSpeed = active ? 24 : 0;
            // Switching back to continuous mode restores the text from the bar's last clamped
            // value.
            currentPercentValue.Text = active ? "In progress" : currentProgress.Value + "%";
            Application.DoEvents();
        }

        private void Complete(SmartExportSummary summary)
        {
            result = summary;
            running = false;
            currentProgress.Style = ProgressBarStyle.Continuous;
            currentProgress.MarqueeAnimationSpeed = 0;
            // Success needs both no cancellation and no errors.
            bool success = !summary.Cancelled && !summary.HasErrors;
            // Cancellation takes precedence over errors. With errors, zero exported files reads
            // "Failed", and some exported files reads "With errors".
            string terminal = summary.Cancelled ? "Cancelled" : summary.HasErrors
                ? (summary.Exported.Count == 0 ? "Failed" : "With errors")
                : "Complete";
            // Bars stay visible only on success, and then they are forced to 100.
            currentProgress.Visible = success;
            overallProgress.Visible = success;
            if (success)
            {
                currentProgress.Value = 100;
                overallProgress.Value = 100;
            }
            currentPercentValue.Text = success ? "100%" : terminal;
            overallPercentValue.Text = success ? "100% - Complete" : terminal;
            // Red text follows HasErrors alone, so a cancelled run without errors keeps the normal
            // colour.
            currentPercentValue.ForeColor = summary.HasErrors ? ZalnetraUi.Danger : ZalnetraUi.TextPrimary;
            overallPercentValue.ForeColor = currentPercentValue.ForeColor;
            // The final counts come from the summary rather than the last progress report.
            // Failures are counted with FailedOutputCount.
            countsValue.Text = summary.Exported.Count + " succeeded  |  " + summary.Skipped.Count + " skipped  |  " + summary.FailedOutputCount + " failed";
            title.Text = summary.Cancelled ? "Export cancelled"
                : summary.HasErrors ? "Export finished with errors" : "Export complete";
            finalSummary.Text = summary.Cancelled ? "Export cancelled. Completed files were kept."
                : summary.HasErrors ? (summary.Exported.Count == 0 ? "No files were exported." : "Export finished with errors.") : "Export completed successfully.";
            // Details is offered when there are errors or warnings. ShowDetails lists validation
            // issues as well.
            detailsButton.Visible = summary.HasErrors || summary.Warnings.Count > 0;
            openFolderButton.Visible = !string.IsNullOrWhiteSpace(outputFolder);
            // Details row 2 was created at 34, so its current height over 34 gives the scale now
            // in effect. For example, a height of 51 gives 1.5, which makes details 60 high and
            // the minimum size 840 by 420.
            float layoutScale = details.RowStyles[2].Height / 34F;
            // Hides the label and value of the sheet and output rows and gives them zero height,
            // leaving only the results row.
            for (int row = 0; row < 2; row++)
            {
                details.RowStyles[row].Height = 0;
                for (int column = 0; column < 2; column++)
                    details.GetControlFromPosition(column, row).Visible = false;
            }
            // Details shrinks to fit one row, and both progress rows collapse to nothing.
            root.RowStyles[1].Height = 40F * layoutScale;
            root.RowStyles[2].Height = 0;
            root.RowStyles[3].Height = 0;
            currentBlock.Visible = false;
            overallBlock.Visible = false;
            MinimumSize = new Size((int)(560F * layoutScale), (int)(280F * layoutScale));
            // Unless maximized, the height drops to the compact summary size while the width never
            // shrinks below the scaled 620.
            if (WindowState != FormWindowState.Maximized)
                ClientSize = new Size(Math.Max(ClientSize.Width, (int)(620F * layoutScale)), (int)(320F * layoutScale));
            LayoutContent();
            // Re-enabled because RequestCancellation disabled it. From here on, running is false,
            // so a click closes the form.
            cancelButton.Enabled = true;
            cancelButton.Text = "Close";
            cancelButton.Focus();
        }

        private void LayoutContent()
        {
            // A minimized window has an empty client area, so placement waits until it is
            // restored.
            if (WindowState == FormWindowState.Minimized) return;
            Control header = Controls["__zentanorHeader"];
            // Without a header, content starts at 48 pixels.
            int top = header == null ? 48 : header.Bottom;
            // Leaves a 1-pixel margin on the left, right and bottom, and never lets the size drop
            // below 1.
            Rectangle target = new Rectangle(1, top, Math.Max(1, ClientSize.Width - 2), Math.Max(1, ClientSize.Height - top - 1));
            // Assigns only on change, since this runs from the form's own Layout event.
            if (root.Bounds != target) root.Bounds = target;
        }

        private void OpenOutputFolder()
        {
            try
            {
                // A missing folder is raised as an exception so it reaches the same report as a
                // failure in Process.Start.
                if (string.IsNullOrWhiteSpace(outputFolder) || !Directory.Exists(outputFolder))
                    throw new DirectoryNotFoundException("The output folder is not available.");
                // Shell execution opens the folder with its default handler.
                Process.Start(new ProcessStartInfo { FileName = Path.GetFullPath(outputFolder), UseShellExecute = true });
            }
            catch (Exception error)
            {
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Could not open output folder", error.Message);
            }
        }

        private void ShowDetails()
        {
            if (result == null) return;
            // One line per entry: validation issues first, then failures, then warnings.
            string details = string.Join(Environment.NewLine, result.ValidationIssues.Concat(result.Failed).Concat(result.Warnings).ToArray());
            ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Export Details", details);
        }

        private void RequestCancellationOrClose()
        {
            // After completion this closes the form. While running, a repeat click or a declined
            // confirmation does nothing.
            if (!running) { Close(); return; }
            if (cancellationRequested || !cancellationConfirmation()) return;
            RequestCancellation();
        }

        private void RequestCancellation()
        {
            // Only records the request; the export stops when it next checks the flag. Disabling
            // the button prevents a second request.
            cancellationRequested = true;
            cancelButton.Enabled = false;
            cancelButton.Text = "Cancellation requested";
            finalSummary.Text = "The current Revit operation will finish. Export stops before the next safe stage.";
        }

        private void OnFormClosing(object sender, FormClosingEventArgs eventArgs)
        {
            // Once Complete clears running, closing proceeds normally, including the Close call
            // from the button.
            if (!running) return;
            // While running, every close attempt is refused. It may instead record a confirmed
            // cancellation.
            eventArgs.Cancel = true;
            if (cancellationRequested || !cancellationConfirmation()) return;
            RequestCancellation();
        }

        private bool ShowCancellationConfirmation()
        {
            using (Form dialog = new Form())
            {
                dialog.ClientSize = new Size(520, 220);
                dialog.MinimumSize = new Size(500, 300);
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                ZalnetraUi.ConfigureToolForm(dialog, "BRIVOTO Exporter");

                Label question = new Label
                {
                    Name = "cancelExportQuestion",
                    Text = "Cancel the export process?",
                    Bounds = new Rectangle(24, 82, 472, 48),
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                    TextAlign = ContentAlignment.MiddleLeft,
                };
                dialog.Controls.Add(question);

                Button no = new Button
                {
                    Name = "cancelExportNo",
                    Text = "No",
                    Bounds = new Rectangle(292, 166, 96, 30),
                    Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
                    DialogResult = DialogResult.No,
                };
                dialog.Controls.Add(no);

                Button yes = new Button
                {
                    Name = "cancelExportYes",
                    Text = "Yes",
                    Bounds = new Rectangle(400, 166, 96, 30),
                    Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
                    DialogResult = DialogResult.Yes,
                };
                dialog.Controls.Add(yes);
                // No is both the accept and cancel button, so Enter and Esc keep the export
                // running. Only Yes returns true.
                dialog.AcceptButton = no;
                dialog.CancelButton = no;
                ZalnetraUi.ApplyFonts(dialog);
                ZalnetraUi.StyleToolTitle(question);
                ZalnetraUi.EnableResponsiveForm(dialog, new Size(500, 300));
                return dialog.ShowDialog(this) == DialogResult.Yes;
            }
        }

        /// <summary>
        /// Places a button of the same size one button width plus 6 pixels left of the header's
        /// close button, anchored right so it moves with it. For example, a close button at Left
        /// 580 and 40 wide gives Left 534. Returns null when the header or its close button is
        /// absent.
        /// </summary>
        private Button AddMinimizeButton()
        {
            Control header = Controls["__zentanorHeader"];
            Control close = header == null ? null : header.Controls["__zentanorClose"];
            if (header == null || close == null) return null;
            Button button = new Button
            {
                Name = "__zentanorMinimize",
                Bounds = new Rectangle(close.Left - close.Width - 6, close.Top, close.Width, close.Height),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Text = "–",
                AccessibleName = "Minimize export progress",
                Font = close.Font,
                FlatStyle = FlatStyle.Flat,
                TabStop = false,
            };
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = ZalnetraUi.Border;
            button.FlatAppearance.MouseOverBackColor = ZalnetraUi.PanelBackground;
            button.BackColor = ZalnetraUi.RaisedBackground;
            button.ForeColor = ZalnetraUi.TextSecondary;
            button.Click += delegate(object sender, EventArgs eventArgs) { WindowState = FormWindowState.Minimized; };
            header.Controls.Add(button);
            button.BringToFront();
            return button;
        }

        private static TableLayoutPanel CreateDetailsGrid(int rows)
        {
            TableLayoutPanel grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = rows,
            };
            // The label column is fixed at 136 and the value column takes the rest. Each row is
            // 34, the base height Complete divides by.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 136F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int row = 0; row < rows; row++)
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            return grid;
        }

        private static Label AddValueRow(TableLayoutPanel panel, int row, string labelText, string valueText)
        {
            Label label = new Label { Text = labelText, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            panel.Controls.Add(label, 0, row);
            Label value = new Label { Text = valueText, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            panel.Controls.Add(value, 1, row);
            return value;
        }

        /// <summary>
        /// The title and percentage share the first row, and the bar spans both columns on the
        /// second. The bar and percentage label are handed back through out parameters for later
        /// updates.
        /// </summary>
        private static TableLayoutPanel CreateProgressBlock(string title, out ProgressBar bar, out Label percentage)
        {
            TableLayoutPanel block = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
            };
            block.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            block.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
            block.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            block.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            Label label = new Label { Text = title, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            block.Controls.Add(label, 0, 0);
            percentage = new Label { Text = "0%", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight };
            block.Controls.Add(percentage, 1, 0);
            bar = new ProgressBar { Dock = DockStyle.Fill };
            block.SetColumnSpan(bar, 2);
            block.Controls.Add(bar, 0, 1);
            return block;
        }

        private static int ClampPercent(int value)
        {
            return Math.Max(0, Math.Min(100, value));
        }
    }
}
