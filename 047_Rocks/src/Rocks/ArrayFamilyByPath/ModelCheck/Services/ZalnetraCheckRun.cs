/*
 * Holds one check run: a numbered, timestamped record of the document, options, reference point
 * and candidate element ids, plus a result list that can change. The constructor drops null ids
 * and results and fills in defaults for a missing user, options or point. Later scans pass their
 * results to Reconcile, which matches them to earlier rows by IssueKey.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Rocks.ArrayFamilyByPath.ModelCheck.Core;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Services
{
    /// <summary>
    /// One immutable scan plus the result set reconciled after later runs.
    /// </summary>
    internal sealed class ZalnetraCheckRun
    {
        /// <summary>
        /// After construction, rows are only ever appended; Reconcile updates existing rows in
        /// place and never removes any.
        /// </summary>
        private readonly List<CheckResult> results;

        public ZalnetraCheckRun(
            int sequence,
            DateTime createdAt,
            string revitUser,
            Document document,
            CheckOptions options,
            XYZ referencePoint,
            IEnumerable<ElementId> candidateIds,
            IEnumerable<CheckResult> initialResults)
        {
            Sequence = sequence;
            CreatedAt = createdAt;
            RevitUser = string.IsNullOrWhiteSpace(revitUser) ? "Unavailable" : revitUser.Trim();
            Document = document;
            Options = options == null ? CheckOptions.CreateDefault() : options.CloneForHistory();
            ReferencePoint = referencePoint ?? XYZ.Zero;
            CandidateIds = (candidateIds ?? Enumerable.Empty<ElementId>())
                .Where(id => id != null)
                .ToList();
            results = (initialResults ?? Enumerable.Empty<CheckResult>())
                .Where(result => result != null)
                .ToList();
            // Sequence 7 created at 14:05:09 gives "Zalnetra Check 007 | yyyy-MM-dd | 02:05:09
            // PM"; invariant culture keeps the AM/PM text stable across locales.
            Name = "Zalnetra Check " +
                   sequence.ToString("000", CultureInfo.InvariantCulture) +
                   " | " +
                   createdAt.ToString("yyyy-MM-dd | hh:mm:ss tt", CultureInfo.InvariantCulture);
        }

        public int Sequence { get; private set; }
        public string Name { get; private set; }
        public DateTime CreatedAt { get; private set; }
        public string RevitUser { get; private set; }
        public Document Document { get; private set; }
        public CheckOptions Options { get; private set; }
        public XYZ ReferencePoint { get; private set; }
        public IReadOnlyList<ElementId> CandidateIds { get; private set; }
        public IReadOnlyList<CheckResult> Results { get { return results; } }

        public int CandidateCount { get { return CandidateIds.Count; } }

        /// <summary>
        /// Refreshes existing result rows in place and appends newly found problems.
        /// Resolved findings remain in the list as historical context.
        /// </summary>
        public void Reconcile(IEnumerable<CheckResult> currentResults)
        {
            // Duplicate IssueKeys in the new scan keep only the first result, so two rows keyed K
            // give one entry for K.
            var current = (currentResults ?? Enumerable.Empty<CheckResult>())
                .Where(result => result != null)
                .GroupBy(result => result.IssueKey)
                .ToDictionary(group => group.Key, group => group.First());

            foreach (var prior in results)
            {
                CheckResult updated;
                // A matched entry refreshes the earlier row and is removed from current so it is
                // not appended again below.
                if (current.TryGetValue(prior.IssueKey, out updated))
                {
                    prior.RefreshFrom(updated);
                    current.Remove(prior.IssueKey);
                }
                else if (prior.ElementId != null &&
                         Document != null &&
                         Document.GetElement(prior.ElementId) == null)
                {
                    // The issue is missing from the new scan and its element no longer exists in
                    // the document.
                    prior.MarkUnavailable();
                }
                else
                {
                    // The issue is missing from the new scan, but its element still exists or
                    // there is no element id or document to check.
                    prior.MarkResolved();
                }
            }

            // Whatever is left has an IssueKey that no earlier row had, so it is appended after
            // the existing rows.
            foreach (var added in current.Values)
                results.Add(added);
        }
    }
}
