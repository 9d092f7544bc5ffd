/*
 * Replaces the standard CheckedListBox mouse handling. A click toggles an item only when it lands
 * on the item's check glyph; a click elsewhere on the row only selects it. A Shift-click on the
 * glyph sets a whole range to the clicked item's new state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class ZalnetraCheckedListBox : CheckedListBox
    {
        /// <summary>
        /// Index of the last glyph click made without Shift; -1 means there is no anchor yet.
        /// </summary>
        private int rangeAnchor = -1;

        internal Rectangle GetCheckGlyphBounds(int index)
        {
            Rectangle itemBounds = GetItemRectangle(index);
            using (Graphics graphics = CreateGraphics())
            {
                Size glyph = CheckBoxRenderer.GetGlyphSize(graphics, CheckBoxState.UncheckedNormal);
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

            bool state = !GetItemChecked(index);
            // Example: with the anchor at 2, a Shift-click on unchecked item 5 checks items 2
            // through 5, and the anchor stays at 2.
            int anchor = shift && rangeAnchor >= 0 && rangeAnchor < Items.Count ? rangeAnchor : index;
            for (int item = Math.Min(anchor, index); item <= Math.Max(anchor, index); item++)
            {
                SetItemChecked(item, state);
            }

            if (!shift || rangeAnchor < 0)
            {
                rangeAnchor = index;
            }
        }

        protected override void WndProc(ref Message message)
        {
            // Left-button down and double-click messages are consumed here and never reach the
            // base, so the default toggle does not also fire. LParam packs x in the low 16 bits
            // and y in the high 16, read as signed shorts.
            if (message.Msg == 0x201 || message.Msg == 0x203)
            {
                Focus();
                long coordinates = message.LParam.ToInt64();

                Point point = new Point(
                    unchecked((short)(coordinates & 0xffff)),
                    unchecked((short)((coordinates >> 16) & 0xffff)));
                HandleCheckPointer(point, (ModifierKeys & Keys.Shift) != 0);
                return;
            }

            base.WndProc(ref message);
        }
    }
}
