/*
 * A checked list box that handles left-button presses itself. The window procedure reads the click
 * point and passes it to HandleCheckPointer, which selects the item and toggles its check only
 * when the press hits the check glyph. A Shift-click applies the new value across the whole range
 * from a remembered anchor.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class ZalnetraCheckedListBox : CheckedListBox
    {
        /// <summary>
        /// Index of the last non-Shift glyph click; -1 means no anchor yet.
        /// </summary>
        private int rangeAnchor = -1;

        internal Rectangle GetCheckGlyphBounds(int index)
        {
            var itemBounds = GetItemRectangle(index);
            using (var graphics = CreateGraphics())
            {
                var glyphSize = CheckBoxRenderer.GetGlyphSize(graphics, System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
                return new Rectangle(
                    itemBounds.Left + 1,
                    itemBounds.Top + (itemBounds.Height - glyphSize.Height) / 2,
                    glyphSize.Width,
                    glyphSize.Height);
            }
        }

        internal void HandleCheckPointer(Point point, bool shift)
        {
            var index = IndexFromPoint(point);
            if (!Enabled || index < 0) return;
            SelectedIndex = index;

            if (!GetCheckGlyphBounds(index).Contains(point)) return;

            var value = !GetItemChecked(index);
            // An anchor outside Items.Count falls back to the clicked index. Example: anchor 2,
            // then Shift-click on 5 sets items 2 through 5.
            var anchor = shift && rangeAnchor >= 0 && rangeAnchor < Items.Count ? rangeAnchor : index;
            for (var current = Math.Min(anchor, index); current <= Math.Max(anchor, index); current++)
            {
                SetItemChecked(current, value);
            }

            // Shift-clicks keep the old anchor, so later Shift-clicks still range from it.
            if (!shift || rangeAnchor < 0)
            {
                rangeAnchor = index;
            }
        }

        protected override void WndProc(ref Message message)
        {
            if (message.Msg == 0x201 || message.Msg == 0x203)
            {
                Focus();
                var lParam = message.LParam.ToInt64();
                // Signed 16-bit halves keep negative coordinates negative.
                var x = unchecked((short)(lParam & 0xFFFF));
                var y = unchecked((short)((lParam >> 16) & 0xFFFF));
                HandleCheckPointer(new Point(x, y), (ModifierKeys & Keys.Shift) != 0);
                // Returning here skips the base handler, so its own check toggle never also runs.
                return;
            }

            base.WndProc(ref message);
        }
    }
}
