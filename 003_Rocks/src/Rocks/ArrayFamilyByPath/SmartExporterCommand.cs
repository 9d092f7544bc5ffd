/*
 * Holds the pieces of an export dialog: a close handler that disposes a button image, display
 * items for sheet-set and export-format choices, a settings-source enum, a double-buffered grid
 * and a custom checkbox. The checkbox toggles only when its glyph is clicked or Space is pressed.
 * Shift extends the change over sibling checkboxes under the same parent, using a range anchor
 * that those siblings share.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed partial class SmartExporterForm : Form
    {
        private void FormClosedHandler(object sender, FormClosedEventArgs eventArgs)
        {
            // The null-conditional call lets the form close without error when the image was never
            // created.
            togetherButtonImage?.Dispose();
        }

        private static void NoOpFormClosed(object sender, FormClosedEventArgs eventArgs)
        {
        }

        private sealed class SheetSetChoice
        {
            /// <summary>
            /// Only reachable through Manual(), so Id stays null and the counts stay zero for the
            /// custom entry.
            /// </summary>
            private SheetSetChoice()
            {
                IsManual = true;
                Name = "Custom selection (not saved)";
            }

            public SheetSetChoice(SmartExporterSheetSetInfo info)
            {
                Id = info.Id;
                Name = info.Name;
                SheetCount = info.SheetCount;
                OtherViewCount = info.OtherViewCount;
                IsAutomatic = info.IsAutomatic;
            }

            public Autodesk.Revit.DB.ElementId Id { get; private set; }
            public string Name { get; private set; }
            public int SheetCount { get; private set; }
            public int OtherViewCount { get; private set; }
            public bool IsAutomatic { get; private set; }
            public bool IsManual { get; private set; }

            public static SheetSetChoice Manual()
            {
                return new SheetSetChoice();
            }

            public override string ToString()
            {
                if (IsManual) return Name;
                string automatic = IsAutomatic ? " · automatic" : string.Empty;
                // For example, a set named A with 12 sheets, 3 other views and automatic true
                // shows as "A  (12 sheet(s) · +3 other view(s) · automatic)"; zero other views
                // drops that segment.
                string others = OtherViewCount > 0 ? " · +" + OtherViewCount + " other view(s)" : string.Empty;
                return Name + "  (" + SheetCount + " sheet(s)" + others + automatic + ")";
            }
        }

        private sealed class ExportFormatChoice
        {
            /// <summary>
            /// Pairs the list text with the outputs it turns on, so one entry can request PDF, DWG
            /// or both.
            /// </summary>
            public ExportFormatChoice(string text, bool exportPdf, bool exportDwg)
            {
                Text = text;
                ExportPdf = exportPdf;
                ExportDwg = exportDwg;
            }

            public string Text { get; private set; }
            public bool ExportPdf { get; private set; }
            public bool ExportDwg { get; private set; }

            public override string ToString()
            {
                return Text;
            }
        }

        private enum SavedSettingsKind
        {
            None = 0,
            Draft = 1,
            LocalProfile = 2,
            NetworkProfile = 3,
            Project = 4,
        }
    }
}

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class BrivotoExporterSheetGrid : DataGridView
    {
        internal BrivotoExporterSheetGrid()
        {
            // Buffering the paint and redrawing on resize reduce flicker while the grid repaints.
            DoubleBuffered = true;
            SetStyle(
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);
        }
    }
}

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class SmartExporterGlyphCheckBox : CheckBox
    {
        private sealed class RangeAnchor
        {
            internal SmartExporterGlyphCheckBox First;
        }

        /// <summary>
        /// Keyed weakly by parent control, so all checkboxes under one parent share a single
        /// anchor, and the table does not keep a removed parent alive.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Control, RangeAnchor> anchors =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Control, RangeAnchor>();
        private bool glyphPressed;

        internal SmartExporterGlyphCheckBox()
        {
            // With AutoCheck off the base class never toggles on click; every change goes through
            // ApplyCheckedState.
            AutoCheck = false;
        }

        internal Rectangle GlyphBounds
        {
            get
            {
                // Recomputed on every access with a fresh Graphics: the glyph sits at the left
                // edge, vertically centred in the client area.
                using (Graphics graphics = CreateGraphics())
                {
                    Size glyph = CheckBoxRenderer.GetGlyphSize(
                        graphics,
                        System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
                    return new Rectangle(
                        0,
                        (ClientSize.Height - glyph.Height) / 2,
                        glyph.Width,
                        glyph.Height);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Clicks on the label text leave glyphPressed false, so they never toggle.
            glyphPressed = e.Button == MouseButtons.Left && GlyphBounds.Contains(e.Location);
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Both the press and the release must fall on the glyph with the left button; the flag
            // is cleared either way.
            bool activated = glyphPressed && e.Button == MouseButtons.Left && GlyphBounds.Contains(e.Location);
            glyphPressed = false;
            if (activated)
                ApplyCheckedState(!Checked, (ModifierKeys & Keys.Shift) == Keys.Shift);
            base.OnMouseUp(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space)
            {
                ApplyCheckedState(!Checked, e.Shift);
                e.Handled = true;
                // Marking the key handled and suppressed keeps Space from being processed again
                // after this toggle.
                e.SuppressKeyPress = true;
            }
            base.OnKeyDown(e);
        }

        internal void ApplyCheckedState(bool value, bool shift)
        {
            // Without a parent there are no siblings, so only this box changes and no anchor is
            // recorded.
            if (Parent == null)
            {
                Checked = value;
                return;
            }

            RangeAnchor anchor = anchors.GetOrCreateValue(Parent);
            // Sorting by Top, then Left, gives a reading order that defines which boxes lie
            // between anchor and target.
            SmartExporterGlyphCheckBox[] source = Parent.Controls
                .OfType<SmartExporterGlyphCheckBox>()
                .OrderBy(check => check.Top)
                .ThenBy(check => check.Left)
                .ToArray();
            int anchorIndex = Array.IndexOf(source, anchor.First);
            int thisIndex = Array.IndexOf(source, this);
            // A plain toggle, or a missing anchor such as one removed from the parent, makes this
            // box the new anchor and the range just itself.
            if (!shift || anchorIndex < 0)
            {
                anchorIndex = thisIndex;
                anchor.First = this;
            }

            int first = Math.Min(anchorIndex, thisIndex);
            int last = Math.Max(anchorIndex, thisIndex);
            // For example, anchor at index 1 and this box at 4 sets boxes 1 through 4, skipping
            // disabled ones; a shift toggle leaves the anchor where it was.
            for (int index = first; index <= last; index++)
                if (source[index].Enabled) source[index].Checked = value;
        }
    }
}
