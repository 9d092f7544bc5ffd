/*
 * Shows a report of excluded group members in a form. A search-filtered master grid lists the
 * items, a detail grid shows the selected row's properties, and a drop-down lists candidate views
 * for that row. No command acts on the model directly: each becomes a ReportRequest passed to the
 * callback given at construction, and only while the form is not busy. The host sends results back
 * through SetBusy, SetStatus, SetReport, InvalidateReport and SetViews. After each of these,
 * Availability recomputes which controls are enabled from the busy, stale and selection state.
 */
using Rocks.ArrayFamilyByPath;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
namespace Zalnetra.GroupExclusions
{
    internal sealed class ReportForm : Form
    {
        internal const string Version = "0.1.2";
        internal readonly ComboBox Scope = new ComboBox(); internal readonly DataGridView Elements = new DataGridView(), Details = new DataGridView();
        internal readonly ComboBox ViewList = new ComboBox(); internal readonly Label Status = new Label(), DetailTitle = new Label(); internal readonly TextBox Search = new TextBox();
        private readonly ToolTip tips = new ToolTip();
        private readonly Button scan, refresh, zoom, open, copy, export;
        /// <summary>
        /// When true, the form is shown without taking activation, and closing it skips saving size
        /// and scope to settings.
        /// </summary>
        internal bool SuppressSettings { get; set; }
        /// <summary>
        /// Lets the form close while busy; otherwise FormClosing cancels the close during a pending
        /// request.
        /// </summary>
        internal bool AllowClose { get; set; }
        protected override bool ShowWithoutActivation { get { return SuppressSettings || base.ShowWithoutActivation; } }
        private readonly ReportSettings settings;
        /// <summary>
        /// Starts as an empty report so Availability and BindElements can read Items and Examined
        /// before the first scan arrives.
        /// </summary>
        private ScanReport report = new ScanReport();
        private readonly Action<ReportRequest> request;
        /// <summary>
        /// busy blocks Send and disables input. stale blocks view lookups, zoom and the view list
        /// until SetReport. binding mutes SelectionChanged during a rebind. arranging stops
        /// OnLayout from re-entering.
        /// </summary>
        private bool busy, stale, binding, arranging = false;
        private readonly TableLayoutPanel layout;
        /// <summary>
        /// Null when the grid has no current row or the bound item is not an ExcludedItem.
        /// </summary>
        internal ExcludedItem Selected { get { return Elements.CurrentRow == null ? null : Elements.CurrentRow.DataBoundItem as ExcludedItem; } }
        internal ReportForm(Action<ReportRequest> onRequest, ReportSettings saved)
        {
            request = onRequest; settings = saved; ClientSize = new Size(1000, 654); this.MinimumSize = new Size(880, 640);
            ZalnetraUi.ConfigureToolForm(this, "Group Exclusions");
            ZalnetraUi.AddVersionFooter(this, new ToolReleaseInfo("Group Exclusions", Version,
                new ToolRelease(Version, new DateTime(2026,9,25), "Defer report cleanup to Revit API context; keep modeless close and reopen safe."),
                new ToolRelease("0.1.0", new DateTime(2026,9,24), "Excluded-member report with explicit information sources.",
                    "Location zoom and eligible-view navigation without restoring elements.", "Separate runtimes for Revit 2019-2026.")));
            // These bounds only apply until OnLayout finds the header and footer and repositions
            // the grid between them.
            var master = new TableLayoutPanel { Name="masterGrid", Left=28, Top=28, Width=ClientSize.Width-56, Height=ClientSize.Height-162, ColumnCount=1, RowCount=9, Margin=Padding.Empty, Padding=Padding.Empty, Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right };
            layout = master; layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // A negative entry means a percentage row, so rows 3 and 6 split the spare height
            // 55/45. The other rows are fixed pixels, with rows 1, 4 and 7 acting as 8-pixel
            // spacers.
            foreach (float height in new float[] { 36, 8, 40, -55, 8, 32, -45, 8, 36 })
                layout.RowStyles.Add(height < 0 ? new RowStyle(SizeType.Percent, -height) : new RowStyle(SizeType.Absolute, height));
            this.Controls.Add(layout);

            var toolbar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 8, RowCount = 1, Margin = Padding.Empty };
            toolbar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Uses the same sign encoding for the toolbar: column 6 (search) takes all leftover
            // width, and columns 1, 3 and 5 are gaps.
            foreach (float width in new float[] { 168, 8, 100, 8, 36, 16, -100, 80 }) toolbar.ColumnStyles.Add(width < 0 ? new ColumnStyle(SizeType.Percent, -width) : new ColumnStyle(SizeType.Absolute, width));
            // Clamps the saved index into 0..2, so a stored 5 becomes 2 and -1 becomes 0.
            Scope.DropDownStyle = ComboBoxStyle.DropDownList; Scope.Items.AddRange(new object[] { "Current selection", "Pick groups", "Window selection" }); Scope.SelectedIndex = Math.Max(0, Math.Min(2, settings.Scope));
            Scope.Dock = DockStyle.Fill; Scope.Margin = new Padding(0, 3, 0, 0);
            // Maps the scope index to a request kind: 1 gives Pick, 2 gives Window, and anything
            // else gives Current.
            scan = Command("Inspect", new Action(() => Send(new ReportRequest { Kind = Scope.SelectedIndex == 1 ? RequestKind.Pick : (Scope.SelectedIndex == 2 ? RequestKind.Window : RequestKind.Current) })));
            refresh = IconButton("\uE72C", "Refresh report", new Action(() => Send(new ReportRequest { Kind = RequestKind.Refresh })));
            // Every keystroke rebinds the element grid with the new filter.
            Search.Dock = DockStyle.Fill; Search.Margin = new Padding(0, 3, 8, 0); tips.SetToolTip(Search, "Filter excluded elements"); Search.TextChanged += (s, e) => BindElements();
            var rightCommands = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Dock = DockStyle.Fill, Margin = Padding.Empty };
            rightCommands.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); rightCommands.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40)); rightCommands.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40));
            copy = IconButton("\uE8C8", "Copy selected element details", CopySelected);
            export = IconButton("\uE74E", "Export report and available details", ExportReport);
            rightCommands.Controls.Add(copy, 0, 0); rightCommands.Controls.Add(export, 1, 0);
            toolbar.Controls.Add(Scope, 0, 0); toolbar.Controls.Add(scan, 2, 0); toolbar.Controls.Add(refresh, 4, 0); toolbar.Controls.Add(Search, 6, 0); toolbar.Controls.Add(rightCommands, 7, 0);
            layout.Controls.Add(toolbar, 0, 0);
            Status.Dock = DockStyle.Fill; Status.Margin = Padding.Empty; Status.AutoEllipsis = true; Status.TextAlign=ContentAlignment.MiddleLeft; Status.Text = "No selection inspected";
            layout.Controls.Add(Status, 0, 2);
            // Column names double as DataPropertyName, so each one must match an ExcludedItem
            // property. The last numbers are relative fill weights.
            ConfigureGrid(Elements); AddColumn(Elements, "Category", "Category", 18); AddColumn(Elements, "Family", "Family", 20); AddColumn(Elements, "Type", "Type / Name", 30); AddColumn(Elements, "Level", "Level", 20); AddColumn(Elements, "ElementId", "Original ID", 12); Elements.SelectionChanged += (s, e) => SelectionChanged();
            layout.Controls.Add(Elements, 0, 3);
            DetailTitle.Dock = DockStyle.Fill; DetailTitle.Margin = Padding.Empty; DetailTitle.TextAlign = ContentAlignment.MiddleLeft; DetailTitle.AutoEllipsis = true; DetailTitle.Text = "Element details";
            layout.Controls.Add(DetailTitle, 0, 5);
            ConfigureGrid(Details); AddColumn(Details, "Section", "Source / Section", 22); AddColumn(Details, "Property", "Property", 30); AddColumn(Details, "Value", "Value", 48);
            layout.Controls.Add(Details, 0, 6);
            var bottom = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, ColumnCount = 5, RowCount = 1 };
            bottom.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            foreach (float width in new float[] { 36, 16, -100, 8, 36 }) bottom.ColumnStyles.Add(width < 0 ? new ColumnStyle(SizeType.Percent, -width) : new ColumnStyle(SizeType.Absolute, width));
            // Item is whatever row is current at click time.
            zoom = IconButton("\uE71E", "Zoom to excluded location in the current view", new Action(() => Send(new ReportRequest { Kind = RequestKind.Zoom, Item=Selected })));
            // Does nothing when no view is chosen in the list.
            open = IconButton("\uE8A7", "Open selected view at excluded location", new Action(() => { var v = ViewList.SelectedItem as ViewChoice; if (v != null) Send(new ReportRequest { Kind = RequestKind.OpenView, Item = Selected, ViewId = v.Id }); }));
            // Picking a different view re-evaluates whether the open button is enabled.
            ViewList.DropDownStyle = ComboBoxStyle.DropDownList; ViewList.Dock = DockStyle.Fill; ViewList.Margin = new Padding(0, 3, 0, 0); tips.SetToolTip(ViewList, "Views covering the projected location; visibility is not implied"); ViewList.SelectedIndexChanged += (s,e)=>Availability();
            bottom.Controls.Add(zoom, 0, 0); bottom.Controls.Add(ViewList, 2, 0); bottom.Controls.Add(open, 4, 0); layout.Controls.Add(bottom, 0, 8);

            // Runs after fonts are applied because that can change the footer height.
            ZalnetraUi.ApplyFonts(this); Controls["versionFooter"].Top = ClientSize.Height - Controls["versionFooter"].Height;
            StyleGrid(Elements); StyleGrid(Details); StyleCombo(Scope); StyleCombo(ViewList);
            // Icon buttons have empty Text, so the glyph stored in Tag is drawn here with the icon
            // font. It turns muted when the button is disabled.
            foreach (Button button in new[] { refresh, zoom, open, copy, export }) button.Paint += delegate(object sender, PaintEventArgs args) {
                Button b=(Button)sender; using (var font=new Font("Segoe MDL2 Assets",12)) TextRenderer.DrawText(args.Graphics,(string)b.Tag,font,b.ClientRectangle,b.Enabled?ZalnetraUi.TextPrimary:ZalnetraUi.TextMuted,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
            };
            // The saved size is floored at the minimum size, then capped at the primary screen's
            // working area on the next line.
            this.Size = new Size(Math.Max(this.MinimumSize.Width, settings.Width), Math.Max(this.MinimumSize.Height, settings.Height)); StartPosition = FormStartPosition.Manual; var work = Screen.PrimaryScreen.WorkingArea;
            this.Size = new Size(Math.Min(this.Width,work.Width), Math.Min(this.Height,work.Height));
            // Docks the form to the right edge and centres it vertically. For example, a 1040-high
            // area and a 700-high form give top + 170, and Math.Max keeps the top inside the area
            // when the form is taller.
            Location = new Point(work.Right-this.Width, work.Top+Math.Max(0,(work.Height-this.Height)/2));
            // RestoreBounds stores the normal-state size even if the window closes maximized.
            FormClosing += delegate(object sender,FormClosingEventArgs e){ if(busy&&!AllowClose) e.Cancel=true; }; FormClosed += delegate { if (!SuppressSettings) { settings.Width=RestoreBounds.Width; settings.Height=RestoreBounds.Height; settings.Scope=Scope.SelectedIndex; settings.Save(); } tips.Dispose(); };
            // Sets the initial enabled state: no selection and nothing examined, so copy, export,
            // zoom and open start disabled.
            Availability();
        }
        protected override void OnLayout(LayoutEventArgs args)
        {
            base.OnLayout(args);
            // SetBounds below raises layout again, which the arranging flag absorbs. layout is
            // still null if a layout pass happens before the constructor assigns it.
            if (arranging || layout == null) return;
            Control header = this.Controls["__zentanorHeader"];
            Control footer = this.Controls["versionFooter"];
            // The header and footer are added by the ZalnetraUi helpers; until both exist, the
            // grid keeps its constructor bounds.
            if (header == null || footer == null) return;
            arranging = true;
            try
            {
                // Scales the 28-pixel design margin by header height against a base of 47. A
                // header of 94 gives 56, and one of 47 keeps 28.
                int margin = (int)Math.Round(28d * header.Height / 47d);
                // Pins the footer to the bottom edge at full width before the grid is measured
                // against footer.Top.
                footer.SetBounds(0, ClientSize.Height - footer.Height, ClientSize.Width, footer.Height);
                int top = header.Bottom + margin;
                // Math.Max keeps width and height at least 1 when the window is very small.
                layout.SetBounds(margin, top, Math.Max(1, ClientSize.Width - (2*margin)), Math.Max(1, footer.Top - top - margin));
            }
            finally { arranging = false; }
        }
        private Button Command(string text, Action action) { var b=new Button{Text=text,Dock=DockStyle.Fill,Margin=Padding.Empty}; b.Click+=delegate{ action(); }; return b; }
        /// <summary>
        /// The glyph goes in Tag for the paint handler. Because the button has no text, the
        /// accessible name and tooltip carry its description.
        /// </summary>
        private Button IconButton(string glyph, string description, Action action) { var b=Command("",action); b.Tag=glyph; b.AccessibleName=description; tips.SetToolTip(b,description); return b; }
        private static void ConfigureGrid(DataGridView grid)
        {
            // Grids are read-only with single full-row selection. They show only columns added
            // explicitly, because auto-generation is off.
            grid.Dock = DockStyle.Fill; grid.Margin = Padding.Empty; grid.AutoGenerateColumns = false; grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false; grid.AllowUserToResizeRows = false; grid.RowHeadersVisible = false; grid.MultiSelect = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.BorderStyle = BorderStyle.None; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; grid.RowTemplate.Height = 28; grid.ColumnHeadersHeight = 32; grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing; grid.ScrollBars = ScrollBars.Both; grid.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText;
        }
        private static void StyleGrid(DataGridView grid)
        {
            grid.EnableHeadersVisualStyles = false; grid.BackgroundColor = ZalnetraUi.InputBackground; grid.GridColor = ZalnetraUi.Border;
            // Alternating rows get the same colours as ordinary rows, so the grid has no striping.
            foreach (var style in new[] { grid.DefaultCellStyle, grid.RowsDefaultCellStyle, grid.AlternatingRowsDefaultCellStyle }) { style.BackColor = ZalnetraUi.InputBackground; style.ForeColor = ZalnetraUi.TextPrimary; style.SelectionBackColor = ZalnetraUi.Accent; style.SelectionForeColor = ZalnetraUi.IsLightTheme ? ZalnetraUi.InputBackground : ZalnetraUi.WindowBackground; }
            grid.ColumnHeadersDefaultCellStyle.BackColor = ZalnetraUi.RaisedBackground; grid.ColumnHeadersDefaultCellStyle.ForeColor = ZalnetraUi.TextPrimary; grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = ZalnetraUi.RaisedBackground; grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = ZalnetraUi.TextPrimary;
        }
        private static void StyleCombo(ComboBox combo)
        {
            combo.DrawMode=DrawMode.OwnerDrawFixed; combo.ItemHeight=combo.Font.Height+6;
            // The selection highlight is drawn only for items in the open list, not for the edit
            // portion. An index of -1 draws an empty string.
            combo.DrawItem+=delegate(object sender,DrawItemEventArgs args){ bool selected=(args.State&DrawItemState.Selected)!=0 &&(args.State&DrawItemState.ComboBoxEdit)==0; Color back=selected?ZalnetraUi.Accent:ZalnetraUi.InputBackground,text=selected?(ZalnetraUi.IsLightTheme?ZalnetraUi.InputBackground:ZalnetraUi.WindowBackground):ZalnetraUi.TextPrimary; using(var brush=new SolidBrush(back))args.Graphics.FillRectangle(brush,args.Bounds); string value=args.Index<0?"":Convert.ToString(combo.Items[args.Index]); TextRenderer.DrawText(args.Graphics,value,combo.Font,args.Bounds,text,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter); };
        }
        private static void AddColumn(DataGridView grid,string field,string title,float weight){ grid.Columns.Add(new DataGridViewTextBoxColumn{Name=field,DataPropertyName=field,HeaderText=title,FillWeight=weight,MinimumWidth=72,SortMode=DataGridViewColumnSortMode.NotSortable}); }
        /// <summary>
        /// Requests are dropped silently while busy or when no callback was given.
        /// </summary>
        private void Send(ReportRequest value) { if (!busy && request != null) request(value); }
        internal void SetBusy(bool value) { busy = value; UseWaitCursor = value; Availability(); }
        /// <summary>
        /// Refresh repaints the label at once rather than waiting for the next paint message.
        /// </summary>
        internal void SetStatus(string text) { Status.Text = text; tips.SetToolTip(Status,text); Status.Refresh(); }
        /// <summary>
        /// Clears stale and rebinds the grid. For example, three items with Complete set give the
        /// status "3 excluded elements | Analysis complete"; otherwise the issues are joined with "
        /// | ".
        /// </summary>
        internal void SetReport(ScanReport value) { report = value; stale=false; SetStatus(value.Items.Count + " excluded elements" + (value.Complete ? " | Analysis complete" : " | Incomplete: " + string.Join(" | ", value.Issues.ToArray()))); BindElements(); }
        /// <summary>
        /// Leaves the grid as it is but marks it out of date, which blocks view lookups, zoom and
        /// navigation until the next SetReport.
        /// </summary>
        internal void InvalidateReport() { stale = true; SetStatus("Model changed | Refresh required"); Availability(); }
        private void BindElements()
        {
            // Remembers the current item's Key so the same item can be reselected after the data
            // source is replaced. binding hides the selection events raised during the swap.
            string key = Selected == null ? null : Selected.Key; string filter=Search.Text.Trim(); binding=true;
            // The filter is a case-insensitive substring of name, category, family, type and level
            // joined by spaces, so a query can span adjacent fields. An empty filter matches every
            // item because IndexOf of an empty string returns 0.
            Elements.DataSource = report.Items.Where(i => (i.Name + " " + i.Category + " " + i.Family + " " + i.Type + " " + i.Level).IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
            // If the previously selected item was filtered out, the grid keeps whatever row it
            // selected by default.
            if (key != null) foreach (DataGridViewRow row in Elements.Rows) if (((ExcludedItem)row.DataBoundItem).Key == key) { Elements.CurrentCell = row.Cells[0]; break; }
            // Runs the selection handler once, after binding finishes, instead of for each
            // intermediate change.
            binding=false; SelectionChanged();
        }
        private void SelectionChanged()
        {
            if (binding) return; var item = Selected; DetailTitle.Text = item == null ? "Element details" : item.Category + " | " + item.Type;
            // Details are sorted by section, then property. An empty list clears the grid when
            // nothing is selected.
            Details.DataSource = item == null ? new List<ValueRow>() : item.Details.OrderBy(d => d.Section).ThenBy(d => d.Property).ToList();
            // Views from the previous row are cleared first. A new lookup is requested only when
            // not busy and not stale, and its answer arrives through SetViews.
            ViewList.Items.Clear(); Availability(); if (item != null && !busy && !stale) Send(new ReportRequest { Kind = RequestKind.Views, Item=item });
        }
        internal void SetViews(ExcludedItem item, IList<ViewChoice> views)
        {
            // Ignores a reply that arrives after the selection has moved to a different item.
            if (Selected == null || Selected.Key != item.Key) return;
            // Preselects the first view so open can be enabled immediately.
            ViewList.Items.Clear(); foreach (var v in views) ViewList.Items.Add(v); if (ViewList.Items.Count > 0) ViewList.SelectedIndex = 0; Availability();
        }
        private void Availability()
        {
            bool selected = Selected != null; scan.Enabled = refresh.Enabled = Scope.Enabled = !busy; Elements.Enabled = Search.Enabled = !busy; copy.Enabled = selected && !busy;
            // Export needs at least one examined element, even if none of them were excluded.
            export.Enabled = report.Examined > 0 && !busy;
            // Zoom also needs world bounds for the selected item, so an item without a location
            // stays disabled.
            zoom.Enabled = selected && !stale && !busy && Selected.WorldBounds.Count > 0;
            // Open depends on zoom being enabled plus a chosen view, so it inherits the selection,
            // stale, busy and bounds checks.
            open.Enabled = zoom.Enabled && ViewList.SelectedItem != null; ViewList.Enabled = !busy && !stale && selected;
        }
        private void CopySelected()
        {
            if (Selected == null) return;
            try
            {
                // Copies one tab-separated line per detail in stored order, not the sorted order
                // shown in the grid. Clipboard failures are reported in the status line.
                Clipboard.SetText(string.Join(Environment.NewLine, Selected.Details.Select(d => d.Section + "\t" + d.Property + "\t" + d.Value).ToArray()));
            }
            catch (Exception ex) { SetStatus("Copy failed: " + ex.Message); }
        }
        private void ExportReport()
        {
            using (var dialog = new SaveFileDialog
            {
                Filter = "CSV report (*.csv)|*.csv",
                FileName = "Group Exclusions.csv",
                OverwritePrompt = true
            })
            {
                // Cancelling the dialog writes nothing and leaves the status unchanged.
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                try
                {
                    // Passes the stale flag to ReportCsv along with the report. UTF8Encoding(true)
                    // writes a byte-order mark, and write errors go to the status line instead of
                    // propagating.
                    File.WriteAllText(dialog.FileName, ReportCsv.Write(report, stale),
                        new UTF8Encoding(true));
                    SetStatus("Report saved");
                }
                catch (Exception ex) { SetStatus("Export failed: " + ex.Message); }
            }
        }
    }
}
