/*
 * Builds the ReFamily tool window as a two-tab form. The Current Task page holds scope choices,
 * mode and category pickers, numbered action buttons, a results grid and a progress block. The
 * History page holds a task grid and a detail grid. Every control is created in the constructor
 * and kept in a read-only public field, and the only behaviour wired here is closing the window,
 * opening and disposing the selection menu, and keeping the tab control sized under a named header
 * control. A private Row helper spreads controls over equal-width columns with 8-pixel gaps,
 * ReFamilyTabs paints its own flat tab headers, and ReFamilyWorkspace finds and creates per-tool
 * settings folders.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.InPlaceFamilies
{
    /// <summary>
    /// The fields fix which control each name refers to, but the controls themselves stay open to
    /// change: their text, items, rows and handlers can all be set later.
    /// </summary>
    public sealed class ReFamilyWindow : Form
    {
        public readonly RadioButton Selected;
        public readonly RadioButton WholeProject;
        public readonly ComboBox OutputCategory;
        public readonly RadioButton CurrentView;
        public readonly ComboBox Mode;
        public readonly Button Inspect;
        public readonly Button FilterSelection;
        public readonly Button NewTask;
        public readonly Button ResumeTask;
        public readonly Button HistoryClose;
        public readonly TabControl Pages;
        public readonly TabPage CurrentPage;
        public readonly TabPage HistoryPage;
        public readonly DataGridView HistoryTasks;
        public readonly DataGridView HistoryDetails;
        public readonly Label HistoryTitle;
        public readonly ContextMenuStrip SelectionMenu;
        /// <summary>
        /// The three menu items are added to SelectionMenu only after fonts are applied below, and
        /// none of them gets a click handler in this class.
        /// </summary>
        public readonly ToolStripMenuItem AdvancedFilter;
        public readonly ToolStripMenuItem FamiliesOnly;
        public readonly ToolStripMenuItem InPlaceOnly;
        public readonly Button Create;
        public readonly Button Check;
        public readonly Button Delete;
        public readonly Button Stop;
        public readonly Button Review;
        public readonly Button Reports;
        public readonly Button ExitButton;
        public readonly Label Summary;
        public readonly Label Status;
        public readonly DataGridView Results;
        public readonly TableLayoutPanel ProgressArea;
        public readonly Label ProgressCaption;
        public readonly Label ProgressCount;
        public readonly Label ProgressDetail;
        public readonly ReFamilyProgressBar ProgressBar;

        public ReFamilyWindow()
        {
            // Selected starts checked. The three scope radio buttons share one parent row, so
            // WinForms keeps them mutually exclusive.
            Selected = new RadioButton { Text = "Selected", Checked = true, Dock = DockStyle.Fill };
            WholeProject = new RadioButton { Text = "Whole Project", Dock = DockStyle.Fill };
            OutputCategory = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            CurrentView = new RadioButton { Text = "All in Current View", Dock = DockStyle.Fill };
            Mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            Inspect = new Button { Text = "1. Inspect" };
            FilterSelection = new Button { Text = "Filter Selection" };
            NewTask = new Button { Text = "New Task" };
            ResumeTask = new Button { Text = "Resume Task" };
            HistoryClose = new Button { Text = "Close" };
            // ReFamilyTabs draws its own headers. Fixed size mode with this ItemSize makes every
            // tab 160 by 32 pixels, and those are the rectangles its OnPaint fills and centres
            // text in.
            Pages = new ReFamilyTabs
            {
                SizeMode = TabSizeMode.Fixed,
                ItemSize = new Size(160, 32)
            };
            CurrentPage = new TabPage("Current Task");
            HistoryPage = new TabPage("History");
            HistoryTasks = new DataGridView();
            HistoryDetails = new DataGridView();
            HistoryTitle = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            // Turning off the image margin removes the left icon gutter; none of the three items
            // has an image.
            SelectionMenu = new ContextMenuStrip { ShowImageMargin = false };
            AdvancedFilter = new ToolStripMenuItem("Family kind / categories / scope...");
            FamiliesOnly = new ToolStripMenuItem("Loadable families only");
            InPlaceOnly = new ToolStripMenuItem("Model in-place only");
            Create = new Button { Text = "2. Proceed" };
            Check = new Button { Text = "3. Check (optional)" };
            Delete = new Button { Text = "4. Delete Originals" };
            Stop = new Button { Text = "Pause" };
            Review = new Button { Text = "Review View" };
            Reports = new Button { Text = "Reports Folder" };
            ExitButton = new Button { Text = "Close" };
            Summary = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            Status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            Results = new DataGridView();
            ProgressArea = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                ColumnCount = 1,
                RowCount = 4
            };
            ProgressCaption = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "Ready"
            };
            ProgressCount = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight
            };
            ProgressDetail = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            ProgressBar = new ReFamilyProgressBar
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 2, 0, 2)
            };
            // ClientSize sets the inner area, while MinimumSize limits the outer window, so the
            // client area can shrink only to that minimum less the borders and caption.
            ClientSize = new Size(960, 736);
            MinimumSize = new Size(960, 672);
            StartPosition = FormStartPosition.Manual;
            // The window is placed against the right edge of the primary screen's working area, 24
            // pixels below its top, and Math.Max keeps its left edge on screen. For example, with
            // a working area from 0 to 1920 and a window 976 pixels wide, Left becomes 944; a
            // window wider than the area starts at the area's left edge instead.
            Rectangle visibleArea = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(
                Math.Max(visibleArea.Left, visibleArea.Right - Width),
                visibleArea.Top + 24);
            // ConfigureToolForm runs before Pages is positioned. The Layout handler at the end
            // looks for a header control by name and, when it finds one, replaces the bounds set
            // just below.
            ZalnetraUi.ConfigureToolForm(this, "ZALNETRA ReFamily | 0.5.4 Preview");
            // The starting bounds leave a 48-pixel band at the top and 1-pixel margins elsewhere.
            // Anchoring on all four sides keeps the tabs stretching with the form when no header
            // control is found.
            Pages.Location = new Point(1, 48);
            Pages.Size = new Size(ClientSize.Width - 2, ClientSize.Height - 48 - 2);
            Pages.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            CurrentPage.BackColor = HistoryPage.BackColor = ZalnetraUi.PanelBackground;
            CurrentPage.Padding = HistoryPage.Padding = Padding.Empty;
            // Current Task is added first, so it is tab 0 and is the page shown when the window
            // opens.
            Pages.TabPages.AddRange(new[] { CurrentPage, HistoryPage });
            // The seven rows are: scope buttons (40 px), mode and category (40), action buttons
            // (48), summary (64), the results grid taking the remaining height, the progress block
            // (88) and the bottom buttons (48).
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 7,
                Padding = new Padding(28),
                BackColor = ZalnetraUi.PanelBackground
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (float height in new[] { 40f, 40f, 48f, 64f })
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            // Row sets one row but adds no row style for it. The extra 100 percent style makes
            // that single row fill its 40-pixel cell instead of autosizing.
            TableLayoutPanel scopeRow =
                Row(Selected, CurrentView, WholeProject, NewTask, FilterSelection);
            scopeRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.Controls.Add(scopeRow, 0, 0);
            Mode.Items.AddRange(new object[]
            {
                "Assembly - shared nested families",
                "Independent parts - no parent family"
            });
            // Index 0 is the assembly mode, so a fresh window starts with it selected.
            Mode.SelectedIndex = 0;
            // The category list starts with one entry, Id 0, and selects it, so a selection exists
            // before any other categories are added.
            OutputCategory.Items.Add(new ReFamilyCategoryOption
            {
                Id = 0,
                Name = "Original category"
            });
            OutputCategory.SelectedIndex = 0;
            layout.Controls.Add(Row(Mode, OutputCategory), 0, 1);
            layout.Controls.Add(Row(Inspect, Create, Check, Delete), 0, 2);
            layout.Controls.Add(Summary, 0, 3);
            // These grid settings are the same ones HistoryGrid applies, but here they are set
            // inline for Results.
            Results.Dock = DockStyle.Fill;
            Results.Margin = Padding.Empty;
            Results.ReadOnly = true;
            Results.AllowUserToAddRows = Results.AllowUserToDeleteRows =
                Results.AllowUserToResizeRows = false;
            Results.RowHeadersVisible = false;
            Results.MultiSelect = false;
            Results.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            Results.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            Results.BackgroundColor = ZalnetraUi.InputBackground;
            Results.EnableHeadersVisualStyles = false;
            Results.DefaultCellStyle.BackColor = ZalnetraUi.InputBackground;
            Results.DefaultCellStyle.ForeColor = ZalnetraUi.TextPrimary;
            Results.ColumnHeadersDefaultCellStyle.BackColor = ZalnetraUi.PanelBackground;
            Results.ColumnHeadersDefaultCellStyle.ForeColor = ZalnetraUi.TextPrimary;
            // The four fill weights sum to 100, so with enough width Details gets 60 percent of
            // it. MinimumWidth stops the narrow columns from collapsing when the form is small.
            Results.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Original",
                FillWeight = 14,
                MinimumWidth = 80
            });
            Results.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Result",
                FillWeight = 16,
                MinimumWidth = 92
            });
            Results.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Seconds",
                FillWeight = 10,
                MinimumWidth = 64
            });
            Results.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Details",
                FillWeight = 60,
                MinimumWidth = 180
            });
            // Four equal rows split the 88-pixel progress cell into about 22 pixels each: caption
            // and count, then the bar, the detail line and the status.
            ProgressArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int row = 0; row < 4; row++)
                ProgressArea.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
            // One header row puts the caption left-aligned in the left half and the count
            // right-aligned in the right half.
            TableLayoutPanel progressHeader = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                ColumnCount = 2,
                RowCount = 1
            };
            progressHeader.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            progressHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            progressHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            progressHeader.Controls.Add(ProgressCaption, 0, 0);
            progressHeader.Controls.Add(ProgressCount, 1, 0);
            ProgressArea.Controls.Add(progressHeader, 0, 0);
            ProgressArea.Controls.Add(ProgressBar, 0, 1);
            ProgressArea.Controls.Add(ProgressDetail, 0, 2);
            ProgressArea.Controls.Add(Status, 0, 3);
            layout.Controls.Add(Results, 0, 4);
            layout.Controls.Add(ProgressArea, 0, 5);
            layout.Controls.Add(
                Row(Stop, Review, Reports, ExitButton), 0, 6);
            CurrentPage.Controls.Add(layout);
            // History page rows: title (40 px), task grid (40 percent of the remaining height), an
            // 8-pixel spacer, detail grid (60 percent) and buttons (48).
            var history = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(28),
                ColumnCount = 1,
                RowCount = 5,
                BackColor = ZalnetraUi.PanelBackground
            };
            history.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            history.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            history.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            history.RowStyles.Add(new RowStyle(SizeType.Absolute, 8));
            history.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
            history.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            HistoryGrid(HistoryTasks);
            HistoryGrid(HistoryDetails);
            // Task columns weigh 24 + 24 + 4 × 13 = 100, the same total as the other grids.
            HistoryTasks.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Task",
                FillWeight = 24,
                MinimumWidth = 100
            });
            HistoryTasks.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Started",
                FillWeight = 24,
                MinimumWidth = 128
            });
            foreach (string name in new[]
                { "Elements", "Created", "Passed", "Failed" })
                HistoryTasks.Columns.Add(new DataGridViewTextBoxColumn
                {
                    HeaderText = name,
                    FillWeight = 13,
                    MinimumWidth = 60
                });
            HistoryDetails.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Original",
                FillWeight = 18,
                MinimumWidth = 80
            });
            HistoryDetails.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Result",
                FillWeight = 20,
                MinimumWidth = 100
            });
            HistoryDetails.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Details",
                FillWeight = 62,
                MinimumWidth = 180
            });
            history.Controls.Add(HistoryTitle, 0, 0);
            history.Controls.Add(HistoryTasks, 0, 1);
            history.Controls.Add(HistoryDetails, 0, 3);
            // Two empty panels act as fillers, so Resume Task takes the first quarter and Close
            // the last. These are the same widths the buttons get in the four-control rows on the
            // other page.
            TableLayoutPanel historyButtons = Row(
                ResumeTask,
                new Panel(),
                new Panel(),
                HistoryClose);
            historyButtons.RowStyles.Add(
                new RowStyle(SizeType.Percent, 100));
            history.Controls.Add(historyButtons, 0, 4);
            HistoryPage.Controls.Add(history);
            Controls.Add(Pages);
            Pages.BringToFront();
            // ExitButton and HistoryClose both close the whole form, not just a page. Setting
            // CancelButton lets Esc trigger ExitButton.
            ExitButton.Click += delegate
            {
                Close();
            };
            CancelButton = ExitButton;
            HistoryClose.Click += delegate
            {
                Close();
            };
            // These run after every control is attached to the form. SelectionMenu is not among
            // those controls, which is why its font and colours are set separately below.
            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.UseMonochromeText(this);
            SelectionMenu.Items.AddRange(new ToolStripItem[]
            {
                AdvancedFilter,
                FamiliesOnly,
                InPlaceOnly
            });
            // The font is read from FilterSelection only after ApplyFonts has run, so the menu
            // uses whatever font that call left on the button.
            SelectionMenu.Font = FilterSelection.Font;
            SelectionMenu.BackColor = ZalnetraUi.PanelBackground;
            SelectionMenu.ForeColor =
                FamiliesOnly.ForeColor =
                InPlaceOnly.ForeColor = ZalnetraUi.TextPrimary;
            // The renderer uses SelectionMenuColors, so the dropdown background, borders and hover
            // highlight follow the shared palette.
            SelectionMenu.Renderer = new ToolStripProfessionalRenderer(
                new SelectionMenuColors());
            FilterSelection.Click += delegate
            {
                // Opens the menu directly under the button, anchored at the button's bottom-left
                // corner.
                SelectionMenu.Show(
                    FilterSelection,
                    new Point(0, FilterSelection.Height));
            };
            // The menu is never added to Controls or assigned to any control, so disposing the
            // form does not reach it. This handler releases it along with the form.
            Disposed += delegate
            {
                SelectionMenu.Dispose();
            };
            // Runs on every form layout and looks up a child control by name. If none exists,
            // Pages keeps its earlier bounds and anchors. Otherwise Pages is placed directly under
            // that control, inset on the left, right and bottom by the control's left offset (at
            // least 1 pixel), with width and height clamped to at least 1.
            Layout += delegate
            {
                Control header = Controls["__zentanorHeader"];
                if (header == null)
                    return;
                // Example: a header at Left 4 and Bottom 48 in a 960 by 736 client area gives
                // Pages the bounds (4, 48, 952, 684).
                int inset = Math.Max(1, header.Left);
                Rectangle pageFrame = new Rectangle(
                    inset,
                    header.Bottom,
                    Math.Max(1, ClientSize.Width - (inset * 2)),
                    Math.Max(1, ClientSize.Height - header.Bottom - inset));
                // Skipping the assignment when nothing has changed avoids resizing Pages, and
                // laying out its pages again, on every form layout pass.
                if (Pages.Bounds != pageFrame)
                    Pages.Bounds = pageFrame;
            };
        }

        /// <summary>
        /// Gives both history grids the read-only, single full-row selection, fill-width setup and
        /// palette colours that Results gets inline. The caller adds the columns afterwards.
        /// </summary>
        private static void HistoryGrid(DataGridView grid)
        {
            grid.Dock = DockStyle.Fill;
            grid.Margin = Padding.Empty;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = grid.AllowUserToDeleteRows =
                grid.AllowUserToResizeRows = false;
            grid.RowHeadersVisible = false;
            grid.MultiSelect = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.BackgroundColor = ZalnetraUi.InputBackground;
            grid.EnableHeadersVisualStyles = false;
            grid.DefaultCellStyle.BackColor = ZalnetraUi.InputBackground;
            grid.DefaultCellStyle.ForeColor = ZalnetraUi.TextPrimary;
            grid.ColumnHeadersDefaultCellStyle.BackColor =
                ZalnetraUi.PanelBackground;
            grid.ColumnHeadersDefaultCellStyle.ForeColor =
                ZalnetraUi.TextPrimary;
        }

        /// <summary>
        /// Places the given controls in one row. Each control gets a percentage column, with an
        /// 8-pixel absolute column between neighbours, so n controls take 2n - 1 columns and
        /// control i sits in column 2i. Each control is docked to fill, with 4 pixels above and
        /// below. The Layout handler reads the gap back from column style 1, so callers pass at
        /// least two controls, as every call here does.
        /// </summary>
        private static TableLayoutPanel Row(params Control[] buttons)
        {
            TableLayoutPanel row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                ColumnCount = buttons.Length * 2 - 1,
                RowCount = 1
            };
            for (int i = 0; i < buttons.Length; i++)
            {
                row.ColumnStyles.Add(
                    new ColumnStyle(SizeType.Percent, 100f / buttons.Length));
                if (i + 1 < buttons.Length)
                    row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8));
                buttons[i].Dock = DockStyle.Fill;
                buttons[i].Margin = new Padding(0, 4, 0, 4);
                row.Controls.Add(buttons[i], i * 2, 0);
            }
            // Percentage columns can strand fractional pixels after the
            // 8-pixel gaps. Recalculate the integer width of every action
            // cell on each layout, so all actions in a single row keep the
            // same horizontal extent.
            row.Layout += delegate
            {
                // Example: four controls in a row 801 pixels wide leave 801 - 3 × 8 = 777 pixels.
                // 777 / 4 is 194 remainder 1, so the first column gets 195 and the other three
                // 194, which fills exactly 801.
                int gap = (int)row.ColumnStyles[1].Width;
                int available = Math.Max(
                    0,
                    row.ClientSize.Width - (gap * (buttons.Length - 1)));
                for (int i = 0; i < buttons.Length; i++)
                {
                    ColumnStyle style = row.ColumnStyles[i * 2];
                    int width = (available / buttons.Length)
                        + (i < available % buttons.Length ? 1 : 0);
                    // After the first pass every control column is absolute, so the starting
                    // percentages matter only until this handler runs. The width is written only
                    // when it differs from the current one.
                    style.SizeType = SizeType.Absolute;
                    if (style.Width != width)
                        style.Width = width;
                }
            };
            return row;
        }
        /// <summary>
        /// Palette overrides for the professional renderer. Only these six entries change; every
        /// other entry keeps the base table's colour.
        /// </summary>
        private sealed class SelectionMenuColors : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground { get { return ZalnetraUi.PanelBackground; } }
            public override Color MenuBorder { get { return ZalnetraUi.Border; } }
            public override Color MenuItemBorder { get { return ZalnetraUi.Border; } }
            public override Color MenuItemSelected { get { return ZalnetraUi.InputBackground; } }
            public override Color MenuItemSelectedGradientBegin { get { return ZalnetraUi.InputBackground; } }
            public override Color MenuItemSelectedGradientEnd { get { return ZalnetraUi.InputBackground; } }
        }
    }

    /// <summary>
    /// A tab control drawn entirely by its own OnPaint. UserPaint with AllPaintingInWmPaint and
    /// double buffering skips the system paint and the separate background erase. The
    /// SelectedIndexChanged handler repaints so the highlight follows the newly selected tab.
    /// </summary>
    internal sealed class ReFamilyTabs : TabControl
    {
        internal ReFamilyTabs()
        {
            SetStyle(
                ControlStyles.UserPaint
                    | ControlStyles.AllPaintingInWmPaint
                    | ControlStyles.OptimizedDoubleBuffer,
                true);
            SelectedIndexChanged += delegate { Invalidate(); };
        }

        /// <summary>
        /// Fills the whole control with the panel colour, then draws each tab header. The selected
        /// tab gets the input colour and a 2-pixel underline along its bottom edge, and every tab's
        /// text is centred both ways. Page contents are drawn by the TabPage child controls, not
        /// here.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            using (SolidBrush page = new SolidBrush(
                Rocks.ArrayFamilyByPath.ZalnetraUi.PanelBackground))
            {
                e.Graphics.FillRectangle(page, ClientRectangle);
            }
            for (int i = 0; i < TabCount; i++)
            {
                Rectangle rect = GetTabRect(i);
                using (SolidBrush fill = new SolidBrush(
                    i == SelectedIndex
                        ? Rocks.ArrayFamilyByPath.ZalnetraUi.InputBackground
                        : Rocks.ArrayFamilyByPath.ZalnetraUi.PanelBackground))
                {
                    e.Graphics.FillRectangle(fill, rect);
                }
                TextRenderer.DrawText(
                    e.Graphics,
                    TabPages[i].Text,
                    Font,
                    rect,
                    Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary,
                    TextFormatFlags.HorizontalCenter
                        | TextFormatFlags.VerticalCenter);
                if (i == SelectedIndex)
                {
                    using (Pen underline = new Pen(
                        Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary,
                        2))
                    {
                        e.Graphics.DrawLine(
                            underline,
                            rect.Left,
                            rect.Bottom - 2,
                            rect.Right,
                            rect.Bottom - 2);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Holds the per-tool settings folders under a fixed root, or under the user's local
    /// application data folder when that root does not exist.
    /// </summary>
    internal static class ReFamilyWorkspace
    {
        internal const string Root = @"D:\02 CODEX\01 PROJECTS\02 ZENTANOR";
        /// <summary>
        /// Checks the fixed root again on every call and falls back to a ZENTANOR folder under
        /// local application data. The result is that root followed by work, tool-settings,
        /// ReFamily and the given name; an empty name yields the ReFamily folder itself, and a null
        /// name makes Path.Combine throw. CreateDirectory creates any missing levels and leaves
        /// existing ones alone, so the folder exists whenever the method returns.
        /// </summary>
        internal static string DirectoryFor(string name)
        {
            string root = Directory.Exists(Root)
                ? Root
                : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZENTANOR");
            string path = Path.Combine(root, "work", "tool-settings", "ReFamily", name);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
