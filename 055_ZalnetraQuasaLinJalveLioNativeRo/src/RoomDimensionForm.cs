/*
 * Shows the settings dialog for room dimensioning and turns the user's choices into a
 * RoomDimensionRequest. The constructor builds the controls, then fills them from the lists it was
 * given and from values saved under the current user's registry key. Three lists stay parallel to
 * their combo boxes: views to the view box, types to the type box and scopes to the scope box, so
 * a selected index maps straight to its object. Changing the view or scope refills the room list.
 * Accept checks the inputs, sets Request, saves the choices back to the registry and closes with
 * OK; Cancel closes and leaves Request null.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using static Rocks.ArrayFamilyByPath.ZalnetraUi;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions
{
    enum RoomSelectionScope { Preselected, Pick, List }

    sealed class RoomDimensionForm : Form
    {
        /// <summary>
        /// Registry path under HKEY_CURRENT_USER; LoadChoices reads it and Accept writes it, so the
        /// two must use the same value names.
        /// </summary>
        const string SettingsKey = @"Software\ZALNETRA\ZENTANOR\RoomDimensions";
        readonly Document document;
        readonly Autodesk.Revit.DB.View activeView;
        readonly List<ViewPlan> views;
        readonly List<DimensionType> types;
        readonly List<Room> preselected;
        readonly ComboBox viewBox = new ComboBox();
        readonly ComboBox scopeBox = new ComboBox();
        readonly ComboBox typeBox = new ComboBox();
        readonly ComboBox modeBox = new ComboBox();
        readonly ListBox roomList = new ListBox();
        readonly NumericUpDown toward = new NumericUpDown();
        readonly NumericUpDown away = new NumericUpDown();
        readonly NumericUpDown gap = new NumericUpDown();
        readonly Label error = new Label();
        /// <summary>
        /// Parallel to the items of scopeBox, and filled in the same order, so
        /// scopes[scopeBox.SelectedIndex] gives the meaning of the chosen entry.
        /// </summary>
        readonly List<RoomSelectionScope> scopes = new List<RoomSelectionScope>();
        /// <summary>
        /// Null until Accept passes validation; callers can read a non-null value as the user
        /// confirmed the dialog.
        /// </summary>
        internal RoomDimensionRequest Request;

        internal RoomDimensionForm(
            Document document,
            Autodesk.Revit.DB.View activeView,
            List<ViewPlan> views,
            List<DimensionType> types,
            List<Room> preselected)
        {
            this.document = document;
            this.activeView = activeView;
            this.views = views;
            this.types = types;
            this.preselected = preselected;
            ClientSize = new Size(680, 744);
            MinimumSize = new Size(620, 690);
            StartPosition = FormStartPosition.CenterParent;
            ConfigureToolForm(this, "Room Dimensions | 0.1.8");
            // BuildLayout must run before LoadChoices, because LoadChoices fills and selects the
            // combo boxes it creates and relies on their change handlers already being attached.
            BuildLayout();
            LoadChoices();
            ApplyFonts(this);
        }

        /// <summary>
        /// A null key, which is how a missing or unreadable settings key arrives, and a missing
        /// value both yield the fallback; other values are turned into invariant-culture strings.
        /// </summary>
        static string Stored(RegistryKey key, string name, string fallback)
        {
            return key == null
                ? fallback
                : Convert.ToString(key.GetValue(name, fallback), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Falls back when the stored text is missing, not a number or outside 1 to 5000, the same
        /// range OffsetRow gives the NumericUpDown controls; for example "0.5" returns the
        /// fallback, so assigning the result to Value cannot go out of range.
        /// </summary>
        static decimal StoredDecimal(RegistryKey key, string name, decimal fallback)
        {
            decimal value;
            return decimal.TryParse(
                       Stored(key, name, ""),
                       NumberStyles.Number,
                       CultureInfo.InvariantCulture,
                       out value)
                   && value >= 1m
                   && value <= 5000m
                ? value
                : fallback;
        }

        static Label TextLabel(string value)
        {
            return new Label
            {
                Text = value,
                AutoSize = true,
                ForeColor = TextPrimary,
                Margin = new Padding(0, 4, 0, 4)
            };
        }

        static void StyleInput(Control control)
        {
            control.BackColor = InputBackground;
            control.ForeColor = TextPrimary;
            control.Margin = new Padding(0, 0, 0, 8);
            control.Dock = DockStyle.Fill;
        }

        /// <summary>
        /// The grid has 17 rows whose heights are listed in order, and controls are added with a
        /// running row counter; adding or removing a control needs a matching height and RowCount
        /// change. The buttons take the last row, index 16, sized 44.
        /// </summary>
        void BuildLayout()
        {
            // Width and height are taken from the client size minus margins, for example 680 - 56
            // = 624 wide, and all four anchors let the grid stretch when the form is resized.
            var layout = new TableLayoutPanel
            {
                Left = 28,
                Top = 64,
                Width = ClientSize.Width - 56,
                Height = ClientSize.Height - 48 - 36,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
                ColumnCount = 1,
                RowCount = 17,
                BackColor = WindowBackground
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            foreach (int height in new[]
            {
                32, 22, 34, 22, 34, 22, 140, 22, 34, 22, 38, 38, 38, 22, 34, 32, 44
            })
            {
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            }

            int row = 0;
            var title = new Label
            {
                Text = "Room Dimensions",
                AutoSize = true,
                ForeColor = TextPrimary,
                Margin = new Padding(0, 0, 0, 4)
            };
            StyleToolTitle(title);
            layout.Controls.Add(title, 0, row++);
            layout.Controls.Add(TextLabel("Target floor plan"), 0, row++);
            SetupCombo(viewBox);
            layout.Controls.Add(viewBox, 0, row++);
            layout.Controls.Add(TextLabel("Rooms to dimension"), 0, row++);
            SetupCombo(scopeBox);
            layout.Controls.Add(scopeBox, 0, row++);
            layout.Controls.Add(TextLabel("Choose rooms from the target plan"), 0, row++);
            roomList.SelectionMode = SelectionMode.MultiExtended;
            roomList.IntegralHeight = false;
            StyleInput(roomList);
            layout.Controls.Add(roomList, 0, row++);
            layout.Controls.Add(TextLabel("Linear dimension type"), 0, row++);
            SetupCombo(typeBox);
            layout.Controls.Add(typeBox, 0, row++);
            layout.Controls.Add(TextLabel("Placement rules, model millimetres"), 0, row++);
            layout.Controls.Add(OffsetRow("Text toward wall", toward), 0, row++);
            layout.Controls.Add(OffsetRow("Text into room", away), 0, row++);
            layout.Controls.Add(OffsetRow("Opening-chain spacing", gap), 0, row++);
            layout.Controls.Add(TextLabel("When running again"), 0, row++);
            SetupCombo(modeBox);
            layout.Controls.Add(modeBox, 0, row++);
            error.AutoSize = false;
            error.Dock = DockStyle.Fill;
            error.ForeColor = Danger;
            layout.Controls.Add(error, 0, row++);

            var buttons = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Margin = new Padding(0)
            };
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 138f));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 138f));
            var cancel = ActionButton("Cancel");
            // Cancel closes without setting Request, so the caller sees a null request together
            // with DialogResult.Cancel.
            cancel.Click += (sender, e) => { DialogResult = DialogResult.Cancel; Close(); };
            var analyze = ActionButton("Analyze only");
            analyze.Click += (sender, e) => Accept(false);
            var create = ActionButton("Create Dimensions");
            create.Click += (sender, e) => Accept(true);
            buttons.Controls.Add(cancel, 0, 0);
            buttons.Controls.Add(analyze, 1, 0);
            buttons.Controls.Add(create, 2, 0);
            layout.Controls.Add(buttons, 0, row);
            Controls.Add(layout);

            // These handlers are attached before LoadChoices sets the indices, so loading also
            // refreshes the room list; RefreshRooms must therefore cope with a scope box that has
            // no selection yet.
            viewBox.SelectedIndexChanged += (sender, e) => RefreshRooms();
            scopeBox.SelectedIndexChanged += (sender, e) => RefreshRooms();
        }

        static Button ActionButton(string name)
        {
            return new Button
            {
                Text = name,
                Dock = DockStyle.Fill,
                BackColor = RaisedBackground,
                ForeColor = TextPrimary,
                Margin = new Padding(4, 0, 0, 0)
            };
        }

        static void SetupCombo(ComboBox combo)
        {
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            StyleInput(combo);
        }

        /// <summary>
        /// Builds a label, numeric and "mm" row; the numeric is limited to 1 to 5000 with one
        /// decimal place, and StoredDecimal relies on the same limits.
        /// </summary>
        static Control OffsetRow(string label, NumericUpDown numeric)
        {
            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Margin = new Padding(0)
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40f));
            numeric.Minimum = 1m;
            numeric.Maximum = 5000m;
            numeric.DecimalPlaces = 1;
            numeric.Increment = 1m;
            StyleInput(numeric);
            row.Controls.Add(TextLabel(label), 0, 0);
            row.Controls.Add(numeric, 1, 0);
            row.Controls.Add(TextLabel("mm"), 2, 0);
            return row;
        }

        void LoadChoices()
        {
            // A missing key leaves saved null, and errors while opening are ignored so the dialog
            // still loads with defaults; using on a null reference is allowed and disposes
            // nothing.
            RegistryKey saved = null;
            try
            {
                saved = Registry.CurrentUser.OpenSubKey(SettingsKey);
            }
            catch
            {
            }
            using (saved)
            {
                foreach (ViewPlan viewPlan in views)
                {
                    viewBox.Items.Add(
                        viewPlan.GenLevel.Name + " | " + viewPlan.Name + " | 1:" + viewPlan.Scale);
                }
                // The view is chosen in this order: the saved view if it still exists, then the
                // active view, then the only view when there is exactly one; otherwise nothing is
                // selected and Accept asks the user to choose.
                int viewIndex = views.FindIndex(value =>
                    value.UniqueId == Stored(saved, "view_uid", ""));
                if (viewIndex < 0)
                {
                    viewIndex = views.FindIndex(value => value.Id.Equals(activeView.Id));
                }
                if (viewIndex < 0 && views.Count == 1)
                {
                    viewIndex = 0;
                }
                viewBox.SelectedIndex = viewIndex;

                // Preselected appears only when rooms were preselected, and Pick only when the
                // active view is a floor plan; List is always offered, so the scope list is never
                // empty.
                if (preselected.Count > 0)
                {
                    scopes.Add(RoomSelectionScope.Preselected);
                    scopeBox.Items.Add("Preselected rooms (" + preselected.Count + ")");
                }
                var activePlan = activeView as ViewPlan;
                if (activePlan != null && activePlan.ViewType == ViewType.FloorPlan)
                {
                    scopes.Add(RoomSelectionScope.Pick);
                    scopeBox.Items.Add("Pick rooms in current plan");
                }
                scopes.Add(RoomSelectionScope.List);
                scopeBox.Items.Add("Choose rooms from target plan list");
                RoomSelectionScope storedScope;
                // A saved scope that does not parse, or that is not offered this time (such as
                // Pick when the active view is not a floor plan), falls back to Preselected when
                // rooms were preselected, otherwise to List; either fallback is in scopes, so
                // IndexOf finds it.
                if (!Enum.TryParse(Stored(saved, "scope", ""), out storedScope) || !scopes.Contains(storedScope))
                {
                    storedScope = preselected.Count > 0
                        ? RoomSelectionScope.Preselected
                        : RoomSelectionScope.List;
                }
                scopeBox.SelectedIndex = scopes.IndexOf(storedScope);

                foreach (DimensionType type in types)
                {
                    typeBox.Items.Add(type.Name);
                }
                int typeIndex = types.FindIndex(value =>
                    value.UniqueId == Stored(saved, "type_uid", ""));
                // When the saved type is no longer among the offered types, the first type is
                // selected.
                typeBox.SelectedIndex = typeIndex >= 0 ? typeIndex : 0;
                toward.Value = StoredDecimal(saved, "toward_mm", 250m);
                away.Value = StoredDecimal(saved, "away_mm", 150m);
                gap.Value = StoredDecimal(saved, "gap_mm", 250m);
                modeBox.Items.Add("Replace only dimensions created by this tool");
                modeBox.Items.Add("Skip rooms with existing tool dimensions");
                // A saved "0" selects index 1 (skip rooms); any other value, including the default
                // "1" for a missing entry, selects index 0, which Accept reads as Replace.
                modeBox.SelectedIndex = Stored(saved, "replace", "1") == "0" ? 1 : 0;
            }
            // Called explicitly as well, because the assignments above fire the change handlers
            // only when an index actually changes.
            RefreshRooms();
        }

        void RefreshRooms()
        {
            // The list is cleared first, so non-list scopes or a missing view leave it empty and
            // disabled.
            roomList.Items.Clear();
            bool listScope = scopeBox.SelectedIndex >= 0 &&
                             scopes[scopeBox.SelectedIndex] == RoomSelectionScope.List;
            roomList.Enabled = listScope && viewBox.SelectedIndex >= 0;
            if (!roomList.Enabled)
            {
                return;
            }
            ViewPlan selectedView = views[viewBox.SelectedIndex];
            var rooms = new List<Room>();
            // Collects every room in the document and keeps those that pass the same level and
            // phase check the batch applies, so rooms listed here are not later failed for a
            // mismatch.
            foreach (Room room in new FilteredElementCollector(document)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType())
            {
                if (RoomRevitContext.RoomMatchesView(room, selectedView))
                {
                    rooms.Add(room);
                }
            }
            // Sorting is by room number as text, ignoring case, so "10" comes before "2".
            rooms.Sort((first, second) =>
                StringComparer.OrdinalIgnoreCase.Compare(first.Number, second.Number));
            foreach (Room room in rooms)
            {
                roomList.Items.Add(new RoomListItem(room));
            }
        }

        void Accept(bool create)
        {
            error.Text = "";
            if (viewBox.SelectedIndex < 0)
            {
                error.Text = "Choose a target floor plan.";
                return;
            }
            if (typeBox.SelectedIndex < 0 || scopeBox.SelectedIndex < 0)
            {
                error.Text = "Choose a dimension type and room selection route.";
                return;
            }
            ViewPlan selectedView = views[viewBox.SelectedIndex];
            RoomSelectionScope scope = scopes[scopeBox.SelectedIndex];
            // Pick mode picks rooms in the current view, so the target plan must be the active
            // view.
            if (scope == RoomSelectionScope.Pick &&
                !selectedView.Id.Equals(activeView.Id))
            {
                error.Text = "Picking requires the current plan as target.";
                return;
            }
            var listed = new List<Room>();
            if (scope == RoomSelectionScope.List)
            {
                foreach (RoomListItem item in roomList.SelectedItems)
                {
                    listed.Add(item.Room);
                }
                if (listed.Count == 0)
                {
                    error.Text = "Select at least one room from the list.";
                    return;
                }
            }
            // The millimetre inputs are converted to feet here; if the settings constructor
            // throws, its message is shown and the dialog stays open.
            RoomDimensionSettings settings;
            try
            {
                settings = new RoomDimensionSettings(
                    RoomRevitContext.MillimetersToFeet((double)toward.Value),
                    RoomRevitContext.MillimetersToFeet((double)away.Value),
                    RoomRevitContext.MillimetersToFeet((double)gap.Value));
            }
            catch (Exception exception)
            {
                error.Text = exception.Message;
                return;
            }
            Request = new RoomDimensionRequest
            {
                View = selectedView,
                DimensionType = types[typeBox.SelectedIndex],
                Scope = scope,
                ListedRooms = listed,
                Settings = settings,
                Create = create,
                Replace = modeBox.SelectedIndex == 0
            };
            // Settings are saved after Request is built, and any registry error is ignored, so a
            // failed save never blocks a confirmed run.
            try
            {
                using (RegistryKey save = Registry.CurrentUser.CreateSubKey(SettingsKey))
                {
                    save.SetValue("view_uid", selectedView.UniqueId);
                    save.SetValue("type_uid", Request.DimensionType.UniqueId);
                    save.SetValue("scope", scope.ToString());
                    save.SetValue("toward_mm", toward.Value.ToString(CultureInfo.InvariantCulture));
                    save.SetValue("away_mm", away.Value.ToString(CultureInfo.InvariantCulture));
                    save.SetValue("gap_mm", gap.Value.ToString(CultureInfo.InvariantCulture));
                    save.SetValue("replace", Request.Replace ? "1" : "0");
                }
            }
            catch
            {
            }
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
