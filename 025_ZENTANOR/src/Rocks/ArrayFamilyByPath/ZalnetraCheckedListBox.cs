/*
 * Checked list box that handles left clicks and double-clicks itself. A click selects the row and
 * toggles the check only when it lands on the check glyph. With Shift held, every row between a
 * remembered anchor and the clicked row is set to that new state.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace Rocks.ArrayFamilyByPath {
    internal sealed class ZalnetraCheckedListBox : CheckedListBox {
        private int rangeAnchor = -1;

        internal Rectangle GetCheckGlyphBounds( int index ) {
            Rectangle bounds = GetItemRectangle( index );
            using ( Graphics graphics = CreateGraphics() ) {
                Size glyph = CheckBoxRenderer.GetGlyphSize( graphics,
                    System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal );
                return new Rectangle( bounds.Left + 1,
                    bounds.Top + ( bounds.Height - glyph.Height ) / 2,
                    glyph.Width, glyph.Height );
            }
        }

        internal void HandleCheckPointer( Point point, bool shift ) {
            int index = IndexFromPoint( point );
            if ( !Enabled || index < 0 ) return;
            SelectedIndex = index;
            if ( !GetCheckGlyphBounds( index ).Contains( point ) ) return;
            bool checkedState = !GetItemChecked( index );
            // Example: with anchor 2, a Shift-click on unchecked row 5 checks rows 2 through 5. An
            // anchor outside Items.Count falls back to the clicked row.
            int anchor = shift && rangeAnchor >= 0 && rangeAnchor < Items.Count
                ? rangeAnchor : index;
            for ( int position = Math.Min( anchor, index );
                position <= Math.Max( anchor, index ); position++ ) {
                SetItemChecked( position, checkedState );
            }
            if ( !shift || rangeAnchor < 0 ) rangeAnchor = index;
        }

        protected override void WndProc( ref Message message ) {
            if ( message.Msg == 0x201 || message.Msg == 0x203 ) {
                Focus();
                long value = message.LParam.ToInt64();
                // Client coordinates arrive packed in LParam. Each half is cast to short so
                // positions left of or above the control stay negative.
                Point point = new Point( unchecked( (short)( value & 0xffff ) ),
                    unchecked( (short)( ( value >> 16 ) & 0xffff ) ) );
                HandleCheckPointer( point,
                    ( ModifierKeys & Keys.Shift ) != 0 );
                // Returning here skips base.WndProc, so the default toggle for these messages
                // never runs.
                return;
            }
            base.WndProc( ref message );
        }
    }
}
