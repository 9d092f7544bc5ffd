/*
 * Records one view's visibility for each workset, switches that view to show only chosen worksets,
 * and puts the recorded values back. Capture builds the snapshot and a VisibilityPlan from it.
 * Isolate and Restore each check that the same view and workset list are present, then pass the
 * target values to ApplyVisibility, which writes them inside a transaction group and reads them
 * back. After an isolate, the applied field makes later calls refuse to run if the view now
 * matches neither the snapshot nor the isolated state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Zalnetra.JalveLio.WorksetControl
{
    /// <summary>Temporary view-only workset visibility snapshot and restore.</summary>
    internal sealed class ViewIsolation
    {
        private readonly Document document; private readonly string viewUniqueId;
        private readonly Dictionary<int, WorksetVisibility> before; private readonly VisibilityPlan<WorksetVisibility> plan;
        /// <summary>
        /// Null until the first successful Isolate; after that, the exact map last written, which
        /// VerifyAppliedUnchanged compares against.
        /// </summary>
        private Dictionary<int, WorksetVisibility> applied;
        private ViewIsolation(Document doc, View view, Dictionary<int, WorksetVisibility> values)
        { document = doc; viewUniqueId = view.UniqueId; before = values; plan = new VisibilityPlan<WorksetVisibility>(values); }

        internal static ViewIsolation Capture(Document doc, View view, IList<Workset> worksets)
        {
            Validate(doc, view);
            var values = new Dictionary<int, WorksetVisibility>();
            // Add throws on a duplicate workset id, so the snapshot holds each id once.
            foreach (Workset w in worksets) values.Add(w.Id.IntegerValue, view.GetWorksetVisibility(w.Id));
            return new ViewIsolation(doc, view, values);
        }
        internal void Isolate(View view, IList<Workset> current, ISet<int> chosen)
        {
            Verify(view);
            if (chosen == null || chosen.Count == 0) throw new InvalidOperationException("Choose at least one workset.");
            if (!chosen.All(before.ContainsKey)) throw new InvalidOperationException("A selected workset is missing from the original snapshot.");
            // With equal counts and every current id in the snapshot, the two id sets match
            // exactly.
            if (current.Count != before.Count || current.Any(w => !before.ContainsKey(w.Id.IntegerValue)))
                throw new InvalidOperationException("Workset list changed since isolation snapshot.");
            VerifyAppliedUnchanged(view, current);
            // Example: snapshot {1: Visible, 2: Hidden, 3: UseGlobalSetting} with chosen {3} gives
            // {1: Hidden, 2: Hidden, 3: Visible}. This becomes applied only if ApplyVisibility
            // returns without throwing.
            var desired = new Dictionary<int, WorksetVisibility>(plan.Isolate(chosen, WorksetVisibility.Visible, WorksetVisibility.Hidden));
            ApplyVisibility(view, current, desired, "isolate worksets in active view");
            applied = desired;
        }
        internal void Restore(View view, IList<Workset> current)
        {
            Verify(view);
            if (current.Count != before.Count || current.Any(w => !before.ContainsKey(w.Id.IntegerValue)))
                throw new InvalidOperationException("Workset list changed; original visibility cannot be restored safely.");
            VerifyAppliedUnchanged(view, current);
            // If the view already shows the snapshot values, no transaction group is opened.
            if (current.All(w => view.GetWorksetVisibility(w.Id) == before[w.Id.IntegerValue])) return;
            ApplyVisibility(view, current, plan.Restore(), "restore workset visibility");
        }

        private void ApplyVisibility(View view, IList<Workset> current, IDictionary<int, WorksetVisibility> desired, string label)
        {
            // Recorded before writing, so the later check can confirm that the temporary
            // hide/isolate mode did not change as a side effect.
            bool tempState = view.IsTemporaryHideIsolateActive();
            using (var group = new TransactionGroup(document, "Workset Control: " + label))
            {
                if (group.Start() != TransactionStatus.Started) throw new InvalidOperationException("Could not start view transaction group.");
                try
                {
                    using (var t = new Transaction(document, "Set active-view workset overrides"))
                    {
                        if (t.Start() != TransactionStatus.Started) throw new InvalidOperationException("Could not start view transaction.");
                        try
                        {
                            foreach (var w in current) view.SetWorksetVisibility(w.Id, desired[w.Id.IntegerValue]);
                            if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("View override transaction did not commit.");
                        }
                        catch { if (t.GetStatus() == TransactionStatus.Started && t.RollBack() != TransactionStatus.RolledBack) throw new InvalidOperationException("View transaction rollback could not be verified."); throw; }
                    }
                    // The read-back runs after the inner commit but still inside the group. A
                    // mismatch throws into the outer catch, which rolls back the group and with it
                    // the committed transaction.
                    if (view.IsTemporaryHideIsolateActive() != tempState || current.Any(w => view.GetWorksetVisibility(w.Id) != desired[w.Id.IntegerValue])) throw new InvalidOperationException("View overrides or temporary state did not verify; changes were rolled back.");
                    if (group.Assimilate() != TransactionStatus.Committed) throw new InvalidOperationException("View visibility group did not commit.");
                }
                catch { if (group.GetStatus() == TransactionStatus.Started && group.RollBack() != TransactionStatus.RolledBack) throw new InvalidOperationException("View group rollback could not be verified; inspect view state."); throw; }
            }
        }
        private void Verify(View view) { Validate(document, view); if (!string.Equals(view.UniqueId, viewUniqueId, StringComparison.Ordinal)) throw new InvalidOperationException("Return to the originating view before changing its workset visibility."); }
        /// <summary>
        /// Example: after isolating {3}, a view reading 2: Visible matches neither the snapshot nor
        /// applied, so this throws. A view reading exactly the snapshot values lets the call
        /// proceed.
        /// </summary>
        private void VerifyAppliedUnchanged(View view, IList<Workset> current)
        {
if (applied == null) return; if (current.All(w => view.GetWorksetVisibility(w.Id) == before[w.Id.IntegerValue])) return; if (current.Any(w => view.GetWorksetVisibility(w.Id) != applied[w.Id.IntegerValue])) throw new InvalidOperationException("Workset visibility changed after isolation. Undo or review that change before restore."); }
        private static void Validate(Document doc, View view)
        {
            if (doc == null || !doc.IsValidObject || view == null || !view.IsValidObject || !object.Equals(view.Document, doc)) throw new InvalidOperationException("Originating document or view is unavailable.");
            // IsModifiable is true while a transaction is open, and ApplyVisibility must start its
            // own.
            if (!doc.IsWorkshared || doc.IsReadOnly || doc.IsModifiable || view.IsTemplate) throw new InvalidOperationException("The active view does not permit this workset visibility change.");
            // A template that lists the worksets visibility parameter and does not mark it
            // non-controlled owns that setting, so the view is refused.
            if (view.ViewTemplateId != ElementId.InvalidElementId) { View template = doc.GetElement(view.ViewTemplateId) as View; if (template == null) throw new InvalidOperationException("Assigned view template is unavailable."); var visibility = new ElementId(BuiltInParameter.VIS_GRAPHICS_WORKSETS); if (template.GetTemplateParameterIds().Contains(visibility) && !template.GetNonControlledTemplateParameterIds().Contains(visibility)) throw new InvalidOperationException("Assigned view template controls workset visibility."); }
        }
    }
}
