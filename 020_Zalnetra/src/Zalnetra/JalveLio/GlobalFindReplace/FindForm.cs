/*
 * Builds a name find-and-replace window and shows results in a virtual-mode grid, with its check
 * column, sorting and facet filters all handled here; the searching and renaming are left to
 * whoever handles the request events. The owner answers SearchRequested by passing results to
 * SetRows, wraps long work in SetBusy, and reads back CheckedRows, OwnerRows and Settings. rows
 * holds every match, visible holds the filtered and sorted subset the grid indexes into, and
 * selection holds the checked keys. Filter rebuilds visible and prunes checks, and UpdateChecks
 * keeps counts and buttons in step. Editing the find text, scope or match options discards the
 * preview, while editing only the replacement recomputes proposed names in place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.JalveLio.GlobalFindReplace
{
    /// <summary>
    /// All grid content lives in the rows and visible lists rather than in grid rows, so any change
    /// to visible must be followed by setting grid.RowCount and repainting, as Filter does.
    /// </summary>
    internal sealed class FindForm : Form
    {
        private readonly TextBox find=new TextBox(), replacement=new TextBox();
        private readonly ComboBox scope=Combo(), group=Combo(), category=Combo(), nameKind=Combo();
        private readonly FindGlyphCheckBox matchCase=new FindGlyphCheckBox(), wholeWord=new FindGlyphCheckBox(), all=new FindGlyphCheckBox();
        private readonly Button search=new Button { Text="Search / Preview" }, apply=new Button { Text="Rename checked" }, cancel=new Button { Text="Cancel operation" }, select=new Button { Text="Select owners" }, close=new Button { Text="Close" };
        private readonly Label status=new Label { Text="Search names, then check the results to rename." }, count=new Label();
        private readonly DataGridView grid=new FindResultGrid();
        /// <summary>
        /// Holds the checked row keys plus a range anchor; keys, not row indices, are stored so
        /// checks survive re-sorting, and Filter drops keys whose rows are no longer shown.
        /// </summary>
        private readonly FindSelection selection=new FindSelection();
        /// <summary>
        /// snapshot is a copy of the query that produced the current rows and is reused when only
        /// the replacement changes; preferences carries saved values into Settings, and Filter
        /// refreshes its facet choices.
        /// </summary>
        private FindSettings snapshot, preferences;
        /// <summary>
        /// rows holds every match from the last SetRows; visible is the filtered, sorted subset,
        /// and the grid's row index is an index into it.
        /// </summary>
        private List<FindRow> rows=new List<FindRow>(), visible=new List<FindRow>();
        /// <summary>
        /// sort holds the header text of the sort column, not its index. loading blocks facet
        /// change handlers while lists are refilled. eligibleCount is the number of visible rows
        /// whose CanCheck is true.
        /// </summary>
        private string sort; private bool descending, busy, validPreview, loading; private int eligibleCount;
        internal event Action SearchRequested, ApplyRequested, CancelRequested, SelectRequested;

        internal FindForm(FindSettings saved)
        {
            // A saved sort of "Current name" is mapped to the "Old name" header, because Filter
            // finds the sort column by comparing header texts.
            preferences=saved.Copy(); sort=saved.Sort=="Current name"?"Old name":saved.Sort; descending=saved.SortDescending;
            ClientSize=new Size(1200, 800); MinimumSize=new Size(1000, 680); StartPosition=FormStartPosition.CenterScreen;
            ZalnetraUi.ConfigureToolForm(this, "Global Find & Replace | 0.1.6");

            // The header control is looked up by name and stretched to the client width, less 8
            // pixels on each side.
            var header=Controls["__zentanorHeader"]; header.SetBounds(8, 8, ClientSize.Width-16, header.Height);
            var root=new TableLayoutPanel { ColumnCount=1, RowCount=8, Padding=new Padding(24), BackColor=ZalnetraUi.PanelBackground };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Row heights, top to bottom: find fields, match options, scope and buttons, facet
            // lists, check-all footer; then the grid takes the remaining space, followed by 64
            // pixels of status and 48 of bottom buttons.
            foreach(var height in new[] { 48F, 32F, 48F, 72F, 32F }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            var fields=new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=4, RowCount=1, Margin=Padding.Empty };
            fields.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 56)); fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104)); fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            fields.Controls.Add(Caption("Find"), 0, 0); fields.Controls.Add(Input(find), 1, 0); fields.Controls.Add(Caption("Replace with"), 2, 0); fields.Controls.Add(Input(replacement), 3, 0);
            root.Controls.Add(fields, 0, 0);
            root.Controls.Add(EqualRow(Caption("Object, family and type names"), Option(matchCase, "Match case"), Option(wholeWord, "Whole words")), 0, 1);
            // A saved scope is restored only if it equals one of the four listed items; anything
            // else leaves "Entire document".
            scope.Items.AddRange(new object[] { "Entire document", "Current selection", "Pick elements", "Pick area" }); scope.SelectedIndex=0; if(scope.Items.Contains(saved.Scope)) scope.SelectedItem=saved.Scope;
            root.Controls.Add(EqualRow(Input(scope), search, cancel, close), 0, 2);
            // Each facet starts with only its "All" entry; SetRows fills in the real choices once
            // results arrive.
            group.Items.Add("All groups"); category.Items.Add("All categories"); nameKind.Items.Add("All name kinds"); group.SelectedIndex=category.SelectedIndex=nameKind.SelectedIndex=0;
            root.Controls.Add(EqualRow(Labeled("Group", group), Labeled("Category", category), Labeled("Name kind", nameKind)), 0, 3);
            var footer=new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=2, RowCount=1, Margin=Padding.Empty };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            footer.Controls.Add(Option(all, "Check all visible"), 0, 0);
            count.Dock=DockStyle.Fill; count.TextAlign=ContentAlignment.MiddleRight;
            footer.Controls.Add(count, 1, 0);
            root.Controls.Add(footer, 0, 4);
            // VirtualMode means the grid stores no values; every cell is fetched through
            // CellValueNeeded from visible.
            grid.Dock=DockStyle.Fill; grid.Margin=Padding.Empty; grid.ReadOnly=true; grid.VirtualMode=true; grid.AllowUserToDeleteRows=grid.AllowUserToResizeRows=grid.AllowUserToAddRows=grid.RowHeadersVisible=false; grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect; grid.RowTemplate.Height=32; grid.MultiSelect=true;
            grid.EnableHeadersVisualStyles=false; grid.BackgroundColor=grid.DefaultCellStyle.BackColor=ZalnetraUi.InputBackground; grid.DefaultCellStyle.ForeColor=ZalnetraUi.TextPrimary; grid.ColumnHeadersDefaultCellStyle.BackColor=ZalnetraUi.PanelBackground; grid.ColumnHeadersDefaultCellStyle.ForeColor=ZalnetraUi.TextPrimary;
            // The order columns are added here fixes the indexes that Cell, Filter and the
            // handlers rely on: 0 check, 4 old name, 5 new name, and so on.
            grid.AllowUserToOrderColumns=true; grid.ScrollBars=ScrollBars.Both; AddColumn("Checked","",32,32); AddColumn("Category","Category",144,112); AddColumn("Kind","Name kind",112,104); AddColumn("Context","Family / context",176,112); AddColumn("Old","Old name",240,144); AddColumn("New","New name",240,144); AddColumn("State","State",80,64); AddColumn("Reason","Reason",280,160);
            // The check column is frozen and stays first; RestoreColumns gives every other column
            // a display index of 1 or more.
            grid.Columns[0].Frozen=true; grid.Columns[0].Resizable=DataGridViewTriState.False; RestoreColumns(saved);
            // The bounds check guards against repaints that ask for a row index beyond the current
            // visible list.
            grid.CellValueNeeded+=(sender,e)=>{ if(e.RowIndex>=0 && e.RowIndex<visible.Count) e.Value=Cell(visible[e.RowIndex], e.ColumnIndex); };
            // Draws the check glyph itself and sets Handled so the default empty text is not
            // drawn. The box is dimmed when the preview is stale or the row cannot be checked, and
            // a tick is added when the row's key is checked.
            grid.CellPainting+=(sender,e)=>{ if(e.RowIndex<0 || e.RowIndex>=visible.Count || e.ColumnIndex!=0) return; e.PaintBackground(e.ClipBounds,true); var row=visible[e.RowIndex]; var box=Glyph(e.CellBounds); using(var pen=new Pen(validPreview && row.CanCheck ? ZalnetraUi.TextPrimary : ZalnetraUi.TextSecondary)) { e.Graphics.DrawRectangle(pen,box); if(selection.Checked.Contains(row.Key)) { e.Graphics.DrawLine(pen,box.Left+3,box.Top+8,box.Left+7,box.Top+12); e.Graphics.DrawLine(pen,box.Left+7,box.Top+12,box.Right-2,box.Top+3); } } e.Handled=true; };
            // A click counts as a toggle only when it lands inside the 16-pixel glyph, measured in
            // cell coordinates; Shift is passed on so the selection can toggle the range from the
            // anchor row.
            grid.CellMouseClick+=(sender,e)=>{ if(!validPreview || e.Button!=MouseButtons.Left || e.RowIndex<0 || e.ColumnIndex!=0 || !Glyph(new Rectangle(0,0,grid.Columns[0].Width,grid.Rows[e.RowIndex].Height)).Contains(e.X,e.Y)) return; selection.Toggle(visible,e.RowIndex,(ModifierKeys & Keys.Shift)!=0); UpdateChecks(); };
            // Ignores the check column and clicks while busy. Clicking the current sort header
            // flips the direction, and a new header starts ascending. Filter(false) re-sorts
            // without rebuilding the facet lists.
            grid.ColumnHeaderMouseClick+=(sender,e)=> { if(e.ColumnIndex<=0 || busy) return; var header=grid.Columns[e.ColumnIndex].HeaderText; descending=header==sort ? !descending : false; sort=header; Filter(false); };
            grid.CellToolTipTextNeeded+=(sender,e)=>{ if(e.RowIndex>=0 && e.RowIndex<visible.Count) e.ToolTipText=Details(visible[e.RowIndex]); };
            // Space is always swallowed, even when ignored, so the grid does nothing of its own
            // with it. Among the selected checkable rows, if any is unchecked they are all passed
            // with true, otherwise with false.
            grid.KeyDown+=(sender,e)=>{ if(e.KeyCode!=Keys.Space || e.Control || e.Alt) return; e.Handled=true; e.SuppressKeyPress=true; if(busy || !validPreview) return; var selectedRows=grid.SelectedRows.Cast<DataGridViewRow>().Where(r=>r.Index>=0 && r.Index<visible.Count).Select(r=>visible[r.Index]).Where(r=>r.CanCheck).ToList(); selection.All(selectedRows, selectedRows.Any(r=>!selection.Checked.Contains(r.Key))); UpdateChecks(); };
            root.Controls.Add(grid, 0, 5);
            root.Controls.Add(status,0,6); status.Dock=DockStyle.Fill; status.TextAlign=ContentAlignment.MiddleLeft; status.AutoEllipsis=true;
            root.Controls.Add(EqualRow(apply,select),0,7);
            // These bounds only hold until the first layout; the Layout handler below then places
            // root under the header.
            root.Location=new Point(1,48); root.Size=new Size(ClientSize.Width-2,ClientSize.Height-48-2); root.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;
            Controls.Add(root); root.BringToFront();
            // Keeps root directly below the header, inset by the header's left offset on the left,
            // right and bottom. For a header with Left 8 and Bottom 56 in a 1200x800 client, root
            // becomes (8, 56, 1184, 736). Bounds are only assigned when they differ.
            Layout+=(c,e)=> { var fullHeader=Controls["__zentanorHeader"]; if(fullHeader==null) return; int inset=Math.Max(1,fullHeader.Left); var expected=new Rectangle(inset,fullHeader.Bottom,Math.Max(1,ClientSize.Width-inset*2),Math.Max(1,ClientSize.Height-fullHeader.Bottom-inset)); if(root.Bounds!=expected) root.Bounds=expected; };
            // Saved values are restored before the change handlers below are attached, so
            // restoring them does not clear the preview.
            find.Text=saved.Find; replacement.Text=saved.Replacement; matchCase.Checked=saved.MatchCase; wholeWord.Checked=saved.WholeWord;
            // The form only raises these events and does no search or rename work itself. Esc maps
            // to Close, which FormClosing blocks while busy.
            search.Click+=(c,e)=>{ if(SearchRequested!=null) SearchRequested(); }; apply.Click+=(c,e)=>{ if(ApplyRequested!=null) ApplyRequested(); }; cancel.Click+=(c,e)=>{ if(CancelRequested!=null) CancelRequested(); }; select.Click+=(c,e)=>{ if(SelectRequested!=null) SelectRequested(); }; close.Click+=(c,e)=>Close(); CancelButton=close;
            // The find text and scope decide which names match, so changing either one discards
            // the preview.
            find.TextChanged+=(c,e)=>InvalidatePreview(); scope.SelectedIndexChanged+=(c,e)=>InvalidatePreview();
            foreach(var box in new[] { matchCase, wholeWord }) box.CheckedChanged+=(c,e)=>InvalidatePreview();
            // Keeps the snapshot's find and match options but takes the new replacement text, and
            // recomputes Proposed only for rows whose Status is "Preview". The list is re-sorted
            // only when sorting by new name; otherwise the order is unchanged, so column 5 is
            // repainted and counts are refreshed.
            replacement.TextChanged+=(c,e)=>{ if(!validPreview || snapshot==null) return; var projection=snapshot.Copy(); projection.Replacement=replacement.Text; var literal=new LiteralReplacement(projection); foreach(var row in rows.Where(r=>r.Status=="Preview")) row.Proposed=literal.Replace(row.Old); if(sort=="New name") { Filter(false); } else { RecountEligibility(); grid.InvalidateColumn(5); UpdateChecks(); } };
            // loading stops the SelectedIndex changes made by Populate from re-entering Filter.
            // Group and category changes refill the facets below them; name kind is the last
            // facet, so it only filters.
            group.SelectedIndexChanged+=(c,e)=>{if(!loading)Filter(true);}; category.SelectedIndexChanged+=(c,e)=>{if(!loading)Filter(true);}; nameKind.SelectedIndexChanged+=(c,e)=>{if(!loading)Filter(false);};
            // If fewer rows are checked than are eligible, all visible rows are passed with true;
            // otherwise with false. The glyph's reported state is not used.
            all.GlyphClicked=checkedState=>{ if(busy || !validPreview) return; selection.All(visible,selection.Checked.Count<eligibleCount); UpdateChecks(); };
            // Closing during an operation is refused and turned into a cancel request; the user
            // must close again once SetBusy(false) has run.
            FormClosing+=(sender,e)=>{ if(busy) { e.Cancel=true; if(CancelRequested!=null) CancelRequested(); SetStatus("Cancelling. Completed rename batches are retained; close after the operation stops."); } };
            // SetBusy(false) and UpdateChecks set the initial enabled states and the count text
            // before the first search.
            DisableLabelMnemonics(this); ZalnetraUi.ApplyFonts(this); ZalnetraUi.UseMonochromeText(this); SetBusy(false); UpdateChecks();
        }
        /// <summary>
        /// Owner-drawn so items use the tool's colours. Item height follows the font plus 8 pixels.
        /// An index of -1 draws the box's own text, and NoPrefix shows ampersands literally.
        /// </summary>
        private static ComboBox Combo() { var box=new ComboBox { DropDownStyle=ComboBoxStyle.DropDownList, DrawMode=DrawMode.OwnerDrawFixed }; box.FontChanged+=(c,e)=>box.ItemHeight=box.Font.Height+8; box.DrawItem+=(sender,e)=>{ using(var brush=new SolidBrush(ZalnetraUi.InputBackground)) e.Graphics.FillRectangle(brush,e.Bounds); var text=e.Index>=0 && e.Index<box.Items.Count ? Convert.ToString(box.Items[e.Index]) : box.Text; TextRenderer.DrawText(e.Graphics,text,box.Font,new Rectangle(e.Bounds.X+4,e.Bounds.Y,Math.Max(1,e.Bounds.Width-8),e.Bounds.Height),ZalnetraUi.TextPrimary,TextFormatFlags.Left|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix); if((e.State & DrawItemState.Focus)!=0) e.DrawFocusRectangle(); }; return box; }
        /// <summary>
        /// Programmatic sort mode lets a header show a sort glyph while the sorting itself is done
        /// by Filter; the untitled check column cannot be sorted.
        /// </summary>
        private void AddColumn(string name,string title,int width,int minimum) { grid.Columns.Add(new DataGridViewTextBoxColumn { Name=name, HeaderText=title, Width=width, MinimumWidth=minimum, AutoSizeMode=DataGridViewAutoSizeColumnMode.None, SortMode=title=="" ? DataGridViewColumnSortMode.NotSortable : DataGridViewColumnSortMode.Programmatic }); }
        /// <summary>
        /// Saved names are filtered to known columns, and then every known name is appended, so
        /// Distinct keeps the first occurrence. For example, ["New","Bogus","Old"] gives New, Old,
        /// State, Reason, Category, Kind, Context. Widths pair with ColumnOrder by position and are
        /// clamped between the column minimum and 2048.
        /// </summary>
        private void RestoreColumns(FindSettings saved) { var known=new[] { "Old","New","State","Reason","Category","Kind","Context" }; var order=(saved.ColumnOrder??new string[0]).Where(n=>known.Contains(n)).Concat(known).Distinct().ToArray(); for(int displayIndex=0;displayIndex<order.Length;displayIndex++) grid.Columns[order[displayIndex]].DisplayIndex=displayIndex+1; if(saved.ColumnOrder==null || saved.ColumnWidths==null) return; for(int i=0;i<Math.Min(saved.ColumnOrder.Length,saved.ColumnWidths.Length);i++) { var name=saved.ColumnOrder[i]; if(!known.Contains(name)) continue; var column=grid.Columns[name]; column.Width=Math.Max(column.MinimumWidth,Math.Min(2048,saved.ColumnWidths[i])); } }
        /// <summary>
        /// Serves both the display and the sort key; Reason is flattened to one line so a
        /// multi-line reason fits in a single cell.
        /// </summary>
        private static string Cell(FindRow row,int column) { switch(column) { case 0:return ""; case 1:return row.Category; case 2:return row.NameKind; case 3:return row.Owner; case 4:return row.Old; case 5:return row.Proposed; case 6:return row.Status; default:return (row.Reason??"").Replace("\r"," ").Replace("\n"," "); } }
        private static string Details(FindRow row) { return row.Group+" / "+row.Category+Environment.NewLine+row.NameKind+" | "+row.Owner+Environment.NewLine+row.Old+" → "+row.Proposed+Environment.NewLine+row.Location+Environment.NewLine+row.Reason; }
        /// <summary>
        /// Centres a 16x16 box in the cell; a 32x32 cell at the origin gives (8, 8, 16, 16).
        /// Painting and click testing share this so they always agree.
        /// </summary>
        internal static Rectangle Glyph(Rectangle cell) { return new Rectangle(cell.Left+(cell.Width-16)/2,cell.Top+(cell.Height-16)/2,16,16); }
        /// <summary>
        /// Column widths are divided by the check column's width over 32, so if that column is 48
        /// pixels wide, a 360-pixel column is saved as 240.
        /// </summary>
        internal FindSettings Settings() { var settings=preferences.Copy(); settings.Find=find.Text; settings.Replacement=replacement.Text; settings.Scope=Convert.ToString(scope.SelectedItem); settings.MatchCase=matchCase.Checked; settings.WholeWord=wholeWord.Checked; settings.Sort=sort; settings.SortDescending=descending; var ordered=grid.Columns.Cast<DataGridViewColumn>().OrderBy(c=>c.DisplayIndex).ToArray(); settings.ColumnOrder=ordered.Select(c=>c.Name).ToArray(); double scale=grid.Columns[0].Width/32.0; settings.ColumnWidths=ordered.Select(c=>(int)Math.Round(c.Width/scale)).ToArray(); return settings; }
        /// <summary>
        /// Only visible rows count, in the order shown, and a checked key is ignored if its row has
        /// since become uncheckable.
        /// </summary>
        internal List<FindRow> CheckedRows() { return visible.Where(r=>selection.Checked.Contains(r.Key) && r.CanCheck).ToList(); }
        /// <summary>
        /// When nothing is checked, falls back to the grid's selected rows, including rows that
        /// cannot be checked.
        /// </summary>
        internal List<FindRow> OwnerRows() { var checkedRows=CheckedRows(); if(checkedRows.Count>0) return checkedRows; return grid.SelectedRows.Cast<DataGridViewRow>().Where(r=>r.Index>=0 && r.Index<visible.Count).Select(r=>visible[r.Index]).ToList(); }
        /// <summary>
        /// The "All" entry is always index 0. Empty names and duplicates are dropped, and the rest
        /// are sorted case-insensitively. The wanted choice is kept only if it still exists.
        /// Setting the selection fires SelectedIndexChanged, so callers set loading first.
        /// </summary>
        private static void Populate(ComboBox box,string allText,IEnumerable<string> choices,string wanted) { box.Items.Clear(); box.Items.Add(allText); box.Items.AddRange(choices.Where(x=>!string.IsNullOrEmpty(x)).Distinct().OrderBy(x=>x,StringComparer.CurrentCultureIgnoreCase).Cast<object>().ToArray()); box.SelectedIndex=0; if(box.Items.Contains(wanted)) box.SelectedItem=wanted; }
        /// <summary>
        /// Only rows that allow a preview and whose old name matches the query are kept. Facets
        /// must be filled group, category, kind in that order, because each list is built from rows
        /// narrowed by the choice above it.
        /// </summary>
        internal void SetRows(List<FindRow> value,FindSettings query) { var literal=new LiteralReplacement(query); rows=value.Where(r=>r.CanPreview && literal.Matches(r.Old)).ToList(); snapshot=query.Copy(); validPreview=true; selection.Checked.Clear(); loading=true; Populate(group,"All groups",rows.Select(r=>r.Group),preferences.Group); Populate(category,"All categories",InGroup().Select(r=>r.Category),preferences.Category); Populate(nameKind,"All name kinds",InCategory().Select(r=>r.NameKind),preferences.NameKind); loading=false; Filter(false); }
        /// <summary>
        /// An index of 0 or below means the "All" entry or no selection, so no filter is applied.
        /// </summary>
        private IEnumerable<FindRow> InGroup() { return group.SelectedIndex<=0 ? rows : rows.Where(r=>r.Group==Convert.ToString(group.SelectedItem)); }
        private IEnumerable<FindRow> InCategory() { return category.SelectedIndex<=0 ? InGroup() : InGroup().Where(r=>r.Category==Convert.ToString(category.SelectedItem)); }
        /// <summary>
        /// If sort matches no header, column 4 (old name) is used, and the empty check-column
        /// header is also redirected to 4; sort is then rewritten to that header. Ties are ordered
        /// by Key so the order is repeatable. The anchor is reset because row indices have changed.
        /// </summary>
        private void Filter(bool updateFacets) { if(updateFacets) { loading=true; var categoryChoice=Convert.ToString(category.SelectedItem); var kindChoice=Convert.ToString(nameKind.SelectedItem); Populate(category,"All categories",InGroup().Select(r=>r.Category),categoryChoice); Populate(nameKind,"All name kinds",InCategory().Select(r=>r.NameKind),kindChoice); loading=false; } var source=nameKind.SelectedIndex<=0 ? InCategory() : InCategory().Where(r=>r.NameKind==Convert.ToString(nameKind.SelectedItem)); int column=4; foreach(DataGridViewColumn c in grid.Columns) if(c.HeaderText==sort) column=c.Index; if(column==0) column=4; sort=grid.Columns[column].HeaderText; visible=(descending ? source.OrderByDescending(r=>Cell(r,column),StringComparer.CurrentCultureIgnoreCase) : source.OrderBy(r=>Cell(r,column),StringComparer.CurrentCultureIgnoreCase)).ThenBy(r=>r.Key,StringComparer.Ordinal).ToList(); var shown=new HashSet<string>(visible.Select(r=>r.Key)); selection.Checked.RemoveWhere(key=>!shown.Contains(key)); selection.ResetAnchor(); preferences.Group=Convert.ToString(group.SelectedItem); preferences.Category=Convert.ToString(category.SelectedItem); preferences.NameKind=Convert.ToString(nameKind.SelectedItem); foreach(DataGridViewColumn c in grid.Columns) c.HeaderCell.SortGlyphDirection=c.Index==column ? (descending?SortOrder.Descending:SortOrder.Ascending) : SortOrder.None; grid.RowCount=visible.Count; grid.ClearSelection(); RecountEligibility(); grid.Invalidate(); UpdateChecks(); }
        /// <summary>
        /// Besides counting, this removes checks from visible rows that are no longer eligible, so
        /// the checked count can never exceed eligibleCount.
        /// </summary>
        private void RecountEligibility() { eligibleCount=0; foreach(var row in visible) { if(row.CanCheck) eligibleCount++; else selection.Checked.Remove(row.Key); } }
        /// <summary>
        /// Does nothing while busy, so clearing the lists cannot happen under a running operation.
        /// </summary>
        internal void InvalidatePreview() { if(busy) return; validPreview=false; eligibleCount=0; selection.Checked.Clear(); selection.ResetAnchor(); rows.Clear(); visible.Clear(); grid.RowCount=0; grid.Invalidate(); SetStatus("Search again to preview matching names."); UpdateChecks(); }
        /// <summary>
        /// Repaints rows whose data was changed elsewhere; counts are only redone once the form is
        /// idle.
        /// </summary>
        internal void RefreshRows() { grid.Invalidate(); if(!busy) { RecountEligibility(); UpdateChecks(); } }
        /// <summary>
        /// Results stay on screen but can no longer be checked or renamed until a new search runs.
        /// </summary>
        internal void FinishApply() { validPreview=false; eligibleCount=0; selection.Checked.Clear(); grid.Invalidate(); UpdateChecks(); }
        /// <summary>
        /// apply and select are not in this list because UpdateChecks sets their state, and close
        /// stays enabled so a close can turn into a cancel.
        /// </summary>
        internal void SetBusy(bool value) { busy=value; foreach(var control in new Control[] { find,replacement,scope,matchCase,wholeWord,group,category,nameKind,all,grid,search }) control.Enabled=!value; cancel.Enabled=value; UpdateChecks(); }
        internal void SetStatus(string text) { status.Text=text; }
        /// <summary>
        /// Update repaints the label at once, so the stage text shows even while the UI thread is
        /// busy.
        /// </summary>
        internal void ShowApplyStage(string text) { status.Text=text; status.Update(); }
        /// <summary>
        /// With 3 of 5 eligible rows checked, the check-all box shows Indeterminate and the count
        /// reads "3 checked | N visible | M matching names". Select stays available whenever rows
        /// are visible, even on a stale preview.
        /// </summary>
        private void UpdateChecks() { int checkedCount=validPreview ? selection.Checked.Count : 0; all.CheckState=checkedCount==0 ? CheckState.Unchecked : checkedCount==eligibleCount ? CheckState.Checked : CheckState.Indeterminate; count.Text=checkedCount.ToString()+" checked | "+visible.Count.ToString()+" visible | "+rows.Count.ToString()+" matching names"; apply.Text="Rename checked ("+checkedCount.ToString()+")"; all.Enabled=!busy && validPreview; apply.Enabled=!busy && validPreview && checkedCount>0; select.Enabled=!busy && visible.Count>0; grid.InvalidateColumn(0); }

        /// <summary>
        /// Recurses through every child so that ampersands in any label show as text instead of
        /// access keys.
        /// </summary>
        private static void DisableLabelMnemonics(Control parent) { foreach(Control child in parent.Controls) { var label=child as Label; if(label!=null) label.UseMnemonic=false; DisableLabelMnemonics(child); } }

        private static Label Caption(string text) { return new Label { Text=text, Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleLeft, Margin=Padding.Empty }; }
        /// <summary>
        /// Stretches the input across the panel and centres it vertically, since text and combo
        /// boxes keep their own height; a size change, such as after a font change, re-runs that
        /// layout.
        /// </summary>
        private static Control Input(Control input) { var panel=new Panel { Dock=DockStyle.Fill, Margin=new Padding(0,4,0,4), }; input.Anchor=AnchorStyles.Left|AnchorStyles.Right; panel.Controls.Add(input); panel.Layout+=(c,e)=> { input.Left=0; input.Width=Math.Max(1,panel.ClientSize.Width); input.Top=Math.Max(0,(panel.ClientSize.Height-input.Height)/2); }; input.SizeChanged+=(c,e)=>panel.PerformLayout(); return panel; }
        private static Control Labeled(string text,Control input) { var panel=new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=2, Margin=Padding.Empty }; panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute,24)); panel.RowStyles.Add(new RowStyle(SizeType.Percent,100)); panel.Controls.Add(Caption(text),0,0); panel.Controls.Add(Input(input),0,1); return panel; }
        private static Control Option(FindGlyphCheckBox box,string text) { var row=new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=2, RowCount=1, Margin=Padding.Empty }; row.RowStyles.Add(new RowStyle(SizeType.Percent,100)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,32)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); box.Dock=DockStyle.Fill; box.Margin=Padding.Empty; row.Controls.Add(box,0,0); row.Controls.Add(Caption(text),1,0); return row; }
        /// <summary>
        /// Lays out controls in equal widths with 8-pixel gaps between them; percent styles only
        /// set the initial columns, and the Layout handler fixes exact pixel widths.
        /// </summary>
        private static TableLayoutPanel EqualRow(params Control[] controls)
        {
            // Each control gets a content column and a gap column, except the last control, and a
            // trailing filler column is added at the end, giving 2n columns in total.
            var row=new TableLayoutPanel { Dock=DockStyle.Fill, Margin=Padding.Empty, ColumnCount=controls.Length*2, RowCount=1 };
            row.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            for(int index=0;index<controls.Length;index++)
            {
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/controls.Length));
                if(index+1<controls.Length) row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,8));
                controls[index].Dock=DockStyle.Fill; controls[index].Margin=new Padding(0,4,0,4); row.Controls.Add(controls[index],index*2,0);
            }
            // The filler column takes the pixels left over when the widths are divided by integer
            // division.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            // Changing column styles inside Layout would raise Layout again, so this flag turns
            // the nested call into a no-op.
            bool arranging=false;
            row.Layout+=(c,e)=> {
                // Width is (client width - 8 x (n - 1)) / n; for three controls in 600 pixels,
                // that is (600 - 16) / 3 = 194 each.
                if(arranging) return; arranging=true; try { int gap=controls.Length>1 ? (int)row.ColumnStyles[1].Width : 0; int width=Math.Max(1,(row.ClientSize.Width-gap*(controls.Length-1))/controls.Length); for(int i=0;i<controls.Length;i++) { row.ColumnStyles[i*2].SizeType=SizeType.Absolute; row.ColumnStyles[i*2].Width=width; } } finally { arranging=false; }
            };
            return row;
        }
    }
}
