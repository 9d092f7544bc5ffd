/*
 * A modal WinForms dialog that edits the lighting-dimension settings held in a JObject: the
 * dimension type, a signed line offset, an alignment tolerance, and lists of excluded wall types
 * and walls. The constructor normalizes the incoming values, builds a single-column table layout,
 * fills the type list and selects the current type, then lists the exclusions resolved against the
 * document. Removing exclusions edits Values in place and redraws the list. The other action
 * buttons call Finish, which parses the text boxes, records the chosen type, normalizes Values and
 * closes with OK and the requested Action, or shows the error and stays open. The caller reads
 * Values, ChosenType and Action after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace Zalnetra.QuasaLin.JalveLioNative.LightingDim
{
    /// <summary>
    /// One row of the exclusion list box. Key names the JSON array the entry came from and Uid
    /// identifies it there, so RemoveSelected can delete it; ToString supplies the text the list
    /// box shows.
    /// </summary>
    internal sealed class LightingExclusionItem
    {
        internal string Key;
        internal string Uid;
        internal string Label;
        public override string ToString() { return Label; }
    }

    internal sealed class LightingSettingsForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Used to resolve stored uids back to elements when the exclusion list is drawn.
        /// </summary>
        readonly Document document;
        readonly List<DimensionType> types;
        /// <summary>
        /// Used, with lightCount, only for the summary line that counts eligible and excluded
        /// walls.
        /// </summary>
        readonly List<Wall> selectedWalls;
        readonly int lightCount;
        readonly bool settingsOnly;
        readonly ComboBox typeBox = new ComboBox();
        readonly TextBox offset = new TextBox();
        readonly TextBox tolerance = new TextBox();
        readonly ListBox exclusions = new ListBox();
        readonly Label selection = new Label();
        readonly Label status = new Label();
        readonly Label error = new Label();
        readonly List<LightingExclusionItem> exclusionItems = new List<LightingExclusionItem>();
        /// <summary>
        /// The working settings: edited by RemoveSelected, replaced by Finish, and read by the
        /// caller after OK.
        /// </summary>
        internal JObject Values;
        internal DimensionType ChosenType;
        internal LightingSettingsAction Action;

        internal LightingSettingsForm(Document document, List<DimensionType> types, DimensionType currentType,
            JObject values, JObject snapshot, int lightCount, List<Wall> selectedWalls,
            string viewName, bool settingsOnly, string statusText)
        {
            this.document = document; this.types = types; this.selectedWalls = selectedWalls;
            this.lightCount = lightCount; this.settingsOnly = settingsOnly;
            Values = LightingSettings.Normalize(values, false);
            ChosenType = currentType;
            ClientSize = new Size(780, 748);
            MinimumSize = new Size(680, 670);
            StartPosition = FormStartPosition.CenterScreen;
            Rocks.ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(this, "Lighting Dimensions | 1.0.3");
            BuildLayout(viewName, snapshot);
            // Items are added in the same order as types, so typeBox.SelectedIndex indexes types
            // directly, and Finish relies on that. When no type matches the current Id,
            // SelectedIndex stays at -1 and the error line asks for a replacement.
            for (int index = 0; index < types.Count; index++)
            {
                DimensionType item = types[index];
                typeBox.Items.Add(item.FamilyName + " | " + item.Name + "  [ID " + LightingGeometry.IdNumber(item.Id) + "]");
                if (currentType != null && item.Id.Equals(currentType.Id)) typeBox.SelectedIndex = index;
            }
            // Invariant "G" formatting lets the text round-trip through ParseMillimeters; 12.5
            // shows as "12.5" whatever the system locale.
            offset.Text = ((double)Values["offset_mm"]).ToString("G", System.Globalization.CultureInfo.InvariantCulture);
            tolerance.Text = ((double)Values["tolerance_mm"]).ToString("G", System.Globalization.CultureInfo.InvariantCulture);
            status.Text = statusText ?? "";
            if (typeBox.SelectedIndex < 0)
                error.Text = "The saved dimension type is unavailable. Select a replacement explicitly.";
            RefreshExclusions();
            Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);
        }

        static Label LabelText(string text)
        {
            return new Label
            {
                Text = text, Dock = DockStyle.Fill, ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary,
                AutoEllipsis = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Margin = new Padding(0)
            };
        }
        static void StyleInput(System.Windows.Forms.Control input)
        {
            input.Dock = DockStyle.Fill;
            input.BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.InputBackground;
            input.ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary;
            input.Margin = new Padding(0, 0, 0, 6);
        }
        static Button CommandButton(string title)
        {
            return new Button
            {
                Text = title, Width = 124, Height = 34,
                BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.RaisedBackground,
                ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary, Margin = new Padding(0, 0, 8, 0)
            };
        }

        /// <summary>
        /// Adds sixteen rows, one per entry in the height array, to match RowCount. Each control
        /// takes the next row through row++, and the action row uses the final index, 15. Adding a
        /// control means updating RowCount and the heights together.
        /// </summary>
        void BuildLayout(string viewName, JObject snapshot)
        {
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Left = 28, Top = 64, Width = ClientSize.Width - 56, Height = ClientSize.Height - 48 - 36,
                Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom,
                ColumnCount = 1, RowCount = 16, BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.WindowBackground
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (int height in new int[] { 36, 28, 28, 28, 24, 38, 24, 38, 24, 38, 28, 150, 42, 42, 42, 48 })
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            int row = 0;
            Label title = LabelText("Lighting Dimensions | 1.0.3");
            Rocks.ArrayFamilyByPath.ZalnetraUi.StyleToolTitle(title);
            layout.Controls.Add(title, 0, row++);
            layout.Controls.Add(LabelText("Active view: " + viewName), 0, row++);
            layout.Controls.Add(selection, 0, row++);
            // The "exists" flag chooses between showing who last saved the settings and when, or a
            // first-setup notice; the casts expect these keys to be present.
            string snapshotText = (bool)snapshot["exists"]
                ? "Project settings | Last saved by " + (string)snapshot["updated_by"] + " | " + (string)snapshot["updated_utc"]
                : "First setup | Save stores these settings inside this project.";
            layout.Controls.Add(LabelText(snapshotText), 0, row++);
            layout.Controls.Add(LabelText("Linear dimension type"), 0, row++);
            typeBox.DropDownStyle = ComboBoxStyle.DropDownList; StyleInput(typeBox); layout.Controls.Add(typeBox, 0, row++);
            layout.Controls.Add(LabelText("Signed line offset (mm)"), 0, row++);
            StyleInput(offset); layout.Controls.Add(offset, 0, row++);
            layout.Controls.Add(LabelText("Same-axis alignment tolerance (mm)"), 0, row++);
            StyleInput(tolerance); layout.Controls.Add(tolerance, 0, row++);
            layout.Controls.Add(LabelText("Excluded wall types and individual walls"), 0, row++);
            exclusions.SelectionMode = SelectionMode.MultiExtended; exclusions.IntegralHeight = false;
            StyleInput(exclusions); layout.Controls.Add(exclusions, 0, row++);
            FlowLayoutPanel mutations = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
            Button addTypes = CommandButton("Add wall types");
            // Add wall types and Pick walls do not change the list here. They close the dialog
            // through Finish with their action for the caller to handle, so an invalid number
            // blocks them too.
            addTypes.Click += (sender, args) => Finish(LightingSettingsAction.AddTypes);
            Button pickWalls = CommandButton("Pick walls");
            pickWalls.Click += (sender, args) => Finish(LightingSettingsAction.PickWalls);
            Button removeButton = CommandButton("Remove selected");
            removeButton.Click += (sender, args) => RemoveSelected();
            mutations.Controls.Add(addTypes); mutations.Controls.Add(pickWalls); mutations.Controls.Add(removeButton);
            layout.Controls.Add(mutations, 0, row++);
            status.ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary; status.Dock = DockStyle.Fill;
            layout.Controls.Add(status, 0, row++);
            error.ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.Danger; error.Dock = DockStyle.Fill;
            layout.Controls.Add(error, 0, row++);
            // With RightToLeft flow, the first button added sits rightmost, giving from the right:
            // Cancel, Create Dimensions, Save Settings, Pick type.
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0) };
            Button cancel = CommandButton("Cancel"); cancel.Click += (sender, args) => Close();
            Button run = CommandButton("Create Dimensions");
            run.Enabled = !settingsOnly;
            run.Click += (sender, args) => Finish(LightingSettingsAction.Run);
            Button save = CommandButton("Save Settings"); save.Click += (sender, args) => Finish(LightingSettingsAction.Save);
            Button pickType = CommandButton("Pick type"); pickType.Click += (sender, args) => Finish(LightingSettingsAction.PickType);
            actions.Controls.Add(cancel); actions.Controls.Add(run); actions.Controls.Add(save); actions.Controls.Add(pickType);
            layout.Controls.Add(actions, 0, row);
            Controls.Add(layout);
        }

        /// <summary>
        /// Falls back to "ID n" when reading Name throws, so one unreadable element does not break
        /// the list or the saved type name.
        /// </summary>
        static string NameOf(Element element)
        {
            try { return element.Name; } catch (Exception) { return "ID " + LightingGeometry.IdNumber(element.Id); }
        }
        /// <summary>
        /// Rebuilds the whole list from Values on each call. A uid that fails to resolve, either
        /// returning null or throwing, is shown as MISSING with its stored label and uid. Entries
        /// of both kinds are sorted together by label, ignoring case. The summary is recomputed
        /// from the current Values, so removals change the counts before anything is saved.
        /// </summary>
        void RefreshExclusions()
        {
            exclusions.Items.Clear(); exclusionItems.Clear();
            foreach (string key in new string[] { "excluded_wall_types", "excluded_walls" })
            {
                foreach (JToken token in (JArray)Values[key])
                {
                    string uid = (string)token["uid"]; Element element = null;
                    try { element = document.GetElement(uid); }
                    catch (Exception) { }
                    string prefix = key == "excluded_wall_types" ? "TYPE" : "WALL";
                    string label = element != null
                        ? "[" + prefix + "] " + NameOf(element) + " | ID " + LightingGeometry.IdNumber(element.Id)
                        : "[" + prefix + " / MISSING] " + (string)token["label"] + " | " + uid;
                    exclusionItems.Add(new LightingExclusionItem { Key = key, Uid = uid, Label = label });
                }
            }
            exclusionItems.Sort(delegate(LightingExclusionItem a, LightingExclusionItem b) {
                return StringComparer.OrdinalIgnoreCase.Compare(a.Label, b.Label); });
            foreach (LightingExclusionItem item in exclusionItems) exclusions.Items.Add(item);
            if (settingsOnly)
                selection.Text = "Project settings | No dimensions will be created";
            else
            {
                LightingWallPartition partition = LightingWallExclusions.Partition(document, selectedWalls, Values);
                selection.Text = lightCount + " lights | " + partition.Eligible.Count +
                    " eligible walls | " + partition.Excluded.Count + " excluded";
            }
        }
        /// <summary>
        /// Copies the selection first, because RefreshExclusions clears the list box. Each removal
        /// rebuilds the array without any token carrying that uid, so duplicates sharing a uid all
        /// go. The change lives only in Values until the caller saves or runs.
        /// </summary>
        void RemoveSelected()
        {
            List<LightingExclusionItem> selected = new List<LightingExclusionItem>();
            foreach (object obj in exclusions.SelectedItems) selected.Add((LightingExclusionItem)obj);
            foreach (LightingExclusionItem item in selected)
            {
                JArray replacement = new JArray();
                foreach (JToken token in (JArray)Values[item.Key])
                    if ((string)token["uid"] != item.Uid) replacement.Add(token.DeepClone());
                Values[item.Key] = replacement;
            }
            RefreshExclusions();
            status.Text = "Pending changes. Save Settings or Create Dimensions applies them to this project.";
        }

        /// <summary>
        /// Converts the Arabic decimal separator and both Arabic-Indic digit ranges (U+0660–0669
        /// and U+06F0–06F9) to ASCII, then treats a comma as the decimal point only when no dot is
        /// present. Example: "12,5" parses as 12.5. "1,234.5" keeps its comma, and
        /// NumberStyles.Float does not allow thousands separators, so it is rejected.
        /// </summary>
        static double ParseMillimeters(string raw, bool nonnegative)
        {
            string text = (raw ?? "").Trim().Replace('٫', '.');
            for (int digit = 0; digit < 10; digit++)
                text = text.Replace((char)(0x0660 + digit), (char)('0' + digit))
                           .Replace((char)(0x06F0 + digit), (char)('0' + digit));
            if (text.IndexOf(',') >= 0 && text.IndexOf('.') < 0) text = text.Replace(',', '.');
            double value;
            if (!Double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value) ||
                Double.IsNaN(value) || Double.IsInfinity(value))
                throw new LightingSettingsException("Enter a finite number in millimetres.");
            // Only the tolerance must be non-negative; the offset is signed.
            if (nonnegative && value < 0.0)
                throw new LightingSettingsException("Alignment tolerance cannot be negative.");
            return value;
        }
        /// <summary>
        /// Parses both numbers before anything else, so a bad entry keeps the dialog open for every
        /// action. Only PickType may proceed without a type. The type is stored by UniqueId, with
        /// its name and family alongside. Any exception is shown on the error line; by then offset
        /// and tolerance may already be written into Values.
        /// </summary>
        void Finish(LightingSettingsAction action)
        {
            error.Text = "";
            try
            {
                Values["offset_mm"] = ParseMillimeters(offset.Text, false);
                Values["tolerance_mm"] = ParseMillimeters(tolerance.Text, true);
                ChosenType = typeBox.SelectedIndex >= 0 ? types[typeBox.SelectedIndex] : null;
                if (action != LightingSettingsAction.PickType && ChosenType == null)
                    throw new LightingSettingsException("Choose a linear dimension type.");
                if (ChosenType != null)
                {
                    Values["dimension_type_uid"] = ChosenType.UniqueId;
                    Values["dimension_type_name"] = NameOf(ChosenType);
                    Values["dimension_type_family"] = ChosenType.FamilyName;
                }
                // The second argument is true only when the action is not PickType and a type is
                // chosen.
                Values = LightingSettings.Normalize(Values,
                    action != LightingSettingsAction.PickType && ChosenType != null);
                Action = action; DialogResult = DialogResult.OK; Close();
            }
            catch (Exception exception) { error.Text = exception.Message; }
        }
    }
}
