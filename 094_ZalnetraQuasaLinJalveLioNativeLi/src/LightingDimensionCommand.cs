/*
 * Runs a Revit command that dimensions selected lighting fixtures to selected walls, with settings
 * kept both in the project and in a per-user registry key. Execute checks the document and view,
 * gathers fixtures, walls and an optional linear dimension from the selection or a pick, and loads
 * the starting values through InitialValues. It then reopens a settings dialog in a loop: type
 * picking, wall-type or wall exclusions and saves update the values and a status line before the
 * dialog is shown again. Only the run action goes on to save the settings and create dimensions
 * inside one transaction group. The registry copy is written only after a save or a committed run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.QuasaLin.JalveLioNative.LightingDim {
    /// <summary>
    /// Modal picker that lists the given wall types and, on "Add selected", copies the highlighted
    /// ones into Chosen and returns OK; Cancel closes without filling Chosen.
    /// </summary>
    internal sealed class LightingChoiceForm : Form {
        readonly ListBox list = new ListBox();
        /// <summary>
        /// Stays empty unless the add button is clicked, so callers must check for an OK result
        /// before reading it.
        /// </summary>
        internal readonly System.Collections.Generic.List<Autodesk.Revit.DB.WallType> Chosen =
            new System.Collections.Generic.List<Autodesk.Revit.DB.WallType>();
        internal LightingChoiceForm(System.Collections.Generic.List<Autodesk.Revit.DB.WallType> types) {
            ClientSize = new System.Drawing.Size(680, 540);
            MinimumSize = new System.Drawing.Size(560, 420);
            StartPosition = FormStartPosition.CenterScreen;
            ZalnetraUi.ConfigureToolForm(this,
                "Lighting Dimensions | 1.0.3");

            // With the 680 by 540 client size this panel is 624 wide (680 - 56) and 456 high (540
            // - 48 - 36), and the anchors keep it growing with the window.
            var layout = new System.Windows.Forms.TableLayoutPanel {
                Left = 28, Top = 64, Width = ClientSize.Width - 56,
                Height = ClientSize.Height - 48 - 36,
                Anchor = System.Windows.Forms.AnchorStyles.Top |
                    System.Windows.Forms.AnchorStyles.Bottom |
                    System.Windows.Forms.AnchorStyles.Left |
                    System.Windows.Forms.AnchorStyles.Right,
                ColumnCount = 1, RowCount = 3,
                BackColor = ZalnetraUi.WindowBackground
            };
            layout.ColumnStyles.Add(
                new System.Windows.Forms.ColumnStyle(
                    System.Windows.Forms.SizeType.Percent, 100f));
            // Three rows: a fixed 36 px title row, a list row that takes all remaining height, and
            // a fixed 46 px button row.
            layout.RowStyles.Add(
                new System.Windows.Forms.RowStyle(
                    System.Windows.Forms.SizeType.Absolute, 36f));
            layout.RowStyles.Add(
                new System.Windows.Forms.RowStyle(
                    System.Windows.Forms.SizeType.Percent, 100f));
            layout.RowStyles.Add(
                new System.Windows.Forms.RowStyle(
                    System.Windows.Forms.SizeType.Absolute, 46f));
            var label = new Label {
                Text = "Exclude wall types | 1.0.3",
                AutoSize = true,
                ForeColor = ZalnetraUi.TextPrimary
            };
            ZalnetraUi.StyleToolTitle(label);
            layout.Controls.Add(label, 0, 0);
            list.Dock = DockStyle.Fill;
            // MultiExtended lets Shift and Ctrl extend the selection, so several wall types can be
            // excluded in one pass.
            list.SelectionMode = SelectionMode.MultiExtended;
            list.IntegralHeight = false;
            list.BackColor = ZalnetraUi.InputBackground;
            list.ForeColor = ZalnetraUi.TextPrimary;
            foreach (var type in types) list.Items.Add(new WallTypeItem(type));
            layout.Controls.Add(list, 0, 1);
            // With RightToLeft flow the first button added sits furthest right, so Cancel ends up
            // on the right and "Add selected" to its left.
            var buttons = new FlowLayoutPanel {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false
            };
            var cancel = new Button { Text = "Cancel", Width = 126, Height = 34 };
            // Closing without setting DialogResult leaves the result as Cancel, which the caller
            // treats as no change.
            cancel.Click += (sender, e) => Close();
            var add = new Button { Text = "Add selected", Width = 126, Height = 34 };
            add.Click += (sender, e) => {
                // Items are WallTypeItem wrappers, so each selection is unwrapped back to its
                // WallType before being recorded.
                foreach (WallTypeItem item in list.SelectedItems) Chosen.Add(item.Type);
                DialogResult = DialogResult.OK;
                Close();
            };
            foreach (var button in new Button[] { cancel, add }) {
                button.BackColor = ZalnetraUi.RaisedBackground;
                button.ForeColor = ZalnetraUi.TextPrimary;
                buttons.Controls.Add(button);
            }
            layout.Controls.Add(buttons, 0, 2);
            Controls.Add(layout);
            ZalnetraUi.ApplyFonts(this);
        }
        /// <summary>
        /// Wraps a WallType so the list box, which displays each item through ToString, shows its
        /// name, kind and numeric id.
        /// </summary>
        sealed class WallTypeItem {
            internal readonly WallType Type;
            internal WallTypeItem(WallType type) { Type = type; }
            public override string ToString() {
                return Type.Name + " | " + Type.Kind + " | ID " +
                    LightingGeometry.IdNumber(Type.Id);
            }
        }
    }

    /// <summary>
    /// Restricts the interactive pick to lighting fixtures and walls; returning false from
    /// AllowReference limits picking to whole elements, not faces or edges.
    /// </summary>
    internal sealed class LightingAndWallFilter : ISelectionFilter {
        public bool AllowElement(Element element) {
            return LightingDimensionCommand.IsCategory(element,
                BuiltInCategory.OST_LightingFixtures) ||
                LightingDimensionCommand.IsCategory(element, BuiltInCategory.OST_Walls);
        }
        public bool AllowReference(Reference reference, XYZ point) { return false; }
    }

    /// <summary>
    /// Accepts any Wall instance, regardless of category or wall type.
    /// </summary>
    internal sealed class LightingWallFilter : ISelectionFilter {
        public bool AllowElement(Element element) { return element is Wall; }
        public bool AllowReference(Reference reference, XYZ point) { return false; }
    }

    /// <summary>
    /// Lets the user pick only dimensions whose type exists and uses the linear style, so the
    /// copied type is always usable for the run.
    /// </summary>
    internal sealed class LightingDimensionTypeFilter : ISelectionFilter {
        public bool AllowElement(Element element) {
            var dimension = element as Autodesk.Revit.DB.Dimension;
            return dimension != null && dimension.DimensionType != null &&
                dimension.DimensionType.StyleType == DimensionStyleType.Linear;
        }
        public bool AllowReference(Reference reference, XYZ point) { return false; }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class LightingDimensionCommand : IExternalCommand {
        /// <summary>
        /// Per-user registry location holding the device defaults read by InitialValues and written
        /// by MirrorDevice.
        /// </summary>
        const string DeviceSettingsKey =
            @"Software\ZALNETRA\ZENTANOR\LightingDimensions";

        /// <summary>
        /// Compares the element's category id number with the built-in category's integer value; a
        /// null element or a null category gives false.
        /// </summary>
        internal static bool IsCategory(Element element, BuiltInCategory category) {
            return element != null && element.Category != null &&
                LightingGeometry.IdNumber(element.Category.Id) == (int)category;
        }

        /// <summary>
        /// Looks the type up by unique id and returns null when the id is empty, the element is
        /// missing or not a DimensionType, or its style is not linear.
        /// </summary>
        static DimensionType ResolveType(Document document, string uid) {
            if (string.IsNullOrEmpty(uid)) return null;
            var type = document.GetElement(uid) as DimensionType;
            return type == null || type.StyleType != DimensionStyleType.Linear ? null : type;
        }

        /// <summary>
        /// Returns the fallback when the key could not be opened; GetValue also returns the
        /// fallback for a missing value, and the result is converted to text with the invariant
        /// culture.
        /// </summary>
        static string Stored(RegistryKey key, string name, string fallback) {
            return key == null ? fallback : Convert.ToString(
                key.GetValue(name, fallback), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a number from the registry and returns the fallback on empty or unparsable text,
        /// NaN, infinity, or, when nonnegative is set, any negative value. Example: a stored "-5"
        /// for tolerance_mm gives 150, while "-5" for offset_mm gives -5.
        /// </summary>
        static double StoredDouble(RegistryKey key, string name,
            double fallback, bool nonnegative) {
            double value;
            if (!double.TryParse(Stored(key, name, ""), NumberStyles.Float,
                CultureInfo.InvariantCulture, out value) ||
                double.IsNaN(value) || double.IsInfinity(value) ||
                (nonnegative && value < 0.0)) return fallback;
            return value;
        }

        /// <summary>
        /// Chooses the starting values and dimension type. When the project already holds settings
        /// they are normalized and their stored type uid is resolved; in that branch currentType
        /// may be null because no further fallback is tried.
        /// </summary>
        static JObject InitialValues(Document document, JObject snapshot,
            List<DimensionType> types, DimensionType preselected,
            out DimensionType currentType) {
            if ((bool)snapshot["exists"]) {
                var stored = LightingSettings.Normalize(snapshot["settings"], true);
                currentType = ResolveType(document, (string)stored["dimension_type_uid"]);
                return stored;
            }

            // With no project settings, defaults are overlaid with registry values, and the type
            // falls back in order: selected dimension, registry uid, a unique name and family
            // match, the project's default linear type, then the first sorted type.
            var start = LightingSettings.Default();
            RegistryKey key = null;
            try {
                key = Registry.CurrentUser.OpenSubKey(DeviceSettingsKey);
            } catch { }
            try {
                start["offset_mm"] = StoredDouble(key, "offset_mm", 150.0, false);
                start["tolerance_mm"] = StoredDouble(key, "tolerance_mm", 150.0, true);
                currentType = preselected ??
                    ResolveType(document, Stored(key, "dimension_type_uid", ""));
                if (currentType == null) {
                    var name = Stored(key, "dimension_type_name", "");
                    var family = Stored(key, "dimension_type_family", "");
                    var matches = types.FindAll(
                        type => type.Name == name && type.FamilyName == family);
                    // A name and family pair only counts when exactly one type matches, so an
                    // ambiguous pair does not pick a type.
                    if (matches.Count == 1) currentType = matches[0];
                }
            } finally {
                if (key != null) key.Dispose();
            }
            if (currentType == null) {
                try {
                    var id = document.GetDefaultElementTypeId(
                        ElementTypeGroup.LinearDimensionType);
                    currentType = document.GetElement(id) as DimensionType;
                } catch { }
            }
            // Execute throws before calling this when the list is empty, so types[0] exists here.
            if (currentType == null) currentType = types[0];
            return start;
        }

        /// <summary>
        /// Copies the saved project settings and the project's unique id into the registry; returns
        /// null on success or a message for the caller to append to its status or diagnostics, so a
        /// registry failure never fails the save itself.
        /// </summary>
        static string MirrorDevice(JObject snapshot, Document document) {
            try {
                var settings = (JObject)snapshot["settings"];
                using (var key = Registry.CurrentUser.CreateSubKey(DeviceSettingsKey)) {
                    // The "R" round-trip format with the invariant culture lets StoredDouble parse
                    // the same value back regardless of the user's regional settings.
                    key.SetValue("offset_mm", ((double)settings["offset_mm"])
                        .ToString("R", CultureInfo.InvariantCulture));
                    key.SetValue("tolerance_mm", ((double)settings["tolerance_mm"])
                        .ToString("R", CultureInfo.InvariantCulture));
                    key.SetValue("dimension_type_uid", (string)settings["dimension_type_uid"]);
                    key.SetValue("dimension_type_name", (string)settings["dimension_type_name"]);
                    key.SetValue("dimension_type_family",
                        (string)settings["dimension_type_family"]);
                    key.SetValue("last_project_uid",
                        document.ProjectInformation.UniqueId);
                }
                return null;
            } catch (Exception exception) {
                return "Project settings were saved, but device defaults could not be updated: " +
                    exception.Message;
            }
        }

        /// <summary>
        /// Splits element ids into lighting fixtures and walls, adding each one once by id number,
        /// and reports the first linear dimension found as the preselected type.
        /// </summary>
        static void CollectSelection(Document document, IEnumerable<ElementId> ids,
            List<Element> lights, List<Wall> walls, out DimensionType preselectedType) {
            preselectedType = null;
            var lightIds = new HashSet<long>();
            var wallIds = new HashSet<long>();
            foreach (var id in ids) {
                var element = document.GetElement(id);
                if (element == null) continue;
                var dim = element as Autodesk.Revit.DB.Dimension;
                if (preselectedType == null && dim != null &&
                    dim.DimensionType.StyleType == DimensionStyleType.Linear)
                    preselectedType = dim.DimensionType;
                if (IsCategory(element, BuiltInCategory.OST_LightingFixtures) &&
                    lightIds.Add(LightingGeometry.IdNumber(id))) lights.Add(element);
                var wall = element as Wall;
                if (wall != null && wallIds.Add(LightingGeometry.IdNumber(id))) walls.Add(wall);
            }
        }

        /// <summary>
        /// Builds one JSON row per element with its unique id and a label of name plus numeric id,
        /// the shape passed to LightingSettings.AddExclusions.
        /// </summary>
        static JArray ExclusionAdditions(IEnumerable<Element> elements) {
            var result = new JArray();
            foreach (var element in elements)
                result.Add(new JObject {
                    {"uid", element.UniqueId},
                    {"label", element.Name + " | ID " +
                        LightingGeometry.IdNumber(element.Id)}});
            return result;
        }

        public Result Execute(ExternalCommandData data, ref string message,
            ElementSet elements) {
            var uiDocument = data.Application.ActiveUIDocument;
            if (uiDocument == null) return Result.Cancelled;
            var document = uiDocument.Document;
            // Holding Shift when the command starts skips the plan view check and the fixture and
            // wall selection requirement, and the flag is also passed to the settings form.
            var shiftMirror =
                (System.Windows.Forms.Control.ModifierKeys & Keys.Shift) == Keys.Shift;
            try {
                if (document.IsFamilyDocument)
                    throw new LightingSettingsException(
                        "Open a Revit project, not the Family Editor.");
                var view = document.ActiveView;
                if (!shiftMirror && (view.IsTemplate || !(view is ViewPlan)))
                    throw new LightingSettingsException(
                        "Activate a floor plan or reflected ceiling plan in a project.");
                // IsModifiable is true while a transaction is already open, so the command refuses
                // to start inside another edit as well as on a read-only document.
                if (document.IsReadOnly || document.IsModifiable)
                    throw new LightingSettingsException(
                        "The document must be editable. Finish any active edit command first.");

                // The snapshot carries the project settings and the revision that each later save
                // is made against.
                var snapshot = LightingProjectStore.Read(document, true);
                var lights = new List<Element>();
                var wallSelection = new List<Wall>();
                DimensionType selectedType;
                CollectSelection(document, uiDocument.Selection.GetElementIds(),
                    lights, wallSelection, out selectedType);
                // When the preselection lacks either fixtures or walls, both lists are rebuilt
                // from an interactive pick; the type found in the pick is discarded, so a
                // dimension in the original selection stays the preselected type.
                if (!shiftMirror && (lights.Count == 0 || wallSelection.Count == 0)) {
                    var picked = uiDocument.Selection.PickObjects(ObjectType.Element,
                        new LightingAndWallFilter(),
                        "Select lighting fixtures and target walls, then Finish");
                    var pickedIds = new List<ElementId>();
                    foreach (var reference in picked) pickedIds.Add(reference.ElementId);
                    lights.Clear();
                    wallSelection.Clear();
                    DimensionType ignoredType;
                    CollectSelection(document, pickedIds, lights, wallSelection, out ignoredType);
                }
                if (!shiftMirror && (lights.Count == 0 || wallSelection.Count == 0))
                    throw new LightingSettingsException(
                        "Select at least one Lighting Fixture and one Wall. Only selected local-model elements are used.");

                var dimensionTypes = new List<DimensionType>();
                foreach (DimensionType type in new FilteredElementCollector(document)
                    .OfClass(typeof(DimensionType))) {
                    if (type.StyleType == DimensionStyleType.Linear) dimensionTypes.Add(type);
                }
                // Sorting case-insensitively by "family | name" gives the dialog a stable order
                // and makes types[0] the fallback used by InitialValues.
                dimensionTypes.Sort(new Comparison<DimensionType>(
                    (a, b) => StringComparer.OrdinalIgnoreCase.Compare(
                        a.FamilyName + " | " + a.Name,
                        b.FamilyName + " | " + b.Name)));
                if (dimensionTypes.Count == 0)
                    throw new LightingSettingsException(
                        "This project has no linear dimension types.");

                DimensionType currentType;
                var values = InitialValues(document, snapshot, dimensionTypes,
                    selectedType, out currentType);
                var status = "";
                LightingSettingsAction action;
                // Every action except the final one updates values, type or status and uses
                // continue to reopen the dialog; any other action leaves the loop, and only Run
                // goes on past it.
                while (true) {
                    using (var form = new LightingSettingsForm(document, dimensionTypes,
                        currentType, values, snapshot, lights.Count, wallSelection,
                        view.Name, shiftMirror, status)) {
                        // Closing the dialog without OK cancels the whole command with nothing
                        // saved.
                        if (form.ShowDialog() != DialogResult.OK) return Result.Cancelled;
                        action = form.Action;
                        values = form.Values;
                        currentType = form.ChosenType;
                    }
                    if (action == LightingSettingsAction.PickType) {
                        try {
                            var reference = uiDocument.Selection.PickObject(ObjectType.Element,
                                new LightingDimensionTypeFilter(),
                                "Pick an existing linear dimension to copy its type");
                            var picked = document.GetElement(reference.ElementId) as
                                Autodesk.Revit.DB.Dimension;
                            if (picked != null) currentType = picked.DimensionType;
                        } catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                        continue;
                    }
                    if (action == LightingSettingsAction.AddTypes) {
                        // Existing exclusions are keyed by unique id with ordinal comparison, so
                        // wall types already excluded are not offered again.
                        var excluded = new HashSet<string>(StringComparer.Ordinal);
                        foreach (JToken row in (JArray)values["excluded_wall_types"])
                            excluded.Add((string)row["uid"]);
                        var choices = new List<WallType>();
                        foreach (WallType type in new FilteredElementCollector(document)
                            .OfClass(typeof(WallType)))
                            if (!excluded.Contains(type.UniqueId)) choices.Add(type);
                        choices.Sort(new Comparison<WallType>(
                            (a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name)));
                        if (choices.Count == 0) {
                            status = "All wall types are already excluded.";
                            continue;
                        }
                        using (var form = new LightingChoiceForm(choices)) {
                            if (form.ShowDialog() == DialogResult.OK) {
                                // Exclusions are only merged into the in-memory values here;
                                // nothing is written to the project until Save or Run.
                                values["excluded_wall_types"] = LightingSettings.AddExclusions(
                                    (JArray)values["excluded_wall_types"],
                                    ExclusionAdditions(form.Chosen.Cast<Element>()));
                                status = "Pending changes. Save Settings or Create Dimensions applies them.";
                            }
                        }
                        continue;
                    }
                    if (action == LightingSettingsAction.PickWalls) {
                        try {
                            var picked = uiDocument.Selection.PickObjects(ObjectType.Element,
                                new LightingWallFilter(),
                                "Pick walls to exclude, then Finish");
                            var wallsToExclude = new List<Element>();
                            foreach (var reference in picked) {
                                var element = document.GetElement(reference.ElementId);
                                if (element != null) wallsToExclude.Add(element);
                            }
                            values["excluded_walls"] = LightingSettings.AddExclusions(
                                (JArray)values["excluded_walls"],
                                ExclusionAdditions(wallsToExclude));
                            status = "Pending changes. Save Settings or Create Dimensions applies them.";
                        } catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                        continue;
                    }
                    if (action == LightingSettingsAction.Save) {
                        try {
                            // Saving against the snapshot's revision and then replacing the
                            // snapshot with the returned record means the next save in this loop
                            // compares against the newly saved revision.
                            var saved = LightingProjectStore.Save(document, values,
                                (string)snapshot["revision"]);
                            snapshot = saved.Record;
                            var mirror = MirrorDevice(snapshot, document);
                            status = saved.Changed ?
                                "Saved inside this project. Save or Sync the RVT for colleagues." :
                                "These settings are already saved in this project.";
                            if (mirror != null) status += " " + mirror;
                        } catch (LightingSettingsException exception) {
                            status = exception.Message;
                        }
                        continue;
                    }
                    break;
                }
                if (action != LightingSettingsAction.Run) return Result.Cancelled;

                // Re-read and re-save immediately before the action so the
                // created dimensions and their exact settings revision are
                // inseparable if the user edited another place meanwhile.
                var wallPartition = LightingWallExclusions.Partition(
                    document, wallSelection, values);
                LightingSaveResult finalSave = null;
                LightingRunResult result;
                // Grouping the settings save and the dimension run means they either both commit
                // as one undo entry through Assimilate or both roll back.
                using (var settingsGroup = new TransactionGroup(document,
                    "ZENTANOR | Lighting Dimensions and Settings")) {
                    if (settingsGroup.Start() != TransactionStatus.Started)
                        throw new LightingSettingsException(
                            "Could not start the Lighting Dimensions operation.");
                    try {
                        finalSave = LightingProjectStore.Save(document, values,
                            (string)snapshot["revision"]);
                        // The last argument is true when every selected wall was excluded, telling
                        // the run there are no eligible walls.
                        result = LightingRun.Execute(document, view, lights,
                            wallPartition.Eligible.Cast<Element>(), currentType,
                            (double)values["tolerance_mm"], (double)values["offset_mm"],
                            wallPartition.Eligible.Count == 0);
                        if (result.Committed) {
                            if (settingsGroup.Assimilate() != TransactionStatus.Committed)
                                throw new LightingSettingsException(
                                    "Revit could not commit the dimensions/settings group.");
                        } else {
                            // Rolling back the group also undoes the settings save made just
                            // above, so the stored settings match the dimensions that exist.
                            settingsGroup.RollBack();
                            result.Diagnostics.Add("The associated settings change was rolled back with this run.");
                        }
                    } catch {
                        // Any exception rolls back a still-open group before rethrowing, so no
                        // partial save or partial set of dimensions is left behind.
                        if (settingsGroup.GetStatus() == TransactionStatus.Started)
                            settingsGroup.RollBack();
                        throw;
                    }
                }
                // Do this only once the run and the enclosing settings
                // transaction are both committed; a failed dimension run must
                // leave Revit, the RVT and the Windows defaults unchanged.
                if (result.Committed && finalSave != null) {
                    var mirror = MirrorDevice(finalSave.Record, document);
                    if (mirror != null) result.Diagnostics.Add(mirror);
                    result.Diagnostics.Add("Settings are stored inside this RVT. Save or Sync is still required for other users.");
                }
                // Example: with 5 walls selected and 2 excluded this reports "2 of 5 selected
                // wall(s) skipped".
                result.Diagnostics.Add("Wall exclusions: " + wallPartition.Excluded.Count +
                    " of " + wallSelection.Count +
                    " selected wall(s) skipped before nearest-face selection.");
                result.Diagnostics.Add("Previously placed dimensions referencing excluded walls are not deleted automatically.");
                // The report is written and the result form is shown whether or not the run
                // committed, so failures are still reported with their diagnostics.
                var report = LightingReport.Save(result, view, lights.Count,
                    wallPartition.Eligible.Count, wallPartition.Excluded);
                using (var form = new LightingResultForm(uiDocument, result, view,
                    lights.Count, wallPartition.Eligible.Count, report))
                    form.ShowDialog();
                // The command result reflects only whether the dimension run committed, not
                // whether the registry copy succeeded.
                return result.Committed ? Result.Succeeded : Result.Failed;
            } catch (Autodesk.Revit.Exceptions.OperationCanceledException) {
                return Result.Cancelled;
            } catch (Exception exception) {
                ZalnetraUi.ShowMessage(null,
                    "Lighting Dimensions | 1.0.3",
                    "Lighting Dimensions", exception.Message,
                    MessageBoxIcon.Error);
                return Result.Failed;
            }
        }
    }

    /// <summary>
    /// Holds three text values with no behaviour of its own; each field keeps whatever the code
    /// creating the instance assigns.
    /// </summary>
    internal sealed class LightingIssue {
        internal string Element;
        internal string Axis;
        internal string Reason;
    }
}
