/*
 * Keeps per-model preferences on disk and builds grouped, sorted views of batch pieces.
 * BatchPreferences maps a project to a file under local application data. It stores settings,
 * field catalogs or coding templates by reloading that file under a named mutex, applying one
 * change and atomically replacing it. BatchGroup and BatchTable present either an issued batch's
 * frozen pieces and settings or the live ones, grouping by the settings' group field and showing
 * fields that differ as "Varies". BatchLiveSnapshot and RevitBatchLiveCache keep live pieces per
 * Revit document until that document changes or closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Zalnetra.JalveLio.ProductionBatches
{
    // Each store merges its single change into the saved file, so an independent change made by another model is
    // not lost.
    internal sealed class BatchPreferences
    {
        internal BatchSettings Settings;
        internal readonly Dictionary<String, BatchField[]> Catalogs = new Dictionary<String, BatchField[]>(StringComparer.Ordinal);
        internal readonly Dictionary<String, CodingTemplate> Coding = new Dictionary<String, CodingTemplate>(StringComparer.Ordinal);

        /// <summary>
        /// The file name is the uppercase hex SHA-256 of the project id, a NUL separator and the
        /// upper-cased model path. Paths that differ only in case therefore share one file, and the
        /// 64-character name is valid whatever the path contains.
        /// </summary>
        internal static String ProjectFile(String projectUniqueId, String modelPath)
        {
            String root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZALNETRA", "ZENTANOR", "ProductionBatches");
            using (SHA256 hash = SHA256.Create())
            {
                Byte[] bytes = Encoding.UTF8.GetBytes(projectUniqueId + "\0" + modelPath.ToUpperInvariant());
                String name = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "");
                return Path.Combine(root, name + ".dat");
            }
        }

        /// <summary>
        /// Unlike LoadCurrent, this also turns an I/O error or denied access into empty
        /// preferences, because nothing is saved on this path; any other error propagates.
        /// </summary>
        internal static BatchPreferences Load(String file)
        {
            try
            {
                return LoadCurrent(file);
            }
            catch (Exception ex)
            {
                if (ex is IOException || ex is UnauthorizedAccessException)
                    return new BatchPreferences();
                throw;
            }
        }

        internal void StoreSettings(String file, BatchSettings settings)
        {
            // The file is written first, so if Update throws, the in-memory settings stay
            // unchanged. StoreCoding uses the same order.
            Update(file, delegate(BatchPreferences current) { current.Settings = settings; });
            Settings = settings;
        }

        internal void StoreCatalog(String file, String category, BatchField[] fields)
        {
            // Here memory changes before the write, so the new catalog stays in memory even if the
            // write throws.
            Catalogs[category] = fields;
            Update(file, delegate(BatchPreferences current) { current.Catalogs[category] = fields; });
        }

        internal void StoreCoding(String file, String category, CodingTemplate template)
        {
            Update(file, delegate(BatchPreferences current) { current.Coding[category] = template; });
            Coding[category] = template;
        }

        // Another active model can save while this request is being assembled. Merging under a file lock writes each
        // requested change without copying the stale complete state managed by this model.
        private static void Update(String file, Action<BatchPreferences> edit)
        {
            // The name comes from the hashed file name, so every process in this session that
            // stores to the same file shares one lock; "Local\\" limits it to the session.
            String name = "Local\\ZENTANOR.ProductionBatches." + Path.GetFileNameWithoutExtension(file);
            using (Mutex gate = new Mutex(false, name))
            {
                // When WaitOne throws AbandonedMutexException, this thread still owns the mutex,
                // so the code continues and releases it in finally.
                try
                {
                    gate.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    // A former session terminated before completing its update. The new exclusive mutex is usable.
                }
                try
                {
                    // Reloading inside the lock picks up writes made by other processes. If the
                    // file exists but cannot be read, LoadCurrent throws and nothing is written.
                    BatchPreferences current = LoadCurrent(file);
                    edit(current);
                    current.Save(file);
                }
                finally
                {
                    // ReleaseMutex must run on the thread that waited, which holds here because
                    // every step is synchronous.
                    gate.ReleaseMutex();
                }
            }
        }

        // Only a missing or malformed file yields empty preferences here; a file that exists but
        // cannot be read now raises the error, so the save does not overwrite it.
        private static BatchPreferences LoadCurrent(String file)
        {
            try
            {
                // FileShare.Read | FileShare.Delete lets other readers open the file, and lets it
                // be deleted, while this stream is open.
                using (FileStream input = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                using (BinaryReader reader = new BinaryReader(input))
                {
                    return BatchRegisterData.ReadPreferences(reader);
                }
            }
            catch (Exception ex)
            {
                // A missing file or folder, or any of the listed format errors, gives empty
                // preferences. Any other error, such as a sharing violation, propagates.
                if (ex is FileNotFoundException || ex is DirectoryNotFoundException || ex is InvalidDataException
                    || ex is EndOfStreamException || ex is ArgumentException)
                    return new BatchPreferences();
                throw;
            }
        }

        private void Save(String file)
        {
            // Needed for the first save; it does nothing if the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(file));

            // Replace the preference file atomically. Revit or the computer may stop during a save; opening as a
            // half-written file would otherwise discard every remembered setting.
            String pending = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // The temporary file sits beside the target so the move or replace stays on one
                // volume. CreateNew with a GUID name never overwrites another writer's temporary
                // file.
                using (FileStream output = File.Open(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (BinaryWriter writer = new BinaryWriter(output))
                {
                    BatchRegisterData.WritePreferences(writer, this);
                }
                // An existing file is swapped with File.Replace and no backup; a new one is
                // created by moving the temporary file into place.
                if (File.Exists(file))
                    File.Replace(pending, file, null);
                else
                {
                    try
                    {
                        File.Move(pending, file);
                    }
                    catch (IOException)
                    {
                        if (!File.Exists(file))
                            throw;
                        // Another worksharing member created the file after the first existence check.
                        File.Replace(pending, file, null);
                    }
                }
            }
            finally
            {
                // After a successful save the temporary name no longer exists; after a failure
                // this removes the leftover file.
                if (File.Exists(pending))
                    File.Delete(pending);
            }
        }
    }

    internal sealed class BatchGroup
    {
        internal readonly String Key;
        internal readonly String Label;
        internal readonly BatchPiece[] Pieces;
        private readonly Dictionary<String, BatchValue> common = new Dictionary<String, BatchValue>();
        private readonly HashSet<String> varies = new HashSet<String>();

        internal BatchGroup(String key, String label, IEnumerable<BatchPiece> pieces, BatchSettings settings)
        {
            Key = key;
            Label = label;
            Pieces = pieces.ToArray();
            // Pieces sort by the settings' sort fields, then ordinally by unique id, so pieces
            // with equal sort keys still get a fixed order.
            Array.Sort(Pieces, delegate(BatchPiece left, BatchPiece right)
            {
                int order = Compare(left.Get, right.Get, settings);
                return order == 0 ? StringComparer.Ordinal.Compare(left.UniqueId, right.UniqueId) : order;
            });

            // A field is marked Varies when any piece's value key differs from the first piece's.
            // Otherwise the first value, possibly null, is kept as the common value. Pieces[0]
            // needs at least one piece, which every group from Build has.
            foreach (BatchField field in settings.Fields().Where(delegate(BatchField item)
            {
                // Every instance has its own unique id; it must not turn the group header into a "Varies" summary.
                return item.Key != BatchField.RevitUniqueId.Key;
            }))
            {
                BatchValue first = Pieces[0].Get(field.Key);
                if (Pieces.Any(delegate(BatchPiece piece) { return BatchRegister.ValueKey(piece.Get(field.Key)) != BatchRegister.ValueKey(first); }))
                    varies.Add(field.Key);
                else
                    common.Add(field.Key, first);
            }
        }

        private BatchValue Common(String field)
        {
            BatchValue value;
            return common.TryGetValue(field, out value) ? value : null;
        }

        internal String Display(String field, BatchNumericFormat format = null)
        {
            BatchValue value = Common(field);
            // A field in neither set, such as the unique id, is treated as a missing common value.
            if (varies.Contains(field))
                return "Varies";
            return format == null ? (value == null ? "" : value.Text) : format.Display(value);
        }

        internal static BatchGroup[] Build(BatchPiece[] pieces, BatchSettings settings)
        {
            if (pieces.Length == 0)
                return new BatchGroup[0];
            // Pieces are grouped by the ordinal value key of the group field. The label is the
            // first piece's text, or "(No value)" when it has none.
            BatchGroup[] groups = pieces.GroupBy(delegate(BatchPiece piece) { return BatchRegister.ValueKey(piece.Get(settings.Group.Key)); }, StringComparer.Ordinal)
                .Select(delegate(IGrouping<String, BatchPiece> group)
                {
                    BatchValue first = group.First().Get(settings.Group.Key);
                    return new BatchGroup(group.Key, first == null ? "(No value)" : first.Text, group, settings);
                })
                .ToArray();
            // Groups are ordered by their common value for each sort field, where a varying field
            // compares as null, then by the group field ascending, then ordinally by key.
            Array.Sort(groups, delegate(BatchGroup a, BatchGroup b)
            {
                int order = Compare(a.Common, b.Common, settings);
                if (order != 0)
                    return order;
                order = BatchRegister.Compare(a.Common(settings.Group.Key), b.Common(settings.Group.Key), false);
                return order == 0 ? StringComparer.Ordinal.Compare(a.Key, b.Key) : order;
            });
            return groups;
        }

        private static int Compare(Func<String, BatchValue> a, Func<String, BatchValue> b, BatchSettings settings)
        {
            // The first sort entry that gives a non-zero order decides; with no sort entries,
            // every pair compares equal.
            foreach (BatchSort sort in settings.Sort)
            {
                int order = BatchRegister.Compare(a(sort.Field.Key), b(sort.Field.Key), sort.Descending);
                if (order != 0)
                    return order;
            }
            return 0;
        }
    }

    internal sealed class BatchTable
    {
        internal readonly ProductionBatch Batch;
        internal readonly BatchPiece[] Pieces;
        internal readonly Boolean CountKnown;
        internal readonly String Status;
        private readonly BatchSettings settings;
        private BatchGroup[] groups;

        internal BatchTable(ProductionBatch batch, BatchSettings liveSettings, BatchPiece[] live)
        {
            Batch = batch;
            // An issued batch shows its frozen pieces and settings and compares them with the live
            // state for Status. An unissued batch shows the live pieces, or an empty list with
            // CountKnown false when live data is null.
            CountKnown = batch.Issued || live != null;
            Pieces = batch.Issued ? batch.Issue.Pieces : (live == null ? BatchRegister.EmptyPieces : live);
            settings = batch.Issued ? batch.Issue.Settings : liveSettings;
            Status = batch.Issued ? BatchRegister.Differences(batch, liveSettings, live) : "";
        }

        internal String Number { get { return Batch.Issued ? Batch.Issue.Number : Batch.Number; } }
        internal DateTime Date { get { return Batch.Issued ? Batch.Issue.Date : Batch.Date; } }
        internal IEnumerable<BatchField> Columns { get { return settings.Columns; } }

        internal BatchGroup[] Groups()
        {
            // Built on the first call and reused afterwards; the pieces and settings fields are
            // readonly.
            if (groups == null)
                groups = BatchGroup.Build(Pieces, settings);
            return groups;
        }
    }

    internal sealed class BatchLiveSnapshot
    {
        private readonly String revision;
        private readonly BatchSettings settings;
        private readonly HashSet<String> fields;
        internal readonly Dictionary<String, List<BatchPiece>> Pieces;
        internal readonly BatchField[] CodingFields;

        internal BatchLiveSnapshot(BatchRegister register, Dictionary<String, List<BatchPiece>> pieces, BatchField[] codingFields)
        {
            // Captures the register's revision and settings, plus the key of every field gathered,
            // including the unique id.
            revision = register.Revision;
            settings = register.Settings;
            Pieces = pieces;
            CodingFields = codingFields;
            fields = new HashSet<String>(settings.Fields().Select(delegate(BatchField field) { return field.Key; }), StringComparer.Ordinal);
            fields.Add(BatchField.RevitUniqueId.Key);
        }

        internal Boolean CanReuse(BatchRegister register)
        {
            // The snapshot is reusable only at the same revision and membership, and only when
            // every field now requested was captured; extra captured fields do not matter.
            return revision == register.Revision && settings.SameMembership(register.Settings)
                && register.Settings.Fields().All(delegate(BatchField field) { return fields.Contains(field.Key); });
        }
    }

    internal static class RevitBatchLiveCache
    {
        /// <summary>
        /// Static, so snapshots outlive a single command. Lookups go through FindKey rather than
        /// the dictionary's own key matching.
        /// </summary>
        private static readonly Dictionary<Document, BatchLiveSnapshot> Snapshots = new Dictionary<Document, BatchLiveSnapshot>();
        private static Autodesk.Revit.ApplicationServices.Application application;

        internal static BatchLiveSnapshot Find(Document document)
        {
            Document key = FindKey(document);
            return key == null ? null : Snapshots[key];
        }

        internal static void Remember(Autodesk.Revit.ApplicationServices.Application source, Document document, BatchLiveSnapshot snapshot)
        {
            // Events are attached on the first Remember after the cache was empty, and detached
            // again by DetachWhenEmpty.
            if (application == null)
            {
                application = source;
                application.DocumentChanged += Changed;
                application.DocumentClosing += Closing;
            }
            // Reusing an equal existing key keeps one entry per document.
            Snapshots[FindKey(document) ?? document] = snapshot;
        }

        internal static void Clear()
        {
            Snapshots.Clear();
            DetachWhenEmpty();
        }

        private static Document FindKey(Document document)
        {
            return Snapshots.Keys.FirstOrDefault(delegate(Document key)
            {
                // Keys whose documents are no longer valid are skipped before Equals is called.
                return key.IsValidObject && key.Equals(document);
            });
        }

        private static void Changed(Object sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs args)
        {
            // Any change to a document, including one this tool makes, drops that document's
            // snapshot.
            Remove(args.GetDocument());
        }

        private static void Closing(Object sender, Autodesk.Revit.DB.Events.DocumentClosingEventArgs args)
        {
            Remove(args.Document);
        }

        private static void Remove(Document document)
        {
            // Entries whose documents are no longer valid are removed as well.
            foreach (Document key in Snapshots.Keys.Where(delegate(Document item)
            {
                return !item.IsValidObject || item.Equals(document);
            }).ToArray())
                Snapshots.Remove(key);
            DetachWhenEmpty();
        }

        private static void DetachWhenEmpty()
        {
            // Detaching and clearing application lets the next Remember attach to the events
            // again.
            if (application != null && Snapshots.Count == 0)
            {
                application.DocumentChanged -= Changed;
                application.DocumentClosing -= Closing;
                application = null;
            }
        }
    }
}
