/*
 * Runs a Revit parameter-modifier session in three steps: it collects eligible elements, previews
 * a formula against one shared numeric parameter, then writes the previewed values. Select fills
 * the shared element list, drops any earlier plan, and builds the parameter choices. Preview turns
 * that list plus a parameter key and formula into a plan of Change records and one display row per
 * element. Apply accepts only the plan built from the same key and formula and rechecks every
 * element against its previewed value before writing. It then writes each element in its own
 * transaction inside one transaction group, so a failing element is only skipped, while a later
 * conflict stops the whole group from committing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;

namespace Zalnetra.JalveLio.ParameterModifier
{
    internal sealed class ModifierSession
    {
        private readonly UIDocument ui;
        private readonly Document document;
        private readonly ModifierSettings settings;
        /// <summary>
        /// Null until a Preview succeeds; Select, the start of Preview and Apply all clear it, and
        /// planKey and planFormula record the inputs it was built from.
        /// </summary>
        private List<Change> plan;
        private string planKey;
        private string planFormula;
        private List<ElementId> selected = new List<ElementId>();

        internal ModifierSession(UIDocument uiDocument, ModifierSettings preferences)
        { ui = uiDocument; document = ui.Document; settings = preferences; }

        /// <summary>
        /// Both "initial" and "current" re-read the UI selection filtered by eligibility, "pick"
        /// and "area" prompt the user, and any other mode keeps the previous list; only the two
        /// prompting modes are stored in settings.
        /// </summary>
        internal ModifierContext Select(string mode)
        {
            if (mode == "initial")
                selected = ui.Selection.GetElementIds().Where(id => ParameterAccess.Eligible(document.GetElement(id))).ToList();
            // A cancelled prompt is swallowed before any assignment runs, so the previous
            // selection stays in place.
            try
            {
                if (mode == "current")
                    selected = ui.Selection.GetElementIds().Where(id => ParameterAccess.Eligible(document.GetElement(id))).ToList();
                else if (mode == "pick")
                {
                    selected = ui.Selection.PickObjects(ObjectType.Element, new NumericFilter(), "Select elements with editable numeric instance parameters, then Finish").Select(r => r.ElementId).Distinct().ToList();
                    settings.SelectionMode = mode;
                }
                else if (mode == "area")
                {
                    selected = ui.Selection.PickElementsByRectangle(new NumericFilter(), "Select elements with editable numeric instance parameters").Select(e => e.Id).Distinct().ToList();
                    settings.SelectionMode = mode;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }

            // The plan is dropped because the element list may have changed since it was
            // previewed.
            plan = null;
            var counts = new Dictionary<string, ParameterOption>(StringComparer.Ordinal);
            foreach (var id in selected)
            {
                foreach (var group in ParameterAccess.Enumerate(document.GetElement(id)).GroupBy(p => p.Key))
                {
                    // A key that appears more than once on the same element is ambiguous, so it is
                    // not counted for that element; Preview reports such elements as "Ambiguous
                    // parameter".
                    if (group.Count() != 1) continue;
                    var p = group.First();
                    if (p.Parameter.IsReadOnly || !p.Parameter.HasValue) continue;
                    ParameterOption item;
                    if (!counts.TryGetValue(p.Key, out item))
                    {
                        // TotalCount is the size of the whole selection, while ApplicableCount
                        // counts elements with a writable, valued parameter under this key; with 5
                        // elements selected and 3 having the key, the counts become 3 of 5.
                        item = new ParameterOption { Key = p.Key, Name = p.Name, UnitLabel = p.UnitLabel, TotalCount = selected.Count };
                        counts.Add(p.Key, item);
                    }
                    item.ApplicableCount++;
                }
            }
            // When different keys share a name and unit label, each name gets the text before the
            // key's first '|' appended, cut to 28 characters, so the entries can be told apart.
            // For example, key "abc|x" turns "Length" into "Length [abc]".
            foreach (var duplicate in counts.Values.GroupBy(p => p.Name + "|" + p.UnitLabel).Where(g => g.Count() > 1))
                foreach (var p in duplicate)
                {
                    var parameterId = p.Key.Split('|')[0];
                    p.Name = p.Name + " [" + (parameterId.Length > 28 ? parameterId.Substring(0, 28) : parameterId) + "]";
                }
            return new ModifierContext
            {
                SelectionSummary = selected.Count + " elements selected",
                Parameters = counts.Values.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(p => p.UnitLabel).ToList()
            };
        }

        /// <summary>
        /// Returns a row for every selected element, including failed ones, but only elements with
        /// a valid result enter the plan. Because Preview first clears the plan, an exception here
        /// leaves no plan to apply.
        /// </summary>
        internal List<ModifierRow> Preview(string key, string formula)
        {
            plan = null;
            if (selected.Count == 0) throw new InvalidOperationException("Select at least one eligible element.");
            if (string.IsNullOrEmpty(key)) throw new InvalidOperationException("Choose an editable numeric instance parameter.");
            var changes = new List<Change>();
            var rows = new List<ModifierRow>();
            foreach (var id in selected)
            {
                var element = document.GetElement(id);
                var row = new ModifierRow { ElementId = ParameterAccess.Id(id).ToString(CultureInfo.InvariantCulture), ElementName = element == null ? "Missing element" : element.Name, Before = "", After = "", Status = "" };
                rows.Add(row);
                var matches = ParameterAccess.Enumerate(element).Where(p => p.Key == key).ToList();
                if (matches.Count != 1) { row.Status = matches.Count == 0 ? "Parameter missing" : "Ambiguous parameter"; continue; }
                var p = matches[0];
                if (!p.Parameter.HasValue) { row.Status = "No existing value"; continue; }
                double value = p.Read();
                row.Before = p.Format(value);
                if (p.Parameter.IsReadOnly) { row.Status = "Read-only / driven parameter"; continue; }
                double result;
                // A new evaluator is built for each element, bound to that element's unit label,
                // and it receives the value converted out of internal units.
                using (var evaluator = new ModifierFormula(formula, p.UnitLabel))
                    result = evaluator.Evaluate(p.FromInternal(value));
                // Integer parameters reject results outside the int range and results further than
                // 1e-9 from a whole number; for example, 2.5 is rejected and 3.0000000001 is
                // accepted.
                if (p.Integer && (result < int.MinValue || result > int.MaxValue || Math.Abs(result - Math.Round(result)) > 0.000000001)) { row.Status = "Result must be a whole integer"; continue; }
                double after = p.ToInternal(result);
                // A non-finite result aborts the whole preview rather than only marking this row.
                if (double.IsNaN(after) || double.IsInfinity(after)) throw new InvalidOperationException("The formula result is outside the supported range.");
                row.After = p.Format(after);
                // Unchanged entries still join the plan; Apply counts them without writing.
                row.Status = value == after ? "Unchanged" : "Ready";
                changes.Add(new Change { Element = id, UniqueId = element.UniqueId, Key = key, Before = value, After = after, Integer = p.Integer, Row = row });
            }
            if (changes.Count == 0) throw new InvalidOperationException("No selected element has a writable matching parameter and a valid result.");
            planKey = key; planFormula = formula;
            // Settings are updated only after the preview has succeeded.
            plan = changes; settings.ParameterKey = key; settings.Formula = formula;
            return rows;
        }

        internal string Apply(string key, string formula)
        {
            if (plan == null || planKey != key || planFormula != formula)
                throw new InvalidOperationException("Preview the current selection and formula before applying.");
            // The plan is taken and cleared before any check, so every failure below requires a
            // fresh Preview.
            var changes = plan;
            plan = null;
            // A modifiable document means a transaction is already open, and this method must open
            // its own.
            if (document.IsReadOnly || document.IsModifiable)
                throw new InvalidOperationException("Finish the active Revit transaction before applying this modifier.");
            // This pass runs before any transaction is opened, so a deleted or replaced element
            // (checked by UniqueId) or any drifted value stops the run with nothing written.
            foreach (var change in changes)
            {
                var element = document.GetElement(change.Element);
                var matches = ParameterAccess.Enumerate(element).Where(p => p.Key == change.Key).ToList();
                if (element == null || element.UniqueId != change.UniqueId || matches.Count != 1 || matches[0].Parameter.IsReadOnly || !matches[0].Parameter.HasValue || matches[0].Read() != change.Before)
                    throw new InvalidOperationException("A preview value changed. Preview again; nothing was modified.");
            }
            int changed = 0; int unchanged = 0; var skipped = new List<string>(); var committed = new List<Change>();
            using (var group = new TransactionGroup(document, "CPT Parameter Modifier"))
            {
                if (group.Start() != TransactionStatus.Started) throw new InvalidOperationException("Revit could not start this operation.");
                foreach (var change in changes)
                {
                    // No-op entries skip the transaction but still join the final consistency
                    // check.
                    if (change.Before == change.After) { unchanged++; committed.Add(change); continue; }
                    var failures = new ModifierFailures();
                    using (var transaction = new Transaction(document, "Modify instance parameter"))
                    {
                        try
                        {
                            if (transaction.Start() != TransactionStatus.Started) throw new InvalidOperationException("Transaction could not start.");
                            // The preprocessor turns error-level failures into a rollback and
                            // keeps their text, which the commit check below reports.
                            transaction.SetFailureHandlingOptions(transaction.GetFailureHandlingOptions().SetFailuresPreprocessor(failures).SetClearAfterRollback(true));
                            var element = document.GetElement(change.Element);
                            var param = ParameterAccess.Enumerate(element).Single(p => p.Key == change.Key);
                            if (param.Read() != change.Before) throw new InvalidOperationException("Value changed after preview; preview this element again.");
                            // Integer parameters receive the rounded int; all other parameters
                            // receive the double unchanged.
                            bool accepted = change.Integer ? param.Parameter.Set((int)Math.Round(change.After)) : param.Parameter.Set(change.After);
                            if (!accepted) throw new InvalidOperationException("Revit refused the parameter value.");
                            // The document is regenerated before reading back, so the value
                            // checked is the one Revit actually keeps.
                            document.Regenerate();
                            double after = param.Read();
                            // The tolerance is the larger of 1e-10 and 1e-10 times the target; for
                            // example, a target of 5000 allows a difference of 5e-7.
                            if (Math.Abs(after - change.After) > Math.Max(1.0e-10, Math.Abs(change.After) * 1.0e-10))
                                throw new InvalidOperationException("Revit did not retain the requested value.");
                            if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException(failures.Message ?? "Revit rolled back this element.");
                            changed++; committed.Add(change);
                        }
                        catch (Exception ex)
                        {
                            // The failure is confined to this element: its transaction is rolled
                            // back if still open, the reason is recorded, and the loop continues.
                            if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
                            skipped.Add(change.Row.ElementId + ": " + ParameterModifierCommand.Detail(ex));
                        }
                    }
                }
                // Later writes can change values written earlier through dependencies, so every
                // committed or unchanged entry is checked again; a mismatch throws before
                // Assimilate, leaving the group uncommitted.
                foreach (var change in committed)
                {
                    var param = ParameterAccess.Enumerate(document.GetElement(change.Element)).Single(p => p.Key == change.Key);
                    if (Math.Abs(param.Read() - change.After) > Math.Max(1.0e-10, Math.Abs(change.After) * 1.0e-10))
                        throw new InvalidOperationException("A Revit dependency changed an earlier result. The operation was rolled back.");
                }
                // Assimilate merges the per-element transactions into a single operation under the
                // group's name.
                if (group.Assimilate() != TransactionStatus.Committed) throw new InvalidOperationException("Revit did not commit the operation.");
            }
            string refreshNote = "";
            // A failed refresh does not undo anything; it only adds a note to the result.
            try { ui.RefreshActiveView(); }
            catch { refreshNote = "\nValues were committed; the active view could not refresh immediately."; }
            // Elements that never entered the plan during Preview are counted as skipped. For
            // example, with 10 selected, 7 planned and 1 failing during writing, the message
            // reports 4 skipped.
            int unresolved = selected.Count - changes.Count;
            return changed + " changed; " + unchanged + " unchanged; " + (unresolved + skipped.Count) + " skipped.\n" + (skipped.Count == 0 ? "" : "\n" + string.Join("\n", skipped.ToArray())) + refreshNote;
        }

        /// <summary>
        /// Holds one planned write: the element, its UniqueId for detecting a replaced element, and
        /// the internal-unit values before and after.
        /// </summary>
        private sealed class Change
        { internal ElementId Element; internal string UniqueId; internal string Key; internal double Before, After; internal bool Integer; internal ModifierRow Row; }
        /// <summary>
        /// Restricts picking to eligible whole elements and rejects every sub-element reference.
        /// </summary>
        private sealed class NumericFilter : ISelectionFilter
        { public bool AllowElement(Element element) { return ParameterAccess.Eligible(element); } public bool AllowReference(Reference reference, XYZ position) { return false; } }
        /// <summary>
        /// Lets warnings through, and on any error-severity failure collects the descriptions and
        /// requests a rollback.
        /// </summary>
        private sealed class ModifierFailures : IFailuresPreprocessor
        { internal string Message; public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor) { var errors = accessor.GetFailureMessages().Where(m => m.GetSeverity() == FailureSeverity.Error).ToList(); if (errors.Count == 0) return FailureProcessingResult.Continue; Message = string.Join("; ", errors.Select(m => m.GetDescriptionText()).ToArray()); return FailureProcessingResult.ProceedWithRollBack; } }
    }
}
