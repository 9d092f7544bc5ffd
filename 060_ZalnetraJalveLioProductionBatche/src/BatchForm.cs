/*
 * Shows a register of production batches in a virtual-mode grid whose rows expand from batch to
 * group to piece, and hands user actions to the BatchSession it was given. The session sends data
 * and state back through ShowRegister, Status, Busy, ShowFields, OpenSettings and CloseSettings.
 * ShowRegister builds BatchTable objects, RebuildRows flattens them into the rows list, and
 * ReadCell serves each grid cell from that list by index. The sets of open batches and open groups
 * persist across refreshes, so expansion is kept when data is reloaded. While busy is set,
 * commands, issue toggling and the row menu action are held back, and the settings panel takes the
 * main table's place in the shell while it is open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Zalnetra.JalveLio.ProductionBatches
{
    sealed class BatchForm : Form
    {
        /// <summary>
        /// Fixed grid columns are 0 number, 1 tree label, 2 date, 3 quantity and 4 issued checkbox.
        /// Configured field columns begin at index 5, so grid column i shows columns[i -
        /// FieldsStart].
        /// </summary>
        const int QuantityColumn = 3;
        const int IssueColumn = 4;
        const int FieldsStart = 5;
        readonly BatchSession session;
        readonly BatchCategory[] categories;
        readonly TableLayoutPanel shell, main;
        readonly Label title, status;
        readonly Button add, edit, refresh, setup, code, batchInfo;
        readonly DataGridView grid;
        readonly ContextMenuStrip rowMenu, infoMenu;
        readonly ToolStripMenuItem selectInRevit;
        /// <summary>
        /// Batch sequences whose rows are expanded. Expand toggles them, and RebuildRows and
        /// RowLabel read them.
        /// </summary>
        readonly HashSet<int> openBatches = new HashSet<int>();
        /// <summary>
        /// Expanded groups are keyed by batch sequence plus group key, so the same group key under
        /// two batches opens independently.
        /// </summary>
        readonly HashSet<Tuple<int, string>> openGroups = new HashSet<Tuple<int, string>>();
        /// <summary>
        /// Flattened display order. A grid row index equals its index here, which ReadCell,
        /// PaintIssue, ClickCell and CurrentRow all rely on.
        /// </summary>
        readonly List<VisibleRow> rows = new List<VisibleRow>();
        BatchTable[] tables = new BatchTable[0];
        BatchField[] columns = new BatchField[0];
        /// <summary>
        /// Assigned by ShowRegister. ReadCell only reads it for rows, and rows exist only after
        /// ShowRegister has run.
        /// </summary>
        Dictionary<string, BatchNumericFormat> columnFormats;
        BatchSettingsPanel settings;
        /// <summary>
        /// Set through Busy. It gates clicks, keys, the row menu action and the checkbox paint
        /// state.
        /// </summary>
        bool busy;
        string projectTitle = "";

        /// <summary>
        /// Shell row 0 holds the title and row 2 holds either main or the settings panel. Main row
        /// 0 holds the action buttons, row 2 the grid and row 4 the status note.
        /// </summary>
        internal BatchForm(BatchSession session, BatchCategory[] categories)
        {
            this.session = session;
            this.categories = categories;
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96f, 96f);
            ClientSize = new Size(1056, 640);
            StartPosition = FormStartPosition.CenterParent;
            Rocks.ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(this, "Production Batches", true);

            shell = BatchLayout.Table(1, 3); shell.SetBounds(28, 28, 1000, 584);
            shell.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            shell.Dock = DockStyle.None; shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            BatchLayout.Heights(shell, 28, 8, 0);
            title = BatchLayout.Label("Batch register", true);
            shell.Controls.Add(title, 0, 0);
            main = BatchLayout.Table(1, 5); main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            BatchLayout.Heights(main, 36, 8, 0, 8, 36);
            TableLayoutPanel actions = BatchLayout.ActionRow("New Batch", "Edit Batch", "Code Pieces", "Batch Info", "Refresh", "Settings");
            // Buttons are taken by position, so this order must match the labels passed to
            // ActionRow.
            add = (Button)actions.Controls[0]; edit = (Button)actions.Controls[1]; code = (Button)actions.Controls[2];
            batchInfo = (Button)actions.Controls[3]; refresh = (Button)actions.Controls[4]; setup = (Button)actions.Controls[5];
            // Edit and Code need a selected row, so they start disabled until SelectionChanged or
            // RebuildRows enables them.
            edit.Enabled = code.Enabled = false;
            main.Controls.Add(actions, 0, 0);
            // In VirtualMode the cells store no values; the grid asks ReadCell for each visible
            // cell, so RowCount alone sizes the table.
            grid = new BatchGrid
            {
                Name = "ProductionBatchTable", Dock = DockStyle.Fill, Margin = Padding.Empty, ReadOnly = true,
                VirtualMode = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                RowHeadersVisible = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoGenerateColumns = false, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ScrollBars = ScrollBars.Both, EnableHeadersVisualStyles = false,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None
            };
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(4, 6, 4, 6);
            grid.RowTemplate.Height = 32;
            Panel gridHost = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            gridHost.Controls.Add(grid);
            main.Controls.Add(gridHost, 0, 2);
            status = BatchLayout.Label("", false); Rocks.ArrayFamilyByPath.ZalnetraUi.StyleNote(status);
            main.Controls.Add(status, 0, 4);
            shell.Controls.Add(main, 0, 2); Controls.Add(shell); Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);
            ApplyGridColors();
            rowMenu = new ContextMenuStrip
            {
                AutoSize = true,
                Font = grid.Font,
                ShowImageMargin = false,
                BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.PanelBackground,
                ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary
            };
            selectInRevit = new ToolStripMenuItem("Select in Revit")
            {
                ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary
            };
            // The right-click handler stores the target row in Tag. Clearing it here stops a later
            // click from acting on a stale row.
            selectInRevit.Click += delegate
            {
                VisibleRow target = selectInRevit.Tag as VisibleRow;
                selectInRevit.Tag = null;
                if (!busy && target != null) session.SelectPieces(target.PieceIds());
            };
            rowMenu.Items.Add(selectInRevit);
            infoMenu = new ContextMenuStrip
            {
                Font = grid.Font,
                ShowImageMargin = false,
                BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.PanelBackground,
                ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary
            };
            ToolStripMenuItem exportItem = new ToolStripMenuItem("Export Batch Info")
            {
                ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary
            };
            ToolStripMenuItem importItem = new ToolStripMenuItem("Import Batch Info")
            {
                ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary
            };
            // Exports the selected row's batch, or passes null when no row is selected.
            exportItem.Click += delegate
            {
                VisibleRow row = CurrentRow();
                session.ExportBatchInfo(row == null ? null : row.Table.Batch);
            };
            importItem.Click += delegate { session.ImportBatchInfo(); };
            infoMenu.Items.Add(exportItem);
            infoMenu.Items.Add(importItem);
            // Opens the export/import menu directly below the button.
            batchInfo.Click += delegate { infoMenu.Show(batchInfo, new Point(0, batchInfo.Height)); };
            // The context menus are not in the Controls tree, so they are disposed together with
            // the form.
            Disposed += delegate { rowMenu.Dispose(); infoMenu.Dispose(); };
            // The shell's bounds are saved before the footer is added and restored afterwards,
            // keeping the shell where it was placed. The footer is then brought in front.
            Rectangle finalBounds = shell.Bounds;
            Rocks.ArrayFamilyByPath.ZalnetraUi.AddVersionFooter(this, new Rocks.ArrayFamilyByPath.ToolReleaseInfo(
                "Production Batches", "0.1.4", new[]
                {
                    new Rocks.ArrayFamilyByPath.ToolRelease("0.1.4", new DateTime(2026, 11, 24),
                        new[] { "Export a batch from a source project, compare in the current model, and approve an update to the issued register." }),
                    new Rocks.ArrayFamilyByPath.ToolRelease("0.1.3", new DateTime(2026, 11, 24),
                        new[] { "Configure and review fabrication codes, reuse recorded types, and reopen the tool without rescanning an unchanged model." }),
                    new Rocks.ArrayFamilyByPath.ToolRelease("0.1.2", new DateTime(2026, 11, 24),
                        new[] { "Use one batch number, read wrapped column headings, format numeric columns, and select a piece, group or batch in Revit from the table." }),
                    new Rocks.ArrayFamilyByPath.ToolRelease("0.1.1", new DateTime(2026, 11, 24),
                        new[] { "Search inside parameter names, keep parameter lists and settings for each project on this device, and display each piece's Revit Unique ID." }),
                    new Rocks.ArrayFamilyByPath.ToolRelease("0.1.0", new DateTime(2026, 11, 24),
                        new[] { "Register production batches and retain the issued piece list in the project." })
                }));
            shell.Bounds = finalBounds; Controls["versionFooter"].BringToFront();
            Rocks.ArrayFamilyByPath.ZalnetraUi.EnableResponsiveForm(this, new Size(816, 612));
            shell.BackColor = main.BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.WindowBackground;
            add.Click += delegate { EditBatch(null); };
            edit.Click += delegate { VisibleRow row = CurrentRow(); if (row != null) EditBatch(row.Table.Batch); };
            code.Click += delegate { VisibleRow row = CurrentRow(); if (row != null) session.OpenCoding(row.Table.Batch.Sequence); };
            refresh.Click += delegate { session.Refresh(); };
            setup.Click += delegate { session.OpenSettings(); };
            grid.CellValueNeeded += ReadCell;
            grid.CellPainting += PaintIssue;
            grid.CellMouseClick += ClickCell;
            grid.KeyDown += GridKeyDown;
            // Resizing a fixed-width column can change how its header wraps. A fill column is
            // always measured at its minimum width, so its resizes are ignored here.
            grid.ColumnWidthChanged += delegate(object sender, DataGridViewColumnEventArgs args)
            {
                if (args.Column.AutoSizeMode != DataGridViewAutoSizeColumnMode.Fill) FitColumnHeaders();
            };
            grid.ColumnHeadersDefaultCellStyleChanged += delegate { FitColumnHeaders(); };
            // Keeps Edit/Code availability and the status line in step with the selection. A row's
            // status replaces the status text only when it is non-empty.
            grid.SelectionChanged += delegate
            {
                edit.Enabled = code.Enabled = !busy && CurrentRow() != null;
                VisibleRow row = CurrentRow(); if (!busy && row != null && row.Table.Status.Length > 0) Status(row.Table.Status);
            };
            // Creates only the five fixed columns until ShowRegister supplies fields.
            SetColumns(new BatchField[0]); ResumeLayout(true);
        }

        /// <summary>
        /// The value also becomes the title text, and CloseSettings restores it from projectTitle.
        /// </summary>
        internal string ProjectTitle { set { projectTitle = title.Text = value; } }
        /// <summary>
        /// Replaces every table with batches from the register, ordered by sequence, then rebuilds
        /// the columns when needed and the rows, and picks a status message.
        /// </summary>
        internal void ShowRegister(BatchRegister book, Dictionary<string, List<BatchPiece>> live, string message)
        {
            columnFormats = book.Settings.ColumnFormats;
            tables = book.Batches.OrderBy(b => b.Sequence).Select(b =>
            {
                List<BatchPiece> pieces;
                // If live is null, no pieces were read and the table gets null. If the batch is in
                // the map, its list is copied. If it is missing from a non-null map, the table
                // gets EmptyPieces.
                BatchPiece[] current = live == null ? null : live.TryGetValue(b.Number, out pieces) ? pieces.ToArray() : BatchRegister.EmptyPieces;
                return new BatchTable(b, book.Settings, current);
            }).ToArray();
            // Configured columns come first, followed by any extra keys from the tables, and the
            // first occurrence of a key wins. For example, settings A,B plus table columns B,C
            // give A,B,C.
            BatchField[] wanted = book.Settings.Columns.Concat(tables.SelectMany(t => t.Columns)).GroupBy(c => c.Key).Select(g => g.First()).ToArray();
            // SetColumns clears the grid, so it runs only when the key/label sequence changes. The
            // NUL separator keeps a key and a label from running together.
            if (!wanted.Select(f => f.Key + "\0" + f.Label).SequenceEqual(columns.Select(f => f.Key + "\0" + f.Label))) SetColumns(wanted);
            RebuildRows();
            VisibleRow visible = CurrentRow();
            // Priority is the explicit message, then the selected row's status, then a prompt for
            // an empty register, then a ready note when pieces were not read but settings are
            // configured. Otherwise it shows counts such as "3 batches · 1 issued".
            Status(message ?? (visible != null && visible.Table.Status.Length > 0 ? visible.Table.Status : tables.Length == 0 ? "Use New Batch to enter the first batch number." :
                live == null && book.Settings.Configured ? "Ready to read current pieces." : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    "{0:N0} batches · {1:N0} issued", tables.Length, tables.Count(t => t.Batch.Issued))));
        }

        /// <summary>
        /// Only one settings panel can be open, and a second call is ignored. Main is hidden and
        /// removed so the panel takes its cell, and it stays referenced for CloseSettings to put
        /// back.
        /// </summary>
        internal void OpenSettings(BatchSettings selected)
        {
            if (settings != null) return;
            settings = new BatchSettingsPanel(categories, selected, session.Discover, session.SaveSettings, CloseSettings);
            main.Visible = false; shell.Controls.Remove(main); shell.Controls.Add(settings, 0, 2); title.Text = "Batch Settings";
            Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(settings); settings.LoadFields(false);
        }

        /// <summary>
        /// The field is cleared before disposal so a repeated call returns early. Main returns to
        /// the same cell, and the title goes back to the project name.
        /// </summary>
        internal void CloseSettings()
        {
            if (settings == null) return;
            BatchSettingsPanel old = settings; settings = null; shell.Controls.Remove(old); old.Dispose();
            shell.Controls.Add(main, 0, 2); main.Visible = true; title.Text = projectTitle;
        }

        /// <summary>
        /// Ignored when no settings panel is open.
        /// </summary>
        internal void ShowFields(BatchField[] fields, bool cached) { if (settings != null) settings.ShowFields(fields, cached); }
        /// <summary>
        /// Messages go to the settings panel while it is open, otherwise to the note under the
        /// grid.
        /// </summary>
        internal void Status(string message) { if (settings != null) settings.Status(message); else status.Text = message; }

        /// <summary>
        /// Disables commands while work runs, and Edit and Code also need a selection. The issue
        /// column is invalidated so checkboxes repaint in their disabled or normal state.
        /// </summary>
        internal void Busy(bool value, string message = null)
        {
            busy = value; add.Enabled = refresh.Enabled = setup.Enabled = batchInfo.Enabled = !value;
            edit.Enabled = code.Enabled = !value && CurrentRow() != null;
            if (settings != null) settings.Busy(value);
            if (message != null) Status(message);
            grid.InvalidateColumn(IssueColumn);
        }

        /// <summary>
        /// A null batch means a new one, saved with sequence 0. Otherwise the existing sequence is
        /// passed so the session updates that batch. Cancel saves nothing.
        /// </summary>
        void EditBatch(ProductionBatch batch)
        {
            using (BatchEditor editor = new BatchEditor(batch, false))
                if (editor.ShowDialog(this) == DialogResult.OK)
                    session.SaveBatch(batch == null ? 0 : batch.Sequence, editor.BatchNumber, editor.BatchDate);
        }

        /// <summary>
        /// RowCount is reset before the columns are cleared so no virtual rows outlive the old
        /// columns. RebuildRows sets the row count again.
        /// </summary>
        void SetColumns(BatchField[] fields)
        {
            columns = fields; grid.RowCount = 0; grid.Columns.Clear();
            AddColumn("No.", 52, DataGridViewContentAlignment.MiddleCenter);
            AddColumn("Batch / Group / Piece", 212, DataGridViewContentAlignment.MiddleLeft).AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            AddColumn("Date", 112, DataGridViewContentAlignment.MiddleCenter);
            AddColumn("Quantity", 96, DataGridViewContentAlignment.MiddleRight);
            AddColumn("Issued", 84, DataGridViewContentAlignment.MiddleCenter);
            // The unique-ID column is given 400 pixels, and every other field column gets 168.
            foreach (BatchField f in fields) AddColumn(f.Label, f.Key == BatchField.RevitUniqueId.Key ? 400 : 168,
                DataGridViewContentAlignment.MiddleLeft);
            FitColumnHeaders();
        }

        /// <summary>
        /// Sets the header height to fit the tallest wrapped header text. Each header is measured
        /// against its width minus horizontal padding. If the tallest header measures 28 px, the
        /// height is 28 + 12 padding + 2 = 42.
        /// </summary>
        void FitColumnHeaders()
        {
            DataGridViewCellStyle style = grid.ColumnHeadersDefaultCellStyle;
            Font font = style.Font ?? grid.Font;
            int requiredHeight = font.Height;
            foreach (DataGridViewColumn column in grid.Columns)
            {
                int width = column.AutoSizeMode == DataGridViewAutoSizeColumnMode.Fill ? column.MinimumWidth : column.Width;
                // Math.Max keeps the width at least 1 when the padding exceeds the column width.
                // Unbounded height lets WordBreak report the full wrapped height.
                Size size = new Size(Math.Max(1, width - style.Padding.Horizontal), int.MaxValue);
                Size actual = TextRenderer.MeasureText(column.HeaderText, font, size,
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                requiredHeight = Math.Max(requiredHeight, actual.Height);
            }
            int height = requiredHeight + style.Padding.Vertical + 2;
            if (grid.ColumnHeadersHeight != height) grid.ColumnHeadersHeight = height;
        }

        /// <summary>
        /// MinimumWidth equals the starting width, so a column cannot shrink below its default.
        /// Sorting is off because row order follows the batch/group/piece hierarchy.
        /// </summary>
        DataGridViewColumn AddColumn(string name, int width, DataGridViewContentAlignment alignment)
        {
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn
            { HeaderText = name, Width = width, MinimumWidth = width,
              SortMode = DataGridViewColumnSortMode.NotSortable,
              AutoSizeMode = DataGridViewAutoSizeColumnMode.None };
            column.DefaultCellStyle.Alignment = alignment; column.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
            grid.Columns.Add(column); return column;
        }

        void ApplyGridColors()
        {
            grid.BackgroundColor = grid.DefaultCellStyle.BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.InputBackground;
            grid.ForeColor = grid.DefaultCellStyle.ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary;
            grid.BorderStyle = BorderStyle.FixedSingle;
            grid.GridColor = Rocks.ArrayFamilyByPath.ZalnetraUi.Border;
            grid.DefaultCellStyle.SelectionBackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.RaisedBackground;
            grid.DefaultCellStyle.SelectionForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary;
            // Header selection colours match the normal ones, so headers do not change look when a
            // cell is selected.
            grid.ColumnHeadersDefaultCellStyle.BackColor = grid.ColumnHeadersDefaultCellStyle.SelectionBackColor =
                Rocks.ArrayFamilyByPath.ZalnetraUi.PanelBackground;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = grid.ColumnHeadersDefaultCellStyle.SelectionForeColor =
                Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary;
        }

        /// <summary>
        /// The selected row, its column and the scroll position are captured first. They are
        /// restored by Identity, because row indexes shift when branches open or close.
        /// </summary>
        void RebuildRows()
        {
            VisibleRow selected = CurrentRow(); int first = grid.FirstDisplayedScrollingRowIndex;
            int column = grid.CurrentCell == null ? 1 : grid.CurrentCell.ColumnIndex;
            rows.Clear();
            foreach (BatchTable table in tables)
            {
                rows.Add(new VisibleRow(table, null, null));
                // A collapsed batch contributes only its own row.
                if (!openBatches.Contains(table.Batch.Sequence)) continue;
                foreach (BatchGroup group in table.Groups())
                {
                    rows.Add(new VisibleRow(table, group, null));
                    if (openGroups.Contains(Tuple.Create(table.Batch.Sequence, group.Key)))
                        rows.AddRange(group.Pieces.Select(piece => new VisibleRow(table, group, piece)));
                }
            }
            // In virtual mode, RowCount is all the grid needs; cell values come from ReadCell.
            grid.RowCount = rows.Count;
            if (rows.Count > 0)
            {
                // The result is -1 when nothing was selected or the row no longer appears, for
                // example inside a collapsed group, and then no cell is set here.
                int restore = selected == null ? -1 : rows.FindIndex(r => r.Identity == selected.Identity);
                // The column is clamped in case the columns were rebuilt with fewer entries.
                if (restore >= 0) grid.CurrentCell = grid.Rows[restore].Cells[Math.Min(column, grid.ColumnCount - 1)];
                // The first visible row is restored only if that index still exists.
                if (first >= 0 && first < rows.Count) grid.FirstDisplayedScrollingRowIndex = first;
            }
            edit.Enabled = code.Enabled = !busy && CurrentRow() != null; grid.Invalidate();
        }

        /// <summary>
        /// Maps the grid's current cell to its VisibleRow, or null when there is no cell or its
        /// index is outside rows.
        /// </summary>
        VisibleRow CurrentRow()
        {
            DataGridViewCell cell = grid.CurrentCell;
            return cell == null || cell.RowIndex < 0 || cell.RowIndex >= rows.Count ? null : rows[cell.RowIndex];
        }

        /// <summary>
        /// Column 1 is the tree label for every row. Batch rows fill number, date and quantity;
        /// group rows fill quantity and field columns; piece rows fill field columns only.
        /// </summary>
        void ReadCell(object sender, DataGridViewCellValueEventArgs args)
        {
            if (args.RowIndex < 0 || args.RowIndex >= rows.Count) return;
            VisibleRow row = rows[args.RowIndex]; BatchTable table = row.Table;
            if (args.ColumnIndex == 1) { args.Value = RowLabel(row); return; }
            if (row.Group == null)
            {
                switch (args.ColumnIndex)
                {
                    case 0: args.Value = table.Batch.Sequence.ToString(System.Globalization.CultureInfo.CurrentCulture); break;
                    case 2: args.Value = table.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); break;
                    // Quantity stays blank while the table's piece count is unknown.
                    case QuantityColumn: args.Value = table.CountKnown ? table.Pieces.Length.ToString("N0") : ""; break;
                }
                return;
            }
            // Group rows show their piece count, and piece rows leave quantity empty.
            if (args.ColumnIndex == QuantityColumn && row.Piece == null)
                args.Value = row.Group.Pieces.Length.ToString("N0");
            if (args.ColumnIndex < FieldsStart) return;
            string key = columns[args.ColumnIndex - FieldsStart].Key;
            BatchNumericFormat numericFormat;
            // A key without a numeric format leaves numericFormat null, so piece values show as
            // plain text.
            columnFormats.TryGetValue(key, out numericFormat);
            // Group rows ask the group to display the key. Piece rows show the formatted value, or
            // an empty string when the piece has no value.
            if (row.Piece == null) args.Value = row.Group.Display(key, numericFormat);
            else { BatchValue v = row.Piece.Get(key); args.Value = numericFormat != null ? numericFormat.Display(v) : v == null ? "" : v.Text; }
        }

        /// <summary>
        /// Indentation shows depth: batches at the left, groups after four spaces and pieces after
        /// ten. ▸ marks collapsed and ▾ expanded, and a batch without pieces gets no arrow because
        /// Expand ignores it.
        /// </summary>
        string RowLabel(VisibleRow row)
        {
            int batch = row.Table.Batch.Sequence;
            if (row.Piece != null) return "          Element " + row.Piece.ElementId;
            if (row.Group != null) return (openGroups.Contains(Tuple.Create(batch, row.Group.Key)) ? "    ▾  " : "    ▸  ") + row.Group.Label;
            if (row.Table.Pieces.Length == 0) return "     " + row.Table.Number;
            return (openBatches.Contains(batch) ? "▾  " : "▸  ") + row.Table.Number;
        }

        void PaintIssue(object sender, DataGridViewCellPaintingEventArgs e)
        {
            // Only batch rows get a checkbox; group and piece rows keep default painting.
            if (e.ColumnIndex != IssueColumn || e.RowIndex < 0 || e.RowIndex >= rows.Count || rows[e.RowIndex].Group != null) return;
            // Paints the background and borders without the text, then draws a centred checkbox
            // glyph where the value would be.
            e.Paint(e.ClipBounds, e.PaintParts & ~DataGridViewPaintParts.ContentForeground);
            System.Windows.Forms.VisualStyles.CheckBoxState state = IssueState(rows[e.RowIndex]);
            Rectangle box = GlyphBounds(e.Graphics, e.CellBounds.Size, state);
            CheckBoxRenderer.DrawCheckBox(e.Graphics, new Point(e.CellBounds.Left + box.Left, e.CellBounds.Top + box.Top), state);
            e.Handled = true;
        }

        /// <summary>
        /// Centres the glyph in the cell. An 84×32 cell with a 13×13 glyph gives a box starting at
        /// (35, 9), because integer division drops the half pixel.
        /// </summary>
        static Rectangle GlyphBounds(Graphics graphics, Size cell, System.Windows.Forms.VisualStyles.CheckBoxState state)
        {
            Size glyph = CheckBoxRenderer.GetGlyphSize(graphics, state);
            return new Rectangle((cell.Width - glyph.Width) / 2, (cell.Height - glyph.Height) / 2, glyph.Width, glyph.Height);
        }

        /// <summary>
        /// Issued chooses checked or unchecked, and busy chooses the disabled variant.
        /// </summary>
        System.Windows.Forms.VisualStyles.CheckBoxState IssueState(VisibleRow row)
        {
            return row.Table.Batch.Issued
                ? busy ? System.Windows.Forms.VisualStyles.CheckBoxState.CheckedDisabled : System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal
                : busy ? System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedDisabled : System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal;
        }

        /// <summary>
        /// Right-click selects the cell and opens the row menu. Left-click on the label toggles
        /// expansion, and left-click inside a batch row's checkbox toggles issue unless busy.
        /// </summary>
        void ClickCell(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= rows.Count || e.ColumnIndex < 0) return;
            VisibleRow row = rows[e.RowIndex];
            if (e.Button == MouseButtons.Right)
            {
                grid.CurrentCell = grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
                selectInRevit.Tag = row;
                // The select item is disabled while busy and for batches with no pieces.
                selectInRevit.Enabled = !busy && row.Table.Pieces.Length > 0;
                rowMenu.Show(Cursor.Position);
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            if (e.ColumnIndex == 1) { Expand(row); return; }
            if (busy || e.ColumnIndex != IssueColumn || row.Group != null) return;
            using (Graphics graphics = grid.CreateGraphics())
            {
                // e.Location is relative to the cell, so hit-testing reuses GlyphBounds with the
                // cell's size. A click elsewhere in the cell does nothing.
                Size cellSize = new Size(grid.Columns[e.ColumnIndex].Width, grid.Rows[e.RowIndex].Height);
                if (GlyphBounds(graphics, cellSize, IssueState(row)).Contains(e.Location))
                    session.SetIssued(row.Table.Batch.Sequence, !row.Table.Batch.Issued);
            }
        }

        /// <summary>
        /// Enter or Space without modifiers on a batch row's issue column toggles issue, and on the
        /// label column it toggles expansion. Other columns return without marking the key handled.
        /// </summary>
        void GridKeyDown(object sender, KeyEventArgs e)
        {
            VisibleRow row = CurrentRow(); if (row == null || (e.KeyCode != Keys.Return && e.KeyCode != Keys.Space)) return;
            if (grid.CurrentCell.ColumnIndex == IssueColumn && !busy && row.Group == null && e.Modifiers == 0) session.SetIssued(row.Table.Batch.Sequence, !row.Table.Batch.Issued);
            else if (grid.CurrentCell.ColumnIndex == 1) Expand(row); else return;
            e.SuppressKeyPress = e.Handled = true;
        }

        /// <summary>
        /// HashSet.Add returns false when the entry is already present, and the entry is then
        /// removed, which makes each call a toggle. Piece rows and batches without pieces cannot
        /// expand.
        /// </summary>
        void Expand(VisibleRow row)
        {
            int sequence = row.Table.Batch.Sequence;
            if (row.Piece != null || row.Table.Pieces.Length == 0) return;
            if (row.Group == null)
            {
                if (!openBatches.Add(sequence)) openBatches.Remove(sequence);
            }
            else
            {
                Tuple<int, string> key = Tuple.Create(sequence, row.Group.Key);
                if (!openGroups.Add(key)) openGroups.Remove(key);
            }
            RebuildRows();
        }

        /// <summary>
        /// DoubleBuffered is protected on DataGridView, so a subclass sets it to reduce flicker
        /// during the owner-drawn repaints.
        /// </summary>
        sealed class BatchGrid : DataGridView
        {
            internal BatchGrid() { DoubleBuffered = true; }
        }

        /// <summary>
        /// One display row: Group and Piece are null for a batch row, Piece is null for a group
        /// row, and both are set for a piece row.
        /// </summary>
        internal sealed class VisibleRow
        {
            internal readonly BatchTable Table;
            internal readonly BatchGroup Group;
            internal readonly BatchPiece Piece;
            /// <summary>
            /// Key that stays stable across rebuilds. Batch 4 gives "4|", group "A" gives "4|A|",
            /// and piece "u1" gives "4|A|u1".
            /// </summary>
            internal string Identity
            {
                get
                {
                    return Table.Batch.Sequence + "|" + (Group == null ? "" : Group.Key + "|") +
                        (Piece == null ? "" : Piece.UniqueId);
                }
            }

            internal VisibleRow(BatchTable table, BatchGroup group, BatchPiece piece)
            { Table = table; Group = group; Piece = piece; }

            /// <summary>
            /// Returns the unique IDs the row covers: the single piece, every piece in its group,
            /// or every piece in its batch.
            /// </summary>
            internal string[] PieceIds()
            {
                if (Piece != null) return new[] { Piece.UniqueId };
                return (Group == null ? Table.Pieces : Group.Pieces).Select(piece => piece.UniqueId).ToArray();
            }
        }
    }
}
