/*
 * A WinForms checkbox that paints its own 16-pixel box in the middle of the control. It changes
 * state only through a left press and release that both land inside that box, or through the space
 * key. When a GlyphClicked callback is set, the callback receives each toggle with a flag for
 * whether Shift was held, and the checkbox does not flip itself, so the owner sets the new state.
 * Any change to the checked value or check state forces a repaint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.JalveLio.GlobalFindReplace
{
    /// <summary>Checkbox drawn as a centred glyph that toggles only when the glyph itself is clicked.</summary>
    internal sealed class FindGlyphCheckBox : CheckBox
    {
        private bool pressed;
        internal Action<bool> GlyphClicked;

        internal FindGlyphCheckBox()
            : base()
        {
            // With AutoCheck off, the base class does not toggle on a click anywhere in the
            // control; toggling happens only in OnMouseUp and OnKeyDown.
            AutoCheck = false;
            Text = "";
            DoubleBuffered = true;
        }

        internal Rectangle Glyph
        {
            // The box is centred in the client area: for a 40x20 client area it spans x 12 to 28
            // and y 2 to 18.
            get { return new Rectangle((ClientSize.Width - 16) / 2,
                (ClientSize.Height - 16) / 2, 16, 16); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            using (Pen pen = new Pen(Enabled ? ZalnetraUi.TextPrimary : ZalnetraUi.TextSecondary))
            {
                Rectangle g = Glyph;
                e.Graphics.DrawRectangle(pen, g);
                // Indeterminate draws a horizontal dash at mid-height, checked draws a two-stroke
                // tick, and unchecked leaves the box empty.
                if (CheckState == CheckState.Indeterminate)
                    e.Graphics.DrawLine(pen, g.Left + 3, g.Top + 8, g.Right - 3, g.Top + 8);
                else if (Checked)
                {
                    e.Graphics.DrawLine(pen, g.Left + 3, g.Top + 8, g.Left + 7, g.Top + 12);
                    e.Graphics.DrawLine(pen, g.Left + 7, g.Top + 12, g.Right - 2, g.Top + 3);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Records whether the press began on the glyph, so a drag that starts elsewhere and
            // ends on the glyph does not count as a click.
            pressed = Enabled && (e.Button == MouseButtons.Left) && Glyph.Contains(e.Location);
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            bool allow = pressed && Enabled && (e.Button == MouseButtons.Left) &&
                Glyph.Contains(e.Location);
            // Cleared on every release, so a press can never carry over into a later click.
            pressed = false;
            base.OnMouseUp(e);
            if (allow)
            {
                // The Shift state is read from the static ModifierKeys at release time, not at
                // press time.
                if (GlyphClicked != null)
                    GlyphClicked((ModifierKeys & Keys.Shift) != 0);
                else
                    Checked = !Checked;
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space && Enabled)
            {
                if (GlyphClicked != null)
                    GlyphClicked(e.Shift);
                else
                    Checked = !Checked;
                // Marking the key as handled and suppressed stops the base CheckBox from toggling
                // on space a second time.
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            else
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
