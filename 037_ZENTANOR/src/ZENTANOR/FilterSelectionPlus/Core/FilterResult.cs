/*
 * Counts for one filter run: a null Matches list counts as zero matches, and ExcludedCount is
 * OriginalCount minus MatchingCount.
 */
using System.Collections.Generic;

namespace ZENTANOR.FilterSelectionPlus.Core
{
    public sealed class FilterResult
    {
        public IList<ElementRecord> Matches { get; set; }
        public int OriginalCount { get; set; }
        public int MatchingCount
        {
            get { return Matches == null ? 0 : Matches.Count; }
        }
        public int ExcludedCount { get { return OriginalCount - MatchingCount; } }
    }
}
