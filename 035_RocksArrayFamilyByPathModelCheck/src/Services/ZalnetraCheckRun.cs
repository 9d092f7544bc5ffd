/*
 * Holds one recorded model check: a numbered, timestamped snapshot of the user, document, options,
 * reference point, candidate element ids and the results found. The constructor drops null ids and
 * null results, and puts defaults in place of a blank user, missing options and a missing point.
 * Reconcile later merges a fresh result set into the stored one by issue key. Matching results are
 * refreshed in place, old results with no match become unavailable or resolved, and keys not seen
 * before are appended.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Rocks.ArrayFamilyByPath.ModelCheck.Core;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Services
{
    internal sealed class ZalnetraCheckRun
    {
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
            // Sequence 7 created at 14:05:09 gives "Zalnetra Check 007 | <date> | 02:05:09 PM";
            // the invariant culture keeps the AM/PM text fixed.
            Name = "Zalnetra Check " + sequence.ToString("000", CultureInfo.InvariantCulture) +
                   " | " + createdAt.ToString("yyyy-MM-dd | hh:mm:ss tt", CultureInfo.InvariantCulture);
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

        public void Reconcile(IEnumerable<CheckResult> currentResults)
        {
            // Duplicate issue keys in the fresh results collapse to the first occurrence, so
            // ToDictionary does not throw on repeated keys.
            var replacements = (currentResults ?? Enumerable.Empty<CheckResult>())
                .Where(result => result != null)
                .GroupBy(result => result.IssueKey)
                .ToDictionary(group => group.Key, group => group.First());

            foreach (CheckResult existing in results)
            {
                CheckResult replacement;
                if (replacements.TryGetValue(existing.IssueKey, out replacement))
                {
                    existing.RefreshFrom(replacement);
                    // Removing the matched key leaves only new issues in the dictionary for the
                    // append loop below.
                    replacements.Remove(existing.IssueKey);
                    continue;
                }

                // An old issue with no fresh match is marked unavailable when its element can no
                // longer be found in the document, and resolved otherwise. Example: stored keys A,
                // B and C with fresh keys A and D, where B's element was deleted. A is refreshed,
                // B becomes unavailable, C becomes resolved and D is appended.
                if (existing.ElementId != null && Document != null && Document.GetElement(existing.ElementId) == null)
                {
                    existing.MarkUnavailable();
                    continue;
                }

                existing.MarkResolved();
            }

            // New results are added only after the loop, because adding to results while it is
            // being enumerated would throw.
            foreach (CheckResult added in replacements.Values)
            {
                results.Add(added);
            }
        }
    }
}
