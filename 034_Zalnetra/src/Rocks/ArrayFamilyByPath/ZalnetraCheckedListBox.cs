/*
 * Checks or unchecks items only when a click lands on an item's check glyph, and Shift-click
 * applies the clicked item's new state across a range from a stored anchor. WndProc unpacks the
 * click point for HandleCheckPointer, which selects the item and tests the point with
 * GetCheckGlyphBounds.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class ZalnetraCheckedListBox : CheckedListBox
    {
        /// <summary>
        /// Stays -1 until the first glyph click stores an index.
        /// </summary>
        int rangeAnchor = -1;

        public ZalnetraCheckedListBox()
        {
        }

        internal Rectangle GetCheckGlyphBounds(int index)
        {
            Rectangle itemBounds = GetItemRectangle(index);
            using (Graphics graphics = CreateGraphics())
            {
                Size glyph = CheckBoxRenderer.GetGlyphSize(graphics, System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
                // The glyph sits one pixel in from the left edge, centred vertically in the row.
                return new Rectangle(itemBounds.Left + 1, itemBounds.Top + ((itemBounds.Height - glyph.Height) / 2), glyph.Width, glyph.Height);
            }
        }

        internal void HandleCheckPointer(Point point, bool shift)
        {
            int index = IndexFromPoint(point);
            if (!Enabled || index < 0)
            {
                return;
            }

            SelectedIndex = index;
            if (!GetCheckGlyphBounds(index).Contains(point))
            {
                return;
            }

            bool nextValue = !GetItemChecked(index);
            int start = shift && rangeAnchor >= 0 && rangeAnchor < Items.Count
                ? rangeAnchor : index;

            // Example: with anchor 2, Shift-clicking unchecked item 5 checks items 2 through 5.
            for (int current = Math.Min(start, index); current <= Math.Max(start, index); current++)
            {
                SetItemChecked(current, nextValue);
            }

            // Shift-clicks keep the existing anchor, so each one extends from the same origin.
            if (!shift || rangeAnchor < 0)
            {
                rangeAnchor = index;
            }
        }

        protected override void WndProc(ref Message message)
        {
            if (message.Msg == 0x0201 || message.Msg == 0x0203)
            {
                Focus();
                long packed = message.LParam.ToInt64();
                // Casting to short keeps the sign of negative coordinates.
                Point point = new Point(unchecked((short)(packed & 0xffff)), unchecked((short)((packed >> 16) & 0xffff)));
                HandleCheckPointer(point, (Control.ModifierKeys & Keys.Shift) != 0);
                // Returning here keeps these messages from the base handler.
                return;
            }

            base.WndProc(ref message);
        }
    }
}
