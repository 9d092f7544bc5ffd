/*
 * Modal dialog that edits a JSON settings object in memory and reports which action the user
 * chose. The constructor normalizes the incoming values, fills the dimension-type list and the
 * exclusion list, and shows the saved offset and tolerance. Remove selected edits the exclusion
 * arrays in place, while the other buttons except Cancel call Finish. Finish validates the inputs,
 * writes them back into Values, sets Action and closes with OK. Nothing is stored in the project
 * here: the caller reads Values, ChosenType and Action after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.QuasaLin.JalveLioNative.LightingDim
{
	/// <summary>
	/// Key names the settings array the entry came from and Uid its stored unique id. ToString
	/// returns Label because the ListBox displays its items through it.
	/// </summary>
	internal sealed class LightingExclusionItem
	{
		internal string Key;
		internal string Uid;
		internal string Label;
		public override string ToString() { return Label; }
	}

	internal sealed class LightingSettingsForm : Form
	{
		private readonly Document document;
		/// <summary>
		/// Kept in the same order as the typeBox entries, so a selected index maps straight into
		/// this list.
		/// </summary>
		private readonly List<DimensionType> types;
		private readonly List<Wall> selectedWalls;
		private readonly int lightCount;
		private readonly bool settingsOnly;
		private readonly ComboBox typeBox = new ComboBox();
		private readonly TextBox offset = new TextBox();
		private readonly TextBox tolerance = new TextBox();
		private readonly ListBox exclusions = new ListBox();
		private readonly Label selection = new Label();
		private readonly Label status = new Label();
		private readonly Label error = new Label();
		private readonly List<LightingExclusionItem> exclusionItems = new List<LightingExclusionItem>();
		internal JObject Values;
		internal DimensionType ChosenType;
		/// <summary>
		/// Assigned only in Finish together with DialogResult OK; Cancel never sets it.
		/// </summary>
		internal LightingSettingsAction Action;

		internal LightingSettingsForm(Document document, List<DimensionType> types, DimensionType currentType, JObject values, JObject snapshot, int lightCount, List<Wall> selectedWalls, string viewName, bool settingsOnly, string statusText)
		{
			this.document = document;
			this.types = types;
			this.selectedWalls = selectedWalls;
			this.lightCount = lightCount;
			this.settingsOnly = settingsOnly;
			Values = LightingSettings.Normalize(values, false);
			ChosenType = currentType;
			ClientSize = new Size(780, 748);
			MinimumSize = new Size(680, 670);
			StartPosition = FormStartPosition.CenterScreen;
			ZalnetraUi.ConfigureToolForm(this, "Lighting Dimensions | 1.0.3");
			BuildLayout(viewName, snapshot);
			// Items are added in the order of types, so typeBox entry i is types[i], and the entry
			// whose id equals currentType's id is preselected.
			for (int i = 0; i < types.Count; i++)
			{
				DimensionType type = types[i];
				typeBox.Items.Add(type.FamilyName + " | " + type.Name + "  [ID " + LightingGeometry.IdNumber(type.Id) + "]");
				if (currentType != null && type.Id.Equals(currentType.Id)) typeBox.SelectedIndex = i;
			}
			// Formatted with the invariant culture so the dot decimal separator is what
			// ParseMillimeters reads back; for example, 12.5 shows as 12.5 under any locale.
			offset.Text = ((double)Values["offset_mm"]).ToString("G", CultureInfo.InvariantCulture);
			tolerance.Text = ((double)Values["tolerance_mm"]).ToString("G", CultureInfo.InvariantCulture);
			status.Text = statusText ?? "";
			// When no entry matched the saved type, ChosenType is reset to null so Finish requires
			// an explicit choice before any action except Pick type.
			if (typeBox.SelectedIndex < 0) { ChosenType = null; error.Text = "The saved dimension type is unavailable. Select a replacement explicitly."; }
			RefreshExclusions();
			ZalnetraUi.ApplyFonts(this);
		}

		private static Label LabelText(string text)
		{
			return new Label { Text = text, Dock = DockStyle.Fill, ForeColor = ZalnetraUi.TextPrimary, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0) };
		}

		private static void StyleInput(Control input)
		{
			input.Dock = DockStyle.Fill;
			input.BackColor = ZalnetraUi.InputBackground;
			input.ForeColor = ZalnetraUi.TextPrimary;
			input.Margin = new Padding(0, 0, 0, 6);
		}

		private static Button CommandButton(string title)
		{
			return new Button { Text = title, Width = 124, Height = 34, BackColor = ZalnetraUi.RaisedBackground, ForeColor = ZalnetraUi.TextPrimary, Margin = new Padding(0, 0, 8, 0) };
		}

		/// <summary>
		/// The table has 16 fixed-height rows and exactly 16 controls are added in the same order,
		/// so a new control needs a matching entry in heights and a larger RowCount. The table
		/// keeps 28 px side margins, starts 64 px down and leaves 20 px at the bottom.
		/// </summary>
		private void BuildLayout(string viewName, JObject snapshot)
		{
			TableLayoutPanel layout = new TableLayoutPanel
			{
				Left = 28,
				Top = 64,
				Width = ClientSize.Width - 56,
				Height = ClientSize.Height - 48 - 36,
				Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
				ColumnCount = 1,
				RowCount = 16,
				BackColor = ZalnetraUi.WindowBackground
			};
			layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			int[] heights = { 36, 28, 28, 28, 24, 38, 24, 38, 24, 38, 28, 150, 42, 42, 42, 48 };
			foreach (int height in heights) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
			int row = 0;
			Label titleLabel = LabelText("Lighting Dimensions | 1.0.3");
			ZalnetraUi.StyleToolTitle(titleLabel);
			layout.Controls.Add(titleLabel, 0, row++);
			layout.Controls.Add(LabelText("Active view: " + viewName), 0, row++);
			layout.Controls.Add(selection, 0, row++);
			// snapshot must carry an exists flag. When it is true, updated_by and updated_utc are
			// shown; otherwise a first-setup note is shown.
			string modified = (bool)snapshot["exists"] ? "Project settings | Last saved by " + (string)snapshot["updated_by"] + " | " + (string)snapshot["updated_utc"] : "First setup | Save stores these settings inside this project.";
			layout.Controls.Add(LabelText(modified), 0, row++);
			layout.Controls.Add(LabelText("Linear dimension type"), 0, row++);
			typeBox.DropDownStyle = ComboBoxStyle.DropDownList;
			StyleInput(typeBox);
			layout.Controls.Add(typeBox, 0, row++);
			layout.Controls.Add(LabelText("Signed line offset (mm)"), 0, row++);
			StyleInput(offset);
			layout.Controls.Add(offset, 0, row++);
			layout.Controls.Add(LabelText("Same-axis alignment tolerance (mm)"), 0, row++);
			StyleInput(tolerance);
			layout.Controls.Add(tolerance, 0, row++);
			layout.Controls.Add(LabelText("Excluded wall types and individual walls"), 0, row++);
			exclusions.SelectionMode = SelectionMode.MultiExtended;
			exclusions.IntegralHeight = false;
			StyleInput(exclusions);
			layout.Controls.Add(exclusions, 0, row++);
			FlowLayoutPanel groupButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
			Button addTypes = CommandButton("Add wall types");
			addTypes.Click += (_, __) => Finish(LightingSettingsAction.AddTypes);
			Button pick = CommandButton("Pick walls");
			pick.Click += (_, __) => Finish(LightingSettingsAction.PickWalls);
			Button remove = CommandButton("Remove selected");
			remove.Click += (_, __) => RemoveSelected();
			groupButtons.Controls.Add(addTypes);
			groupButtons.Controls.Add(pick);
			groupButtons.Controls.Add(remove);
			layout.Controls.Add(groupButtons, 0, row++);
			status.ForeColor = ZalnetraUi.TextPrimary;
			status.Dock = DockStyle.Fill;
			layout.Controls.Add(status, 0, row++);
			error.ForeColor = ZalnetraUi.Danger;
			error.Dock = DockStyle.Fill;
			layout.Controls.Add(error, 0, row++);
			// Right-to-left flow places the first added button rightmost, so from left to right
			// they read Pick type, Save Settings, Create Dimensions, Cancel.
			FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0) };
			Button cancel = CommandButton("Cancel");
			cancel.Click += (_, __) => Close();
			Button run = CommandButton("Create Dimensions");
			// In settings-only mode the dialog can still save settings but cannot start a run.
			run.Enabled = !settingsOnly;
			run.Click += (_, __) => Finish(LightingSettingsAction.Run);
			Button save = CommandButton("Save Settings");
			save.Click += (_, __) => Finish(LightingSettingsAction.Save);
			Button pickType = CommandButton("Pick type");
			pickType.Click += (_, __) => Finish(LightingSettingsAction.PickType);
			buttons.Controls.Add(cancel);
			buttons.Controls.Add(run);
			buttons.Controls.Add(save);
			buttons.Controls.Add(pickType);
			layout.Controls.Add(buttons, 0, row);
			Controls.Add(layout);
		}

		/// <summary>
		/// If reading Name throws, the id number is used as the label instead.
		/// </summary>
		private static string NameOf(Element element)
		{
			try { return element.Name; }
			catch (Exception) { return "ID " + LightingGeometry.IdNumber(element.Id); }
		}

		/// <summary>
		/// Rebuilds both the visible list and exclusionItems from Values, so it must run after any
		/// change to the exclusion arrays. Each uid is looked up in the document. If the lookup
		/// throws or finds nothing, the entry is tagged MISSING and shows its stored label and uid.
		/// </summary>
		private void RefreshExclusions()
		{
			exclusions.Items.Clear();
			exclusionItems.Clear();
			foreach (string key in new[] { "excluded_wall_types", "excluded_walls" })
			{
				foreach (JToken token in (JArray)Values[key])
				{
					string uid = (string)token["uid"];
					Element current = null;
					try { current = document.GetElement(uid); }
					catch (Exception) { }
					string kind = key == "excluded_wall_types" ? "TYPE" : "WALL";
					string label = current == null ? "[" + kind + " / MISSING] " + (string)token["label"] + " | " + uid : "[" + kind + "] " + NameOf(current) + " | ID " + LightingGeometry.IdNumber(current.Id);
					exclusionItems.Add(new LightingExclusionItem { Key = key, Uid = uid, Label = label });
				}
			}
			// Types and walls share one list sorted case-insensitively by label, so all TYPE
			// entries come before WALL entries. Within each kind, MISSING entries sort first
			// because a space orders before ].
			exclusionItems.Sort(delegate(LightingExclusionItem a, LightingExclusionItem b) { return StringComparer.OrdinalIgnoreCase.Compare(a.Label, b.Label); });
			foreach (LightingExclusionItem item in exclusionItems) exclusions.Items.Add(item);
			if (settingsOnly)
			{
				selection.Text = "Project settings | No dimensions will be created";
				return;
			}
			// Counts come from partitioning the selected walls against the current Values, so a
			// removal updates them at once, for example "12 lights | 5 eligible walls | 2
			// excluded".
			LightingWallPartition partition = LightingWallExclusions.Partition(document, selectedWalls, Values);
			selection.Text = lightCount + " lights | " + partition.Eligible.Count + " eligible walls | " + partition.Excluded.Count + " excluded";
		}

		private void RemoveSelected()
		{
			// Each selected item removes every entry with its uid from its own array. Values
			// changes only in memory until a Finish action returns it to the caller.
			List<LightingExclusionItem> selected = new List<LightingExclusionItem>();
			foreach (LightingExclusionItem item in exclusions.SelectedItems) selected.Add(item);
			foreach (LightingExclusionItem item in selected)
			{
				JArray kept = new JArray();
				foreach (JToken token in (JArray)Values[item.Key])
				{
					if ((string)token["uid"] != item.Uid) kept.Add(token.DeepClone());
				}
				Values[item.Key] = kept;
			}
			RefreshExclusions();
			status.Text = "Pending changes. Save Settings or Create Dimensions applies them to this project.";
		}

		/// <summary>
		/// Maps the Arabic decimal separator and Arabic-Indic or extended Arabic-Indic digits to
		/// ASCII, and treats a comma as the decimal point only when no dot is present. For example,
		/// 12,5 becomes 12.5, while 1,234.5 keeps its comma and fails because NumberStyles.Float
		/// allows no group separators.
		/// </summary>
		private static double ParseMillimeters(string raw, bool nonnegative)
		{
			string text = (raw ?? "").Trim().Replace('٫', '.');
			for (int i = 0; i < 10; i++) text = text.Replace((char)(0x0660 + i), (char)('0' + i)).Replace((char)(0x06F0 + i), (char)('0' + i));
			if (text.IndexOf(',') >= 0 && text.IndexOf('.') < 0) text = text.Replace(',', '.');
			double value;
			if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || double.IsNaN(value) || double.IsInfinity(value)) throw new LightingSettingsException("Enter a finite number in millimetres.");
			// Only the tolerance is checked for sign, since the offset is signed.
			if (nonnegative && value < 0) throw new LightingSettingsException("Alignment tolerance cannot be negative.");
			return value;
		}

		/// <summary>
		/// Parsing comes first, so a bad number or a missing type leaves Action and DialogResult
		/// untouched and keeps the dialog open with the message in the error label. Pick type is
		/// the only action allowed without a chosen type.
		/// </summary>
		private void Finish(LightingSettingsAction action)
		{
			error.Text = "";
			try
			{
				Values["offset_mm"] = ParseMillimeters(offset.Text, false);
				Values["tolerance_mm"] = ParseMillimeters(tolerance.Text, true);
				if (typeBox.SelectedIndex >= 0) ChosenType = types[typeBox.SelectedIndex];
				if (action != LightingSettingsAction.PickType && ChosenType == null) throw new LightingSettingsException("Choose a linear dimension type.");
				if (ChosenType != null)
				{
					// The type is stored by unique id, with its name and family kept alongside.
					Values["dimension_type_uid"] = ChosenType.UniqueId;
					Values["dimension_type_name"] = NameOf(ChosenType);
					Values["dimension_type_family"] = ChosenType.FamilyName;
				}
				// The second argument is true only for actions other than Pick type that have a
				// chosen type.
				Values = LightingSettings.Normalize(Values, action != LightingSettingsAction.PickType && ChosenType != null);
				Action = action;
				DialogResult = DialogResult.OK;
				Close();
			}
			catch (Exception ex) { error.Text = ex.Message; }
		}
	}
}
