/*
 * A drop-down for picking a batch field, where typing filters the field list by case-insensitive
 * substring and each listed label is owner-drawn with every match highlighted in the accent
 * colour. The picker holds the full list, the last committed field and the current query. Text
 * edits go through Search, which rebuilds the items with PutChoices. Escape restores the committed
 * field, and Enter commits the highlighted or first match. While PutChoices runs, it raises the
 * updating flag so that the TextUpdate and DropDown handlers ignore its own changes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Rocks.ArrayFamilyByPath;

namespace Zalnetra.JalveLio.ProductionBatches
{
    internal static class BatchParameterText
    {
        /// <summary>
        /// Measuring and drawing use the same flags, so each run's measured width matches what is
        /// drawn, and runs placed side by side line up without gaps.
        /// </summary>
        private const TextFormatFlags Flags = TextFormatFlags.NoPrefix
            | TextFormatFlags.SingleLine
            | TextFormatFlags.VerticalCenter
            | TextFormatFlags.PreserveGraphicsClipping
            | TextFormatFlags.NoPadding;

        internal static bool Matches(string name, string query)
        {
            // An empty query matches every name, because IndexOf returns 0 for an empty string.
            return name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static void Draw(DrawItemEventArgs args, string name, string query)
        {
            args.DrawBackground();
            var saved = args.Graphics.Save();
            try
            {
                args.Graphics.SetClip(args.Bounds);
                var left = args.Bounds.Left + 3;
                var start = 0;
                if (query.Length > 0)
                {
                    var accent = ZalnetraUi.Accent;
                    // Dark accents, with brightness below 0.45, get white text and lighter ones
                    // get black.
                    var foreground = accent.GetBrightness() < 0.45f ? Color.White : Color.Black;
                    using (var background = new SolidBrush(accent))
                    {
                        // For each match, the plain gap before it is drawn, then the highlighted
                        // match, and the search resumes after it. For example, "Temp max temp"
                        // with query "temp" highlights runs at 0 and 9. The length check above
                        // matters because an empty query would match at the same index forever.
                        for (int match; (match = name.IndexOf(query, start, StringComparison.OrdinalIgnoreCase)) >= 0; start = match + query.Length)
                        {
                            left += DrawRun(args, name.Substring(start, match - start), left, args.ForeColor, null);
                            left += DrawRun(args, name.Substring(match, query.Length), left, foreground, background);
                        }
                    }
                }
                // Draws what follows the last match, or the whole name when there is no query.
                DrawRun(args, name.Substring(start), left, args.ForeColor, null);
            }
            finally
            {
                // Restoring drops the clip before the focus rectangle is drawn.
                args.Graphics.Restore(saved);
            }
            args.DrawFocusRectangle();
        }

        // Keep each run in its exact slot.
        private static int DrawRun(DrawItemEventArgs args, string text, int left, Color foreground, Brush background)
        {
            // A match at the start or two adjacent matches leave an empty gap, which draws nothing
            // and adds no width.
            if (text.Length == 0)
            {
                return 0;
            }
            var width = TextRenderer.MeasureText(args.Graphics, text, args.Font, Size.Empty, Flags).Width;
            var area = new Rectangle(left, args.Bounds.Top, width, args.Bounds.Height);
            if (background != null)
            {
                args.Graphics.FillRectangle(background, area);
            }
            TextRenderer.DrawText(args.Graphics, text, args.Font, area, foreground, Flags);
            return width;
        }
    }

    internal sealed class BatchParameterPicker : ComboBox
    {
        /// <summary>
        /// The full unfiltered list, which every search filters afresh.
        /// </summary>
        private BatchField[] choices = new BatchField[0];
        /// <summary>
        /// The field that Escape returns to and that a plain drop-down reselects.
        /// </summary>
        private BatchField committed;
        private string query = "";
        /// <summary>
        /// True only while PutChoices replaces items and text.
        /// </summary>
        private bool updating;

        internal BatchParameterPicker(string caption)
        {
            AccessibleName = caption;
            Dock = DockStyle.Top;
            Margin = Padding.Empty;
            DropDownStyle = ComboBoxStyle.DropDown;
            DrawMode = DrawMode.OwnerDrawFixed;
            ItemHeight = Font.Height + 2;
            FontChanged += (sender, args) => ItemHeight = Font.Height + 2;
            KeyPress += (sender, args) =>
            {
                // With a committed item shown and no search active, the first typed character
                // replaces the label instead of being inserted into it.
                if (!char.IsControl(args.KeyChar) && query.Length == 0 && SelectedItem != null)
                {
                    SelectAll();
                }
            };
            TextUpdate += (sender, args) =>
            {
                if (!updating)
                {
                    // The raw text and caret are passed so they can be put back after the rebuild.
                    Search(Text, SelectionStart);
                }
            };
            DrawItem += (sender, args) =>
            {
                if (args.Index >= 0 && args.Index < Items.Count)
                {
                    BatchParameterText.Draw(args, GetItemText(Items[args.Index]), query);
                }
            };
            SelectionChangeCommitted += (sender, args) =>
            {
                committed = SelectedItem as BatchField;
                query = "";
            };
            DropDown += (sender, args) =>
            {
                // After a search the list holds only matches. Opening it with no query active
                // restores the full list.
                if (!updating && query.Length == 0 && Items.Count != choices.Length)
                {
                    PutChoices(choices, committed, null, 0);
                }
            };
            KeyDown += (sender, args) =>
            {
                if (query.Length == 0)
                {
                    return;
                }
                if (args.KeyCode == Keys.Escape)
                {
                    SelectField(committed);
                }
                else if (args.KeyCode == Keys.Enter && Items.Count > 0)
                {
                    // Enter falls back to the first match when none is highlighted.
                    SelectField((SelectedItem as BatchField) ?? (BatchField)Items[0]);
                }
                else
                {
                    return;
                }
                DroppedDown = false;
                args.Handled = args.SuppressKeyPress = true;
            };
        }

        internal void SetFields(BatchField[] fields, BatchField selection)
        {
            choices = fields;
            SelectField(selection);
        }

        private void SelectField(BatchField field)
        {
            committed = field;
            query = "";
            PutChoices(choices, field, null, 0);
        }

        private void Search(string text, int caret)
        {
            // The trimmed query drives filtering and highlighting, but the untrimmed text is what
            // gets put back in the box.
            query = text.Trim();
            var matches = choices.Where(field => BatchParameterText.Matches(field.Label, query)).ToArray();
            PutChoices(matches, null, text, caret);
        }

        private void PutChoices(BatchField[] fields, BatchField selected, string typed, int caret)
        {
            updating = true;
            try
            {
                BeginUpdate();
                try
                {
                    Items.Clear();
                    Items.AddRange(fields);
                    // Searches pass null, so no item is picked while typing.
                    SelectedItem = selected;
                }
                finally
                {
                    EndUpdate();
                }
                if (typed != null)
                {
                    if (Focused)
                    {
                        // The list opens only when the control has focus, and it closes when
                        // nothing matches.
                        DroppedDown = fields.Length > 0;
                    }
                    Text = typed;
                    SelectionStart = Math.Min(caret, typed.Length);
                    SelectionLength = 0;
                }
                else if (selected == null)
                {
                    // With no selection and no typed text, the box is cleared.
                    Text = "";
                }
            }
            finally
            {
                updating = false;
            }
        }
    }
}
