/*
 * Shows a PDF preview file inside a dialog with a header, an embedded WebBrowser and a bottom row
 * of actions. The header carries the brand mark, the sheet number and name, and the target paper,
 * renderer and render notice. The form does not load the PDF until it is first shown. If building
 * the Uri or navigating throws, the file goes to the Windows viewer registered for it instead,
 * which is the same path the "Open exact PDF" button uses. The form creates its own icon and
 * disposes it with itself.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class BrivotoPdfPreviewForm : Form
    {
        /// <summary>
        /// Supplies the PDF path and every text in the header; the constructor rejects null, so
        /// later reads need no check.
        /// </summary>
        private readonly BrivotoPdfPreviewResult preview;
        private readonly WebBrowser browser;
        /// <summary>
        /// Kept apart from Icon so that Dispose can release the icon this form created itself.
        /// </summary>
        private readonly System.Drawing.Icon productIcon;

        public BrivotoPdfPreviewForm(BrivotoPdfPreviewResult preview)
        {
            if (preview == null) throw new ArgumentNullException("preview");
            this.preview = preview;
            // Text is assigned after this call, so the caption set on the next line wins over any
            // caption the call sets.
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
            // Inset 28 px from the top, left and right, and 76 px from the bottom (28 + 48).
            // ClientSize is read after Width and Height are set, so these margins fit the 1040 x
            // 760 window, and anchoring to all four sides keeps them as it resizes.
            Panel content = new Panel
            {
                Name = "brivotoPdfPreviewContent",
                Location = new System.Drawing.Point(28, 28),
                Size = new System.Drawing.Size(ClientSize.Width - 56, ClientSize.Height - 48 - 56),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            };
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Name = "brivotoPdfPreviewMaster",
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Row 0 is a fixed 96 px header, row 1 gives the browser all remaining height, and row
            // 2 is a fixed 56 px action bar.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
            content.Controls.Add(layout);
            Controls.Add(content);

            TableLayoutPanel identity = new TableLayoutPanel
            {
                Name = "brivotoPdfPreviewIdentity",
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            // A fixed 48 px column holds the brand mark and the title takes the rest; the first
            // row is 32 px high and the facts row fills what is left of the 96 px header.
            identity.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48));
            identity.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            identity.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            identity.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            identity.Controls.Add(new BrivotoPdfBrandMark
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 16, 0)
            }, 0, 0);
            Label previewTitle = new Label
            {
                AutoSize = false,
                AutoEllipsis = true,
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Text = "BRIVOTO PDF PRO PREVIEW  |  " + preview.SheetNumber + " — " + preview.SheetName,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            Label previewFacts = new Label
            {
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
            identity.Controls.Add(previewTitle, 1, 0);
            // Placed in column 0 and spanned over both columns, so the facts line starts under the
            // brand mark rather than under the title.
            identity.Controls.Add(previewFacts, 0, 1);
            identity.SetColumnSpan(previewFacts, 2);
            layout.Controls.Add(identity, 0, 0);
            // Blocking drops stops a file dragged onto the control from replacing the preview.
            // Suppressing script errors keeps the viewer from raising error dialogs.
            browser = new WebBrowser
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 8, 0, 8),
                AllowNavigation = true,
                AllowWebBrowserDrop = false,
                IsWebBrowserContextMenuEnabled = true,
                ScriptErrorsSuppressed = true,
                WebBrowserShortcutsEnabled = true
            };
            layout.Controls.Add(browser, 0, 1);

            TableLayoutPanel actions = new TableLayoutPanel
            {
                Name = "brivotoPdfPreviewActions",
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = new Padding(0, 8, 0, 8)
            };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Two fixed 160 px button columns; the note label takes whatever width remains and
            // shortens with an ellipsis.
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            Label note = new Label
            {
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                Text = "Zoom and pan are provided by the installed Windows PDF viewer.",
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            Button open = new Button
            {
                Name = "brivotoPdfOpenExact",
                Dock = DockStyle.Fill,
                Text = "Open exact PDF",
                Margin = new Padding(8, 0, 0, 0)
            };
            open.Click += delegate { OpenInSystemViewer(); };
            Button close = new Button
            {
                Name = "brivotoPdfPreviewClose",
                Dock = DockStyle.Fill,
                Text = "Close",
                Margin = new Padding(8, 0, 0, 0)
            };
            close.Click += delegate { Close(); };
            actions.Controls.Add(note, 0, 0);
            actions.Controls.Add(open, 1, 0);
            actions.Controls.Add(close, 2, 0);
            layout.Controls.Add(actions, 0, 2);
            // These run once the control tree is complete, and the per-label Style calls come
            // after ApplyFonts, so their settings are the last applied to those labels.
            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.EnableResponsiveForm(this, MinimumSize);
            ZalnetraUi.StyleToolTitle(previewTitle);
            ZalnetraUi.StyleNote(previewFacts);
            ZalnetraUi.StyleNote(note);
            // Waiting for Shown means building the form never touches the PDF file; the browser is
            // loaded only once the window is on screen.
            Shown += delegate { NavigateToPreview(); };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Icon is cleared before productIcon is disposed, so the form holds no reference
                // to a disposed icon during base disposal.
                Icon = null;
                if (productIcon != null) productIcon.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// new Uri throws on a relative or malformed path. That failure, and any exception from
        /// Navigate, falls back to the shell viewer, which checks for the file itself and reports
        /// problems.
        /// </summary>
        private void NavigateToPreview()
        {
            try
            {
                browser.Navigate(new Uri(preview.PdfPath));
            }
            catch
            {
                OpenInSystemViewer();
            }
        }

        private void OpenInSystemViewer()
        {
            // Checked first so that a deleted temporary file gets its own message rather than a
            // shell error.
            if (!File.Exists(preview.PdfPath))
            {
                ZalnetraUi.ShowReport(
                    this,
                    "BRIVOTO PDF Pro",
                    "Preview Unavailable",
                    "The temporary PDF preview file is no longer available.");
                return;
            }

            try
            {
                // UseShellExecute makes Windows open the path with the application registered for
                // its extension instead of trying to run the file.
                Process.Start(new ProcessStartInfo(preview.PdfPath)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception exception)
            {
                // The exception text follows a blank line after the explanation.
                ZalnetraUi.ShowReport(
                    this,
                    "BRIVOTO PDF Pro",
                    "Preview Viewer Unavailable",
                    "The exact PDF was created, but Windows could not open its registered PDF viewer." +
                    Environment.NewLine + Environment.NewLine + exception.Message);
            }
        }
    }
}
