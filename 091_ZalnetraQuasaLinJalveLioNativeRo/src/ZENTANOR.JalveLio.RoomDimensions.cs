/*
 * Lets a user place linear dimensions on rooms in a Revit floor plan. The command first gathers
 * the floor plans, the linear dimension types and any selected rooms with positive area, then
 * shows a dialog for the target plan, room source, dimension type, millimetre offsets and rerun
 * mode. The dialog restores earlier choices from a per-user registry key and writes them back when
 * accepted; registry errors are ignored. The command then resolves the room list, runs the batch
 * with a progress window, selects the new dimensions when the target is the active view, and saves
 * and shows a report.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ComboBox = System.Windows.Forms.ComboBox;
using Form = System.Windows.Forms.Form;
using View = Autodesk.Revit.DB.View;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions {
    /// <summary>
    /// BuildLayout must run before LoadChoices. The selection handlers hooked at its end fire while
    /// LoadChoices sets viewBox.SelectedIndex, but scopeBox is still unselected then, so
    /// RefreshRooms returns at once. ApplyFonts runs last so it reaches every control.
    /// </summary>
    internal sealed class RoomDimensionForm : Form {
        private const string SettingsKey = @"Software\ZALNETRA\ZENTANOR\RoomDimensions";
        private readonly Document document;
        private readonly View activeView;
        private readonly List<ViewPlan> views;
        private readonly List<DimensionType> types;
        private readonly List<Room> preselected;
        private readonly ComboBox viewBox = new ComboBox();
        private readonly ComboBox scopeBox = new ComboBox();
        private readonly ComboBox typeBox = new ComboBox();
        private readonly ComboBox modeBox = new ComboBox();
        private readonly ListBox roomList = new ListBox();
        private readonly NumericUpDown toward = new NumericUpDown();
        private readonly NumericUpDown away = new NumericUpDown();
        private readonly NumericUpDown gap = new NumericUpDown();
        private readonly Label error = new Label();
        /// <summary>
        /// Runs parallel to scopeBox.Items: combo index i means scopes[i], so both must be filled
        /// together and in the same order.
        /// </summary>
        private readonly List<RoomSelectionScope> scopes = new List<RoomSelectionScope>();
        /// <summary>
        /// Stays null unless Accept passes validation; the command reads it only after a
        /// DialogResult.OK.
        /// </summary>
        internal RoomDimensionRequest Request;
        internal RoomDimensionForm(Document document, View activeView, List<ViewPlan> views, List<DimensionType> types, List<Room> preselected) {
            this.document = document;
            this.activeView = activeView;
            this.views = views;
            this.types = types;
            this.preselected = preselected;
            ClientSize = new Size(680, 744);
            MinimumSize = new Size(620, 690);
            StartPosition = FormStartPosition.CenterScreen;
            Rocks.ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(this, "Room Dimensions | 0.1.8");
            BuildLayout();
            LoadChoices();
            Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);
        }
        /// <summary>
        /// Gives the fallback when the key is null or the value is absent, and turns any stored
        /// value type into a string.
        /// </summary>
        private static string Stored(RegistryKey key, string name, string fallback) {
            return key == null ? fallback : Convert.ToString(key.GetValue(name, fallback), CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Keeps only parsed values within 1 to 5000, the bounds set by OffsetRow, because
        /// assigning an out-of-range value to NumericUpDown.Value throws. For example, a stored
        /// "7000" or "abc" for toward_mm gives 250.
        /// </summary>
        private static decimal StoredDecimal(RegistryKey key, string name, decimal fallback) {
            decimal value;
            return decimal.TryParse(Stored(key, name, ""), NumberStyles.Number, CultureInfo.InvariantCulture, out value) && value >= 1M && value <= 5000M ? value : fallback;
        }
        private static Label TextLabel(string value) {
            return new Label { Text = value, AutoSize = true, ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary, Margin = new Padding(0, 4, 0, 4) };
        }
        private static void StyleInput(Control control) {
            control.BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.InputBackground;
            control.ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary;
            control.Margin = new Padding(0, 0, 0, 8);
            control.Dock = DockStyle.Fill;
        }
        private void BuildLayout() {
            TableLayoutPanel layout = new TableLayoutPanel {
                Left = 28, Top = 64, Width = ClientSize.Width - 56, Height = ClientSize.Height - 48 - 36,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, ColumnCount = 1,
                RowCount = 17, BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.WindowBackground
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // There are seventeen heights, one for each row in the order controls are added below;
            // the 140 row holds the room list.
            foreach (int height in new[] { 32, 22, 34, 22, 34, 22, 140, 22,
                34, 22, 38, 38, 38, 22, 34, 32, 44 }) {
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            }
            int row = 0;
            Label title = new Label { Text = "Room Dimensions", AutoSize = true, ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary, Margin = new Padding(0, 0, 0, 4) };
            Rocks.ArrayFamilyByPath.ZalnetraUi.StyleToolTitle(title);
            layout.Controls.Add(title, 0, row++);
            layout.Controls.Add(TextLabel("Target floor plan"), 0, row++); SetupCombo(viewBox); layout.Controls.Add(viewBox, 0, row++);
            layout.Controls.Add(TextLabel("Rooms to dimension"), 0, row++); SetupCombo(scopeBox); layout.Controls.Add(scopeBox, 0, row++);
            layout.Controls.Add(TextLabel("Choose rooms from the target plan"), 0, row++); roomList.SelectionMode = SelectionMode.MultiExtended; roomList.IntegralHeight = false; StyleInput(roomList); layout.Controls.Add(roomList, 0, row++);
            layout.Controls.Add(TextLabel("Linear dimension type"), 0, row++); SetupCombo(typeBox); layout.Controls.Add(typeBox, 0, row++);
            layout.Controls.Add(TextLabel("Placement rules, model millimetres"), 0, row++);
            // All three rows get the same range and precision through OffsetRow.
            layout.Controls.Add(OffsetRow("Text toward wall", toward), 0, row++); layout.Controls.Add(OffsetRow("Text into room", away), 0, row++); layout.Controls.Add(OffsetRow("Opening-chain spacing", gap), 0, row++);
            layout.Controls.Add(TextLabel("When running again"), 0, row++); SetupCombo(modeBox); layout.Controls.Add(modeBox, 0, row++);
            error.AutoSize = false; error.Dock = DockStyle.Fill; error.ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.Danger; layout.Controls.Add(error, 0, row++);
            TableLayoutPanel buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = new Padding(0) };
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 138)); buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 138));
            Button cancel = ActionButton("Cancel"); cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Button analyze = ActionButton("Analyze only"); analyze.Click += delegate { Accept(false); };
            Button create = ActionButton("Create Dimensions"); create.Click += delegate { Accept(true); };
            // The button strip takes the last row, index 16, so row is not incremented here.
            buttons.Controls.Add(cancel, 0, 0); buttons.Controls.Add(analyze, 1, 0); buttons.Controls.Add(create, 2, 0); layout.Controls.Add(buttons, 0, row); Controls.Add(layout);
            // A change of either plan or scope rebuilds the room list.
            viewBox.SelectedIndexChanged += delegate { RefreshRooms(); }; scopeBox.SelectedIndexChanged += delegate { RefreshRooms(); };
        }
        private static Button ActionButton(string name) {
            return new Button { Text = name, Dock = DockStyle.Fill, BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.RaisedBackground, ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary, Margin = new Padding(4, 0, 0, 0) };
        }
        private static void SetupCombo(ComboBox combo) {
            combo.DropDownStyle = ComboBoxStyle.DropDownList; StyleInput(combo);
        }
        /// <summary>
        /// Limits each offset to 1 to 5000 mm with one decimal place.
        /// </summary>
        private static Control OffsetRow(string label, NumericUpDown numeric) {
            TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = new Padding(0) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40));
            numeric.Minimum = 1; numeric.Maximum = 5000; numeric.DecimalPlaces = 1; numeric.Increment = 1; StyleInput(numeric);
            row.Controls.Add(TextLabel(label), 0, 0); row.Controls.Add(numeric, 1, 0); row.Controls.Add(TextLabel("mm"), 2, 0);
            return row;
        }
        private void LoadChoices() {
            RegistryKey saved = null;
            // A missing key gives null and an exception is swallowed, so every setting falls back
            // to its default.
            try { saved = Registry.CurrentUser.OpenSubKey(SettingsKey); } catch (Exception) {}
            try {
                foreach (ViewPlan view in views) viewBox.Items.Add(view.GenLevel.Name + " | " + view.Name + " | 1:" + view.Scale);
                // The plan is chosen by stored UniqueId first, then the active view, then the only
                // plan if there is just one. Otherwise the index stays -1, and Accept reports the
                // missing plan.
                int index = views.FindIndex(value => value.UniqueId == Stored(saved, "view_uid", "")); if (index < 0) index = views.FindIndex(value => value.Id.Equals(activeView.Id)); if (index < 0 && views.Count == 1) index = 0; viewBox.SelectedIndex = index;
                // Preselected is offered only when the command found qualifying selected rooms.
                if (preselected.Count > 0) { scopes.Add(RoomSelectionScope.Preselected); scopeBox.Items.Add("Preselected rooms (" + preselected.Count + ")"); }
                // Picking is offered only when the active view is itself a floor plan, because
                // PickObjects works in the active view.
                ViewPlan currentPlan = activeView as ViewPlan; if (currentPlan != null && currentPlan.ViewType == ViewType.FloorPlan) { scopes.Add(RoomSelectionScope.Pick); scopeBox.Items.Add("Pick rooms in current plan"); }
                // List is always added, so scopeBox never ends up empty.
                scopes.Add(RoomSelectionScope.List); scopeBox.Items.Add("Choose rooms from target plan list");
                // A stored scope counts only if it is offered now; otherwise it becomes
                // Preselected when available, else List. List is always present, so IndexOf never
                // returns -1.
                RoomSelectionScope storedScope; if (!Enum.TryParse(Stored(saved, "scope", ""), out storedScope) || !scopes.Contains(storedScope)) storedScope = preselected.Count > 0 ? RoomSelectionScope.Preselected : RoomSelectionScope.List; scopeBox.SelectedIndex = scopes.IndexOf(storedScope);
                // The command guarantees at least one type, so falling back to index 0 is valid.
                foreach (DimensionType type in types) typeBox.Items.Add(type.Name); int typeIndex = types.FindIndex(value => value.UniqueId == Stored(saved, "type_uid", "")); typeBox.SelectedIndex = typeIndex < 0 ? 0 : typeIndex;
                toward.Value = StoredDecimal(saved, "toward_mm", 250M); away.Value = StoredDecimal(saved, "away_mm", 150M); gap.Value = StoredDecimal(saved, "gap_mm", 250M);
                // Index 0 means replace. Only a stored "0" selects skip, so a missing value
                // defaults to replace.
                modeBox.Items.Add("Replace only dimensions created by this tool"); modeBox.Items.Add("Skip rooms with existing tool dimensions"); modeBox.SelectedIndex = Stored(saved, "replace", "1") == "0" ? 1 : 0;
            } finally { saved?.Dispose(); }
            RefreshRooms();
        }
        private void RefreshRooms() {
            // The list is cleared first, so a disabled list shows nothing. It is filled only for
            // the List scope with a plan chosen.
            roomList.Items.Clear(); bool wanted = scopeBox.SelectedIndex >= 0 && scopes[scopeBox.SelectedIndex] == RoomSelectionScope.List; roomList.Enabled = wanted && viewBox.SelectedIndex >= 0; if (!roomList.Enabled) return;
            ViewPlan view = views[viewBox.SelectedIndex]; List<Room> rooms = new List<Room>();
            // Scans every room instance in the document and keeps those RoomMatchesView accepts
            // for the chosen plan.
            foreach (Room room in new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()) { if (RoomRevitContext.RoomMatchesView(room, view)) rooms.Add(room); }
            // Ordinal, case-insensitive comparison works character by character, so room "101"
            // sorts before "99".
            rooms.Sort((first, second) => StringComparer.OrdinalIgnoreCase.Compare(first.Number, second.Number));
            foreach (Room room in rooms) roomList.Items.Add(new RoomListItem(room));
        }
        /// <summary>
        /// Each failed check sets the error label and returns, leaving the dialog open; Request
        /// stays unset until all checks pass.
        /// </summary>
        private void Accept(bool create) {
            error.Text = "";
            if (viewBox.SelectedIndex < 0) { error.Text = "Choose a target floor plan."; return; }
            if (typeBox.SelectedIndex < 0 || scopeBox.SelectedIndex < 0) { error.Text = "Choose a dimension type and room selection route."; return; }
            ViewPlan view = views[viewBox.SelectedIndex]; RoomSelectionScope scope = scopes[scopeBox.SelectedIndex];
            // Picking happens in the active view, so the target plan must be that view.
            if (scope == RoomSelectionScope.Pick && !view.Id.Equals(activeView.Id)) { error.Text = "Picking requires the current plan as target."; return; }
            // Only the List scope needs a non-empty selection; other scopes pass an empty list.
            List<Room> listed = new List<Room>(); if (scope == RoomSelectionScope.List) { foreach (RoomListItem item in roomList.SelectedItems) listed.Add(item.Room); if (listed.Count == 0) { error.Text = "Select at least one room from the list."; return; } }
            RoomDimensionSettings settings;
            // Converts the millimetre inputs to feet. Any exception from building the settings is
            // shown as the error text instead of closing the dialog.
            try { settings = new RoomDimensionSettings(RoomRevitContext.MillimetersToFeet((double)toward.Value), RoomRevitContext.MillimetersToFeet((double)away.Value), RoomRevitContext.MillimetersToFeet((double)gap.Value)); }
            catch (Exception ex) { error.Text = ex.Message; return; }
            // Replace is true when the first mode item is chosen.
            Request = new RoomDimensionRequest { View = view, DimensionType = types[typeBox.SelectedIndex], Scope = scope, ListedRooms = listed, Settings = settings, Create = create, Replace = modeBox.SelectedIndex == 0 };
            try {
                // Saves choices only after a valid request, in the same invariant-culture format
                // StoredDecimal reads back; write failures do not block the run.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey)) {
                    key.SetValue("view_uid", view.UniqueId); key.SetValue("type_uid", Request.DimensionType.UniqueId); key.SetValue("scope", scope.ToString());
                    key.SetValue("toward_mm", toward.Value.ToString(CultureInfo.InvariantCulture)); key.SetValue("away_mm", away.Value.ToString(CultureInfo.InvariantCulture)); key.SetValue("gap_mm", gap.Value.ToString(CultureInfo.InvariantCulture)); key.SetValue("replace", Request.Replace ? "1" : "0");
                }
            } catch (Exception) {}
            // The OK result tells the command to read Request.
            DialogResult = DialogResult.OK; Close();
        }
    }
    /// <summary>
    /// Accepts only Room elements with positive area, the same rule the command applies to
    /// preselected rooms. AllowReference returns false, so only whole elements can be picked.
    /// </summary>
    internal sealed class NativeRoomFilter : ISelectionFilter {
        public bool AllowElement(Element element) { Room room = element as Room; return room != null && room.Area > 0; }
        public bool AllowReference(Reference reference, XYZ position) { return false; }
    }
    /// <summary>
    /// Manual mode means Revit does not wrap the command in a transaction, so any model change must
    /// open its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class RoomDimensionsNativeCommand : IExternalCommand {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) {
            // Returns Cancelled when no document is open.
            UIDocument uiDocument = data.Application.ActiveUIDocument; if (uiDocument == null) return Result.Cancelled; Document host = uiDocument.Document;
            try {
                // RoomUnsupportedException is caught by the general handler below and shown to the
                // user, and the command returns Failed.
                List<ViewPlan> views = RoomRevitContext.FloorPlanViews(host); if (views.Count == 0) throw new RoomUnsupportedException("No primary floor plan is available.");
                // Keeps only linear dimension styles, sorted by name case-insensitively; an empty
                // result stops the command before the dialog opens.
                List<DimensionType> types = new List<DimensionType>(); foreach (DimensionType type in new FilteredElementCollector(host).OfClass(typeof(DimensionType))) if (type.StyleType == DimensionStyleType.Linear) types.Add(type); types.Sort((first, second) => StringComparer.OrdinalIgnoreCase.Compare(first.Name, second.Name)); if (types.Count == 0) throw new RoomUnsupportedException("No linear dimension type is available.");
                List<Room> preselected = new List<Room>();
                // Selected elements that are not rooms, or have zero area, are dropped.
                foreach (ElementId elementId in uiDocument.Selection.GetElementIds()) { Room room = host.GetElement(elementId) as Room; if (room != null && room.Area > 0) preselected.Add(room); }
                RoomDimensionRequest request;
                // Request is copied before the form is disposed; any result other than OK cancels
                // the command.
                using (RoomDimensionForm form = new RoomDimensionForm(host, host.ActiveView, views, types, preselected)) { if (form.ShowDialog() != DialogResult.OK) return Result.Cancelled; request = form.Request; }
                // The chosen plan is checked again after the dialog, before any room is resolved.
                RoomRevitContext.ValidateView(host, request.View);
                List<Room> rooms;
                // The Pick branch prompts only now, after the dialog closes. Pressing Escape
                // raises OperationCanceledException, which becomes Cancelled below.
                if (request.Scope == RoomSelectionScope.Preselected) rooms = preselected;
                else if (request.Scope == RoomSelectionScope.List) rooms = request.ListedRooms;
                else { rooms = new List<Room>(); foreach (Reference reference in uiDocument.Selection.PickObjects(ObjectType.Element, new NativeRoomFilter(), "Select rooms, then Finish")) { Room room = host.GetElement(reference.ElementId) as Room; if (room != null) rooms.Add(room); } }
                // For example, finishing a pick with no rooms ends the command as cancelled
                // without running the batch.
                if (rooms.Count == 0) return Result.Cancelled;
                RoomProgressForm progress = new RoomProgressForm();
                RoomBatchResult result;
                // The progress window is disposed in finally even if the batch throws;
                // UpdateProgress is passed as the progress callback.
                try { progress.Show(); result = RoomDimensionBatch.Run(host, request.View, rooms, request.DimensionType, request.Settings, request.Create, request.Replace, progress.UpdateProgress); progress.Hide(); } finally { progress.Dispose(); }
                // New dimensions are selected only when the target plan is the active view, where
                // they can be seen.
                if (result.CreatedIds.Count > 0 && host.ActiveView.Id.Equals(request.View.Id)) { uiDocument.Selection.SetElementIds(result.CreatedIds); uiDocument.RefreshActiveView(); }
                string reportPath = null, reportError = null;
                // A failed report save does not fail the command; its message goes to the report
                // form instead of a path.
                try { reportPath = RoomDimensionReportWriter.Save(result, request.View, request.DimensionType, request.Settings, request.Create); } catch (Exception ex) { reportError = "Could not save the detailed report: " + ex.Message; }
                using (RoomDimensionReportForm report = new RoomDimensionReportForm(result, request.Create, reportPath, reportError)) report.ShowDialog();
                // Succeeded is returned for both analysis-only and create runs once the report
                // closes.
                return Result.Succeeded;
            } catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { Rocks.ArrayFamilyByPath.ZalnetraUi.ShowMessage(null, "Room Dimensions | 0.1.8", "Room Dimensions", ex.Message, MessageBoxIcon.Error); return Result.Failed; }
        }
    }
}
