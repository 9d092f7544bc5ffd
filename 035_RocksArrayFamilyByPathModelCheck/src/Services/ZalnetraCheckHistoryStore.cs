/*
 * Keeps a list of check runs for each document, with all access serialized by one lock. Documents
 * are matched through a registry that uses Revit document identity and liveness. The lifecycle
 * code removes a document's runs when it closes and clears everything at shutdown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Rocks.ArrayFamilyByPath.ModelCheck.Core;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Services
{
    internal static class ZalnetraCheckHistoryStore
    {
        private static readonly object SyncRoot = new object();
        private static readonly DocumentScopeRegistry<Document, List<ZalnetraCheckRun>> Runs =
            new DocumentScopeRegistry<Document, List<ZalnetraCheckRun>>(
                RevitDocumentIdentity.AreSame,
                RevitDocumentIdentity.IsLive);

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
                List<ZalnetraCheckRun> history = Runs.GetOrCreate(document, () => new List<ZalnetraCheckRun>());
                // Sequence numbers count up from 1 within each document; with two runs already
                // stored, the new run gets 3. The timestamp is local time.
                var run = new ZalnetraCheckRun(
                    history.Count + 1,
                    DateTime.Now,
                    revitUser,
                    document,
                    options,
                    referencePoint,
                    (candidates ?? Enumerable.Empty<Element>()).Select(element => element.Id),
                    results);
                history.Add(run);
                return run;
            }
        }

        public static IReadOnlyList<ZalnetraCheckRun> GetRuns(Document document)
        {
            lock (SyncRoot)
            {
                List<ZalnetraCheckRun> history;
                // Returns a new list with the newest run first, or an empty list when the document
                // has no history.
                return Runs.TryGet(document, out history)
                    ? history.OrderByDescending(run => run.Sequence).ToList()
                    : new List<ZalnetraCheckRun>();
            }
        }

        public static void Remove(Document document)
        {
            lock (SyncRoot)
            {
                Runs.Remove(document);
            }
        }

        public static void Clear()
        {
            lock (SyncRoot)
            {
                Runs.Clear();
            }
        }
    }
}
