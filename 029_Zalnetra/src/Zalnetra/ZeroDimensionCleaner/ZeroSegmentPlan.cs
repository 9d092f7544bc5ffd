/*
 * Decides which dimension segments stay: in order, it keeps every index whose value is missing or
 * whose magnitude exceeds the tolerance. Example with tolerance 0.001: values 5, 0.0004, null and
 * -2 keep indexes 0, 2 and 3.
 */
using System;
using System.Collections.Generic;

namespace Zalnetra.ZeroDimensionCleaner
{
    internal static class ZeroSegmentPlan
    {
        /// <summary>Returns the indexes that should survive cleanup.</summary>
        /// <remarks>Missing values are kept rather than implicitly deleted.</remarks>
        internal static IList<int> KeptSegmentIndices(IList<double?> values, double tolerance)
        {
            if (values == null) throw new ArgumentNullException("values");
            if (tolerance < 0D) throw new ArgumentOutOfRangeException("tolerance");
            List<int> kept = new List<int>();
            for (int index = 0; index < values.Count; index++)
            {
                double? value = values[index];
                // A value exactly equal to the tolerance counts as zero and is dropped.
                if (!value.HasValue || Math.Abs(value.Value) > tolerance) kept.Add(index);
            }
            return kept;
        }
    }
}
