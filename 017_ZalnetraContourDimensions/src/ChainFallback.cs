/*
 * Places a dimension chain through the create callback. All stations go into one call first. Only
 * if that call is rejected does it fall back to one attempt per adjacent station pair, where
 * nearby candidates may stand in for either station. Each kept outcome is tallied in a
 * ChainResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalnetra.ContourDimensions {
    internal sealed class ChainResult {
        internal int Created;
        internal int Duplicates;
        internal int Rejected;
    }

    internal static class ChainFallback {
        internal static ChainResult Place(IList<FaceCandidate> stations,
            IList<FaceCandidate> candidates, double tolerance,
            Func<IList<FaceCandidate>, ChainAttempt> create) {
            var result = new ChainResult();
            // Fewer than two stations cannot form a segment, so this counts as one rejection and
            // create is never called.
            if (stations.Count < 2) {
                result.Rejected = 1;
                return result;
            }
            var preferred = create(stations);
            if (preferred != ChainAttempt.Rejected) {
                Count(result, preferred);
                return result;
            }
            // Fallback runs only after the full chain is rejected. With 4 stations it tries pairs
            // (0,1), (1,2) and (2,3), so the three counts add up to 3. Each pair tries up to 12 x
            // 12 combinations and stops at the first one that is not rejected.
            for (var i = 1; i < stations.Count; i++) {
                var value = ChainAttempt.Rejected;
                foreach (var first in Alternatives(stations[i - 1], candidates, tolerance)) {
                    foreach (var second in Alternatives(stations[i], candidates, tolerance)) {
                        // A pair sharing one reference would measure a face against itself.
                        if (first.Reference == second.Reference) continue;
                        value = create(new[] { first, second });
                        if (value != ChainAttempt.Rejected) break;
                    }
                    if (value != ChainAttempt.Rejected) break;
                }
                Count(result, value);
            }
            return result;
        }

        /// <summary>
        /// Yields the station first, then candidates whose U lies within tolerance of it. Grouping
        /// by reference keeps the first of each, so the station wins ties. Entries with no
        /// reference are dropped, including the station itself.
        /// </summary>
        private static IEnumerable<FaceCandidate> Alternatives(FaceCandidate first,
            IList<FaceCandidate> candidates, double tolerance) {
            return new[] { first }.Concat(candidates.Where(c =>
                Math.Abs(c.U - first.U) <= tolerance)).Where(c =>
                !string.IsNullOrEmpty(c.Reference)).GroupBy(c => c.Reference)
                .Select(g => g.First()).Take(12);
        }

        private static void Count(ChainResult result, ChainAttempt value) {
            if (value == ChainAttempt.Created) result.Created++;
            else if (value == ChainAttempt.Duplicate) result.Duplicates++;
            else result.Rejected++;
        }
    }
}
