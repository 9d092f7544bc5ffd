/*
 * Shows a rendered page bitmap that the user can zoom and pan, and collects clicked points as
 * fractions of the page until a shape is finished and handed out through ShapeCompleted. Saved
 * entries are drawn over the page with their captions, and the unfinished draft is drawn on top of
 * them. A dialog edits a review row's subject, category, status and comment, and it will not
 * accept a blank subject. A static registry keeps one workspace window per document full path plus
 * content hash, and reuses it until that window is closed or disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.PdfPro.Review {
    /// <summary>
    /// Points are stored relative to PageBounds, from 0 to 1 on each axis, so zooming, panning or
    /// resizing the control never moves them on the page.
    /// </summary>
    sealed class ReviewCanvas : Control {
        Bitmap image;
        /// <summary>
        /// ZoomAt keeps zoom between 1 and 8. pan is a pixel offset added to the centred page
        /// position. dragging holds the last mouse position during a middle-button drag and is null
        /// at all other times.
        /// </summary>
        float zoom = 1; PointF pan; Point? dragging;
        readonly List<ReviewPoint> draft = new List<ReviewPoint>();
        IList<ReviewEntry> entries = new List<ReviewEntry>();
        IDictionary<string, string> captions = new Dictionary<string, string>();
        internal ReviewKind Tool; internal bool Calibrating;
        internal event Action<IList<ReviewPoint>> ShapeCompleted;
        internal ReviewCanvas() {
            DoubleBuffered = true; Dock = DockStyle.Fill; TabStop = true; SetStyle(ControlStyles.ResizeRedraw, true);
            AccessibleName = "Review page. Wheel zooms; middle drag pans; Home fits. Click points, Enter finishes, Backspace removes the last point, Escape cancels.";
        }
        /// <summary>
        /// The canvas owns the bitmap it is given and disposes the previous one. The draft and the
        /// view are reset because points taken on the old page would be meaningless on the new one.
        /// </summary>
        internal void SetImage(Bitmap next) {
            var old = image; image = next; if (old != null) old.Dispose(); CancelDraft(); FitPage();
        }
        internal void FitPage() { zoom = 1; pan = PointF.Empty; Invalidate(); }
        internal void ZoomBy(float factor) { ZoomAt(factor, new Point(Width / 2, Height / 2)); }
        void ZoomAt(float factor, Point center) {
            if (image == null || float.IsNaN(factor) || float.IsInfinity(factor) || factor <= 0) return;
            // The page point under center stays fixed. Example: with before.Left at 100, center.X
            // at 300 and scale 1.25, that point is 200 px into the page before and 250 px after,
            // so pan shifts until afterPage.Left plus 250 equals 300.
            var before = PageBounds; float old = zoom; zoom = Math.Max(1, Math.Min(8, zoom * factor)); float scale = zoom / old;
            var afterPage = PageBounds; pan.X += center.X - (afterPage.Left + (center.X - before.Left) * scale);
            // At zoom 1 the page is always re-centred, so zooming all the way out also undoes any
            // panning.
            pan.Y += center.Y - (afterPage.Top + (center.Y - before.Top) * scale); if (zoom == 1) pan = PointF.Empty; Invalidate();
        }
        internal void SetEntries(IList<ReviewEntry> next, IDictionary<string, string> text) { entries = next; captions = text; Invalidate(); }
        internal void CancelDraft() { draft.Clear(); Invalidate(); }
        internal void Finish() {
            // Handlers receive copies of the points. The draft itself is left in place here and is
            // emptied only by CancelDraft or SetImage.
            if (draft.Count == 0) return; var shape = draft.Select(p => p.Copy()).ToList(); if (ShapeCompleted != null) ShapeCompleted(shape);
        }
        internal RectangleF PageBounds {
            // The page is fitted into the control minus a 16 px margin on each side, and
            // Math.Max(1, …) keeps the scale positive on a tiny control. Example: for an 832×632
            // control and a 400×300 image, fit is 2, so at zoom 1 the page is 800×600 at (16,16).
            get { if (image == null) return RectangleF.Empty; float fit = Math.Min(Math.Max(1, Width - 32) / (float)image.Width, Math.Max(1, Height - 32) / (float)image.Height);
                float width = image.Width * fit * zoom, height = image.Height * fit * zoom; return new RectangleF((Width - width) / 2 + pan.X, (Height - height) / 2 + pan.Y, width, height); }
        }
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Middle && image != null) { dragging = e.Location; Capture = true; return; }
            if (e.Button != MouseButtons.Left || image == null || !Enabled) return;
            // Clicks outside the page are ignored, and the draft stops growing at 1000 points.
            var page = PageBounds; if (!page.Contains(e.Location)) return; Focus(); if (draft.Count >= 1000) return;
            // Example: with the page at X 16 and 800 px wide, a click at X 416 is stored as 0.5.
            draft.Add(new ReviewPoint((e.X - page.X) / page.Width, (e.Y - page.Y) / page.Height)); Invalidate();
            // Calibration finishes on the second point and a Note finishes on its first click.
            // Every other tool waits for Enter.
            if ((Calibrating && draft.Count == 2) || (!Calibrating && Tool == ReviewKind.Note)) Finish();
        }
        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape) { CancelDraft(); e.Handled = true; }
            if (e.KeyCode == Keys.Return) { Finish(); e.Handled = true; }
            if (e.KeyCode == Keys.Home) { FitPage(); e.Handled = true; }
            // Backspace is left unhandled when there is no point to remove.
            if (e.KeyCode == Keys.Back && draft.Count > 0) { draft.RemoveAt(draft.Count - 1); Invalidate(); e.Handled = true; }
        }
        /// <summary>
        /// The wheel steps are reciprocal (1.25 × 0.8 = 1), so one notch up followed by one notch
        /// down returns to the same zoom.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); ZoomAt(e.Delta > 0 ? 1.25f : 0.8f, e.Location); }
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            // Each move adds the change since the last position, and pan is clamped to plus or
            // minus the control size times zoom so the page cannot be dragged arbitrarily far
            // away.
            if (dragging.HasValue) { pan.X = Math.Max(-Width * zoom, Math.Min(Width * zoom, pan.X + e.X - dragging.Value.X));
                pan.Y = Math.Max(-Height * zoom, Math.Min(Height * zoom, pan.Y + e.Y - dragging.Value.Y)); dragging = e.Location; Invalidate(); }
        }
        /// <summary>
        /// Only a middle-button release ends a pan, so releasing the left button has no effect on a
        /// drag.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); if (e.Button == MouseButtons.Middle) { dragging = null; Capture = false; } }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e); e.Graphics.Clear(ZalnetraUi.WindowBackground);
            if (image == null) return; var page = PageBounds; e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic; e.Graphics.DrawImage(image, page);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // An entry with no caption in the dictionary gets a null caption, and no label is
            // drawn for it.
            foreach (var entry in entries) { string caption; captions.TryGetValue(entry.Id, out caption); DrawShape(e.Graphics, page, entry.Points, entry.Kind, caption, false); }
            // While calibrating, the draft is drawn as a Length, whatever the current tool is.
            DrawShape(e.Graphics, page, draft, Calibrating ? ReviewKind.Length : Tool, "", true);
        }
        void DrawShape(Graphics graphics, RectangleF bounds, IList<ReviewPoint> values, ReviewKind kind, string caption, bool pending) {
            if (values.Count == 0) return;
            var pts = values.Select(p => new PointF(bounds.Left + (float)p.X * bounds.Width, bounds.Top + (float)p.Y * bounds.Height)).ToArray();
            var color = pending ? Color.FromArgb(170, 72, 0) : Color.FromArgb(0, 92, 140); using (var pen = new Pen(color, 2)) {
                if (pending) pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                // Length and Area draw connecting lines. Area also closes and fills the polygon
                // once it has three or more points. Any other kind draws only the vertex circles.
                if (kind == ReviewKind.Length || kind == ReviewKind.Area) if (pts.Length > 1) graphics.DrawLines(pen, pts);
                if (kind == ReviewKind.Area && pts.Length >= 3) { using (Brush fill = new SolidBrush(Color.FromArgb(32, color))) graphics.FillPolygon(fill, pts); graphics.DrawLine(pen, pts[pts.Length - 1], pts[0]); }
                foreach (var point in pts) graphics.DrawEllipse(pen, point.X - 3, point.Y - 3, 6, 6); }
            // The label is no wider than the page. It sits 8 px right of the first point and just
            // above it, is pulled back so it does not pass the page's right edge, and is clamped
            // to the page's left and top edges. Text that is too long ends in an ellipsis.
            if (!string.IsNullOrEmpty(caption)) { var text = TextRenderer.MeasureText(caption, Font); int w = Math.Min(text.Width, Math.Max(1, (int)bounds.Width));
                var rect = new Rectangle((int)Math.Max(bounds.Left, Math.Min(pts[0].X + 8, bounds.Right - w)), (int)Math.Max(bounds.Top, pts[0].Y - text.Height), w, text.Height);
                using (Brush back = new SolidBrush(Color.FromArgb(230, Color.White))) graphics.FillRectangle(back, rect);
                TextRenderer.DrawText(graphics, caption, Font, rect, color, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding); }
        }
        /// <summary>
        /// The canvas releases the bitmap it took ownership of in SetImage.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing && image != null) { image.Dispose(); image = null; } base.Dispose(disposing); }
    }
    /// <summary>
    /// The caller reads the public fields after the dialog returns OK.
    /// </summary>
    sealed class ReviewEntryEditorForm : Form {
        internal readonly TextBox Subject = new TextBox(), Category = new TextBox(), Comment = new TextBox();
        internal readonly ComboBox State = new ComboBox();
        readonly Panel content = new Panel();
        readonly Label message = new Label();
        bool arranging;
        internal ReviewEntryEditorForm(ReviewRow row) {
            Size = new Size(640, 560); MinimumSize = new Size(600, 480); ZalnetraUi.ConfigureToolForm(this, "Edit review mark"); StartPosition = FormStartPosition.CenterParent;
            Subject.Text = row.Subject; Category.Text = row.Category; Comment.Text = row.Comment; Subject.MaxLength = Category.MaxLength = 200;
            Comment.MaxLength = 10000; Comment.Multiline = true; Comment.ScrollBars = ScrollBars.Vertical;
            State.DropDownStyle = ComboBoxStyle.DropDownList; foreach (ReviewStatus item in Enum.GetValues(typeof(ReviewStatus))) State.Items.Add(item);
            // Enum.Parse throws if row.Status is not the name of a ReviewStatus, so the dialog
            // then fails to open.
            State.SelectedItem = (ReviewStatus)Enum.Parse(typeof(ReviewStatus), row.Status);
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 6, Margin = Padding.Empty };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The layout has three 40 px field rows, a Comment row that takes the remaining
            // height, a 40 px message row and a 48 px button row.
            for (int i = 0; i < 3; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            var controls = new Control[] { Subject, Category, State, Comment }; var labels = new[] { "Subject", "Category", "Status", "Comment" };
            for (int i = 0; i < controls.Length; i++) { layout.Controls.Add(new Label { Text = labels[i], Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, i); controls[i].Dock = DockStyle.Fill; controls[i].Margin = new Padding(0, 4, 0, 4); layout.Controls.Add(controls[i], 1, i); }
            message.Dock = DockStyle.Fill; message.AutoEllipsis = true; layout.Controls.Add(message, 0, 4); layout.SetColumnSpan(message, 2);
            // Because the flow runs right to left, Apply, which is added first, ends up at the far
            // right.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Margin = Padding.Empty };
            var ok = new Button { Text = "Apply", Size = new Size(144, 32), Margin = new Padding(8, 8, 0, 8) }; var cancel = new Button { Text = "Cancel", Size = ok.Size, Margin = ok.Margin, DialogResult = DialogResult.Cancel };
            // A blank subject leaves the dialog open, shows the message and moves focus back to
            // Subject.
            ok.Click += delegate { if (string.IsNullOrWhiteSpace(Subject.Text)) { message.Text = "Subject is required."; Subject.Focus(); return; } DialogResult = DialogResult.OK; Close(); };
            buttons.Controls.Add(ok); buttons.Controls.Add(cancel); layout.Controls.Add(buttons, 0, 5); layout.SetColumnSpan(buttons, 2); AcceptButton = ok; CancelButton = cancel;
            content.Controls.Add(layout); Controls.Add(content); ZalnetraUi.ApplyFonts(this); foreach (var item in controls) { item.BackColor = ZalnetraUi.InputBackground; item.ForeColor = ZalnetraUi.TextPrimary; }
            content.BackColor = ZalnetraUi.PanelBackground;
        }
        protected override void OnLayout(LayoutEventArgs e) {
            // The flag stops re-entry, since SetBounds raises layout again. Nothing is arranged
            // until the "__zentanorHeader" control exists.
            base.OnLayout(e); if (arranging || content == null || Controls["__zentanorHeader"] == null) return; arranging = true;
            // The margin scales with the header height: a 47 px header gives 28 px, and a 94 px
            // header gives 56 px.
            try { var header = Controls["__zentanorHeader"]; int px = (int)Math.Round(28 * header.Height / 47f);
                content.SetBounds(px, header.Bottom + px, Math.Max(1, ClientSize.Width - 2 * px), Math.Max(1, ClientSize.Height - header.Bottom - 2 * px)); } finally { arranging = false; }
        }
    }
    public static class PdfReviewIntegration {
        /// <summary>
        /// Keys are compared without regard to case.
        /// </summary>
        static readonly Dictionary<string, ReviewWorkspaceForm> windows = new Dictionary<string, ReviewWorkspaceForm>(StringComparer.OrdinalIgnoreCase);
        public static Form ShowReview(IWin32Window owner, IPdfReader reader, IPdfDocument document) { var form = GetOrCreate(reader, document);
            // If showing fails, the form is disposed, its Disposed handler removes it from the
            // registry, and the exception is rethrown.
            try { if (!form.Visible) { if (owner == null) form.Show(); else form.Show(owner); } if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal; form.Activate(); return form; }
            catch { form.Dispose(); throw; } }
        internal static ReviewWorkspaceForm GetOrCreate(IPdfReader reader, IPdfDocument document) { if (reader == null || document == null) throw new ArgumentNullException("document");
            // The hash is part of the key, so the same path with different content opens a
            // separate window.
            string path = document.SourcePath, hash = document.SourceSha256; string key = Path.GetFullPath(path) + "|" + hash; ReviewWorkspaceForm form;
            // A disposed form left under the key is replaced instead of being returned.
            if (windows.TryGetValue(key, out form) && !form.IsDisposed) return form; form = new ReviewWorkspaceForm(reader, path, hash); windows[key] = form;
            // The Disposed handler removes the key only if it still maps to this form, so a newer
            // window registered under the same key is kept.
            form.FormClosed += delegate { windows.Remove(key); }; form.Disposed += delegate { ReviewWorkspaceForm current; if (windows.TryGetValue(key, out current) && current == form) windows.Remove(key); }; return form; }
    }
}
