/*
 * Merges edge endpoints that lie within a tolerance into shared nodes, then walks from node to
 * node, splicing the edges' point lists and reading an edge backwards when it is entered from its
 * end. Node lookup uses a grid keyed by cell, so each search checks only nine cells. A node
 * touched by more than two edge ends is rejected, so every chain is a simple path or loop.
 */
using System;
using System.Collections.Generic;

namespace Rocks.ArrayFamilyByPath;

// Orders independently drawn edges into continuous chains. A free endpoint
// becomes a degree-one junction, so open chains are preserved.

internal static class SmartInsulationChains
{
    /// <summary>
    /// A merged endpoint; Edges holds an edge index once per end that lands here, so a single edge
    /// whose ends meet appears twice.
    /// </summary>
    private sealed class Node
    {
        public InsulationPoint2 Point;
        public readonly List<int> Edges = new List<int>();
    }

    public static IList<IList<InsulationPoint2>> Join(
        IList<IList<InsulationPoint2>> edges,
        double tolerance)
    {
        List<Node> nodes = new List<Node>();
        Dictionary<string, List<int>> buckets = new Dictionary<string, List<int>>();
        int[] starts = new int[edges.Count];
        int[] ends = new int[edges.Count];
        for (int i = 0; i < edges.Count; i++)
        {
            if (edges[i].Count < 2)
                throw new ArgumentException("An input edge is empty.");
            // Ends of consecutive edges resolve to the same node index, and that shared index is
            // what links the edges; an edge whose ends meet gets starts[i] equal to ends[i].
            starts[i] = FindNode(edges[i][0], tolerance, nodes, buckets);
            ends[i] = FindNode(edges[i][edges[i].Count - 1], tolerance, nodes, buckets);
            nodes[starts[i]].Edges.Add(i);
            nodes[ends[i]].Edges.Add(i);
        }
        foreach (Node node in nodes)
        {
            if (node.Edges.Count > 2)
                throw new ArgumentException(
                    "The drawn paths branch at an endpoint. Draw each unbranched chain separately.");
        }

        List<IList<InsulationPoint2>> chains = new List<IList<InsulationPoint2>>();
        bool[] used = new bool[edges.Count];

        // Start chain construction at genuine endpoints first. Closed curves
        // have no endpoints and are still processed by the complete pass.
        for (int pass = 0; pass < 2; pass++)
        {
            // In the second pass, a node whose edges were all consumed yields an empty chain,
            // which the size check below discards; the same happens in the first pass at the far
            // end of an open chain already walked.
            for (int startNode = 0; startNode < nodes.Count; startNode++)
            {
                if (pass == 0 && nodes[startNode].Edges.Count != 1)
                    continue;
                int node = startNode;
                List<InsulationPoint2> chain = new List<InsulationPoint2>();
                while (true)
                {
                    int edge = -1;
                    foreach (int candidate in nodes[node].Edges)
                    {
                        if (!used[candidate])
                        {
                            edge = candidate;
                            break;
                        }
                    }
                    if (edge < 0)
                        break;
                    used[edge] = true;
                    // Entering at the edge's start node reads it forward; otherwise it is read
                    // from its last point back, and the walk continues from the opposite node.
                    bool forward = starts[edge] == node;
                    IList<InsulationPoint2> points = edges[edge];
                    for (int i = 0; i < points.Count; i++)
                    {
                        InsulationPoint2 point = points[forward ? i : points.Count - 1 - i];
                        // The repeated joint point, and any point within tolerance of the previous
                        // one, is dropped, so a chain has no near-duplicate neighbours.
                        if (chain.Count == 0 || (point - chain[chain.Count - 1]).Length > tolerance)
                            chain.Add(point);
                    }
                    node = forward ? ends[edge] : starts[edge];
                }
                if (chain.Count >= 2)
                    chains.Add(chain);
            }
        }
        return chains;
    }

    private static int FindNode(
        InsulationPoint2 point,
        double tolerance,
        List<Node> nodes,
        Dictionary<string, List<int>> buckets)
    {
        // The cell size equals the tolerance, so any point within tolerance lies in the same cell
        // or one of its eight neighbours; for example, tolerance 0.01 and (0.025, -0.003) give
        // cell 2:-1.
        long x = (long)Math.Floor(point.X / tolerance);
        long y = (long)Math.Floor(point.Y / tolerance);
        for (int dx = -1; dx <= 1; dx++)
        for (int dy = -1; dy <= 1; dy++)
        {
            List<int> candidates;
            if (!buckets.TryGetValue((x + dx) + ":" + (y + dy), out candidates))
                continue;
            foreach (int candidate in candidates)
            {
                // The first stored node within tolerance wins, so when several lie close the
                // result depends on insertion order.
                if ((point - nodes[candidate].Point).Length <= tolerance)
                    return candidate;
            }
        }
        int result = nodes.Count;
        nodes.Add(new Node { Point = point });
        string key = x + ":" + y;
        List<int> target;
        if (!buckets.TryGetValue(key, out target))
        {
            target = new List<int>();
            buckets.Add(key, target);
        }
        target.Add(result);
        return result;
    }
}
