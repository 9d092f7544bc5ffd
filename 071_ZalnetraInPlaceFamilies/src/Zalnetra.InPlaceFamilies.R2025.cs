/*
 * Lets a user select Revit family instances according to whether their family is in-place, and
 * keeps a JSON checkpoint of batch work in the document's extensible storage. ReFamilySelection
 * filters picks and existing selections through ReFamilySelectionPolicy. ReFamilyStore reads and
 * validates a single stored ledger, and writes it back after ReFamilyTaskState has copied the
 * current run state into its task record. ReFamilyTaskState keeps a task history on the run: it
 * turns a run without history into one "Earlier work" task, starts numbered tasks when inspection
 * inputs change, and restores a task's settings on resume. Save must run while the document is
 * modifiable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json;

namespace Zalnetra.InPlaceFamilies
{
    /// <summary>
    /// Accepts only family instances whose family's in-place flag equals the flag given at
    /// construction; AllowReference always returns false, so only whole elements can be picked.
    /// </summary>
    internal sealed class ReFamilySelection : ISelectionFilter
    {
        private readonly bool inPlace;
        private ReFamilySelection(bool value) { inPlace = value; }
        public bool AllowElement(Element element)
        {
            FamilyInstance instance = element as FamilyInstance;
            // Family stays null for non-instances or instances without a symbol, and the policy
            // then rejects the element in either mode.
            Family family = instance == null || instance.Symbol == null ? null : instance.Symbol.Family;
            return ReFamilySelectionPolicy.Matches(family != null, family != null && family.IsInPlace, inPlace);
        }
        public bool AllowReference(Reference reference, XYZ position) { return false; }
        /// <summary>
        /// An existing selection is filtered in place and no prompt is shown; only an empty
        /// selection hides the window and asks the user to pick. Example: five preselected
        /// elements, two of them in-place, with inPlace true, leave two selected and the status "2
        /// model in-place selected."
        /// </summary>
        internal static void Apply(UIDocument uiDocument, ReFamilyWindow window, bool inPlace)
        {
            ReFamilySelection filter = new ReFamilySelection(inPlace);
            List<ElementId> backup = uiDocument.Selection.GetElementIds().ToList(); bool hide = backup.Count == 0;
            try
            {
                List<ElementId> ids = backup;
                if (hide)
                {
                    window.Hide();
                    ids = uiDocument.Selection.PickObjects(ObjectType.Element, filter, inPlace ? "Select model in-place elements" : "Select loadable family instances")
                        .Select(delegate(Reference reference) { return reference.ElementId; }).Distinct().ToList();
                }
                // Ids are filtered again because preselected elements never went through the
                // PickObjects filter.
                List<ElementId> valid = ids.Where(delegate(ElementId id) { return filter.AllowElement(uiDocument.Document.GetElement(id)); }).Distinct().ToList();
                uiDocument.Selection.SetElementIds(valid);
                window.Status.Text = valid.Count + (inPlace ? " model in-place selected." : " loadable family instances selected.");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Cancelling restores the selection from before the call, which is empty whenever
                // the picker was shown.
                uiDocument.Selection.SetElementIds(backup);
                window.Status.Text = "Selection cancelled. Previous selection kept.";
            }
            finally
            {
                // The window is reshown only if this call hid it and it has not been disposed in
                // the meantime.
                if (hide && !window.IsDisposed) { window.Show(); window.Activate(); }
            }
        }
    }
    internal static class ReFamilySelectionPolicy
    {
        /// <summary>
        /// Example: (true, false, false) matches a loadable instance, while (false, false, false)
        /// is rejected because the element is not a family instance.
        /// </summary>
        internal static bool Matches(bool isFamilyInstance, bool isInPlace, bool wantInPlace)
        {
            return isFamilyInstance && isInPlace == wantInPlace;
        }
    }
    /// <summary>
    /// Reads and writes the run as one JSON string on a DataStorage element, found through a fixed
    /// schema GUID.
    /// </summary>
    internal static class ReFamilyStore
    {
        /// <summary>
        /// Load and Save both look up the schema by this GUID, so checkpoints already saved in
        /// documents can only be found while it stays the same.
        /// </summary>
        static readonly Guid Id = new Guid("9b8d5e08-4bac-4f21-bb35-72e19a81d1a0");
        static ReFamilyJson Json() { return new ReFamilyJson { MaxJsonLength = 16000000 }; }
        /// <summary>
        /// The JSON round trip gives a copy that shares no objects with the input for the fields
        /// the serializer writes.
        /// </summary>
        public static ReFamilyRun Clone(ReFamilyRun run) { return Json().Deserialize<ReFamilyRun>(Json().Serialize(run)); }
        public static ReFamilyRun Load(Document doc)
        {
            Schema schema = Schema.Lookup(Id);
            // With no schema registered, a fresh run is returned after Ensure has set up its
            // history.
            if (schema == null) { ReFamilyRun fresh0 = new ReFamilyRun(); ReFamilyTaskState.Ensure(fresh0); return fresh0; }
            ReFamilyRun result = null;
            foreach (Element item in new FilteredElementCollector(doc).OfClass(typeof(DataStorage)))
            {
                DataStorage storage = item as DataStorage; Entity entity = storage.GetEntity(schema);
                if (!entity.IsValid()) { continue; }
                // A second DataStorage carrying a valid entity throws before anything in the model
                // is changed.
                if (result != null) { throw new InvalidOperationException("Multiple ReFamily ledgers found. No model changes made."); }
                result = Json().Deserialize<ReFamilyRun>(entity.Get<string>("Json"));
                // Schema version 1 and non-null collections are required, and each source may
                // appear only once among the items.
                if (result == null || result.SchemaVersion != 1 || result.Data == null || result.Active == null || result.Data.Items == null || result.Seconds == null || result.Profiles == null || result.Data.Items.GroupBy(delegate(BatchItem i) { return i.Source; }).Any(delegate(IGrouping<string, BatchItem> g) { return g.Count() != 1; }))
                {
                    throw new InvalidOperationException("Unsupported ReFamily checkpoint.");
                }
                // Every item needs a supported mode, and as many part targets as part types, with
                // no target repeated.
                if (!ReFamilyQueue.SupportsMode(result.Mode) || result.Data.Items.Any(delegate(BatchItem i) { return !ReFamilyQueue.SupportsMode(i.Mode) || i.PartTargets == null || i.PartTypes == null || i.PartTargets.Count != i.PartTypes.Count || i.PartTargets.Distinct().Count() != i.PartTargets.Count; }))
                {
                    throw new InvalidOperationException("Unsupported ReFamily output mapping.");
                }
                // Remembering the element found here makes Save overwrite it instead of creating
                // another storage.
                result.Data.StorageId = storage.UniqueId;
            }
            result = result ?? new ReFamilyRun(); ReFamilyTaskState.Ensure(result);
            return result;
        }
        public static void Save(Document doc, ReFamilyRun run)
        {
            // Entities can only be written inside an open transaction.
            if (!doc.IsModifiable) { throw new InvalidOperationException("Checkpoint requires a transaction."); }
            // Capturing first puts the current task snapshot into the JSON written below.
            ReFamilyTaskState.CaptureCurrent(run);
            Schema schema = Schema.Lookup(Id);
            if (schema == null)
            {
                // The schema is built on first save with one string field "Json", the field Load
                // reads.
                SchemaBuilder builder = new SchemaBuilder(Id); builder.SetSchemaName("ZalnetraReFamilyCheckpointV1"); builder.SetReadAccessLevel(AccessLevel.Public); builder.SetWriteAccessLevel(AccessLevel.Public); builder.AddSimpleField("Json", typeof(string)); schema = builder.Finish();
            }
            // If the stored id no longer resolves to a DataStorage, a new element is created and
            // its id recorded before serializing, so the saved JSON names its own storage.
            DataStorage storage = string.IsNullOrEmpty(run.Data.StorageId) ? null : doc.GetElement(run.Data.StorageId) as DataStorage;
            if (storage == null) { storage = DataStorage.Create(doc); storage.Name = "ZALNETRA_ReFamily_Checkpoint"; run.Data.StorageId = storage.UniqueId; }
            Entity entity = new Entity(schema); entity.Set("Json", Json().Serialize(run)); storage.SetEntity(entity);
        }
        /// <summary>
        /// The set of ids is built at call time, but the items are filtered lazily, and results
        /// follow the order of Data.Items, not Active.
        /// </summary>
        public static IEnumerable<BatchItem> Active(ReFamilyRun run)
        {
            HashSet<string> ids = new HashSet<string>(run.Active, StringComparer.Ordinal);
            return run.Data.Items.Where(delegate(BatchItem i) { return ids.Contains(i.Source); });
        }
    }
    /// <summary>
    /// Root object of the checkpoint JSON. Active holds the sources of the current task; Seconds
    /// and Profiles are keyed by string.
    /// </summary>
    public sealed class ReFamilyRun
    {
        public ReFamilyRun() { }
        public int SchemaVersion = 1;
        public BatchRun Data = new BatchRun();
        public List<string> Active = new List<string>();
        public Dictionary<string, double> Seconds = new Dictionary<string, double>();
        public Dictionary<string, string> Profiles = new Dictionary<string, string>();
        public string Scope = "Selected";
        public string Mode = "Assembly";
        public List<ReFamilyTask> Tasks = new List<ReFamilyTask>();
        public string CurrentTaskId;
        public string ScopeView;
        public bool HistoryInitialized;
        public long OutputCategory;
    }
    /// <summary>
    /// Snapshot of a task's scope, mode, stage, view token and the outcome of each of its sources.
    /// </summary>
    public sealed class ReFamilyTask
    {
        public ReFamilyTask() { }
        public string Id;
        public int Number;
        public string Name;
        public string StartedUtc;
        public string Scope;
        public string ScopeView;
        public string Mode;
        public long OutputCategory;
        public string Stage;
        public string ViewId;
        public string ViewToken;
        public List<ReFamilyTaskItem> Items = new List<ReFamilyTaskItem>();
    }
    public sealed class ReFamilyTaskItem
    {
        public ReFamilyTaskItem() { }
        public string Source;
        public long SourceId;
        public string Status;
        public string Detail;
        public double Seconds;
        /// <summary>
        /// Set when the batch item had a non-empty Target at capture time.
        /// </summary>
        public bool Created;
    }
    internal static class ReFamilyTaskState
    {
        /// <summary>
        /// Performs a one-time migration into task history, then checks task identity rules and
        /// throws if any is broken.
        /// </summary>
        internal static void Ensure(ReFamilyRun run)
        {
            if (run.Tasks == null) { throw new InvalidOperationException("Task history is incomplete."); }
            if (!run.HistoryInitialized)
            {
                // A run that was never migrated must not already have tasks.
                if (run.Tasks.Count != 0) { throw new InvalidOperationException("Unexpected legacy task history."); }
                if (run.Data.Items.Count > 0)
                {
                    // The migrated task gets Number 0, so the first task started later is numbered
                    // 1.
                    ReFamilyTask legacy = new ReFamilyTask { Id = run.Data.Id, Number = 0, Name = "Earlier work", StartedUtc = run.Data.Utc };
                    Capture(run, legacy, run.Data.Items); run.Tasks.Add(legacy);
                }
                // After migration no task is current, Active is empty and Data gets a new id.
                ClearCurrent(run); run.HistoryInitialized = true;
            }
            // Every task needs a non-empty id and items with unique non-empty sources; task ids
            // must be unique, and a set CurrentTaskId must name an existing task.
            if (run.Tasks.Any(delegate(ReFamilyTask t)
                {
                    return t == null || string.IsNullOrEmpty(t.Id) || t.Items == null || t.Items.Any(delegate(ReFamilyTaskItem i) { return i == null || string.IsNullOrEmpty(i.Source); }) || t.Items.Select(delegate(ReFamilyTaskItem i) { return i.Source; }).Distinct().Count() != t.Items.Count;
                }) || run.Tasks.Select(delegate(ReFamilyTask t) { return t.Id; }).Distinct().Count() != run.Tasks.Count || (!string.IsNullOrEmpty(run.CurrentTaskId) && !run.Tasks.Any(delegate(ReFamilyTask t) { return t.Id == run.CurrentTaskId; })))
            {
                throw new InvalidOperationException("Task history identity is invalid.");
            }
        }
        internal static void CaptureCurrent(ReFamilyRun run)
        {
            Ensure(run);
            // CurrentTaskId is null or names exactly one task, because Ensure rejects duplicates
            // and unknown ids.
            ReFamilyTask task = run.Tasks.SingleOrDefault(delegate(ReFamilyTask t) { return t.Id == run.CurrentTaskId; });
            if (task == null) { return; }
            HashSet<string> ids = new HashSet<string>(run.Active);
            // Only active items are copied into the current task.
            Capture(run, task, run.Data.Items.Where(delegate(BatchItem i) { return ids.Contains(i.Source); }));
        }
        static void Capture(ReFamilyRun run, ReFamilyTask task, IEnumerable<BatchItem> items)
        {
            task.Scope = run.Scope; task.ScopeView = run.ScopeView; task.Mode = run.Mode; task.OutputCategory = run.OutputCategory;
            task.Stage = run.Data.Stage; task.ViewId = run.Data.ViewId; task.ViewToken = run.Data.Id;
            // Items are replaced wholesale; a source with no recorded time gets 0 seconds.
            task.Items = items.Select(delegate(BatchItem i)
            {
                return new ReFamilyTaskItem { Source = i.Source, SourceId = i.SourceId, Status = i.Status, Detail = i.Detail, Created = !string.IsNullOrEmpty(i.Target), Seconds = run.Seconds.ContainsKey(i.Source) ? run.Seconds[i.Source] : 0 };
            }).ToList();
        }
        internal static void NewTask(ReFamilyRun run)
        {
            CaptureCurrent(run); ClearCurrent(run);
        }
        static void ClearCurrent(ReFamilyRun run)
        {
            // Each clear issues a new Data.Id token and resets the stage to "Ready".
            run.CurrentTaskId = null; run.Active.Clear(); run.Data.Id = Guid.NewGuid().ToString("N"); run.Data.ViewId = null; run.Data.Stage = "Ready";
        }
        /// <summary>
        /// Keeps the current task when scope, view, mode, category and source set are all
        /// unchanged; otherwise clears it and, if there are sources, starts a new one. Example:
        /// tasks numbered 0 and 2 give the new task number 3.
        /// </summary>
        internal static void BeginInspection(ReFamilyRun run, List<string> sources, string scope, string view, string mode, long outputCategory = 0)
        {
            CaptureCurrent(run);
            // SetEquals ignores order and duplicates, so a reordered selection keeps the same
            // task.
            if (string.IsNullOrEmpty(run.CurrentTaskId) || run.Scope != scope || run.ScopeView != view || run.Mode != mode || run.OutputCategory != outputCategory || !new HashSet<string>(run.Active).SetEquals(sources))
            {
                ClearCurrent(run);
                if (sources.Count > 0)
                {
                    int number = run.Tasks.Select(delegate(ReFamilyTask t) { return t.Number; }).DefaultIfEmpty(0).Max() + 1;
                    ReFamilyTask task = new ReFamilyTask { Id = Guid.NewGuid().ToString("N"), Number = number, Name = "Task " + number, StartedUtc = DateTime.UtcNow.ToString("o") };
                    run.Tasks.Add(task); run.CurrentTaskId = task.Id;
                }
            }
            // The settings are stored even when an empty source list left no current task.
            run.Active = new List<string>(sources); run.Scope = scope; run.ScopeView = view; run.Mode = mode; run.OutputCategory = outputCategory;
        }
        internal static void Resume(ReFamilyRun run, string id)
        {
            Ensure(run);
            ReFamilyTask task = run.Tasks.SingleOrDefault(delegate(ReFamilyTask t) { return t.Id == id; });
            if (task == null) { throw new InvalidOperationException("The selected task is no longer available."); }
            HashSet<string> known = new HashSet<string>(run.Data.Items.Select(delegate(BatchItem i) { return i.Source; }));
            // Resuming requires every source of the task to still exist in Data.Items.
            if (task.Items.Any(delegate(ReFamilyTaskItem i) { return !known.Contains(i.Source); }))
            {
                throw new InvalidOperationException("Task replacement records are incomplete.");
            }
            // The outgoing task is captured before the switch so it keeps its latest state.
            CaptureCurrent(run); run.CurrentTaskId = task.Id; run.Active = task.Items.Select(delegate(ReFamilyTaskItem i) { return i.Source; }).ToList();
            run.Scope = task.Scope; run.ScopeView = task.ScopeView; run.Mode = task.Mode; run.OutputCategory = task.OutputCategory;
            // ViewToken holds the Data.Id copied by Capture, so restoring it brings back the token
            // the task was saved with.
            run.Data.Stage = task.Stage; run.Data.Id = task.ViewToken; run.Data.ViewId = task.ViewId;
        }
    }
}
