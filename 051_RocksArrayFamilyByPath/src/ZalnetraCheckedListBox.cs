/*
 * A checked list box in which a click selects an item but toggles its check only on the check
 * glyph, and a shift-click applies the new state to every item from the last anchor.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class ZalnetraCheckedListBox : CheckedListBox
    {
        /// <summary>
        /// -1 means no anchor yet; a plain click, or the first click when there is none, sets it.
        /// </summary>
        private int rangeAnchor = -1;

        internal System.Drawing.Rectangle GetCheckGlyphBounds(int index)
        {
            System.Drawing.Rectangle item = GetItemRectangle(index);
            using (Graphics graphics = CreateGraphics())
            {
                System.Drawing.Size exact = CheckBoxRenderer.GetGlyphSize(graphics, System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
                // Example: a 20-pixel item and a 13-pixel glyph leave a 3-pixel gutter above the
                // glyph.
                int verticalGutter = (item.Height - exact.Height) / 2;
                const int horizontalInset = 1;
                return new System.Drawing.Rectangle(
                    item.Left + horizontalInset,
                    item.Top + verticalGutter,
                    exact.Width,
                    exact.Height);
            }
        }

        internal void HandleCheckPointer(System.Drawing.Point point, bool shift)
        {
            int index = IndexFromPoint(point);
            if (!Enabled || index < 0) return;
            SelectedIndex = index;
            if (!GetCheckGlyphBounds(index).Contains(point)) return;
            // Example: with anchor 2, a shift-click on unchecked item 5 checks items 2 through 5.
            bool value = !GetItemChecked(index);
            int anchor = shift && rangeAnchor >= 0 && rangeAnchor < Items.Count ? rangeAnchor : index;
            for (int i = Math.Min(anchor, index); i <= Math.Max(anchor, index); i++) SetItemChecked(i, value);
            // Shift-clicks keep the existing anchor, so later ranges extend from the same item.
            if (!shift || rangeAnchor < 0) rangeAnchor = index;
        }

        protected override void WndProc(ref Message message)
        {
            // Both messages are handled here and not passed to the base class, so its own check
            // toggling never runs for them.
            if (message.Msg == 0x0201 || message.Msg == 0x0203)
            {
                Focus();
                long value = message.LParam.ToInt64();
                // The low and high 16 bits of LParam hold x and y, read as signed values, so
                // positions left of or above the control stay negative.
                HandleCheckPointer(new System.Drawing.Point((short)(value & 0xffff), (short)((value >> 16) & 0xffff)), (ModifierKeys & Keys.Shift) != 0);
                return;
            }
            base.WndProc(ref message);
        }
    }
}
