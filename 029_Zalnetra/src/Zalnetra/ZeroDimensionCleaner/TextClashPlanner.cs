/*
 * Plans new positions for dimension text labels along one axis. Plan turns each input into a
 * mutable span and sorts the spans by center. It then groups labels whose spans come within the
 * gap of each other into clusters, leaving single labels out. Each cluster is laid out outward
 * from its own extent, alternately left and right, while FindLeft and FindRight slide a label past
 * any span already occupied. Because the spans are updated in place, labels placed for earlier
 * clusters count as occupied too, and Validate throws rather than let a layout that still clashes
 * be returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalnetra.ZeroDimensionCleaner
{
    /// <summary>
    /// Input for one label on a single axis: Index is echoed back in the move, Origin is the anchor
    /// used to order and bound a cluster, and the label occupies Center ± HalfWidth.
    /// </summary>
    internal sealed class ClashTextInput
    {
        internal int Index;
        internal double Origin;
        internal double Center;
        internal double HalfWidth;
    }

    /// <summary>
    /// Result for one label: TargetCenter is its new center, with the same half width as its input.
    /// </summary>
    internal sealed class ClashTextMove
    {
        internal int Index;
        internal double TargetCenter;
    }

    internal static class TextClashPlanner
    {
        /// <summary>Moves the text labels of crowded clusters outward, alternating left and right.</summary>
        /// <remarks>Labels outside a crowded cluster remain where they are.</remarks>
        internal static IList<ClashTextMove> Plan(IList<ClashTextInput> source, double gap)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (gap < 0D) throw new ArgumentOutOfRangeException("gap");
            // Spans are computed once and sorted by center so that clustering can sweep left to
            // right; an empty source yields an empty move list.
            List<Working> items = source.Select(input => new Working
            {
                Input = input,
                Minimum = input.Center - input.HalfWidth,
                Maximum = input.Center + input.HalfWidth
            }).OrderBy(item => item.Input.Center).ToList();
            List<List<Working>> clusters = new List<List<Working>>();
            List<Working> cluster = null;
            double clusterMaximum = double.MinValue;
            foreach (Working item in items)
            {
                // A label starts a new cluster when its left end lies beyond the running right end
                // plus the gap, and the 1E-7 slack lets labels exactly one gap apart count as
                // clear. Example with gap 1 and half width 2: centers 10 and 11 give spans [8,12]
                // and [9,13], and 9 is not beyond 12 + 1, so the two labels cluster.
                if (cluster == null || item.Minimum > clusterMaximum + gap - 1E-7)
                {
                    // Only clusters of two or more labels are kept, so a lone label is never
                    // moved.
                    if (cluster != null && cluster.Count > 1) clusters.Add(cluster);
                    cluster = new List<Working>();
                    clusterMaximum = item.Maximum;
                }
                cluster.Add(item);
                // The running maximum keeps the widest right end, so one long label can pull
                // later, shorter ones into its cluster.
                clusterMaximum = Math.Max(clusterMaximum, item.Maximum);
            }
            // Flushes the last cluster, which the loop itself never closes.
            if (cluster != null && cluster.Count > 1) clusters.Add(cluster);

            List<ClashTextMove> moves = new List<ClashTextMove>();
            foreach (List<Working> group in clusters)
            {
                HashSet<Working> set = new HashSet<Working>(group);
                // Every label outside this cluster counts as occupied at its current span, which
                // for labels of earlier clusters is already their new position.
                List<Working> fixedOccupied = items.Where(item => !set.Contains(item)).ToList();
                // The edges cover both the labels and their origins, widened by one gap.
                // Continuing the example with origins 10 and 11, the left edge is 8 - 1 = 7 and
                // the right edge is 13 + 1 = 14.
                double leftEdge = group.Min(item => Math.Min(item.Minimum, item.Input.Origin)) - gap;
                double rightEdge = group.Max(item => Math.Max(item.Maximum, item.Input.Origin)) + gap;
                // Ordering by origin while alternating sides sends the lowest-origin label left,
                // the next one right, and so on.
                List<Working> local = group.OrderBy(item => item.Input.Origin).ToList();
                for (int pass = 0; pass < local.Count; pass++)
                {
                    Working item = local[pass];
                    double center;
                    if (pass % 2 == 0)
                    {
                        center = FindLeft(leftEdge, item.Input.HalfWidth, gap, fixedOccupied);
                        // The edge moves past the placed label plus one gap, so the next left
                        // label stacks further out. In the example the first label centers at 5,
                        // spanning [3,7], and the left edge becomes 2.
                        leftEdge = center - item.Input.HalfWidth - gap;
                    }
                    else
                    {
                        center = FindRight(rightEdge, item.Input.HalfWidth, gap, fixedOccupied);
                        // The same stacking happens on the right: the second label centers at 16,
                        // spanning [14,18].
                        rightEdge = center + item.Input.HalfWidth + gap;
                    }
                    item.Minimum = center - item.Input.HalfWidth;
                    item.Maximum = center + item.Input.HalfWidth;
                    // The placed label becomes an obstacle for every later placement, in this
                    // cluster and in later ones.
                    fixedOccupied.Add(item);
                    moves.Add(new ClashTextMove { Index = item.Input.Index, TargetCenter = center });
                }
            }
            // Checks every label after all clusters are placed; if it throws, no moves are
            // returned.
            Validate(items, gap);
            return moves;
        }

        private static double FindLeft(double edge, double halfWidth, double gap, IList<Working> occupied)
        {
            // The search starts with the label's right end on the edge. While its gap-widened span
            // overlaps an occupied span, the label jumps to one gap left of that span, and the
            // 1E-7 slack lets spans exactly one gap apart pass.
            double center = edge - halfWidth;
            Working hit;
            while ((hit = occupied.FirstOrDefault(item => center + halfWidth + gap > item.Minimum + 1E-7 && center - halfWidth - gap < item.Maximum - 1E-7)) != null)
                center = hit.Minimum - gap - halfWidth;
            return center;
        }

        private static double FindRight(double edge, double halfWidth, double gap, IList<Working> occupied)
        {
            // Mirrors FindLeft: the label starts with its left end on the edge and jumps one gap
            // to the right of each overlapping span.
            double center = edge + halfWidth;
            Working hit;
            while ((hit = occupied.FirstOrDefault(item => center + halfWidth + gap > item.Minimum + 1E-7 && center - halfWidth - gap < item.Maximum - 1E-7)) != null)
                center = hit.Maximum + gap + halfWidth;
            return center;
        }

        private static void Validate(IList<Working> items, double gap)
        {
            // After sorting by left end, each label must start at least one gap, less 1E-7, after
            // the previous label's right end.
            List<Working> sorted = items.OrderBy(item => item.Minimum).ToList();
            for (int index = 1; index < sorted.Count; index++)
                if (sorted[index].Minimum < sorted[index - 1].Maximum + gap - 1E-7) throw new InvalidOperationException("A clear text layout could not be validated.");
        }

        /// <summary>
        /// A mutable span paired with its input; Plan rewrites Minimum and Maximum on placement so
        /// that later searches and Validate see the new layout.
        /// </summary>
        private sealed class Working
        {
            internal ClashTextInput Input;
            internal double Minimum;
            internal double Maximum;
        }
    }
}
