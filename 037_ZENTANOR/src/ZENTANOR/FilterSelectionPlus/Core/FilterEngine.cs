/*
 * Filtering and change-detection helpers over a captured snapshot. Evaluate applies an expression
 * tree to the snapshot's records. The fingerprint and IsStale let callers tell whether the
 * document or the set of captured elements has changed since capture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZENTANOR.FilterSelectionPlus.Core
{
    public static class FilterEngine
    {
        public static FilterResult Evaluate(
            SelectionSnapshot snapshot,
            FilterNode expression)
        {
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            // A null expression means no filter, so every record is returned in a new list.
            List<ElementRecord> matches = expression == null
                ? snapshot.Elements.ToList()
                : snapshot.Elements.Where(expression.Matches).ToList();
            return new FilterResult
            {
                OriginalCount = snapshot.Elements.Count,
                Matches = matches
            };
        }

        public static string CreateSelectionFingerprint(
            IEnumerable<ElementRecord> records)
        {
            if (records == null) return string.Empty;
            StringBuilder builder = new StringBuilder();
            // Sorting by ElementId makes the text independent of input order; ids 7 ("a") and 3
            // ("b") give "3:b|7:a|".
            foreach (ElementRecord record in records.OrderBy(item => item.ElementId))
                builder.Append(record.ElementId).Append(':')
                    .Append(record.UniqueId ?? string.Empty).Append('|');
            return builder.ToString();
        }

        public static bool IsStale(
            SelectionSnapshot snapshot,
            string documentKey,
            IEnumerable<ElementRecord> current)
        {
            if (snapshot == null) return true;
            // Both comparisons are ordinal, so any difference in document key or fingerprint marks
            // the snapshot stale.
            if (!string.Equals(snapshot.DocumentKey, documentKey,
                StringComparison.Ordinal)) return true;
            return !string.Equals(snapshot.SelectionFingerprint,
                CreateSelectionFingerprint(current), StringComparison.Ordinal);
        }
    }
}
