/*
 * Builds the three-page export wizard by re-parenting the controls held in a
 * SmartExporterWorkflowControls instance into nested TableLayoutPanels, which Grid creates and
 * Place fills. The Back and Next buttons step through the tabs. UpdateNavigation then shows or
 * hides the action buttons and collapses their columns to zero width, using layoutScale so that
 * widths written after DPI scaling still match. A cover panel paints over the tab strip to the
 * right of the last tab, and the nested WorkflowTabs class owner-draws the tabs and stretches them
 * across the width. ApplyWorkflowTheme walks the whole control tree to recolour tab pages, combo
 * boxes and grids.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// In-dialog wizard workflow. Page 1 selects sheets, page 2 chooses output
    /// settings, and page 3 reviews generated file names before creation.
    /// </summary>
    internal sealed class SmartExporterWorkflowLayout : UserControl
    {
        internal readonly TabControl Pages;
        internal readonly DataGridView OutputGrid;
        internal readonly TableLayoutPanel PdfFields;
        internal readonly TableLayoutPanel PaperFields;
        internal readonly Button NextButton;
        internal readonly Button BackButton;
        internal readonly Label SelectionCount;
        /// <summary>
        /// Source of the shared controls; the constructor moves many of them into this layout, so
        /// they end up owned by these grids.
        /// </summary>
        private readonly SmartExporterWorkflowControls controls;
        private readonly TableLayoutPanel actions;
        private readonly Panel pagesHost;
        private readonly Panel tabHeaderCover;
        private readonly bool hasTogether;
        /// <summary>
        /// Assigned once in the constructor; SetMixedFormats widens its second column, which holds
        /// controls.Formats.
        /// </summary>
        private TableLayoutPanel formatBarGrid;
        /// <summary>
        /// Running product of the width factors passed to ScaleControl; absolute widths set after
        /// construction are multiplied by it, so at a 1.5 factor a 112-pixel column becomes 168.
        /// </summary>
        private float layoutScale = 1f;
        /// <summary>
        /// Tracks combos that already have the owner-draw handler, so repeated theme passes attach
        /// DrawItem only once per combo.
        /// </summary>
        private readonly HashSet<ComboBox> styledCombos = new HashSet<ComboBox>();
        /// <summary>
        /// Read only by UpdateNavigation, so a change takes effect on the next navigation update.
        /// </summary>
        internal bool SubmitVisible = true;

        internal SmartExporterWorkflowLayout(
            SmartExporterWorkflowControls controls,
            bool hasTogether)
        {
            this.controls = controls;
            this.hasTogether = hasTogether;
            // With Dpi scaling against a 96-DPI base, ScaleControl receives the ratio of the
            // current DPI to 96.
            Name = "smartExporterWorkflow"; AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            Padding = new Padding(28, 8, 28, 8);
            // Shell rows are the 40-pixel profile strip, the page area, a 24-pixel selection count
            // and the 40-pixel action bar; the -1 row is the only percent row, so it takes all
            // remaining height.
            TableLayoutPanel shell = Grid(1, new[] { 40F, -1F, 24F, 40F });
            Controls.Add(shell);
            // May return a new grid and dispose the original container, so only the returned
            // control is placed.
            Control profileStrip = CreateProfileStrip(controls.ProfileActions);
            Place(shell, profileStrip, 0, 0);

            // Fixed tab sizing is needed because WorkflowTabs rewrites ItemSize to spread the tabs
            // across the control's width.
            Pages = new WorkflowTabs{Name = "smartExporterPages", Dock = DockStyle.Fill,
                SizeMode = TabSizeMode.Fixed, Multiline = false, ItemSize = new Size(96, 28),
                Padding = new Point(16, 4)};
            pagesHost = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty,
                Padding = Padding.Empty, BackColor = ZalnetraUi.PanelBackground };
            Place(shell, pagesHost, 0, 1);
            pagesHost.Controls.Add(Pages);
            TabPage page1 = Page("Selection");
            TabPage page2 = Page("Format");
            TabPage page3 = Page("Create");

            // Added after Pages and brought to front so it sits above the tab strip in z-order.
            tabHeaderCover = new Panel{BackColor = ZalnetraUi.PanelBackground, TabStop = false};
            pagesHost.Controls.Add(tabHeaderCover);
            tabHeaderCover.BringToFront();
            // Tab rectangles move with size changes and are only available once a handle exists,
            // so the cover is repositioned on all three events.
            pagesHost.SizeChanged += (sender, args) => LayoutTabHeaderCover();
            Pages.SizeChanged += (sender, args) => LayoutTabHeaderCover();
            Pages.HandleCreated += (sender, args) => LayoutTabHeaderCover();

            TableLayoutPanel tab1 = Grid(1, new[] { 40F, 40F, 40F, -1F });
            page1.Controls.Add(tab1);
            // Negative widths are percent shares in Grid, so the sheet-list combo at -1 takes
            // whatever the fixed columns leave.
            TableLayoutPanel setBar = Grid(6, new[] { 40F },
                96F, -1F, 112F, 96F, 40F, 96F);
            setBar.Name = "smartExporterSheetListBar"; Place(tab1, setBar, 0, 0);
            Place(setBar, TextLabel("Sheet list"), 0, 0);
            Place(setBar, controls.SheetSet, 1, 0);
            controls.SaveSet.Text = "Save List...";
            Place(setBar, controls.SaveSet, 2, 0);
            Place(setBar, controls.UpdateSet, 3, 0);
            // The "..." button opens a menu whose items take their text from the rename and delete
            // buttons and run the matching actions.
            Button sets = new Button{Name = "smartExporterSheetListMenu",
                Text = "...", AccessibleName = "Sheet list options", Height = 32};
            ToolTip setToolTip = new ToolTip();
            setToolTip.SetToolTip(sets, "Rename or delete sheet list");
            ContextMenuStrip setMenu = new ContextMenuStrip();
            Control[] setActions = new Control[]{controls.RenameSet, controls.DeleteSet};
            Action[] setCommands = new Action[]{controls.RenameSetAction, controls.DeleteSetAction};
            // setActions and setCommands are paired by index, so both arrays must keep the same
            // order and length; each entry must be a Button or the cast throws.
            for (int i = 0; i < setActions.Length; i++)
            {
                Button button = (Button)setActions[i];
                // Copied into a per-iteration local so each click lambda captures its own command
                // rather than the shared loop index.
                Action command = setCommands[i];
                var item = new ToolStripMenuItem(button.Text);
                item.Click += (sender, args) => { if (command != null) command(); };
                setMenu.Items.Add(item);
            }
            // Before each display, every menu item copies the Enabled state of its button; this
            // depends on menu item i matching entry i of the arrays above.
            setMenu.Opening += (sender, args) =>
            {
                Control[] state = new Control[]{controls.RenameSet, controls.DeleteSet};
                for (int i = 0; i < state.Length; i++) setMenu.Items[i].Enabled = state[i].Enabled;
            };
            // Opens the menu just below the button's bottom edge.
            sets.Click += (sender, args) => setMenu.Show(sets, new Point(0, sets.Height));
            // The menu and tooltip sit outside the Controls tree, so they are disposed together
            // with this control.
            Disposed += (sender, args) => { setMenu.Dispose(); setToolTip.Dispose(); };
            Place(setBar, sets, 4, 0);
            Place(setBar, controls.Collect, 5, 0);
            TableLayoutPanel filterActions = Grid(5, new[] { 40F },
                136F, 112F, 80F, -1F, 216F);
            Place(tab1, filterActions, 0, 1); Place(filterActions, controls.SelectVisible, 0, 0);
            Place(filterActions, controls.Clear, 1, 0);
            Place(filterActions, TextLabel("Filename"), 2, 0);
            Place(filterActions, controls.Naming, 3, 0);
            Place(filterActions, controls.EditNaming, 4, 0);
            // The three percent columns split the leftover width 25/35/40 among the search box,
            // the parameter picker and the filter value.
            TableLayoutPanel filters = Grid(7, new[]{40F},
                72F, -25F, 88F, -35F, 144F, -40F, 112F);
            filters.Name = "brivotoExporterSheetFilterBar"; Place(tab1, filters, 0, 2);
            Place(filters, TextLabel("Search"), 0, 0); Place(filters, controls.Search, 1, 0);
            Place(filters, TextLabel("Parameter"), 2, 0);
            Place(filters, controls.FilterParameter, 3, 0);
            Place(filters, controls.FilterOperator, 4, 0);
            Place(filters, controls.FilterValue, 5, 0);
            Place(filters, controls.ClearFilters, 6, 0);
            Place(tab1, controls.SheetGrid, 0, 3);

            TableLayoutPanel tab2 = Grid(1, new[] { 48F, 40F, -1F });
            page2.Controls.Add(tab2);
            TableLayoutPanel row1 = Grid(4, new[] {48F}, 72F, 192F, 24F, -1F);
            formatBarGrid = row1;
            Place(tab2, row1, 0, 0);
            Place(row1, TextLabel("Formats"), 0, 0);
            Place(row1, controls.Formats, 1, 0);
            Place(row1, controls.PdfSupport, 3, 0);
            // The seventh column is a zero-width absolute column, so it takes no space.
            TableLayoutPanel row2 = Grid(7, new[]{40F}, 96F, -50F, 152F, 96F, -50F, 152F, 0F);
            row2.Name = "smartExporterPresetGrid"; Place(tab2, row2, 0, 1);
            Place(row2, TextLabel("PDF setup"), 0, 0);
            Place(row2, controls.PdfPreset, 1, 0);
            Place(row2, controls.EditPdf, 2, 0);
            Place(row2, TextLabel("DWG setup"), 3, 0);
            Place(row2, controls.DwgPreset, 4, 0);
            Place(row2, controls.EditDwg, 5, 0);
            // Three equal percent columns over rows of 256 and 192 pixels; AutoScrollMinSize shows
            // scrollbars once the area is smaller than 816 by 448.
            PdfFields = Grid(3, new[]{256F, 192F}, -1F, -1F, -1F);
            PdfFields.Name = "smartExporterFormatColumns"; PdfFields.AutoScroll = true;
            PdfFields.AutoScrollMinSize = new Size(816, 448);
            Place(tab2, PdfFields, 0, 2);
            // Group returns the inner grid, so the GroupBox is reached through Parent; Place then
            // docks that box to fill column 2, row 1, overriding its Top docking.
            TableLayoutPanel pdfFile = Group("File", 4);
            foreach (RowStyle rowStyle in pdfFile.RowStyles)
                rowStyle.Height = 34F;
            Place(PdfFields, pdfFile.Parent, 2, 1);
            Place(pdfFile, controls.PdfMode, 0, 0);
            Place(pdfFile, TextLabel("Combined filename"), 0, 1);
            Place(pdfFile, controls.CombinedName, 0, 2);
            Place(pdfFile, controls.KeepDwgPcp, 0, 3);
            TableLayoutPanel tab3 = Grid(1, new[] { 40F, 40F, 64F, -1F });
            page3.Controls.Add(tab3);
            TableLayoutPanel outRow = Grid(3, new[] {40F}, 104F, -1F, 104F);
            Place(tab3, outRow, 0, 0); Place(outRow, TextLabel("Output folder"), 0, 0);
            Place(outRow, controls.Folder, 1, 0); Place(outRow, controls.Browse, 2, 0);
            TableLayoutPanel subGrid = Grid(3, new[] { 40F }, -1F, 104F, 224F);
            Place(tab3, subGrid, 0, 1);
            Place(subGrid, controls.Subfolders, 0, 0);
            Place(subGrid, TextLabel("Existing files"), 1, 0);
            Place(subGrid, controls.ExistingFiles, 2, 0);
            PaperFields = Grid(4, new[]{40F}, 152F, -50F, 104F, -50F);
            PaperFields.Name = "smartExporterPaperFields";
            Place(tab3, PaperFields, 0, 2);
            // AutoGenerateColumns is off, so only the seven columns added below are shown.
            OutputGrid = new DataGridView{Name = "smartExporterOutputGrid", Dock = DockStyle.Fill,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, RowHeadersVisible = false, ReadOnly = true,
                AutoGenerateColumns = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false, BackgroundColor = ZalnetraUi.InputBackground,
                BorderStyle = BorderStyle.FixedSingle,
                CellBorderStyle = DataGridViewCellBorderStyle.Single,
                EnableHeadersVisualStyles = false};
            OutputGrid.ColumnHeadersHeight = 32; OutputGrid.RowTemplate.Height = 26;
            // The three fill columns share any width left over by the fixed ones.
            OutputGrid.Columns.Add(Column("Number", 112));
            OutputGrid.Columns.Add(Column("Sheet name", 200, true));
            OutputGrid.Columns.Add(Column("Format", 64));
            OutputGrid.Columns.Add(Column("Size", 112));
            OutputGrid.Columns.Add(Column("Orientation", 104));
            OutputGrid.Columns.Add(Column("Filename", 200, true));
            OutputGrid.Columns.Add(Column("Status", 168, true));
            Place(tab3, OutputGrid, 0, 3);

            SelectionCount = TextLabel("0 sheets selected"); Place(shell, SelectionCount, 0, 2);
            int actionCount = 7;
            // Columns are Status (fill), Preview, Back, Next, Create, Together and Cancel;
            // Together gets no width without hasTogether, and the UpdateNavigation call at the end
            // of the constructor rewrites most of these widths.
            float[] actionWidths = new float[]{-1, 128, 112, 112, 112, hasTogether ? 128F : 0F, 96};
            actions = Grid(actionCount, new[]{40F}, actionWidths);
            Place(shell, actions, 0, 3);
            Place(actions, controls.Status, 0, 0); Place(actions, controls.Preview, 1, 0);
            BackButton = new Button{Name="smartExporterBack", Text="Back"};
            NextButton = new Button{Name="smartExporterNext", Text="Next"};
            Place(actions, BackButton, 2, 0); Place(actions, NextButton, 3, 0);
            Place(actions, controls.Export, 4, 0); Place(actions, controls.Together, 5, 0);
            Place(actions, controls.Cancel, 6, 0); controls.Export.Text = "Create";

            // Both handlers keep the index within 0 to 2, the three pages created above.
            BackButton.Click += (s, a) => { if (Pages.SelectedIndex > 0) Pages.SelectedIndex--; };
            NextButton.Click += (s, a) => { if (Pages.SelectedIndex < 2) Pages.SelectedIndex++; };
            // Also runs when the user clicks a tab directly; the buttons are updated before
            // subscribers to PageChanged are told.
            Pages.SelectedIndexChanged += (s, a) =>
            {
                UpdateNavigation();
                if (PageChanged != null) PageChanged(this, EventArgs.Empty);
            };
            // Called once here so the buttons match the first page before any page change happens.
            UpdateNavigation();
            LayoutTabHeaderCover();
        }

        internal event EventHandler PageChanged;

        protected override void OnLayout(LayoutEventArgs args)
        {
            base.OnLayout(args);
            // Layout can run while the constructor is still adding controls, before the cover
            // exists, hence the null check.
            if (tabHeaderCover != null) LayoutTabHeaderCover();
        }

        private void LayoutTabHeaderCover()
        {
            // With no tabs there is no last tab rectangle to measure from.
            if (tabHeaderCover == null || Pages == null || Pages.TabCount == 0) return;
            // The cover starts one pixel right of the last tab and is at least ItemSize height
            // plus 3 tall; with the 28-pixel tabs that is 31 pixels.
            Rectangle lastTab = Pages.GetTabRect(Pages.TabCount - 1);
            int left = Math.Max(0, lastTab.Right + 1);
            int height = Math.Max(ItemSizeHeight(), lastTab.Bottom + 1);
            // Width is clamped to zero when the tabs reach past the host's client width.
            tabHeaderCover.Bounds = new Rectangle(left, 0,
                Math.Max(0, pagesHost.ClientSize.Width - left), height);
            tabHeaderCover.BackColor = ZalnetraUi.PanelBackground;
            tabHeaderCover.BringToFront();
        }

        private int ItemSizeHeight()
        {
            // Falls back to 30 when Pages is null, otherwise adds the same 3-pixel allowance used
            // for the tab strip.
            return Pages == null ? 30 : Pages.ItemSize.Height + 3;
        }

        internal void SetMixedFormats(bool enabled)
        {
            // Switches the formats column between 448 and 192 pixels times layoutScale; at a scale
            // of 1.25, enabling gives 560.
            if (formatBarGrid != null)
                formatBarGrid.ColumnStyles[1].Width = (enabled ? 448 : 192) * layoutScale;
        }

        internal void UpdateNavigation()
        {
            // Index 2 is the Create page; the checks below depend on there being exactly three
            // pages.
            bool create = Pages.SelectedIndex == 2;
            BackButton.Enabled = Pages.SelectedIndex > 0; NextButton.Visible = !create;
            controls.Export.Visible = create && SubmitVisible; controls.Preview.Visible = create;
            controls.Together.Visible = create && hasTogether;
            // Hidden buttons get zero-width columns so the percent-width Status column absorbs the
            // space; on the first two pages only Back, Next and Cancel keep width, while on
            // Create, Next collapses and Preview plus Create (if SubmitVisible) appear.
            actions.ColumnStyles[1].Width = create ? (128F * layoutScale) : 0F;
            actions.ColumnStyles[3].Width = create ? 0F : (112F * layoutScale);
            actions.ColumnStyles[4].Width = create && SubmitVisible ? (112F * layoutScale) : 0F;
            actions.ColumnStyles[5].Width = create && hasTogether ? (128F * layoutScale) : 0F;
        }

        protected override void ScaleControl(SizeF factor, BoundsSpecified specified)
        {
            // Multiplied before the base call so repeated scalings, such as a later DPI change,
            // accumulate into one factor.
            layoutScale *= factor.Width;
            base.ScaleControl(factor, specified);
        }

        private static Control CreateProfileStrip(Control source)
        {
            // Only a container with exactly four children is rearranged; any other count returns
            // the source unchanged.
            Control[] items = source.Controls.Cast<Control>().ToArray();
            if (items.Length != 4) return source;
            TableLayoutPanel profile = Grid(4, new[]{40F}, -1F, 112F, 112F, 144F);
            profile.Name = "smartExporterProfileStrip";
            for (int i = 0; i < items.Length; i++)
                Place(profile, items[items.Length - 1 - i], i, 0);
            // Adding each child to the new grid removes it from source, so the emptied container
            // can be disposed.
            source.Dispose();
            return profile;
        }

        internal void ApplyWorkflowTheme()
        {
            // The recursive pass runs before the monochrome text pass, and the fixed backgrounds
            // are reapplied afterwards so the last call's colours win.
            ApplyWorkflowTheme(this);
            ZalnetraUi.UseMonochromeText(this);
            if (pagesHost != null)
                pagesHost.BackColor = ZalnetraUi.PanelBackground;
            if (tabHeaderCover != null)
                tabHeaderCover.BackColor = ZalnetraUi.PanelBackground;
            LayoutTabHeaderCover();
            if (Pages != null) Pages.Invalidate();
        }

        private void ApplyWorkflowTheme(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                TabPage page = child as TabPage;
                if (page != null)
                {
                    page.UseVisualStyleBackColor = false;
                    page.BackColor = ZalnetraUi.PanelBackground;
                }
                ComboBox combo = child as ComboBox;
                // HashSet.Add returns false for a combo already styled, so the draw handler is not
                // attached twice.
                if (combo != null && styledCombos.Add(combo))
                {
                    combo.FlatStyle = FlatStyle.Standard;
                    combo.DrawMode = DrawMode.OwnerDrawFixed;
                    // Keeps items at least the font height plus 4 pixels tall, so owner-drawn text
                    // is not clipped.
                    combo.ItemHeight = Math.Max(combo.ItemHeight, combo.Font.Height + 4);
                    combo.DrawItem += (sender, args) =>
                    {
                        using (Brush background = new SolidBrush(ZalnetraUi.InputBackground))
                            args.Graphics.FillRectangle(background, args.Bounds);
                        // An index of -1 means there is no item to draw, so the combo's current
                        // text is drawn instead.
                        string text = args.Index < 0 ? combo.Text : combo.GetItemText(combo.Items[args.Index]);
                        TextRenderer.DrawText(args.Graphics, text, combo.Font,
                            args.Bounds, combo.ForeColor,
                            TextFormatFlags.Left | TextFormatFlags.VerticalCenter
                                | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
                        args.DrawFocusRectangle();
                    };
                    // Removing a disposed combo stops the set from holding controls that no longer
                    // exist.
                    combo.Disposed += (sender, args) => styledCombos.Remove(combo);
                }
                // Runs on every pass, including combos styled earlier.
                if (combo != null) combo.FlatStyle = FlatStyle.Standard;
                DataGridView grid = child as DataGridView;
                if (grid != null)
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
                // Recurses into every child, so controls inside nested grids, groups and pages are
                // themed as well.
                ApplyWorkflowTheme(child);
            }
        }

        private TabPage Page(string name)
        {
            TabPage page = new TabPage(name)
            {Name = "smartExporter" + name + "Page", Padding = new Padding(8)};
            Pages.TabPages.Add(page); return page;
        }

        internal static Label TextLabel(string text)
        {
            return new Label{ Text=text, Dock=DockStyle.Fill, AutoEllipsis=true,
                TextAlign=ContentAlignment.MiddleLeft };
        }

        internal static void Place(TableLayoutPanel parent, Control control, int column, int row)
        {
            control.Dock = DockStyle.Fill;
            // Nested grids get no margin so they line up with their cell edges; other controls get
            // a 4-pixel margin.
            control.Margin = control is TableLayoutPanel ? Padding.Empty : new Padding(4);
            parent.Controls.Add(control, column, row);
        }

        /// <summary>
        /// A negative size is a percent share of its absolute value, and zero or more is absolute
        /// pixels; with no widths every column is 1 percent, and fewer widths than columns throws.
        /// For example, Grid(3, {40F}, -1, 112, -1) gives two equal percent columns around a
        /// 112-pixel one.
        /// </summary>
        internal static TableLayoutPanel Grid(int columns, float[] rows, params float[] widths)
        {
            TableLayoutPanel grid = new TableLayoutPanel { Dock=DockStyle.Fill,
                Margin=Padding.Empty, Padding=Padding.Empty,
                ColumnCount=columns, RowCount=rows.Length };
            for (int i = 0; i < columns; i++)
            {
                float width = widths.Length == 0 ? -1F : widths[i];
                grid.ColumnStyles.Add(new ColumnStyle(width < 0F ? SizeType.Percent : SizeType.Absolute,
                    Math.Abs(width)));
            }
            foreach (float height in rows)
                grid.RowStyles.Add(new RowStyle(height < 0F ? SizeType.Percent : SizeType.Absolute,
                    Math.Abs(height)));
            return grid;
        }

        internal static TableLayoutPanel Group(string name, int rows)
        {
            // The height allows 40 pixels per row plus 32 for the caption and padding, so 4 rows
            // give 192.
            Control group = new GroupBox{ Text=name, Dock=DockStyle.Top,
                Padding=new Padding(8), Height=rows * 40 + 32 };
            // Returns the inner grid rather than the GroupBox; callers reach the box through
            // Parent.
            TableLayoutPanel grid = Grid(1, Enumerable.Repeat(40F, rows).ToArray());
            group.Controls.Add(grid); return grid;
        }

        private static DataGridViewColumn Column(string title, int width, bool fill = false)
        {
            // The minimum width is half the starting width, for example 100 for a 200-pixel
            // column.
            var column = new DataGridViewTextBoxColumn { HeaderText = title, Width = width,
                MinimumWidth = width / 2,
                AutoSizeMode = fill ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None };
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
            return column;
        }
        /// <summary>
        /// Tab control that draws its own tabs and resizes them so together they span the full
        /// client width.
        /// </summary>
        private sealed class WorkflowTabs : TabControl
        {
            /// <summary>
            /// Guards against re-entry, because setting ItemSize can trigger another resize while
            /// the tabs are being fitted.
            /// </summary>
            private bool fittingTabs;
            internal WorkflowTabs()
            {
                DrawMode = TabDrawMode.OwnerDrawFixed;
            }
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
                    // Splits the width minus 4 pixels evenly: 604 pixels across three tabs gives
                    // 200 each, while 200 pixels gives 65, raised to the 72 floor.
                    int width = Math.Max(72, (ClientSize.Width - 4) / TabCount);
                    // ItemSize is written only when it changes, which avoids a needless relayout;
                    // the height stays fixed at 28.
                    if (ItemSize.Width != width || ItemSize.Height != 28)
                        ItemSize = new Size(width, 28);
                }
                finally { fittingTabs = false; }
            }
            protected override void OnDrawItem(DrawItemEventArgs args)
            {
                // The base is not called; all tab painting goes through DrawTab.
                DrawTab(args.Graphics, args.Index);
            }
            protected override void WndProc(ref Message message)
            {
                base.WndProc(ref message);
                // 0x000F is WM_PAINT; after the native paint, the strip is repainted so themed
                // colours replace the system-drawn tab background.
                if (message.Msg != 0x000F || TabCount == 0 || !IsHandleCreated) return;
                using (Graphics graphics = CreateGraphics())
                {
                    // The strip is painted as tall as the larger of ItemSize height plus 3 and the
                    // first tab's bottom plus one.
                    int strip = Math.Max(ItemSize.Height + 3, GetTabRect(0).Bottom + 1);
                    using (Brush panel = new SolidBrush(ZalnetraUi.PanelBackground))
                        graphics.FillRectangle(panel, new Rectangle(0, 0, Width, strip));
                    for (int i = 0; i < TabCount; i++) DrawTab(graphics, i);
                }
            }
            private void DrawTab(Graphics graphics, int index)
            {
                if (graphics == null || index < 0 || index >= TabCount) return;
                Rectangle bounds = GetTabRect(index);
                // The selected tab uses the input background and the other tabs use the raised
                // background, each with a border and centred single-line text.
                using (Brush fill = new SolidBrush(index == SelectedIndex
                    ? ZalnetraUi.InputBackground : ZalnetraUi.RaisedBackground))
                    graphics.FillRectangle(fill, bounds);
                using (Pen border = new Pen(ZalnetraUi.Border))
                    graphics.DrawRectangle(border, bounds);
                TextRenderer.DrawText(graphics, TabPages[index].Text, Font, bounds,
                    ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                        | TextFormatFlags.SingleLine);
            }
        }
    }
}
