/*
 * Runs a Revit command that places dimensions for selected lighting fixtures against chosen walls
 * in a plan view, after letting the user review and store its settings. Execute validates the
 * document and view and gathers fixtures and walls from the current selection or a pick prompt. It
 * then seeds settings from the project store or, failing that, from per-user registry values. A
 * settings dialog is reopened in a loop, with picks, wall-type exclusions and saves handled
 * between openings, until the user cancels or chooses to run. A run saves the settings and places
 * dimensions inside one transaction group, then copies the saved settings to the registry if it
 * committed and shows a report.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json.Linq;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.QuasaLin.JalveLioNative.LightingDim
{
    /// <summary>
    /// Modal list of wall types for exclusion; Chosen receives the Type of each highlighted row
    /// only when Add selected is clicked, and stays empty if the dialog is cancelled or closed.
    /// </summary>
    sealed class LightingChoiceForm : System.Windows.Forms.Form
    {
        readonly ListBox list = new ListBox();
        internal readonly List<WallType> Chosen = new List<WallType>();
        internal LightingChoiceForm(List<WallType> types)
        {
            ClientSize = new Size(680, 540);
            MinimumSize = new Size(560, 420);
            StartPosition = FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this, "Lighting Dimensions | 1.0.3");
            // The panel is inset 28 px on each side and starts 64 px down, so with the 680x540
            // client it is 624 wide and 456 tall (540 - 48 - 36). Anchoring on all four sides lets
            // it grow with the form. Its three rows are a 36 px title, the list taking the
            // remaining height, and a 46 px button strip.
            var root = new TableLayoutPanel { Left = 28, Top = 64, Width = ClientSize.Width - 56, Height = ClientSize.Height - 48 - 36, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom, ColumnCount = 1, RowCount = 3, BackColor = ZalnetraUi.WindowBackground };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            var title = new Label { Text = "Exclude wall types | 1.0.3", AutoSize = true, ForeColor = ZalnetraUi.TextPrimary }; ZalnetraUi.StyleToolTitle(title); root.Controls.Add(title, 0, 0);
            // MultiExtended allows Shift and Ctrl range selection; with IntegralHeight off, the
            // docked list fills its row exactly instead of snapping to whole item heights.
            list.Dock = DockStyle.Fill; list.SelectionMode = SelectionMode.MultiExtended; list.IntegralHeight = false; list.BackColor = ZalnetraUi.InputBackground; list.ForeColor = ZalnetraUi.TextPrimary;
            foreach (WallType t in types) list.Items.Add(new WallTypeItem(t));
            root.Controls.Add(list, 0, 1);
            // Right-to-left flow puts the first added button, Cancel, at the far right, with Add
            // selected to its left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            // Closing a modal form this way reports Cancel, which the caller treats as no change.
            Button cancel = new Button { Text = "Cancel", Width = 126, Height = 34 }; cancel.Click += delegate { Close(); };
            Button add = new Button { Text = "Add selected", Width = 126, Height = 34 };
            // Setting DialogResult before Close is what lets the caller see OK and read Chosen.
            add.Click += delegate { foreach (WallTypeItem item in list.SelectedItems) Chosen.Add(item.Type); DialogResult = DialogResult.OK; Close(); };
            foreach (Button b in new Button[] { cancel, add }) { b.BackColor = ZalnetraUi.RaisedBackground; b.ForeColor = ZalnetraUi.TextPrimary; buttons.Controls.Add(b); }
            root.Controls.Add(buttons, 0, 2); Controls.Add(root); ZalnetraUi.ApplyFonts(this);
        }
        /// <summary>
        /// Wraps a WallType so the list box shows a label of name, kind and numeric id separated by
        /// bars, while keeping the type itself for Chosen.
        /// </summary>
        sealed class WallTypeItem
        {
            internal readonly WallType Type;
            internal WallTypeItem(WallType type) { Type = type; }
            public override string ToString() { return Type.Name + " | " + Type.Kind + " | ID " + LightingGeometry.IdNumber(Type.Id); }
        }
    }

    /// <summary>
    /// Accepts fixtures or walls by category; AllowReference returning false limits picks to whole
    /// elements, never faces or edges.
    /// </summary>
    sealed class LightingAndWallFilter : ISelectionFilter
    {
        public bool AllowElement(Element element) { return LightingDimensionCommand.IsCategory(element, BuiltInCategory.OST_LightingFixtures) || LightingDimensionCommand.IsCategory(element, BuiltInCategory.OST_Walls); }
        public bool AllowReference(Reference reference, XYZ point) { return false; }
    }
    /// <summary>
    /// Accepts any Wall instance; used when the user picks individual walls to exclude.
    /// </summary>
    sealed class LightingWallFilter : ISelectionFilter { public bool AllowElement(Element element) { return element is Wall; } public bool AllowReference(Reference reference, XYZ point) { return false; } }
    sealed class LightingDimensionTypeFilter : ISelectionFilter
    {
        /// <summary>
        /// Only dimensions whose type is linear pass, matching the linear types listed in the
        /// settings dialog.
        /// </summary>
        public bool AllowElement(Element element) { Dimension d = element as Dimension; return d != null && d.DimensionType != null && d.DimensionType.StyleType == DimensionStyleType.Linear; }
        public bool AllowReference(Reference reference, XYZ point) { return false; }
    }


    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class LightingDimensionCommand : IExternalCommand
    {
        /// <summary>
        /// Per-user registry path under HKEY_CURRENT_USER holding device defaults. It is read when
        /// the project has no stored settings and rewritten after each successful save.
        /// </summary>
        const string DeviceSettingsKey = @"Software\ZALNETRA\ZENTANOR\LightingDimensions";
        /// <summary>
        /// Compares the category id number with the enum value cast to long. Built-in category ids
        /// carry their enum value, so a fixture's category id equals OST_LightingFixtures. A null
        /// element or category gives false.
        /// </summary>
        internal static bool IsCategory(Element element, BuiltInCategory category) { return element != null && element.Category != null && LightingGeometry.IdNumber(element.Category.Id) == (long)category; }

        /// <summary>
        /// Looks up a dimension type by unique id string. An empty id, an unknown id, a different
        /// element kind or a non-linear type all yield null.
        /// </summary>
        static DimensionType ResolveType(Document document, string uid)
        {
            if (string.IsNullOrEmpty(uid)) return null;
            DimensionType type = document.GetElement(uid) as DimensionType;
            return type != null && type.StyleType == DimensionStyleType.Linear ? type : null;
        }
        /// <summary>
        /// Reads a registry value as an invariant-culture string, returning the fallback when the
        /// key is null or the value name is missing.
        /// </summary>
        static string Stored(Microsoft.Win32.RegistryKey key, string name, string fallback)
        {
            return key == null ? fallback : Convert.ToString(key.GetValue(name, fallback), CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Falls back on anything unusable: a missing value, unparsable text, NaN, infinity, or a
        /// negative number when nonnegative is set. For example "12.5" gives 12.5, while "12,5"
        /// fails because Float style allows no thousands separator.
        /// </summary>
        static double StoredDouble(Microsoft.Win32.RegistryKey key, string name, double fallback, bool nonnegative)
        {
            double parsed;
            if (!double.TryParse(Stored(key, name, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) || double.IsNaN(parsed) || double.IsInfinity(parsed) || (nonnegative && parsed < 0)) return fallback;
            return parsed;
        }
        /// <summary>
        /// Chooses the starting settings and dimension type. Stored project settings win outright:
        /// they are normalized, and the type is resolved only from their stored uid. Otherwise
        /// defaults are overlaid with registry values, and the type is tried in this order: the
        /// preselected dimension's type, the registry uid, a unique name-plus-family match, the
        /// document's default linear type, and finally the first sorted type, which the caller
        /// guarantees exists.
        /// </summary>
        static JObject InitialValues(Document document, JObject snapshot, List<DimensionType> types, DimensionType preselected, out DimensionType currentType)
        {
            if ((bool)snapshot["exists"])
            {
                JObject project = LightingSettings.Normalize(snapshot["settings"], true);
                currentType = ResolveType(document, (string)project["dimension_type_uid"]);
                return project;
            }
            JObject fallbackValues = LightingSettings.Default();
            Microsoft.Win32.RegistryKey legacy = null;
            // A failure to open the key is swallowed; the resulting null key makes every read
            // return its fallback.
            try { legacy = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(DeviceSettingsKey); } catch (Exception) { }
            // A using block accepts a null resource, so the missing-key case needs no separate
            // check.
            using (legacy)
            {
                // Offset keeps negative stored values but tolerance does not, so a stored -20 is
                // kept as an offset but replaced by 150 as a tolerance.
                fallbackValues["offset_mm"] = StoredDouble(legacy, "offset_mm", 150.0, false);
                fallbackValues["tolerance_mm"] = StoredDouble(legacy, "tolerance_mm", 150.0, true);
                currentType = preselected ?? ResolveType(document, Stored(legacy, "dimension_type_uid", ""));
                if (currentType == null)
                {
                    string name = Stored(legacy, "dimension_type_name", "");
                    string family = Stored(legacy, "dimension_type_family", "");
                    // Name and family must both match exactly; no match or two or more matches
                    // leave the type unresolved.
                    List<DimensionType> matches = types.FindAll(delegate (DimensionType type) { return type.Name == name && type.FamilyName == family; });
                    if (matches.Count == 1) currentType = matches[0];
                }
            }
            if (currentType == null)
            {
                // Any exception from the default-type lookup is ignored so that the last fallback
                // still applies.
                try { ElementId id = document.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType); currentType = document.GetElement(id) as DimensionType; } catch (Exception) { }
            }
            if (currentType == null) currentType = types[0];
            return fallbackValues;
        }
        /// <summary>
        /// Copies the settings in the given record into the registry using round-trip number
        /// formatting, plus the project's unique id. It returns null on success or a warning text
        /// that callers append to their status, so a registry failure never undoes the project
        /// save.
        /// </summary>
        static string MirrorDevice(JObject snapshot, Document document)
        {
            try
            {
                JObject values = (JObject)snapshot["settings"];
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(DeviceSettingsKey))
                {
                    key.SetValue("offset_mm", ((double)values["offset_mm"]).ToString("R", CultureInfo.InvariantCulture));
                    key.SetValue("tolerance_mm", ((double)values["tolerance_mm"]).ToString("R", CultureInfo.InvariantCulture));
                    key.SetValue("dimension_type_uid", (string)values["dimension_type_uid"]);
                    key.SetValue("dimension_type_name", (string)values["dimension_type_name"]);
                    key.SetValue("dimension_type_family", (string)values["dimension_type_family"]);
                    key.SetValue("last_project_uid", document.ProjectInformation.UniqueId);
                }
                return null;
            }
            catch (Exception ex) { return "Project settings were saved, but device defaults could not be updated: " + ex.Message; }
        }
        /// <summary>
        /// Sorts ids into fixtures and walls, skipping ids that no longer resolve and dropping
        /// duplicates through the numeric-id sets. The first linear dimension met in iteration
        /// order becomes preselectedType; later dimensions are ignored.
        /// </summary>
        static void CollectSelection(Document document, IEnumerable<ElementId> ids, List<Element> lights, List<Wall> walls, out DimensionType preselectedType)
        {
            preselectedType = null;
            HashSet<long> lightIds = new HashSet<long>(); HashSet<long> wallIds = new HashSet<long>();
            foreach (ElementId id in ids)
            {
                Element element = document.GetElement(id); if (element == null) continue;
                Dimension dimension = element as Dimension;
                if (preselectedType == null && dimension != null && dimension.DimensionType.StyleType == DimensionStyleType.Linear) preselectedType = dimension.DimensionType;
                if (IsCategory(element, BuiltInCategory.OST_LightingFixtures) && lightIds.Add(LightingGeometry.IdNumber(id))) lights.Add(element);
                Wall wall = element as Wall; if (wall != null && wallIds.Add(LightingGeometry.IdNumber(id))) walls.Add(wall);
            }
        }
        /// <summary>
        /// Builds one exclusion entry per element, keyed by unique id, with a label of the element
        /// name, a bar and the numeric id.
        /// </summary>
        static JArray ExclusionAdditions(IEnumerable<Element> elements)
        {
            JArray result = new JArray();
            foreach (Element element in elements) result.Add(new JObject(new JProperty("uid", element.UniqueId), new JProperty("label", element.Name + " | ID " + LightingGeometry.IdNumber(element.Id))));
            return result;
        }
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument ui = data.Application.ActiveUIDocument; if (ui == null) return Result.Cancelled;
            Document document = ui.Document;
            // Holding Shift at launch opens settings only, which skips both the plan-view check
            // and the fixture-and-wall requirement below.
            bool settingsOnly = (Control.ModifierKeys & Keys.Shift) == Keys.Shift;
            try
            {
                if (document.IsFamilyDocument) throw new LightingSettingsException("Open a Revit project, not the Family Editor.");
                Autodesk.Revit.DB.View view = document.ActiveView; if (!settingsOnly && (view.IsTemplate || !(view is ViewPlan))) throw new LightingSettingsException("Activate a floor plan or reflected ceiling plan in a project.");
                // IsModifiable is true while a transaction is already open, so both states are
                // rejected before any transaction group starts.
                if (document.IsReadOnly || document.IsModifiable) throw new LightingSettingsException("The document must be editable. Finish any active edit command first.");
                // original is the stored record whose revision is passed to every save below; it
                // is replaced after each successful Save action.
                JObject original = LightingProjectStore.Read(document, true);
                List<Element> lights = new List<Element>(); List<Wall> walls = new List<Wall>(); DimensionType preselected;
                CollectSelection(document, ui.Selection.GetElementIds(), lights, walls, out preselected);
                // If the selection lacks either kind, the user is prompted. The pick replaces both
                // lists rather than adding to them, and any type from a picked dimension is
                // discarded. Esc raises OperationCanceledException, which ends the command as
                // Cancelled.
                if (!settingsOnly && (lights.Count == 0 || walls.Count == 0))
                {
                    IList<Reference> refs = ui.Selection.PickObjects(ObjectType.Element, new LightingAndWallFilter(), "Select lighting fixtures and target walls, then Finish");
                    List<ElementId> ids = new List<ElementId>(); foreach (Reference r in refs) ids.Add(r.ElementId); lights.Clear(); walls.Clear();
                    DimensionType dummy; CollectSelection(document, ids, lights, walls, out dummy);
                }
                if (!settingsOnly && (lights.Count == 0 || walls.Count == 0)) throw new LightingSettingsException("Select at least one Lighting Fixture and one Wall. Only selected local-model elements are used.");
                List<DimensionType> types = new List<DimensionType>();
                foreach (DimensionType type in new FilteredElementCollector(document).OfClass(typeof(DimensionType)).Cast<DimensionType>())
                    if (type.StyleType == DimensionStyleType.Linear) types.Add(type);
                // Sorting by family then name, ignoring case, makes the final fallback in
                // InitialValues the alphabetically first linear type.
                types.Sort(delegate (DimensionType a, DimensionType b) { return StringComparer.OrdinalIgnoreCase.Compare(a.FamilyName + " | " + a.Name, b.FamilyName + " | " + b.Name); });
                if (types.Count == 0) throw new LightingSettingsException("This project has no linear dimension types.");
                DimensionType currentType; JObject values = InitialValues(document, original, types, preselected, out currentType);
                string status = string.Empty;
                LightingSettingsAction action;
                // The dialog is rebuilt on each pass from values, currentType and status, so model
                // picks happen while no dialog is open. Pick, add and save actions loop back; any
                // other action leaves the loop, and only Run goes on past it.
                while (true)
                {
                    using (LightingSettingsForm settings = new LightingSettingsForm(document, types, currentType, values, original, lights.Count, walls, view.Name, settingsOnly, status))
                    {
                        // Cancel on any pass ends the command, and pending unsaved values are
                        // dropped.
                        if (settings.ShowDialog() != DialogResult.OK) return Result.Cancelled;
                        action = settings.Action;
                        values = settings.Values;
                        currentType = settings.ChosenType;
                    }
                    if (action == LightingSettingsAction.PickType)
                    {
                        try
                        {
                            // Esc during this pick is swallowed, so the dialog simply reopens with
                            // the previous type.
                            Reference reference = ui.Selection.PickObject(ObjectType.Element, new LightingDimensionTypeFilter(), "Pick an existing linear dimension to copy its type");
                            Dimension dimension = document.GetElement(reference.ElementId) as Dimension; if (dimension != null) currentType = dimension.DimensionType;
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                        continue;
                    }
                    if (action == LightingSettingsAction.AddTypes)
                    {
                        HashSet<string> excluded = new HashSet<string>(StringComparer.Ordinal);
                        // Wall types whose unique id is already in the exclusion list are left out
                        // of the candidates.
                        foreach (JToken token in (JArray)values["excluded_wall_types"]) excluded.Add((string)token["uid"]);
                        List<WallType> candidates = new List<WallType>();
                        foreach (WallType type in new FilteredElementCollector(document).OfClass(typeof(WallType)).Cast<WallType>())
                            if (!excluded.Contains(type.UniqueId)) candidates.Add(type);
                        candidates.Sort(delegate (WallType a, WallType b) { return StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name); });
                        // When nothing is left to add, the chooser is skipped and the message
                        // appears in the reopened dialog.
                        if (candidates.Count == 0) { status = "All wall types are already excluded."; continue; }
                        using (LightingChoiceForm choice = new LightingChoiceForm(candidates))
                        {
                            if (choice.ShowDialog() == DialogResult.OK)
                            {
                                // Changes live only in values; nothing is written to the project
                                // until Save or Run.
                                values["excluded_wall_types"] = LightingSettings.AddExclusions((JArray)values["excluded_wall_types"], ExclusionAdditions(choice.Chosen.Cast<Element>()));
                                status = "Pending changes. Save Settings or Create Dimensions applies them.";
                            }
                        }
                        continue;
                    }
                    if (action == LightingSettingsAction.PickWalls)
                    {
                        try
                        {
                            IList<Reference> refs = ui.Selection.PickObjects(ObjectType.Element, new LightingWallFilter(), "Pick walls to exclude, then Finish");
                            List<Element> chosen = new List<Element>();
                            foreach (Reference r in refs) { Element e = document.GetElement(r.ElementId); if (e != null) chosen.Add(e); }
                            // Walls picked here are excluded one by one, in a list kept apart from
                            // the wall-type exclusions.
                            values["excluded_walls"] = LightingSettings.AddExclusions((JArray)values["excluded_walls"], ExclusionAdditions(chosen));
                            status = "Pending changes. Save Settings or Create Dimensions applies them.";
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                        continue;
                    }
                    if (action == LightingSettingsAction.Save)
                    {
                        try
                        {
                            // The save is checked against the revision last read or saved. On
                            // success, original becomes the new record so the next save uses its
                            // revision; a LightingSettingsException becomes the status text
                            // instead of ending the command.
                            LightingSaveResult saved = LightingProjectStore.Save(document, values, (string)original["revision"]);
                            original = saved.Record;
                            string deviceWarning = MirrorDevice(original, document);
                            status = saved.Changed ? "Saved inside this project. Save or Sync the RVT for colleagues." : "These settings are already saved in this project.";
                            if (deviceWarning != null) status += " " + deviceWarning;
                        }
                        catch (LightingSettingsException ex) { status = ex.Message; }
                        continue;
                    }
                    break;
                }
                if (action != LightingSettingsAction.Run) return Result.Cancelled;
                // Splits the selected walls into eligible and excluded sets using the current
                // exclusion lists, which may not have been saved yet.
                LightingWallPartition partition = LightingWallExclusions.Partition(document, walls, values);
                string deviceStatus = null; LightingRunResult result = null; LightingSaveResult finalSave = null;
                // Grouping the settings save with the dimension run lets both be undone as one
                // step or rolled back together.
                using (TransactionGroup group = new TransactionGroup(document, "ZENTANOR | Lighting Dimensions and Settings"))
                {
                    if (group.Start() != TransactionStatus.Started) throw new LightingSettingsException("Could not start the Lighting Dimensions operation.");
                    try
                    {
                        finalSave = LightingProjectStore.Save(document, values, (string)original["revision"]);
                        // The final argument tells the run whether no selected wall remained
                        // eligible after exclusions.
                        result = LightingRun.Execute(document, view, lights, partition.Eligible.Cast<Element>(), currentType, (double)values["tolerance_mm"], (double)values["offset_mm"], partition.Eligible.Count == 0);
                        // A run that did not commit rolls back the whole group, including the
                        // settings save just made. Assimilate merges the inner transactions into
                        // one undo entry.
                        if (!result.Committed) { group.RollBack(); result.Diagnostics.Add("The associated settings change was rolled back with this run."); }
                        else if (group.Assimilate() != TransactionStatus.Committed) throw new LightingSettingsException("Revit could not commit the dimensions/settings group.");
                    }
                    catch
                    {
                        // Any exception rolls back a still-open group and is rethrown to the outer
                        // handler, which shows it in an error dialog.
                        if (group.GetStatus() == TransactionStatus.Started) group.RollBack();
                        throw;
                    }
                }
                // The registry is updated only after the group committed, so device defaults never
                // reflect a rolled-back save.
                if (result.Committed && finalSave != null)
                {
                    deviceStatus = MirrorDevice(finalSave.Record, document);
                    if (deviceStatus != null) result.Diagnostics.Add(deviceStatus);
                    result.Diagnostics.Add("Settings are stored inside this RVT. Save or Sync is still required for other users.");
                }
                result.Diagnostics.Add("Wall exclusions: " + partition.Excluded.Count + " of " + walls.Count + " selected wall(s) skipped before nearest-face selection.");
                result.Diagnostics.Add("Previously placed dimensions referencing excluded walls are not deleted automatically.");
                // A report is saved and shown whether or not the run committed; the command then
                // reports Succeeded only when dimensions were committed.
                string report = LightingReport.Save(result, view, lights.Count, partition.Eligible.Count, partition.Excluded);
                using (LightingResultForm form = new LightingResultForm(ui, result, view, lights.Count, partition.Eligible.Count, report)) form.ShowDialog();
                return result.Committed ? Result.Succeeded : Result.Failed;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { ZalnetraUi.ShowMessage(null, "Lighting Dimensions | 1.0.3", "Lighting Dimensions", ex.Message, MessageBoxIcon.Error); return Result.Failed; }
        }
    }
}
