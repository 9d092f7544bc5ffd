/*
 * Lays out a three-step export workflow (Selection, Format, Create) as tabs inside a WinForms user
 * control. It places controls supplied by a SmartExporterWorkflowControls instance into nested
 * TableLayoutPanels built with the static Grid and Place helpers. The constructor builds the whole
 * tree at once. After that, UpdateNavigation shows or hides the Back, Next, Create, Preview and
 * Together buttons and resizes their columns whenever the selected tab changes, then PageChanged
 * is raised. An owner-drawn TabControl subclass stretches the tabs across the width and paints
 * them in ZalnetraUi colours, and a separate panel covers the header strip to the right of the
 * last tab. ApplyWorkflowTheme recursively recolours tab pages, grids and combo boxes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath;

internal sealed class SmartExporterWorkflowLayout : UserControl
{
    internal readonly TabControl Pages;
    internal readonly DataGridView OutputGrid;
    internal readonly TableLayoutPanel PdfFields;
    internal readonly TableLayoutPanel PaperFields;
    internal readonly Button NextButton;
    internal readonly Button BackButton;
    internal readonly Label SelectionCount;
    private readonly SmartExporterWorkflowControls controls;
    private readonly TableLayoutPanel actions;
    private readonly Panel pagesHost;
    private readonly Panel tabHeaderCover;
    /// <summary>
    /// When false, the Together button stays hidden and its action column is zero width.
    /// </summary>
    private readonly bool hasTogether;
    internal event EventHandler PageChanged;
    /// <summary>
    /// Read only by UpdateNavigation, so a change shows only on the next call to it.
    /// </summary>
    internal bool SubmitVisible = true;
    /// <summary>
    /// Product of every DPI factor passed to ScaleControl; UpdateNavigation multiplies its pixel
    /// widths by it, so at factor 1.5 the Preview column becomes 128 * 1.5 = 192.
    /// </summary>
    private float layoutScale = 1;
    /// <summary>
    /// Remembers combos that already have the owner-draw handler, so repeated theming never
    /// attaches DrawItem twice.
    /// </summary>
    private readonly HashSet<ComboBox> styledCombos = new();

    internal SmartExporterWorkflowLayout(SmartExporterWorkflowControls controls, bool hasTogether)
    {
        this.controls = controls;
        this.hasTogether = hasTogether;
        Name = "smartExporterWorkflow";
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        Padding = new Padding(28, 8, 28, 8);

        // Rows: 40 px profile strip, all remaining height for the tabs, 24 px selection count, 40
        // px action bar; a negative value means a percentage (see Grid).
        var layout = Grid(1, new float[] { 40, -1, 24, 40 });
        Controls.Add(layout);
        // CreateProfileStrip may dispose ProfileActions and return a new grid holding its
        // children.
        Place(layout, CreateProfileStrip(controls.ProfileActions), 0, 0);
        // The width in ItemSize is replaced by FitTabsToWidth once the control has a size; only
        // the 28 px height is kept.
        Pages = new WorkflowTabs {
            Name = "smartExporterPages",
            Dock = DockStyle.Fill,
            SizeMode = TabSizeMode.Fixed,
            Multiline = false,
            ItemSize = new Size(96, 28),
            Padding = new Point(16, 4),
        };
        pagesHost = new Panel {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            BackColor = ZalnetraUi.PanelBackground,
        };
        Place(layout, pagesHost, 0, 1);
        pagesHost.Controls.Add(Pages);
        // Creation order fixes the tab indexes, and UpdateNavigation treats index 2 ("Create") as
        // the review page.
        var selection = Page("Selection");
        var format = Page("Format");
        var review = Page("Create");
        // Sits above Pages in pagesHost and hides the header area right of the last tab;
        // LayoutTabHeaderCover sizes it.
        tabHeaderCover = new Panel {
            BackColor = ZalnetraUi.PanelBackground,
            TabStop = false,
        };
        pagesHost.Controls.Add(tabHeaderCover);
        tabHeaderCover.BringToFront();
        // The cover depends on both the host width and the tab rectangles, so it is recomputed on
        // either resize and once the tab handle exists.
        pagesHost.SizeChanged += (_, _) => LayoutTabHeaderCover();
        Pages.SizeChanged += (_, _) => LayoutTabHeaderCover();
        Pages.HandleCreated += (_, _) => LayoutTabHeaderCover();

        var top = Grid(1, new float[] { 40, 40, 40, -1 });
        selection.Controls.Add(top);
        // Six columns in one 40 px row; the -1 column is the percentage column that absorbs spare
        // width for the sheet list combo.
        var sheetBar = Grid(6, new float[] { 40 }, 96, -1, 112, 96, 40, 96);
        sheetBar.Name = "smartExporterSheetListBar";
        Place(top, sheetBar, 0, 0);
        Place(sheetBar, TextLabel("Sheet list"), 0, 0);
        Place(sheetBar, controls.SheetSet, 1, 0);
        controls.SaveSet.Text = "Save List...";
        Place(sheetBar, controls.SaveSet, 2, 0);
        Place(sheetBar, controls.UpdateSet, 3, 0);
        // RenameSet and DeleteSet are not placed in the layout; this "..." button opens a menu
        // that stands in for them.
        var sets = new Button { Name = "smartExporterSheetListMenu", Text = "...", AccessibleName = "Sheet list options", Height = 32 };
        var setToolTip = new ToolTip();
        setToolTip.SetToolTip(sets, "Rename or delete sheet list");
        var setMenu = new ContextMenuStrip();
        Control[] setButtons = { controls.RenameSet, controls.DeleteSet };
        var setActions = new Action[] { controls.RenameSetAction, controls.DeleteSetAction };
        // Menu items are added in the same order as setButtons, so item i matches button i in the
        // Opening handler below; item text is copied once here.
        for (var pageIndex = 0; pageIndex < setButtons.Length; pageIndex++)
        {
            var button = (Button)setButtons[pageIndex];
            var action = setActions[pageIndex];
            var item = new ToolStripMenuItem(button.Text);
            // A null action makes the item a no-op instead of throwing.
            item.Click += (_, _) => action?.Invoke();
            setMenu.Items.Add(item);
        }
        // Copies the buttons' current Enabled state each time the menu opens, so the items follow
        // whatever state the caller sets on the buttons.
        setMenu.Opening += (_, _) =>
        {
            Control[] sourceButtons = { controls.RenameSet, controls.DeleteSet };
            for (var pageIndex = 0; pageIndex < sourceButtons.Length; pageIndex++) setMenu.Items[pageIndex].Enabled = sourceButtons[pageIndex].Enabled;
        };
        // Opens the menu just below the button's bottom edge.
        sets.Click += (_, _) => setMenu.Show(sets, new Point(0, sets.Height));
        // Neither the menu nor the tooltip is in any Controls collection, so they are disposed
        // together with this control.
        Disposed += (_, _) => { setMenu.Dispose(); setToolTip.Dispose(); };
        Place(sheetBar, sets, 4, 0);
        Place(sheetBar, controls.Collect, 5, 0);
        var bar = Grid(5, new float[] { 40 }, 136, 112, 80, -1, 216);
        Place(top, bar, 0, 1);
        Place(bar, controls.SelectVisible, 0, 0);
        Place(bar, controls.Clear, 1, 0);
        Place(bar, TextLabel("Filename"), 2, 0);
        Place(bar, controls.Naming, 3, 0);
        Place(bar, controls.EditNaming, 4, 0);
        var filterBar = Grid(7, new float[] { 40 }, 72, 160, 88, 180, 144, -1, 112);
        filterBar.Name = "brivotoExporterSheetFilterBar";
        Place(top, filterBar, 0, 2);
        Place(filterBar, TextLabel("Search"), 0, 0);
        Place(filterBar, controls.Search, 1, 0);
        Place(filterBar, TextLabel("Parameter"), 2, 0);
        Place(filterBar, controls.FilterParameter, 3, 0);
        Place(filterBar, controls.FilterOperator, 4, 0);
        Place(filterBar, controls.FilterValue, 5, 0);
        Place(filterBar, controls.ClearFilters, 6, 0);
        Place(top, controls.SheetGrid, 0, 3);

        var chooseBar = Grid(1, new float[] { 48, 40, -1 });
        format.Controls.Add(chooseBar);
        var formatBar = Grid(4, new float[] { 48 }, 72, 192, 24, -1);
        Place(chooseBar, formatBar, 0, 0);
        Place(formatBar, TextLabel("Formats"), 0, 0);
        Place(formatBar, controls.Formats, 1, 0);
        Place(formatBar, controls.PdfSupport, 3, 0);
        // The two -50 columns split the spare width equally between the PDF and DWG preset combos;
        // the last column is a fixed zero width.
        var presets = Grid(7, new float[] { 40 }, 96, -50, 152, 96, -50, 152, 0);
        presets.Name = "smartExporterPresetGrid";
        Place(chooseBar, presets, 0, 1);
        Place(presets, TextLabel("PDF setup"), 0, 0);
        Place(presets, controls.PdfPreset, 1, 0);
        Place(presets, controls.EditPdf, 2, 0);
        Place(presets, TextLabel("DWG setup"), 3, 0);
        Place(presets, controls.DwgPreset, 4, 0);
        Place(presets, controls.EditDwg, 5, 0);
        // Three equal percentage columns in rows of 256 and 192 px; below 816x448 the panel
        // scrolls. Only cell (2,1) is filled here, and the internal field lets other code fill the
        // rest.
        PdfFields = Grid(3, new float[] { 256, 192 }, -1, -1, -1);
        PdfFields.Name = "smartExporterFormatColumns";
        PdfFields.AutoScroll = true;
        PdfFields.AutoScrollMinSize = new Size(816, 448);
        Place(chooseBar, PdfFields, 0, 2);
        // Group returns the inner grid, so its Parent (the GroupBox) is what goes into the cell;
        // Place then docks it to Fill, so the 192 px row decides its height.
        var pdfMode = Group("File", 4);
        // Tightens the group's rows from Group's 40 px to 34 px so four rows fit inside the
        // GroupBox.
        foreach (RowStyle style in pdfMode.RowStyles) style.Height = 34;
        Place(PdfFields, pdfMode.Parent, 2, 1);
        Place(pdfMode, controls.PdfMode, 0, 0);
        Place(pdfMode, TextLabel("Combined filename"), 0, 1);
        Place(pdfMode, controls.CombinedName, 0, 2);
        Place(pdfMode, controls.KeepDwgPcp, 0, 3);

        var runBar = Grid(1, new float[] { 40, 40, 64, -1 });
        review.Controls.Add(runBar);
        var outputBar = Grid(3, new float[] { 40 }, 104, -1, 104);
        Place(runBar, outputBar, 0, 0);
        Place(outputBar, TextLabel("Output folder"), 0, 0);
        Place(outputBar, controls.Folder, 1, 0);
        Place(outputBar, controls.Browse, 2, 0);
        var otherRun = Grid(3, new float[] { 40 }, -1, 104, 224);
        Place(runBar, otherRun, 0, 1);
        Place(otherRun, controls.Subfolders, 0, 0);
        Place(otherRun, TextLabel("Existing files"), 1, 0);
        Place(otherRun, controls.ExistingFiles, 2, 0);
        // Left empty here; the internal field lets other code add paper controls to its four
        // columns.
        PaperFields = Grid(4, new float[] { 40 }, 152, -50, 104, -50);
        PaperFields.Name = "smartExporterPaperFields";
        Place(runBar, PaperFields, 0, 2);
        OutputGrid = new DataGridView {
            Name = "smartExporterOutputGrid",
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            ReadOnly = true,
            AutoGenerateColumns = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            BackgroundColor = ZalnetraUi.InputBackground,
            BorderStyle = BorderStyle.FixedSingle,
            CellBorderStyle = DataGridViewCellBorderStyle.Single,
            EnableHeadersVisualStyles = false,
        };
        OutputGrid.ColumnHeadersHeight = 32;
        OutputGrid.RowTemplate.Height = 26;
        // Columns marked true share the leftover width, and none can be sorted (see Column).
        OutputGrid.Columns.Add(Column("Number", 112));
        OutputGrid.Columns.Add(Column("Sheet name", 200, true));
        OutputGrid.Columns.Add(Column("Format", 64));
        OutputGrid.Columns.Add(Column("Size", 112));
        OutputGrid.Columns.Add(Column("Orientation", 104));
        OutputGrid.Columns.Add(Column("Filename", 200, true));
        OutputGrid.Columns.Add(Column("Status", 168, true));
        Place(runBar, OutputGrid, 0, 3);

        SelectionCount = TextLabel("0 sheets selected");
        Place(layout, SelectionCount, 0, 2);
        // Initial widths; UpdateNavigation overwrites columns 1, 3, 4 and 5 right after
        // construction and on every page change.
        actions = Grid(7, new float[] { 40 }, -1, 128, 112, 112, 112, hasTogether ? 128 : 0, 96);
        Place(layout, actions, 0, 3);
        Place(actions, controls.Status, 0, 0);
        Place(actions, controls.Preview, 1, 0);
        BackButton = new Button { Name = "smartExporterBack", Text = "Back" };
        NextButton = new Button { Name = "smartExporterNext", Text = "Next" };
        Place(actions, BackButton, 2, 0);
        Place(actions, NextButton, 3, 0);
        Place(actions, controls.Export, 4, 0);
        Place(actions, controls.Together, 5, 0);
        Place(actions, controls.Cancel, 6, 0);
        controls.Export.Text = "Create";
        // The index checks keep Back and Next from moving past the first or last tab.
        BackButton.Click += (_, _) => { if (Pages.SelectedIndex > 0) Pages.SelectedIndex--; };
        NextButton.Click += (_, _) => { if (Pages.SelectedIndex < Pages.TabCount - 1) Pages.SelectedIndex++; };
        // Navigation state is updated before PageChanged fires, so subscribers see the buttons
        // already set for the new page.
        Pages.SelectedIndexChanged += (_, _) => { UpdateNavigation(); PageChanged?.Invoke(this, EventArgs.Empty); };
        // Applies the Selection page's button layout before any page change happens.
        UpdateNavigation();
        LayoutTabHeaderCover();
    }

    protected override void OnLayout(LayoutEventArgs args)
    {
        base.OnLayout(args);
        // Layout can run during construction (for example when the root grid is added) before
        // tabHeaderCover is assigned, hence the null check.
        if (tabHeaderCover != null) LayoutTabHeaderCover();
    }

    private void LayoutTabHeaderCover()
    {
        // Also guards calls made before Pages exists or while it has no tabs.
        if (tabHeaderCover == null || Pages == null || Pages.TabCount == 0) return;
        var lastTab = Pages.GetTabRect(Pages.TabCount - 1);
        // Example: if the last tab ends at x = 287 and the host is 600 wide, the cover starts at
        // 288 and is 312 wide; a narrower host clamps the width to 0.
        var left = Math.Max(0, lastTab.Right + 1);
        var height = Math.Max(ItemSizeHeight(), lastTab.Bottom + 1);
        tabHeaderCover.Bounds = new Rectangle(left, 0, Math.Max(0, pagesHost.ClientSize.Width - left), height);
        // The colour is reapplied each time, so a theme change is picked up on the next layout.
        tabHeaderCover.BackColor = ZalnetraUi.PanelBackground;
        tabHeaderCover.BringToFront();
    }

    /// <summary>
    /// Header height is the tab item height plus 3; the fixed value is only a fallback for when
    /// Pages has not been assigned.
    /// </summary>
    private int ItemSizeHeight() => Pages != null ? Pages.ItemSize.Height + 3 : 30;
    internal void UpdateNavigation()
    {
        // Index 2 is the "Create" tab; every button and column below depends on whether it is
        // showing.
        var review = Pages.SelectedIndex == 2;
        BackButton.Enabled = Pages.SelectedIndex > 0;
        NextButton.Visible = !review;
        controls.Export.Visible = review && SubmitVisible;
        controls.Preview.Visible = review;
        controls.Together.Visible = review && hasTogether;
        // Columns 1, 3, 4 and 5 hold Preview, Next, Export and Together; a hidden button's column
        // is set to 0 so the remaining buttons close up.
        actions.ColumnStyles[1].Width = review ? 128 * layoutScale : 0;
        actions.ColumnStyles[3].Width = review ? 0 : 112 * layoutScale;
        actions.ColumnStyles[4].Width = review && SubmitVisible ? 112 * layoutScale : 0;
        actions.ColumnStyles[5].Width = review && hasTogether ? 128 * layoutScale : 0;
    }

    protected override void ScaleControl(SizeF factor, BoundsSpecified specified)
    {
        // Factors compound: scaling by 1.25 and then by 1.2 leaves layoutScale at 1.5.
        layoutScale *= factor.Width;
        base.ScaleControl(factor, specified);
    }

    /// <summary>
    /// Rebuilds the profile row only when source has exactly four children, placing them in reverse
    /// order so the last child lands in the fill column. Adding a child to the strip removes it
    /// from source, so disposing source afterwards leaves the moved children alive. Any other child
    /// count returns source unchanged.
    /// </summary>
    private static Control CreateProfileStrip(Control source)
    {
        var controls = source.Controls.Cast<Control>().ToArray();
        if (controls.Length != 4) return source;
        var strip = Grid(4, new float[] { 40 }, -1, 112, 112, 144);
        strip.Name = "smartExporterProfileStrip";
        for (var index = 0; index < controls.Length; index++) Place(strip, controls[3 - index], index, 0);
        source.Dispose();
        return strip;
    }

    /// <summary>
    /// Recolours the whole tree, then re-places the header cover and invalidates Pages so its
    /// owner-drawn tabs repaint in the new colours.
    /// </summary>
    internal void ApplyWorkflowTheme()
    {
        ApplyWorkflowTheme(this);
        ZalnetraUi.UseMonochromeText(this);
        if (pagesHost != null) pagesHost.BackColor = ZalnetraUi.PanelBackground;
        if (tabHeaderCover != null) tabHeaderCover.BackColor = ZalnetraUi.PanelBackground;
        LayoutTabHeaderCover();
        Pages.Invalidate();
    }

    private void ApplyWorkflowTheme(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            if (child is TabPage tabPage)
            {
                tabPage.UseVisualStyleBackColor = false;
                tabPage.BackColor = ZalnetraUi.PanelBackground;
            }
            // HashSet.Add returns false for a combo already handled, so owner drawing and its
            // handlers are set up only once per combo.
            if (child is ComboBox combo && styledCombos.Add(combo))
            {
                combo.FlatStyle = FlatStyle.Standard;
                combo.DrawMode = DrawMode.OwnerDrawFixed;
                // Keeps the item height at least the font height plus 4, e.g. a 15 px font gives
                // 19.
                combo.ItemHeight = Math.Max(combo.ItemHeight, combo.Font.Height + 4);
                combo.DrawItem += (_, args) =>
                {
                    using (var background = new SolidBrush(ZalnetraUi.InputBackground))
                        args.Graphics.FillRectangle(background, args.Bounds);
                    // An index below 0 draws the edit area with no selected item, so the combo's
                    // current Text is shown.
                    var text = args.Index < 0 ? combo.Text : combo.GetItemText(combo.Items[args.Index]);
                    TextRenderer.DrawText(args.Graphics, text, combo.Font, args.Bounds, combo.ForeColor,
                        TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                    args.DrawFocusRectangle();
                };
                // Drops disposed combos so the set does not keep them.
                combo.Disposed += (_, _) => styledCombos.Remove(combo);
            }
            // Applies to every combo on every call, including ones styled before.
            if (child is ComboBox themedCombo)
            {
                themedCombo.FlatStyle = FlatStyle.Standard;
            }
            if (child is DataGridView grid)
            {
                grid.EnableHeadersVisualStyles = false;
                grid.BackgroundColor = ZalnetraUi.InputBackground;
                grid.GridColor = ZalnetraUi.Border;
                grid.ColumnHeadersDefaultCellStyle.BackColor = ZalnetraUi.RaisedBackground;
                grid.ColumnHeadersDefaultCellStyle.ForeColor = ZalnetraUi.TextPrimary;
                grid.DefaultCellStyle.BackColor = ZalnetraUi.InputBackground;
                grid.DefaultCellStyle.ForeColor = ZalnetraUi.TextPrimary;
                grid.DefaultCellStyle.SelectionBackColor = ZalnetraUi.Border;
                grid.DefaultCellStyle.SelectionForeColor = ZalnetraUi.TextPrimary;
            }
            ApplyWorkflowTheme(child);
        }
    }

    /// <summary>
    /// Appends a tab to Pages, so call order decides the tab index.
    /// </summary>
    private TabPage Page(string name)
    {
        var page = new TabPage(name) { Name = "smartExporter" + name + "Page", Padding = new Padding(8) };
        Pages.TabPages.Add(page);
        return page;
    }

    internal static Label TextLabel(string text) => new() { Text = text, Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Nested grids get no margin so their cells line up with the parent's; every other control
    /// gets a 4 px gap.
    /// </summary>
    internal static void Place(TableLayoutPanel parent, Control control, int column, int row)
    {
        control.Dock = DockStyle.Fill;
        control.Margin = control is TableLayoutPanel ? Padding.Empty : new Padding(4);
        parent.Controls.Add(control, column, row);
    }

    /// <summary>
    /// A negative value is a percentage of its absolute value and any other value is absolute
    /// pixels, so (-50, -50) gives two half-width columns and 0 gives a hidden column. With no
    /// widths, every column gets the same percentage; when widths are given there must be one per
    /// column.
    /// </summary>
    internal static TableLayoutPanel Grid(int columns, float[] rows, params float[] widths)
    {
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = Padding.Empty, ColumnCount = columns, RowCount = rows.Length };
        for (var index = 0; index < columns; index++)
        {
            var width = widths.Length == 0 ? -1 : widths[index];
            grid.ColumnStyles.Add(new ColumnStyle(width < 0 ? SizeType.Percent : SizeType.Absolute, Math.Abs(width)));
        }
        foreach (var height in rows)
        {
            var amount = (float)height;
            grid.RowStyles.Add(new RowStyle(amount < 0 ? SizeType.Percent : SizeType.Absolute, Math.Abs(amount)));
        }
        return grid;
    }

    /// <summary>
    /// Returns the inner grid, not the GroupBox; callers reach the box through Parent. Height is
    /// rows * 40 + 32, e.g. 192 for four rows.
    /// </summary>
    internal static TableLayoutPanel Group(string name, int rows)
    {
        var group = new GroupBox { Text = name, Dock = DockStyle.Top, Padding = new Padding(8), Height = rows * 40 + 32 };
        var layout = Grid(1, Enumerable.Repeat(40f, rows).ToArray());
        group.Controls.Add(layout);
        return layout;
    }

    /// <summary>
    /// Minimum width is half the requested width, e.g. 56 for a 112 px column.
    /// </summary>
    private static DataGridViewColumn Column(string title, int width, bool fill = false)
    {
        var column = new DataGridViewTextBoxColumn {
            HeaderText = title, Width = width, MinimumWidth = width / 2,
            AutoSizeMode = fill ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None,
        };
        column.SortMode = DataGridViewColumnSortMode.NotSortable;
        return column;
    }

    /// <summary>
    /// Draws its own tabs and gives every tab an equal share of the control's width.
    /// </summary>
    private sealed class WorkflowTabs : TabControl
    {
        /// <summary>
        /// Setting ItemSize can trigger resize handling that calls FitTabsToWidth again; this flag
        /// stops the nested call.
        /// </summary>
        private bool fittingTabs;

        internal WorkflowTabs() => DrawMode = TabDrawMode.OwnerDrawFixed;

        protected override void OnResize(EventArgs args)
        {
            base.OnResize(args);
            FitTabsToWidth();
        }

        protected override void OnControlAdded(ControlEventArgs args)
        {
            base.OnControlAdded(args);
            FitTabsToWidth();
        }

        private void FitTabsToWidth()
        {
            if (fittingTabs || TabCount == 0 || ClientSize.Width <= 0) return;
            fittingTabs = true;
            try
            {
                // Example: a client width of 500 with 3 tabs gives (500 - 4) / 3 = 165; tabs are
                // never narrower than 72.
                var width = Math.Max(72, (ClientSize.Width - 4) / TabCount);
                // Assigns only on a real change, avoiding another relayout when the size is
                // already right.
                if (ItemSize.Width != width || ItemSize.Height != 28) ItemSize = new Size(width, 28);
            }
            finally { fittingTabs = false; }
        }

        /// <summary>
        /// Custom painting goes through the shared DrawTab routine.
        /// </summary>
        protected override void OnDrawItem(DrawItemEventArgs args) => DrawTab(args.Graphics, args.Index);

        protected override void WndProc(ref Message message)
        {
            base.WndProc(ref message);
            // Only this one message code leads to the repaint below, and only with tabs and a live
            // handle.
            if (message.Msg != 0x000f || TabCount == 0 || !IsHandleCreated) return;
            using var graphics = CreateGraphics();
            // The band covers the taller of the item height plus 3 and the first tab's bottom edge
            // plus 1.
            var headerHeight = Math.Max(ItemSize.Height + 3, GetTabRect(0).Bottom + 1);
            using (var brush = new SolidBrush(ZalnetraUi.PanelBackground))
                graphics.FillRectangle(brush, new Rectangle(0, 0, Width, headerHeight));
            // Every tab is redrawn on top of the filled band, so all headers use the custom
            // colours.
            for (var index = 0; index < TabCount; index++) DrawTab(graphics, index);
        }

        private void DrawTab(Graphics graphics, int index)
        {
            if (graphics == null || index < 0 || index >= TabCount) return;
            var rect = GetTabRect(index);
            // The selected tab uses the input background and the others the raised background,
            // each with a border and centred text.
            using (var brush = new SolidBrush(index == SelectedIndex ? ZalnetraUi.InputBackground : ZalnetraUi.RaisedBackground))
                graphics.FillRectangle(brush, rect);
            using (var pen = new Pen(ZalnetraUi.Border)) graphics.DrawRectangle(pen, rect);
            TextRenderer.DrawText(graphics, TabPages[index].Text, Font, rect, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
    }
}
