/*
 * Lets the user pick a category, the batch-number and grouping parameters, and ordered lists of
 * displayed columns and sort rules, then passes the resulting BatchSettings to a save callback.
 * LoadFields decides which earlier selections to keep and asks the read callback for the
 * category's parameters. ShowFields then fills the pickers and lists from those parameters and
 * reapplies the kept selections. CaptureSettings turns the current lists and the per-column
 * formats back into a BatchSettings. A separate dialog edits one column's numeric format.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.JalveLio.ProductionBatches {
	internal sealed class BatchSettingsPanel : TableLayoutPanel {
		private readonly ComboBox category;
		private readonly BatchParameterPicker membership;
		private readonly BatchParameterPicker grouping;
		private readonly ListBox available;
		private readonly ListBox displayed;
		private readonly ListBox sorting;
		private readonly TextBox search;
		/// <summary>
		/// Formats are keyed by field Key and stay here even after their column is removed, so
		/// re-adding that column before saving brings its format back.
		/// </summary>
		private readonly Dictionary<string, BatchNumericFormat> columnFormats = new Dictionary<string, BatchNumericFormat>(StringComparer.Ordinal);
		private readonly Label status;
		private readonly Button save;
		private readonly Button refresh;
		private readonly TableLayoutPanel lists;
		/// <summary>
		/// Reapplied whenever the chosen category's Id equals initial.Category and that category is
		/// not already loaded.
		/// </summary>
		private readonly BatchSettings initial;
		private readonly Action<string, bool> read;
		/// <summary>
		/// Snapshot that ShowFields reapplies; null means the category starts with empty
		/// selections.
		/// </summary>
		private BatchSettings restore;
		/// <summary>
		/// Sorted list of all fields plus BatchField.RevitUniqueId; source for the available list
		/// and for matching restored columns and sorts.
		/// </summary>
		private BatchField[] displayFields = new BatchField[0];
		/// <summary>
		/// Set while parameters are being read; AddColumn and AddSort do nothing until ShowFields
		/// or Busy(false) clears it.
		/// </summary>
		private bool loading;
		/// <summary>
		/// Id of the category whose parameters were last requested, used to tell a reload of the
		/// same category from a switch.
		/// </summary>
		private string catalogCategory;

		internal BatchSettingsPanel(BatchCategory[] categories, BatchSettings initial, Action<string, bool> read,
			Action<BatchSettings> saveSettings, Action close) {
			this.initial = initial;
			this.read = read;
			Dock = DockStyle.Fill;
			Margin = Padding.Empty;
			ColumnCount = 1;
			RowCount = 8;
			ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
			BatchLayout.Heights(this, 24, 32, 16, 0, 8, 36, 8, 36);

			TableLayoutPanel first = ThreeColumns();
			TableLayoutPanel second = ThreeColumns();
			category = AddCombo(first, second, 0, "Category", new ComboBox {
				Dock = DockStyle.Top,
				Margin = Padding.Empty,
				DropDownStyle = ComboBoxStyle.DropDownList,
				AccessibleName = "Category"
			});
			membership = AddCombo(first, second, 2, "Batch number parameter", new BatchParameterPicker("Batch number parameter"));
			grouping = AddCombo(first, second, 4, "Group pieces by", new BatchParameterPicker("Group pieces by"));
			category.Items.AddRange(categories);
			// Selects the saved category by Id; with no match it falls back to the first entry,
			// and with no categories SelectedIndex stays -1, so LoadFields reports that a category
			// is needed.
			category.SelectedItem = categories.FirstOrDefault(c => c.Id == initial.Category);
			if (category.SelectedIndex < 0 && category.Items.Count > 0) category.SelectedIndex = 0;
			// SelectionChangeCommitted fires only for user changes, so the programmatic selection
			// above does not load fields.
			category.SelectionChangeCommitted += delegate { LoadFields(); };
			Controls.Add(first, 0, 0);
			Controls.Add(second, 0, 1);

			lists = ThreeColumns();
			lists.RowCount = 6;
			BatchLayout.Heights(lists, 24, 32, 0, 8, 36, 36);
			available = AddList(lists, 0, 2, "Available parameters");
			displayed = AddList(lists, 2, 1, "Displayed columns");
			sorting = AddList(lists, 4, 1, "Sort order");
			// Both lists span rows 1 and 2, beside the search box in row 1 and the available list
			// in row 2 of the first column.
			lists.SetRowSpan(displayed, 2);
			lists.SetRowSpan(sorting, 2);

			TableLayoutPanel searchRow = BatchLayout.Table(2, 1);
			searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 64f));
			searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
			search = new TextBox {
				Dock = DockStyle.Top,
				Margin = Padding.Empty,
				AccessibleName = "Search available parameters"
			};
			searchRow.Controls.Add(BatchLayout.Label("Search", false), 0, 0);
			searchRow.Controls.Add(search, 1, 0);
			lists.Controls.Add(searchRow, 0, 1);
			// Owner drawing lets BatchParameterText.Draw mark the search text in each item; fixed
			// item height is recomputed on font change.
			available.DrawMode = DrawMode.OwnerDrawFixed;
			available.ItemHeight = available.Font.Height + 2;
			available.FontChanged += delegate { available.ItemHeight = available.Font.Height + 2; };
			available.DrawItem += delegate(object sender, DrawItemEventArgs args) {
				// DrawItem can arrive with index -1 when the list is empty, so the index is
				// checked first.
				if (args.Index >= 0 && args.Index < available.Items.Count) {
					BatchParameterText.Draw(args, available.Items[args.Index].ToString(), search.Text.Trim());
				}
			};
			search.TextChanged += delegate { FilterAvailable(); };
			// Typing a printable character in the list starts a new search with that character;
			// control characters such as Backspace stay with the list.
			available.KeyPress += delegate(object sender, KeyPressEventArgs args) {
				if (char.IsControl(args.KeyChar)) return;
				search.Focus();
				search.Text = args.KeyChar.ToString();
				search.SelectionStart = search.TextLength;
				args.Handled = true;
			};

			TableLayoutPanel addActions = BatchLayout.ActionRow("Add Column", "Add Sort");
			Wire(addActions, 0, delegate { AddColumn(); });
			Wire(addActions, 1, delegate { AddSort(); });
			lists.Controls.Add(addActions, 0, 4);
			TableLayoutPanel columnActions = BatchLayout.ActionRow("Up", "Down", "Remove");
			Wire(columnActions, 0, delegate { MoveItem(displayed, -1); });
			Wire(columnActions, 1, delegate { MoveItem(displayed, 1); });
			Wire(columnActions, 2, delegate { Remove(displayed); });
			lists.Controls.Add(columnActions, 2, 4);
			TableLayoutPanel formatAction = BatchLayout.ActionRow("Format Column");
			formatAction.Margin = new Padding(0, 4, 0, 0);
			lists.Controls.Add(formatAction, 2, 5);
			Button formatButton = (Button)formatAction.Controls[0];
			formatButton.Enabled = false;
			Wire(formatAction, 0, FormatColumn);
			// Formatting needs a selected displayed column.
			displayed.SelectedIndexChanged += delegate { formatButton.Enabled = displayed.SelectedItem != null; };
			TableLayoutPanel sortActions = BatchLayout.ActionRow("Up", "Down", "Remove");
			Wire(sortActions, 0, delegate { MoveItem(sorting, -1); });
			Wire(sortActions, 1, delegate { MoveItem(sorting, 1); });
			Wire(sortActions, 2, delegate { Remove(sorting); });
			lists.Controls.Add(sortActions, 4, 4);
			TableLayoutPanel reverse = BatchLayout.ActionRow("Toggle Sort Direction");
			Wire(reverse, 0, delegate { ToggleSort(); });
			reverse.Margin = new Padding(0, 4, 0, 0);
			lists.Controls.Add(reverse, 4, 5);
			available.DoubleClick += delegate { AddColumn(); };
			sorting.DoubleClick += delegate { ToggleSort(); };
			Controls.Add(lists, 0, 3);

			status = BatchLayout.Label(string.Empty, false);
			ZalnetraUi.StyleNote(status);
			Controls.Add(status, 0, 5);
			TableLayoutPanel buttons = BatchLayout.ActionRow("Save Settings", "Refresh Parameters", "Cancel");
			save = (Button)buttons.Controls[0];
			refresh = (Button)buttons.Controls[1];
			Wire(buttons, 0, delegate {
				// Saving is refused when no category is selected or the captured settings report
				// they are not configured.
				BatchCategory saveCategory = category.SelectedItem as BatchCategory;
				BatchSettings saved = saveCategory == null ? null : CaptureSettings(saveCategory.Id);
				if (saved == null || !saved.Configured) {
					Status("Choose the category, batch number parameter and grouping parameter.");
					return;
				}
				saveSettings(saved);
			});
			// Passes true so the read callback is told a refresh was requested.
			Wire(buttons, 1, delegate { LoadFields(true); });
			Wire(buttons, 2, close);
			Controls.Add(buttons, 0, 7);
		}

		internal void LoadFields(bool refreshRequested = false) {
			BatchCategory selected = category.SelectedItem as BatchCategory;
			if (selected == null) {
				Status("Choose a category to find its parameters.");
				return;
			}
			// Example: Refresh on the loaded category captures the current UI so selections
			// survive; switching to initial's category restores initial; any other category starts
			// empty.
			bool preserveSelections = selected.Id == catalogCategory;
			restore = preserveSelections ? CaptureSettings(selected.Id) : selected.Id == initial.Category ? initial : null;
			// Clearing on a switch keeps the previous category's fields out of view while the new
			// ones are read.
			if (!preserveSelections) {
				membership.SetFields(new BatchField[0], null);
				grouping.SetFields(new BatchField[0], null);
				displayed.Items.Clear();
				sorting.Items.Clear();
				displayFields = new BatchField[0];
				search.Clear();
				FilterAvailable();
			}
			// Recorded before read so a later call can tell the category is already loaded.
			catalogCategory = selected.Id;
			loading = true;
			read(selected.Id, refreshRequested);
		}

		internal void ShowFields(BatchField[] fields, bool cached) {
			loading = false;
			// The unique id field joins only the column and sort choices; the batch and grouping
			// pickers get the raw fields.
			displayFields = fields.Concat(new[] { BatchField.RevitUniqueId }).OrderBy(f => f.Label, StringComparer.CurrentCultureIgnoreCase).ToArray();
			FilterAvailable();
			membership.SetFields(fields, Match(fields, restore == null ? null : restore.Membership));
			BatchField group = Match(fields, restore == null ? null : restore.Group);
			// Defaults to a PANEL TYPE field only when the snapshot names no group at all; a named
			// group that no longer exists leaves grouping empty. The Instance label wins over the
			// Type label.
			if (group == null && (restore == null || restore.Group == null)) {
				group = fields.FirstOrDefault(f => f.Label.Equals("PANEL TYPE [Instance]", StringComparison.OrdinalIgnoreCase))
					?? fields.FirstOrDefault(f => f.Label.Equals("PANEL TYPE [Type]", StringComparison.OrdinalIgnoreCase));
			}
			grouping.SetFields(fields, group);
			displayed.Items.Clear();
			sorting.Items.Clear();
			// Without a snapshot, formats are simply cleared.
			columnFormats.Clear();
			if (restore != null) {
				foreach (KeyValuePair<string, BatchNumericFormat> format in restore.ColumnFormats) {
					columnFormats.Add(format.Key, format.Value);
				}
				// Restored columns and sorts are matched by Key, dropping fields that no longer
				// exist and using the current field objects.
				foreach (BatchField field in restore.Columns.Select(f => Match(displayFields, f)).Where(f => f != null)) {
					displayed.Items.Add(field);
				}
				foreach (BatchSort sort in restore.Sort) {
					BatchField field = Match(displayFields, sort.Field);
					if (field != null) sorting.Items.Add(new BatchSort(field, sort.Descending));
				}
			}
			Status(fields.Length == 0 ? "No parameters were found for this category." : cached
				? "Using the saved parameter list. Use Refresh Parameters after changes to parameters or families."
				: "Choose the batch and grouping parameters, then add the columns and sort rules you want.");
		}

		internal void Status(string text) { status.Text = text; }

		internal void Busy(bool busy) {
			// Busy(false) also clears loading, so adding works again even if ShowFields is never
			// reached.
			if (!busy) loading = false;
			// Cancel stays enabled; the search box and lists are disabled through their container.
			category.Enabled = membership.Enabled = grouping.Enabled = lists.Enabled = save.Enabled = refresh.Enabled = !busy;
		}

		/// <summary>
		/// Only formats of columns still displayed are kept, so a removed column's format is
		/// dropped from the saved settings.
		/// </summary>
		private BatchSettings CaptureSettings(string id) {
			BatchField[] columns = displayed.Items.Cast<BatchField>().ToArray();
			return new BatchSettings {
				Category = id,
				Membership = membership.SelectedItem as BatchField,
				Group = grouping.SelectedItem as BatchField,
				Columns = columns,
				Sort = sorting.Items.Cast<BatchSort>().ToArray(),
				ColumnFormats = columns.Where(field => columnFormats.ContainsKey(field.Key))
					.ToDictionary(field => field.Key, field => columnFormats[field.Key], StringComparer.Ordinal)
			};
		}

		private void FormatColumn() {
			BatchField field = displayed.SelectedItem as BatchField;
			if (field == null) return;
			BatchNumericFormat current;
			// current stays null when the column has no format.
			columnFormats.TryGetValue(field.Key, out current);
			using (BatchColumnFormatDialog dialog = new BatchColumnFormatDialog(field, current)) {
				if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
				// A null result from the dialog means no formatting and removes the entry; Cancel
				// leaves it unchanged.
				if (dialog.Format == null) columnFormats.Remove(field.Key);
				else columnFormats[field.Key] = dialog.Format;
			}
		}

		private void FilterAvailable() {
			string query = search.Text.Trim();
			// Selection is kept across filtering by Key; if the selected field no longer matches,
			// nothing is selected.
			BatchField selected = available.SelectedItem as BatchField;
			BatchField[] matches = displayFields.Where(field => BatchParameterText.Matches(field.Label, query)).ToArray();
			available.BeginUpdate();
			try {
				available.Items.Clear();
				available.Items.AddRange(matches);
				available.SelectedItem = Match(matches, selected);
				// Widest label width sets the scroll extent so long names can be reached; 0 when
				// nothing matches.
				available.HorizontalExtent = matches.Length == 0 ? 0 :
					matches.Max(field => TextRenderer.MeasureText(field.Label, available.Font).Width);
			} finally {
				available.EndUpdate();
			}
			// Repaints so the highlight drawn by DrawItem follows the new query.
			available.Invalidate();
		}

		/// <summary>
		/// Matches by Key and returns the instance from fields; a null wanted gives null.
		/// </summary>
		private static BatchField Match(BatchField[] fields, BatchField wanted) {
			return wanted == null ? null : fields.FirstOrDefault(f => f.Key == wanted.Key);
		}
		private static TableLayoutPanel ThreeColumns() {
			TableLayoutPanel panel = BatchLayout.Table(5, 1);
			// Columns 0, 2 and 4 share the width equally and columns 1 and 3 are 8-pixel gaps,
			// which is why controls go in columns 0, 2 and 4.
			for (int i = 0; i < 5; i++) panel.ColumnStyles.Add(i % 2 == 0 ? new ColumnStyle(SizeType.Percent, 33.333333333333336f) : new ColumnStyle(SizeType.Absolute, 8f));
			return panel;
		}
		private static T AddCombo<T>(TableLayoutPanel labels, TableLayoutPanel controls, int column, string caption, T combo) where T : ComboBox {
			labels.Controls.Add(BatchLayout.Label(caption, true), column, 0);
			controls.Controls.Add(combo, column, 0);
			return combo;
		}
		private static ListBox AddList(TableLayoutPanel parent, int column, int row, string label) {
			ListBox list = new ListBox { Dock = DockStyle.Fill, Margin = Padding.Empty, IntegralHeight = false, HorizontalScrollbar = true, AccessibleName = label };
			parent.Controls.Add(BatchLayout.Label(label, true), column, 0);
			parent.Controls.Add(list, column, row);
			return list;
		}
		private static void Wire(TableLayoutPanel actions, int index, Action action) {
			((Button)actions.Controls[index]).Click += delegate { action(); };
		}
		private void AddColumn() {
			BatchField field = available.SelectedItem as BatchField;
			// A field already shown, compared by Key, is not added twice; the new row is selected
			// through the index Add returns.
			if (loading || field == null || displayed.Items.Cast<BatchField>().Any(f => f.Key == field.Key)) return;
			displayed.SelectedIndex = displayed.Items.Add(field);
		}
		private void AddSort() {
			BatchField field = available.SelectedItem as BatchField;
			// New sort rules start ascending, and a field can appear only once in the sort order.
			if (loading || field == null || sorting.Items.Cast<BatchSort>().Any(s => s.Field.Key == field.Key)) return;
			sorting.SelectedIndex = sorting.Items.Add(new BatchSort(field, false));
		}
		private void ToggleSort() {
			BatchSort sort = sorting.SelectedItem as BatchSort;
			// A new BatchSort replaces the selected entry at the same position with the direction
			// flipped.
			if (sort != null) sorting.Items[sorting.SelectedIndex] = new BatchSort(sort.Field, !sort.Descending);
		}
		private static void MoveItem(ListBox list, int direction) {
			int from = list.SelectedIndex, to = from + direction;
			// Example: moving the first item up gives to = -1 and nothing happens; the moved item
			// stays selected.
			if (from < 0 || to < 0 || to >= list.Items.Count) return;
			object item = list.Items[from];
			list.Items.RemoveAt(from);
			list.Items.Insert(to, item);
			list.SelectedIndex = to;
		}
		private static void Remove(ListBox list) {
			int index = list.SelectedIndex;
			if (index < 0) return;
			list.Items.RemoveAt(index);
			// The item that slid into the slot is selected, or the new last one; example: removing
			// index 2 of 3 selects 1, removing the only item gives Min(0, -1) = -1 and clears
			// selection.
			list.SelectedIndex = Math.Min(index, list.Items.Count - 1);
		}
	}

	/// <summary>
	/// Edits one column's decimal places and trailing-zero setting; Format holds the result after
	/// OK.
	/// </summary>
	internal sealed class BatchColumnFormatDialog : Form {
		internal BatchNumericFormat Format { get; private set; }

		internal BatchColumnFormatDialog(BatchField field, BatchNumericFormat current) {
			AutoScaleDimensions = new SizeF(96f, 96f);
			ClientSize = new Size(488, 304);
			StartPosition = FormStartPosition.CenterParent;
			ZalnetraUi.ConfigureToolForm(this, "Format Column");
			TableLayoutPanel shell = BatchLayout.Table(1, 10);
			shell.Dock = DockStyle.None;
			shell.SetBounds(28, 28, 432, 248);
			shell.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
			BatchLayout.Heights(shell, 28, 8, 24, 32, 8, 24, 32, 36, 0, 36);
			shell.Controls.Add(BatchLayout.Label(field.Label, true), 0, 0);
			TextBox places = new TextBox {
				Dock = DockStyle.Top,
				Margin = Padding.Empty,
				AccessibleName = "Maximum decimal places",
				Text = current == null || current.DecimalPlaces == null ? "" : current.DecimalPlaces.Value.ToString(System.Globalization.CultureInfo.CurrentCulture)
			};
			shell.Controls.Add(BatchLayout.Label("Maximum decimal places (leave blank to keep Revit zalnetra)", false), 0, 2);
			shell.Controls.Add(places, 0, 3);
			ComboBox zeros = new ComboBox { Dock = DockStyle.Top, Margin = Padding.Empty, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Trailing zeros" };
			zeros.Items.AddRange(new object[] { "Keep", "Hide" });
			zeros.SelectedIndex = current != null && current.HideTrailingZeros ? 1 : 0;
			shell.Controls.Add(BatchLayout.Label("Trailing zeros", false), 0, 5);
			shell.Controls.Add(zeros, 0, 6);
			Label message = BatchLayout.Label("Applies to numeric values in this column.", false);
			ZalnetraUi.StyleNote(message);
			shell.Controls.Add(message, 0, 7);
			TableLayoutPanel actions = BatchLayout.ActionRow("Apply", "Cancel");
			shell.Controls.Add(actions, 0, 9);
			Button apply = (Button)actions.Controls[0], cancel = (Button)actions.Controls[1];
			AcceptButton = apply;
			CancelButton = cancel;
			cancel.DialogResult = DialogResult.Cancel;
			apply.Click += delegate {
				int value;
				string text = places.Text.Trim();
				int? decimals = null;
				if (text.Length > 0) {
					// NumberStyles.None accepts digits only, so "2" passes while "-1", "2.5",
					// padded text or a value too large for int show the message and keep the
					// dialog open.
					if (!int.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.CurrentCulture, out value)) {
						message.Text = "Enter a whole number of decimal places or leave it blank.";
						return;
					}
					decimals = value;
				}
				bool hideZeros = zeros.SelectedIndex == 1;
				// Blank places with Keep gives null, meaning no format; blank with Hide gives a
				// format with null decimals and hidden zeros.
				Format = decimals.HasValue || hideZeros ? new BatchNumericFormat(decimals, hideZeros) : null;
				// Setting DialogResult closes the modal dialog with OK.
				DialogResult = DialogResult.OK;
			};
			Controls.Add(shell);
			ZalnetraUi.ApplyFonts(this);
			// The shell's bounds are saved and put back after the footer is added, so any change
			// the footer call makes to them is undone.
			Rectangle layout = shell.Bounds;
			ZalnetraUi.AddVersionFooter(this, new ToolReleaseInfo("Production Batches", "0.1.4", new ToolRelease[0]));
			shell.Bounds = layout;
			ZalnetraUi.EnableResponsiveForm(this, Size);
		}
	}
}
