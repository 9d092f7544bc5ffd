/*
 * A WinForms control that shows a rendered page bitmap at its natural size and lets the user draw
 * review marks over it. Mark geometry is kept in page coordinates normalized to 0..1 and
 * multiplied by the control's width and height when painted. A left-button press with an active
 * tool starts a drag. Each move repaints a live preview, and ink also gains a point. Release
 * builds the mark and raises MarkCreated. SetPage swaps in a new bitmap, takes ownership of it and
 * cancels any drag in progress.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Zalnetra.PdfPro
{
    internal sealed class PdfPageCanvas : Control
    {
        /// <summary>
        /// Owned by the control: it is disposed when SetPage replaces it and in Dispose.
        /// </summary>
        private Bitmap bitmap;
        private PdfEditPage page;
        /// <summary>
        /// Normalized drag origin, each coordinate within 0..1.
        /// </summary>
        private PointF start;
        private bool dragging;
        /// <summary>
        /// Normalized ink points for the current drag. The list is reused between drags, and
        /// OnMouseMove caps it at 10000 points.
        /// </summary>
        private readonly List<PointF> stroke = new List<PointF>();

        internal PdfPageCanvas()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
            BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.InputBackground;
            TabStop = true;
            AccessibleName = "PDF page. Review marks are positioned on the displayed page.";
        }

        internal PdfMarkKind? ActiveTool { get; set; }
        internal string MarkText { get; set; }
        internal event Action<PdfMark> MarkCreated;

        /// <summary>
        /// Resizing to the bitmap makes one control pixel equal one bitmap pixel, so normalized
        /// marks line up with the rendered page.
        /// </summary>
        internal void SetPage(Bitmap replacement, PdfEditPage editPage)
        {
            Bitmap previous = bitmap;
            bitmap = replacement;
            page = editPage;
            previous?.Dispose();
            if (bitmap != null) Size = bitmap.Size;
            dragging = false;
            stroke.Clear();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (bitmap != null) e.Graphics.DrawImageUnscaled(bitmap, Point.Empty);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            if (page != null)
                foreach (PdfMark mark in page.Marks) DrawMark(e.Graphics, mark);
            // OnMouseMove only invalidates, so the preview reads the live cursor position and
            // builds the mark it would create on release.
            if (dragging && ActiveTool.HasValue)
                DrawMark(e.Graphics, CurrentMark(PointToNormalized(PointToClient(Control.MousePosition))));
        }

        private void DrawMark(Graphics graphics, PdfMark mark)
        {
            // Scales the normalized bounds to pixels; for example, X .1 on a 600-pixel-wide
            // control starts at 60.
            var bounds = new RectangleF(mark.Bounds.X * Width, mark.Bounds.Y * Height, mark.Bounds.Width * Width, mark.Bounds.Height * Height);
            if (mark.Kind == PdfMarkKind.Highlight)
            {
                using (var brush = new SolidBrush(Color.FromArgb(100, 220, 180, 30))) graphics.FillRectangle(brush, bounds);
            }
            else if (mark.Kind == PdfMarkKind.Ink)
            {
                if (mark.Points.Count < 2) return;
                PointF[] points = mark.Points.ConvertAll(p => new PointF(p.X * Width, p.Y * Height)).ToArray();
                // Pen width grows with the control width: 1.5 at 432 pixels, 3 at 864, and never
                // below 1.
                using (var pen = new Pen(Color.FromArgb(220, 40, 30), Math.Max(1f, Width / 432f * 1.5f))) graphics.DrawLines(pen, points);
            }
            else
            {
                using (var brush = new SolidBrush(Color.FromArgb(220, 255, 249, 209))) graphics.FillRectangle(brush, bounds);
                using (var pen = new Pen(Color.FromArgb(180, 32, 32))) graphics.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width, bounds.Height);
                // Comment marks show a fixed "Note" label; every other non-highlight, non-ink kind
                // shows its own text.
                TextRenderer.DrawText(graphics, mark.Kind == PdfMarkKind.Comment ? "Note" : mark.Text, Font, Rectangle.Round(bounds), Color.FromArgb(180, 32, 32), TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        private PointF PointToNormalized(Point point)
        {
            // Clamps each axis to 0..1, so x -5 gives 0 and x 700 on a 600-wide control gives 1;
            // Math.Max(1, ...) avoids dividing by a zero size.
            return new PointF(Math.Max(0, Math.Min(1, (float)point.X / Math.Max(1, Width))), Math.Max(0, Math.Min(1, (float)point.Y / Math.Max(1, Height))));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (bitmap == null || !ActiveTool.HasValue || e.Button != MouseButtons.Left) return;
            Focus();
            start = PointToNormalized(e.Location);
            stroke.Clear(); stroke.Add(start);
            dragging = true;
            // Capturing the mouse keeps move and up events coming after the cursor leaves the
            // control, so the drag always ends.
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!dragging) return;
            // Only ink records intermediate points; other kinds are defined by the start and end
            // positions alone.
            if (ActiveTool == PdfMarkKind.Ink && stroke.Count < 10000) stroke.Add(PointToNormalized(e.Location));
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!dragging) return;
            PdfMark mark = CurrentMark(PointToNormalized(e.Location));
            dragging = false;
            Capture = false;
            // An ink click with no movement holds only the start point and is dropped without
            // raising MarkCreated.
            if (mark.Kind == PdfMarkKind.Ink && mark.Points.Count < 2) { Invalidate(); return; }
            MarkCreated?.Invoke(mark);
            Invalidate();
        }

        private PdfMark CurrentMark(PointF end)
        {
            var bounds = RectangleF.FromLTRB(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y), Math.Max(start.X, end.X), Math.Max(start.Y, end.Y));
            // A drag under 0.5% in either direction, such as a plain click, gets a default box at
            // the start point: .2 wide for stamps, .08 otherwise, .06 tall. Start is limited to .8
            // and .94 so a stamp box ends at most at 1.
            if (bounds.Width < .005f || bounds.Height < .005f)
                bounds = new RectangleF(Math.Min(start.X, .8f), Math.Min(start.Y, .94f), ActiveTool == PdfMarkKind.Stamp ? .2f : .08f, .06f);
            var mark = new PdfMark { Kind = ActiveTool.Value, Text = MarkText ?? string.Empty, Bounds = bounds };
            // Copies the stroke points into the mark, because the stroke list is cleared and
            // reused by the next drag.
            mark.Points.AddRange(stroke);
            return mark;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && bitmap != null) { bitmap.Dispose(); bitmap = null; }
            base.Dispose(disposing);
        }
    }
}
