/*
 * Matching helpers: they pick the first pair of geometry candidates that look alike, compare
 * doubles within a tolerance, and test whether a square compatibility matrix allows a one-to-one
 * assignment.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalnetra.InPlaceFamilies
{
    public static class MatchPolicy
    {
        public sealed class Candidate
        {
            public long Id, CategoryId;
            public int Solids;
            public double Volume;
            public bool Supported;
        }

        public const double LengthTolerance = 3.2808398950131235e-06;
        public const double RelativeTolerance = 1e-9;
        public static readonly bool RequireMaterials;

        /// <summary>
        /// Keeps only supported candidates with a positive solid count and volume, sorted by
        /// solids, then volume, then id. Returns the first pair in that order with equal category,
        /// equal solid count and near volumes, or an empty array. The absolute floor is
        /// LengthTolerance cubed. Example: volumes 2.0 and 2.0000001 differ by 1e-7, within 2.0 ×
        /// 1e-7, so they pair.
        /// </summary>
        public static long[] ChooseCandidatePair(IEnumerable<Candidate> candidates)
        {
            var ordered = candidates.Where(x => x.Supported && x.Solids > 0 && x.Volume > 0)
                .OrderBy(x => x.Solids).ThenBy(x => x.Volume).ThenBy(x => x.Id).ToList();
            for (int first = 0; first < ordered.Count; ++first)
                for (int second = first + 1; second < ordered.Count; ++second)
                {
                    var left = ordered[first];
                    var right = ordered[second];
                    if (left.Id != right.Id && left.CategoryId == right.CategoryId && left.Solids == right.Solids
                        && Near(left.Volume, right.Volume, Math.Pow(LengthTolerance, 3), 1e-7))
                        return new[] { left.Id, right.Id };
                }
            return new long[0];
        }

        /// <summary>
        /// NaN or infinite inputs never match. Otherwise the allowed gap is the larger of the
        /// absolute tolerance and relative times the larger magnitude.
        /// </summary>
        public static bool Near(double a, double b, double absolute, double relative)
        {
            return !double.IsNaN(a) && !double.IsNaN(b) && !double.IsInfinity(a)
                && !double.IsInfinity(b) && Math.Abs(a - b) <= Math.Max(absolute,
                Math.Max(Math.Abs(a), Math.Abs(b)) * relative);
        }

        /// <summary>
        /// Returns true only if every row can get its own compatible column. Empty or non-square
        /// matrices return false. owners maps each column to the row holding it, or -1 when free.
        /// </summary>
        public static bool OneToOne(bool[,] compatible)
        {
            int items = compatible.GetLength(0);
            if (items == 0 || items != compatible.GetLength(1)) return false;
            var owners = new int[items];
            for (int index = 0; index < items; ++index) owners[index] = -1;
            for (int index = 0; index < items; ++index)
                if (!Assign(index, compatible, owners, new bool[items])) return false;
            return true;
        }

        /// <summary>
        /// Augmenting-path step: tries each unvisited compatible column and takes it if free or if
        /// its current row can move elsewhere. visited is fresh for each starting row, so a column
        /// is tried once per search.
        /// </summary>
        private static bool Assign(int i, bool[,] edges, int[] owners, bool[] visited)
        {
            for (int other = 0; other < owners.Length; ++other)
            {
                if (visited[other] || !edges[i, other]) continue;
                visited[other] = true;
                if (owners[other] < 0 || Assign(owners[other], edges, owners, visited))
                {
                    owners[other] = i;
                    return true;
                }
            }
            return false;
        }
    }
}
