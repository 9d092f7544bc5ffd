/*
 * Hosts a review window over its own copy of a source PDF, opened and checked against an expected
 * hash, where users calibrate pages, draw measurement marks, filter a register of marks, export
 * them and compare a page against another PDF. Every slow step (opening, rendering, comparing,
 * writing) goes through Run, which runs the work on a background task, keeps a single operation at
 * a time through the busy flag, and hands the result back on the UI thread. Page requests, filter
 * refreshes and closing are deferred while an operation runs and are replayed when it finishes.
 * The form owns the opened document and the last comparison result, and disposes them once any
 * running task has completed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Zalnetra.PdfPro.Review
{
    /// <summary>Source-bound measurement and review workspace.</summary>
    internal sealed class ReviewWorkspaceForm : Form
    {
        private const int Unit = 8;

        /// <summary>
        /// Opens both the source snapshot and comparison PDFs, and is handed to the output writer
        /// when a marked-up copy is saved.
        /// </summary>
        private readonly IPdfReader reader;
        private readonly string path;
        /// <summary>
        /// Hash the reopened file must match, compared case-insensitively, before any review
        /// session is created.
        /// </summary>
        private readonly string expectedHash;
        /// <summary>
        /// Owned by this form once OpenSnapshot succeeds; background work captures it into a local
        /// first, and Dispose defers releasing it until a running task completes.
        /// </summary>
        private IPdfDocument document;
        /// <summary>
        /// Null until the snapshot opens; most actions call RequireSession, so they fail with a
        /// status message until then.
        /// </summary>
        internal ReviewSession? Session { get; private set; }

        internal readonly ReviewCanvas Canvas = new ReviewCanvas();
        internal readonly DataGridView Register = new DataGridView();
        internal readonly Label Status = new Label();
        internal readonly TabControl Tabs = new TabControl();
        private readonly Panel content = new Panel();
        private readonly FlowLayoutPanel toolbar = Flow();
        /// <summary>
        /// All four are drop-down lists, so they can only hold values the code adds to them.
        /// </summary>
        private readonly ComboBox page = Choice(), kind = Choice(), unit = Choice(), savedTools = Choice();
        private readonly ComboBox statusFilter = Choice(), kindFilter = Choice();
        private readonly NumericUpDown pageFilter = new NumericUpDown {
            Minimum = 0, Maximum = 100000, Dock = DockStyle.Fill
        };
        private readonly TextBox categoryFilter = Input("");
        /// <summary>
        /// Restarted on every keystroke in the text filters, so the register refreshes 180 ms after
        /// the last change instead of once per character.
        /// </summary>
        private readonly Timer filterDelay = new Timer { Interval = 180 };
        private readonly TextBox subject = Input("Measurement"), category = Input("General");
        private readonly TextBox author = Input(Environment.UserName), comment = Input("");
        private readonly TextBox filter = Input("");
        /// <summary>
        /// The lower bound is above zero, so a calibration can never use a zero known length.
        /// </summary>
        private readonly NumericUpDown knownLength = new NumericUpDown {
            Minimum = 0.000001M, Maximum = 1000000000, DecimalPlaces = 6,
            Value = 1000, Dock = DockStyle.Fill
        };
        /// <summary>
        /// One-based page number in the other PDF; Compare subtracts one before passing it on.
        /// </summary>
        private readonly NumericUpDown comparisonPage = new NumericUpDown {
            Minimum = 1, Maximum = 10000, Value = 1, Width = 80
        };
        /// <summary>
        /// Per-channel RGB tolerance in the 0 to 255 range, read on the UI thread before the
        /// comparison starts.
        /// </summary>
        private readonly NumericUpDown comparisonTolerance = new NumericUpDown {
            Minimum = 0, Maximum = 255, Value = 16, Width = 72
        };
        /// <summary>
        /// Zero-based page waiting to be shown; -1 means no request. It is consumed once by
        /// OpenSnapshot or ApplyRequestedPage.
        /// </summary>
        private int requestedPage = -1;
        private readonly PictureBox overlay = new PictureBox(), difference = new PictureBox();
        private readonly Label comparisonInfo = new Label();
        private readonly ReviewToolLibrary library = new ReviewToolLibrary();
        /// <summary>
        /// Its overlay and difference bitmaps are shown in the picture boxes; the images are
        /// detached before the result is disposed.
        /// </summary>
        private ReviewComparisonResult? comparison;
        /// <summary>
        /// True from the start of Run until its completion step runs on the UI thread; a second Run
        /// while it is set throws.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set when the user closes during an operation; the completion step drops the result and
        /// closes the form again.
        /// </summary>
        private bool closeRequested;
        private bool libraryDirty;
        /// <summary>
        /// Reentrancy guard, since the SetBounds calls in LayoutGrid trigger layout events that
        /// call LayoutGrid again.
        /// </summary>
        private bool arrangingGrid;
        private System.Threading.CancellationTokenSource? cancellation;
        /// <summary>
        /// Holds the result of the running operation until it is taken; Dispose releases it if the
        /// form goes away first.
        /// </summary>
        private IDisposable? pendingDelivery;
        /// <summary>
        /// Most recent background task, checked by Dispose to decide whether releasing resources
        /// must wait for it.
        /// </summary>
        private Task? operation;

        internal bool IsBusy { get { return this.busy; } }
        /// <summary>
        /// Before any page is listed SelectedIndex is -1, which this maps to page 0.
        /// </summary>
        private int CurrentPage { get { return Math.Max(0, this.page.SelectedIndex); } }
        protected override bool ShowWithoutActivation
        {
            // The form is shown without taking focus only when this environment variable is
            // exactly "1".
            get { return Environment.GetEnvironmentVariable("BRIVOTO_PDF_QA") == "1"; }
        }

        internal ReviewWorkspaceForm(IPdfReader sourceReader, string sourcePath, string sourceHash)
        {
            this.reader = sourceReader;
            this.path = sourcePath;
            this.expectedHash = sourceHash;

            Size = new Size(1280, 864); MinimumSize = new Size(960, 720);
            Rocks.ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(this, "PDF Review");
            StartPosition = FormStartPosition.CenterParent;
            this.content.Name = "reviewContent";
            this.content.Margin = Padding.Empty;
            Controls.Add(this.content);
            // Three rows: toolbar at a fixed 80, tabs filling the middle, status line at a fixed
            // 40.
            var master = Grid(1, 3);
            master.Name = "reviewMasterGrid";
            master.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            master.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));
            master.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            master.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            toolbar.Name = "reviewActions";
            // Each button goes through the Button helper, so a RequireSession failure appears as
            // status text instead of an unhandled exception.
            toolbar.Controls.AddRange(new Control[] {
                Button("Load review...", LoadReview), Button("Save review as...", SaveReview),
                Button("Load tools...", LoadTools), Button("Save tools as...", SaveTools),
                Button("Undo review", () => { RequireSession(); Session!.Undo(); RefreshReview(); }),
                Button("Cancel operation", () => { if (cancellation != null) cancellation.Cancel(); }),
                Button("Zoom -", () => Canvas.ZoomBy(0.8F)), Button("Zoom +", () => Canvas.ZoomBy(1.25F)),
                Button("Fit review page", () => Canvas.FitPage())
            });
            this.Tabs.Dock = DockStyle.Fill;
            this.Tabs.Margin = Padding.Empty;
            this.Tabs.Name = "reviewTabs";
            var draw = new TabPage("Measure / mark");
            var register = new TabPage("Review register");
            var compare = new TabPage("Compare / overlay");
            this.Tabs.TabPages.AddRange(new TabPage[] { draw, register, compare });
            BuildDrawing(draw); BuildRegister(register); BuildCompare(compare);
            Status.Dock = DockStyle.Fill;
            Status.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            Status.AutoEllipsis = true;
            Status.Text = "Opening an independent source snapshot. Unsaved edits in the main tab are not included.";
            master.Controls.Add(toolbar, 0, 0); master.Controls.Add(Tabs, 0, 1); master.Controls.Add(Status, 0, 2);
            content.Controls.Add(master);
            Rocks.ArrayFamilyByPath.ZalnetraUi.AddVersionFooter(this, new Rocks.ArrayFamilyByPath.ToolReleaseInfo(
                "PDF Review", "0.1.0", new[] {
                    new Rocks.ArrayFamilyByPath.ToolRelease("0.1.0", new DateTime(2026, 9, 9), new[] {
                        "Calibrated length, area and count with reusable review tools.",
                        "Source-bound review sidecars, filtering and CSV reports; original PDF unchanged.",
                        "Raster comparison/overlay foundation. No auto-alignment or embedded PDF measurement annotations."
                    })
                }));
            Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);
            ApplySurface(this);
            Rocks.ArrayFamilyByPath.ZalnetraUi.EnableResponsiveForm(this, MinimumSize);
            // The content panel's bounds depend on the header and footer size, so they are
            // recomputed on each resize.
            this.Resize += (_, __) => this.LayoutGrid();
            this.LayoutGrid();
            // Opening waits for Shown so the window handle exists; Run posts results back with
            // BeginInvoke, which needs that handle.
            this.Shown += (_, __) => OpenSnapshot(null);
            FormClosing += ClosingReview;
            // The timer fires once per burst of typing: it stops itself and then refreshes the
            // register.
            this.filterDelay.Tick += (_, __) => { filterDelay.Stop(); RefreshRegister(); };
        }

        /// <summary>
        /// Zero-based page selection from outside the form; if the session is not open yet or an
        /// operation is running, the request is stored and applied later.
        /// </summary>
        internal void SelectSourcePage(int index)
        {
            if (index < 0) throw new ArgumentOutOfRangeException("index");
            this.requestedPage = index;
            ApplyRequestedPage();
        }

        /// <summary>
        /// Applies a stored page request once there is a session, no operation and no pending
        /// close. Selecting the page fires SelectedIndexChanged, which starts RenderPage. A request
        /// past the last page is dropped with a status message instead of throwing.
        /// </summary>
        private void ApplyRequestedPage()
        {
            if (Session == null || busy || closeRequested || requestedPage < 0) return;
            // The request is cleared before it is used, so it is applied at most once even if the
            // selection change fails.
            int selected = requestedPage; requestedPage = -1;
            if (selected >= page.Items.Count) { Status.Text = "The selected source page is no longer available."; return; }
            page.SelectedIndex = selected;
        }

        private static TableLayoutPanel Grid(int columns, int rows)
        {
            return new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = columns, RowCount = rows,
                Margin = Padding.Empty, Padding = Padding.Empty
            };
        }

        private static FlowLayoutPanel Flow()
        {
            return new FlowLayoutPanel {
                Dock = DockStyle.Fill, Margin = Padding.Empty, AutoScroll = true,
                WrapContents = true
            };
        }

        private static ComboBox Choice()
        {
            return new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 4, 0, 4) };
        }

        private static TextBox Input(string text)
        {
            return new TextBox { Text = text, Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 4) };
        }

        private Button Button(string text, Action action)
        {
            var button = new Button { Text = text, Size = new Size(144, 32), Margin = new Padding(0, 4, 8, 4) };
            button.Click += delegate { try { action(); } catch (Exception ex) { Status.Text = ex.Message; } };
            return button;
        }

        /// <summary>
        /// Places the footer at the bottom and the content panel between header and footer, scaled
        /// from the header height. Example: a header 94 pixels high gives scale 2, padding 56 and a
        /// footer 116 high. Nothing happens until controls with both names exist.
        /// </summary>
        private void LayoutGrid()
        {
            if (this.arrangingGrid || this.content == null) return;
            Control? header = this.Controls["__zentanorHeader"];
            Control? footer = this.Controls["versionFooter"];
            if (header == null || footer == null) return;
            this.arrangingGrid = true;
            try
            {
                float scale = (float)header.Height / 47F;
                int pad = (int)Math.Round(28F * scale);
                int footerHeight = (int)Math.Round(58F * scale);
                footer.SetBounds(0, this.ClientSize.Height - footerHeight, this.ClientSize.Width, footerHeight);
                // Math.Max keeps width and height at least 1 when the window is too small for the
                // padding.
                this.content.SetBounds(pad, header.Bottom + pad, Math.Max(1, this.ClientSize.Width - pad * 2),
                    Math.Max(1, footer.Top - header.Bottom - pad * 2));
            }
            finally { this.arrangingGrid = false; }
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            this.LayoutGrid();
        }

        /// <summary>
        /// Walks the control tree recursively so nested panels and inputs built before this call
        /// get the surface colours.
        /// </summary>
        private static void ApplySurface(Control control)
        {
            if (control is TabPage || control is Panel) control.BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.PanelBackground;
            if (control is TextBox || control is ComboBox || control is NumericUpDown)
            {
                control.BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.InputBackground; control.ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary;
            }
            foreach (Control child in control.Controls) ApplySurface(child);
        }

        /// <summary>
        /// Builds the left column of fixed 224-pixel width with the tool fields and actions, and
        /// puts the canvas in the remaining width.
        /// </summary>
        private void BuildDrawing(TabPage tab)
        {
            var layout = Grid(2, 1);
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 224));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = new Padding(0, 8, 8, 0) };
            var fields = new TableLayoutPanel {
                Dock = DockStyle.Top, ColumnCount = 1, AutoSize = true, Margin = Padding.Empty
            };
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Field(fields, "Source page", page); Field(fields, "Tool", kind); Field(fields, "Output / calibration unit", unit);
            // The tool and unit lists are filled from the enum values in declaration order, and
            // the first kind is selected by default.
            foreach (ReviewKind item in Enum.GetValues(typeof(ReviewKind))) kind.Items.Add(item);
            foreach (ReviewUnit item in Enum.GetValues(typeof(ReviewUnit))) unit.Items.Add(item);
            kind.SelectedIndex = 0; unit.SelectedItem = ReviewUnit.Millimeters;
            Field(fields, "Known calibration length", knownLength);
            // Only arms calibration mode; the calibration itself happens in CompleteShape when the
            // canvas reports the finished two-point shape.
            AddFieldAction(fields, Button("Calibrate page", () => {
                RequireSession(); Canvas.Calibrating = true; Canvas.CancelDraft();
                Status.Text = "Click the two ends of the known length on this source page. Existing quantities on this page will be recalculated.";
            }));
            Field(fields, "Saved review tools", savedTools);
            AddFieldAction(fields, Button("Use saved tool", UseTool));
            AddFieldAction(fields, Button("Save current tool", SaveCurrentTool));
            AddFieldAction(fields, Button("Remove saved tool", () => {
                if (savedTools.SelectedItem == null) return;
                // Marks the library changed so closing or loading another library asks before
                // discarding it.
                library.Remove(((ReviewTool)savedTools.SelectedItem).Id); libraryDirty = true; RefreshTools();
            }));
            Field(fields, "Subject", subject); Field(fields, "Category", category); Field(fields, "Author", author); Field(fields, "Comment", comment);
            AddFieldAction(fields, Button("Finish mark", () => { RequireSession(); Canvas.Finish(); }));
            AddFieldAction(fields, Button("Cancel draft", () => { Canvas.CancelDraft(); Canvas.Calibrating = false; }));
            panel.Controls.Add(fields); layout.Controls.Add(panel, 0, 0); layout.Controls.Add(Canvas, 1, 0); tab.Controls.Add(layout);
            // Rendering is skipped while busy, because Run throws when an operation is already
            // running.
            page.SelectedIndexChanged += delegate { if (Session != null && !busy) RenderPage(); };
            // Changing the tool leaves calibration mode and discards any half-drawn shape, so
            // points from one tool never go into another.
            kind.SelectedIndexChanged += delegate { Canvas.Tool = (ReviewKind)kind.SelectedItem; Canvas.Calibrating = false; Canvas.CancelDraft(); };
            Canvas.ShapeCompleted += CompleteShape;
        }

        /// <summary>
        /// Adds two rows per field: a 24-pixel caption row and a 40-pixel control row. RowCount is
        /// incremented first so the new row index is RowCount minus one.
        /// </summary>
        private static void Field(TableLayoutPanel fields, string title, Control control)
        {
            fields.RowCount += 1; fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            fields.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.BottomLeft },
                0, fields.RowCount - 1);
            fields.RowCount += 1; fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            fields.Controls.Add(control, 0, fields.RowCount - 1);
        }

        private static void AddFieldAction(TableLayoutPanel fields, Button button)
        {
            fields.RowCount += 1; fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            fields.Controls.Add(button, 0, fields.RowCount - 1);
        }

        /// <summary>
        /// Builds the register tab: two filter rows above a read-only grid bound to the rows of the
        /// session, with actions below.
        /// </summary>
        private void BuildRegister(TabPage tab)
        {
            var layout = Grid(1, 3);
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));
            var filters = Grid(1, 2);
            filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            filters.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            filters.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            var upper = Grid(4, 1);
            upper.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
            upper.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            upper.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
            upper.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            upper.Controls.Add(new Label { Text = "Search", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 0);
            upper.Controls.Add(filter, 1, 0);
            upper.Controls.Add(new Label { Text = "Status", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter }, 2, 0);
            // Index 0 is the "All statuses" entry, which Filter turns into no status filter; the
            // enum values follow.
            upper.Controls.Add(statusFilter, 3, 0); statusFilter.Items.Add("All statuses");
            foreach (ReviewStatus state in Enum.GetValues(typeof(ReviewStatus))) statusFilter.Items.Add(state);
            statusFilter.SelectedIndex = 0;
            var lower = Grid(6, 1);
            foreach (int width in new[] { 64, 144, 96, 72, 80 })
                lower.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, width));
            lower.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            lower.Controls.Add(new Label { Text = "Kind", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 0);
            lower.Controls.Add(kindFilter, 1, 0); kindFilter.Items.Add("All kinds");
            foreach (ReviewKind item in Enum.GetValues(typeof(ReviewKind))) kindFilter.Items.Add(item);
            kindFilter.SelectedIndex = 0;
            lower.Controls.Add(new Label { Text = "Page (0=all)", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter }, 2, 0);
            lower.Controls.Add(pageFilter, 3, 0); pageFilter.Margin = new Padding(0, 4, 0, 4);
            lower.Controls.Add(new Label { Text = "Category", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter }, 4, 0);
            lower.Controls.Add(categoryFilter, 5, 0);
            filters.Controls.Add(upper, 0, 0); filters.Controls.Add(lower, 0, 1);
            // Rows are replaced only by rebinding DataSource in RefreshRegister, so the grid
            // itself is read-only.
            Register.Dock = DockStyle.Fill; Register.Margin = Padding.Empty; Register.ReadOnly = true;
            Register.AllowUserToAddRows = false; Register.AllowUserToDeleteRows = false;
            Register.AutoGenerateColumns = false; Register.RowHeadersVisible = false;
            Register.SelectionMode = DataGridViewSelectionMode.FullRowSelect; Register.MultiSelect = false;
            // Columns are bound by property name to the row objects, and only PageNumber gets a
            // different header.
            foreach (var property in new[] { "PageNumber", "Kind", "Subject", "Category", "Author", "Status", "Quantity", "Unit", "Comment" })
                Register.Columns.Add(new DataGridViewTextBoxColumn {
                    DataPropertyName = property, HeaderText = property == "PageNumber" ? "Page" : property,
                    Width = property == "Comment" || property == "Subject" ? 160 : 96
                });
            // Single throws unless exactly one column has this property; the loop above adds
            // exactly one. The format shows up to six decimals and no trailing zeros, so 12.5
            // shows as "12.5".
            System.Linq.Enumerable.Single(Register.Columns.Cast<DataGridViewColumn>(),
                (Func<DataGridViewColumn, bool>)(c => c.DataPropertyName == "Quantity")).DefaultCellStyle.Format = "0.######";
            Register.BackgroundColor = Rocks.ArrayFamilyByPath.ZalnetraUi.InputBackground; Register.DefaultCellStyle.BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.InputBackground; Register.DefaultCellStyle.ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary;
            var actions = new FlowLayoutPanel {
                Dock = DockStyle.Fill, Margin = Padding.Empty, AutoScroll = true, WrapContents = true
            };
            actions.Controls.AddRange(new Control[] {
                Button("Go to page", GoToMark), Button("Edit selected", EditSelected), Button("Remove mark", RemoveSelected),
                Button("Summary", () => { RequireSession(); Rocks.ArrayFamilyByPath.ZalnetraUi.ShowReport(this,
                    "PDF Review", "Filtered review summary", Session!.Summary(Filter())); }),
                Button("Export CSV...", ExportCsv), Button("Save review PDF...", SaveReviewPdf)
            });
            layout.Controls.Add(filters, 0, 0); layout.Controls.Add(Register, 0, 1); layout.Controls.Add(actions, 0, 2);
            tab.Controls.Add(layout);
            // Text filters go through the debounce timer, while the lists and the page number
            // refresh at once.
            filter.TextChanged += DelayFilter;
            categoryFilter.TextChanged += DelayFilter;
            statusFilter.SelectedIndexChanged += delegate { RefreshRegister(); };
            kindFilter.SelectedIndexChanged += delegate { RefreshRegister(); };
            pageFilter.ValueChanged += delegate { RefreshRegister(); };
        }

        /// <summary>
        /// Builds the compare tab: page and tolerance inputs on top, the overlay and difference
        /// images side by side, and an explanation row below.
        /// </summary>
        private void BuildCompare(TabPage tab)
        {
            var layout = Grid(1, 3);
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));
            var top = Flow();
            top.Controls.Add(new Label { Text = "Other PDF page:", Size = new Size(128, 32), TextAlign = System.Drawing.ContentAlignment.MiddleLeft });
            top.Controls.Add(comparisonPage);
            top.Controls.Add(Button("Compare PDF...", Compare));
            top.Controls.Add(new Label { Text = "RGB tolerance:", Size = new Size(120, 32), TextAlign = System.Drawing.ContentAlignment.MiddleLeft });
            top.Controls.Add(comparisonTolerance);
            var images = Grid(2, 1);
            images.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            images.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            images.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            foreach (PictureBox image in new[] { overlay, difference }) {
                image.Dock = DockStyle.Fill; image.SizeMode = PictureBoxSizeMode.Zoom; image.Margin = new Padding(8);
            }
            images.Controls.Add(overlay, 0, 0); images.Controls.Add(difference, 1, 0);
            comparisonInfo.Dock = DockStyle.Fill;
            comparisonInfo.Text = "Left: red/cyan overlay. Right: changed pixels. Source-only comparison at bounded resolution.\r\n" +
                "Same displayed physical page size is required. No stretching or auto-alignment.";
            layout.Controls.Add(top, 0, 0); layout.Controls.Add(images, 0, 1); layout.Controls.Add(comparisonInfo, 0, 2);
            tab.Controls.Add(layout);
        }

        /// <summary>
        /// Used as the guard for actions that touch the session; the exception message becomes
        /// status text through the Button wrappers or CompleteShape.
        /// </summary>
        private void RequireSession()
        {
            if (Session == null || busy) throw new InvalidOperationException("Wait for the source page operation to finish.");
        }

        /// <summary>
        /// Opens the source on a background task and rejects it if its hash differs from the
        /// expected one. A password prompt retries the whole open with the password entered.
        /// </summary>
        private void OpenSnapshot(string? password)
        {
            Run(token => {
                var opened = reader.Open(path, password);
                // Cancellation and hash mismatch both throw here; the catch disposes the
                // just-opened document before passing the error on, so it is not leaked.
                try { token.ThrowIfCancellationRequested();
                    if (!string.Equals(expectedHash, opened.SourceSha256, StringComparison.OrdinalIgnoreCase)) throw new IOException(
                        "The source PDF changed on disk. Reopen it in the main reader before reviewing.");
                    return opened;
                } catch { opened.Dispose(); throw; }
            }, delegate(IPdfDocument opened) {
                // The session is created only after validation. Setting SelectedIndex below fires
                // the page-change handler, which starts RenderPage because busy is already false
                // at this point.
                document = opened; Session = new ReviewSession(document);
                for (int i = 0; i < document.PageCount; i++) page.Items.Add("Page " + (i + 1));
                // A page requested before opening is used as the start page if it exists;
                // otherwise page 0 is shown.
                int start = requestedPage >= 0 && requestedPage < page.Items.Count ? requestedPage : 0;
                requestedPage = -1;
                // The page filter counts from 1 with 0 meaning all pages; its maximum is at least
                // 1 even for a document with no pages.
                pageFilter.Maximum = Math.Max(1, document.PageCount); page.SelectedIndex = start;
            }, delegate(IPdfDocument abandoned) { abandoned.Dispose(); },
            delegate(Exception error) {
                // Only a password error leads to a prompt; a null answer means the user cancelled,
                // and other errors stay as status text.
                if (error is PdfPasswordException) { string value = PdfInputDialog.Ask(this, "Open source snapshot",
                    "Password is used only to reopen this protected source.", "", true); if (value != null) OpenSnapshot(value); } });
        }

        /// <summary>
        /// Renders the current page in the background and then shows it on the canvas with its
        /// marks. The page index and document are captured first so the background work does not
        /// read UI state.
        /// </summary>
        private void RenderPage()
        {
            int index = CurrentPage; IPdfDocument source = document;
            Run(token => { token.ThrowIfCancellationRequested(); return source.Render(index, 1600, 0); }, bitmap => {
                Canvas.SetImage(bitmap); RefreshReview();
                Status.Text = "Source page " + (index + 1) + " | " + (Session!.Calibration(index) == null ? "Not calibrated" : "Calibrated") +
                    " | " + (document.CanEdit ? "Review data is saved separately. Original PDF is unchanged." : document.EditRestriction);
                // The canvas accepts drawing only when the document reports it can be edited;
                // otherwise the status shows the restriction text.
                Canvas.Enabled = document.CanEdit;
            }, bitmap => bitmap.Dispose(), null, true);
        }

        /// <summary>
        /// Builds a tool from the current field values; the name is taken from the subject, and
        /// SaveCurrentTool overwrites it with the name entered.
        /// </summary>
        private ReviewTool CurrentTool()
        {
            return new ReviewTool {
                Name = subject.Text, Subject = subject.Text, Category = category.Text,
                Comment = comment.Text, Kind = (ReviewKind)kind.SelectedItem,
                Unit = (ReviewUnit)unit.SelectedItem
            };
        }

        /// <summary>
        /// Receives a finished shape from the canvas. In calibration mode it must have exactly two
        /// points, which together with the known length and unit calibrate the current page;
        /// otherwise it becomes a new mark with the current tool and author.
        /// </summary>
        private void CompleteShape(IList<ReviewPoint> points)
        {
            try {
                RequireSession();
                if (Canvas.Calibrating) {
                    if (points.Count != 2) throw new InvalidOperationException("Calibration needs exactly two points.");
                    // The decimal known length is converted to double; for example 1000 in
                    // millimetres sets the distance between the two clicked points to 1000.
                    Session!.Calibrate(new ReviewCalibration { Page = CurrentPage, Start = points[0], End = points[1], KnownLength = (double)knownLength.Value, Unit = (ReviewUnit)unit.SelectedItem });
                    Canvas.Calibrating = false; Status.Text = "Page calibrated. Existing measurements on this page were recalculated.";
                } else { Session!.Add(CurrentPage, CurrentTool(), points, author.Text); Status.Text = "Review mark added. Save the review sidecar to retain it."; }
                Canvas.CancelDraft(); RefreshReview();
            } catch (Exception ex) { if (Canvas.Calibrating) Canvas.CancelDraft(); Status.Text = ex.Message; }
        }

        /// <summary>
        /// Converts the filter controls into a filter. Page filter 0 means all pages; any other
        /// value is one-based, so 3 filters zero-based page 2. Index 0 in the kind and status lists
        /// means no filter.
        /// </summary>
        private ReviewFilter Filter()
        {
            return new ReviewFilter {
                Text = filter.Text, Category = categoryFilter.Text,
                Page = pageFilter.Value == 0 ? (int?)null : (int)pageFilter.Value - 1,
                Kind = kindFilter.SelectedIndex <= 0 ? (ReviewKind?)null : (ReviewKind)kindFilter.SelectedItem,
                Status = statusFilter.SelectedIndex <= 0 ? (ReviewStatus?)null : (ReviewStatus)statusFilter.SelectedItem
            };
        }
        private void DelayFilter(object sender, EventArgs e) { filterDelay.Stop(); filterDelay.Start(); }

        /// <summary>
        /// Rebinds the grid to the filtered rows and puts the selection back on the row with the
        /// same Id. It does nothing while busy; Run calls it again when the operation finishes.
        /// </summary>
        private void RefreshRegister()
        {
            if (Session == null || busy) return;
            ReviewRow selected = SelectedRow(); string id = selected == null ? null : selected.Id;
            Register.DataSource = Session.Rows(Filter());
            if (id != null) foreach (DataGridViewRow row in Register.Rows)
                if (((ReviewRow)row.DataBoundItem).Id == id) { Register.CurrentCell = row.Cells[0]; break; }
        }

        /// <summary>
        /// Refreshes the register and gives the canvas the entries of the current page with a label
        /// per Id. For example a subject "Wall" with quantity 12.3456 gets the label "Wall 12.346"
        /// followed by the unit. ToDictionary needs the Ids to be unique among the page rows.
        /// </summary>
        internal void RefreshReview()
        {
            if (Session == null) return;
            RefreshRegister();
            var pageRows = Session.Rows(new ReviewFilter { Page = CurrentPage });
            Canvas.SetEntries(Session.Entries.Where(e => e.Page == CurrentPage).ToList(), pageRows.ToDictionary(
                r => r.Id, r => r.Subject + (r.Quantity == null ? "" : " " + r.Quantity.Value.ToString("0.###", CultureInfo.InvariantCulture) + " " + r.Unit)));
        }

        private ReviewRow SelectedRow() { return Register.CurrentRow == null ? null : Register.CurrentRow.DataBoundItem as ReviewRow; }
        /// <summary>
        /// PageNumber is one-based, hence the minus one; selecting the page triggers rendering and
        /// the first tab is brought to the front.
        /// </summary>
        private void GoToMark() { ReviewRow row = SelectedRow(); if (row == null) return; page.SelectedIndex = row.PageNumber - 1; Tabs.SelectedIndex = 0; }
        private void RemoveSelected() { RequireSession(); ReviewRow row = SelectedRow(); if (row == null) return;
            if (Rocks.ArrayFamilyByPath.ZalnetraUi.Confirm(this, "PDF Review", "Remove review mark?",
            "The original PDF is unchanged. Undo can restore this review mark.", "Remove")) { Session!.Remove(row.Id); RefreshReview(); } }
        /// <summary>
        /// Edits the selected row in a modal dialog; the session is updated only when the dialog
        /// ends with OK.
        /// </summary>
        private void EditSelected()
        {
            RequireSession(); ReviewRow row = SelectedRow(); if (row == null) return;
            using (var dialog = new ReviewEntryEditorForm(row)) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                Session!.Update(row.Id, dialog.Subject.Text, dialog.Category.Text, dialog.Comment.Text, (ReviewStatus)dialog.State.SelectedItem);
                RefreshReview();
            }
        }

        /// <summary>
        /// Rebuilds the list from the library and selects the first tool, so an empty library
        /// leaves nothing selected.
        /// </summary>
        private void RefreshTools() {
            savedTools.Items.Clear(); foreach (ReviewTool tool in library.Tools) savedTools.Items.Add(tool);
            if (savedTools.Items.Count > 0) savedTools.SelectedIndex = 0;
        }
        private void SaveCurrentTool()
        {
            // A null answer means the prompt was cancelled, and nothing is saved.
            string name = PdfInputDialog.Ask(this, "Save review tool", "Library name (geometry and page calibration are not copied)", subject.Text, false);
            if (name == null) return; ReviewTool tool = CurrentTool(); tool.Name = name; library.Add(tool); libraryDirty = true; RefreshTools();
        }
        /// <summary>
        /// Copies a saved tool into the fields. Setting the kind also fires its change handler;
        /// calibration mode and the draft are reset either way.
        /// </summary>
        private void UseTool()
        {
            ReviewTool tool = savedTools.SelectedItem as ReviewTool; if (tool == null) return;
            kind.SelectedItem = tool.Kind; unit.SelectedItem = tool.Unit; subject.Text = tool.Subject; category.Text = tool.Category;
            comment.Text = tool.Comment; Canvas.Calibrating = false; Canvas.CancelDraft();
        }
        /// <summary>
        /// Shows a save or open dialog limited to one suffix and returns the chosen path, or null
        /// if cancelled. Example: ".csv" gives the filter "Review files (*.csv)|*.csv" and the
        /// default extension "csv". The save dialog does not ask before overwriting.
        /// </summary>
        private string Pick(bool save, string suffix, string caption)
        {
            using (FileDialog dialog = save ? (FileDialog)new SaveFileDialog { OverwritePrompt = false }
                : new OpenFileDialog { CheckFileExists = true }) {
                dialog.Title = caption; dialog.Filter = "Review files (*" + suffix + ")|*" + suffix;
                dialog.DefaultExt = suffix.TrimStart('.'); dialog.AddExtension = true;
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
            }
        }
        private void SaveReview()
        { RequireSession(); string target = Pick(true, ".prsreview.json", "Save new review sidecar"); if (target != null) { Session!.SaveNew(target); Status.Text = "Saved source-bound review: " + target; } }
        private void LoadReview()
        {
            // A review with unsaved changes is replaced only after the user confirms.
            RequireSession(); if (Session!.IsDirty && !Rocks.ArrayFamilyByPath.ZalnetraUi.Confirm(this, "PDF Review", "Discard current unsaved review?",
            "Load replaces only the review workspace, never the source PDF.", "Load")) return;
            string source = Pick(false, ".prsreview.json", "Load matching review sidecar"); if (source == null) return;
            // After loading, the draft is dropped and canvas and register are rebuilt from the
            // loaded entries.
            Session.Load(source); Canvas.CancelDraft(); RefreshReview(); Status.Text = "Review loaded after exact source identity validation.";
        }
        private void SaveTools() { string target = Pick(true, ".prstools.json", "Save new review tool library"); if (target != null) { library.SaveNew(target); libraryDirty = false; Status.Text = "Saved reusable review tools."; } }
        private void LoadTools()
        {
            // Loading replaces the tool library, so unsaved tool changes need confirmation first.
            if (libraryDirty && !Rocks.ArrayFamilyByPath.ZalnetraUi.Confirm(this, "PDF Review", "Discard unsaved tool library?", "Loading replaces only the tools in this workspace.", "Load")) return;
            string source = Pick(false, ".prstools.json", "Load review tool library"); if (source == null) return;
            library.Load(source); libraryDirty = false; RefreshTools();
        }
        private void ExportCsv() { RequireSession(); string target = Pick(true, ".csv", "Export filtered review register"); if (target != null) { Session!.ExportCsvNew(target, Filter()); Status.Text = "Exported filtered review register: " + target; } }
        /// <summary>
        /// Captures the filtered marks before the file dialog opens, so the output matches the
        /// filter at the moment of the click.
        /// </summary>
        private void SaveReviewPdf()
        {
            RequireSession();
            ReviewPdfOutput snapshot = ReviewPdfOutput.Capture(Session!, Filter());
            string target = Pick(true, ".pdf", "Save new PDF with filtered review marks (all source pages)");
            if (target != null) SaveReviewPdf(snapshot, target, null);
        }
        /// <summary>
        /// Writes a new PDF with the captured marks on a background task. It passes false for
        /// cancelAfterWork, so once writing has finished a later cancel request does not discard
        /// the result. A password error prompts and retries with the same snapshot and target.
        /// </summary>
        internal void SaveReviewPdf(ReviewPdfOutput snapshot, string target, string? password)
        {
            RequireSession();
            Run(token => { snapshot.WriteNew(this.reader, new PdfiumWriter(), target, password, token); return target; }, saved => {
                Status.Text = "Saved verified PDF copy with " + snapshot.MarkCount + " review marks: " + saved +
                    ". Keep the sidecar for editable measurements.";
            }, null, error => { if (error is PdfPasswordException) { string value = PdfInputDialog.Ask(this,
                "Open protected source", "Password for the immutable source used by this new PDF copy.", "", true); if (value != null) SaveReviewPdf(snapshot, target, value); } }, false);
        }
        /// <summary>
        /// Picks another PDF and compares it with the current page; the one-based page input is
        /// turned into a zero-based index.
        /// </summary>
        private void Compare()
        {
            RequireSession(); string other; using (var picker = new OpenFileDialog { Title = "Choose geometry-compatible PDF", Filter = "PDF files (*.pdf)|*.pdf", CheckFileExists = true }) {
                if (picker.ShowDialog(this) != DialogResult.OK) return; other = picker.FileName;
            }
            CompareSource(other, (int)comparisonPage.Value - 1);
        }

        /// <summary>
        /// Entry point without a password; the overload below retries with one if the other PDF is
        /// protected.
        /// </summary>
        internal void CompareSource(string target, int otherPage)
        {
            RequireSession(); CompareSource(target, otherPage, null);
        }
        private void CompareSource(string target, int otherPage, string? password)
        {
            // Page, tolerance and document are read on the UI thread before the background work
            // starts.
            RequireSession(); int sourcePage = CurrentPage; int tolerance = (int)comparisonTolerance.Value; IPdfDocument source = document;
            Run(token => {
                // The other PDF is opened only for the comparison and disposed when it ends, so
                // only the result images are kept.
                using (IPdfDocument otherDocument = reader.Open(target, password))
                    return ReviewComparison.Compare(source, sourcePage, otherDocument, otherPage, 1536, tolerance, token);
            }, delegate(ReviewComparisonResult result) {
                // The images are detached from the picture boxes before the previous result is
                // disposed, so no control keeps a released bitmap.
                overlay.Image = null; difference.Image = null; if (comparison != null) comparison.Dispose();
                comparison = result; overlay.Image = result.Overlay; difference.Image = result.Difference;
                comparisonInfo.Text = "Source page " + (sourcePage + 1) + " | " + Path.GetFileName(target) + " page " +
                    (otherPage + 1) + "\r\n" + result.Description;
                Status.Text = "Comparison complete. Original PDFs are unchanged; no alignment or stretching was applied."; },
            result => result.Dispose(), delegate(Exception error) { if (error is PdfPasswordException) {
                string value = PdfInputDialog.Ask(this, "Open comparison PDF", "Password is used only for this comparison.", "", true);
                if (value != null) CompareSource(target, otherPage, value); } }, true);
        }

        /// <summary>
        /// Runs work on a background task with its own cancellation source and returns to the UI
        /// thread to finish. That completion step clears busy, re-enables the tabs, then either
        /// drops the result because a close is pending, reports the error and calls failed, or
        /// hands the value to complete. Failed may be null. When cancelAfterWork is true, a cancel
        /// requested while work ran turns even a finished result into a cancellation.
        /// </summary>
        private void Run<T>(Func<System.Threading.CancellationToken, T> work, Action<T> complete,
            Action<T>? abandoned, Action<Exception> failed, bool cancelAfterWork = true)
        {
            if (busy) throw new InvalidOperationException("An operation is already running.");
            // The tabs are disabled for the whole operation, so page, filter and tool changes
            // cannot run at the same time.
            busy = true; Tabs.Enabled = false; cancellation = new System.Threading.CancellationTokenSource(); System.Threading.CancellationTokenSource current = cancellation;
            // The delivery object keeps the result until it is taken and is given the abandoned
            // callback for results that are dropped.
            var delivery = new ReviewResultDelivery<T>(abandoned); pendingDelivery = delivery;
            Status.Text = cancelAfterWork ? "Working on the source snapshot... Cancel is applied at a safe renderer boundary."
                : "Writing a verified new PDF. Cancellation is available before writing starts, not during the native commit.";
            operation = Task.Factory.StartNew(() => {
                MethodInvoker invoker = null;
                Exception error = null;
                // The result is stored before the cancellation check, so a result discarded after
                // cancellation still sits in the delivery and is released when the delivery is
                // disposed.
                try { delivery.Publish(work(current.Token)); if (cancelAfterWork) current.Token.ThrowIfCancellationRequested(); }
                catch (Exception ex) { error = ex; }
                Action finish = delegate {
                    // pendingDelivery and cancellation are cleared only if they still point to
                    // this operation, so a Run started later in this step is not disturbed.
                    if (object.ReferenceEquals(pendingDelivery, delivery)) pendingDelivery = null;
                    busy = false; Tabs.Enabled = true;
                    if (object.ReferenceEquals(cancellation, current)) cancellation = null;
                    current.Dispose();
                    if (closeRequested) delivery.Dispose();
                    else if (error != null) {
                        delivery.Dispose(); Status.Text = error is OperationCanceledException ? "Operation cancelled safely." : error.Message;
                        if (failed != null) failed(error);
                    } else
                        try { T value; if (delivery.TryTake(out value)) complete(value); }
                        catch (Exception ex) { Status.Text = ex.Message; }
                    // Repeats the Close that ClosingReview cancelled while the operation was
                    // running.
                    if (closeRequested) { closeRequested = false; Close(); return; }
                    // busy may be true again here because complete or failed started another Run,
                    // such as a render or a password retry; the deferred page request and register
                    // refresh then wait for that one.
                    if (!busy) { ApplyRequestedPage(); RefreshRegister(); }
                };
                try
                {
                    // With no window handle or a disposed form, the result cannot reach the UI, so
                    // it is released here.
                    if (IsDisposed || !IsHandleCreated)
                    {
                        delivery.Dispose();
                        current.Dispose();
                        return;
                    }
                    invoker = delegate {
                        // The form may be disposed between BeginInvoke and the delegate running,
                        // so it is checked again on the UI thread.
                        if (IsDisposed)
                        {
                            delivery.Dispose();
                            current.Dispose();
                            return;
                        }
                        finish();
                    };
                    BeginInvoke(invoker);
                }
                catch (InvalidOperationException)
                {
                    delivery.Dispose();
                    current.Dispose();
                }
            });
        }

        /// <summary>
        /// During an operation the close is cancelled and remembered, and the active work is
        /// cancelled. Otherwise unsaved review or tool changes need confirmation before the window
        /// closes.
        /// </summary>
        private void ClosingReview(object sender, FormClosingEventArgs e)
        {
            if (busy) { closeRequested = true; if (cancellation != null) cancellation.Cancel(); e.Cancel = true;
                Status.Text = "Finishing the active native operation before closing safely."; return; }
            if ((Session != null && Session.IsDirty || libraryDirty) && !Rocks.ArrayFamilyByPath.ZalnetraUi.Confirm(this,
                "PDF Review", "Discard unsaved review or tools?", "Original PDFs and previously saved review files remain unchanged.", "Discard")) e.Cancel = true;
        }

        /// <summary>
        /// Releases what the form owns. The cancellation source and the document are released only
        /// after a running task completes, because the worker may still be using them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) {
                filterDelay.Stop(); filterDelay.Dispose();
                System.Threading.CancellationTokenSource activeCancellation = cancellation;
                if (activeCancellation != null) {
                    // The token source may already be disposed by the completion step, so that
                    // exception is ignored.
                    try { activeCancellation.Cancel(); } catch (ObjectDisposedException) { }
                    if (operation != null && !operation.IsCompleted) operation.ContinueWith(_ => activeCancellation.Dispose());
                    else activeCancellation.Dispose();
                    cancellation = null;
                }
                if (pendingDelivery != null) { pendingDelivery.Dispose(); pendingDelivery = null; }
                // The images are detached before the comparison result is disposed, for the same
                // reason as in CompareSource.
                overlay.Image = null; difference.Image = null;
                if (comparison != null) { comparison.Dispose(); comparison = null; }
                // The field is cleared before disposal so nothing reaches the document through the
                // form after this point.
                IPdfDocument owned = document;
                document = null;
                if (owned != null) {
                    if (operation != null && !operation.IsCompleted) operation.ContinueWith(_ => owned.Dispose());
                    else owned.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
