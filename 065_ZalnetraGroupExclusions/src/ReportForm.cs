/*
 * Hosts a modeless report window for elements excluded from groups. It hands work to the host
 * through a ReportRequest callback and gets results back through the internal SetBusy, SetStatus,
 * SetReport, InvalidateReport and SetViews methods. The busy and stale flags gate both outgoing
 * requests and control availability. Selecting a row shows its details and asks the host for
 * covering views, and SetViews accepts the answer only while that row is still selected. Window
 * size and scope are saved on close unless SuppressSettings is set.
 */
using Rocks.ArrayFamilyByPath;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Zalnetra.GroupExclusions
{
    internal sealed class ReportForm : Form
    {
        /// <summary>
        /// Shown in the version footer as the newest release entry.
        /// </summary>
        internal const string Version = "0.1.2";
        internal readonly ComboBox Scope = new ComboBox(), ViewList = new ComboBox();
        internal readonly DataGridView Elements = new DataGridView(), Details = new DataGridView();
        internal readonly Label Status = new Label(), DetailTitle = new Label();
        internal readonly TextBox Search = new TextBox();
        internal bool SuppressSettings { get; set; }
        internal bool AllowClose { get; set; }
        /// <summary>
        /// When SuppressSettings is set, the form is shown without taking focus from the host
        /// window.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return SuppressSettings || base.ShowWithoutActivation; } }
        /// <summary>
        /// Null when the grid has no current row or the bound item is not an ExcludedItem. Most
        /// enablement checks and requests read this rather than tracking selection separately.
        /// </summary>
        internal ExcludedItem Selected
        {
            get { return Elements.CurrentRow == null ? null : Elements.CurrentRow.DataBoundItem as ExcludedItem; }
        }
        private readonly ToolTip tips = new ToolTip();
        private readonly Button scan, refresh, zoom, open, copy, export;
        private readonly ReportSettings settings;
        private readonly Action<ReportRequest> request;
        /// <summary>
        /// Starts as an empty report so Availability and BindElements have a report object before
        /// the first SetReport call.
        /// </summary>
        private ScanReport report = new ScanReport();
        /// <summary>
        /// busy blocks requests and most controls while the host works. stale marks a report the
        /// model has outrun. binding mutes SelectionChanged during rebinding. arranging stops
        /// OnLayout from re-entering itself.
        /// </summary>
        private bool busy, stale, binding, arranging;
        private readonly TableLayoutPanel layout;
        internal ReportForm(Action<ReportRequest> onRequest, ReportSettings saved)
        {
            request = onRequest; settings = saved;
            ClientSize = new Size(1000, 654); MinimumSize = new Size(880, 640);
            ZalnetraUi.ConfigureToolForm(this, "Group Exclusions");
            ZalnetraUi.AddVersionFooter(this, new ToolReleaseInfo("Group Exclusions", Version, new ToolRelease[] {
                new ToolRelease(Version, new DateTime(2026, 9, 25), new string[] { "Defer report cleanup to Revit API context; keep modeless close and reopen safe." }),
                new ToolRelease("0.1.0", new DateTime(2026, 9, 24), new string[] {
                    "Excluded-member report with explicit information sources.",
                    "Location zoom and eligible-view navigation without restoring elements.",
                    "Separate runtimes for Revit 2019-2026."
                })
            }));
            // Initial bounds only; OnLayout recomputes them from the header and footer once both
            // exist.
            var grid = new TableLayoutPanel {
                Name = "masterGrid", Left = 28, Top = 28, Width = ClientSize.Width - 56,
                Height = ClientSize.Height - 162, ColumnCount = 1, RowCount = 9, Margin = Padding.Empty,
                Padding = Padding.Empty, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            layout = grid;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Positive values are absolute pixel heights and negative values are percent shares.
            // The two grids (-55 and -45) split whatever height is left over 55/45 after the fixed
            // rows and spacers.
            foreach (float height in new[] { 36f, 8f, 40f, -55f, 8f, 32f, -45f, 8f, 36f })
            {
                layout.RowStyles.Add(height < 0f ? new RowStyle(SizeType.Percent, -height) : new RowStyle(SizeType.Absolute, height));
            }
            Controls.Add(layout);

            var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 8, RowCount = 1, Margin = Padding.Empty };
            header.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // Same sign rule as the rows: scope 168px, inspect 100px and refresh 36px, with gaps
            // between them. Search takes all remaining width, and the 80px tools cell holds two
            // 40px icon buttons.
            foreach (float width in new[] { 168f, 8f, 100f, 8f, 36f, 16f, -100f, 80f })
            {
                header.ColumnStyles.Add(width < 0f ? new ColumnStyle(SizeType.Percent, -width) : new ColumnStyle(SizeType.Absolute, width));
            }
            Scope.DropDownStyle = ComboBoxStyle.DropDownList;
            Scope.Items.AddRange(new object[] { "Current selection", "Pick groups", "Window selection" });
            // Clamps a saved value into the three entries, so 5 becomes 2 and -1 becomes 0.
            Scope.SelectedIndex = Math.Max(0, Math.Min(2, settings.Scope));
            Scope.Dock = DockStyle.Fill; Scope.Margin = new Padding(0, 3, 0, 0);
            // Maps the scope index to a request kind: 1 is Pick, 2 is Area, and anything else is
            // Current.
            scan = Command("Inspect", delegate { Send(new ReportRequest { Kind = Scope.SelectedIndex == 1 ? RequestKind.Pick : Scope.SelectedIndex == 2 ? RequestKind.Area : RequestKind.Current }); });
            refresh = IconButton("\uE72C", "Refresh report", delegate { Send(new ReportRequest { Kind = RequestKind.Refresh }); });
            Search.Dock = DockStyle.Fill; Search.Margin = new Padding(0, 3, 8, 0); tips.SetToolTip(Search, "Filter excluded elements");
            // Every keystroke rebinds the filtered list.
            Search.TextChanged += delegate { BindElements(); };
            var tools = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Dock = DockStyle.Fill, Margin = Padding.Empty };
            tools.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tools.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40f)); tools.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40f));
            copy = IconButton("\uE8C8", "Copy selected element details", CopySelected);
            export = IconButton("\uE74E", "Export report and available details", ExportReport);
            tools.Controls.Add(copy, 0, 0); tools.Controls.Add(export, 1, 0);
            header.Controls.Add(Scope, 0, 0); header.Controls.Add(scan, 2, 0); header.Controls.Add(refresh, 4, 0);
            header.Controls.Add(Search, 6, 0); header.Controls.Add(tools, 7, 0); layout.Controls.Add(header, 0, 0);

            Status.Dock = DockStyle.Fill; Status.Margin = Padding.Empty; Status.AutoEllipsis = true; Status.TextAlign = ContentAlignment.MiddleLeft;
            Status.Text = "No selection inspected"; layout.Controls.Add(Status, 0, 2);
            ConfigureGrid(Elements);
            // Fill weights sum to 100 (18+20+30+20+12), so each value is the column's percentage
            // of the width.
            AddColumn(Elements, "Category", "Category", 18f); AddColumn(Elements, "Family", "Family", 20f);
            AddColumn(Elements, "Type", "Type / Name", 30f); AddColumn(Elements, "Level", "Level", 20f); AddColumn(Elements, "ElementId", "Original ID", 12f);
            Elements.SelectionChanged += delegate { SelectionChanged(); };
            layout.Controls.Add(Elements, 0, 3);
            DetailTitle.Dock = DockStyle.Fill; DetailTitle.Margin = Padding.Empty; DetailTitle.TextAlign = ContentAlignment.MiddleLeft; DetailTitle.AutoEllipsis = true;
            DetailTitle.Text = "Element details"; layout.Controls.Add(DetailTitle, 0, 5);
            ConfigureGrid(Details);
            AddColumn(Details, "Section", "Source / Section", 22f); AddColumn(Details, "Property", "Property", 30f); AddColumn(Details, "Value", "Value", 48f);
            layout.Controls.Add(Details, 0, 6);

            var footer = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, ColumnCount = 5, RowCount = 1 };
            footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            foreach (float width in new[] { 36f, 16f, -100f, 8f, 36f })
            {
                footer.ColumnStyles.Add(width < 0f ? new ColumnStyle(SizeType.Percent, -width) : new ColumnStyle(SizeType.Absolute, width));
            }
            zoom = IconButton("\uE71E", "Zoom to excluded location in the current view", delegate { Send(new ReportRequest { Kind = RequestKind.Zoom, Item = Selected }); });
            // Nothing is sent unless a view is chosen in the list.
            open = IconButton("\uE8A7", "Open selected view at excluded location", delegate { ViewChoice target = ViewList.SelectedItem as ViewChoice; if (target != null) Send(new ReportRequest { Kind = RequestKind.OpenView, Item = Selected, ViewId = target.Id }); });
            ViewList.DropDownStyle = ComboBoxStyle.DropDownList; ViewList.Dock = DockStyle.Fill; ViewList.Margin = new Padding(0, 3, 0, 0);
            // Changing the chosen view can enable or disable the open button.
            tips.SetToolTip(ViewList, "Views covering the projected location; visibility is not implied"); ViewList.SelectedIndexChanged += delegate { Availability(); };
            footer.Controls.Add(zoom, 0, 0); footer.Controls.Add(ViewList, 2, 0); footer.Controls.Add(open, 4, 0);
            layout.Controls.Add(footer, 0, 8);
            ZalnetraUi.ApplyFonts(this);
            // Pins the footer that AddVersionFooter added to the bottom edge before OnLayout takes
            // over.
            var visibleFooter = Controls["versionFooter"];
            visibleFooter.Top = ClientSize.Height - visibleFooter.Height;
            StyleGrid(Elements); StyleGrid(Details); StyleCombo(Scope); StyleCombo(ViewList);
            // Icon buttons have empty Text and keep their glyph in Tag, so they are painted here.
            // The glyph is drawn in the muted colour when the button is disabled.
            foreach (Button button in new[] { refresh, zoom, open, copy, export })
            {
                button.Paint += delegate(object sender, PaintEventArgs args)
                {
                    Button target = (Button)sender;
                    using (Font iconFont = new Font("Segoe MDL2 Assets", 12f, FontStyle.Regular, GraphicsUnit.Point))
                    {
                        TextRenderer.DrawText(args.Graphics, (string)target.Tag, iconFont, target.ClientRectangle, target.Enabled ? ZalnetraUi.TextPrimary : ZalnetraUi.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    }
                };
            }
            // Restores the saved size but never below MinimumSize, then clamps it to the primary
            // working area.
            Size = new Size(Math.Max(MinimumSize.Width, settings.Width), Math.Max(MinimumSize.Height, settings.Height));
            StartPosition = FormStartPosition.Manual;
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            Size = new Size(Math.Min(Width, work.Width), Math.Min(Height, work.Height));
            // Docks the window against the right edge and centres it vertically. With a 1200x800
            // window on a 1920x1040 area at the origin, this gives x=720 and y=120.
            Location = new Point(work.Right - Width, work.Top + Math.Max(0, (work.Height - Height) / 2));
            // Closing is refused while a request is running unless the host has set AllowClose.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy && !AllowClose) e.Cancel = true; };
            // RestoreBounds keeps the normal size even if the window closes maximised or
            // minimised.
            FormClosed += delegate { if (!SuppressSettings) { settings.Width = RestoreBounds.Width; settings.Height = RestoreBounds.Height; settings.Scope = Scope.SelectedIndex; settings.Save(); } tips.Dispose(); };
            Availability();
        }
        protected override void OnLayout(LayoutEventArgs args)
        {
            base.OnLayout(args);
            // layout is still null while the base constructor triggers early layout passes. The
            // arranging flag stops the SetBounds calls below from recursing into this method.
            if (arranging || layout == null) return;
            // Both controls are looked up by name; until both exist, the initial bounds from the
            // constructor stay in place.
            Control header = Controls["__zentanorHeader"], footer = Controls["versionFooter"];
            if (header == null || footer == null) return;
            arranging = true;
            try
            {
                // Scales the 28px margin with the header height: a 47px header gives 28, and a
                // 94px header gives 56.
                int margin = (int)Math.Round(28d * header.Height / 47d);
                footer.SetBounds(0, ClientSize.Height - footer.Height, ClientSize.Width, footer.Height);
                int top = header.Bottom + margin;
                // Math.Max(1, …) keeps the size positive when the window is too small to fit the
                // margins.
                layout.SetBounds(margin, top, Math.Max(1, ClientSize.Width - 2 * margin), Math.Max(1, footer.Top - top - margin));
            }
            finally { arranging = false; }
        }
        private Button Command(string text, Action action)
        {
            Button button = new Button { Text = text, Dock = DockStyle.Fill, Margin = Padding.Empty };
            button.Click += delegate { action(); };
            return button;
        }
        private Button IconButton(string glyph, string description, Action action)
        {
            // The glyph goes into Tag for the Paint handler, and the description serves as both
            // accessible name and tooltip.
            Button button = Command(string.Empty, action); button.Tag = glyph; button.AccessibleName = description;
            tips.SetToolTip(button, description); return button;
        }
        private static void ConfigureGrid(DataGridView grid)
        {
            // With AutoGenerateColumns off, only the columns added through AddColumn appear even
            // though whole objects are bound.
            grid.Dock = DockStyle.Fill; grid.Margin = Padding.Empty; grid.AutoGenerateColumns = false; grid.ReadOnly = true;
            grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false; grid.AllowUserToResizeRows = false;
            grid.RowHeadersVisible = false; grid.MultiSelect = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.BorderStyle = BorderStyle.None; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.RowTemplate.Height = 28; grid.ColumnHeadersHeight = 32; grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            // Ctrl+C in the grid copies with the header row included.
            grid.ScrollBars = ScrollBars.Both; grid.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText;
        }
        private static void StyleGrid(DataGridView grid)
        {
            grid.EnableHeadersVisualStyles = false;
            grid.BackgroundColor = ZalnetraUi.InputBackground; grid.GridColor = ZalnetraUi.Border;
            foreach (DataGridViewCellStyle style in new[] { grid.DefaultCellStyle, grid.RowsDefaultCellStyle, grid.AlternatingRowsDefaultCellStyle })
            {
                style.BackColor = ZalnetraUi.InputBackground; style.ForeColor = ZalnetraUi.TextPrimary;
                style.SelectionBackColor = ZalnetraUi.Accent;
                // Selected text uses a background colour chosen by theme so it contrasts with the
                // accent fill.
                style.SelectionForeColor = ZalnetraUi.IsLightTheme ? ZalnetraUi.InputBackground : ZalnetraUi.WindowBackground;
            }
            grid.ColumnHeadersDefaultCellStyle.BackColor = ZalnetraUi.RaisedBackground; grid.ColumnHeadersDefaultCellStyle.ForeColor = ZalnetraUi.TextPrimary;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = ZalnetraUi.RaisedBackground;
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = ZalnetraUi.TextPrimary;
        }
        private static void StyleCombo(ComboBox combo)
        {
            combo.DrawMode = DrawMode.OwnerDrawFixed; combo.ItemHeight = combo.Font.Height + 6;
            combo.DrawItem += delegate(object sender, DrawItemEventArgs args)
            {
                // The highlight applies only to dropdown list items, not to the closed edit area.
                bool selected = (args.State & DrawItemState.Selected) != 0 && (args.State & DrawItemState.ComboBoxEdit) == 0;
                Color back = selected ? ZalnetraUi.Accent : ZalnetraUi.InputBackground;
                Color fore = selected ? (ZalnetraUi.IsLightTheme ? ZalnetraUi.InputBackground : ZalnetraUi.WindowBackground) : ZalnetraUi.TextPrimary;
                using (SolidBrush brush = new SolidBrush(back)) args.Graphics.FillRectangle(brush, args.Bounds);
                // A negative index, such as an empty list, is drawn as blank text.
                string text = args.Index < 0 ? string.Empty : Convert.ToString(combo.Items[args.Index]);
                TextRenderer.DrawText(args.Graphics, text, combo.Font, args.Bounds, fore, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            };
        }
        private static void AddColumn(DataGridView grid, string field, string title, float weight)
        {
            // DataPropertyName binds the cell to the matching property of each row object. Sorting
            // is disabled so row order stays as bound.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = field, DataPropertyName = field, HeaderText = title, FillWeight = weight, MinimumWidth = 72, SortMode = DataGridViewColumnSortMode.NotSortable });
        }
        /// <summary>
        /// Requests are silently dropped while busy or when no callback was given.
        /// </summary>
        private void Send(ReportRequest value) { if (!busy && request != null) request(value); }
        internal void SetBusy(bool value) { busy = value; UseWaitCursor = value; Availability(); }
        /// <summary>
        /// Refresh repaints the label at once instead of waiting for the message loop.
        /// </summary>
        internal void SetStatus(string text) { Status.Text = text; tips.SetToolTip(Status, text); Status.Refresh(); }
        internal void SetReport(ScanReport value)
        {
            report = value; stale = false;
            // Builds, for example, "3 excluded elements | Analysis complete", or lists each issue
            // after "Incomplete:" joined by " | ".
            SetStatus(value.Items.Count.ToString() + " excluded elements" + (value.Complete ? " | Analysis complete" : " | Incomplete: " + string.Join(" | ", value.Issues.ToArray())));
            BindElements();
        }
        internal void InvalidateReport() { stale = true; SetStatus("Model changed | Refresh required"); Availability(); }
        private void BindElements()
        {
            // The key is captured before the data source is replaced, because the old current row
            // goes away.
            string id = Selected == null ? null : Selected.Key;
            string filter = Search.Text.Trim();
            binding = true;
            // An empty filter matches every item, since IndexOf of an empty string returns 0. Name
            // is searched even though it has no column.
            Elements.DataSource = report.Items.Where(delegate(ExcludedItem item) {
                return (item.Name + " " + item.Category + " " + item.Family + " " + item.Type + " " + item.Level).IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0;
            }).ToList();
            // Restores the previous selection by key when that item survives the filter.
            if (id != null)
            {
                foreach (DataGridViewRow row in Elements.Rows)
                {
                    if (((ExcludedItem)row.DataBoundItem).Key == id) { Elements.CurrentCell = row.Cells[0]; break; }
                }
            }
            // The binding flag keeps the intermediate selection events quiet, so details and the
            // view request run once here for the final row.
            binding = false; SelectionChanged();
        }
        private void SelectionChanged()
        {
            if (binding) return;
            ExcludedItem item = Selected; DetailTitle.Text = item == null ? "Element details" : item.Category + " | " + item.Type;
            // Details are shown sorted by Section and then Property.
            Details.DataSource = item == null ? new List<ValueRow>() : item.Details.OrderBy(delegate(ValueRow d) { return d.Section; }).ThenBy(delegate(ValueRow d) { return d.Property; }).ToList();
            // Old views are cleared at once; new ones arrive later through SetViews, and only for
            // a report that is neither busy nor stale.
            ViewList.Items.Clear(); Availability();
            if (item != null && !busy && !stale) Send(new ReportRequest { Kind = RequestKind.Views, Item = item });
        }
        internal void SetViews(ExcludedItem item, IList<ViewChoice> views)
        {
            // Drops a reply for an item that is no longer selected, such as when the user moved on
            // before the host answered.
            if (Selected == null || Selected.Key != item.Key) return;
            ViewList.Items.Clear(); foreach (ViewChoice view in views) ViewList.Items.Add(view);
            if (ViewList.Items.Count > 0) ViewList.SelectedIndex = 0; Availability();
        }
        private void Availability()
        {
            bool selected = Selected != null;
            scan.Enabled = refresh.Enabled = Scope.Enabled = !busy; Search.Enabled = Elements.Enabled = !busy;
            // Export depends on anything having been examined, not on rows being present, so a
            // scan with zero exclusions can still be exported.
            copy.Enabled = selected && !busy; export.Enabled = report.Examined > 0 && !busy;
            // Zoom needs a current report and at least one world bound. Open additionally needs a
            // chosen view.
            zoom.Enabled = selected && !stale && !busy && Selected.WorldBounds.Count > 0; open.Enabled = zoom.Enabled && ViewList.SelectedItem != null;
            ViewList.Enabled = !busy && !stale && selected;
        }
        private void CopySelected()
        {
            if (Selected == null) return;
            // Writes one tab-separated line per detail in the item's own order, not the sorted
            // grid order. A clipboard failure is reported in the status bar rather than thrown.
            try { Clipboard.SetText(string.Join(Environment.NewLine, Selected.Details.Select(delegate(ValueRow d) { return d.Section + "\t" + d.Property + "\t" + d.Value; }).ToArray())); }
            catch (Exception ex) { SetStatus("Copy failed: " + ex.Message); }
        }
        private void ExportReport()
        {
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "CSV report (*.csv)|*.csv", FileName = "Group Exclusions.csv", OverwritePrompt = true })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The stale flag is passed to the CSV writer. UTF8Encoding(true) writes a byte
                // order mark, and any write error is shown in the status bar.
                try { File.WriteAllText(dialog.FileName, ReportCsv.Write(report, stale), new UTF8Encoding(true)); SetStatus("Report saved"); }
                catch (Exception ex) { SetStatus("Export failed: " + ex.Message); }
            }
        }
    }
}
