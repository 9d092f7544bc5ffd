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
    internal sealed partial class SmartExporterForm : Form
    {
        /// <summary>
        /// Releases the image held in togetherButtonImage when the form closes; the null check
        /// covers forms that never created one.
        /// </summary>
        private void FormClosedHandler(object sender, FormClosedEventArgs eventArgs)
        {
            togetherButtonImage?.Dispose();
        }

        private static void NoOpFormClosed(object sender, FormClosedEventArgs eventArgs)
        {
        }

        /// <summary>
        /// One entry in the sheet-set picker, either a saved set or the single unsaved manual
        /// selection.
        /// </summary>
        private sealed class SheetSetChoice
        {
            /// <summary>
            /// The manual entry has no Id, and ToString shows only its fixed name.
            /// </summary>
            private SheetSetChoice()
            {
                IsManual = true;
                Name = "Custom selection (not saved)";
            }

            public SheetSetChoice(SmartExporterSheetSetInfo info)
            {
                Id = info.Id;
                Name = info.Name;
                SheetCount = info.SheetCount;
                OtherViewCount = info.OtherViewCount;
                IsAutomatic = info.IsAutomatic;
            }

            public Autodesk.Revit.DB.ElementId Id { get; private set; }
            public string Name { get; private set; }
            public int SheetCount { get; private set; }
            public int OtherViewCount { get; private set; }
            public bool IsAutomatic { get; private set; }
            public bool IsManual { get; private set; }

            public static SheetSetChoice Manual()
            {
                return new SheetSetChoice();
            }

            /// <summary>
            /// Display text for the list. Example: "Level 1  (12 sheet(s) · +2 other view(s) ·
            /// automatic)". The other-views part is left out when OtherViewCount is 0.
            /// </summary>
            public override string ToString()
            {
                if (IsManual) return Name;
                string automatic = IsAutomatic ? " · automatic" : string.Empty;
                string others = OtherViewCount > 0 ? " · +" + OtherViewCount + " other view(s)" : string.Empty;
                return Name + "  (" + SheetCount + " sheet(s)" + others + automatic + ")";
            }
        }

        private sealed class ExportFormatChoice
        {
            public ExportFormatChoice(string text, bool exportPdf, bool exportDwg)
            {
                Text = text;
                ExportPdf = exportPdf;
                ExportDwg = exportDwg;
            }

            public string Text { get; private set; }
            public bool ExportPdf { get; private set; }
            public bool ExportDwg { get; private set; }

            public override string ToString()
            {
                return Text;
            }
        }

        private enum SavedSettingsKind
        {
            None = 0,
            Draft = 1,
            LocalProfile = 2,
            NetworkProfile = 3,
            Project = 4,
        }
    }
}

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Double buffering cuts flicker while the sheet grid is resized or repainted.
    /// </summary>
    internal sealed class BrivotoExporterSheetGrid : DataGridView
    {
        internal BrivotoExporterSheetGrid()
        {
            DoubleBuffered = true;
            SetStyle(
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);
        }
    }
}

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// A checkbox that toggles only from its glyph or the Space key. Shift extends the change over
    /// a range of sibling checkboxes.
    /// </summary>
    internal sealed class SmartExporterGlyphCheckBox : CheckBox
    {
        private sealed class RangeAnchor
        {
            internal SmartExporterGlyphCheckBox First;
        }

        /// <summary>
        /// One range anchor per parent container. ConditionalWeakTable lets a disposed parent and
        /// its anchor be collected without any explicit cleanup.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Control, RangeAnchor> anchors =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Control, RangeAnchor>();
        private bool glyphPressed;

        internal SmartExporterGlyphCheckBox()
        {
            // With AutoCheck off, the base control never toggles on its own, so a click on the
            // caption text does nothing. All toggling goes through ApplyCheckedState.
            AutoCheck = false;
        }

        /// <summary>
        /// The glyph sits at the left edge, centred vertically. Example: a client height of 24 and
        /// a 13px glyph give a top of 5. CreateGraphics needs a window handle, so read this only
        /// once the control has one.
        /// </summary>
        internal Rectangle GlyphBounds
        {
            get
            {
                using (Graphics graphics = CreateGraphics())
                {
                    Size glyph = CheckBoxRenderer.GetGlyphSize(
                        graphics,
                        System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
                    return new Rectangle(
                        0,
                        (ClientSize.Height - glyph.Height) / 2,
                        glyph.Width,
                        glyph.Height);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            glyphPressed = e.Button == MouseButtons.Left && GlyphBounds.Contains(e.Location);
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // The left button must go down and come back up inside the glyph. Pressing on the
            // glyph and releasing elsewhere does not toggle.
            bool activated = glyphPressed && e.Button == MouseButtons.Left && GlyphBounds.Contains(e.Location);
            glyphPressed = false;
            if (activated)
                ApplyCheckedState(!Checked, (ModifierKeys & Keys.Shift) == Keys.Shift);
            base.OnMouseUp(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space)
            {
                ApplyCheckedState(!Checked, e.Shift);
                e.Handled = true;
                // The key press is suppressed so the base CheckBox does not act on the same Space
                // as well.
                e.SuppressKeyPress = true;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Shift applies value to every enabled sibling between the anchor and this box. Without
        /// Shift, this box becomes the new anchor. A Shift action leaves the anchor in place, so
        /// repeated Shift clicks all extend from the same first box.
        /// </summary>
        internal void ApplyCheckedState(bool value, bool shift)
        {
            if (Parent == null)
            {
                Checked = value;
                return;
            }

            RangeAnchor anchor = anchors.GetOrCreateValue(Parent);
            // Siblings are ordered top to bottom, then left to right, so a range follows what the
            // user sees rather than the order the controls were added.
            SmartExporterGlyphCheckBox[] source = Parent.Controls
                .OfType<SmartExporterGlyphCheckBox>()
                .OrderBy(check => check.Top)
                .ThenBy(check => check.Left)
                .ToArray();
            int anchorIndex = Array.IndexOf(source, anchor.First);
            int thisIndex = Array.IndexOf(source, this);
            // The anchor is reset if it has been removed from the parent, because IndexOf then
            // returns -1.
            if (!shift || anchorIndex < 0)
            {
                anchorIndex = thisIndex;
                anchor.First = this;
            }

            // Example: anchor at index 5 and this box at index 2 sets indexes 2 through 5.
            int first = Math.Min(anchorIndex, thisIndex);
            int last = Math.Max(anchorIndex, thisIndex);
            for (int index = first; index <= last; index++)
                if (source[index].Enabled) source[index].Checked = value;
        }
    }
}

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// A modal progress dialog. The export runs on the UI thread inside the dialog's message loop
    /// and pumps messages with DoEvents so Cancel stays clickable. The window cannot be closed
    /// until the export returns.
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
        private readonly Label title;
        private readonly TableLayoutPanel root;
        private readonly TableLayoutPanel details;
        private readonly TableLayoutPanel currentBlock;
        private readonly TableLayoutPanel overallBlock;
        private readonly Button minimizeButton;
        private string outputFolder;
        private bool running;
        private bool cancellationRequested;
        /// <summary>
        /// Held as a delegate so the confirmation prompt can be swapped out. By default it shows
        /// ShowCancellationConfirmation.
        /// </summary>
        private Func<bool> cancellationConfirmation;
        private SmartExportSummary result;

        public SmartExporterProgressForm()
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            ClientSize = new Size(620, 420);
            // Matches the size passed to EnableResponsiveForm below.
            MinimumSize = new Size(560, 456);
            MaximizeBox = true;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this, "Export Progress");
            minimizeButton = AddMinimizeButton();
            cancellationConfirmation = ShowCancellationConfirmation;

            root = new TableLayoutPanel
            {
                Name = "smartExporterProgressMasterGrid",
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Padding = new Padding(24, 18, 24, 16),
                ColumnCount = 1,
                RowCount = 6,
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Rows, in order: title, details, current-sheet bar, overall bar, summary note (takes
            // the remaining space), buttons. Complete collapses rows 2 and 3 and shrinks row 1 by
            // index, so keep this order.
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

            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
            };
            root.Controls.Add(buttons, 0, 5);

            cancelButton = new Button { Width = 150, Height = ZalnetraUi.Scale(30), Text = "Cancel safely" };
            cancelButton.Height = ZalnetraUi.Scale(30);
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

            FormClosing += OnFormClosing;
            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.StyleToolTitle(title);
            ZalnetraUi.StyleNote(finalSummary);
            ZalnetraUi.EnableResponsiveForm(this, new Size(560, 456));
            // The root grid is positioned by hand below the header and is not docked, so every
            // layout pass has to place it again.
            Layout += delegate(object sender, LayoutEventArgs eventArgs) { LayoutContent(); };
            LayoutContent();
        }

        public SmartExportSummary Run(IWin32Window owner, Func<SmartExportExecutionOptions, SmartExportSummary> execute, string folder = null)
        {
            if (execute == null) throw new ArgumentNullException("execute");
            outputFolder = folder;
            // Set before the dialog is shown, so closing is blocked from the very start.
            running = true;
            Shown += delegate(object sender, EventArgs eventArgs)
            {
                // Deferred past Shown so the modal loop is already running and the window is
                // painted before the long export begins.
                BeginInvoke(new MethodInvoker(delegate()
                {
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
                        // An exception thrown by execute becomes a failed summary, so the dialog
                        // still reaches its finished state and can be closed.
                        result = new SmartExportSummary();
                        result.Failed.Add(error.Message);
                    }
                    Complete(result);
                }));
            };
            ShowDialog(owner);
            // Never returns null.
            return result ?? new SmartExportSummary();
        }

        private void UpdateProgress(SmartExportProgress progress)
        {
            if (progress == null) return;
            sheetValue.Text = progress.SheetNumber + " — " + progress.SheetName;
            outputValue.Text = progress.OutputType;
            // ProgressBar.Value throws outside 0..100, so out-of-range reports are clamped first.
            // The percent labels show the clamped value.
            currentProgress.Value = ClampPercent(progress.CurrentSheetPercent);
            overallProgress.Value = ClampPercent(progress.OverallPercent);
            currentPercentValue.Text = currentProgress.Value + "%";
            overallPercentValue.Text = overallProgress.Value + "%  (" + progress.CompletedStages + " / " + progress.TotalStages + ")";
            countsValue.Text = progress.SucceededCount + " succeeded  |  " + progress.SkippedCount + " skipped  |  " + progress.FailedCount + " failed";
            // Lets clicks and repaints through between reports. This is what makes Cancel
            // responsive while execute holds the UI thread.
            Application.DoEvents();
        }

        // The progress bar has no native percentage while APIs export several
        // files.  Say that plainly instead of leaving "0%" looking frozen.
        private void SetProductionActive(bool active)
        {
            // Ignores calls after Complete so a late report cannot restart the marquee on a
            // finished dialog.
            if (!running || IsDisposed) return;
            currentProgress.Style = active ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            currentProgress.MarqueeAnimationSpeed = active ? 24 : 0;
            currentPercentValue.Text = active ? "In progress" : currentProgress.Value + "%";
            Application.DoEvents();
        }

        /// <summary>
        /// Switches the dialog to its compact finished layout. summary must not be null.
        /// </summary>
        private void Complete(SmartExportSummary summary)
        {
            result = summary;
            running = false;
            currentProgress.Style = ProgressBarStyle.Continuous;
            currentProgress.MarqueeAnimationSpeed = 0;
            bool success = !summary.Cancelled && !summary.HasErrors;
            // "Failed" means errors with nothing exported. "With errors" means at least one file
            // was exported.
            string terminal = summary.Cancelled ? "Cancelled" : summary.HasErrors
                ? (summary.Exported.Count == 0 ? "Failed" : "With errors")
                : "Complete";
            currentProgress.Visible = success;
            overallProgress.Visible = success;
            if (success)
            {
                currentProgress.Value = 100;
                overallProgress.Value = 100;
            }
            currentPercentValue.Text = success ? "100%" : terminal;
            overallPercentValue.Text = success ? "100% - Complete" : terminal;
            currentPercentValue.ForeColor = summary.HasErrors ? ZalnetraUi.Danger : ZalnetraUi.TextPrimary;
            overallPercentValue.ForeColor = currentPercentValue.ForeColor;
            countsValue.Text = summary.Exported.Count + " succeeded  |  " + summary.Skipped.Count + " skipped  |  " + summary.FailedOutputCount + " failed";
            title.Text = summary.Cancelled ? "Export cancelled"
                : summary.HasErrors ? "Export finished with errors" : "Export complete";
            finalSummary.Text = summary.Cancelled ? "Export cancelled. Completed files were kept."
                : summary.HasErrors ? (summary.Exported.Count == 0 ? "No files were exported." : "Export finished with errors.") : "Export completed successfully.";
            detailsButton.Visible = summary.HasErrors || summary.Warnings.Count > 0;
            openFolderButton.Visible = !string.IsNullOrWhiteSpace(outputFolder);
            // Recovers the scale applied to the details rows from row 2, which was created at 34.
            // Example: 51 gives 1.5, so the details row becomes 60 and the minimum size 840x420.
            // Row 2 must keep its height until this is read.
            float layoutScale = details.RowStyles[2].Height / 34F;
            for (int row = 0; row < 2; row++)
            {
                details.RowStyles[row].Height = 0;
                for (int column = 0; column < 2; column++)
                    details.GetControlFromPosition(column, row).Visible = false;
            }
            root.RowStyles[1].Height = 40F * layoutScale;
            root.RowStyles[2].Height = 0;
            root.RowStyles[3].Height = 0;
            currentBlock.Visible = false;
            overallBlock.Visible = false;
            MinimumSize = new Size((int)(560F * layoutScale), (int)(280F * layoutScale));
            if (WindowState != FormWindowState.Maximized)
                ClientSize = new Size(Math.Max(ClientSize.Width, (int)(620F * layoutScale)), (int)(320F * layoutScale));
            LayoutContent();
            // Re-enabled because RequestCancellation disables it. From here on a click closes the
            // dialog.
            cancelButton.Enabled = true;
            cancelButton.Text = "Close";
            cancelButton.Focus();
        }

        private void LayoutContent()
        {
            // A minimized form has a near-zero client area, which would squash the grid.
            if (WindowState == FormWindowState.Minimized) return;
            Control header = Controls["__zentanorHeader"];
            // Falls back to 48 when there is no header control.
            int top = header == null ? 48 : header.Bottom;
            Rectangle target = new Rectangle(1, top, Math.Max(1, ClientSize.Width - 2), Math.Max(1, ClientSize.Height - top - 1));
            // Bounds is assigned only when it changes, since setting it triggers another layout
            // pass and this runs from the Layout event.
            if (root.Bounds != target) root.Bounds = target;
        }

        private void OpenOutputFolder()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(outputFolder) || !Directory.Exists(outputFolder))
                    throw new DirectoryNotFoundException("The output folder is not available.");
                // Shell execute opens the folder in its default handler. A relative path is
                // resolved against the current directory.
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
            // Listed in this order: validation issues, then failures, then warnings.
            string details = string.Join(Environment.NewLine, result.ValidationIssues.Concat(result.Failed).Concat(result.Warnings).ToArray());
            ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Export Details", details);
        }

        private void RequestCancellationOrClose()
        {
            if (!running) { Close(); return; }
            // A second request, or a declined prompt, leaves the export running.
            if (cancellationRequested || !cancellationConfirmation()) return;
            RequestCancellation();
        }

        private void RequestCancellation()
        {
            cancellationRequested = true;
            cancelButton.Enabled = false;
            cancelButton.Text = "Cancellation requested";
            // The export itself decides when to stop. This only sets the flag it polls.
            finalSummary.Text = "The current Revit operation will finish. Export stops before the next safe stage.";
        }

        private void OnFormClosing(object sender, FormClosingEventArgs eventArgs)
        {
            if (!running) return;
            // While the export runs, any close attempt becomes a cancellation request instead.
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
                // Enter and Escape both answer No. Only an explicit Yes cancels the export.
                dialog.AcceptButton = no;
                dialog.CancelButton = no;
                ZalnetraUi.ApplyFonts(dialog);
                ZalnetraUi.StyleToolTitle(question);
                ZalnetraUi.EnableResponsiveForm(dialog, new Size(500, 300));
                return dialog.ShowDialog(this) == DialogResult.Yes;
            }
        }

        /// <summary>
        /// Adds a minimize button just left of the header's close button, with a 6px gap. Returns
        /// null, with no button, when either control is not found by name.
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
