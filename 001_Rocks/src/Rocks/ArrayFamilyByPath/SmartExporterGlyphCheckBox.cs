/*
 * A check box that toggles only when its glyph is clicked or Space is pressed, and that supports
 * Shift range selection. All such boxes under one parent share a RangeAnchor, held in a weak table
 * keyed by that parent, which records the last box toggled without Shift. A Shift toggle then sets
 * every enabled sibling between the anchor and this box, in top-then-left order, to the new value.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class SmartExporterGlyphCheckBox : CheckBox
    {
        private sealed class RangeAnchor
        {
            internal SmartExporterGlyphCheckBox First;
        }

        /// <summary>
        /// The weak keys let a parent's anchor be collected together with the parent control.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, RangeAnchor> anchors =
            new ConditionalWeakTable<Control, RangeAnchor>();

        /// <summary>
        /// Set by a left press inside the glyph. A toggle happens only if the release is also
        /// inside the glyph.
        /// </summary>
        private bool glyphPressed;

        internal SmartExporterGlyphCheckBox()
        {
            // AutoCheck is off, so a click on the text does not toggle the box; toggling comes
            // only from the overrides below.
            AutoCheck = false;
        }

        /// <summary>
        /// The glyph sits at the left edge, centred vertically. For example, a client height of 20
        /// and a glyph height of 13 give a top of (20 - 13) / 2 = 3.
        /// </summary>
        internal Rectangle GlyphBounds
        {
            get
            {
                using (Graphics graphics = CreateGraphics())
                {
                    Size glyph = CheckBoxRenderer.GetGlyphSize(graphics, CheckBoxState.UncheckedNormal);
                    return new Rectangle(0, (ClientSize.Height - glyph.Height) / 2,
                        glyph.Width, glyph.Height);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            glyphPressed = e.Button == MouseButtons.Left && GlyphBounds.Contains(e.Location);
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            bool toggle = glyphPressed && e.Button == MouseButtons.Left &&
                GlyphBounds.Contains(e.Location);
            glyphPressed = false;
            if (toggle)
                ApplyCheckedState(!Checked, (ModifierKeys & Keys.Shift) == Keys.Shift);
            base.OnMouseUp(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space)
            {
                ApplyCheckedState(!Checked, e.Shift);
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Without Shift, or when the anchor is no longer among the siblings, this box becomes the
        /// anchor and only it changes. With Shift, an anchor at index 1 and this box at index 4 set
        /// indices 1 through 4, skipping disabled boxes, and the anchor stays where it was.
        /// </summary>
        internal void ApplyCheckedState(bool value, bool shift)
        {
            // With no parent there are no siblings, so only this box is set and no anchor is
            // recorded.
            if (Parent == null)
            {
                Checked = value;
                return;
            }

            RangeAnchor anchor = anchors.GetOrCreateValue(Parent);
            SmartExporterGlyphCheckBox[] checks = Parent.Controls
                .OfType<SmartExporterGlyphCheckBox>()
                .OrderBy(delegate(SmartExporterGlyphCheckBox check) { return check.Top; })
                .ThenBy(delegate(SmartExporterGlyphCheckBox check) { return check.Left; })
                .ToArray();
            int first = Array.IndexOf(checks, anchor.First);
            int current = Array.IndexOf(checks, this);
            if (!shift || first < 0)
            {
                first = current;
                anchor.First = this;
            }
            for (int i = Math.Min(first, current); i <= Math.Max(first, current); i++)
            {
                if (checks[i].Enabled)
                    checks[i].Checked = value;
            }
        }
    }
}
