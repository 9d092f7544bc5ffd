/*
 * A checkbox that paints its own 16-pixel box in the middle of the control and responds only to
 * clicks inside that box. AutoCheck is off, so the control never flips itself. A left-button press
 * and release inside the box, or the Space key, calls GlyphClicked with whether Shift was held.
 * When no handler is set, it toggles Checked instead. Any change to Checked or CheckState repaints
 * the control.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.JalveLio.GlobalFindReplace
{
    internal sealed class FindGlyphCheckBox : CheckBox
    {
        bool pressed;
        internal Action<bool> GlyphClicked;

        internal FindGlyphCheckBox()
        {
            AutoCheck = false;
            Text = "";
            DoubleBuffered = true;
        }

        internal Rectangle Glyph
        {
            // Centering example: a client area of 24 by 20 places the box at (4, 2), 16 pixels
            // square.
            get { return new Rectangle((ClientSize.Width - 16) / 2, (ClientSize.Height - 16) / 2, 16, 16); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            Rectangle r = Glyph;
            using (Pen pen = new Pen(Enabled ? ZalnetraUi.TextPrimary : ZalnetraUi.TextSecondary))
            {
                e.Graphics.DrawRectangle(pen, r);
                // Indeterminate draws a horizontal dash at mid-height, checked draws a two-stroke
                // tick, and unchecked leaves the box empty.
                if (CheckState == CheckState.Indeterminate)
                {
                    e.Graphics.DrawLine(pen, r.Left + 3, r.Top + 8, r.Right - 3, r.Top + 8);
                }
                else if (Checked)
                {
                    e.Graphics.DrawLine(pen, r.Left + 3, r.Top + 8, r.Left + 7, r.Top + 12);
                    e.Graphics.DrawLine(pen, r.Left + 7, r.Top + 12, r.Right - 2, r.Top + 3);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            pressed = Enabled && e.Button == System.Windows.Forms.MouseButtons.Left && Glyph.Contains(e.Location);
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // A click counts only when the left-button press and the release both land inside the
            // glyph while the control is enabled, so a press that drags out of the box is dropped.
            bool click = pressed && Enabled && e.Button == System.Windows.Forms.MouseButtons.Left && Glyph.Contains(e.Location);
            pressed = false;
            base.OnMouseUp(e);
            if (!click)
                return;
            if (GlyphClicked != null)
                GlyphClicked((ModifierKeys & Keys.Shift) != 0);
            else
                Checked = !Checked;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space && Enabled)
            {
                if (GlyphClicked != null)
                    GlyphClicked(e.Shift);
                else
                    Checked = !Checked;
                // Marking the key handled and suppressing the key press stops Space from reaching
                // any further handling once it has been acted on here.
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            base.OnKeyDown(e);
        }

        protected override void OnCheckedChanged(EventArgs e)
        {
            base.OnCheckedChanged(e);
            Invalidate();
        }

        protected override void OnCheckStateChanged(EventArgs e)
        {
            base.OnCheckStateChanged(e);
            Invalidate();
        }
    }
}
