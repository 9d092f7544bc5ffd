using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ZENTANOR.SplitFloor
{
    /// <summary>A point or direction in the floor's plan.</summary>
    internal struct Point2
    {
        public readonly double X, Y;
        public Point2(double x, double y) { X = x; Y = y; }
        public double DistanceTo(Point2 other) => Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));
        public double Angle => Math.Atan2(Y, X);
    }

    /// <summary>
    /// One directed half of a plan curve: its ends, the direction in which it leaves its start, and
    /// the index of its reversed twin in the same graph.
    /// </summary>
    internal sealed class PlanarEdge<T>
    {
        public T Curve;
        public int Twin;
        public Point2 Start, End, Departure;
    }

    /// <summary>A split floor piece: its loops (outer boundary first, then holes) and their unit-height prism.</summary>
    internal sealed class NativeFloorRegion
    {
        public List<CurveLoop> Loops = new List<CurveLoop>();
        public Solid Prism;
        /// <summary>The prism is one unit high, so its volume is the plan area.</summary>
        public double Area => Prism.Volume;
    }

    /// <summary>The combinatorial rules of the split: faces of a planar graph, enclosing regions, periodic intervals.</summary>
    internal static class SplitFloorGeometry
    {
        /// <summary>
        /// Traces every face of the planar graph, each keeping the face on its left: from an edge's
        /// end the next edge is the first one clockwise from the way back. Bounded faces come out
        /// counterclockwise, the outside of each connected part clockwise. Every edge is in one face.
        /// </summary>
        public static List<List<PlanarEdge<T>>> TraceFaces<T>(IList<PlanarEdge<T>> graph, double tolerance)
        {
            var faces = new List<List<PlanarEdge<T>>>();
            var used = new bool[graph.Count];
            for (int first = 0; first < graph.Count; first++)
            {
                if (used[first]) continue;
                var face = new List<PlanarEdge<T>>();
                int edge = first;
                while (!used[edge])
                {
                    used[edge] = true;
                    face.Add(graph[edge]);
                    edge = Next(graph, edge, tolerance);
                }
                if (edge != first)
                    throw new InvalidOperationException("The split curves do not form a planar graph: an edge is reached twice.");
                faces.Add(face);
            }
            return faces;
        }

        private static int Next<T>(IList<PlanarEdge<T>> graph, int edge, double tolerance)
        {
            PlanarEdge<T> arriving = graph[edge];
            double back = graph[arriving.Twin].Departure.Angle;
            int best = arriving.Twin;
            double bestTurn = 2 * Math.PI;
            for (int i = 0; i < graph.Count; i++)
            {
                if (i == arriving.Twin || graph[i].Start.DistanceTo(arriving.End) > tolerance) continue;
                // The clockwise turn from the way back to this edge, in (0, 2pi].
                double turn = back - graph[i].Departure.Angle;
                while (turn <= 1e-12) turn += 2 * Math.PI;
                while (turn > 2 * Math.PI) turn -= 2 * Math.PI;
                if (turn < bestTurn) { bestTurn = turn; best = i; }
            }
            return best;
        }

        /// <summary>
        /// The smallest region (areas ascending) that is larger than the ring and contains it; -1 when
        /// none does. A region of the ring's own size is the ring's inside, not its host.
        /// </summary>
        public static int EnclosingRegion(double ringArea, IList<double> regionAreas, Func<int, bool> contains, double tolerance)
        {
            for (int i = 0; i < regionAreas.Count; i++)
            {
                if (regionAreas[i] <= ringArea + tolerance) continue;
                if (contains(i)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Keeps each piece of a periodic curve once. Pieces of a closed curve are kept by their start
        /// within one period from the curve's start; pieces of an open one must overlap its drawn
        /// domain, and of the copies one period apart the one overlapping it most is kept.
        /// </summary>
        public static List<int> SelectPeriodicIntervals(IList<double> starts, IList<double> ends, double bound0, double bound1, double period, bool closed)
        {
            const double epsilon = 1e-9;
            var chosen = new Dictionary<long, int>();
            var keys = new List<double>();
            for (int i = 0; i < starts.Count; i++)
            {
                double overlap = Math.Min(ends[i], bound1) - Math.Max(starts[i], bound0);
                if (closed ? starts[i] < bound0 - epsilon || starts[i] >= bound0 + period - epsilon : overlap <= epsilon) continue;
                // Copies one period apart share the start folded into the first period.
                double folded = starts[i] - bound0;
                folded -= Math.Floor(folded / period + epsilon) * period;
                int key = keys.FindIndex(k => Math.Abs(k - folded) < epsilon || Math.Abs(Math.Abs(k - folded) - period) < epsilon);
                if (key < 0) { keys.Add(folded); key = keys.Count - 1; }
                if (!chosen.TryGetValue(key, out int previous)
                    || overlap > Math.Min(ends[previous], bound1) - Math.Max(starts[previous], bound0))
                    chosen[key] = i;
            }
            return chosen.Values.OrderBy(i => i).ToList();
        }
    }
}
