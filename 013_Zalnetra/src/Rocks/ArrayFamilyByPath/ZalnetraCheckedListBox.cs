/*
 * Replaces the list box's own left-click handling. Both handled mouse messages become a call to
 * HandleCheckPointer, which selects the clicked item and toggles checks only when the point falls
 * inside the area returned by GetCheckGlyphBounds.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Toggles item checks when the check glyph is clicked, with Shift extending
    /// the toggle over a range from the last anchor.
    /// </summary>
    internal sealed class ZalnetraCheckedListBox : CheckedListBox
    {
        /// <summary>
        /// Index of the last plain click on a glyph. The value -1 means there is no anchor yet, so
        /// the first Shift-click acts like a plain click.
        /// </summary>
        private int rangeAnchor = -1;

        internal Rectangle GetCheckGlyphBounds(int index)
        {
            Rectangle itemBounds = GetItemRectangle(index);
            using (Graphics graphics = CreateGraphics())
            {
                Size glyph = CheckBoxRenderer.GetGlyphSize(graphics, System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
                return new Rectangle(itemBounds.Left + 1, itemBounds.Top + (itemBounds.Height - glyph.Height) / 2, glyph.Width, glyph.Height);
            }
        }

        internal void HandleCheckPointer(Point point, bool shift)
        {
            int index = IndexFromPoint(point);
            if (!Enabled || index < 0) return;
            SelectedIndex = index;
            if (!GetCheckGlyphBounds(index).Contains(point)) return;

            bool value = !GetItemChecked(index);
            // Example: with the anchor at 2, Shift-clicking the unchecked glyph of item 5 checks
            // items 2 through 5 and keeps the anchor at 2. Every item in the range takes the
            // clicked item's new state.
            int start = shift && rangeAnchor >= 0 && rangeAnchor < Items.Count ? rangeAnchor : index;
            for (int current = Math.Min(start, index); current <= Math.Max(start, index); current++)
                SetItemChecked(current, value);
            if (!shift || rangeAnchor < 0) rangeAnchor = index;
        }

        protected override void WndProc(ref Message message)
        {
            if (message.Msg == 0x0201 || message.Msg == 0x0203)
            {
                Focus();
                long packed = message.LParam.ToInt64();
                // The low and high 16 bits hold X and Y. The short casts keep coordinates left of
                // or above the control negative.
                Point point = new Point((short)(packed & 0xffff), (short)((packed >> 16) & 0xffff));
                HandleCheckPointer(point, (ModifierKeys & Keys.Shift) != 0);
                return;
            }
            base.WndProc(ref message);
        }
    }
}
