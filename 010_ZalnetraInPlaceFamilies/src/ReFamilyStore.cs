/*
 * Persists a batch run, with its history of tasks, as one JSON string in a Revit
 * extensible-storage entity, and tracks which task is current. ReFamilyRun is the serialized root:
 * its Data items are the working records, and each ReFamilyTask holds a snapshot of the items
 * named in Active. Load finds the single storage element carrying the schema and validates it, and
 * Ensure migrates and checks the task history. Save snapshots the current task and writes the
 * whole run back inside an open transaction. Every task switch captures the current task first so
 * its progress is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Zalnetra.InPlaceFamilies
{
    public sealed class ReFamilyRun
    {
        public int SchemaVersion = 1;
        public BatchRun Data = new BatchRun();
        /// <summary>
        /// Sources of the items that belong to the current task. BeginInspection and Resume replace
        /// this list.
        /// </summary>
        public List<string> Active = new List<string>();
        /// <summary>
        /// Elapsed seconds per source, copied into task items on capture. A source with no entry
        /// counts as 0.
        /// </summary>
        public Dictionary<string, double> Seconds = new Dictionary<string, double>();
        public Dictionary<string, string> Profiles = new Dictionary<string, string>();
        public string Scope = "Selected", ScopeView;
        public string Mode = "Assembly";
        public long OutputCategory;
        /// <summary>
        /// False on runs stored before task history existed. Ensure then migrates the run and sets
        /// this flag.
        /// </summary>
        public bool HistoryInitialized;
        /// <summary>
        /// Null or empty when no task is current.
        /// </summary>
        public string CurrentTaskId;
        public List<ReFamilyTask> Tasks = new List<ReFamilyTask>();
    }

    public sealed class ReFamilyTask
    {
        public string Id, Name, StartedUtc, Scope, ScopeView, Mode, Stage, ViewId, ViewToken;
        public int Number;
        public long OutputCategory;
        public List<ReFamilyTaskItem> Items = new List<ReFamilyTaskItem>();
    }

    public sealed class ReFamilyTaskItem
    {
        public string Source, Status, Detail;
        public long SourceId;
        public double Seconds;
        public bool Created;
    }

    internal static class ReFamilyTaskState
    {
        internal static void Ensure(ReFamilyRun run)
        {
            if (run.Tasks == null)
            {
                throw new InvalidOperationException("Task history is incomplete.");
            }

            // On the first call for an unmigrated run, any existing items become a task numbered 0
            // named Earlier work, whose id reuses Data.Id. The current task is then cleared.
            if (!run.HistoryInitialized)
            {
                if (run.Tasks.Count != 0)
                {
                    throw new InvalidOperationException("Unexpected legacy task history.");
                }

                if (run.Data.Items.Count > 0)
                {
                    ReFamilyTask earlier = new ReFamilyTask { Id = run.Data.Id,
                        Number = 0, Name = "Earlier work", StartedUtc = run.Data.Utc };
                    Capture(run, earlier, run.Data.Items);
                    run.Tasks.Add(earlier);
                }

                ClearCurrent(run);
                run.HistoryInitialized = true;
            }

            // Every task needs a non-empty, unique id and non-null items with non-empty sources
            // that are unique within the task. A set CurrentTaskId must name an existing task.
            // Nothing is repaired here: any breach throws.
            if (run.Tasks.Any(t => t == null || string.IsNullOrEmpty(t.Id) || t.Items == null
                || t.Items.Any(i => i == null || string.IsNullOrEmpty(i.Source))
                || t.Items.Select(i => i.Source).Distinct().Count() != t.Items.Count)
                || run.Tasks.Select(t => t.Id).Distinct().Count() != run.Tasks.Count
                || (!string.IsNullOrEmpty(run.CurrentTaskId)
                    && !run.Tasks.Any(t => t.Id == run.CurrentTaskId)))
            {
                throw new InvalidOperationException("Task history identity is invalid.");
            }
        }

        internal static void CaptureCurrent(ReFamilyRun run)
        {
            Ensure(run);
            // With no current task, nothing is captured.
            ReFamilyTask task = run.Tasks.SingleOrDefault(t => t.Id == run.CurrentTaskId);
            if (task == null)
            {
                return;
            }

            var active = new HashSet<string>(run.Active);
            Capture(run, task, run.Data.Items.Where(i => active.Contains(i.Source)));
        }

        private static void Capture(ReFamilyRun run, ReFamilyTask task, IEnumerable<BatchItem> items)
        {
            task.Scope = run.Scope;
            task.ScopeView = run.ScopeView;
            task.Mode = run.Mode;
            task.OutputCategory = run.OutputCategory;
            task.Stage = run.Data.Stage;
            task.ViewId = run.Data.ViewId;
            // Data.Id is stored as the view token that Resume restores.
            task.ViewToken = run.Data.Id;
            // Items are rebuilt from scratch, so a task holds only the sources passed in. Created
            // is true when the working item has a non-empty Target.
            task.Items = items.Select(i => new ReFamilyTaskItem { Source = i.Source,
                SourceId = i.SourceId, Status = i.Status, Detail = i.Detail,
                Created = !string.IsNullOrEmpty(i.Target),
                Seconds = run.Seconds.ContainsKey(i.Source) ? run.Seconds[i.Source] : 0 }).ToList();
        }

        internal static void NewTask(ReFamilyRun run)
        {
            CaptureCurrent(run);
            ClearCurrent(run);
        }

        private static void ClearCurrent(ReFamilyRun run)
        {
            run.CurrentTaskId = null;
            run.Active.Clear();
            // The fresh 32-hex-digit id gives the next captured task its own view token. Tasks is
            // left untouched.
            run.Data.Id = Guid.NewGuid().ToString("N");
            run.Data.ViewId = null;
            run.Data.Stage = "Ready";
        }

        internal static void BeginInspection(ReFamilyRun run, List<string> sources, string scope,
            string view, string mode, long outputCategory = 0)
        {
            CaptureCurrent(run);
            // The current task is kept only if scope, view, mode, output category and the set of
            // sources all match. The order of sources does not matter.
            bool reuse = !string.IsNullOrEmpty(run.CurrentTaskId)
                && run.Scope == scope && run.ScopeView == view && run.Mode == mode
                && run.OutputCategory == outputCategory
                && new HashSet<string>(run.Active).SetEquals(sources);
            if (!reuse)
            {
                ClearCurrent(run);
                // With no sources, no task is created and none is current, but Active and the
                // settings below are still replaced.
                if (sources.Count > 0)
                {
                    // Numbers continue from the highest existing one, e.g. tasks 0, 1 and 3 give
                    // Task 4. An empty history gives Task 1.
                    int number = run.Tasks.Select(t => t.Number).DefaultIfEmpty(0).Max() + 1;
                    ReFamilyTask task = new ReFamilyTask { Id = Guid.NewGuid().ToString("N"),
                        Number = number, Name = "Task " + number,
                        StartedUtc = DateTime.UtcNow.ToString("o") };
                    run.Tasks.Add(task);
                    run.CurrentTaskId = task.Id;
                }
            }
            run.Active = new List<string>(sources);
            run.Scope = scope;
            run.ScopeView = view;
            run.Mode = mode;
            run.OutputCategory = outputCategory;
        }

        internal static void Resume(ReFamilyRun run, string id)
        {
            Ensure(run);
            ReFamilyTask task = run.Tasks.SingleOrDefault(t => t.Id == id);
            if (task == null)
            {
                throw new InvalidOperationException("The selected task is no longer available.");
            }

            // Every source in the task must still have a working item in Data, because Active only
            // selects items from there.
            var known = new HashSet<string>(run.Data.Items.Select(i => i.Source));
            if (task.Items.Any(i => !known.Contains(i.Source)))
            {
                throw new InvalidOperationException("Task replacement records are incomplete.");
            }

            // The current task is captured only after both checks pass, so a failed resume leaves
            // the run unchanged.
            CaptureCurrent(run);
            run.CurrentTaskId = task.Id;
            run.Active = task.Items.Select(i => i.Source).ToList();
            run.Scope = task.Scope;
            run.ScopeView = task.ScopeView;
            run.Mode = task.Mode;
            run.OutputCategory = task.OutputCategory;
            // Stage, view token and view id come back from the snapshot taken when this task was
            // last captured.
            run.Data.Stage = task.Stage;
            run.Data.Id = task.ViewToken;
            run.Data.ViewId = task.ViewId;
        }
    }

    internal static class ReFamilyStore
    {
        private static readonly Guid Id = new Guid("9b8d5e08-4bac-4f21-bb35-72e19a81d1a0");
        private static JavaScriptSerializer Json()
        {
            // Raises the serializer's length limit so large runs fit. Load, Save and Clone all use
            // this setting.
            return new JavaScriptSerializer { MaxJsonLength = 16000000 };
        }

        public static ReFamilyRun Clone(ReFamilyRun run)
        {
            // A JSON round trip yields a separate copy that shares no objects with the input.
            return Json().Deserialize<ReFamilyRun>(Json().Serialize(run));
        }

        public static ReFamilyRun Load(Document doc)
        {
            // Without the schema no ledger can exist, so a fresh, migrated run is returned.
            Schema schema = Schema.Lookup(Id);
            if (schema == null)
            {
                var fresh = new ReFamilyRun();
                ReFamilyTaskState.Ensure(fresh);
                return fresh;
            }

            ReFamilyRun run = null;
            // Scans every DataStorage element. At most one may carry a valid entity of this
            // schema.
            foreach (DataStorage storage in new FilteredElementCollector(doc).OfClass(typeof(DataStorage)))
            {
                Entity entity = storage.GetEntity(schema);
                if (!entity.IsValid())
                {
                    continue;
                }

                if (run != null)
                {
                    throw new InvalidOperationException(
                        "Multiple ReFamily ledgers found. No model changes made.");
                }

                run = Json().Deserialize<ReFamilyRun>(entity.Get<string>("Json"));
                // A checkpoint is rejected when the version is not 1, a required collection is
                // missing, or two items share a Source.
                if (run == null || run.SchemaVersion != 1 || run.Data == null
                    || run.Active == null || run.Data.Items == null
                    || run.Seconds == null || run.Profiles == null
                    || run.Data.Items.GroupBy(i => i.Source).Any(g => g.Count() != 1))
                {
                    throw new InvalidOperationException("Unsupported ReFamily checkpoint.");
                }

                // Each item's mode must be supported, and its part targets must pair one-to-one
                // with part types without duplicates.
                if (!ReFamilyQueue.SupportsMode(run.Mode)
                    || run.Data.Items.Any(i => !ReFamilyQueue.SupportsMode(i.Mode)
                        || i.PartTargets == null || i.PartTypes == null
                        || i.PartTargets.Count != i.PartTypes.Count
                        || i.PartTargets.Distinct().Count() != i.PartTargets.Count))
                {
                    throw new InvalidOperationException("Unsupported ReFamily output mapping.");
                }

                // Recording the storage element lets Save overwrite it rather than create a second
                // ledger, which the check above would later reject.
                run.Data.StorageId = storage.UniqueId;
            }

            // A schema with no matching storage still yields a fresh run.
            run = run ?? new ReFamilyRun();
            ReFamilyTaskState.Ensure(run);
            return run;
        }

        public static void Save(Document doc, ReFamilyRun run)
        {
            // Revit allows entity writes only inside an open transaction, so this is checked
            // before anything changes.
            if (!doc.IsModifiable)
            {
                throw new InvalidOperationException("Checkpoint requires a transaction.");
            }

            // Refreshes the current task's snapshot so the saved JSON includes its latest
            // progress.
            ReFamilyTaskState.CaptureCurrent(run);
            Schema schema = Schema.Lookup(Id);
            if (schema == null)
            {
                SchemaBuilder builder = new SchemaBuilder(Id);
                builder.SetSchemaName("ZalnetraReFamilyCheckpointV1");
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.AddSimpleField("Json", typeof(string));
                schema = builder.Finish();
            }

            // A new storage element is created when none is recorded, or when the recorded one is
            // gone or is not DataStorage.
            DataStorage storage = string.IsNullOrEmpty(run.Data.StorageId)
                ? null : doc.GetElement(run.Data.StorageId) as DataStorage;
            if (storage == null)
            {
                storage = DataStorage.Create(doc);
                storage.Name = "ZALNETRA_ReFamily_Checkpoint";
                run.Data.StorageId = storage.UniqueId;
            }

            // The whole run is rewritten as a single string on every save.
            Entity entity = new Entity(schema);
            entity.Set("Json", Json().Serialize(run));
            storage.SetEntity(entity);
        }

        public static IEnumerable<BatchItem> Active(ReFamilyRun run)
        {
            // Matching is ordinal. The sequence is filtered lazily: Data.Items is read when it is
            // enumerated, but the Active set is fixed now.
            var ids = new HashSet<string>(run.Active, StringComparer.Ordinal);
            return run.Data.Items.Where(i => ids.Contains(i.Source));
        }
    }
}
