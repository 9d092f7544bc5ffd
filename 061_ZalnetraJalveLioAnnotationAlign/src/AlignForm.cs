/*
 * Builds a window where the user picks which edge of the annotation body to align, how annotations
 * are chosen and what kind of reference to use, and lists the annotations in a virtual grid with
 * their state and reason. The form does no Revit work itself. Its buttons raise ChooseRequested,
 * TargetRequested, AlignRequested and CancelRequested for an outside listener. That listener sends
 * results back through SetItems, RefreshRows, SetTarget, InvalidateTarget, SetStatus and SetBusy.
 * The busy flag, HasTarget and the item list decide which controls are enabled, and SetItems,
 * SetTarget, InvalidateTarget and SetBusy each recompute that through UpdateEnabled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.JalveLio.AnnotationAlign
{
    internal sealed class AlignForm : Form
    {
        /// <summary>
        /// Each event is raised only when something is subscribed; the form never handles them
        /// itself.
        /// </summary>
        internal event Action ChooseRequested, TargetRequested, AlignRequested, CancelRequested;
        readonly ComboBox mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly ComboBox selection = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly ComboBox reference = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly Button choose = new Button { Text = "Select annotations" }, target = new Button { Text = "Pick reference" };
        readonly Button align = new Button { Text = "Align selected" }, cancel = new Button { Text = "Cancel operation" }, close = new Button { Text = "Close" };
        readonly DataGridView grid = new DataGridView();
        readonly Label status = new Label { Text = "Select annotations, pick a reference, then align. Completed items remain if cancelled." };
        readonly Label referenceName = new Label { Text = "No reference selected" };
        /// <summary>
        /// Changed only through SetBusy; while it is true, FormClosing refuses to close the window
        /// and turns the close into a cancel request.
        /// </summary>
        bool busy;
        /// <summary>
        /// Writing this field directly leaves the Align button stale until UpdateEnabled runs
        /// again; SetTarget and InvalidateTarget set it and refresh the button together.
        /// </summary>
        internal bool HasTarget;
        /// <summary>
        /// Backs the virtual grid and is read by row index, so its Count must match grid.RowCount;
        /// SetItems replaces it as a whole.
        /// </summary>
        IList<AlignItem> items = new List<AlignItem>();
        internal AlignForm(AlignSettings saved)
        {
            ClientSize = new System.Drawing.Size(1040, 720); MinimumSize = new System.Drawing.Size(880, 600); StartPosition = FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this, "Annotation Align | 0.1.3");
            var root = new TableLayoutPanel { ColumnCount = 1, RowCount = 7, Padding = new Padding(24), BackColor = ZalnetraUi.PanelBackground };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (float h in new[] { 48f, 48f, 48f, 48f }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            mode.Items.AddRange(new object[] { "Left / Bottom", "Center", "Right / Top" });
            selection.Items.AddRange(new object[] { "Current selection", "Pick annotations", "Pick area" });
            reference.Items.AddRange(new object[] { "Line / datum element", "Straight model edge", "Planar model face" });
            // Indexes are set first so each box has a valid choice; a saved text that matches no
            // entry then leaves that default in place.
            mode.SelectedIndex = 1; selection.SelectedIndex = 0; reference.SelectedIndex = 0;
            mode.SelectedItem = saved.Mode; selection.SelectedItem = saved.Selection; reference.SelectedItem = saved.Reference;
            root.Controls.Add(Row(Caption("Annotation body"), Input(mode)), 0, 0);
            root.Controls.Add(Row(Input(selection), choose), 0, 1);
            root.Controls.Add(Row(Input(reference), target), 0, 2);
            root.Controls.Add(referenceName, 0, 3); referenceName.Dock = DockStyle.Fill; referenceName.TextAlign = ContentAlignment.MiddleLeft;
            grid.Dock = DockStyle.Fill; grid.Margin = Padding.Empty; grid.ReadOnly = true; grid.VirtualMode = true;
            grid.AllowUserToAddRows = grid.AllowUserToDeleteRows = grid.AllowUserToResizeRows = false; grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.RowTemplate.Height = 32; grid.EnableHeadersVisualStyles = false;
            grid.BackgroundColor = grid.DefaultCellStyle.BackColor = ZalnetraUi.InputBackground; grid.DefaultCellStyle.ForeColor = ZalnetraUi.TextPrimary;
            grid.ColumnHeadersDefaultCellStyle.BackColor = ZalnetraUi.PanelBackground; grid.ColumnHeadersDefaultCellStyle.ForeColor = ZalnetraUi.TextPrimary;
            foreach (var c in new[] { Tuple.Create("Category", 160), Tuple.Create("Annotation", 200), Tuple.Create("Element ID", 120), Tuple.Create("State", 96), Tuple.Create("Reason", 360) })
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = c.Item1, Width = c.Item2, SortMode = DataGridViewColumnSortMode.NotSortable });
            // In virtual mode the grid stores no values and asks for each visible cell. Columns 0
            // to 3 map to Category, Name, Id and State, and any other column index gets Reason.
            // Rows outside the list get no value.
            grid.CellValueNeeded += (sender, e) => { if (e.RowIndex < 0 || e.RowIndex >= items.Count) return; var r = items[e.RowIndex]; e.Value = e.ColumnIndex == 0 ? r.Category : e.ColumnIndex == 1 ? r.Name : e.ColumnIndex == 2 ? r.Id.ToString() : e.ColumnIndex == 3 ? r.State : r.Reason; };
            grid.CellToolTipTextNeeded += (sender, e) => { if (e.RowIndex >= 0 && e.RowIndex < items.Count) e.ToolTipText = items[e.RowIndex].Reason; };
            root.Controls.Add(grid, 0, 4); root.Controls.Add(status, 0, 5); status.Dock = DockStyle.Fill; status.TextAlign = ContentAlignment.MiddleLeft; status.AutoEllipsis = true;
            root.Controls.Add(Row(align, cancel, close), 0, 6);
            choose.Click += delegate { if (ChooseRequested != null) ChooseRequested(); }; target.Click += delegate { if (TargetRequested != null) TargetRequested(); };
            align.Click += delegate { if (AlignRequested != null) AlignRequested(); };
            cancel.Click += delegate { if (CancelRequested != null) CancelRequested(); }; close.Click += delegate { Close(); };
            // Closing while busy, including Escape through CancelButton, is cancelled and becomes
            // a cancel request, so the window stays open until SetBusy(false) is called.
            CancelButton = close; FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) { e.Cancel = true; if (CancelRequested != null) CancelRequested(); SetStatus("Cancellation requested. Waiting for the current Revit operation to finish."); } };
            // These bounds are a starting layout 48 pixels down and 1 pixel in from each side; the
            // Layout handler below replaces them once a header control exists.
            root.Location = new System.Drawing.Point(1, 48); root.Size = new System.Drawing.Size(ClientSize.Width - 2, ClientSize.Height - 48 - 2);
            root.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right; Controls.Add(root); root.BringToFront();
            // When a control named __zentanorHeader exists, the panel is fitted under it, and the
            // header's left offset (at least 1) is used as the inset on the left, right and
            // bottom. Example: with a header at Left 1 and Bottom 48 in a 1040×720 client area,
            // the bounds are (1, 48, 1038, 671). Bounds are assigned only when they change.
            Layout += delegate { var header = Controls["__zentanorHeader"]; if (header == null) return; int inset = Math.Max(1, header.Left); var area = new System.Drawing.Rectangle(inset, header.Bottom, Math.Max(1, ClientSize.Width - inset * 2), Math.Max(1, ClientSize.Height - header.Bottom - inset)); if (root.Bounds != area) root.Bounds = area; };
            ZalnetraUi.ApplyFonts(this);
            // This runs last so Cancel starts disabled and Align is checked against the empty item
            // list, which leaves it disabled.
            SetBusy(false);
        }
        /// <summary>
        /// Returns the display text of each choice; Convert.ToString gives an empty string, not
        /// null, when a box has no selection.
        /// </summary>
        internal AlignSettings Settings()
        {
            return new AlignSettings
            {
                Mode = Convert.ToString(mode.SelectedItem),
                Selection = Convert.ToString(selection.SelectedItem),
                Reference = Convert.ToString(reference.SelectedItem)
            };
        }
        /// <summary>
        /// Keeps the caller's list rather than a copy, so later in-place edits to its items show
        /// after RefreshRows. RowCount is taken from the same list so CellValueNeeded indexes stay
        /// in range.
        /// </summary>
        internal void SetItems(IList<AlignItem> rows)
        {
            items = rows;
            grid.RowCount = rows.Count;
            grid.Invalidate();
            UpdateEnabled();
        }
        /// <summary>
        /// Only repaints; the row count and Align's enabled state are not recalculated.
        /// </summary>
        internal void RefreshRows() { grid.Invalidate(); }
        internal void SetTarget(string text) { HasTarget = true; referenceName.Text = text; UpdateEnabled(); }
        internal void InvalidateTarget() { HasTarget = false; referenceName.Text = "No reference selected"; UpdateEnabled(); }
        internal void SetStatus(string text) { status.Text = text; }
        /// <summary>
        /// Locks the three option boxes and both picker buttons while work runs, and enables Cancel
        /// only then. Close stays clickable but is intercepted by FormClosing.
        /// </summary>
        internal void SetBusy(bool value)
        {
            busy = value;
            foreach (var c in new Control[] { mode, selection, reference, choose, target }) c.Enabled = !value;
            cancel.Enabled = value;
            UpdateEnabled();
        }
        void UpdateEnabled()
        {
            // Align needs the form idle, a reference set and at least one row still in state
            // Selected with an empty Reason; a row with any reason text does not count.
            align.Enabled = !busy && HasTarget && items.Any(i => i.State == "Selected" && string.IsNullOrEmpty(i.Reason));
        }
        static Label Caption(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty
            };
        }
        /// <summary>
        /// Wraps a control in a padded panel and, on each layout, stretches it to full width and
        /// centres it vertically. Example: a 24-pixel combo box in a 40-pixel-high panel gets Top
        /// 8.
        /// </summary>
        static Control Input(Control c)
        {
            var holder = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 4) };
            c.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            holder.Controls.Add(c);
            holder.Layout += delegate
            {
                c.Left = 0; c.Width = Math.Max(1, holder.ClientSize.Width);
                c.Top = Math.Max(0, (holder.ClientSize.Height - c.Height) / 2);
            };
            return holder;
        }
        /// <summary>
        /// Places n cells in the even columns of a 2n-column table, with 8-pixel absolute gaps
        /// between them and a trailing percent filler. For three cells the columns are cell, gap,
        /// cell, gap, cell, filler.
        /// </summary>
        static TableLayoutPanel Row(params Control[] cells)
        {
            var p = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, ColumnCount = cells.Length * 2, RowCount = 1 };
            p.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            for (int i = 0; i < cells.Length; i++)
            {
                p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / cells.Length));
                if (i + 1 < cells.Length) p.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8));
                cells[i].Dock = DockStyle.Fill; cells[i].Margin = new Padding(0, 4, 0, 4); p.Controls.Add(cells[i], i * 2, 0);
            }
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Changing column styles raises Layout again; this flag makes that nested call return
            // at once.
            bool arranging = false;
            p.Layout += delegate
            {
                if (arranging) return;
                arranging = true;
                try
                {
                    int gap = cells.Length > 1 ? (int)p.ColumnStyles[1].Width : 0;
                    // Example: three cells in a 1000-pixel row each get (1000 − 2×8) / 3 = 328
                    // pixels; any integer-division remainder goes to the filler column. A single
                    // cell has no gap and takes the full width.
                    int width = Math.Max(1, (p.ClientSize.Width - gap * (cells.Length - 1)) / cells.Length);
                    for (int i = 0; i < cells.Length; i++)
                    {
                        // Percent styles become absolute here, so the cells get equal widths
                        // whatever their content.
                        p.ColumnStyles[i * 2].SizeType = SizeType.Absolute;
                        p.ColumnStyles[i * 2].Width = width;
                    }
                }
                finally { arranging = false; }
            };
            return p;
        }
    }
}
