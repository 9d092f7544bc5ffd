/*
 * Captures a view's per-workset visibility, then switches that same view between an isolated
 * state, where only the chosen worksets are visible, and the captured state. Capture records the
 * snapshot, which also seeds a VisibilityPlan that computes both target maps. Before writing,
 * Isolate and Restore each recheck the document, the view identity and the workset list, and
 * refuse if visibility was edited by hand since the last isolation. ApplyVisibility then writes
 * the map inside a transaction group and verifies it before committing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Zalnetra.JalveLio.WorksetControl {
    internal sealed class ViewIsolation {
        /// <summary>
        /// before is the snapshot keyed by workset id integer; the view is kept only by UniqueId so
        /// later calls can confirm the caller passes the same view.
        /// </summary>
        private readonly Document document; private readonly string viewUniqueId; private readonly Dictionary<int,WorksetVisibility> before;
        private readonly VisibilityPlan<WorksetVisibility> plan;
        /// <summary>
        /// Stays null until an Isolate succeeds, then holds the map last written so manual edits
        /// made afterwards can be detected.
        /// </summary>
        private Dictionary<int,WorksetVisibility> applied;

        private ViewIsolation(Document doc, View view, Dictionary<int,WorksetVisibility> values){ document=doc; viewUniqueId=view.UniqueId; before=values; plan=new VisibilityPlan<WorksetVisibility>(values); }
        internal static ViewIsolation Capture(Document doc, View view, IList<Workset> worksets){
            Validate(doc,view); var values=new Dictionary<int,WorksetVisibility>();
            // Dictionary.Add throws if two worksets share an id, so the snapshot never silently
            // drops one.
            foreach(var w in worksets) values.Add(w.Id.IntegerValue,view.GetWorksetVisibility(w.Id));
            return new ViewIsolation(doc,view,values);
        }
        internal void Isolate(View view,IList<Workset> current,ISet<int> chosen){ Verify(view); if(chosen==null||chosen.Count==0) throw new InvalidOperationException("Choose at least one workset.");
            if(!chosen.All(id=>before.ContainsKey(id))) throw new InvalidOperationException("A selected workset is missing from the original snapshot.");
            // Equal counts plus every current id present in the snapshot means the two id sets
            // match, which the desired[...] lookups in ApplyVisibility depend on.
            if(current.Count!=before.Count||current.Any(w=>!before.ContainsKey(w.Id.IntegerValue))) throw new InvalidOperationException("Workset list changed since isolation snapshot.");
            VerifyAppliedUnchanged(view,current);
            // applied is updated only after ApplyVisibility returns, so a failed write leaves the
            // earlier applied map in place.
            var desired=new Dictionary<int,WorksetVisibility>(plan.Isolate(chosen,WorksetVisibility.Visible,WorksetVisibility.Hidden)); ApplyVisibility(view,current,desired,"isolate worksets in active view"); applied=desired; }
        /// <summary>
        /// If every workset already matches the snapshot, nothing is written and no undo step is
        /// created.
        /// </summary>
        internal void Restore(View view,IList<Workset> current){ Verify(view); if(current.Count!=before.Count||current.Any(w=>!before.ContainsKey(w.Id.IntegerValue))) throw new InvalidOperationException("Workset list changed; original visibility cannot be restored safely."); VerifyAppliedUnchanged(view,current); if(current.All(w=>view.GetWorksetVisibility(w.Id)==before[w.Id.IntegerValue])) return; ApplyVisibility(view,current,plan.Restore(),"restore workset visibility"); }
        /// <summary>
        /// The temporary hide/isolate state is recorded first so the check after the write can tell
        /// whether the change disturbed it.
        /// </summary>
        private void ApplyVisibility(View view,IList<Workset> current,IDictionary<int,WorksetVisibility> desired,string label){ var oldTemp=view.IsTemporaryHideIsolateActive();
            using(var group=new TransactionGroup(document,"Workset Control: "+label)){ if(group.Start()!=TransactionStatus.Started) throw new InvalidOperationException("Could not start view transaction group."); try{
            using(var t=new Transaction(document,"Set active-view workset overrides")){
                if(t.Start()!=TransactionStatus.Started) throw new InvalidOperationException("Could not start view transaction.");
                try{ foreach(var w in current) view.SetWorksetVisibility(w.Id,desired[w.Id.IntegerValue]); if(t.Commit()!=TransactionStatus.Committed) throw new InvalidOperationException("View override transaction did not commit."); }
                catch{ if(t.GetStatus()==TransactionStatus.Started && t.RollBack()!=TransactionStatus.RolledBack) throw new InvalidOperationException("View transaction rollback could not be verified."); throw; } }
            // This check runs after the inner transaction committed but before the group is
            // assimilated, so throwing here lets the outer catch roll the whole group back and
            // undo the write.
            if(view.IsTemporaryHideIsolateActive()!=oldTemp||current.Any(w=>view.GetWorksetVisibility(w.Id)!=desired[w.Id.IntegerValue])) throw new InvalidOperationException("View overrides or temporary state did not verify; changes were rolled back.");
            // Assimilate merges the group into a single undo step named from label.
            if(group.Assimilate()!=TransactionStatus.Committed) throw new InvalidOperationException("View visibility group did not commit.");
            }catch{ if(group.GetStatus()==TransactionStatus.Started && group.RollBack()!=TransactionStatus.RolledBack) throw new InvalidOperationException("View group rollback could not be verified; inspect view state."); throw; }}
        }
        private void Verify(View view){ Validate(document,view); if(!string.Equals(view.UniqueId,viewUniqueId,StringComparison.Ordinal)) throw new InvalidOperationException("Return to the originating view before changing its workset visibility."); }
        /// <summary>
        /// Passes when nothing was isolated yet or the view still matches the snapshot; otherwise
        /// every workset must still show exactly what the last Isolate set.
        /// </summary>
        private void VerifyAppliedUnchanged(View view,IList<Workset> current){ if(applied==null || current.All(w=>view.GetWorksetVisibility(w.Id)==before[w.Id.IntegerValue])) return; foreach(var w in current) if(view.GetWorksetVisibility(w.Id)!=applied[w.Id.IntegerValue]) throw new InvalidOperationException("Workset visibility changed after isolation. Undo or review that change before restore."); }
        private static void Validate(Document doc,View view){
            if(doc==null||!doc.IsValidObject||view==null||!view.IsValidObject||!Equals(view.Document,doc)) throw new InvalidOperationException("Originating document or view is unavailable.");
            // IsModifiable is true when a transaction is already open, and that case is rejected
            // because ApplyVisibility starts its own transaction group.
            if(!doc.IsWorkshared||doc.IsReadOnly||doc.IsModifiable||view.IsTemplate) throw new InvalidOperationException("The active view does not permit this workset visibility change.");
            // A template that controls the parameter checked here is rejected, unless the template
            // lists that parameter as not controlled.
            if(view.ViewTemplateId!=ElementId.InvalidElementId){ var t=doc.GetElement(view.ViewTemplateId) as View; if(t==null) throw new InvalidOperationException("Assigned view template is unavailable."); var p=new ElementId((BuiltInParameter)(-1006968)); if(t.GetTemplateParameterIds().Contains(p)&&!t.GetNonControlledTemplateParameterIds().Contains(p)) throw new InvalidOperationException("Assigned view template controls workset visibility."); }
        }
    }
}
