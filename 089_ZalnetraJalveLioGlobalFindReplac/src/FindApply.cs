/*
 * Applies previewed renames to a Revit document in short, time-limited batches. The constructor
 * keeps only checkable rows, moves family type renames to the end and queues them. Each `Step`
 * call opens a transaction group and one transaction, then applies several rows, each inside its
 * own subtransaction, so one failing row is marked Failed without stopping the others. After
 * commit it re-reads every committed name and only then assimilates the group, so a mismatch still
 * undoes the whole batch. `Apply` checks that the live name still equals the previewed old name,
 * renames through the route for the row's target, and confirms Revit kept the new name.
 * `FindReplaceFailures` turns any failure message raised during commit into a rollback and keeps
 * the message text.
 */
using System;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Lighting;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Zalnetra.JalveLio.GlobalFindReplace
{
    internal sealed class FindApply
    {
        private readonly Document document;
        private readonly Queue<FindRow> queue;
        private readonly Action<string> report;
        private readonly Action<string> trace;
        /// <summary>
        /// Processed counts dequeued rows. Applied and Failed count final outcomes, and a row that
        /// is never dequeued is in neither.
        /// </summary>
        internal int Applied, Failed, Processed;
        internal int Total { get; private set; }
        internal FindApply(Document doc, IEnumerable<FindRow> rows,
            Action<string> progress = null, Action<string> diagnostic = null)
        {
            document = doc; report = progress; trace = diagnostic;
            // The sort key is 1 for family type rows and 0 for all others, so family types come
            // last. LINQ orderby is stable, so for example the input [Type A, Element B, Type C]
            // is queued as B, A, C.
            List<FindRow> ordered =
                (from r in rows where r.CanCheck orderby r.Target == FindTarget.FamilyTypeName ? 1 : 0 select r).ToList();
            queue = new Queue<FindRow>(ordered); Total = queue.Count;
        }
        void Report(string value) { if (report != null) report(value); }
        void Trace(string value) { if (trace != null) trace(value); }
        internal bool Step()
        {
            // Returns true when there is nothing left, which tells the caller the run is finished.
            if (queue.Count == 0) return true;
            // The document must be writable and not already inside a transaction, because `Step`
            // opens its own group and transaction.
            if (document.IsReadOnly || document.IsModifiable)
                throw new InvalidOperationException("An idle writable document is required.");
            List<FindRow> committed = new List<FindRow>();
            Stopwatch watch = Stopwatch.StartNew();
            Trace("batch-begin processed=" + Processed + " total=" + Total);
            // The group wraps the transaction so the post-commit check can still roll back a batch
            // that has already committed.
            TransactionGroup group = new TransactionGroup(document, "Global Find & Replace batch");
            try
            {
                if (group.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Could not start replacement batch group.");
                try
                {
                    using (Transaction tx = new Transaction(document, "Global Find & Replace"))
                    {
                        if (tx.Start() != TransactionStatus.Started)
                            throw new InvalidOperationException("Could not start replacement batch.");
                        FindReplaceFailures failures = new FindReplaceFailures();
                        // The preprocessor records failure text for the commit error message.
                        // Cleared-after-rollback and forced modal handling keep failures from
                        // being left over or deferred.
                        tx.SetFailureHandlingOptions(tx.GetFailureHandlingOptions()
                            .SetFailuresPreprocessor(failures)
                            .SetClearAfterRollback(true)
                            .SetForcedModalHandling(true));
                        Stopwatch slice = Stopwatch.StartNew(); int steps = 0;
                        // Runs at most 16 rows, and the first row always runs. Later rows start
                        // only while under 100 ms. At 40 ms per row, rows run at 0, 40 and 80 ms,
                        // and the loop stops at 120 ms after three rows.
                        while (queue.Count > 0 && steps < 16 && (steps == 0 || slice.ElapsedMilliseconds < 100))
                        {
                            steps++;
                            // A family type row starts only in a batch that has no committed rows
                            // yet. Because those rows sort last, each family type rename ends up
                            // in a batch of its own.
                            if (committed.Count > 0 && queue.Peek().Target == FindTarget.FamilyTypeName) break;
                            FindRow row = queue.Dequeue(); Processed++;
                            Report("Renaming " + Processed + " / " + Total + " | " + row.Category);
                            Stopwatch rowWatch = Stopwatch.StartNew();
                            Trace("row-begin target=" + row.Target + " id=" + row.ElementId);
                            // Each row gets its own subtransaction so a failure undoes only that
                            // row's changes.
                            using (SubTransaction nested = new SubTransaction(document))
                            {
                                try
                                {
                                    if (nested.Start() != TransactionStatus.Started)
                                        throw new InvalidOperationException("Could not start replacement.");
                                    Apply(document, row);
                                    if (nested.Commit() != TransactionStatus.Committed)
                                        throw new InvalidOperationException("Replacement did not commit.");
                                    committed.Add(row);
                                }
                                catch (Exception e)
                                {
                                    // Rolls back only if the subtransaction is still open, because
                                    // a failed Commit has already left that state. An unconfirmed
                                    // rollback escalates into a batch failure.
                                    if (nested.GetStatus() == TransactionStatus.Started &&
                                        nested.RollBack() != TransactionStatus.RolledBack)
                                        throw new InvalidOperationException("Replacement rollback could not be confirmed.");
                                    // The row is recorded as failed, and the loop goes on to the
                                    // next row in the same batch.
                                    row.Status = "Failed"; row.Reason = e.Message; Failed++;
                                }
                                finally { Trace("row-end elapsedMs=" + rowWatch.ElapsedMilliseconds); }
                            }
                        }
                        // If no row succeeded, both the transaction and the group are rolled back,
                        // so no empty undo entry is left.
                        if (committed.Count == 0)
                        {
                            if (tx.RollBack() != TransactionStatus.RolledBack)
                                throw new InvalidOperationException("Empty batch rollback could not be confirmed.");
                            if (group.RollBack() != TransactionStatus.RolledBack)
                                throw new InvalidOperationException("Batch group rollback could not be confirmed.");
                            return queue.Count == 0;
                        }
                        Report("Committing " + committed.Count + " names | " + Processed + " / " + Total);
                        Stopwatch commit = Stopwatch.StartNew();
                        Trace("commit-begin rows=" + committed.Count);
                        // The failure text gathered by the preprocessor is added to the error.
                        if (tx.Commit() != TransactionStatus.Committed)
                            throw new InvalidOperationException("Replacement batch rolled back. " + failures.Reason);
                        Trace("commit-end elapsedMs=" + commit.ElapsedMilliseconds);
                    }
                    // Re-reads each name after commit, looking up family types by their proposed
                    // name. Any difference throws into the batch handler below, which rolls back
                    // the group.
                    foreach (FindRow row in committed)
                        if (Current(document, row, true) != row.Proposed)
                            throw new InvalidOperationException(
                                "Post-commit value differs from preview; this batch will roll back.");
                    Trace("group-commit-begin");
                    // Assimilate merges the batch into a single undo entry.
                    if (group.Assimilate() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Replacement batch group did not commit.");
                    Trace("batch-end elapsedMs=" + watch.ElapsedMilliseconds);
                    // Rows count as Applied only once the group has committed.
                    foreach (FindRow row in committed) { row.Status = "Applied"; Applied++; }
                }
                catch (Exception batch)
                {
                    // Rolls back the still-open group and marks every row committed in this batch
                    // as failed. Rows that already failed on their own are not in `committed`, so
                    // they are not counted twice. The exception is rethrown to the caller.
                    if (group.GetStatus() == TransactionStatus.Started &&
                        group.RollBack() != TransactionStatus.RolledBack)
                        throw new InvalidOperationException("CRITICAL: batch rollback could not be confirmed.", batch);
                    foreach (FindRow row in committed)
                    { row.Status = "Failed"; row.Reason = "Batch rolled back: " + batch.Message; Failed++; }
                    throw;
                }
            }
            finally { group.Dispose(); }
            return queue.Count == 0;
        }
        /// <summary>
        /// Reads the live name for each target. The after flag matters only for family types:
        /// before a rename the type is found by the old name stored in UniqueId, and after it by
        /// Proposed. Single throws if no type matches or more than one does.
        /// </summary>
        static string Current(Document doc, FindRow row, bool after)
        {
            if (row.Target == FindTarget.LightGroupName)
                return LightGroupName(doc, row, null);
            if (row.Target == FindTarget.CategoryName)
                return Category.GetCategory(doc, FindApi.Id(row.ElementId)).Name;
            if (row.Target == FindTarget.WorksetName)
                return doc.GetWorksetTable().GetWorkset(new WorksetId(checked((int)row.ElementId))).Name;
            if (row.Target == FindTarget.FamilyTypeName)
                return doc.FamilyManager.Types.Cast<FamilyType>()
                    .Single(delegate (FamilyType t) { return t.Name == (after ? row.Proposed : row.UniqueId); }).Name;
            return Resolve(doc, row).Name;
        }
        /// <summary>
        /// Ordinal comparison is case-sensitive, so "Wall" against a previewed "wall" throws.
        /// </summary>
        static void Same(string current, FindRow row)
        {
            if (!string.Equals(current, row.Old, StringComparison.Ordinal))
                throw new InvalidOperationException("Source name changed after preview. Search again.");
        }
        /// <summary>
        /// Both the unique id and the numeric id must point to the same element, otherwise the row
        /// is treated as stale.
        /// </summary>
        static Element Resolve(Document doc, FindRow row)
        {
            Element element = doc.GetElement(row.UniqueId);
            if (element == null || FindApi.Number(element.Id) != row.ElementId)
                throw new InvalidOperationException("Original object is missing or changed.");
            return element;
        }
        internal static void Apply(Document doc, FindRow row)
        {
            // Checks run in order: a supported target, a non-blank name, then the stale-name
            // check, then the rename, then retention.
            if (!row.Editable || !Enum.IsDefined(typeof(FindTarget), row.Target))
                throw new InvalidOperationException("This result has no supported rename route.");
            if (string.IsNullOrWhiteSpace(row.Proposed))
                throw new InvalidOperationException("Revit names cannot be empty.");
            Same(Current(doc, row, false), row);
            if (row.Target == FindTarget.LightGroupName)
                LightGroupName(doc, row, row.Proposed);
            else if (row.Target == FindTarget.WorksetName)
            {
                WorksetId id = new WorksetId(checked((int)row.ElementId));
                Workset workset = doc.GetWorksetTable().GetWorkset(id);
                // Only user worksets may be renamed; a missing or non-user workset is rejected.
                if (workset == null || workset.Kind != WorksetKind.UserWorkset)
                    throw new InvalidOperationException("User workset required.");
                WorksetTable.RenameWorkset(doc, id, row.Proposed);
            }
            else if (row.Target == FindTarget.CategoryName)
            {
                Category category = Category.GetCategory(doc, FindApi.Id(row.ElementId));
                Element element = Resolve(doc, row);
                // The category must be a subcategory with a positive id, and the resolved element
                // must not be a GraphicsStyle.
                if (category == null || category.Parent == null || row.ElementId <= 0 || element is GraphicsStyle)
                    throw new InvalidOperationException("Custom subcategory required.");
                // Walks up to the top-level category. A top-level category with a non-negative id
                // is refused.
                Category top = category;
                while (top.Parent != null) top = top.Parent;
                if (FindApi.Number(top.Id) >= 0)
                    throw new InvalidOperationException("Imported categories cannot be renamed.");
                // The name is checked again against the element itself, because `Current` read the
                // Category name.
                Same(element.Name, row);
                element.Name = row.Proposed;
            }
            else if (row.Target == FindTarget.FamilyTypeName)
            {
                if (!doc.IsFamilyDocument)
                    throw new InvalidOperationException("Family document required.");
                FamilyManager manager = doc.FamilyManager;
                // `RenameCurrentType` acts only on the current type, so the target is made current
                // and the original is restored in finally, even if the rename throws.
                FamilyType original = manager.CurrentType;
                if (original == null)
                    throw new InvalidOperationException("A current family type is required.");
                FamilyType target = manager.Types.Cast<FamilyType>()
                    .Single(t => t.Name == row.UniqueId);
                try { manager.CurrentType = target; manager.RenameCurrentType(row.Proposed); }
                finally { manager.CurrentType = original; }
            }
            else
            {
                // `Describe` rebuilds the row from the live element. A changed target means this
                // rename route no longer applies.
                Element element = Resolve(doc, row); FindRow current = FindApi.Describe(element);
                if (current == null || current.Target != row.Target)
                    throw new InvalidOperationException("This name is no longer editable.");
                switch (row.Target)
                {
                    case FindTarget.ElementName: element.Name = row.Proposed; break;
                    case FindTarget.ScopeBoxName:
                        // Set returns false when the value was not stored, and that is treated as
                        // a failure.
                        if (!element.get_Parameter((BuiltInParameter)(-1012205)).Set(row.Proposed))
                            throw new InvalidOperationException("Scope box name was not retained.");
                        break;
                    case FindTarget.DirectShapeName: ((DirectShape)element).SetName(row.Proposed); break;
                    case FindTarget.AnalysisStyleName: ((AnalysisDisplayStyle)element).SetName(row.Proposed); break;
                    case FindTarget.FillPatternName:
                    case FindTarget.LinePatternName: element.Name = row.Proposed; break;
                    case FindTarget.PrintSettingName: RenamePrintSetting(doc, (PrintSetting)element, row.Proposed); break;
                    case FindTarget.PrintSetName: RenamePrintSet(doc, (ViewSheetSet)element, row.Proposed); break;
                    default: throw new InvalidOperationException("Unsupported name target.");
                }
            }
            if (Current(doc, row, true) != row.Proposed)
                throw new InvalidOperationException("Revit did not retain the requested name.");
        }
        /// <summary>
        /// Makes the setting current, renames it and restores the previous current setting in
        /// finally. The PrintManager is disposed on exit.
        /// </summary>
        static void RenamePrintSetting(Document doc, PrintSetting setting, string name)
        {
            using (PrintManager printManager = doc.PrintManager)
            {
                PrintSetup setup = printManager.PrintSetup;
                IPrintSetting original = setup.CurrentPrintSetting;
                try
                {
                    setup.CurrentPrintSetting = setting;
                    if (!setup.Rename(name))
                        throw new InvalidOperationException("Print setting rename failed.");
                }
                finally { setup.CurrentPrintSetting = original; }
            }
        }
        /// <summary>
        /// Reads the name when replacement is null, and renames first otherwise. Either way it
        /// returns the group's name afterwards. Every fetched group is disposed, and
        /// SingleOrDefault throws if two groups share the id.
        /// </summary>
        static string LightGroupName(Document doc, FindRow row, string replacement)
        {
            using (LightGroupManager manager = LightGroupManager.GetLightGroupManager(doc))
            {
                IList<LightGroup> groups = manager.GetGroups();
                try
                {
                    LightGroup group = (from g in groups
                                        where FindApi.Number(g.Id) == row.ElementId
                                        select g).SingleOrDefault();
                    if (group == null || !group.IsValidObject)
                        throw new InvalidOperationException("Light group is missing.");
                    if (replacement != null)
                    {
                        Same(group.Name, row);
                        group.Name = replacement;
                    }
                    return group.Name;
                }
                finally { foreach (LightGroup group in groups) group.Dispose(); }
            }
        }
        static void RenamePrintSet(Document doc, ViewSheetSet set, string name)
        {
            using (PrintManager printManager = doc.PrintManager)
            {
                // Switches the print range to Select before using the view/sheet settings. The
                // finally blocks restore the current set first and the original range last.
                PrintRange range = printManager.PrintRange;
                try
                {
                    printManager.PrintRange = PrintRange.Select;
                    ViewSheetSetting setting = printManager.ViewSheetSetting;
                    IViewSheetSet original = setting.CurrentViewSheetSet;
                    try
                    {
                        setting.CurrentViewSheetSet = set;
                        if (!setting.Rename(name))
                            throw new InvalidOperationException("View / sheet set rename failed.");
                    }
                    finally { setting.CurrentViewSheetSet = original; }
                }
                finally { printManager.PrintRange = range; }
            }
        }
    }
    /// <summary>
    /// Any failure message causes a rollback, whatever its severity. The descriptions are joined
    /// with "; " into Reason. With no messages, the commit continues.
    /// </summary>
    internal sealed class FindReplaceFailures : IFailuresPreprocessor
    {
        internal string Reason;
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            IList<FailureMessageAccessor> failures = accessor.GetFailureMessages();
            if (failures.Count == 0) return FailureProcessingResult.Continue;
            Reason = string.Join("; ", failures.Select(
                delegate (FailureMessageAccessor m) { return m.GetDescriptionText(); }));
            return FailureProcessingResult.ProceedWithRollBack;
        }
    }
}
