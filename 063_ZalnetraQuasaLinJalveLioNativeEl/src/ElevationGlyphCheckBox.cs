/*
 * Draws a checkbox as a 16-pixel square centred in the control. It reacts only to a left press and
 * release both inside that square, or to the space bar. AutoCheck is off, so the control toggles
 * itself only when no GlyphClicked handler is set. With a handler attached, the handler gets
 * whether Shift was held and decides what happens.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.QuasaLin.JalveLioNative.ElevationTags {
    internal sealed class ElevationGlyphCheckBox : CheckBox {
        /// <summary>
        /// True only while a left press that began inside the glyph is held. It is cleared on every
        /// release.
        /// </summary>
        private bool pressed;

        /// <summary>
        /// When set, this replaces the built-in toggle. Its argument is true when Shift is down.
        /// </summary>
        internal Action<bool> GlyphClicked;

        internal ElevationGlyphCheckBox() {
            AutoCheck = false;
            Text = "";
            DoubleBuffered = true;
        }

        internal Rectangle Glyph {
            // Example: a 30x20 client area puts the glyph at (7,2), size 16x16.
            get { Size s = ClientSize; return new Rectangle(
                (s.Width - 16) / 2, (ClientSize.Height - 16) / 2, 16, 16); }
        }

        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.Clear(BackColor);
            using (var pen = new Pen(Enabled ? ZalnetraUi.TextPrimary : ZalnetraUi.TextSecondary)) {
                Rectangle r = Glyph;
                e.Graphics.DrawRectangle(pen, r);
                if (Checked) {
                    // Two strokes form the tick mark inside the square, which is drawn only when
                    // Checked is true.
                    e.Graphics.DrawLine(pen, r.Left + 3, r.Top + 8, r.Left + 7, r.Top + 12);
                    e.Graphics.DrawLine(pen, r.Left + 7, r.Top + 12, r.Right - 2, r.Top + 3);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            pressed = Enabled && e.Button == MouseButtons.Left && Glyph.Contains(e.Location);
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            bool clicked = pressed && Enabled && e.Button == MouseButtons.Left &&
                Glyph.Contains(e.Location);
            pressed = false;
            base.OnMouseUp(e);
            if (!clicked) return;
            // The Shift state is read at release time, not at press.
            if (GlyphClicked != null) GlyphClicked((ModifierKeys & Keys.Shift) != 0);
            else Checked = !Checked;
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            if (e.KeyCode == Keys.Space && Enabled) {
                if (GlyphClicked != null) GlyphClicked(e.Shift);
                else Checked = !Checked;
                e.Handled = true;
                // Marking the key handled and suppressed keeps the base class from processing
                // Space a second time.
                e.SuppressKeyPress = true;
                return;
            }
            base.OnKeyDown(e);
        }

        protected override void OnCheckedChanged(EventArgs e) {
            base.OnCheckedChanged(e);
            // OnPaint draws all of the visual state itself, so a check change needs an explicit
            // repaint.
            Invalidate();
        }
    }
}
