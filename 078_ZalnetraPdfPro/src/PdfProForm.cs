/*
 * Hosts a tabbed PDF window in which each tab holds a PdfProDocumentView built around a document
 * from the injected IPdfReader, and a mode bar swaps the toolbar between reading, page editing and
 * output commands. Opening a file runs reader.Open on a background task and hands the result back
 * to the UI thread with BeginInvoke. Every write goes through RunWrite, which locks the controls,
 * calls the PdfiumWriter off the UI thread and reports back on it. The busy flag, the pendingOpens
 * counter and the disposed flag are the shared state that keeps these tasks, button clicks,
 * shortcuts and window closing in step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Zalnetra.PdfPro
{
    internal sealed class PdfProForm : Form
    {
        /// <summary>
        /// Shared by the open, merge and save dialogs, so each of them offers only .pdf files.
        /// </summary>
        internal const string OpenFileFilter = "PDF files (*.pdf)|*.pdf";

        private readonly IPdfReader reader;
        private readonly PdfiumWriter writer = new PdfiumWriter();
        /// <summary>
        /// Each tab's Tag holds its PdfProDocumentView; Current reads the view back from there.
        /// </summary>
        internal readonly TabControl Documents = new PdfDocumentTabs();
        internal readonly FlowLayoutPanel Toolbar = new FlowLayoutPanel();
        internal readonly Label Status = new Label();
        private readonly Panel content;
        private readonly FlowLayoutPanel modes = new FlowLayoutPanel();
        private readonly Button[] modeButtons;
        /// <summary>
        /// The search, reviewText and markType controls live for the whole form and are moved in
        /// and out of the toolbar by SetMode rather than recreated, so their text and selection
        /// carry over between modes.
        /// </summary>
        private readonly TextBox search = new TextBox();
        private readonly TextBox reviewText = new TextBox();
        private readonly ComboBox markType = new ComboBox();
        private readonly Icon productIcon;
        /// <summary>
        /// Set only by RunWrite while a write is in progress; ActionButton, Ctrl+S and OnClosing
        /// all check it.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set first thing in Dispose so that open callbacks still running on background tasks can
        /// see the form is gone and dispose the document they loaded.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Holds "Read", "Edit" or "Output"; SetMode treats any value other than Read or Edit as
        /// Output.
        /// </summary>
        private string mode = "Read";
        /// <summary>
        /// Counts opens that have started but whose result has not yet reached the UI thread;
        /// OpenPdf adds it to the tab count when enforcing the eight-document limit.
        /// </summary>
        private int pendingOpens;

        /// <summary>
        /// Null when no tab is selected or the selected tab's Tag is not a document view.
        /// </summary>
        internal PdfProDocumentView Current =>
            Documents.SelectedTab == null ? null : Documents.SelectedTab.Tag as PdfProDocumentView;
        /// <summary>
        /// Unlike the busy field, this also reports true while documents are still loading.
        /// </summary>
        internal bool IsBusy => busy || pendingOpens > 0;
        /// <summary>
        /// Returns true only when a specific environment variable equals "1", in which case the
        /// window is shown without taking focus.
        /// </summary>
        protected override bool ShowWithoutActivation =>
            Environment.GetEnvironmentVariable("BRIVOTO_PDF_QA") == "1";

        internal PdfProForm(IPdfReader reader)
        {
            this.reader = reader;
            this.Width = 1280;
            this.Height = 864;
            this.MinimumSize = new Size(960, 640);
            Rocks.ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(this, "BRIVOTO PDF Pro");
            ShowInTaskbar = true;
            MinimizeBox = true;
            MaximizeBox = true;
            KeyPreview = true;
            StartPosition = FormStartPosition.CenterScreen;
            productIcon = Rocks.ArrayFamilyByPath.BrivotoPdfBrandPresentation.CreateShellIcon();
            Icon = productIcon;
            // AddWindowActions looks up the header control by name, so it has to run after
            // ConfigureToolForm; if it finds no header it adds nothing.
            AddWindowActions();

            content = new Panel { Name = "pdfProContent", Location = new Point(28, 28) };
            // Provisional size only; LayoutMasterGrid replaces these bounds with values scaled
            // from the real header and footer once both exist.
            content.Size = new Size(ClientSize.Width - 56, ClientSize.Height - 48 - 56 - 58);
            content.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            content.Margin = Padding.Empty;

            TableLayoutPanel grid = new TableLayoutPanel
            {
                Name = "pdfProMasterGrid",
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            // A single column with four rows: a fixed-height mode bar, a fixed-height toolbar, the
            // tab strip taking all remaining height, and a fixed-height status line.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));

            modes.Name = "pdfProModeBar";
            modes.Dock = DockStyle.Fill;
            modes.Margin = Padding.Empty;
            modes.WrapContents = false;
            modes.AutoScroll = true;
            var mark = new Rocks.ArrayFamilyByPath.BrivotoPdfBrandMark();
            mark.Size = new Size(40, 40); mark.Margin = new Padding(0, 0, 16, 0);
            modes.Controls.Add(mark);
            // Only these three buttons go into modeButtons, because SetMode highlights the active
            // mode by comparing each button's Text with the mode string; the text must therefore
            // match the value passed to SetMode exactly.
            modeButtons = new[]
            {
                ActionButton("Read", () => SetMode("Read")),
                ActionButton("Edit", () => SetMode("Edit")),
                ActionButton("Output", () => SetMode("Output"))
            };
            modes.Controls.AddRange(modeButtons);
            modes.Controls.Add(ActionButton("Review", OpenReviewWorkspace));
            modes.Controls.Add(ActionButton("Open files...", PickOpen));
            modes.Controls.Add(ActionButton("Close file", CloseCurrent));

            Toolbar.Name = "pdfProToolbar";
            Toolbar.Dock = DockStyle.Fill;
            Toolbar.Margin = Padding.Empty;
            Toolbar.AutoScroll = true;
            Toolbar.WrapContents = true;

            Documents.Name = "pdfProDocuments";
            Documents.Dock = DockStyle.Fill;
            Documents.Margin = Padding.Empty;
            Documents.DrawMode = TabDrawMode.OwnerDrawFixed;
            Documents.ItemSize = new Size(200, 28);
            Documents.SizeMode = TabSizeMode.Fixed;
            // Owner drawing lets the tabs use theme colours: the selected tab is filled with the
            // input background and the others with the panel background. The title is inset 8 by 2
            // pixels and ellipsised to fit the fixed 200-pixel tab width.
            Documents.DrawItem += delegate(object sender, DrawItemEventArgs args)
            {
                // A negative index can arrive with no tab to paint, so the handler skips it.
                if (args.Index < 0) return;
                using (var brush = new SolidBrush(args.Index == Documents.SelectedIndex
                    ? Rocks.ArrayFamilyByPath.ZalnetraUi.InputBackground : Rocks.ArrayFamilyByPath.ZalnetraUi.PanelBackground))
                    args.Graphics.FillRectangle(brush, args.Bounds);
                TextRenderer.DrawText(args.Graphics, Documents.TabPages[args.Index].Text, Documents.Font,
                    Rectangle.Inflate(args.Bounds, -8, -2),
                    Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            };
            // Switching tabs re-themes and re-renders the newly selected view and applies the
            // current mark tool to its canvas. SetMode then rebuilds the toolbar, and it does so
            // even when the last tab has just been closed and Current is null.
            Documents.SelectedIndexChanged += delegate(object sender, EventArgs args)
            {
                if (Current != null)
                {
                    Current.ApplyTheme();
                    Current.RenderCurrent();
                    ApplyReviewTool();
                }
                SetMode(mode);
            };

            Status.Name = "pdfProStatus";
            Status.Dock = DockStyle.Fill;
            Status.TextAlign = ContentAlignment.MiddleLeft;
            Status.AutoEllipsis = true;
            Status.Text = "Open a PDF to read or review. Save As always preserves source files.";

            grid.Controls.Add(modes, 0, 0);
            grid.Controls.Add(Toolbar, 0, 1);
            grid.Controls.Add(Documents, 0, 2);
            grid.Controls.Add(Status, 0, 3);
            content.Controls.Add(grid);
            Controls.Add(content);

            search.Size = new Size(240, 30);
            search.Margin = new Padding(0, 4, 8, 4);
            search.AccessibleName = "Search document text";
            search.KeyDown += delegate(object sender, KeyEventArgs args)
            {
                // Enter runs the search on the current view, and SuppressKeyPress keeps the key
                // from also reaching the text box.
                if (args.KeyCode == Keys.Return)
                {
                    if (Current != null) Current.Search(search.Text);
                    args.SuppressKeyPress = true;
                }
            };
            reviewText.Size = new Size(288, 30);
            reviewText.Margin = new Padding(0, 4, 8, 4);
            reviewText.Text = "Review note";
            reviewText.AccessibleName = "Comment or stamp text";
            // Every edit to the note text is copied straight to the current canvas's MarkText.
            reviewText.TextChanged += delegate { ApplyReviewTool(); };
            markType.Size = new Size(144, 30);
            markType.Margin = new Padding(0, 4, 8, 4);
            markType.DropDownStyle = ComboBoxStyle.DropDownList;
            // The item order matters: ApplyReviewTool maps these positions 0 to 4 onto mark kinds,
            // with index 0 meaning no drawing tool.
            markType.Items.AddRange(new object[] { "Navigate", "Comment", "Highlight", "Freehand", "Stamp" });
            markType.SelectedIndex = 0;
            markType.DrawMode = DrawMode.OwnerDrawFixed;
            markType.DrawItem += delegate(object sender, DrawItemEventArgs args)
            {
                using (var brush = new SolidBrush(Rocks.ArrayFamilyByPath.ZalnetraUi.InputBackground)) args.Graphics.FillRectangle(brush, args.Bounds);
                // When no item is selected (index -1), the box's current text is drawn instead of
                // a list item.
                string item = args.Index < 0 ? markType.Text : Convert.ToString(markType.Items[args.Index]);
                TextRenderer.DrawText(args.Graphics, item, markType.Font, args.Bounds,
                    Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary, TextFormatFlags.VerticalCenter);
            };
            markType.SelectedIndexChanged += delegate { ApplyReviewTool(); };
            // Builds the initial Read toolbar before fonts are applied, so that ApplyFonts on the
            // next lines also reaches those buttons.
            SetMode("Read");
            Rocks.ArrayFamilyByPath.ZalnetraUi.AddVersionFooter(this, new Rocks.ArrayFamilyByPath.ToolReleaseInfo(
                "BRIVOTO PDF Pro", "0.1.3", new[] { new Rocks.ArrayFamilyByPath.ToolRelease("0.1.3", new DateTime(2026, 9, 9), new[] {
                "Standalone native PDF reading, thumbnails, navigation and text search.",
                "Page organization, merge, split, extract and review annotations.",
                "Save As creates a verified new PDF without overwriting any source.",
                "Signed, interactive-form and permission-restricted documents open read-only. No OCR or original-text replacement." }) }));
            Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);
            Documents.BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.PanelBackground;
            Rocks.ArrayFamilyByPath.ZalnetraUi.EnableResponsiveForm(this, MinimumSize);
            // Resize reruns LayoutMasterGrid so the content panel tracks header and footer sizes
            // as the window changes. The immediate call sets the first layout.
            Resize += delegate { LayoutMasterGrid(); };
            LayoutMasterGrid();
            FormClosing += OnClosing;
            // KeyPreview is set above so these shortcuts fire even when a child control has focus.
            // Ctrl+F switches to Read mode first because the search box only sits on the Read
            // toolbar.
            KeyDown += delegate (object sender, KeyEventArgs args)
            {
                if (args.Control && args.KeyCode == Keys.O) { PickOpen(); args.SuppressKeyPress = true; }
                if (args.Control && args.KeyCode == Keys.S) { if (!busy) SaveCurrent(); args.SuppressKeyPress = true; }
                if (args.Control && args.KeyCode == Keys.F) { SetMode("Read"); search.Focus(); args.SuppressKeyPress = true; }
            };
        }

        private void LayoutMasterGrid()
        {
            // Guards the call made before the content field has been assigned.
            if (content == null) return;
            Control header = Controls["__zentanorHeader"];
            Control footer = Controls["versionFooter"];
            if (header == null || footer == null) return;
            // Every layout measure is derived from the header's height relative to 47. For
            // example, a 94-pixel header gives a scale of 2, a 56-pixel margin and a 116-pixel
            // footer, and the content then starts 56 pixels below the header.
            float scale = header.Height / 47f;
            int margin = (int)Math.Round(28 * scale);
            footer.SetBounds(0, ClientSize.Height - (int)Math.Round(58 * scale), ClientSize.Width,
                (int)Math.Round(58 * scale));
            // The content fills the space between header and footer less a margin on each side.
            // Its height is clamped to at least 1 so that a very small window never produces a
            // negative size.
            content.SetBounds(margin, header.Bottom + margin, ClientSize.Width - margin * 2,
                Math.Max(1, footer.Top - header.Bottom - margin * 2));
        }

        private void AddWindowActions()
        {
            Control header = Controls.Find("__zentanorHeader", true).FirstOrDefault();
            if (header == null) return;
            foreach (string name in new[] { "__zentanorTitle", "__zentanorPoweredBy" })
            {
                Control brand = header.Controls.Find(name, true).FirstOrDefault();
                // Each brand label is narrowed by 80 pixels, but never below 100, to leave room
                // for the two 32-pixel buttons placed 120 and 80 pixels in from the header's right
                // edge.
                if (brand != null) brand.Width = Math.Max(100, brand.Width - 80);
            }
            var minimize = new Button
            {
                Name = "pdfProMinimize",
                Text = "−",
                AccessibleName = "Minimize",
                Size = new Size(32, 32),
                Location = new Point(header.Width - 120, 7),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            var maximize = new Button
            {
                Name = "pdfProMaximize",
                Text = "□",
                AccessibleName = "Maximize or restore",
                Size = new Size(32, 32),
                Location = new Point(header.Width - 80, 7),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            minimize.Click += delegate { WindowState = FormWindowState.Minimized; };
            // The maximize button toggles: maximized goes back to normal, and any other state
            // becomes maximized.
            maximize.Click += delegate { WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; };
            foreach (var button in new[] { minimize, maximize })
            {
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderSize = 1;
                button.FlatAppearance.BorderColor = Rocks.ArrayFamilyByPath.ZalnetraUi.Border;
                button.BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.RaisedBackground;
                button.ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextSecondary;
                button.Font = Rocks.ArrayFamilyByPath.ZalnetraUi.CreateButtonFont(9);
            }
            header.Controls.Add(minimize);
            header.Controls.Add(maximize);
        }

        /// <summary>
        /// Every mode-bar and toolbar button is created here. A click is ignored while a write is
        /// running, and any exception thrown by the action is reported through Failure. Validation
        /// errors inside actions, such as Split's existing-destination check, surface in the same
        /// way.
        /// </summary>
        private Button ActionButton(string text, Action action)
        {
            Button button = new Button
            {
                Text = text,
                Size = new Size(120, 32),
                Margin = new Padding(0, 4, 8, 4),
                AutoEllipsis = false
            };
            button.Click += delegate
            {
                if (busy) return;
                try { action(); }
                catch (Exception exception) { Failure(exception); }
            };
            return button;
        }

        /// <summary>
        /// Rebuilds the toolbar for the given mode and then re-highlights the mode buttons and
        /// reapplies the review tool. It is called on every tab change and after each document is
        /// added.
        /// </summary>
        internal void SetMode(string value)
        {
            mode = value;
            foreach (Control control in Toolbar.Controls.Cast<Control>().ToArray())
            {
                Toolbar.Controls.Remove(control);
                // Discarded buttons and labels are disposed, while the three shared input controls
                // are only detached so the next mode can reuse them.
                if (control != search && control != reviewText && control != markType) control.Dispose();
            }
            if (mode == "Read")
            {
                Toolbar.Controls.AddRange(new Control[]
                {
                    ActionButton("Previous", () => WithView(view => view.Navigate(-1))),
                    ActionButton("Next", () => WithView(view => view.Navigate(1))),
                    ActionButton("Zoom −", () => WithView(view => view.AdjustZoom(0.8))),
                    ActionButton("Zoom +", () => WithView(view => view.AdjustZoom(1.25))),
                    ActionButton("Fit page", () => WithView(view => view.FitPage())),
                    ActionButton("Details / notes", () => WithView(view => view.ShowDetails())),
                    search,
                    ActionButton("Find next", () => WithView(view => view.Search(search.Text)))
                });
            }
            else if (mode == "Edit")
            {
                Toolbar.Controls.AddRange(new Control[]
                {
                    ActionButton("Move before", () => WithView(delegate (PdfProDocumentView view)
                    {
                        // The page keeps its selection as it moves. For example, if the current
                        // page is index 2, it is moved to 1 and index 1 is selected; at index 0
                        // both clamps keep it at 0.
                        int selectedBefore = view.CurrentPage;
                        view.Edit((session, index) => session.Move(index, Math.Max(0, index - 1)));
                        view.Pages.SelectedIndex = Math.Max(0, selectedBefore - 1);
                    })),
                    ActionButton("Move after", () => WithView(delegate (PdfProDocumentView view)
                    {
                        int selectedBefore = view.CurrentPage;
                        // The target is clamped to the last page index, so moving the final page
                        // leaves it where it is. The selection follows it to the following index,
                        // clamped the same way.
                        view.Edit((session, index) => session.Move(index, Math.Min(session.Pages.Count - 1, index + 1)));
                        view.Pages.SelectedIndex = Math.Min(view.Session.Pages.Count - 1, selectedBefore + 1);
                    })),
                    ActionButton("Rotate 90°", () => WithView(view => view.Edit((session, index) => session.Rotate(index, 1)))),
                    ActionButton("Delete page", () => WithView(view => view.Edit((session, index) => session.Delete(index)))),
                    ActionButton("Merge file...", Merge),
                    ActionButton("Undo last mark", () => WithView(view => view.Edit((session, index) => session.UndoLastMark(index)))),
                    markType,
                    reviewText
                });
            }
            else
            {
                Toolbar.Controls.AddRange(new Control[]
                {
                    ActionButton("Save As...", SaveCurrent),
                    ActionButton("Extract...", Extract),
                    ActionButton("Split pages...", Split),
                    new Label
                    {
                        AutoSize = false,
                        Size = new Size(368, 40),
                        Margin = new Padding(0, 0, 8, 0),
                        TextAlign = ContentAlignment.MiddleLeft,
                        Text = "Preserve page size, vectors and review marks. New files only."
                    }
                });
            }
            Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(Toolbar);
            foreach (Button button in modeButtons)
            {
                button.BackColor = button.Text == mode
                    ? Rocks.ArrayFamilyByPath.ZalnetraUi.InputBackground
                    : Rocks.ArrayFamilyByPath.ZalnetraUi.RaisedBackground;
                button.FlatAppearance.BorderColor = button.Text == mode
                    ? Rocks.ArrayFamilyByPath.ZalnetraUi.BorderStrong : Rocks.ArrayFamilyByPath.ZalnetraUi.Border;
            }
            ApplyReviewTool();
        }

        private void ApplyReviewTool()
        {
            // With no document open there is no canvas to configure.
            if (Current == null) return;
            // A tool is active only in Edit mode with an item other than Navigate chosen. Index 1
            // maps to Comment, 2 to Highlight, 3 (Freehand) to Ink and 4 to Stamp; in any other
            // case the tool is null.
            Current.Canvas.ActiveTool = mode == "Edit" && markType.SelectedIndex > 0
                ? (PdfMarkKind?)(markType.SelectedIndex == 1 ? PdfMarkKind.Comment
                    : markType.SelectedIndex == 2 ? PdfMarkKind.Highlight
                    : markType.SelectedIndex == 3 ? PdfMarkKind.Ink : PdfMarkKind.Stamp)
                : null;
            Current.Canvas.MarkText = reviewText.Text;
            // The drag hint appears only when a drawing tool is active; otherwise the previous
            // status text stays.
            if (Current.Canvas.ActiveTool != null)
                Status.Text = "Drag on the page to add " + markType.Text + ". Changes are written only by Save As.";
        }

        /// <summary>
        /// Funnels every view command through a single null check, so a command given with no
        /// document open shows a hint instead of failing.
        /// </summary>
        private void WithView(Action<PdfProDocumentView> action)
        {
            if (Current == null) { Status.Text = "Open a PDF first."; return; }
            action(Current);
        }

        private void OpenReviewWorkspace()
        {
            Zalnetra.PdfPro.Review.ReviewWorkspaceForm workspace = PrepareReviewWorkspace();
            if (workspace == null) return;
            // Shows the workspace owned by this form, which lets OnClosing find it through
            // OwnedForms, then restores it if minimized and brings it to the front.
            if (!workspace.Visible) workspace.Show(this);
            if (workspace.WindowState == FormWindowState.Minimized)
                workspace.WindowState = FormWindowState.Normal;
            workspace.Activate();
            Status.Text = "Review workspace opened for the selected source page. Its PDF output always uses a new file.";
        }

        internal Zalnetra.PdfPro.Review.ReviewWorkspaceForm PrepareReviewWorkspace()
        {
            PdfProDocumentView view = Current;
            if (view == null) { Status.Text = "Open a PDF first."; return null; }
            // The source is taken from the page currently shown, and every check below compares
            // against that single document.
            IPdfDocument source = view.Session.Pages[view.CurrentPage].Source;
            // Review is allowed only when the session is an unmodified one-to-one image of that
            // source: not dirty, the same page count, and each page i being source page i with no
            // extra rotation and no marks. After a merge, for instance, the page count exceeds the
            // source's and the review is refused.
            if (view.Session.IsDirty || view.Session.Pages.Count != source.PageCount ||
                view.Session.Pages.Where((page, index) => page.Source != source || page.SourcePage != index ||
                    page.AdditionalQuarterTurns != 0 || page.Marks.Count != 0).Any())
            {
                Status.Text = "Save and reopen the edited copy before starting a source-bound review.";
                return null;
            }
            Zalnetra.PdfPro.Review.ReviewWorkspaceForm workspace =
                Zalnetra.PdfPro.Review.PdfReviewIntegration.GetOrCreate(reader, source);
            // The workspace is pointed at the current page's number within the source, not its
            // position in the session.
            workspace.SelectSourcePage(view.Session.Pages[view.CurrentPage].SourcePage);
            return workspace;
        }

        private void PickOpen()
        {
            using (OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Open documents",
                Filter = OpenFileFilter,
                Multiselect = true,
                CheckFileExists = true
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Each chosen file is opened independently, so once the eight-document limit is
                // reached the remaining files are skipped with a status message.
                foreach (string path in dialog.FileNames) OpenPdf(path, null);
            }
        }

        internal void OpenPdf(string path, string password)
        {
            // In-flight opens count towards the limit. With six tabs and two opens pending, a
            // ninth request is refused.
            if (Documents.TabCount + pendingOpens >= 8)
            {
                Status.Text = "Close a document before opening more than eight files.";
                return;
            }
            // Incremented on the UI thread before the task starts; only the marshalled callback
            // decrements it.
            pendingOpens++;
            Status.Text = "Opening " + Path.GetFileName(path) + "...";
            Task.Factory.StartNew(delegate
            {
                IPdfDocument document = null;
                Exception failure = null;
                try
                {
                    // The extension check is case-insensitive, so ".PDF" passes. Any other
                    // extension becomes an ordinary failure reported through Failure.
                    if (!string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("This build opens PDF files only. Experimental model viewers are not included.");
                    document = reader.Open(path, password);
                }
                catch (Exception exception) { failure = exception; }
                // If the form was disposed while the file was loading, there is nowhere to show
                // the document, so it is disposed here rather than passed to BeginInvoke.
                if (disposed)
                {
                    if (document != null) document.Dispose();
                    return;
                }
                try
                {
                    // AddDocument and every other UI change must run on the UI thread, so the
                    // result is marshalled there.
                    BeginInvoke((MethodInvoker)delegate
                    {
                        pendingOpens--;
                        // The form can be disposed between the BeginInvoke call and this callback
                        // running, so the check is repeated.
                        if (disposed)
                        {
                            if (document != null) document.Dispose();
                            return;
                        }
                        if (failure != null)
                        {
                            // A password prompt is offered only on the first attempt, when the
                            // password is still null. If the retry with a password also fails, the
                            // error goes through the normal Failure path; cancelling the prompt
                            // returns null and nothing more happens.
                            if (failure is PdfPasswordException && password == null)
                            {
                                string newPassword = PdfInputDialog.Ask(this, "Open protected PDF", "Password (used only for this open operation)", string.Empty, true);
                                if (newPassword != null) OpenPdf(path, newPassword);
                            }
                            else Failure(failure);
                            return;
                        }
                        AddDocument(document);
                    });
                }
                catch (InvalidOperationException)
                {
                    // BeginInvoke throws InvalidOperationException when the window handle is not
                    // available, and in that case the loaded document is disposed here.
                    if (document != null) document.Dispose();
                }
            });
        }

        internal void AddDocument(IPdfDocument document)
        {
            PdfProDocumentView view = new PdfProDocumentView(document);
            TabPage tab = new TabPage(Path.GetFileName(document.SourcePath))
            {
                Tag = view,
                Padding = new Padding(0, 8, 0, 0),
                BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.PanelBackground,
                ToolTipText = document.SourcePath
            };
            // A view's status messages reach the status line only while that view's tab is
            // selected.
            view.StatusChanged += delegate(string message) { if (Current == view) Status.Text = message; };
            view.Changed += delegate
            {
                // The tab title gains " *" while the session is dirty. Because the tabs are
                // owner-drawn, Invalidate is needed to repaint the new text.
                tab.Text = Path.GetFileName(document.SourcePath) + (view.Session.IsDirty ? " *" : string.Empty);
                Documents.Invalidate();
            };
            tab.Controls.Add(view);
            Documents.TabPages.Add(tab);
            Documents.SelectedTab = tab;
            view.ApplyTheme();
            ApplyReviewTool();
            // Rebuilds the toolbar for the current mode now that a view exists for its commands to
            // act on.
            SetMode(mode);
            // Read-only documents show the document's own reason in the status line instead of the
            // confirmation message.
            Status.Text = document.CanEdit
                ? "Opened. The source file remains unchanged."
                : document.EditRestriction;
        }

        private void CloseCurrent()
        {
            if (Documents.SelectedTab == null) return;
            // Confirmation is asked for only when the session has unsaved changes; a clean tab
            // closes at once.
            if (Current != null && Current.Session.IsDirty &&
                !PdfInputDialog.Confirm(this, "Discard unsaved copy?", "This closes the unsaved review copy. The original PDF is unchanged."))
                return;
            TabPage selected = Documents.SelectedTab;
            Documents.TabPages.Remove(selected);
            // Disposing the tab also disposes its child controls, which include the document view.
            selected.Dispose();
        }

        private void SaveCurrent()
        {
            WithView(delegate(PdfProDocumentView view)
            {
                // The default file name comes from the first source. For example, "report.pdf" is
                // offered as "report - reviewed.pdf".
                string target = PickSave(Path.GetFileNameWithoutExtension(view.Session.Sources[0].SourcePath) + " - reviewed.pdf");
                if (target == null) return;
                RunWrite(() => writer.SaveCopy(view.Session, target), delegate
                {
                    // Runs only when the write succeeded. It clears the dirty state and removes
                    // the " *" from the selected tab's title.
                    view.Session.MarkSaved();
                    Documents.SelectedTab.Text = Path.GetFileName(view.Session.Sources[0].SourcePath);
                    view.UpdateDetails(null);
                    Status.Text = "Saved verified new copy: " + target;
                });
            });
        }

        /// <summary>
        /// Returns the chosen path, or null if the dialog is cancelled; every caller stops on null.
        /// </summary>
        private string PickSave(string name)
        {
            using (SaveFileDialog dialog = new SaveFileDialog
            {
                Title = "Save a new PDF copy",
                Filter = OpenFileFilter,
                DefaultExt = "pdf",
                AddExtension = true,
                OverwritePrompt = false,
                FileName = name
            })
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
        }

        private void Merge()
        {
            WithView(delegate(PdfProDocumentView view)
            {
                using (OpenFileDialog dialog = new OpenFileDialog
                {
                    Title = "Append PDF pages",
                    Filter = OpenFileFilter,
                    CheckFileExists = true
                })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    // The document is opened on the UI thread. If Append throws, it is disposed
                    // and the exception is rethrown so ActionButton reports it.
                    IPdfDocument document = reader.Open(dialog.FileName, null);
                    try { view.Session.Append(document); }
                    catch { document.Dispose(); throw; }
                    // The page list is rebuilt to include the appended pages, passing the current
                    // page index.
                    view.RebuildPages(view.CurrentPage);
                    Status.Text = "Pages appended to the unsaved copy.";
                }
            });
        }

        private void Extract()
        {
            WithView(delegate(PdfProDocumentView view)
            {
                // The prompt is pre-filled with the one-based number of the current page;
                // returning null means the prompt was cancelled.
                string pages = PdfInputDialog.Ask(this, "Extract pages", "Page numbers or ranges, for example 1,3-5", (view.CurrentPage + 1).ToString(), false);
                if (pages == null) return;
                // The ranges are parsed against the session's page count before the save dialog
                // appears, so invalid input fails before any file is chosen.
                int[] selected = PdfPageRanges.Parse(pages, view.Session.Pages.Count);
                string target = PickSave("Extracted pages.pdf");
                if (target == null) return;
                RunWrite(() => writer.SavePages(view.Session, selected, target), delegate { Status.Text = "Saved extracted pages: " + target; });
            });
        }

        private void Split()
        {
            WithView(delegate(PdfProDocumentView view)
            {
                string first = PickSave("Split page.pdf");
                if (first == null) return;
                string directory = Path.GetDirectoryName(first);
                string prefix = Path.GetFileNameWithoutExtension(first);
                // The chosen name serves as the base for one file per page. Choosing "Book.pdf"
                // for a three-page session gives "Book - 0001.pdf" to "Book - 0003.pdf" in the
                // same folder.
                string[] targets = Enumerable.Range(1, view.Session.Pages.Count)
                    .Select(i => Path.Combine(directory, prefix + " - " + i.ToString("0000") + ".pdf")).ToArray();
                // Every destination is checked before anything is written. A clash throws to
                // ActionButton, which reports it, and no file is created.
                foreach (string target in targets)
                    if (File.Exists(target) || Directory.Exists(target))
                        throw new IOException("A split destination exists. Choose another base name.");
                RunWrite(delegate
                {
                    // When any page fails, remove the pages already written
                    // so no incomplete split is left behind.
                    var saved = new List<string>();
                    try
                    {
                        for (int i = 0; i < targets.Length; i++)
                        {
                            // Target i receives exactly session page index i.
                            writer.SavePages(view.Session, new[] { i }, targets[i]);
                            saved.Add(targets[i]);
                        }
                    }
                    catch
                    {
                        foreach (string target in saved)
                            try { File.Delete(target); } catch { }
                        throw;
                    }
                }, delegate
                {
                    Status.Text = "Saved " + targets.Length + " separate pages in " + directory;
                });
            });
        }

        /// <summary>
        /// Disables the mode bar, toolbar and tabs and sets busy, then runs the write on a
        /// background task. Back on the UI thread it re-enables everything and calls either Failure
        /// or the completion callback, so completed runs only when the operation threw nothing.
        /// </summary>
        private void RunWrite(Action operation, Action completed)
        {
            busy = true;
            modes.Enabled = false;
            Toolbar.Enabled = false;
            Documents.Enabled = false;
            Status.Text = "Writing and verifying a new PDF copy...";
            Task.Factory.StartNew(delegate
            {
                Exception failure = null;
                try { operation(); } catch (Exception exception) { failure = exception; }
                BeginInvoke((MethodInvoker)delegate
                {
                    busy = false;
                    modes.Enabled = true;
                    Toolbar.Enabled = true;
                    Documents.Enabled = true;
                    if (failure != null) Failure(failure);
                    else completed();
                });
            });
        }

        private void OnClosing(object sender, FormClosingEventArgs args)
        {
            // Closing is refused while a write is running.
            if (busy)
            {
                args.Cancel = true;
                Status.Text = "Wait for the current save to finish safely.";
                return;
            }
            // Each owned review workspace is asked to close. If one stays undisposed, its own
            // closing was cancelled, and the main window then stays open too.
            foreach (Zalnetra.PdfPro.Review.ReviewWorkspaceForm workspace in
                OwnedForms.OfType<Zalnetra.PdfPro.Review.ReviewWorkspaceForm>().ToArray())
            {
                workspace.Close();
                if (!workspace.IsDisposed)
                {
                    args.Cancel = true;
                    Status.Text = "The review workspace must finish or confirm its pending changes before closing.";
                    return;
                }
            }
            // A single confirmation covers all tabs with unsaved sessions; declining it keeps the
            // window open.
            if (Documents.TabPages.Cast<TabPage>().Any(tab =>
                tab.Tag is PdfProDocumentView && ((PdfProDocumentView)tab.Tag).Session.IsDirty) &&
                !PdfInputDialog.Confirm(this, "Discard unsaved copies?", "Some review copies are not saved. Closing does not modify their original PDFs."))
                args.Cancel = true;
        }

        /// <summary>
        /// Reports the message in both the status line and a modal message box.
        /// </summary>
        private void Failure(Exception error)
        {
            Status.Text = error.Message;
            Rocks.ArrayFamilyByPath.ZalnetraUi.ShowMessage(this, "BRIVOTO PDF Pro", "Operation not completed", error.Message, MessageBoxIcon.Exclamation);
        }

        protected override void Dispose(bool disposing)
        {
            // Set before anything else so that open callbacks still in flight see it. The shell
            // icon is detached from the form before it is disposed.
            disposed = true;
            if (disposing)
            {
                Icon = null;
                productIcon.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
