/*
 * Keeps a task library either in a per-user JSON file under local application data or in one
 * extensible-storage DataStorage element of the open Revit document, and writes task packages out
 * to disposable run folders. Reads decode and validate the library; for the project copy they also
 * check that the revision stored beside the chunks matches the one inside them. Changes pass the
 * caller's revision, task and removal ids to TaskLibrary.ChangeMany, under an exclusive lock file
 * for the personal copy or inside a Revit transaction for the project copy. Materialize creates
 * run folders confined to Root\runs and RemoveRun deletes them. Numbered external commands each
 * forward a fixed slot index to a shared dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace Zalnetra.JalveLio.ProjectTasks {
    /// <summary>
    /// All members are static and share Root, below which the personal file, its lock file, the
    /// approval markers and the run folders are placed.
    /// </summary>
    internal static class TaskStorage {
        /// <summary>
        /// Revision reported when no library exists yet: Empty() stamps it, and ReadRevision
        /// returns it when the schema or storage element is missing, so callers see the same value
        /// for "nothing stored" in both cases.
        /// </summary>
        internal const string EmptyRevision = "00000000-0000-0000-0000-000000000000";
        /// <summary>
        /// Find filters DataStorage elements by this id, and Change registers a schema under it
        /// when Lookup finds none, so libraries already saved in projects are found only while it
        /// stays the same.
        /// </summary>
        internal static readonly Guid SchemaId = new Guid("7aa4d433-2db0-46e0-94a0-24c0b71a20d4");
        /// <summary>
        /// A property rather than a field, so it reads Root when accessed, after static
        /// initialisation, even though Root is declared below it.
        /// </summary>
        private static string PersonalPath { get { return Path.Combine(Root, "personal.json"); } }
        internal static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENTANOR", "ProjectTasks");
        /// <summary>
        /// Change marker built from metadata alone, without reading content: last write time in UTC
        /// ticks and byte length joined by a colon, such as "638000000000000000:2048", or "missing"
        /// when there is no file.
        /// </summary>
        internal static string PersonalStamp { get { var file = new FileInfo(PersonalPath); return file.Exists ? file.LastWriteTimeUtc.Ticks + ":" + file.Length : "missing"; } }
        internal static TaskLibrary Empty() { return new TaskLibrary { Revision = EmptyRevision }; }
        /// <summary>
        /// Null and invalidated documents give false before Equals is reached, so references to
        /// closed projects can be passed in without calling Equals on them.
        /// </summary>
        internal static bool Same(Document first, Document second) { return first != null && second != null && first.IsValidObject && second.IsValidObject && first.Equals(second); }
        /// <summary>
        /// With personal set, the document is never touched and may be null. Otherwise a missing
        /// schema or storage element yields an empty library, while Find throws for a null or
        /// invalid document or for duplicate storage elements.
        /// </summary>
        internal static TaskLibrary Read(Document document, bool personal) {
            if (personal) return ReadPersonal();
            var schema = Schema.Lookup(SchemaId); if (schema == null) return Empty();
            var storage = Find(document); if (storage == null) return Empty();
            using (var entity = storage.GetEntity(schema)) {
                // The stored string list is turned back into bytes by Codec.StorageBytes before
                // decoding, mirroring Codec.StorageChunks in Change.
                var library = Codec.Read<TaskLibrary>(Codec.StorageBytes(entity.Get<IList<string>>(schema.GetField("Chunks"))));
                library.Validate();
                // Change writes the Revision field beside the chunks; if the two disagree, reading
                // throws rather than returning the decoded library.
                if (library.Revision != entity.Get<string>(schema.GetField("Revision"))) throw new InvalidDataException("Project task revision is inconsistent.");
                return library;
            }
        }
        /// <summary>
        /// Reads only the Revision field, without decoding or validating the chunks, and returns
        /// EmptyRevision when nothing is stored.
        /// </summary>
        internal static string ReadRevision(Document document) {
            var schema = Schema.Lookup(SchemaId); if (schema == null) return EmptyRevision;
            var storage = Find(document); if (storage == null) return EmptyRevision;
            using (var entity = storage.GetEntity(schema)) return entity.Get<string>(schema.GetField("Revision"));
        }
        /// <summary>
        /// The document is ignored when personal is true. In both branches the library returned is
        /// the one that was written.
        /// </summary>
        internal static TaskLibrary Change(Document document, bool personal, string revision, TaskPackage task, IList<string> removeIds) {
            if (personal) {
                // The lock file below can only be created once Root exists.
                Directory.CreateDirectory(Root);
                // FileShare.None makes a second open of the lock file fail with an IOException
                // while this handle is held, so concurrent read-modify-write of personal.json is
                // refused rather than interleaved; the lock file itself is left in place and its
                // content is never used.
                using (new FileStream(Path.Combine(Root, "personal.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                    var library = TaskLibrary.ChangeMany(ReadPersonal(), revision, task, removeIds);
                    // Written before the lock handle is disposed, so the next holder of the lock
                    // reads this version.
                    Codec.WriteAtomic(PersonalPath, Codec.Write(library));
                    return library;
                }
            }
            // IsModifiable is true while a transaction is already open; this method opens its own,
            // so it requires a document with none open and rejects read-only ones.
            if (document == null || !document.IsValidObject || document.IsReadOnly || document.IsModifiable) throw new InvalidOperationException("An idle writable project is required.");
            using (var transaction = new Transaction(document, "ZENTANOR Project Tasks")) {
                if (transaction.Start() != TransactionStatus.Started) throw new InvalidOperationException("Cannot edit project tasks.");
                // The current library is read inside the transaction; if Read or ChangeMany
                // throws, the transaction is disposed without a commit and Revit rolls it back,
                // leaving the project unchanged.
                var updated = TaskLibrary.ChangeMany(Read(document, false), revision, task, removeIds);
                var schema = Schema.Lookup(SchemaId);
                // The schema is registered on the first write only; the field names "Chunks" and
                // "Revision" must match the GetField calls in Read and ReadRevision.
                if (schema == null) { var builder = new SchemaBuilder(SchemaId); builder.SetSchemaName("ZENTANORProjectTaskLibraryV1"); builder.SetReadAccessLevel(AccessLevel.Public); builder.SetWriteAccessLevel(AccessLevel.Public); builder.AddArrayField("Chunks", typeof(string)); builder.AddSimpleField("Revision", typeof(string)); schema = builder.Finish(); }
                // Reuses the single existing storage element or creates one; Find's duplicate
                // check keeps it to at most one.
                var storage = Find(document) ?? DataStorage.Create(document);
                // SetEntity replaces any earlier entity of this schema on the element, so chunks
                // and revision are always replaced together.
                using (var entity = new Entity(schema)) { entity.Set<IList<string>>(schema.GetField("Chunks"), Codec.StorageChunks(Codec.Write(updated))); entity.Set<string>(schema.GetField("Revision"), updated.Revision); storage.SetEntity(entity); }
                // A failed commit throws, so the caller never receives a library that the project
                // does not hold.
                if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Project task changes were not committed.");
                return updated;
            }
        }
        /// <summary>
        /// Take(2) is enough to tell none, one or several apart without collecting every match;
        /// none returns null, several throw before any change is attempted.
        /// </summary>
        private static DataStorage Find(Document document) { if (document == null || !document.IsValidObject) throw new InvalidOperationException("Open a project first."); using (var collector = new FilteredElementCollector(document)) { var matches = collector.OfClass(typeof(DataStorage)).WherePasses(new ExtensibleStorageFilter(SchemaId)).Cast<DataStorage>().Take(2).ToList(); if (matches.Count > 1) throw new InvalidDataException("Duplicate project task libraries. No changes were made."); return matches.FirstOrDefault(); } }
        /// <summary>
        /// Takes no lock. A missing file gives an empty library; the length is checked against 64 *
        /// 1024 * 1024 = 67,108,864 bytes before the whole file is read into memory.
        /// </summary>
        private static TaskLibrary ReadPersonal() { if (!File.Exists(PersonalPath)) return Empty(); if (new FileInfo(PersonalPath).Length > 64 * 1024 * 1024) throw new InvalidDataException("Personal task library exceeds bounds."); var library = Codec.Read<TaskLibrary>(File.ReadAllBytes(PersonalPath)); library.Validate(); return library; }
        /// <summary>
        /// Approval is only the existence of a marker file named by task.Digest under the approved
        /// folder; its content is not read.
        /// </summary>
        internal static bool IsApproved(TaskPackage task) { return File.Exists(Path.Combine(Root, "approved", task.Digest)); }
        /// <summary>
        /// The marker content is the current UTC time in round-trip "O" format, which IsApproved
        /// never reads.
        /// </summary>
        internal static void Approve(TaskPackage task) { Codec.WriteAtomic(Path.Combine(Root, "approved", task.Digest), Encoding.UTF8.GetBytes(DateTime.UtcNow.ToString("O"))); }
        /// <summary>
        /// Validates the package, then writes every file into a fresh folder under runs, named by a
        /// new GUID in "N" format (32 hex digits, no hyphens). The folder path is returned for
        /// later removal with RemoveRun.
        /// </summary>
        internal static string Materialize(TaskPackage task) {
            task.Validate();
            var folder = Path.Combine(Root, "runs", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
            try {
                foreach (var file in task.Files) {
                    // Forward slashes become the platform separator and the result is made
                    // absolute before the prefix check. For example "a/b.txt" becomes
                    // folder\a\b.txt and passes, while "../x" resolves to runs\x and is rejected;
                    // the trailing separator in the prefix stops a sibling folder whose name
                    // starts with the same characters from passing.
                    var path = Path.GetFullPath(Path.Combine(folder, file.Path.Replace('/', Path.DirectorySeparatorChar))); if (!path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Task path escapes its folder.");
                    // Parent directories are created for each file, so packages need no separate
                    // directory entries.
                    Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllBytes(path, file.Content);
                }
                return folder;
            } catch { RemoveRun(folder); throw; }
        }
        /// <summary>
        /// Deletes only folders strictly inside Root\runs, comparing full paths case-insensitively.
        /// Passing the runs folder itself fails, since its full path lacks the trailing separator
        /// that the parent prefix ends with.
        /// </summary>
        internal static void RemoveRun(string folder) { var parent = Path.GetFullPath(Path.Combine(Root, "runs")) + Path.DirectorySeparatorChar; var fullFolder = Path.GetFullPath(folder); if (!fullFolder.StartsWith(parent, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Invalid task cleanup path."); DeleteContents(fullFolder); }
        /// <summary>
        /// Depth-first recursive delete; a folder that does not exist is a no-op.
        /// </summary>
        private static void DeleteContents(string folder) {
            if (!Directory.Exists(folder)) return;
            // A reparse point such as a junction or symbolic link is removed as a link only,
            // without recursing, so the deletion does not follow it into its target.
            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) { Directory.Delete(folder); return; }
            foreach (var child in Directory.GetDirectories(folder)) DeleteContents(child);
            // Subfolders go first and files next, because the final non-recursive Directory.Delete
            // only succeeds on an empty folder.
            foreach (var file in Directory.GetFiles(folder)) File.Delete(file);
            Directory.Delete(folder);
        }
    }

    /// <summary>
    /// Manual transaction mode leaves opening transactions to the called code. Each slot class
    /// passes only its own fixed index to ProjectTasksRuntime.DispatchScript and returns its result
    /// unchanged.
    /// </summary>
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot0 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(0, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot1 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(1, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot2 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(2, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot3 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(3, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot4 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(4, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot5 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(5, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot6 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(6, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot7 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(7, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot8 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(8, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot9 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(9, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot10 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(10, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot11 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(11, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot12 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(12, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot13 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(13, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot14 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(14, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot15 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(15, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot16 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(16, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot17 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(17, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot18 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(18, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot19 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(19, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot20 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(20, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot21 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(21, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot22 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(22, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot23 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(23, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot24 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(24, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot25 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(25, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot26 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(26, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot27 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(27, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot28 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(28, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot29 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(29, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot30 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(30, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot31 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(31, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot32 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(32, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot33 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(33, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot34 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(34, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot35 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(35, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot36 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(36, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot37 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(37, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot38 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(38, data, ref message, elements); } }
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot39 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(39, data, ref message, elements); } }
    /// <summary>
    /// Last slot: the indices run from 0 to 40 without gaps, forty-one classes in all, so a new
    /// slot needs a new class passing index 41.
    /// </summary>
    [Transaction(TransactionMode.Manual)] public sealed class TaskSlot40 : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return ProjectTasksRuntime.DispatchScript(40, data, ref message, elements); } }
}
