/*
 * Shows a dialog with the selection count, a Horizontal/Vertical choice and a list of type
 * choices, and exposes the user's picks through Vertical and TypeId. The constructor builds a
 * three-row grid and a two-button footer, and DrawCombo owner-draws both combo boxes. Callers
 * should read TypeId only after the dialog returns OK, because the OK button is disabled when the
 * type list is empty and there is then no selected item.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Zalnetra.ContourDimensions
{
	internal sealed class SettingsForm : Form
	{
		private readonly ComboBox direction;
		private readonly ComboBox type;

		/// <summary>
		/// True only at index 1, the "Vertical" entry added below; index 0 means horizontal.
		/// </summary>
		internal bool Vertical => direction.SelectedIndex == 1;
		/// <summary>
		/// Casts the selected item back to TypeChoice, so it needs a selection, which exists only
		/// when at least one type was supplied.
		/// </summary>
		internal long TypeId => ((TypeChoice)type.SelectedItem).Id;

		internal SettingsForm(int count, IList<TypeChoice> types)
		{
			ClientSize = new Size(640, 304);
			MinimumSize = new Size(560, 352);
			StartPosition = FormStartPosition.CenterParent;
			Rocks.ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(this, "Contour Dimensions | 0.1.1 Preview");
			TableLayoutPanel body = new TableLayoutPanel
			{
				Bounds = new Rectangle(28, 24, 584, 144), ColumnCount = 2, RowCount = 3,
				Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right),
				Margin = Padding.Empty
			};
			body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 144F));
			body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
			// Three fixed 48-pixel rows exactly fill the 144-pixel body height (3 × 48 = 144).
			for (int i = 0; i < 3; i++) body.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
			body.Controls.Add(new Label { Text = count+" selected", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 0);
			// The count label spans both columns of the first row.
			body.SetColumnSpan(body.GetControlFromPosition(0, 0), 2);
			body.Controls.Add(new Label { Text = "Direction", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 1);
			direction = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 8) };
			direction.Items.AddRange(new object[] { "Horizontal", "Vertical" });
			direction.SelectedIndex = 0;
			DrawCombo(direction);
			body.Controls.Add(direction, 1, 1);
			body.Controls.Add(new Label { Text = "Dimension type", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 2);
			type = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 8), DropDownWidth = 600 };
			foreach (TypeChoice c in types) type.Items.Add(c);
			// With an empty list nothing is selected, and TypeId has no item to read.
			if (type.Items.Count > 0) type.SelectedIndex = 0;
			DrawCombo(type);
			body.Controls.Add(type, 1, 2);
			TableLayoutPanel footer = new TableLayoutPanel
			{
				Bounds = new Rectangle(28, 224, 584, 40), ColumnCount = 2,
				Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right), Margin = Padding.Empty
			};
			footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
			footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
			// Disabled when no types were supplied, so OK cannot be chosen without a valid TypeId.
			Button ok = new Button { Text = "Place Dimensions", Dock = DockStyle.Fill, Margin = new Padding(0, 0, 4, 0), Enabled = types.Count > 0 };
			Button cancel = new Button { Text = "Cancel", Dock = DockStyle.Fill, Margin = new Padding(4, 0, 0, 0) };
			// Setting DialogResult closes a form shown modally and returns this value to the
			// caller.
			ok.Click += delegate { DialogResult = DialogResult.OK; };
			cancel.Click += delegate { DialogResult = DialogResult.Cancel; };
			footer.Controls.Add(ok, 0, 0);
			footer.Controls.Add(cancel, 1, 0);
			Controls.Add(body);
			Controls.Add(footer);
			// Enter triggers OK and Escape triggers Cancel.
			AcceptButton = ok; CancelButton = cancel;
			Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);
		}

		private static void DrawCombo(ComboBox combo)
		{
			// OwnerDrawFixed makes every item raise DrawItem at the fixed 24-pixel height.
			combo.DrawMode = DrawMode.OwnerDrawFixed; combo.ItemHeight = 24;
			combo.DrawItem += delegate(object sender, DrawItemEventArgs e)
			{
				// The background is filled before the index check, so the edit area is still
				// painted when Index is -1 and there is no item.
				using (SolidBrush bg = new SolidBrush(Rocks.ArrayFamilyByPath.ZalnetraUi.InputBackground)) e.Graphics.FillRectangle(bg, e.Bounds);
				if (e.Index < 0) return;
				Rectangle text = e.Bounds;
				// Shrinks the text box by 4 pixels on the left and right as padding.
				text.Inflate(-4, 0);
				// EndEllipsis truncates long type names, and NoPrefix keeps '&' characters literal
				// instead of treating them as mnemonics.
				TextRenderer.DrawText(e.Graphics, combo.Items[e.Index].ToString(), combo.Font, text, Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
				e.DrawFocusRectangle();
			};
		}
	}
}
