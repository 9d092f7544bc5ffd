/*
 * A Windows Forms dialog lets the user tick opening bundles in an owner-drawn list. It then either
 * hands the ticked keys back to the caller or runs a supplied callback on them in place.
 * BundleCheckedList keeps ticks as a set of row indices, separate from the ListBox selection, and
 * raises CheckedBundlesChanged after each change so the form can enable or disable its action
 * button. With a callback, the action button locks the controls, runs the callback with a
 * message-pumping progress reporter, and records the outcome in properties the caller reads after
 * the dialog closes. Without one, the button simply closes with OK.
 */
using Autodesk.Revit.DB;
using Rocks.ArrayFamilyByPath;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    internal sealed class BundleSelectionForm : Form
    {
        /// <summary>
        /// Evaluated on each read, so it reflects the ticks at that moment, in list order rather
        /// than the order they were ticked.
        /// </summary>
        internal IEnumerable<string> SelectedKeys =>
            list.CheckedBundles.Select(item => item.Key);

        /// <summary>
        /// These four are written only by the action button when a callback was supplied; otherwise
        /// they keep their defaults.
        /// </summary>
        internal bool ExecutionAttempted { get; private set; }
        internal bool ExecutionSucceeded { get; private set; }
        internal string ExecutionReport { get; private set; }
        internal string ExecutionError { get; private set; }

        /// <summary>
        /// Recall wording, neutral styling, full labels and no callback, so the action button only
        /// closes the dialog with OK.
        /// </summary>
        internal BundleSelectionForm(
            IEnumerable<SheetOpeningBundle> bundles,
            IEnumerable<string> selected)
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
            : this(bundles, selected, instruction, actionText, danger, typeLabelsOnly,
                   null)
        {
        }

        /// <summary>
        /// The field initializer runs before the main constructor's body, so the list already
        /// exists when SetBundles is called below.
        /// </summary>
        private readonly BundleCheckedList list = new BundleCheckedList();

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
            ZalnetraUi.ConfigureToolForm(this, "Select Doors & Windows");
            ModelessWindowChrome.AddMinimize(this);

            // Rows from top to bottom: a 40 px instruction line, a 48 px toolbar, the list taking
            // all remaining height, and a 48 px button row.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1,
                                                RowCount = 4 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            var instructionLabel = new Label
            {
                Text = instruction, Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            layout.Controls.Add(instructionLabel, 0, 0);

            var selectAll = new Button { Text = "Select All", Dock = DockStyle.Fill };
            var clear = new Button { Text = "Clear Selection", Dock = DockStyle.Fill };
            var toolbar = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 5,
                Margin = new Padding(0, 8, 0, 0)
            };
            // The two 50 percent columns centre the two 190 px buttons, which sit 8 px apart.
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8F));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            toolbar.Controls.Add(selectAll, 1, 0);
            toolbar.Controls.Add(clear, 3, 0);
            layout.Controls.Add(toolbar, 0, 1);
            list.Dock = DockStyle.Fill;
            list.TypeLabelsOnly = typeLabelsOnly;
            // A null selection is treated as empty, and keys match ordinally, so case differences
            // leave a bundle unticked.
            list.SetBundles(bundles, new HashSet<string>(
                selected ?? Enumerable.Empty<string>(), StringComparer.Ordinal));
            layout.Controls.Add(list, 0, 2);

            // The button starts enabled only if at least one incoming key matched a bundle.
            var ok = new OperationProgressButton { Text = actionText, Dock = DockStyle.Fill,
                                                   Enabled = list.CheckedBundles.Any(),
                                                   DangerProgress = danger };
            var cancel = new Button { Text = "Cancel", Dock = DockStyle.Fill };
            var buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8F));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            buttons.Controls.Add(cancel, 0, 0);
            buttons.Controls.Add(ok, 2, 0);
            layout.Controls.Add(buttons, 0, 3);
            Controls.Add(layout);

            selectAll.Click += delegate { list.CheckAll(); };
            clear.Click += delegate { list.ClearChecks(); };
            // Shared by the closing handler and the click handler through closure capture.
            bool running = false;
            // The title bar close is refused while execute is still pumping messages.
            FormClosing += (sender, e) => { if (running) e.Cancel = true; };
            list.CheckedBundlesChanged += delegate
            {
                // After a successful run the button stays disabled, so the same items cannot be
                // run a second time.
                if (!ExecutionSucceeded)
                    ok.Enabled = list.CheckedBundles.Any();
            };
            ok.Click += delegate
            {
                // Without a callback the dialog just closes with OK, and the caller reads
                // SelectedKeys.
                if (execute == null) { DialogResult = DialogResult.OK; Close(); return; }
                List<SheetOpeningBundle> selectedItems =
                    list.CheckedBundles.ToList();
                // Guards against a click with nothing ticked.
                if (selectedItems.Count == 0) return;
                ExecutionAttempted = true;
                ExecutionSucceeded = false;
                ExecutionReport = null;
                ExecutionError = null;
                // Every input control is disabled because the DoEvents calls below let clicks and
                // keys through while the callback runs.
                running = true;
                list.Enabled = false;
                selectAll.Enabled = false;
                clear.Enabled = false;
                cancel.Enabled = false;
                ok.Enabled = false;
                ok.BeginProgress();
                ok.SetProgress(3);
                instructionLabel.Text = "Deleting selected tool-owned items…";
                // Pumps messages so the new label and the 3 percent progress paint before the
                // callback takes over the UI thread.
                Application.DoEvents();
                try
                {
                    // The callback gets a snapshot list, so later tick changes cannot affect it.
                    // Each progress report repaints and pumps messages again.
                    ExecutionReport = execute(selectedItems, percent =>
                    {
                        ok.SetProgress(percent);
                        Application.DoEvents();
                    });
                    ok.CompleteProgress(true);
                    ExecutionSucceeded = true;
                    instructionLabel.Text = "Completed. You can close this window.";
                    cancel.Text = "Close";
                    cancel.Enabled = true;
                }
                catch (Exception ex)
                {
                    // On failure the message replaces the instruction and the controls come back,
                    // so the user can change the ticks and retry.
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
                    // Runs on success and on failure, so closing is always allowed again
                    // afterwards.
                    running = false;
                }
            };
            cancel.Click += delegate
            {
                // After success this button reads Close and returns OK; otherwise it returns
                // Cancel.
                DialogResult = ExecutionSucceeded ? DialogResult.OK : DialogResult.Cancel;
                Close();
            };
            // Escape goes through the same handler, so its result also depends on
            // ExecutionSucceeded.
            CancelButton = cancel;
            ZalnetraUi.ApplyFonts(this);
            // Rebuilds the action button font with only the bold flag cleared, after ApplyFonts
            // has run.
            ok.Font = new Font(ok.Font, ok.Font.Style & ~FontStyle.Bold);
            // Red styling goes on the action button for destructive runs, and on Cancel otherwise.
            if (danger) ToolDialogStyle.CancelRed(ok);
            else ToolDialogStyle.CancelRed(cancel);
            ZalnetraUi.EnableResponsiveForm(this, MinimumSize);
        }
    }

    internal sealed class BundleCheckedList : ListBox
    {
        internal event EventHandler CheckedBundlesChanged;
        /// <summary>
        /// Indices into Items, so they are only valid for the current item set; SetBundles clears
        /// them before refilling.
        /// </summary>
        private readonly HashSet<int> checkedRows = new HashSet<int>();
        /// <summary>
        /// The row of the last tick change, passed to InclusiveRange for Shift toggles; -1 means
        /// none.
        /// </summary>
        private int anchor = -1;

        internal bool TypeLabelsOnly { get; set; }

        internal BundleCheckedList()
        {
            DrawMode = DrawMode.OwnerDrawFixed;
            // Fixed 32 px rows leave room for the glyph, which GlyphBounds centres vertically.
            ItemHeight = 32;
            IntegralHeight = false;
        }

        /// <summary>
        /// Sorted by index, so bundles come out in display order.
        /// </summary>
        internal IEnumerable<SheetOpeningBundle> CheckedBundles =>
            checkedRows.OrderBy(i => i).Select(i => (SheetOpeningBundle)Items[i]);

        internal void SetBundles(IEnumerable<SheetOpeningBundle> values,
                                 HashSet<string> selected)
        {
            BeginUpdate();
            Items.Clear();
            checkedRows.Clear();
            foreach (SheetOpeningBundle bundle in values)
            {
                // Items.Count before Add is the index this bundle is about to get; bundles with
                // the same key are all ticked.
                if (selected.Contains(bundle.Key)) checkedRows.Add(Items.Count);
                Items.Add(bundle);
            }
            EndUpdate();
            Invalidate();
            // Raised even when nothing changed, so the form recomputes its button state after a
            // reload.
            RaiseCheckedChanged();
        }

        internal void CheckAll()
        {
            checkedRows.Clear();
            for (int i = 0; i < Items.Count; i++) checkedRows.Add(i);
            // Later Shift toggles extend from the last row.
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

        private Rectangle GlyphBounds(int index)
        {
            // The glyph sits 8 px from the row's left edge and is centred vertically; with a 32 px
            // row and a 13 px glyph, the top offset is (32 - 13) / 2 = 9.
            Rectangle bounds = GetItemRectangle(index);
            using (Graphics graphics = CreateGraphics())
            {
                Size size = CheckBoxRenderer.GetGlyphSize(graphics,
                    System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
                return new Rectangle(bounds.Left + 8,
                    bounds.Top + (bounds.Height - size.Height) / 2,
                    size.Width, size.Height);
            }
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // The ListBox can request index -1, for example when it has no items; there is nothing
            // to draw then.
            if (e.Index < 0) return;
            e.DrawBackground();
            Rectangle checkBounds = GlyphBounds(e.Index);
            CheckBoxRenderer.DrawCheckBox(e.Graphics, checkBounds.Location,
                checkedRows.Contains(e.Index)
                    ? System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal
                    : System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
            // Selected rows use the highlight text colour so the label stays readable on the
            // highlight background.
            Color foreground = (e.State & DrawItemState.Selected) != 0
                ? SystemColors.HighlightText
                : ForeColor;
            var bundle = (SheetOpeningBundle)Items[e.Index];
            string label = TypeLabelsOnly
                ? bundle.Opening.Identity.Label
                : bundle.ToString();
            // The text starts 8 px right of the glyph, and its width is clamped to at least 1 for
            // very narrow lists.
            TextRenderer.DrawText(e.Graphics,
                label,
                Font,
                new Rectangle(checkBounds.Right + 8, e.Bounds.Top,
                    Math.Max(1, e.Bounds.Width - checkBounds.Width - 24),
                    e.Bounds.Height),
                foreground,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Left |
                TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// The base call runs first, so a click still moves the selection; only a hit on the glyph
        /// changes the ticks.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            int index = IndexFromPoint(e.Location);
            if (e.Button == MouseButtons.Left && index >= 0 &&
                GlyphBounds(index).Contains(e.Location))
            {
                Toggle(index, (Control.ModifierKeys & Keys.Shift) != 0);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Space toggles the selected row and is consumed, so the base ListBox never sees it.
            if (e.KeyCode == Keys.Space && SelectedIndex >= 0)
            {
                Toggle(SelectedIndex, e.Shift);
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            base.OnKeyDown(e);
        }

        private void Toggle(int index, bool shift)
        {
            // The new state comes from the target row and is applied to every row that
            // InclusiveRange yields, so a Shift range becomes uniform.
            bool value = !checkedRows.Contains(index);
            foreach (int row in CollectionCore.InclusiveRange(anchor, index, Items.Count, shift))
            {
                if (value) checkedRows.Add(row); else checkedRows.Remove(row);
            }
            // Moves the anchor so the next Shift toggle extends from this row.
            anchor = index;
            Invalidate();
            RaiseCheckedChanged();
        }

        private void RaiseCheckedChanged()
        {
            // The handler is copied to a local so the null check and the call use the same
            // delegate.
            EventHandler handler = CheckedBundlesChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
