/*
 * Shows one generated PDF sheet inside an embedded web browser in a fixed three-row layout: an
 * identity header, the browser and an action bar. The header text comes from the preview result,
 * including sheet number and name, paper size, orientation, renderer and render notice. Navigation
 * waits until the form's Shown event. If building the file URI or navigating throws, the same path
 * is handed to the Windows shell instead, which is also what the "Open exact PDF" button does. The
 * form owns the shell icon it creates and disposes it with itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class BrivotoPdfPreviewForm : Form
    {
        /// <summary>
        /// Supplies the header text and the PDF path used by both navigation and the shell
        /// fallback.
        /// </summary>
        readonly BrivotoPdfPreviewResult preview;
        readonly WebBrowser browser;
        /// <summary>
        /// Owned by this form and released in Dispose, so it is kept in a field rather than only
        /// assigned to Icon.
        /// </summary>
        readonly System.Drawing.Icon productIcon;

        public BrivotoPdfPreviewForm(BrivotoPdfPreviewResult preview)
        {
            if (preview == null) throw new ArgumentNullException("preview");
            this.preview = preview;
            ZalnetraUi.ConfigureToolForm(this, "BRIVOTO PDF Pro Preview");
            Text = "ZENTANOR | BRIVOTO PDF Pro Preview";
            StartPosition = FormStartPosition.CenterParent;
            Width = 1040;
            Height = 760;
            MinimumSize = new System.Drawing.Size(760, 540);
            ShowIcon = false;
            ShowInTaskbar = false;
            productIcon = BrivotoPdfBrandPresentation.CreateShellIcon();
            Icon = productIcon;

            // The panel leaves a 28 px gap on the left, right and top. Its height subtracts a
            // further 48 + 56 px, so the bottom gap is larger; the four-way anchor keeps these
            // gaps as the form resizes.
            var content = new Panel {
                Name = "brivotoPdfPreviewContent",
                Location = new System.Drawing.Point(28, 28),
                Size = new System.Drawing.Size(ClientSize.Width - 56, ClientSize.Height - 48 - 56),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            var master = new TableLayoutPanel {
                Name = "brivotoPdfPreviewMaster",
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            master.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Row heights are a 96 px header, a browser row that takes all remaining height, and a
            // 56 px action bar.
            master.RowStyles.Add(new RowStyle(SizeType.Absolute, 96f));
            master.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            master.RowStyles.Add(new RowStyle(SizeType.Absolute, 56f));
            content.Controls.Add(master);
            Controls.Add(content);

            var identity = new TableLayoutPanel {
                Name = "brivotoPdfPreviewIdentity",
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            // Column 0 is a 48 px square for the brand mark and column 1 takes the rest for the
            // title. Row 0 is 32 px for the title and row 1 holds the detail line.
            identity.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48f));
            identity.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            identity.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            identity.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            identity.Controls.Add(new BrivotoPdfBrandMark { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 16, 0) }, 0, 0);
            var title = new Label {
                AutoSize = false,
                AutoEllipsis = true,
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Text = "BRIVOTO PDF PRO PREVIEW  |  " + preview.SheetNumber + " — " + preview.SheetName,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            var detail = new Label {
                AutoSize = false,
                AutoEllipsis = true,
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Text = "Target: " + preview.Paper.DisplaySize
                    + "  |  " + preview.Paper.Orientation
                    + "  |  " + preview.Renderer
                    + "  |  " + preview.RenderAnalysis.PreviewNotice,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            identity.Controls.Add(title, 1, 0);
            // The detail line starts in column 0 and spans both columns, so it begins under the
            // brand mark rather than under the title.
            identity.Controls.Add(detail, 0, 1);
            identity.SetColumnSpan(detail, 2);
            master.Controls.Add(identity, 0, 0);

            browser = new WebBrowser {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 8, 0, 8),
                AllowNavigation = true,
                AllowWebBrowserDrop = false,
                IsWebBrowserContextMenuEnabled = true,
                ScriptErrorsSuppressed = true,
                WebBrowserShortcutsEnabled = true
            };
            master.Controls.Add(browser, 0, 1);

            var actions = new TableLayoutPanel {
                Name = "brivotoPdfPreviewActions",
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = new Padding(0, 8, 0, 8)
            };
            // The note takes the leftover width and the two buttons get 160 px each, so at the 760
            // px minimum width the note still keeps most of the bar.
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160f));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160f));
            var renderer = new Label {
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                Text = "Zoom and pan are provided by the installed Windows PDF viewer.",
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            var openExact = new Button {
                Name = "brivotoPdfOpenExact",
                Dock = DockStyle.Fill,
                Text = "Open exact PDF",
                Margin = new Padding(8, 0, 0, 0)
            };
            openExact.Click += delegate { OpenInSystemViewer(); };
            var close = new Button {
                Name = "brivotoPdfPreviewClose",
                Dock = DockStyle.Fill,
                Text = "Close",
                Margin = new Padding(8, 0, 0, 0)
            };
            close.Click += delegate { Close(); };
            actions.Controls.Add(renderer, 0, 0);
            actions.Controls.Add(openExact, 1, 0);
            actions.Controls.Add(close, 2, 0);
            master.Controls.Add(actions, 0, 2);

            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.EnableResponsiveForm(this, MinimumSize);
            ZalnetraUi.StyleToolTitle(title);
            ZalnetraUi.StyleNote(detail);
            ZalnetraUi.StyleNote(renderer);
            // Navigation is deferred to Shown so the browser control has been created and laid out
            // before it is asked to load the PDF.
            Shown += delegate { NavigateToPreview(); };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) {
                // Icon is cleared before productIcon is disposed so the form never refers to a
                // disposed icon while it is torn down.
                Icon = null;
                if (productIcon != null) productIcon.Dispose();
            }
            base.Dispose(disposing);
        }

        void NavigateToPreview()
        {
            try {
                // A null or relative path makes the Uri constructor throw, which falls through to
                // the shell viewer like any other navigation failure.
                browser.Navigate(new Uri(preview.PdfPath));
            } catch {
                OpenInSystemViewer();
            }
        }

        void OpenInSystemViewer()
        {
            // The check catches a temporary file that was deleted after the preview was generated,
            // and reports that case separately from a viewer failure.
            if (!File.Exists(preview.PdfPath)) {
                ZalnetraUi.ShowReport(this, "BRIVOTO PDF Pro", "Preview Unavailable",
                    "The temporary PDF preview file is no longer available.");
                return;
            }
            try {
                // UseShellExecute hands the path to whatever application Windows has registered
                // for the file type, instead of starting it as a program.
                Process.Start(new ProcessStartInfo(preview.PdfPath) { UseShellExecute = true });
            } catch (Exception ex) {
                // The exception message is appended after a blank line so the user sees the
                // system's reason without a stack trace.
                ZalnetraUi.ShowReport(this, "BRIVOTO PDF Pro", "Preview Viewer Unavailable",
                    "The exact PDF was created, but Windows could not open its registered PDF viewer."
                    + Environment.NewLine + Environment.NewLine + ex.Message);
            }
        }
    }
}
