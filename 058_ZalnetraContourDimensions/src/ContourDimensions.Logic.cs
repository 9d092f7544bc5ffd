/*
 * Turns projected 2D edges and planar-face candidates into an ordered list of faces to dimension
 * along a contour. Expand flattens a group selection into leaf ids. Side or AutomaticPosition
 * fixes which side of the geometry the dimension line lies on. Plan then walks boundaries in
 * increasing U and keeps one face per step of the outer contour seen from that side.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalnetra.ContourDimensions
{
    public struct Point2 { public double U,V; public Point2(double u,double v){U=u;V=v;} }
    public sealed class Edge2 { public Point2 A,B; public Edge2(Point2 a,Point2 b){A=a;B=b;} }
    public sealed class FaceCandidate { public double U,MinV,MaxV; public string Reference; public long ElementId; }
    public static class ContourPlanner
    {
        public static List<long> Expand(IEnumerable<long> selected, Func<long,bool> isGroup, Func<long,IEnumerable<long>> members)
        {
            var seen = new HashSet<long>(); var leaves = new List<long>();
            // Members are pushed in reverse so that pops follow the given order. The seen set
            // drops repeated ids and stops group cycles.
            var stack = new Stack<long>(selected.Reverse());
            while (stack.Count > 0)
            {
                long id = stack.Pop();
                if (!seen.Add(id)) continue;
                if (isGroup(id)) foreach (var m in members(id).Reverse()) stack.Push(m); else leaves.Add(id);
                if (seen.Count > 10000) throw new InvalidOperationException("Selection exceeds this preview's group limit. Select fewer groups.");
            }
            return leaves;
        }
        /// <summary>
        /// Returns 1 when the line lies more than tolerance above every edge and -1 when it lies
        /// more than tolerance below. A line inside the V range, or within tolerance of it, is
        /// rejected.
        /// </summary>
        public static int Side(IList<Edge2> edges, double lineV, double tolerance)
        {
            if (edges.Count == 0) throw new InvalidOperationException("No visible solid geometry found.");
            double min = edges.Min(e => Math.Min(e.A.V,e.B.V)), max = edges.Max(e => Math.Max(e.A.V,e.B.V));
            if (lineV > max + tolerance) return 1;
            if (lineV < min - tolerance) return -1;
            throw new InvalidOperationException("Place the dimension line outside the selected geometry, on the side to measure.");
        }
        /// <summary>
        /// The line for automatic placement: the inset beyond the outermost edge on the side, above
        /// the highest V for 1 and below the lowest for -1.
        /// </summary>
        public static double AutomaticPosition(IList<Edge2> edges, int side, double inset)
        {
            if (edges.Count == 0) throw new InvalidOperationException("No visible solid geometry found.");
            if (side != -1 && side != 1) throw new ArgumentException("Invalid dimension side.");
            return side == 1 ? edges.Max(e => Math.Max(e.A.V,e.B.V)) + inset : edges.Min(e => Math.Min(e.A.V,e.B.V)) - inset;
        }
        public static List<FaceCandidate> Plan(IList<Edge2> edges, IList<FaceCandidate> candidates, int side, double tolerance)
        {
            if (side != -1 && side != 1) throw new ArgumentException("Invalid dimension side.");
            if (tolerance <= 0) throw new ArgumentException("Invalid geometric tolerance.");
            // Boundaries are the given candidates plus each vertical edge (U spread within
            // tolerance, V spread beyond it), added as a reference-less candidate at its mid U.
            var boundaries = candidates.Concat(edges.Where(e=>Math.Abs(e.A.U-e.B.U)<=tolerance && Math.Abs(e.A.V-e.B.V)>tolerance)
                .Select(e=>new FaceCandidate{U=(e.A.U+e.B.U)/2,Reference=null})).OrderBy(c=>c.U).ThenBy(c=>c.Reference,StringComparer.Ordinal).ToList();
            var bands = new List<List<FaceCandidate>>();
            foreach (var boundary in boundaries)
            {
                // A band groups boundaries within tolerance of the band's first U, not of its
                // latest member.
                if (bands.Count == 0 || Math.Abs(boundary.U-bands[bands.Count-1][0].U)>tolerance) bands.Add(new List<FaceCandidate>());
                bands[bands.Count-1].Add(boundary);
            }
            // The long cast keeps the edge-by-band product from overflowing before the limit
            // check.
            if ((long)edges.Count * bands.Count > 50000000L) throw new InvalidOperationException("Selection is too complex for this preview. Select a smaller group.");
            var plan = new List<FaceCandidate>();
            foreach (var band in bands)
            {
                // Elevations are multiplied by side so that outward is always the larger value.
                // low and high are the outermost edge heights just left and right of u.
                double u=band[0].U, low=double.NegativeInfinity, high=double.NegativeInfinity;
                foreach (var edge in edges)
                {
                    if (Math.Abs(edge.A.U-edge.B.U)<=tolerance) continue;
                    double e1=Math.Min(edge.A.U,edge.B.U), e2=Math.Max(edge.A.U,edge.B.U);
                    if (u < e1 - tolerance || u > e2 + tolerance) continue;
                    double f=Math.Max(0,Math.Min(1,(u-edge.A.U)/(edge.B.U-edge.A.U)));
                    double elevation=side*(edge.A.V+f*(edge.B.V-edge.A.V));
                    if (e1 < u - tolerance) low=Math.Max(low,elevation);
                    if (e2 > u + tolerance) high=Math.Max(high,elevation);
                }
                // No crossing edges, or equal heights on both sides, means no step here. For
                // example, with side 1, an edge at V 0 over U 0..2 and one at V 1 over U 2..4 give
                // low 0 and high 1 at u 2, so y is 1.
                if (double.IsNegativeInfinity(low) && double.IsNegativeInfinity(high)) continue;
                if (!double.IsNegativeInfinity(low)&&!double.IsNegativeInfinity(high)&&Math.Abs(low-high)<=tolerance) continue;
                double y=Math.Max(low,high);
                // The face needs a reference, a V extent above tolerance, and must span y in
                // side-signed terms. The tallest face wins, with ties broken by ordinal reference.
                var face=band.Where(c=>!string.IsNullOrEmpty(c.Reference)&&c.MaxV-c.MinV>tolerance).Where(c=>Math.Min(side*c.MinV,side*c.MaxV)<=y+tolerance&&Math.Max(side*c.MinV,side*c.MaxV)>=y-tolerance).OrderByDescending(c=>c.MaxV-c.MinV).ThenBy(c=>c.Reference,StringComparer.Ordinal).FirstOrDefault();
                if (face == null) throw new InvalidOperationException("An exposed contour break has no usable planar-face reference. No dimensions created.");
                plan.Add(face);
            }
            return plan;
        }
    }
}
