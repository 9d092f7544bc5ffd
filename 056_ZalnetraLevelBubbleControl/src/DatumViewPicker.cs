/*
 * Shows a checkable list of views with a search box and returns the IDs of the checked views.
 * checkedIds holds the checks apart from the rows on screen, so checks survive filtering and
 * ResultIds reads them after Apply. GlyphCheckedList takes over left-button handling: a click on a
 * row selects it, and only a click on the checkbox glyph toggles it. Shift-click toggles a range.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace Zalnetra.LevelBubbleControl
{
    internal sealed class ViewChoice
    {
        internal string Id, Name;
        /// <summary>
        /// The list displays each choice by Name.
        /// </summary>
        public override string ToString() { return Name; }
    }

    internal sealed class GlyphCheckedList : CheckedListBox
    {
        /// <summary>
        /// These are the standard Windows left-button down, up and double-click messages.
        /// </summary>
        private const int LeftButtonDown = 0x0201;
        private const int LeftButtonUp = 0x0202;
        private const int LeftButtonDoubleClick = 0x0203;

        /// <summary>
        /// This is the index of the last glyph click and the start of a shift-click range; -1 means
        /// there is none.
        /// </summary>
        private int anchor = -1;

        protected override void WndProc(ref Message message)
        {
            if (message.Msg == LeftButtonDown || message.Msg == LeftButtonDoubleClick)
            {
                // The LParam value packs client x into the low 16 bits and y into the high 16
                // bits. Casting to short keeps negative coordinates. WParam bit 4 is the Shift key
                // flag.
                long packed = message.LParam.ToInt64();
                HandlePointer(new Point((short)(packed & 65535), (short)((packed >> 16) & 65535)), (message.WParam.ToInt64() & 4) != 0);
            }
            else if (message.Msg == LeftButtonUp) return;
            else base.WndProc(ref message);
        }

        internal void HandlePointer(Point location, bool shift)
        {
            int item = IndexFromPoint(location);
            if (item < 0) return;
            Rectangle row = GetItemRectangle(item);
            int size;
            using (Graphics graphics = CreateGraphics()) size = CheckBoxRenderer.GetGlyphSize(graphics, CheckBoxState.UncheckedNormal).Width;
            // The glyph hit area is the checkbox glyph size at the row's left edge, centered
            // vertically, with 2 extra pixels of width.
            Rectangle glyph = new Rectangle(row.Left + 1, row.Top + (row.Height - size) / 2, size + 2, size);
            SelectedIndex = item;
            if (!glyph.Contains(location)) return;
            // The new state comes from the clicked row and is applied to every row in the range.
            // For example, with the anchor at 2, a shift-click on unchecked row 5 checks rows 2
            // through 5.
            bool target = !GetItemChecked(item);
            int first = shift && anchor >= 0 ? anchor : item, minimum = System.Math.Min(first, item), maximum = System.Math.Max(first, item);
            for (int index = minimum; index <= maximum; index++) SetItemChecked(index, target);
            anchor = item;
        }

        /// <summary>
        /// Row indices change when the list is rebuilt, so refresh clears the anchor.
        /// </summary>
        internal void ResetAnchor() { anchor = -1; }
    }

    internal sealed class DatumViewPicker : Form
    {
        private readonly GlyphCheckedList list = new GlyphCheckedList { Name = "views", IntegralHeight = false };
        private readonly System.Collections.Generic.HashSet<string> checkedIds;
        internal System.Collections.Generic.List<string> ResultIds { get { return checkedIds.ToList(); } }

        internal DatumViewPicker(System.Collections.Generic.IList<ViewChoice> views, System.Collections.Generic.IEnumerable<string> previous)
        {
            checkedIds = new System.Collections.Generic.HashSet<string>(previous);
            // Previous IDs that do not match any offered view are dropped, so ResultIds contains
            // only listed views.
            checkedIds.IntersectWith(views.Select(v => v.Id));
            ClientSize = new Size(680, 520);
            MinimumSize = new Size(600, 448);
            StartPosition = FormStartPosition.CenterParent;
            Rocks.ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(this, "Datum Heads - Views | v0.2.0");

            TextBox search = new TextBox { Name = "search", Left = 28, Top = 28, Width = 624, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            list.SetBounds(28, 76, 624, 336);
            list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            // This flag keeps the ItemCheck handler from editing checkedIds while rows are added
            // during a rebuild.
            bool updating = false;
            Action refresh = () =>
            {
                updating = true;
                list.BeginUpdate(); list.Items.Clear(); list.ResetAnchor();
                // The filter is a case-insensitive substring match on Name, and an empty search
                // shows every view.
                foreach (ViewChoice choice in views.Where(v => v.Name.IndexOf(search.Text, System.StringComparison.CurrentCultureIgnoreCase) >= 0))
                    list.Items.Add(choice, checkedIds.Contains(choice.Id));
                list.EndUpdate();
                updating = false;
            };
            // Only user changes update the set. Because of that, "Check visible" and "Clear
            // visible" affect only the filtered rows, and hidden views keep their state.
            list.ItemCheck += (sender, e) => { if (!updating) { string id = ((ViewChoice)list.Items[e.Index]).Id; if (e.NewValue == CheckState.Checked) checkedIds.Add(id); else checkedIds.Remove(id); } };
            search.TextChanged += (sender, e) => refresh();
            refresh();

            TableLayoutPanel actions = new TableLayoutPanel { Name = "actions", Left = 28, Top = 456, Width = 624, Height = 36, ColumnCount = 4, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
            for (int column = 0; column < 4; column++) actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            Button select = new Button { Text = "Check visible" }, clear = new Button { Text = "Clear visible" }, cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel }, apply = new Button { Text = "Apply" };
            foreach (Button button in new[] { select, clear, cancel, apply })
            {
                button.Dock = DockStyle.Fill; button.Margin = new Padding(6, 0, 6, 0); actions.Controls.Add(button);
            }
            select.Click += (sender, e) => { for (int index = 0; index < list.Items.Count; index++) list.SetItemChecked(index, true); };
            clear.Click += (sender, e) => { for (int index = 0; index < list.Items.Count; index++) list.SetItemChecked(index, false); };
            // Apply does nothing while no view is checked, so an OK result always has at least one
            // ID.
            apply.Click += (sender, e) => { if (checkedIds.Count == 0) return; DialogResult = DialogResult.OK; Close(); };
            Controls.Add(search); Controls.Add(list); Controls.Add(actions); CancelButton = cancel; AcceptButton = apply;
            Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);
        }
    }
}
