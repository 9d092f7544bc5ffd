/*
 * Builds a modal dialog that gathers the choices for placing dimensions and exposes them as
 * read-only properties. Each property reads its control's selected index or value at the time it
 * is called, so the caller reads them after the dialog closes with OK. The constructor lays out
 * one label and input per row in a grid above a bottom row holding two buttons. Every combo box is
 * owner-drawn by the same helper so all of them share one background, text colour and inset.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.ContourDimensions
{
    internal sealed class SettingsForm : Form
    {
        private readonly ComboBox direction;
        private readonly ComboBox type;
        private readonly ComboBox selection;
        private readonly ComboBox placement;
        private readonly NumericUpDown offset;
        private readonly ComboBox side;

        /// <summary>
        /// True only for index 1, so "Both" (index 2) reads as false here; use Direction when all
        /// three cases matter.
        /// </summary>
        internal bool Vertical { get { return direction.SelectedIndex == 1; } }
        /// <summary>
        /// Only meaningful when at least one type was supplied; with an empty list nothing is
        /// selected, and the place button stays disabled.
        /// </summary>
        internal long TypeId { get { return ((TypeChoice)type.SelectedItem).Id; } }
        /// <summary>
        /// 0 measures along the view's right direction, 1 along its up direction, 2 both in turn.
        /// </summary>
        internal int Direction { get { return direction.SelectedIndex; } }
        /// <summary>
        /// 0 takes the preselection (a pick when there is none), 1 a pick, 2 a rectangle.
        /// </summary>
        internal int SelectionMode { get { return selection.SelectedIndex; } }
        /// <summary>
        /// Index 0 ("Automatic") gives true and "Pick position" gives false.
        /// </summary>
        internal bool Automatic { get { return placement.SelectedIndex == 0; } }
        /// <summary>
        /// Converts the spinner's decimal to double; it is limited to 0 through 100000 and starts
        /// at 10.
        /// </summary>
        internal double OffsetMillimetres { get { return (double)offset.Value; } }
        /// <summary>
        /// 1 places the line above (or right of) the contour, -1 below (or left of) it.
        /// </summary>
        internal int Side { get { return side.SelectedIndex == 1 ? -1 : 1; } }

        /// <summary>
        /// The count only fills the header text, for example 5 gives "5 selected". The type choices
        /// fill the type combo in list order, and the first one is preselected.
        /// </summary>
        internal SettingsForm(int count, IList<TypeChoice> types)
        {
            ClientSize = new Size(640, 496);
            MinimumSize = new Size(560, 544);
            StartPosition = FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this, "Contour Dimensions | 0.1.1 Preview");

            // Seven rows of 48 pixels add up to the panel's 336-pixel height. The first column is
            // fixed at 144 pixels for labels and the second takes the remaining width.
            var grid = new TableLayoutPanel
            {
                Bounds = new Rectangle(28, 24, 584, 336), ColumnCount = 2, RowCount = 7,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Margin = Padding.Empty
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 144));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (var row = 0; row < 7; row++) grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            grid.Controls.Add(new Label { Text = count + " selected", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            // Lets the header label stretch across both columns, since row 0 has no input.
            grid.SetColumnSpan(grid.GetControlFromPosition(0, 0), 2);
            grid.Controls.Add(new Label { Text = "Direction", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
            direction = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 8) };
            direction.Items.AddRange(new object[] { "Horizontal", "Vertical", "Both" });
            // Every combo starts with a selection, so the index-based properties never see -1
            // here.
            direction.SelectedIndex = 0;
            DrawCombo(direction);
            grid.Controls.Add(direction, 1, 1);
            grid.Controls.Add(new Label { Text = "Dimension type", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 2);
            // The wider drop-down shows long type names that the narrower field would cut off with
            // an ellipsis.
            type = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 8), DropDownWidth = 600 };
            foreach (var choice in types) type.Items.Add(choice);
            // Guards the empty list, where setting index 0 would be out of range.
            if (type.Items.Count > 0) type.SelectedIndex = 0;
            DrawCombo(type);
            grid.Controls.Add(type, 1, 2);
            grid.Controls.Add(new Label { Text = "Selection", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 3);
            selection = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 8) };
            selection.Items.AddRange(new object[] { "Current selection", "Pick pieces", "Rectangle" });
            selection.SelectedIndex = 0;
            DrawCombo(selection);
            grid.Controls.Add(selection, 1, 3);
            grid.Controls.Add(new Label { Text = "Placement", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 4);
            placement = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 8) };
            placement.Items.AddRange(new object[] { "Automatic", "Pick position" });
            placement.SelectedIndex = 0;
            DrawCombo(placement);
            grid.Controls.Add(placement, 1, 4);
            grid.Controls.Add(new Label { Text = "Offset (mm)", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 5);
            offset = new NumericUpDown { Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 8), Minimum = 0, Maximum = 100000, Value = 10 };
            grid.Controls.Add(offset, 1, 5);
            grid.Controls.Add(new Label { Text = "Side", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 6);
            side = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 8) };
            side.Items.AddRange(new object[] { "Above / right", "Below / left" });
            side.SelectedIndex = 0;
            DrawCombo(side);
            grid.Controls.Add(side, 1, 6);

            // Anchored to the bottom while the grid is anchored to the top, so resizing the form
            // grows the gap between them.
            var actions = new TableLayoutPanel
            {
                Bounds = new Rectangle(28, 416, 584, 40), ColumnCount = 2,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Margin = Padding.Empty
            };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // Placing is impossible without a dimension type, so the button is disabled when the
            // list is empty.
            var place = new Button { Text = "Place Dimensions", Dock = DockStyle.Fill, Margin = new Padding(0, 0, 4, 0), Enabled = types.Count > 0 };
            var cancel = new Button { Text = "Cancel", Dock = DockStyle.Fill, Margin = new Padding(4, 0, 0, 0) };
            // Setting DialogResult on a form shown modally closes it and returns that result to
            // the caller.
            place.Click += delegate { DialogResult = DialogResult.OK; };
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; };
            actions.Controls.Add(place, 0, 0);
            actions.Controls.Add(cancel, 1, 0);

            Controls.Add(grid);
            Controls.Add(actions);
            // Enter triggers placing and Escape cancels.
            AcceptButton = place;
            CancelButton = cancel;
            ZalnetraUi.ApplyFonts(this);
        }

        /// <summary>
        /// Switches the combo to fixed-height owner drawing, so every item is 24 pixels high and is
        /// painted by the handler below.
        /// </summary>
        private static void DrawCombo(ComboBox combo)
        {
            combo.DrawMode = DrawMode.OwnerDrawFixed;
            combo.ItemHeight = 24;
            combo.DrawItem += delegate(object sender, DrawItemEventArgs e)
            {
                using (var brush = new SolidBrush(ZalnetraUi.InputBackground)) e.Graphics.FillRectangle(brush, e.Bounds);
                // An index of -1 (for example an empty type combo) still gets the background fill
                // but no text.
                if (e.Index < 0) return;
                var rect = e.Bounds;
                rect.Inflate(-4, 0);
                // Items are drawn by their ToString result, inset 4 pixels on each side. NoPrefix
                // keeps an ampersand literal, and long text ends in an ellipsis.
                TextRenderer.DrawText(e.Graphics, combo.Items[e.Index].ToString(), combo.Font, rect, ZalnetraUi.TextPrimary,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                e.DrawFocusRectangle();
            };
        }
    }
}
