/*
 * Records each completed check run against its document and hands the runs back newest first.
 * Create numbers a new run from the document's current list, captures the options, reference
 * point, candidate ids and results, and appends the run. Remove drops a single document's list
 * when that document closes. Clear drops every list at shutdown. Every member takes the lock
 * around the registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Rocks.ArrayFamilyByPath.ModelCheck.Core;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Services
{
    /// <summary>
    /// Keeps every zalnetra-check run per document; the lock guards both the registry and the run
    /// lists it holds.
    /// </summary>
    internal static class ZalnetraCheckHistoryStore
    {
        private static readonly object SyncRoot = new object();
        private static readonly DocumentScopeRegistry<Document, List<ZalnetraCheckRun>> Runs =
            new DocumentScopeRegistry<Document, List<ZalnetraCheckRun>>(RevitDocumentIdentity.AreSame, RevitDocumentIdentity.IsLive);

        public static ZalnetraCheckRun Create(
            Document document,
            string revitUser,
            CheckOptions options,
            XYZ referencePoint,
            IEnumerable<Element> candidates,
            IEnumerable<CheckResult> results)
        {
            lock (SyncRoot)
            {
                // The first run recorded for a document creates that document's list.
                var runs = Runs.GetOrCreate(document, () => new List<ZalnetraCheckRun>());
                // Sequence numbers start at 1 for each document, so the third run for a document
                // gets 3. After Remove the list is gone, and the next run starts again at 1.
                var sequence = runs.Count + 1;
                var run = new ZalnetraCheckRun(
                    sequence,
                    DateTime.Now,
                    revitUser,
                    document,
                    options,
                    referencePoint,
                    (candidates ?? Enumerable.Empty<Element>()).Select(element => element.Id),
                    results);
                runs.Add(run);
                return run;
            }
        }

        public static IReadOnlyList<ZalnetraCheckRun> GetRuns(Document document)
        {
            lock (SyncRoot)
            {
                List<ZalnetraCheckRun> runs;
                // Returns a new list sorted by descending Sequence, so callers can enumerate it
                // after the lock is released. A document with no runs gets an empty list, not
                // null.
                return Runs.TryGet(document, out runs)
                    ? runs.OrderByDescending(run => run.Sequence).ToList()
                    : new List<ZalnetraCheckRun>();
            }
        }

        public static void Remove(Document document)
        {
            lock (SyncRoot)
                Runs.Remove(document);
        }

        public static void Clear()
        {
            lock (SyncRoot)
                Runs.Clear();
        }
    }
}
