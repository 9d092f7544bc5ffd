/*
 * Shows one PDF edit session in three columns: an owner-drawn page list with lazily rendered
 * thumbnails, a scrolling viewport holding the page canvas, and a read-only inspector of notes.
 * Thumbnails, page renders, inspector text and searches run on worker tasks that take the shared
 * Pdfium lock, then return to the UI thread through Dispatch. Each kind of request bumps its own
 * generation counter, and a result is only applied if its captured counter is still current, so
 * stale work is dropped. The page list is built once the handle exists, and each selection change
 * triggers RenderCurrent; Dispose sets stopped, bumps every counter and releases pending results.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zalnetra.PdfPro.Review;

namespace Zalnetra.PdfPro
{
    internal sealed class PdfProDocumentView : UserControl
    {
        internal readonly PdfEditSession Session;
        internal readonly ListBox Pages = new ListBox();
        internal readonly PdfPageCanvas Canvas = new PdfPageCanvas();
        internal readonly TextBox Inspector = new TextBox();
        internal readonly Panel Viewport = new Panel();
        /// <summary>
        /// Cached thumbnails keyed by list index, capped at 96 by ScheduleThumbnail; the bitmaps
        /// are disposed on rebuild, eviction and Dispose.
        /// </summary>
        private readonly Dictionary<int, Bitmap> thumbnails = new Dictionary<int, Bitmap>();
        /// <summary>
        /// Indexes whose thumbnail task is queued, so repeated DrawItem calls for one row start
        /// only one render.
        /// </summary>
        private readonly HashSet<int> loadingThumbs = new HashSet<int>();
        private readonly TableLayoutPanel layout;
        /// <summary>
        /// Identifies the current page list; RebuildPages and Dispose bump it, and thumbnail and
        /// search tasks compare it with the value they captured.
        /// </summary>
        private volatile int generation;
        /// <summary>
        /// Each new render, details or search request increments its counter, so only the newest
        /// request of that kind is applied.
        /// </summary>
        private volatile int renderGeneration, detailsGeneration, searchGeneration;
        /// <summary>
        /// Set once in Dispose; worker tasks and Dispatch check it before touching Pdfium or
        /// posting.
        /// </summary>
        private volatile bool stopped;
        private readonly object deliveryGate = new object();
        /// <summary>
        /// Deliveries registered but not yet run, guarded by deliveryGate so Dispose can release
        /// them.
        /// </summary>
        private readonly HashSet<IDisposable> deliveries = new HashSet<IDisposable>();
        /// <summary>
        /// Read only while fit is false; SetZoom clears fit and FitPage sets it again.
        /// </summary>
        private double zoom = 1.0;
        private bool fit = true;
        internal event Action<string> StatusChanged;
        internal event Action Changed;
        /// <summary>
        /// No selection (-1) maps to 0, so callers must still check Session.Pages.Count before
        /// indexing.
        /// </summary>
        internal int CurrentPage { get { return Math.Max(0, Pages.SelectedIndex); } }

        internal PdfProDocumentView(IPdfDocument document)
        {
            Session = new PdfEditSession(document);
            Dock = DockStyle.Fill;
            layout = new TableLayoutPanel { Name = "pdfProDocumentGrid", Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty };
            // Thumbnails take a fixed 176, the viewport takes the rest, and the inspector column
            // may be collapsed to 0 by ApplyBreakpoint.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 176));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 224));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            Pages.Name = "pdfProPages";
            Pages.Dock = DockStyle.Fill;
            Pages.Margin = new Padding(0, 0, 8, 0);
            Pages.DrawMode = DrawMode.OwnerDrawFixed;
            // DrawThumbnail fits the image into these 168 pixels less a 24-pixel inset top and
            // bottom, and draws the label in the bottom 24-pixel strip.
            Pages.ItemHeight = 168;
            Pages.IntegralHeight = false;
            Pages.BorderStyle = BorderStyle.FixedSingle;
            Pages.DrawItem += DrawThumbnail;
            // Clearing the items sets the index to -1, which must not start a render.
            Pages.SelectedIndexChanged += delegate { if (Pages.SelectedIndex >= 0) RenderCurrent(); };

            Viewport.Name = "pdfProViewport";
            Viewport.Dock = DockStyle.Fill;
            Viewport.Margin = Padding.Empty;
            Viewport.AutoScroll = true;
            Viewport.Controls.Add(Canvas);
            Canvas.Location = new Point(16, 16);
            // In fit mode the page size depends on the viewport, so a resize re-renders; in zoom
            // mode only the position changes.
            Viewport.Resize += delegate { if (fit && IsHandleCreated) RenderCurrent(); else CenterCanvas(); };

            Inspector.Name = "pdfProInspector";
            Inspector.Dock = DockStyle.Fill;
            Inspector.Multiline = true;
            Inspector.ReadOnly = true;
            Inspector.ScrollBars = ScrollBars.Vertical;
            Inspector.Margin = new Padding(8, 0, 0, 0);
            layout.Controls.Add(Pages, 0, 0);
            layout.Controls.Add(Viewport, 1, 0);
            layout.Controls.Add(Inspector, 2, 0);
            Controls.Add(layout);
            // A drawn mark goes to the current page and the inspector is refreshed; any error is
            // sent to the status line instead of being thrown.
            Canvas.MarkCreated += delegate(PdfMark mark)
            {
                try { Session.AddMark(CurrentPage, mark); UpdateDetails(); if (Changed != null) Changed(); }
                catch (Exception ex) { Report(ex.Message); }
            };
            Resize += delegate { ApplyBreakpoint(); };
            // Rebuilding selects a page, which renders it, and RenderCurrent needs a handle.
            HandleCreated += delegate { RebuildPages(0); };
        }

        internal void ApplyTheme()
        {
            Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);
            BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.PanelBackground;
            Viewport.BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.WindowBackground;
            Inspector.BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.InputBackground;
            Inspector.ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary;
            ApplyBreakpoint();
        }

        private void ApplyBreakpoint()
        {
            // The scale is relative to a 10-point font and never below 1; with a 12-point font the
            // inspector appears at widths of 1248 or more, in a 268.8-wide column.
            var scale = Font.Size / 10F;
            bool wide = Width >= 1040F * Math.Max(1F, scale);
            layout.ColumnStyles[2].Width = wide ? 224F * Math.Max(1F, scale) : 0F;
            Inspector.Visible = wide;
        }

        internal void ShowDetails()
        {
            // The report opens from the completion callback, after the inspector text is
            // refreshed; with no pages UpdateDetails returns at once and no report opens.
            UpdateDetails(delegate { Rocks.ArrayFamilyByPath.ZalnetraUi.ShowReport(FindForm(), "BRIVOTO PDF Pro", "Document and review notes", Inspector.Text); });
        }

        internal void RebuildPages(int select)
        {
            // Bumping the generation makes in-flight thumbnail renders and searches for the old
            // list discard their results.
            unchecked { generation++; }
            foreach (var item in thumbnails.Values) item.Dispose();
            thumbnails.Clear(); loadingThumbs.Clear();
            Pages.BeginUpdate(); Pages.Items.Clear();
            for (var i = 0; i < Session.Pages.Count; i++) Pages.Items.Add("Page " + (i + 1));
            Pages.EndUpdate();
            // Clamps the selection, so asking for 7 with 5 pages selects 4; with no pages Min(-1,
            // 0) leaves the index at -1.
            Pages.SelectedIndex = Math.Min(Session.Pages.Count - 1, Math.Max(0, select));
        }

        private void DrawThumbnail(object sender, DrawItemEventArgs args)
        {
            // Drawing can be requested for indexes outside the session's page range, so those are
            // skipped.
            if (args.Index < 0 || args.Index >= Session.Pages.Count) return;
            bool selected = (args.State & DrawItemState.Selected) != 0;
            using (Brush brush = new SolidBrush(selected ? Rocks.ArrayFamilyByPath.ZalnetraUi.RaisedBackground : Rocks.ArrayFamilyByPath.ZalnetraUi.InputBackground)) args.Graphics.FillRectangle(brush, args.Bounds);
            Bitmap image; if (thumbnails.TryGetValue(args.Index, out image))
            {
                // Shrinks the bounds by 12 on each side and 24 top and bottom, then scales by the
                // smaller ratio to keep the aspect; a 200x260 image in a 140x120 area gets ratio
                // 0.4615 and becomes 92x120.
                var canvasArea = Rectangle.Inflate(args.Bounds, -12, -24); double ratio = Math.Min(canvasArea.Width / (double)image.Width, canvasArea.Height / (double)image.Height);
                var size = new Size(Math.Max(1, (int)(image.Width * ratio)), Math.Max(1, (int)(image.Height * ratio)));
                args.Graphics.DrawImage(image, new Rectangle(canvasArea.Left + (canvasArea.Width - size.Width) / 2, canvasArea.Top, size.Width, size.Height));
            }
            else ScheduleThumbnail(args.Index);
            var text = new Rectangle(args.Bounds.X + 8, args.Bounds.Bottom - 24, args.Bounds.Width - 16, 20);
            TextRenderer.DrawText(args.Graphics, "Page " + (args.Index + 1), Font, text, Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            if (selected) using (var pen = new Pen(Rocks.ArrayFamilyByPath.ZalnetraUi.BorderStrong)) args.Graphics.DrawRectangle(pen, args.Bounds.X, args.Bounds.Y, args.Bounds.Width - 1, args.Bounds.Height - 1);
        }

        private void ScheduleThumbnail(int index)
        {
            // HashSet.Add returns false when this index is already queued.
            if (!loadingThumbs.Add(index)) return;
            // The generation and page entry are captured on the UI thread; a rebuild in the
            // meantime makes the result stale.
            int revision = generation; var page = Session.Pages[index];
            Task.Factory.StartNew(delegate
            {
                Bitmap image = null;
                try
                {
                    // Every native Pdfium call is serialized through the shared gate.
                    lock (PdfiumNative.Gate) { if (!stopped && generation == revision) image = page.Source.Render(page.SourcePage, 144, page.AdditionalQuarterTurns); }
                }
                catch { }
                Dispatch(delegate
                {
                    // A stale bitmap is disposed here because nothing else holds it.
                    if (generation != revision) { if (image != null) image.Dispose(); return; }
                    loadingThumbs.Remove(index);
                    if (image != null)
                    {
                        if (thumbnails.Count >= 96)
                        {
                            // Evicts whichever key the dictionary enumerates first, not
                            // necessarily the oldest.
                            int evict = thumbnails.Keys.First();
                            thumbnails[evict].Dispose(); thumbnails.Remove(evict);
                        }
                        thumbnails[index] = image;
                    }
                    if (image != null) Pages.Invalidate();
                }, delegate { if (image != null) image.Dispose(); });
            });
        }

        internal void RenderCurrent()
        {
            if (!IsHandleCreated || IsDisposed || Session.Pages.Count == 0) return;
            // Index and page are captured now so a later selection change cannot change which page
            // this task renders.
            var revision = ++renderGeneration; var index = CurrentPage; var page = Session.Pages[index];
            double dpi;
            using (var g = CreateGraphics())
            {
                dpi = Rocks.ArrayFamilyByPath.BrivotoPdfBrandPresentation.GetControlDpi(this, g);
            }
            int viewportWidth = Viewport.ClientSize.Width, viewportHeight = Viewport.ClientSize.Height;
            // Fit and zoom are copied so the worker never reads fields the UI thread may change.
            bool fitSnapshot = fit;
            double zoomSnapshot = zoom;
            int turns = page.AdditionalQuarterTurns; Report("Rendering page " + (index + 1) + "...");
            Task.Factory.StartNew(delegate
            {
                Bitmap image = null; Exception failure = null; double pageWidth = 0, pageHeight = 0;
                try
                {
                    // Every operation on Pdfium document and page handles is serialized.
                    lock (PdfiumNative.Gate)
                    {
                        // Checked inside the lock, so a request superseded while waiting for the
                        // gate skips rendering; returning here posts nothing and holds no bitmap.
                        if (stopped || revision != renderGeneration) return;
                        var pageInfo = page.Source.GetPageInfo(page.SourcePage);
                        // An odd number of quarter turns swaps width and height.
                        pageWidth = turns % 2 == 0 ? pageInfo.WidthPoints : pageInfo.HeightPoints;
                        pageHeight = turns % 2 == 0 ? pageInfo.HeightPoints : pageInfo.WidthPoints;
                        // Fit mode takes the smaller of viewport width minus 48 and the width
                        // implied by viewport height minus 48, each at least 64: 800x600 with a
                        // 612x792-point page gives min(752, 426.5) = 426. Zoom mode converts
                        // points to pixels, capped at 8192: 612 points at 96 dpi and 1.5 gives
                        // 1224.
                        int width = fitSnapshot ? (int)Math.Min(Math.Max(64, viewportWidth - 48), Math.Max(64, viewportHeight - 48) * pageWidth / pageHeight) : (int)Math.Min(8192, pageWidth * dpi / 72.0 * zoomSnapshot);
                        image = page.Source.Render(page.SourcePage, width, turns);
                    }
                }
                catch (Exception ex) { failure = ex; }
                Dispatch(delegate
                {
                    // A newer request supersedes this one, so its bitmap is disposed instead of
                    // shown.
                    if (revision != renderGeneration) { if (image != null) image.Dispose(); return; }
                    if (failure != null) { Report(failure.Message); return; }
                    // The canvas size follows the new image, so it is re-centered before the
                    // inspector is refreshed.
                    Canvas.SetPage(image, page); CenterCanvas(); UpdateDetails();
                    // Points convert to millimetres as /72*25.4, so a 612x792 page reports 215.9 x
                    // 279.4 mm.
                    Report("Page " + (index + 1) + " / " + Session.Pages.Count + " | " + (fitSnapshot ? "Fit page" : (zoomSnapshot * 100).ToString("0") + "%") + " | " + (pageWidth / 72 * 25.4).ToString("0.##") + " x " + (pageHeight / 72 * 25.4).ToString("0.##") + " mm");
                }, delegate { if (image != null) image.Dispose(); });
            });
        }

        private void CenterCanvas()
        {
            // The canvas is parented by Viewport, whose coordinates are scroll-translated, so AutoScrollPosition is applied once.
            Viewport.AutoScrollMinSize = new Size(Canvas.Width + 32, Canvas.Height + 32);
            // A canvas smaller than the client area is centered; a larger one keeps a 16-pixel
            // margin from the scrolled origin.
            Canvas.Location = new Point(Math.Max(16, (Viewport.ClientSize.Width - Canvas.Width) / 2) + Viewport.AutoScrollPosition.X, Math.Max(16, (Viewport.ClientSize.Height - Canvas.Height) / 2) + Viewport.AutoScrollPosition.Y);
        }
        /// <summary>
        /// Zoom is clamped to 0.1–4.0, so AdjustZoom(1.25) at 4.0 stays at 4.0.
        /// </summary>
        internal void SetZoom(double value) { fit = false; zoom = Math.Max(0.1, Math.Min(4.0, value)); RenderCurrent(); }
        internal void AdjustZoom(double factor) { SetZoom(zoom * factor); }
        internal void FitPage() { fit = true; RenderCurrent(); }
        /// <summary>
        /// Setting the same index raises no change event, so navigating past either end does not
        /// re-render.
        /// </summary>
        internal void Navigate(int delta) { Pages.SelectedIndex = Math.Min(Session.Pages.Count - 1, Math.Max(0, CurrentPage + delta)); }
        /// <summary>
        /// The action gets the session and current index; the list is then rebuilt, dropping every
        /// thumbnail, and the same index is reselected, clamped if pages were removed.
        /// </summary>
        internal void Edit(Action<PdfEditSession, int> action) { int index = CurrentPage; action(Session, index); RebuildPages(index); if (Changed != null) Changed(); }
        internal void UpdateDetails(Action completed = null)
        {
            if (Session.Pages.Count == 0) return;
            var page = Session.Pages[CurrentPage];
            // Empty strings, including an empty EditRestriction, are filtered out when the lines
            // are joined.
            var lines = new List<string> { Path.GetFileName(page.Source.SourcePath), "Page " + (CurrentPage + 1) + " / " + Session.Pages.Count, string.Empty,
                Session.IsDirty ? "Unsaved review copy" : "Original remains unchanged", string.Empty, page.Source.EditRestriction, "REVIEW NOTES" };
            // Marks are copied on the UI thread before the worker starts.
            var localMarks = page.Marks.Select(delegate(PdfMark m) { return m.Kind + ": " + m.Text; }).ToArray();
            var revision = ++detailsGeneration;
            Task.Factory.StartNew(delegate
            {
                try
                {
                    lock (PdfiumNative.Gate)
                    {
                        // A superseded request returns without posting, so its completion callback
                        // never runs.
                        if (stopped || revision != detailsGeneration) return;
                        lines.AddRange(page.Source.GetComments(page.SourcePage).Select(delegate(PdfComment c) { return c.Author + ": " + c.Text; }));
                    }
                }
                catch (Exception ex) { lines.Add(ex.Message); }
                lines.AddRange(localMarks);
                Dispatch(delegate
                {
                    if (revision != detailsGeneration) return;
                    // Entries are separated by one blank line.
                    Inspector.Text = string.Join(Environment.NewLine + Environment.NewLine, lines.Where(delegate(string s) { return !string.IsNullOrEmpty(s); }));
                    if (completed != null) completed();
                }, null);
            });
        }
        internal void Search(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return;
            // A search result is dropped if either the page list or a newer search replaces it.
            int revision = generation; int searchRequest = ++searchGeneration;
            // Scanning starts after the current page and wraps, so with 5 pages and page 4
            // selected it starts at 0 and checks the current page last.
            var pages = Session.Pages.ToArray(); int startPage = (CurrentPage + 1) % pages.Length;
            Report("Searching document...");
            Task.Factory.StartNew(delegate
            {
                int found = -1; Exception failure = null;
                try
                {
                    for (var offset = 0; offset < pages.Length && generation == revision && searchRequest == searchGeneration && !stopped; offset++)
                    {
                        var candidate = (startPage + offset) % pages.Length;
                        // Text lookup uses Pdfium page handles; the view state is re-checked for every page.
                        lock (PdfiumNative.Gate)
                        {
                            if (stopped || generation != revision || searchRequest != searchGeneration) return;
                            // The first page in wrap order whose text contains the query, ignoring
                            // case under the current culture, wins.
                            if (pages[candidate].Source.GetText(pages[candidate].SourcePage).IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0) { found = candidate; break; }
                        }
                    }
                }
                catch (Exception ex) { failure = ex; }
                Dispatch(delegate
                {
                    if (generation != revision || searchRequest != searchGeneration) return;
                    if (failure != null) { Report(failure.Message); return; }
                    if (found < 0) { Report("No searchable text match. Scanned pages do not have OCR."); return; }
                    Pages.SelectedIndex = found; Report("Text found on page " + (found + 1) + ": " + query);
                }, null);
            });
        }
        /// <summary>
        /// Runs action on the UI thread or, when it cannot be delivered, lets disposing the
        /// delivery call abandoned.
        /// </summary>
        private void Dispatch(Action action, Action abandoned)
        {
            // The result stays with the delivery until the posted invocation takes it;
            // if the control is gone, disposing the delivery releases it instead.
            var delivery = new ReviewResultDelivery<Action>(delegate
            {
                if (abandoned != null) abandoned();
            });
            delivery.Publish(action);
            lock (deliveryGate)
            {
                // Once stopped, the delivery is disposed at once, which runs the abandoned
                // callback.
                if (stopped) { delivery.Dispose(); return; }
                deliveries.Add(delivery);
            }
            try
            {
                // Without a live handle BeginInvoke cannot post, so the delivery is released here.
                if (IsDisposed || !IsHandleCreated) { lock (deliveryGate) deliveries.Remove(delivery); delivery.Dispose(); return; }
                BeginInvoke((MethodInvoker)(() =>
                {
                    // Removed from the set before running so Dispose does not release a delivery
                    // that has already been taken.
                    lock (deliveryGate) deliveries.Remove(delivery);
                    if (stopped || IsDisposed) { delivery.Dispose(); return; }
                    Action run;
                    if (delivery.TryTake(out run)) run();
                }));
            }
            catch (InvalidOperationException)
            {
                lock (deliveryGate) deliveries.Remove(delivery);
                delivery.Dispose();
            }
        }
        private void Report(string message) { if (StatusChanged != null) StatusChanged(message); }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Bumping every counter makes all in-flight tasks treat their results as stale.
                stopped = true; unchecked { generation++; renderGeneration++; detailsGeneration++; searchGeneration++; }
                lock (deliveryGate)
                {
                    // Completed inactive result carriers which never received
                    // their WinForms invocation must not survive the control.
                    foreach (var delivery in deliveries) delivery.Dispose();
                    deliveries.Clear();
                }
                foreach (var bitmap in thumbnails.Values) bitmap.Dispose(); thumbnails.Clear();
                // Session disposal runs on a worker task, off the UI thread.
                Task.Factory.StartNew(delegate { Session.Dispose(); });
            }
            base.Dispose(disposing);
        }
    }
}
