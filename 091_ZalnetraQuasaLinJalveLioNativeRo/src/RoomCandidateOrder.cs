/*
 * Produces index tuples over a grid of per-axis choice counts in best-first order: smallest index
 * sum first, with ties broken lexicographically. Enumerate starts from the all-zero tuple and
 * works through a pending list. Each round it sorts the list with Compare, yields the front tuple,
 * and queues every neighbour that raises one axis by one. A seen set of comma-joined keys keeps
 * any tuple from being queued twice.
 */
using System;
using System.Collections.Generic;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions
{
    internal static class RoomCandidateOrder
    {
        /// <summary>
        /// Rank is the sum of the indexes, so tuples that use earlier choices overall come out
        /// first.
        /// </summary>
        private sealed class Combination
        {
            internal readonly int[] Indexes;
            internal readonly int Rank;
            internal Combination(int[] indexes)
            {
                Indexes = indexes;
                foreach (var value in indexes) Rank += value;
            }
        }

        /// <summary>
        /// Yields at most limit tuples. Example with lengths {2,3}: [0,0]; then [0,1] before [1,0]
        /// (both rank 1, lexicographic tie); then [0,2] and [1,1]; then [1,2]. Nothing is yielded
        /// for empty lengths, a non-positive limit or any non-positive length.
        /// </summary>
        internal static IEnumerable<int[]> Enumerate(IList<int> lengths, int limit)
        {
            if (lengths == null || lengths.Count == 0 || limit <= 0)
                yield break;
            foreach (var length in lengths)
                if (length <= 0)
                    yield break;

            var pending = new List<Combination>();
            pending.Add(new Combination(new int[lengths.Count]));
            var seen = new HashSet<string>(StringComparer.Ordinal);
            seen.Add(string.Join(",", pending[0].Indexes));
            int pops = 0, limitWork = Math.Max(512, limit * 8);
            while (pending.Count > 0 && pops < limit && pops < limitWork)
            {
                ++pops;
                pending.Sort(Compare);
                var selected = pending[0];
                pending.RemoveAt(0);
                yield return selected.Indexes;
                for (int axis = 0; axis < lengths.Count; ++axis)
                {
                    if (selected.Indexes[axis] + 1 >= lengths[axis])
                        continue;
                    // Each successor gets its own array, because the selected array has already
                    // been handed to the caller.
                    var next = (int[])selected.Indexes.Clone();
                    ++next[axis];
                    var key = string.Join(",", next);
                    if (seen.Add(key))
                        pending.Add(new Combination(next));
                }
            }
        }

        private static int Compare(Combination first, Combination second)
        {
            int rank = first.Rank.CompareTo(second.Rank);
            if (rank != 0)
                return rank;
            for (int index = 0; index < first.Indexes.Length; ++index)
            {
                int compared = first.Indexes[index].CompareTo(second.Indexes[index]);
                if (compared != 0)
                    return compared;
            }
            return 0;
        }
    }
}
