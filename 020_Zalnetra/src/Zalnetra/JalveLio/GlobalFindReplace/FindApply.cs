/*
 * Applies previewed rename rows to a Revit document in small batches. Each batch is a transaction
 * group holding one transaction, and each row runs in its own subtransaction. The constructor
 * keeps only rows that can be checked and queues family type renames last. Callers invoke Step
 * repeatedly until it returns true. Before renaming, each row's current name is checked against
 * its preview value, and afterwards the new name is read back; rows that fail are marked and
 * counted while the batch carries on. After commit every staged row is read back again, and any
 * exception then rolls the whole group back, marks its rows failed and rethrows.
 */
using Autodesk.Revit.DB;
namespace Zalnetra.JalveLio.GlobalFindReplace;
using System; using System.Collections.Generic; using System.Diagnostics; using System.Linq;
sealed class FindApply
{
    readonly Document document; readonly Queue<FindRow> queue; readonly Action<string>? report; readonly Action<string>? trace;
    internal int Applied, Failed, Processed; internal int Total { get; private set; }
    /// <summary>
    /// Rows with CanCheck false are dropped. OrderBy is stable, so family type rows move to the end
    /// while other rows keep their input order. Total is fixed here.
    /// </summary>
    internal FindApply(Document doc, IEnumerable<FindRow> rows, Action<string>? progress = null, Action<string>? diagnostic = null)
    { document=doc; report=progress; trace=diagnostic; var actions=rows.Where(r=>r.CanCheck).OrderBy(r=>r.Target==FindTarget.FamilyTypeName ? 1 : 0).ToList(); queue=new Queue<FindRow>(actions); Total=queue.Count; }
    void Report(string value)=>report?.Invoke(value);
    void Trace(string value)=>trace?.Invoke(value);
    internal bool Step()
    {
        // An empty queue reports completion without touching the document, so calls after
        // finishing do nothing.
        if(queue.Count==0) return true;
        // The document must be writable with no transaction open, because this method opens its
        // own group and transaction.
        if(document.IsReadOnly || document.IsModifiable) throw new InvalidOperationException("An idle writable document is required.");
        var batch=new List<FindRow>(); var clock=Stopwatch.StartNew(); Trace("batch-begin processed="+Processed+" total="+Total);
        // The group lets the read-back check below undo a transaction that has already committed.
        // Assimilate then merges the batch into one undo entry.
        using var group=new TransactionGroup(document,"Global Find & Replace batch"); if(group.Start()!=TransactionStatus.Started) throw new InvalidOperationException("Could not start replacement batch group.");
        try
        {
            using(var t=new Transaction(document,"Global Find & Replace"))
            {
            if(t.Start()!=TransactionStatus.Started) throw new InvalidOperationException("Could not start replacement batch.");
            var failures=new FindReplaceFailures(); var options=t.GetFailureHandlingOptions().SetFailuresPreprocessor(failures).SetClearAfterRollback(true).SetForcedModalHandling(true); t.SetFailureHandlingOptions(options);
            var budget=Stopwatch.StartNew(); int batchRows=0;
            // A batch takes at most 16 rows and always at least one, and it stops once 100 ms have
            // passed. For example, at 40 ms per row, rows run at 0, 40 and 80 ms, and the check at
            // 120 ms ends the batch after three rows.
            while(queue.Count>0 && batchRows<16 && (batchRows==0 || budget.ElapsedMilliseconds<100))
            {
                // batchRows is counted before the break check. A family type row is only started
                // while no row in this batch has succeeded, so a family type rename never commits
                // together with another successful row.
                batchRows++; if(batch.Count>0 && queue.Peek().Target==FindTarget.FamilyTypeName) break; var row=queue.Dequeue(); Processed++; Report("Renaming "+Processed+" / "+Total+" | "+row.Category); var rowClock=Stopwatch.StartNew(); Trace("row-begin target="+row.Target+" id="+row.ElementId);
                // The per-row subtransaction lets a failing row be undone without discarding
                // earlier rows in the same transaction.
                using var sub=new SubTransaction(document);
                try
                {
                    if(sub.Start()!=TransactionStatus.Started) throw new InvalidOperationException("Could not start replacement.");
                    Apply(document,row); if(sub.Commit()!=TransactionStatus.Committed) throw new InvalidOperationException("Replacement did not commit."); batch.Add(row);
                }
                catch(Exception e)
                {
                    // The subtransaction is rolled back only if it is still open. An unconfirmed
                    // rollback escapes to the outer catch, which rolls back the whole group.
                    if(sub.GetStatus()==TransactionStatus.Started && sub.RollBack()!=TransactionStatus.RolledBack) throw new InvalidOperationException("Replacement rollback could not be confirmed.");
                    row.Status="Failed"; row.Reason=e.Message; Failed++;
                }
                finally { Trace("row-end elapsedMs="+rowClock.ElapsedMilliseconds); }
            }
            // If every row failed, the transaction and the group are both rolled back, and the
            // result still reports whether the queue is drained.
            if(batch.Count==0)
            {
                if(t.RollBack()!=TransactionStatus.RolledBack) throw new InvalidOperationException("Empty batch rollback could not be confirmed.");
                if(group.RollBack()!=TransactionStatus.RolledBack) throw new InvalidOperationException("Batch group rollback could not be confirmed.");
                return queue.Count==0;
            }
            Report("Committing "+batch.Count+" names | "+Processed+" / "+Total);
            // Commit runs the failure preprocessor. Any failure message makes it roll back, and
            // the collected descriptions are added to the exception text.
            var commitClock=Stopwatch.StartNew(); Trace("commit-begin rows="+batch.Count); if(t.Commit()!=TransactionStatus.Committed) throw new InvalidOperationException("Replacement batch rolled back. "+failures.Reason); Trace("commit-end elapsedMs="+commitClock.ElapsedMilliseconds);
            }
            // Family types are looked up by their proposed name here. A mismatch throws, and the
            // catch below undoes the committed transaction by rolling back the group.
            foreach(var row in batch) if(Current(document,row,true)!=row.Proposed) throw new InvalidOperationException("Post-commit value differs from preview; this batch will roll back.");
            Trace("group-commit-begin");
            if(group.Assimilate()!=TransactionStatus.Committed) throw new InvalidOperationException("Replacement batch group did not commit.");
            Trace("batch-end elapsedMs="+clock.ElapsedMilliseconds);
            // Rows become Applied only after the group merges, so no row is marked applied for a
            // change that was rolled back.
            foreach(var row in batch) { row.Status="Applied"; Applied++; }
        }
        catch(Exception e)
        {
            // If the group rollback itself fails, a wrapping exception replaces the original one.
            if(group.GetStatus()==TransactionStatus.Started && group.RollBack()!=TransactionStatus.RolledBack) throw new InvalidOperationException("CRITICAL: batch rollback could not be confirmed.",e);
            // Rows that failed on their own were already counted and never entered batch, so they
            // are not counted twice.
            foreach(var row in batch) { row.Status="Failed"; row.Reason="Batch rolled back: "+e.Message; Failed++; }
            // Rows taken in this step stay dequeued, so a later Step continues with the remaining
            // rows.
            throw;
        }
        return queue.Count==0;
    }
    /// <summary>
    /// For family types, UniqueId holds the type name, so the lookup uses the old name before a
    /// rename and Proposed after it. Single throws unless exactly one type matches. The checked
    /// cast throws when a workset id does not fit in an int.
    /// </summary>
    static string Current(Document doc,FindRow row,bool after)
    {
        if(row.Target==FindTarget.LightGroupName) return LightGroupName(doc,row,null);
        if(row.Target==FindTarget.CategoryName) return Category.GetCategory(doc,FindApi.Id(row.ElementId)).Name;
        if(row.Target==FindTarget.WorksetName) return doc.GetWorksetTable().GetWorkset(new WorksetId(checked((int)row.ElementId))).Name;
        if(row.Target==FindTarget.FamilyTypeName) return doc.FamilyManager.Types.Cast<FamilyType>().Single(t=>t.Name==(after ? row.Proposed : row.UniqueId)).Name;
        return Resolve(doc,row).Name;
    }
    /// <summary>
    /// The comparison is ordinal, so a change of case alone counts as a changed name.
    /// </summary>
    static void Same(string current,FindRow row) { if(!string.Equals(current,row.Old,StringComparison.Ordinal)) throw new InvalidOperationException("Source name changed after preview. Search again."); }
    /// <summary>
    /// The numeric id must also match, so a unique id that now resolves to an element with another
    /// id is rejected.
    /// </summary>
    static Element Resolve(Document doc,FindRow row) { var e=doc.GetElement(row.UniqueId); if(e==null || FindApi.Number(e.Id)!=row.ElementId) throw new InvalidOperationException("Original object is missing or changed."); return e; }
    /// <summary>
    /// Any throw here leaves partial changes for the caller's subtransaction to roll back. The
    /// final read-back catches names that Revit altered or did not keep.
    /// </summary>
    internal static void Apply(Document doc,FindRow row)
    {
        if(!row.Editable || !Enum.IsDefined(typeof(FindTarget),row.Target)) throw new InvalidOperationException("This result has no supported rename route.");
        if(string.IsNullOrWhiteSpace(row.Proposed)) throw new InvalidOperationException("Revit names cannot be empty.");
        Same(Current(doc,row,false),row);
        if(row.Target==FindTarget.LightGroupName) LightGroupName(doc,row,row.Proposed);
        else if(row.Target==FindTarget.WorksetName)
        {
            var id=new WorksetId(checked((int)row.ElementId)); var w=doc.GetWorksetTable().GetWorkset(id);
            if(w==null || w.Kind!=WorksetKind.UserWorkset) throw new InvalidOperationException("User workset required.");
            WorksetTable.RenameWorkset(doc,id,row.Proposed);
        }
        else if(row.Target==FindTarget.CategoryName)
        {
            // Only subcategories qualify: the category must have a parent and a positive id, and
            // its element must not be a GraphicsStyle.
            var category=Category.GetCategory(doc,FindApi.Id(row.ElementId)); var source=Resolve(doc,row); if(category==null || category.Parent==null || row.ElementId<=0 || source is GraphicsStyle) throw new InvalidOperationException("Custom subcategory required.");
            // Walks up to the top-level category. A top id of zero or more is rejected with the
            // imported-categories message.
            Category? top=category; while(top.Parent!=null) top=top.Parent; if(FindApi.Number(top.Id)>=0) throw new InvalidOperationException("Imported categories cannot be renamed.");
            Same(source.Name,row); source.Name=row.Proposed;
        }
        else if(row.Target==FindTarget.FamilyTypeName)
        {
            // The target type is made current only for the rename. The previous current type is
            // restored in finally, even if renaming throws.
            if(!doc.IsFamilyDocument) throw new InvalidOperationException("Family document required."); var fm=doc.FamilyManager; var current=fm.CurrentType ?? throw new InvalidOperationException("A current family type is required."); var type=fm.Types.Cast<FamilyType>().Single(t=>t.Name==row.UniqueId);
            try { fm.CurrentType=type; fm.RenameCurrentType(row.Proposed); }
            finally { fm.CurrentType=current; }
        }
        else
        {
            // Describe re-derives the target kind from the element, and the row is refused if that
            // kind no longer matches.
            var element=Resolve(doc,row); var current=FindApi.Describe(element); if(current==null || current.Target!=row.Target) throw new InvalidOperationException("This name is no longer editable.");
            switch(row.Target)
            {
                case FindTarget.ElementName: element.Name=row.Proposed; break;
                case FindTarget.ScopeBoxName: if(!element.get_Parameter(BuiltInParameter.VOLUME_OF_INTEREST_NAME).Set(row.Proposed)) throw new InvalidOperationException("Scope box name was not retained."); break;
                case FindTarget.DirectShapeName: ((DirectShape)element).SetName(row.Proposed); break;
                case FindTarget.AnalysisStyleName: ((Autodesk.Revit.DB.Analysis.AnalysisDisplayStyle)element).SetName(row.Proposed); break;
                case FindTarget.FillPatternName: case FindTarget.LinePatternName: element.Name=row.Proposed; break;
                case FindTarget.PrintSettingName: RenamePrintSetting(doc,(PrintSetting)element,row.Proposed); break;
                case FindTarget.PrintSetName: RenamePrintSet(doc,(ViewSheetSet)element,row.Proposed); break;
                default: throw new InvalidOperationException("Unsupported name target.");
            }
        }
        if(Current(doc,row,true)!=row.Proposed) throw new InvalidOperationException("Revit did not retain the requested name.");
    }
    /// <summary>
    /// The print setting is made current for the rename. The original current setting is restored
    /// whether Rename succeeds or throws, and the manager is disposed on exit.
    /// </summary>
    static void RenamePrintSetting(Document doc,PrintSetting setting,string name)
    { using var manager=doc.PrintManager; var setup=manager.PrintSetup; var original=setup.CurrentPrintSetting; try { setup.CurrentPrintSetting=setting; if(!setup.Rename(name)) throw new InvalidOperationException("Print setting rename failed."); } finally { setup.CurrentPrintSetting=original; } }
    /// <summary>
    /// With a null replacement the method only reads the name. Otherwise it checks the old name and
    /// then sets the new one. Every group returned is disposed in finally, after the name has been
    /// read.
    /// </summary>
    static string LightGroupName(Document doc,FindRow row,string? replacement)
    {
        using var manager=Autodesk.Revit.DB.Lighting.LightGroupManager.GetLightGroupManager(doc); var groups=manager.GetGroups();
        try { var group=groups.SingleOrDefault(g=>FindApi.Number(g.Id)==row.ElementId); if(group==null || !group.IsValidObject) throw new InvalidOperationException("Light group is missing."); if(replacement!=null) { Same(group.Name,row); group.Name=replacement; } return group.Name; }
        finally { foreach(var group in groups) group.Dispose(); }
    }
    /// <summary>
    /// The print range is set to Select before the current view/sheet set is swapped. The nested
    /// finally blocks restore the current set first and then the original range.
    /// </summary>
    static void RenamePrintSet(Document doc,ViewSheetSet set,string name)
    { using var manager=doc.PrintManager; var range=manager.PrintRange; try { manager.PrintRange=PrintRange.Select; var settings=manager.ViewSheetSetting; var original=settings.CurrentViewSheetSet; try { settings.CurrentViewSheetSet=set; if(!settings.Rename(name)) throw new InvalidOperationException("View / sheet set rename failed."); } finally { settings.CurrentViewSheetSet=original; } } finally { manager.PrintRange=range; } }
}
