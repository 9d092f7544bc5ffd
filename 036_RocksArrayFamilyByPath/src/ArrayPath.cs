/*
 * Turns an unordered set of bounded curves into one ordered chain with consistent direction, and
 * maps a distance along that chain to a point and a unit tangent. The constructor merges endpoints
 * within a tolerance into shared nodes and rejects branches, gaps and degenerate segments. It then
 * walks from one free end, or from the first curve on a closed loop, reversing curves as needed.
 * Evaluate then walks the ordered segments by cumulative length, and for curves not parameterized
 * by arc length it finds the matching parameter by bisection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class ArrayPath
    {
        /// <summary>
        /// Endpoints closer than this, in the curves' own length units, count as the same node.
        /// Curves shorter than this are rejected.
        /// </summary>
        private const double EndpointTolerance = 1e-6;
        private readonly List<Curve> curves = new List<Curve>();
        public double Length { get; private set; }

        /// <summary>
        /// The nodes are the distinct endpoints. edges[n] lists the indices of the curves touching
        /// node n, and start and end record each curve's two nodes.
        /// </summary>
        public ArrayPath(IList<Curve> input)
        {
            if (input == null || input.Count == 0) throw new InvalidOperationException("Select one line or a connected chain of lines or curves.");

            List<XYZ> nodes = new List<XYZ>();
            List<List<int>> edges = new List<List<int>>();
            int[] start = new int[input.Count];
            int[] end = new int[input.Count];
            for (int i = 0; i < input.Count; i++)
            {
                Curve curve = input[i];
                if (curve == null || !curve.IsBound || curve.Length < EndpointTolerance) throw new InvalidOperationException("Every path segment must be a bounded, non-zero curve.");
                start[i] = Node(nodes, edges, curve.GetEndPoint(0));
                end[i] = Node(nodes, edges, curve.GetEndPoint(1));
                edges[start[i]].Add(i);
                edges[end[i]].Add(i);
            }
            // A node shared by three or more curves means a branch.
            if (edges.Any(delegate(List<int> e) { return e.Count > 2; })) throw new InvalidOperationException("The selected path branches. Select one continuous chain.");
            // Nodes used by only one curve are free ends: an open chain has exactly two, and a
            // closed loop has none.
            List<int> terminals = Enumerable.Range(0, nodes.Count).Where(delegate(int i) { return edges[i].Count == 1; }).ToList();
            if (terminals.Count != 0 && terminals.Count != 2) throw new InvalidOperationException("The selected path is disconnected. Select one continuous chain.");
            // An open chain starts at curve 0's free end when it has one; otherwise it starts at
            // the first terminal. A loop starts at curve 0's start point.
            int current = terminals.Count == 2 ? (terminals.Contains(start[0]) ? start[0] : terminals.Contains(end[0]) ? end[0] : terminals[0]) : start[0];

            HashSet<int> used = new HashSet<int>();
            while (used.Count < input.Count)
            {
                // FirstOrDefault yields 0 when no unused curve remains, so the next two checks
                // stop the walk when that 0 is already used or when no unused curve actually
                // touches this node.
                int next = edges[current].FirstOrDefault(delegate(int i) { return !used.Contains(i); });
                if (used.Contains(next)) break;
                if (!edges[current].Any(delegate(int i) { return !used.Contains(i); })) break;
                // A curve reached through its end node is reversed, so every stored curve runs
                // forward along the chain and current moves to its far end.
                bool fromStart = start[next] == current;
                Curve curve = fromStart ? input[next] : input[next].CreateReversed();
                curves.Add(curve);
                Length += curve.Length;
                used.Add(next);
                current = fromStart ? end[next] : start[next];
            }
            // Stopping early means some curves were never reached from the start node, for example
            // two separate loops or pieces.
            if (used.Count != input.Count) throw new InvalidOperationException("The selected path is disconnected. Select one continuous chain.");
        }

        /// <summary>
        /// A linear scan returns the first existing node within tolerance of the point, or appends
        /// a new node with an empty edge list.
        /// </summary>
        private static int Node(List<XYZ> nodes, List<List<int>> edges, XYZ point)
        {
            for (int i = 0; i < nodes.Count; i++) if (nodes[i].DistanceTo(point) <= EndpointTolerance) return i;
            nodes.Add(point);
            edges.Add(new List<int>());
            return nodes.Count - 1;
        }

        /// <summary>
        /// Out-of-range distances are clamped to the chain's ends. The 1e-9 slack moves a distance
        /// sitting exactly on a joint to the start of the next segment, and the last segment
        /// absorbs any remainder. For example, with segments of length 3 and 4, a distance of 5
        /// skips the first, leaves 2, and gives t = 0.5 on the second line.
        /// </summary>
        public void Evaluate(double distance, out XYZ point, out XYZ tangent)
        {
            distance = Math.Max(0, Math.Min(Length, distance));
            Curve selected = curves[curves.Count - 1];
            foreach (Curve segment in curves)
            {
                selected = segment;
                if (distance < segment.Length - 1e-9 || ReferenceEquals(segment, curves[curves.Count - 1])) break;
                distance -= segment.Length;
            }
            double t = Math.Min(1, distance / selected.Length);
            // Parameters at or near 0 or 1 already match the ends, so they skip the search.
            if (!(selected is Line) && !(selected is Arc) && t > 1e-10 && t < 1 - 1e-10)
            {
                // Revit curves are parameterized by arc length only for Line and Arc.
                double lo = 0, hi = 1;
                // Bisection finds the normalized parameter whose partial length matches distance.
                // Forty halvings give a zalnetra of about 1e-12.
                for (int i = 0; i < 40; i++)
                {
                    double mid = (lo + hi) / 2;
                    using (Curve clone = selected.Clone())
                    {
                        // The clone is bounded from the curve's start to the raw parameter for
                        // mid, and its length is compared with the target distance.
                        clone.MakeBound(selected.GetEndParameter(0), selected.ComputeRawParameter(mid));
                        if (clone.Length < distance) lo = mid; else hi = mid;
                    }
                }
                t = (lo + hi) / 2;
            }
            // Both calls use normalized parameters, matching the 0 to 1 value of t found above.
            point = selected.Evaluate(t, true);
            tangent = selected.ComputeDerivatives(t, true).BasisX;
            // If the derivative is missing or too small, the chord of the segment is used; if that
            // is degenerate too, the Y axis is used, so the tangent is always unit length.
            if (tangent == null || tangent.GetLength() < 1e-9) tangent = selected.GetEndPoint(1) - selected.GetEndPoint(0);
            tangent = tangent.GetLength() < 1e-9 ? XYZ.BasisY : tangent.Normalize();
        }
    }
}
