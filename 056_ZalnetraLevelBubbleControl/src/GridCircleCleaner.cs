using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.LevelBubbleControl
{
    /// <summary>
    /// Clears overlapping grid circles. In each view, the shown heads of parallel straight grids
    /// that sit in one row are grouped where their circles touch or overlap; each group is spread
    /// along the row in name order (DatumSpacing.Arrange) with the clear gap between circles, and
    /// every head that moves is set on a leader. Each view is its own sub-transaction, verified
    /// before it is kept, so a view that fails is reported and leaves the others.
    /// </summary>
    internal static class GridCircleCleaner
    {
        /// <summary>Grid circle radius on the sheet: an 8 mm head.</summary>
        private const double RadiusMm = 4;
        /// <summary>The clear gap on the sheet when none is given.</summary>
        private const double AutomaticGapMm = 1;

        internal static void Run(Document doc, List<View> views, HashSet<ElementId> grids, decimal? gapMm)
        {
            if (views.Count == 0) throw new InvalidOperationException("No views were chosen.");
            HeadChangeResult result = new HeadChangeResult();
            using (Transaction tx = new Transaction(doc, "CPT - Clean grid circles"))
            {
                tx.Start();
                foreach (View view in views)
                {
                    using (SubTransaction sub = new SubTransaction(doc))
                    {
                        sub.Start();
                        try
                        {
                            List<HeadMove> moves = Plan(doc, view, grids, (double)(gapMm ?? (decimal)AutomaticGapMm));
                            foreach (HeadMove move in moves) move.Apply(view);
                            doc.Regenerate();
                            foreach (HeadMove move in moves)
                            {
                                if (!DatumHeadPicking.HeadPoints(move.Grid, view)[(int)move.End].IsAlmostEqualTo(move.To, 0.000001))
                                    throw new InvalidOperationException(move.Label + ": the head did not keep its new place.");
                            }
                            if (sub.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit rejected the head changes.");
                            result.Applied += moves.Count;
                            result.Details.Add(view.Name + " [" + view.Id + "]: " + (moves.Count == 0 ? "no overlapping circles" : string.Join(", ", moves.Select(m => m.Label)) + " moved (verified)"));
                        }
                        catch (Exception error)
                        {
                            if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
                            result.Failures.Add(view.Name + " [" + view.Id + "]: " + error.Message);
                        }
                    }
                }
                // With nothing moved the transaction is rolled back so no empty undo entry is left.
                if (result.Applied == 0) tx.RollBack();
                else if (tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit rolled back the head changes.");
            }
            ZalnetraUi.ShowReport(null, DatumHeadsCommand.Title, result.Applied == 0 ? "No heads changed" : result.Failures.Count == 0 ? "Complete" : "Completed with skipped views",
                result.Applied + " grid heads moved in " + views.Count + " view(s).\n" + string.Join("\n", result.Details) + (result.Failures.Count == 0 ? "" : "\n\nNot changed:\n" + string.Join("\n", result.Failures)));
        }

        private static List<HeadMove> Plan(Document doc, View view, HashSet<ElementId> ids, double gapMm)
        {
            // Sizes on the sheet are drawn at the view's scale: model feet = mm / 304.8 * scale.
            double radius = RadiusMm / 304.8 * view.Scale, gap = gapMm / 304.8 * view.Scale;
            List<HeadMove> heads = new List<HeadMove>();
            foreach (Grid grid in new FilteredElementCollector(doc, view.Id).OfClass(typeof(Grid)).Cast<Grid>().Where(g => !g.IsCurved && (ids == null || ids.Contains(g.Id))))
            {
                XYZ[] points = DatumHeadPicking.HeadPoints(grid, view);
                XYZ axis = DatumGeometry.InPlane(grid.Curve.GetEndPoint(1).Subtract(grid.Curve.GetEndPoint(0)), view).Normalize();
                for (int end = 0; end < 2; end++)
                {
                    if (!grid.IsBubbleVisibleInView((DatumEnds)end, view)) continue;
                    XYZ outward = end == 0 ? axis.Multiply(-1) : axis;
                    heads.Add(new HeadMove { Grid = grid, End = (DatumEnds)end, From = points[end], To = points[end], Outward = outward, Across = view.ViewDirection.CrossProduct(outward).Normalize() });
                }
            }
            // A row: heads pointing the same way whose centres lie level along that direction.
            List<List<HeadMove>> rows = new List<List<HeadMove>>();
            foreach (HeadMove head in heads)
            {
                List<HeadMove> row = rows.FirstOrDefault(r => r[0].Outward.DotProduct(head.Outward) > 0.999999 && Math.Abs(r[0].From.Subtract(head.From).DotProduct(r[0].Outward)) < radius);
                if (row == null) rows.Add(new List<HeadMove> { head }); else row.Add(head);
            }
            foreach (List<HeadMove> row in rows) Spread(row, radius, gap);
            return heads.Where(h => !h.To.IsAlmostEqualTo(h.From, 0.000001)).ToList();
        }

        /// <summary>
        /// Heads whose circles touch or overlap (within the gap) form a cluster that is arranged from
        /// its original places; a spread cluster that then reaches its neighbour joins it and the
        /// joined cluster is arranged again, until no cluster grows.
        /// </summary>
        private static void Spread(List<HeadMove> row, double radius, double gap)
        {
            XYZ across = row[0].Across;
            double[] original = row.Select(h => h.From.DotProduct(across)).ToArray(), at = (double[])original.Clone();
            int clusters = -1;
            while (true)
            {
                int[] order = Enumerable.Range(0, row.Count).OrderBy(i => at[i]).ToArray();
                List<List<int>> groups = new List<List<int>> { new List<int> { order[0] } };
                for (int index = 1; index < order.Length; index++)
                {
                    if (at[order[index]] - at[order[index - 1]] < radius * 2 + gap + 0.000001) groups[groups.Count - 1].Add(order[index]);
                    else groups.Add(new List<int> { order[index] });
                }
                if (groups.Count == clusters) break;
                clusters = groups.Count;
                foreach (List<int> group in groups.Where(g => g.Count > 1))
                {
                    double[] arranged = DatumSpacing.Arrange(group.Select(i => row[i].Grid.Name).ToArray(), group.Select(i => original[i]).ToArray(), group.Select(i => radius).ToArray(), gap);
                    for (int index = 0; index < group.Count; index++) at[group[index]] = arranged[index];
                }
            }
            for (int index = 0; index < row.Count; index++) row[index].To = row[index].From.Add(across.Multiply(at[index] - original[index]));
        }

        private sealed class HeadMove
        {
            internal Grid Grid;
            internal DatumEnds End;
            internal XYZ From, To, Outward, Across;
            internal string Label { get { return Grid.Name + " [" + Grid.Id + "] / " + End; } }

            /// <summary>
            /// The head is set at its new place on its leader (added when it has none); the elbow
            /// sits halfway between the line's end and the head.
            /// </summary>
            internal void Apply(View view)
            {
                Leader leader = Grid.GetLeader(End, view) ?? Grid.AddLeader(End, view);
                leader.Anchor = To;
                leader.Elbow = leader.End.Add(To).Divide(2);
                Grid.SetLeader(End, view, leader);
            }
        }
    }
}
