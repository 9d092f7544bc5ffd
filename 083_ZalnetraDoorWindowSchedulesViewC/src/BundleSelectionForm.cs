/*
 * Shows opening bundles in a list with a checkbox drawn on each row, and either returns the
 * checked keys to the caller or runs a supplied action on them inside the dialog. The list keeps
 * which rows are checked and raises a change event, and the form uses that event to enable or
 * disable its action button. When an action is supplied, the click handler pumps window messages
 * while the action reports its progress. A captured running flag blocks the title-bar close until
 * the action ends. The outcome is kept in the Execution properties, and after a success the Cancel
 * button becomes Close and returns OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using A = Rocks.ArrayFamilyByPath;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    internal sealed class BundleSelectionForm : Form
    {
        private readonly BundleCheckedList list = new BundleCheckedList();

        /// <summary>
        /// Evaluated lazily, so enumerating it after the dialog closes reflects the final checks,
        /// in row order.
        /// </summary>
        internal IEnumerable<string> SelectedKeys => list.CheckedBundles.Select(item => item.Key);
        /// <summary>
        /// These four are written only by the action-button handler when an execute callback was
        /// supplied; otherwise they keep their defaults.
        /// </summary>
        internal bool ExecutionAttempted { get; private set; }
        internal bool ExecutionSucceeded { get; private set; }
        internal string ExecutionReport { get; private set; }
        internal string ExecutionError { get; private set; }

        /// <summary>
        /// Picker mode: no callback, so the action button just closes with DialogResult.OK.
        /// </summary>
        internal BundleSelectionForm(IEnumerable<SheetOpeningBundle> bundles, IEnumerable<string> selected)
            : this(bundles, selected, "Select tool-created opening types to recall",
                "Use Selection", false, false)
        {
        }

        internal BundleSelectionForm(
            IEnumerable<SheetOpeningBundle> bundles,
            IEnumerable<string> selected,
            string instruction,
            string actionText,
            bool danger,
            bool typeLabelsOnly)
            : this(bundles, selected, instruction, actionText, danger, typeLabelsOnly, null)
        {
        }

        /// <summary>
        /// execute receives a snapshot of the checked bundles and a percent-progress callback, and
        /// returns a report string that is stored in ExecutionReport.
        /// </summary>
        internal BundleSelectionForm(
            IEnumerable<SheetOpeningBundle> bundles,
            IEnumerable<string> selected,
            string instruction,
            string actionText,
            bool danger,
            bool typeLabelsOnly,
            Func<IList<SheetOpeningBundle>, Action<int>, string> execute)
        {
            Text = "ZENTANOR | Select Doors & Windows";
            ClientSize = new Size(860, 560);
            MinimumSize = new Size(720, 460);
            A.ZalnetraUi.ConfigureToolForm(this, "Select Doors & Windows");
            ModelessWindowChrome.AddMinimize(this);
            TableLayoutPanel panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4
            };
            // Rows: instruction label, toolbar, list (takes the remaining height), and the bottom
            // buttons.
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            Label instructionLabel = new Label
            {
                Text = instruction,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            panel.Controls.Add(instructionLabel, 0, 0);
            Button selectAll = new Button { Text = "Select All", Dock = DockStyle.Fill };
            Button clear = new Button { Text = "Clear Selection", Dock = DockStyle.Fill };
            TableLayoutPanel toolbar = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 5,
                Margin = new Padding(0, 8, 0, 0)
            };
            // Two 50% spacers centre the two 190 px buttons, which have an 8 px gap between them.
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            toolbar.Controls.Add(selectAll, 1, 0);
            toolbar.Controls.Add(clear, 3, 0);
            panel.Controls.Add(toolbar, 0, 1);
            list.Dock = DockStyle.Fill;
            list.TypeLabelsOnly = typeLabelsOnly;
            // A null selection counts as empty; keys are matched ordinally, so case matters.
            list.SetBundles(bundles, new HashSet<string>(selected ?? Enumerable.Empty<string>(), StringComparer.Ordinal));
            panel.Controls.Add(list, 0, 2);
            // Enabled is computed here because SetBundles raised its change event before the
            // handler below was attached.
            OperationProgressButton ok = new OperationProgressButton
            {
                Text = actionText,
                Dock = DockStyle.Fill,
                Enabled = list.CheckedBundles.Any(),
                DangerProgress = danger
            };
            Button cancel = new Button { Text = "Cancel", Dock = DockStyle.Fill };
            TableLayoutPanel bottom = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3
            };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            bottom.Controls.Add(cancel, 0, 0);
            bottom.Controls.Add(ok, 2, 0);
            panel.Controls.Add(bottom, 0, 3);
            Controls.Add(panel);
            selectAll.Click += delegate { list.CheckAll(); };
            clear.Click += delegate { list.ClearChecks(); };
            // Shared by the FormClosing, ok and finally closures; true only while execute is on
            // the stack.
            bool running = false;
            // The title bar close is refused while execute is still pumping messages.
            FormClosing += (sender, e) => { if (running) e.Cancel = true; };
            // After a success the action button stays disabled, so the same run cannot be started
            // twice.
            list.CheckedBundlesChanged += delegate
            {
                if (!ExecutionSucceeded)
                    ok.Enabled = list.CheckedBundles.Any();
            };
            ok.Click += delegate
            {
                if (execute == null)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
                // Snapshot taken so the callback sees a fixed list; if nothing is checked, the
                // click does nothing.
                IList<SheetOpeningBundle> selection = list.CheckedBundles.ToList();
                if (selection.Count == 0)
                    return;
                // State is reset so that a retry after a failure starts from a clean report and
                // error.
                ExecutionAttempted = true;
                ExecutionSucceeded = false;
                ExecutionReport = null;
                ExecutionError = null;
                running = true;
                // All inputs are disabled because DoEvents below would otherwise let clicks change
                // the checks or start a second run.
                list.Enabled = false;
                selectAll.Enabled = false;
                clear.Enabled = false;
                cancel.Enabled = false;
                ok.Enabled = false;
                ok.BeginProgress();
                ok.SetProgress(3);
                instructionLabel.Text = "Deleting selected tool-owned items…";
                // Lets the label and progress button repaint before execute takes over the UI
                // thread.
                Application.DoEvents();
                try
                {
                    // Each progress report also pumps messages so the form stays responsive;
                    // closing is still refused through the running flag.
                    ExecutionReport = execute(selection, percent =>
                    {
                        ok.SetProgress(percent);
                        Application.DoEvents();
                    });
                    ok.CompleteProgress(true);
                    ExecutionSucceeded = true;
                    instructionLabel.Text = "Completed. You can close this window.";
                    // Only Close is re-enabled; the list and the selection buttons stay locked
                    // after a success.
                    cancel.Text = "Close";
                    cancel.Enabled = true;
                }
                catch (Exception ex)
                {
                    // On failure the message replaces the instruction and the inputs come back so
                    // the user can change the checks and retry.
                    ok.CompleteProgress(false);
                    ExecutionError = ex.Message;
                    instructionLabel.Text = ex.Message;
                    list.Enabled = true;
                    selectAll.Enabled = true;
                    clear.Enabled = true;
                    cancel.Enabled = true;
                    ok.Enabled = list.CheckedBundles.Any();
                }
                finally
                {
                    // Cleared even on failure, so the window can be closed again.
                    running = false;
                }
            };
            // Returns OK only after a successful execute; a failed or untried run returns Cancel.
            cancel.Click += delegate { DialogResult = ExecutionSucceeded ? DialogResult.OK : DialogResult.Cancel; Close(); };
            // Escape routes through the same handler.
            CancelButton = cancel;
            A.ZalnetraUi.ApplyFonts(this);
            // Built from the font ApplyFonts just set, keeping its family and size but clearing
            // bold.
            ok.Font = new Font(ok.Font, ok.Font.Style & ~FontStyle.Bold);
            // Red styling goes to the action button when it is destructive, and to Cancel
            // otherwise.
            if (danger)
                ToolDialogStyle.CancelRed(ok);
            else
                ToolDialogStyle.CancelRed(cancel);
            A.ZalnetraUi.EnableResponsiveForm(this, MinimumSize);
        }
    }

    /// <summary>
    /// ListBox whose checked state is a separate set of row indexes, independent of the ListBox
    /// highlight. Clicking the glyph or pressing Space toggles a row, and Shift extends the toggle
    /// from the last anchor.
    /// </summary>
    internal sealed class BundleCheckedList : ListBox
    {
        /// <summary>
        /// Indexes into Items, so they are valid only while Items is unchanged; SetBundles clears
        /// the set before it refills.
        /// </summary>
        private readonly HashSet<int> checkedRows = new HashSet<int>();
        /// <summary>
        /// -1 means no anchor; the anchor is updated by Toggle, CheckAll and ClearChecks.
        /// </summary>
        private int anchor = -1;

        internal bool TypeLabelsOnly { get; set; }

        internal event EventHandler CheckedBundlesChanged;

        internal BundleCheckedList()
        {
            // Owner drawing lets OnDrawItem paint the checkbox. IntegralHeight is off so the
            // docked list fills its cell instead of snapping to whole rows.
            DrawMode = DrawMode.OwnerDrawFixed;
            ItemHeight = 32;
            IntegralHeight = false;
        }

        /// <summary>
        /// Sorted so the result follows display order rather than hash-set order.
        /// </summary>
        internal IEnumerable<SheetOpeningBundle> CheckedBundles =>
            checkedRows.OrderBy(i => i).Select(i => (SheetOpeningBundle)Items[i]);

        /// <summary>
        /// Items.Count before Add is the new row's index, so the third bundle added is checked as
        /// row 2. Bundles that share a selected key are all checked.
        /// </summary>
        internal void SetBundles(IEnumerable<SheetOpeningBundle> values, HashSet<string> selected)
        {
            BeginUpdate();
            Items.Clear();
            checkedRows.Clear();
            foreach (SheetOpeningBundle item in values)
            {
                if (selected.Contains(item.Key))
                    checkedRows.Add(Items.Count);
                Items.Add(item);
            }
            EndUpdate();
            Invalidate();
            RaiseCheckedChanged();
        }

        internal void CheckAll()
        {
            checkedRows.Clear();
            for (int i = 0; i < Items.Count; i++)
                checkedRows.Add(i);
            // With zero items this gives -1, the same as no anchor.
            anchor = Items.Count - 1;
            Invalidate();
            RaiseCheckedChanged();
        }

        internal void ClearChecks()
        {
            checkedRows.Clear();
            anchor = -1;
            Invalidate();
            RaiseCheckedChanged();
        }

        /// <summary>
        /// Used by both painting and hit testing, so the drawn box and the clickable box always
        /// match. Example: with a 32 px row and a 13 px glyph, the top offset is (32-13)/2 = 9.
        /// </summary>
        private Rectangle GlyphBounds(int index)
        {
            Rectangle row = GetItemRectangle(index);
            using (Graphics graphics = CreateGraphics())
            {
                Size size = CheckBoxRenderer.GetGlyphSize(graphics, System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
                return new Rectangle(row.Left + 8, row.Top + (row.Height - size.Height) / 2, size.Width, size.Height);
            }
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // Index is -1 when there is nothing to draw, such as in an empty list.
            if (e.Index < 0)
                return;
            e.DrawBackground();
            Rectangle glyph = GlyphBounds(e.Index);
            CheckBoxRenderer.DrawCheckBox(
                e.Graphics,
                glyph.Location,
                checkedRows.Contains(e.Index)
                    ? System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal
                    : System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
            Color color = (e.State & DrawItemState.Selected) != 0
                ? SystemColors.HighlightText : ForeColor;
            SheetOpeningBundle item = (SheetOpeningBundle)Items[e.Index];
            // TypeLabelsOnly shows just the opening type's label instead of the bundle's full
            // text.
            string text = TypeLabelsOnly ? item.Opening.Identity.Label : item.ToString();
            // Text starts 8 px right of the glyph; the width is clamped to at least 1 so narrow
            // rows never produce a non-positive rectangle. NoPrefix shows '&' literally.
            TextRenderer.DrawText(
                e.Graphics,
                text,
                Font,
                new Rectangle(glyph.Right + 8, e.Bounds.Top, Math.Max(1, e.Bounds.Width - glyph.Width - 24), e.Bounds.Height),
                color,
                TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            e.DrawFocusRectangle();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // The base call runs first so the clicked row becomes highlighted; only a click inside
            // the glyph toggles it.
            base.OnMouseDown(e);
            int index = IndexFromPoint(e.Location);
            if (e.Button == MouseButtons.Left && index >= 0 && GlyphBounds(index).Contains(e.Location))
                Toggle(index, (ModifierKeys & Keys.Shift) != 0);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // The key press is suppressed so the ListBox does not also act on Space.
            if (e.KeyCode == Keys.Space && SelectedIndex >= 0)
            {
                Toggle(SelectedIndex, e.Shift);
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// The new state is the inverse of the clicked row and is applied to every row yielded by
        /// InclusiveRange, so a mixed range ends uniform. The anchor then moves to the clicked row.
        /// </summary>
        private void Toggle(int index, bool shift)
        {
            bool check = !checkedRows.Contains(index);
            foreach (int row in CollectionCore.InclusiveRange(anchor, index, Items.Count, shift))
            {
                if (check)
                    checkedRows.Add(row);
                else
                    checkedRows.Remove(row);
            }
            anchor = index;
            Invalidate();
            RaiseCheckedChanged();
        }

        private void RaiseCheckedChanged()
        {
            // Skipped when nothing is subscribed.
            if (CheckedBundlesChanged != null)
                CheckedBundlesChanged(this, EventArgs.Empty);
        }
    }
}
