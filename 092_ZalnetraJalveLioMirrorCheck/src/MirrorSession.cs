/*
 * Finds which family instances in a chosen set of elements are mirrored, opening groups into their
 * members, and can then select those instances or tint them red for a while in the active view. A
 * scan runs as Begin, then Step until it returns true, then Finish. Begin builds the queue,
 * visited set and working report. Step drains the queue in short batches. Finish publishes the
 * roots and the mirrored ids together. Read rescans the stored roots, so Select and Preview follow
 * the model as it is now, and the preview undoes its own overrides by rolling back a transaction
 * group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
namespace Zalnetra.JalveLio.MirrorCheck
{
    internal sealed class MirrorSession
    {
        private UIDocument ui;
        private Document document;
        /// <summary>
        /// Mirrored ids from the last finished scan; only Finish replaces them.
        /// </summary>
        private readonly List<ElementId> mirrored = new List<ElementId>();
        /// <summary>
        /// The fields from here to nextSelection hold working state between Begin and Finish;
        /// CancelScan sets them to null.
        /// </summary>
        private Queue<ElementId> pending;
        private HashSet<ElementId> visited;
        private MirrorReport working;
        private List<ElementId> workingMirrored;
        /// <summary>
        /// Roots of the last finished scan, which mode -1 scans again; it stays empty until a scan
        /// finishes.
        /// </summary>
        private List<ElementId> selected = new List<ElementId>();
        private List<ElementId> nextSelection;
        /// <summary>
        /// Set only for the view-scoped modes 4 and 5, so Step can refuse to go on after the user
        /// switches views.
        /// </summary>
        private ElementId scanView;
        internal MirrorSession(UIDocument uiDocument) { Bind(uiDocument); }
        internal void Bind(UIDocument current){ ui = current; document = current.Document; }
        internal bool HasPreselection { get { return ui.Selection.GetElementIds().Any(id => new FamilyFilter().AllowElement(document.GetElement(id))); } }
        internal MirrorReport Scan(int mode){ Begin(mode); while(!Step()); return Finish(); }
        /// <summary>
        /// Counts distinct ids dequeued, group members included, so it can exceed the number of
        /// roots.
        /// </summary>
        internal int Processed { get { return visited == null ? 0 : visited.Count; } }
        /// <summary>
        /// Mode -1 uses the stored roots, 0 the current selection, 1 a pick, 2 a rectangle pick,
        /// and 3 to 5 a collector; any other value throws.
        /// </summary>
        internal void Begin(int mode)
        {
            scanView = null;
            List<ElementId> roots;
            if(mode == -1) roots = selected.ToList();
            else if(mode == 0) roots = ui.Selection.GetElementIds().ToList();
            else if(mode == 1) roots = ui.Selection.PickObjects(ObjectType.Element, new FamilyFilter(),
                "Select families or groups to inspect, then Finish").Select(r => r.ElementId).ToList();
            else if(mode == 2) roots = ui.Selection.PickElementsByRectangle(new FamilyFilter(),
                "Select families or groups to inspect").Select(e => e.Id).ToList();
            else if(mode >= 3 && mode <= 5) roots = CollectScope(mode);
            else throw new ArgumentOutOfRangeException("mode");
            // Duplicates are dropped here, and these roots only become selected in Finish, so a
            // cancelled scan keeps the previous roots.
            nextSelection = roots.Distinct().ToList();
            pending = new Queue<ElementId>(nextSelection);
            visited = new HashSet<ElementId>();
            working = new MirrorReport();
            workingMirrored = new List<ElementId>();
        }
        private List<ElementId> CollectScope(int mode)
        {
            // Mode 3 collects the whole document, mode 4 the active view, and mode 5 only what is
            // visible in it.
            View view = mode == 3 ? null : ui.ActiveView;
            if(mode != 3 && (view == null || !FilteredElementCollector.IsViewValidForElementIteration(document, view.Id)))
                throw new InvalidOperationException("Open a graphical view or choose another inspection scope.");
            if(mode != 3) scanView = view.Id;
            var c = view == null ? new FilteredElementCollector(document) : new FilteredElementCollector(document, view.Id);
            using(c)
            {
                c.OfClass(typeof(FamilyInstance));
                // Modes 3 and 4 take every family instance the collector yields.
                if(mode != 5) return c.ToElementIds().ToList();
                // In mode 5 an element must be unhidden and, while temporary hide/isolate is on,
                // also shown by it.
                bool temp = view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                return c.Where(e => !e.IsHidden(view) && (!temp || view.IsElementVisibleInTemporaryViewMode(
                    TemporaryViewMode.TemporaryHideIsolate, e.Id))).Select(e => e.Id).ToList();
            }
        }
        internal void CancelScan(){ pending = null; visited = null; working = null; workingMirrored = null; nextSelection = null; scanView = null; }
        internal bool Step()
        {
            // Calling Step before Begin, or after Finish or CancelScan, throws here.
            if(pending == null) throw new InvalidOperationException("No inspection pending.");
            if(scanView != null && (ui.ActiveView == null || !scanView.Equals(ui.ActiveView.Id)))
                throw new InvalidOperationException("The active view changed. Run the inspection again.");
            var stopwatch = System.Diagnostics.Stopwatch.StartNew(); int inspected = 0;
            // Each call handles at most 128 ids or about 20 ms of work and returns false while ids
            // remain.
            while(pending.Count > 0 && inspected++ < 128 && stopwatch.ElapsedMilliseconds < 20)
            {
                var id = pending.Dequeue();
                // Skips ids seen before, for example an instance given as a root that is also
                // reached through its group.
                if(!visited.Add(id)) continue;
                // The row starts as Unavailable and is overwritten once the element is read.
                var row = new MirrorRow { Id = id.ToString(), Family = "", Type = "",
                    State = MirrorState.Unavailable };
                try
                {
                    var element = document.GetElement(id);
                    if(element == null)
                    {
                        row.Detail = "Element no longer exists."; working.Rows.Add(row); continue;
                    }
                    var group = element as Group;
                    if(group != null)
                    {
                        row.Family = "Group"; row.Type = group.Name;
                        working.Groups++;
                        // Members are queued, so nested groups open in turn; the group itself gets
                        // no row because continue skips Rows.Add.
                        foreach(var member in group.GetMemberIds()) pending.Enqueue(member);
                        continue;
                    }
                    var instance = element as FamilyInstance;
                    // Elements other than groups and family instances are only counted and get no
                    // row.
                    if(instance == null) { working.Unsupported++; continue; }
                    var type = instance.Symbol; row.Family = type == null ? "" : type.FamilyName;
                    row.Type = type == null ? instance.Name : type.Name;
                    // An ungrouped instance gets no Group here, so its Group text stays empty.
                    var parent = document.GetElement(instance.GroupId) as Group;
                    row.Group = parent == null ? "" : parent.Name + " [" + parent.Id + "]";
                    row.State = instance.Mirrored ? MirrorState.Mirrored : MirrorState.Clear;
                    if(row.State == MirrorState.Mirrored) workingMirrored.Add(id);
                }
                catch(Exception ex){ row.State = MirrorState.Unavailable; row.Detail = ex.Message; }
                working.Rows.Add(row);
            }
            return pending.Count == 0;
        }
        internal MirrorReport Finish()
        {
            // Finish is allowed only after Step has emptied the queue.
            if(pending == null || pending.Count != 0) throw new InvalidOperationException("Inspection is incomplete.");
            var report = working;
            // Roots and mirrored ids are replaced together, so SelectCurrent and PreviewCurrent
            // match the returned report.
            selected = nextSelection;
            mirrored.Clear(); mirrored.AddRange(workingMirrored);
            CancelScan();
            return report;
        }
        /// <summary>
        /// Before any scan has finished the stored roots are empty, so this returns an empty
        /// report.
        /// </summary>
        internal MirrorReport Read(){ Begin(-1); while(!Step()); return Finish(); }
        private List<ElementId> MirroredIds(){ Read(); return new List<ElementId>(mirrored); }
        internal int SelectMirrored()
        {
            var ids = MirroredIds();
            if(ids.Count == 0) throw new InvalidOperationException("No mirrored family instances in this result.");
            ui.Selection.SetElementIds(ids); return ids.Count;
        }
        internal string Preview(){ Read(); return PreviewCurrent(); }
        /// <summary>
        /// Uses the last results without rescanning.
        /// </summary>
        internal int SelectCurrent()
        {
            if(mirrored.Count == 0) throw new InvalidOperationException("No mirrored family instances in this result.");
            ui.Selection.SetElementIds(new List<ElementId>(mirrored)); return mirrored.Count;
        }
        internal string PreviewCurrent()
        {
            var ids = new List<ElementId>(mirrored);
            if(ids.Count == 0) throw new InvalidOperationException("No mirrored family instances in this result.");
            var view = ui.ActiveView;
            // The document must be editable yet not inside a transaction, because the preview
            // opens its own transaction group.
            if(document.IsReadOnly || document.IsModifiable || view == null || !view.AreGraphicsOverridesAllowed())
                throw new InvalidOperationException("Temporary color preview is unavailable in this view or edit mode. The report and Select mirrored remain available.");

            // The selection is saved here so the finally block can put it back.
            var original = ui.Selection.GetElementIds().ToList();
            using(var outer = new TransactionGroup(document, "VALBETOR Mirror Check temporary preview"))
            {
                if(outer.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Could not start temporary preview.");
                try
                {
                using(var t = new Transaction(document, "Temporary mirror color"))
                {
                    if(t.Start() != TransactionStatus.Started) throw new InvalidOperationException("Could not start preview graphics.");
                    var preprocessor = new PreviewFailures();
                    // Failures go to the preprocessor, and ClearAfterRollback drops any failures
                    // left when the group rolls back.
                    t.SetFailureHandlingOptions(t.GetFailureHandlingOptions().SetFailuresPreprocessor(preprocessor)
                        .SetClearAfterRollback(true).SetForcedModalHandling(true));
                    // Takes the first solid fill pattern; if there is none, only line colors turn
                    // red.
                    var fill = new FilteredElementCollector(document).OfClass(typeof(FillPatternElement))
                        .Cast<FillPatternElement>().FirstOrDefault(p => p.GetFillPattern().IsSolidFill);
                    var red = new Color(230,35,45);
                    foreach(var id in ids)
                    {
                        // Starts from the element's current overrides so their other settings stay
                        // in place.
                        var ov = new OverrideGraphicSettings(view.GetElementOverrides(id));
                        ov.SetProjectionLineColor(red)
                          .SetCutLineColor(red)
                          .SetHalftone(false)
                          .SetSurfaceTransparency(0);
                        if(fill != null)
                            ov.SetSurfaceForegroundPatternId(fill.Id).SetSurfaceForegroundPatternColor(red)
                              .SetSurfaceForegroundPatternVisible(true)
                              .SetCutForegroundPatternId(fill.Id).SetCutForegroundPatternColor(red)
                              .SetCutForegroundPatternVisible(true);
                        view.SetElementOverrides(id, ov);
                    }
                    if(t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit could not apply temporary preview graphics.");
                    }
                    // Clears the selection so the selection highlight does not cover the red.
                    ui.Selection.SetElementIds(new List<ElementId>());
                    ui.RefreshActiveView();
                    try
                    {
                        // This pick only waits for the user; pressing Esc throws
                        // OperationCanceledException, which ends the preview.
                        ui.Selection.PickObjects(ObjectType.Element, new PreviewFilter(),
                            "Mirror Check: mirrored families are red. Zoom/pan to inspect; press Esc to end preview and restore the view.");
                    }
                    catch(Autodesk.Revit.Exceptions.OperationCanceledException) { }
                }
                finally
                {
                    try
                    {
                        // Rolling back the group undoes the committed color transaction, which
                        // removes the overrides.
                        if(outer.GetStatus() == TransactionStatus.Started &&
                           outer.RollBack() != TransactionStatus.RolledBack)
                            throw new InvalidOperationException("Revit did not confirm temporary preview rollback.");
                    }
                    finally
                    {
                        // The selection and view are restored even when the rollback throws.
                        ui.Selection.SetElementIds(original);
                        ui.RefreshActiveView();
                    }
                }
            }
            return "Preview ended. Original view graphics and selection restored.";
        }
}
}
