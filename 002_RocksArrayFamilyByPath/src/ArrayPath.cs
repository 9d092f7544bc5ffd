/*
 * Turns a set of bounded curves into one ordered, continuous path and finds points along it. The
 * constructor merges endpoints within a small tolerance into shared nodes and rejects branches and
 * gaps. It then walks from one end of the chain to the other, reversing curves as needed so each
 * starts where the previous one ends. Evaluate maps a distance along that walk to a point and a
 * unit tangent.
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
        /// Endpoints closer than this count as the same node; it is also the minimum allowed
        /// segment length.
        /// </summary>
        private const double EndpointTolerance = 1.0e-6;
        /// <summary>
        /// Curves in walking order, each oriented from start to end.
        /// </summary>
        private readonly List<Curve> curves = new List<Curve>();

        public double Length { get; private set; }

        public ArrayPath(IList<Curve> input)
        {
            if (input == null || input.Count == 0)
            {
                throw new InvalidOperationException(
                    "Select one line or a connected chain of lines or curves.");
            }

            List<XYZ> nodes = new List<XYZ>();
            // edges[n] lists the indices of input curves touching node n; starts and ends hold
            // each curve's two node indices.
            List<List<int>> edges = new List<List<int>>();
            int[] starts = new int[input.Count];
            int[] ends = new int[input.Count];
            for (int i = 0; i < input.Count; i++)
            {
                Curve curve = input[i];
                if (curve == null || !curve.IsBound || curve.Length < EndpointTolerance)
                {
                    throw new InvalidOperationException(
                        "Every path segment must be a bounded, non-zero curve.");
                }
                starts[i] = Node(nodes, edges, curve.GetEndPoint(0));
                ends[i] = Node(nodes, edges, curve.GetEndPoint(1));
                edges[starts[i]].Add(i);
                edges[ends[i]].Add(i);
            }

            // A node shared by three or more curves is a branch.
            if (edges.Any(e => e.Count > 2))
            {
                throw new InvalidOperationException(
                    "The selected path branches. Select one continuous chain.");
            }
            List<int> terminals = Enumerable.Range(0, nodes.Count)
                .Where(i => edges[i].Count == 1).ToList();
            // An open chain has exactly two nodes used once and a closed loop has none; any other
            // count means separate pieces.
            if (terminals.Count != 0 && terminals.Count != 2)
            {
                throw new InvalidOperationException(
                    "The selected path is disconnected. Select one continuous chain.");
            }

            // Starts at a terminal, preferring one on the first input curve; a loop starts at the
            // first curve's start. Example: A from (0,0) to (1,0) and B from (2,0) to (1,0) give
            // nodes 0, 1 and 2. The walk starts at node 0, adds A, moves to node 1, then adds B
            // reversed and ends at node 2, for a length of 2.
            int current = terminals.Count == 2
                ? (terminals.Contains(starts[0]) ? starts[0] : terminals.Contains(ends[0]) ? ends[0] : terminals[0])
                : starts[0];
            HashSet<int> used = new HashSet<int>();
            while (used.Count < input.Count)
            {
                // FirstOrDefault yields 0 when no unused curve touches this node, so the two
                // checks below stop the walk when the chain runs out.
                int next = edges[current].FirstOrDefault(i => !used.Contains(i));
                if (used.Contains(next))
                {
                    break;
                }
                if (!edges[current].Any(i => !used.Contains(i)))
                {
                    break;
                }
                bool startsHere = starts[next] == current;
                Curve ordered = startsHere ? input[next] : input[next].CreateReversed();
                curves.Add(ordered);
                Length += ordered.Length;
                used.Add(next);
                current = startsHere ? ends[next] : starts[next];
            }

            // Curves never reached from the starting node form a separate piece, for example a
            // second, disjoint loop.
            if (used.Count != input.Count)
            {
                throw new InvalidOperationException(
                    "The selected path is disconnected. Select one continuous chain.");
            }
        }

        private static int Node(
            List<XYZ> nodes,
            List<List<int>> edges,
            XYZ point)
        {
            // Linear search; the first existing node within tolerance is reused.
            for (int i = 0; i < nodes.Count; i++)
            {
                if (nodes[i].DistanceTo(point) <= EndpointTolerance)
                {
                    return i;
                }
            }

            nodes.Add(point);
            edges.Add(new List<int>());
            return nodes.Count - 1;
        }

        public void Evaluate(double distance, out XYZ point, out XYZ tangent)
        {
            // Distance is clamped to the path, then reduced by each whole segment until it falls
            // inside one. With segments of 3 and 2 and a distance of 4, the second segment is used
            // at 1, a normalized parameter of 0.5.
            distance = Math.Max(0.0, Math.Min(Length, distance));
            Curve active = curves[curves.Count - 1];
            foreach (Curve curve in curves)
            {
                active = curve;
                // A distance equal to a segment's length moves on to the next segment's start; the
                // last segment takes any rounding remainder.
                if (distance < curve.Length - 1.0e-9 ||
                    object.ReferenceEquals(curve, curves[curves.Count - 1]))
                {
                    break;
                }
                distance -= curve.Length;
            }

            double parameter = Math.Min(1.0, distance / active.Length);
            // For lines and arcs the normalized parameter is proportional to length. Other curves
            // are bisected 40 times on the normalized parameter, comparing the length of a trimmed
            // clone with the target distance.
            if (!(active is Line) && !(active is Arc) &&
                parameter > 1.0e-10 && parameter < (1.0 - 1.0e-10))
            {
                double low = 0.0;
                double high = 1.0;
                for (int i = 0; i < 40; i++)
                {
                    double middle = 0.5 * (low + high);
                    using (Curve test = active.Clone())
                    {
                        test.MakeBound(active.GetEndParameter(0), active.ComputeRawParameter(middle));
                        if (test.Length < distance)
                        {
                            low = middle;
                        }
                        else
                        {
                            high = middle;
                        }
                    }
                }
                parameter = 0.5 * (low + high);
            }

            point = active.Evaluate(parameter, true);
            tangent = active.ComputeDerivatives(parameter, true).BasisX;
            // If the derivative vanishes, the tangent falls back to the chord direction, and to
            // the Y axis if that is zero too.
            if (tangent == null || tangent.GetLength() < 1.0e-9)
            {
                tangent = active.GetEndPoint(1) - active.GetEndPoint(0);
            }
            tangent = tangent.GetLength() < 1.0e-9
                ? Autodesk.Revit.DB.XYZ.BasisY : tangent.Normalize();
        }
    }
}
