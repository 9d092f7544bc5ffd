/*
 * Runs a find-and-replace preview window for names: the owner raises a search, passes the matches
 * to SetRows, and the form filters, sorts and shows them in a virtual grid where the user checks
 * the rows to rename. Three cascading drop-downs (group, category, name kind) narrow the full
 * match list `rows` into the sorted `visible` list, and every count, tooltip and painted checkbox
 * reads from `visible`. Checked rows are tracked by key in a shared FindSelection. Any change to
 * the search inputs clears the preview, while editing only the replacement text recomputes
 * proposed names in place. SetBusy, FinishApply and InvalidatePreview let the owner lock the form
 * during a rename and then reset its state.
 */
using Rocks.ArrayFamilyByPath;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Zalnetra.JalveLio.GlobalFindReplace
{
    internal sealed class FindForm : Form
    {
        /// <summary>
        /// Raised by the matching buttons; the form does no searching or renaming itself, and the
        /// handlers read the form through Settings, CheckedRows and OwnerRows.
        /// </summary>
        internal event Action SearchRequested;
        internal event Action ApplyRequested;
        internal event Action CancelRequested;
        internal event Action SelectRequested;

        readonly TextBox find = new TextBox();
        readonly TextBox replacement = new TextBox();
        readonly ComboBox scope = Combo();
        readonly ComboBox group = Combo();
        readonly ComboBox category = Combo();
        readonly ComboBox nameKind = Combo();
        readonly FindGlyphCheckBox matchCase = new FindGlyphCheckBox();
        readonly FindGlyphCheckBox wholeWord = new FindGlyphCheckBox();
        readonly FindGlyphCheckBox all = new FindGlyphCheckBox();
        readonly Button search = new Button { Text = "Search / Preview" };
        readonly Button apply = new Button { Text = "Rename checked" };
        readonly Button cancel = new Button { Text = "Cancel operation" };
        readonly Button select = new Button { Text = "Select owners" };
        readonly Button close = new Button { Text = "Close" };
        readonly Label status = new Label { Text = "Search names, then check the results to rename." };
        readonly Label count = new Label();
        readonly DataGridView grid = new FindResultGrid();
        readonly FindSelection selection = new FindSelection();
        /// <summary>
        /// Every row that matched the last search, before the facet filters apply.
        /// </summary>
        List<FindRow> rows = new List<FindRow>();
        /// <summary>
        /// The filtered and sorted subset of rows; grid row indexes map straight into this list.
        /// </summary>
        List<FindRow> visible = new List<FindRow>();
        /// <summary>
        /// Copy of the query used for the current results, kept so the replacement can be reapplied
        /// without a new search.
        /// </summary>
        FindSettings snapshot;
        /// <summary>
        /// Remembered settings; the facet selections are written back here on each Filter so
        /// Settings can return them.
        /// </summary>
        FindSettings preferences;
        /// <summary>
        /// Header text of the sort column, with `descending` giving its direction.
        /// </summary>
        string sort;
        bool descending;
        /// <summary>
        /// True while the owner runs an operation; most inputs are disabled and the preview cannot
        /// be changed.
        /// </summary>
        bool busy;
        /// <summary>
        /// False until SetRows runs and again after an input change or an apply; checking rows and
        /// the Rename button depend on it.
        /// </summary>
        bool validPreview;
        /// <summary>
        /// Set while the facet combo boxes are repopulated, so their SelectedIndexChanged handlers
        /// do not filter in the middle.
        /// </summary>
        bool loading;
        /// <summary>
        /// Number of visible rows whose CanCheck is true; the "Check all" tri-state compares the
        /// checked count with it.
        /// </summary>
        int eligibleCount;

        internal FindForm(FindSettings saved)
        {
            preferences = saved.Copy();
            // Stored sort values of "Current name" are mapped to "Old name", the header text of
            // the old-name column.
            sort = saved.Sort == "Current name" ? "Old name" : saved.Sort;
            descending = saved.SortDescending;
            ClientSize = new Size(1200, 800);
            MinimumSize = new Size(1000, 680);
            StartPosition = FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this, "Global Find & Replace | 0.1.6");

            // The header control is looked up by name among the form's controls and stretched to
            // the form width minus 8 pixels each side.
            var header = Controls["__zentanorHeader"];
            header.SetBounds(8, 8, ClientSize.Width - 16, header.Height);
            var root = new TableLayoutPanel
            {
                ColumnCount = 1,
                RowCount = 8,
                Padding = new Padding(24),
                BackColor = ZalnetraUi.PanelBackground
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Fixed heights for the inputs, options, scope and button, facet and preview-bar rows;
            // the grid row takes the remaining space and the status and bottom button rows are
            // fixed below it.
            foreach (float height in new[] { 48f, 32f, 48f, 72f, 32f }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

            var names = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Margin = Padding.Empty };
            names.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            names.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 56));
            names.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            names.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
            names.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            names.Controls.Add(Caption("Find"), 0, 0);
            names.Controls.Add(Input(find), 1, 0);
            names.Controls.Add(Caption("Replace with"), 2, 0);
            names.Controls.Add(Input(replacement), 3, 0);
            root.Controls.Add(names, 0, 0);
            root.Controls.Add(EqualRow(Caption("Object, family and type names"), Option(matchCase, "Match case"), Option(wholeWord, "Whole words")), 0, 1);

            scope.Items.AddRange(new object[] { "Entire document", "Current selection", "Pick elements", "Pick area" });
            scope.SelectedIndex = 0;
            // A saved scope is restored only when it is one of the four listed items; otherwise
            // the first stays selected.
            if (scope.Items.Contains(saved.Scope)) scope.SelectedItem = saved.Scope;
            root.Controls.Add(EqualRow(Input(scope), search, cancel, close), 0, 2);

            group.Items.Add("All groups");
            category.Items.Add("All categories");
            nameKind.Items.Add("All name kinds");
            group.SelectedIndex = category.SelectedIndex = nameKind.SelectedIndex = 0;
            root.Controls.Add(EqualRow(Labeled("Group", group), Labeled("Category", category), Labeled("Name kind", nameKind)), 0, 3);

            var previewBar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            previewBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
            previewBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            previewBar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            previewBar.Controls.Add(Option(all, "Check all visible"), 0, 0);
            count.Dock = DockStyle.Fill;
            count.TextAlign = ContentAlignment.MiddleRight;
            previewBar.Controls.Add(count, 1, 0);
            root.Controls.Add(previewBar, 0, 4);

            grid.Dock = DockStyle.Fill;
            grid.Margin = Padding.Empty;
            grid.ReadOnly = true;
            // In virtual mode the grid holds no data; CellValueNeeded pulls each value from
            // `visible` by row index.
            grid.VirtualMode = true;
            grid.AllowUserToAddRows = grid.AllowUserToDeleteRows = grid.AllowUserToResizeRows = false;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.RowTemplate.Height = 32;
            grid.MultiSelect = true;
            grid.EnableHeadersVisualStyles = false;
            grid.BackgroundColor = grid.DefaultCellStyle.BackColor = ZalnetraUi.InputBackground;
            grid.DefaultCellStyle.ForeColor = ZalnetraUi.TextPrimary;
            grid.ColumnHeadersDefaultCellStyle.BackColor = ZalnetraUi.PanelBackground;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = ZalnetraUi.TextPrimary;
            grid.AllowUserToOrderColumns = true;
            grid.ScrollBars = ScrollBars.Both;
            AddColumn("Checked", "", 32, 32);
            AddColumn("Category", "Category", 144, 112);
            AddColumn("Kind", "Name kind", 112, 104);
            AddColumn("Context", "Family / context", 176, 112);
            AddColumn("Old", "Old name", 240, 144);
            AddColumn("New", "New name", 240, 144);
            AddColumn("State", "State", 80, 64);
            AddColumn("Reason", "Reason", 280, 160);
            // Freezing the checkbox column keeps it in view during horizontal scrolling.
            grid.Columns[0].Frozen = true;
            grid.Columns[0].Resizable = DataGridViewTriState.False;
            RestoreColumns(saved);
            grid.CellValueNeeded += (sender, e) =>
            {
                // The bounds check guards against the grid asking for a row while RowCount and
                // `visible` are out of step.
                if (e.RowIndex < 0 || e.RowIndex >= visible.Count) return;
                e.Value = Cell(visible[e.RowIndex], e.ColumnIndex);
            };
            grid.CellPainting += (sender, e) =>
            {
                if (e.RowIndex < 0 || e.RowIndex >= visible.Count || e.ColumnIndex != 0) return;
                // Only the checkbox column is painted by hand: the background is drawn, then a
                // 16-pixel box, and a two-stroke tick when the row's key is checked.
                e.PaintBackground(e.ClipBounds, true);
                var row = visible[e.RowIndex];
                var box = Glyph(e.CellBounds);
                // The box is drawn in the secondary text colour when the preview is stale or the
                // row cannot be checked.
                using (var pen = new Pen(validPreview && row.CanCheck ? ZalnetraUi.TextPrimary : ZalnetraUi.TextSecondary))
                {
                    e.Graphics.DrawRectangle(pen, box);
                    if (selection.Checked.Contains(row.Key))
                    {
                        e.Graphics.DrawLine(pen, box.Left + 3, box.Top + 8, box.Left + 7, box.Top + 12);
                        e.Graphics.DrawLine(pen, box.Left + 7, box.Top + 12, box.Right - 2, box.Top + 3);
                    }
                }
                e.Handled = true;
            };
            grid.CellMouseClick += (sender, e) =>
            {
                if (!validPreview || e.Button != MouseButtons.Left || e.RowIndex < 0 || e.ColumnIndex != 0) return;
                // Mouse coordinates are relative to the cell, so the glyph rectangle is built at
                // the origin; a click elsewhere in the cell only selects the row.
                if (!Glyph(new Rectangle(0, 0, grid.Columns[0].Width, grid.Rows[e.RowIndex].Height)).Contains(e.X, e.Y)) return;
                // Whether Shift is held is passed along with the row index and the visible list.
                selection.Toggle(visible, e.RowIndex, (ModifierKeys & Keys.Shift) != 0);
                UpdateChecks();
            };
            grid.ColumnHeaderMouseClick += (sender, e) =>
            {
                if (e.ColumnIndex <= 0 || busy) return;
                var value = grid.Columns[e.ColumnIndex].HeaderText;
                // Clicking the current sort header flips the direction, and clicking another
                // header sorts it ascending: with "Old name" ascending, a click on it gives
                // descending, another click gives ascending, and a click on "State" gives State
                // ascending.
                descending = value == sort && !descending;
                sort = value;
                Filter(false);
            };
            grid.CellToolTipTextNeeded += (sender, e) =>
            {
                if (e.RowIndex >= 0 && e.RowIndex < visible.Count) e.ToolTipText = Details(visible[e.RowIndex]);
            };
            grid.KeyDown += (sender, e) =>
            {
                // The key is consumed even when nothing changes, so Space never reaches the grid's
                // own handling.
                if (e.KeyCode != Keys.Space || e.Control || e.Alt) return;
                e.Handled = true;
                e.SuppressKeyPress = true;
                if (busy || !validPreview) return;
                var selected = grid.SelectedRows.Cast<DataGridViewRow>()
                    .Where(r => r.Index >= 0 && r.Index < visible.Count)
                    .Select(r => visible[r.Index])
                    .Where(r => r.CanCheck).ToList();
                // If any selected checkable row is unchecked, all of them are passed with true;
                // when every one is already checked, false is passed instead.
                selection.All(selected, selected.Any(r => !selection.Checked.Contains(r.Key)));
                UpdateChecks();
            };
            root.Controls.Add(grid, 0, 5);
            status.Dock = DockStyle.Fill;
            status.TextAlign = ContentAlignment.MiddleLeft;
            status.AutoEllipsis = true;
            root.Controls.Add(status, 0, 6);
            root.Controls.Add(EqualRow(apply, select), 0, 7);
            root.Location = new Point(1, 48);
            root.Size = new Size(ClientSize.Width - 2, ClientSize.Height - 48 - 2);
            root.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(root);
            root.BringToFront();
            Layout += (sender, e) =>
            {
                // Keeps the root panel below the header with side and bottom margins equal to the
                // header's left edge; with the header at left 8 and bottom 56 in a 1200 by 800
                // client, the root gets (8, 56, 1184, 736).
                var bounds = Controls["__zentanorHeader"];
                if (bounds == null) return;
                var left = Math.Max(1, bounds.Left);
                var client = new Rectangle(left, bounds.Bottom, Math.Max(1, ClientSize.Width - left * 2), Math.Max(1, ClientSize.Height - bounds.Bottom - left));
                if (root.Bounds != client) root.Bounds = client;
            };

            find.Text = saved.Find;
            replacement.Text = saved.Replacement;
            matchCase.Checked = saved.MatchCase;
            wholeWord.Checked = saved.WholeWord;
            search.Click += (sender, e) => { if (SearchRequested != null) SearchRequested(); };
            apply.Click += (sender, e) => { if (ApplyRequested != null) ApplyRequested(); };
            cancel.Click += (sender, e) => { if (CancelRequested != null) CancelRequested(); };
            select.Click += (sender, e) => { if (SelectRequested != null) SelectRequested(); };
            close.Click += (sender, e) => Close();
            // Escape acts as Close, which still passes through the FormClosing busy check.
            CancelButton = close;
            // Changes to the find text, scope or match options make the shown matches stale, so
            // the preview is cleared.
            find.TextChanged += (sender, e) => InvalidatePreview();
            scope.SelectedIndexChanged += (sender, e) => InvalidatePreview();
            foreach (var box in new[] { matchCase, wholeWord }) box.CheckedChanged += (sender, e) => InvalidatePreview();
            // A replacement edit keeps the matches and only recomputes proposed names, using the
            // search snapshot with the new replacement text.
            replacement.TextChanged += (sender, e) =>
            {
                if (!validPreview || snapshot == null) return;
                var replacement = snapshot.Copy();
                replacement.Replacement = this.replacement.Text;
                var literal = new LiteralReplacement(replacement);
                // Only rows whose Status is "Preview" get a new proposed name; other rows keep
                // their current values.
                foreach (var row in rows.Where(r => r.Status == "Preview")) row.Proposed = literal.Replace(row.Old);
                // When sorted by new name the order can change, so the list is rebuilt; otherwise
                // only eligibility, the New name column and the counts are refreshed.
                if (sort == "New name") Filter(false);
                else
                {
                    RecountEligibility();
                    grid.InvalidateColumn(5);
                    UpdateChecks();
                }
            };
            // Group and category changes also repopulate the facets below them; a name-kind change
            // only refilters.
            group.SelectedIndexChanged += (sender, e) => { if (!loading) Filter(true); };
            category.SelectedIndexChanged += (sender, e) => { if (!loading) Filter(true); };
            nameKind.SelectedIndexChanged += (sender, e) => { if (!loading) Filter(false); };
            all.GlyphClicked = delegate
            {
                if (busy || !validPreview) return;
                // Checks every eligible visible row when fewer than all are checked, else clears
                // them; with 3 of 5 checked a click checks all 5.
                selection.All(visible, selection.Checked.Count < eligibleCount);
                UpdateChecks();
            };
            FormClosing += (sender, e) =>
            {
                // While busy, closing is refused and turned into a cancel request; the form closes
                // only once the owner calls SetBusy(false).
                if (!busy) return;
                e.Cancel = true;
                if (CancelRequested != null) CancelRequested();
                SetStatus("Cancelling. Completed rename batches are retained; close after the operation stops.");
            };
            DisableLabelMnemonics(this);
            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.UseMonochromeText(this);
            // SetBusy(false) sets the starting enabled state of every input and button.
            SetBusy(false);
            UpdateChecks();
        }

        /// <summary>
        /// Builds an owner-drawn drop-down list so items use the panel colours; item height follows
        /// the font plus 8 pixels of padding.
        /// </summary>
        static ComboBox Combo()
        {
            var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DrawMode = DrawMode.OwnerDrawFixed };
            box.FontChanged += delegate { box.ItemHeight = box.Font.Height + 8; };
            box.DrawItem += (sender, e) =>
            {
                using (var background = new SolidBrush(ZalnetraUi.InputBackground)) e.Graphics.FillRectangle(background, e.Bounds);
                // Index -1 draws the edit portion, which shows the box's current text.
                string value = e.Index >= 0 && e.Index < box.Items.Count ? Convert.ToString(box.Items[e.Index]) : box.Text;
                TextRenderer.DrawText(e.Graphics, value, box.Font, new Rectangle(e.Bounds.X + 4, e.Bounds.Y, Math.Max(1, e.Bounds.Width - 8), e.Bounds.Height),
                    ZalnetraUi.TextPrimary, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                if ((e.State & DrawItemState.Focus) != 0) e.DrawFocusRectangle();
            };
            return box;
        }

        void AddColumn(string name, string title, int width, int minimum)
        {
            // Titled columns use programmatic sort mode, so a header click sorts only through the
            // handler above; the untitled checkbox column is not sortable.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = title, Width = width, MinimumWidth = minimum, AutoSizeMode = DataGridViewAutoSizeColumnMode.None, SortMode = title == "" ? DataGridViewColumnSortMode.NotSortable : DataGridViewColumnSortMode.Programmatic });
        }

        /// <summary>
        /// Known saved columns come first in their saved order, then any missing defaults, all
        /// placed after the checkbox column at display index 0; saved ["Reason", "Old", "Bogus"]
        /// gives Reason, Old, New, State, Category, Kind, Context.
        /// </summary>
        void RestoreColumns(FindSettings saved)
        {
            var defaults = new[] { "Old", "New", "State", "Reason", "Category", "Kind", "Context" };
            var order = (saved.ColumnOrder ?? new string[0]).Where(n => defaults.Contains(n)).Concat(defaults).Distinct().ToArray();
            for (int i = 0; i < order.Length; i++) grid.Columns[order[i]].DisplayIndex = i + 1;
            if (saved.ColumnOrder == null || saved.ColumnWidths == null) return;
            // Widths pair with ColumnOrder by index and are clamped between the column minimum and
            // 2048; unknown names and "Checked" keep their widths.
            for (int i = 0; i < Math.Min(saved.ColumnOrder.Length, saved.ColumnWidths.Length); i++)
            {
                var name = saved.ColumnOrder[i];
                if (!defaults.Contains(name)) continue;
                var column = grid.Columns[name];
                column.Width = Math.Max(column.MinimumWidth, Math.Min(2048, saved.ColumnWidths[i]));
            }
        }

        /// <summary>
        /// Maps a grid column index to a row value; Filter also sorts by it, so display and sort
        /// order agree.
        /// </summary>
        static string Cell(FindRow row, int column)
        {
            switch (column)
            {
                case 0: return "";
                case 1: return row.Category;
                case 2: return row.NameKind;
                case 3: return row.Owner;
                case 4: return row.Old;
                case 5: return row.Proposed;
                case 6: return row.Status;
                // Line breaks in the reason are turned into spaces so the text fits a single grid
                // line.
                default: return (row.Reason ?? "").Replace("\r", " ").Replace("\n", " ");
            }
        }

        static string Details(FindRow row)
        {
            return row.Group + " / " + row.Category + Environment.NewLine + row.NameKind + " | " + row.Owner + Environment.NewLine +
                row.Old + " → " + row.Proposed + Environment.NewLine + row.Location + Environment.NewLine + row.Reason;
        }

        internal static Rectangle Glyph(Rectangle cell)
        {
            // Centres a 16 by 16 box in the cell; a 32 by 32 cell at the origin gives (8, 8, 16,
            // 16).
            return new Rectangle(cell.Left + (cell.Width - 16) / 2, cell.Top + (cell.Height - 16) / 2, 16, 16);
        }

        internal FindSettings Settings()
        {
            // Starts from the remembered preferences, including the facet choices, and overlays
            // the live control values.
            var value = preferences.Copy();
            value.Find = find.Text;
            value.Replacement = replacement.Text;
            value.Scope = Convert.ToString(scope.SelectedItem);
            value.MatchCase = matchCase.Checked;
            value.WholeWord = wholeWord.Checked;
            value.Sort = sort;
            value.SortDescending = descending;
            var columns = grid.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex).ToArray();
            value.ColumnOrder = columns.Select(c => c.Name).ToArray();
            const double gridScale = 32d;
            // Widths are stored relative to the checkbox column at 32 units: with column 0 at 32
            // pixels a 240-pixel column stores 240, and with column 0 at 64 pixels a 480-pixel
            // column also stores 240.
            value.ColumnWidths = columns.Select(c => (int)Math.Round(c.Width / (grid.Columns[0].Width / gridScale))).ToArray();
            return value;
        }

        /// <summary>
        /// Only rows that are visible, checked and still checkable are returned, so stale or
        /// filtered-out keys never reach the rename.
        /// </summary>
        internal List<FindRow> CheckedRows() { return visible.Where(r => selection.Checked.Contains(r.Key) && r.CanCheck).ToList(); }

        internal List<FindRow> OwnerRows()
        {
            var checkedRows = CheckedRows();
            // With nothing checked, the rows highlighted in the grid are used instead, which works
            // even when the preview is stale.
            if (checkedRows.Count > 0) return checkedRows;
            return grid.SelectedRows.Cast<DataGridViewRow>().Where(r => r.Index >= 0 && r.Index < visible.Count).Select(r => visible[r.Index]).ToList();
        }

        static void Populate(ComboBox box, string allText, IEnumerable<string> choices, string wanted)
        {
            box.Items.Clear();
            box.Items.Add(allText);
            // The "all" entry stays first; empty values are dropped and the rest are deduplicated
            // and sorted case-insensitively.
            box.Items.AddRange(choices.Where(x => !string.IsNullOrEmpty(x)).Distinct().OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).Cast<object>().ToArray());
            box.SelectedIndex = 0;
            // Setting the selection raises SelectedIndexChanged, which is why callers set
            // `loading` around this call.
            if (box.Items.Contains(wanted)) box.SelectedItem = wanted;
        }

        internal void SetRows(List<FindRow> value, FindSettings query)
        {
            var literal = new LiteralReplacement(query);
            // Incoming rows are kept only if they can be previewed and their old name matches the
            // query.
            rows = value.Where(r => r.CanPreview && literal.Matches(r.Old)).ToList();
            snapshot = query.Copy();
            validPreview = true;
            selection.Checked.Clear();
            loading = true;
            // The facets are filled in cascade, each from the rows left by the one above it,
            // restoring the remembered choice when it still exists.
            Populate(group, "All groups", rows.Select(r => r.Group), preferences.Group);
            Populate(category, "All categories", InGroup().Select(r => r.Category), preferences.Category);
            Populate(nameKind, "All name kinds", InCategory().Select(r => r.NameKind), preferences.NameKind);
            loading = false;
            Filter(false);
        }

        IEnumerable<FindRow> InGroup()
        {
            // Index 0 is the "All groups" entry, so it and no selection both mean no filter.
            return group.SelectedIndex <= 0 ? rows : rows.Where(r => r.Group == Convert.ToString(group.SelectedItem));
        }

        IEnumerable<FindRow> InCategory()
        {
            return category.SelectedIndex <= 0 ? InGroup() : InGroup().Where(r => r.Category == Convert.ToString(category.SelectedItem));
        }

        void Filter(bool updateFacets)
        {
            if (updateFacets)
            {
                // The lower facets are rebuilt from the new group or category, keeping their
                // current choices when those values still occur.
                loading = true;
                var wantedCategory = Convert.ToString(category.SelectedItem);
                var wantedKind = Convert.ToString(nameKind.SelectedItem);
                Populate(category, "All categories", InGroup().Select(r => r.Category), wantedCategory);
                Populate(nameKind, "All name kinds", InCategory().Select(r => r.NameKind), wantedKind);
                loading = false;
            }
            var query = nameKind.SelectedIndex <= 0 ? InCategory() : InCategory().Where(r => r.NameKind == Convert.ToString(nameKind.SelectedItem));
            var column = 4;
            // The sort column is found by header text; if none matches, or it is the untitled
            // checkbox column, the old-name column at index 4 is used.
            foreach (DataGridViewColumn item in grid.Columns) if (item.HeaderText == sort) column = item.Index;
            if (column == 0) column = 4;
            sort = grid.Columns[column].HeaderText;
            // Ties are broken by row key in ordinal order, so rows with equal values keep a steady
            // order between refreshes.
            visible = (descending ? query.OrderByDescending(r => Cell(r, column), StringComparer.CurrentCultureIgnoreCase) : query.OrderBy(r => Cell(r, column), StringComparer.CurrentCultureIgnoreCase)).ThenBy(r => r.Key, StringComparer.Ordinal).ToList();
            var shown = new HashSet<string>(visible.Select(r => r.Key));
            // Checks on rows that are no longer shown are dropped, so hidden rows cannot be
            // renamed.
            selection.Checked.RemoveWhere(key => !shown.Contains(key));
            selection.ResetAnchor();
            preferences.Group = Convert.ToString(group.SelectedItem);
            preferences.Category = Convert.ToString(category.SelectedItem);
            preferences.NameKind = Convert.ToString(nameKind.SelectedItem);
            foreach (DataGridViewColumn item in grid.Columns) item.HeaderCell.SortGlyphDirection = item.Index == column ? (descending ? SortOrder.Descending : SortOrder.Ascending) : SortOrder.None;
            // RowCount is set only after `visible` is replaced, so the virtual grid asks for rows
            // that exist.
            grid.RowCount = visible.Count;
            grid.ClearSelection();
            RecountEligibility();
            grid.Invalidate();
            UpdateChecks();
        }

        /// <summary>
        /// Besides counting, unchecks any row whose CanCheck has turned false, keeping the checked
        /// count no higher than the eligible count.
        /// </summary>
        void RecountEligibility()
        {
            eligibleCount = 0;
            foreach (var row in visible)
            {
                if (row.CanCheck) eligibleCount++;
                else selection.Checked.Remove(row.Key);
            }
        }

        internal void InvalidatePreview()
        {
            // Ignored while busy so an operation in progress keeps its rows and checks.
            if (busy) return;
            validPreview = false;
            eligibleCount = 0;
            selection.Checked.Clear();
            selection.ResetAnchor();
            rows.Clear();
            visible.Clear();
            grid.RowCount = 0;
            grid.Invalidate();
            SetStatus("Search again to preview matching names.");
            UpdateChecks();
        }

        /// <summary>
        /// Redraws the grid; eligibility and counts are refreshed only when not busy.
        /// </summary>
        internal void RefreshRows()
        {
            grid.Invalidate();
            if (!busy)
            {
                RecountEligibility();
                UpdateChecks();
            }
        }

        internal void FinishApply()
        {
            // Rows stay listed, but with the preview invalid they cannot be checked again until a
            // new search.
            validPreview = false;
            eligibleCount = 0;
            selection.Checked.Clear();
            grid.Invalidate();
            UpdateChecks();
        }

        internal void SetBusy(bool value)
        {
            busy = value;
            // Close stays enabled; while busy its click goes through FormClosing, which turns it
            // into a cancel request.
            foreach (var control in new Control[] { find, replacement, scope, matchCase, wholeWord, group, category, nameKind, all, grid, search }) control.Enabled = !value;
            cancel.Enabled = value;
            UpdateChecks();
        }

        internal void SetStatus(string text) { status.Text = text; }

        internal void ShowApplyStage(string text)
        {
            status.Text = text;
            // Update repaints the label right away instead of waiting for the next paint message.
            status.Update();
        }

        void UpdateChecks()
        {
            // A stale preview counts as zero checked, whatever keys the selection still holds.
            int count = validPreview ? selection.Checked.Count : 0;
            // With 2 of 5 eligible rows checked the box shows Indeterminate; none checked shows
            // Unchecked, even when nothing is eligible.
            all.CheckState = count == 0 ? CheckState.Unchecked : count == eligibleCount ? CheckState.Checked : CheckState.Indeterminate;
            this.count.Text = count + " checked | " + visible.Count + " visible | " + rows.Count + " matching names";
            apply.Text = "Rename checked (" + count + ")";
            all.Enabled = !busy && validPreview;
            apply.Enabled = !busy && validPreview && count > 0;
            // Select owners needs only visible rows, not a valid preview, because OwnerRows can
            // fall back to highlighted rows.
            select.Enabled = !busy && visible.Count > 0;
            grid.InvalidateColumn(0);
        }

        /// <summary>
        /// Walks the whole control tree so an ampersand in any caption or status text shows as
        /// itself instead of underlining the next letter.
        /// </summary>
        static void DisableLabelMnemonics(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                var label = control as Label;
                if (label != null) label.UseMnemonic = false;
                DisableLabelMnemonics(control);
            }
        }

        static Label Caption(string text)
        {
            return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty };
        }

        /// <summary>
        /// Wraps the input in a panel that stretches it to full width and centres it vertically,
        /// laying out again whenever the input resizes.
        /// </summary>
        static Control Input(Control input)
        {
            var panel = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 4) };
            input.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            panel.Controls.Add(input);
            panel.Layout += (sender, e) =>
            {
                input.Left = 0;
                input.Width = Math.Max(1, panel.ClientSize.Width);
                input.Top = Math.Max(0, (panel.ClientSize.Height - input.Height) / 2);
            };
            input.SizeChanged += (sender, e) => panel.PerformLayout();
            return panel;
        }

        /// <summary>
        /// Stacks a 24-pixel caption above the wrapped input.
        /// </summary>
        static Control Labeled(string text, Control input)
        {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, ColumnCount = 1, RowCount = 2 };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.Controls.Add(Caption(text), 0, 0);
            panel.Controls.Add(Input(input), 0, 1);
            return panel;
        }

        /// <summary>
        /// Puts the glyph checkbox in a 32-pixel column with its caption filling the rest.
        /// </summary>
        static Control Option(FindGlyphCheckBox box, string text)
        {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 32));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            box.Dock = DockStyle.Fill;
            box.Margin = Padding.Empty;
            panel.Controls.Add(box, 0, 0);
            panel.Controls.Add(Caption(text), 1, 0);
            return panel;
        }

        static TableLayoutPanel EqualRow(params Control[] controls)
        {
            // Each control gets a column, with 8-pixel gap columns between them and one trailing
            // column to take any leftover width.
            var row = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, ColumnCount = controls.Length * 2, RowCount = 1 };
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            for (int i = 0; i < controls.Length; i++)
            {
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / controls.Length));
                if (i + 1 < controls.Length) row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8));
                controls[i].Dock = DockStyle.Fill;
                controls[i].Margin = new Padding(0, 4, 0, 4);
                row.Controls.Add(controls[i], i * 2, 0);
            }
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Changing the column styles inside Layout raises Layout again; the flag stops that
            // nested pass.
            bool arranging = false;
            row.Layout += (sender, e) =>
            {
                if (arranging) return;
                arranging = true;
                try
                {
                    // Column 1 is the first gap column; one control has no gaps.
                    int gap = controls.Length > 1 ? (int)row.ColumnStyles[1].Width : 0;
                    // Width 600 with three controls gives (600 - 2 × 8) / 3 = 194 pixels each, and
                    // the 2 leftover pixels fall to the trailing column.
                    int each = Math.Max(1, (row.ClientSize.Width - gap * (controls.Length - 1)) / controls.Length);
                    for (int i = 0; i < controls.Length; i++)
                    {
                        row.ColumnStyles[i * 2].SizeType = SizeType.Absolute;
                        row.ColumnStyles[i * 2].Width = each;
                    }
                }
                finally { arranging = false; }
            };
            return row;
        }
    }
}
