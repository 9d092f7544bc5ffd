/*
 * Turns a 2D polyline into closed outlines of a given width, cut into repeated dashes along the
 * path. In continuous mode, dashes are spaced over the whole polyline length, and BuildRibbon
 * turns each distance range into a mitred strip that bends with the path. Otherwise each segment
 * gets its own rectangular dashes, and each interior vertex gets a convex joint patch from
 * ConvexHull. The plan's raw count tallies dash polygons only, not joint patches.
 */
using System;
using System.Collections.Generic;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Converts coordination points into waterproofing coating geometry. The output is
    /// deliberately split into repeated fragments so structural openings/intersections
    /// cannot force the whole centerline chain to be split or hidden.
    /// </summary>
    internal static class WaterproofRibbonPlanner
    {
        /// <summary>
        /// Tolerance for zero-length segments, coincident points and empty dashes.
        /// </summary>
        private const double MinimumLength = 1.0e-8;

        public static WaterproofRibbonPlan Create(IList<InsulationPoint2> path, double width,
            double repeatsPerUnit, double fillRatio)
        {
            return Create(path, width, repeatsPerUnit, fillRatio, false);
        }

        public static WaterproofRibbonPlan Create(IList<InsulationPoint2> path, double width,
            double repeatsPerUnit, double fillRatio, bool continuousPath)
        {
            if (path == null || path.Count < 2)
                throw new ArgumentException("A waterproofing path needs at least two points.", "path");
            if (width <= 0.0)
                throw new ArgumentOutOfRangeException("width");
            if (repeatsPerUnit <= 0.0)
                throw new ArgumentOutOfRangeException("repeatsPerUnit");

            // Clamps the fill share of each repeat into 0.15..0.95, so 1.2 becomes 0.95 and 0
            // becomes 0.15.
            fillRatio = Math.Max(0.15, Math.Min(0.95, fillRatio));
            List<InsulationLoop2> loops = new List<InsulationLoop2>();
            int raw = 0;
            double half = width * 0.5;
            if (continuousPath)
            {
                double full = PolylineLength(path);
                // A path 10 units long at 0.5 repeats per unit gives 5 dashes with a step of 2.
                int dashes = Math.Max(1, (int)Math.Round(full * repeatsPerUnit));
                if (dashes > 5000)
                    throw new ArgumentException("This chain exceeds 5000 dashes. Split the chain or reduce density.");
                double step = full / dashes;
                double length = step * fillRatio;
                // On a closed path, dashes are centred at half steps (1, 3, ..., 9 in the
                // example), so exactly `dashes` fit. An open path gets one extra dash centred on
                // each step boundary (0, 2, ..., 10), and its first and last dashes are clipped to
                // half length.
                bool loop = (path[0] - path[path.Count - 1]).Length < MinimumLength;
                for (int i = 0; i < dashes + (loop ? 0 : 1); i++)
                {
                    double center = (i + (loop ? 0.5 : 0.0)) * step;
                    double start = Math.Max(0.0, center - length * 0.5);
                    double end = Math.Min(full, center + length * 0.5);
                    IList<InsulationPoint2> ribbon = BuildRibbon(path, start, end, half);
                    // Ranges that BuildRibbon cannot turn into a strip come back with fewer than
                    // three points and are dropped.
                    if (ribbon.Count >= 3) { loops.Add(new InsulationLoop2(ribbon)); raw++; }
                }
                if (loops.Count == 0)
                    throw new ArgumentException("The waterproofing path is too short.", "path");
                return new WaterproofRibbonPlan(loops, raw);
            }

            // Each segment is dashed on its own, so segments below the tolerance produce nothing.
            for (int segment = 0; segment < path.Count - 1; segment++)
            {
                InsulationPoint2 start = path[segment];
                InsulationPoint2 end = path[segment + 1];
                InsulationPoint2 delta = end - start;
                double length = delta.Length;
                if (length < MinimumLength)
                    continue;
                InsulationPoint2 direction = delta.Normalized();
                InsulationPoint2 normal = new InsulationPoint2(-direction.Y, direction.X);
                int dashes = Math.Max(1, (int)Math.Round(length * repeatsPerUnit));
                double step = length / dashes;
                double dashLength = step * fillRatio;

                // Boundaries are inclusive so adjacent segments share exact cap points.
                for (int i = 0; i <= dashes; i++)
                {
                    // With length 10, density 0.5 and fill 0.5, the step is 2 and the dash is 1,
                    // giving six dashes from [0, 0.5] to [9.5, 10].
                    double center = i * step;
                    double a = Math.Max(0.0, center - dashLength * 0.5);
                    double b = Math.Min(length, center + dashLength * 0.5);
                    if (b - a < MinimumLength)
                        continue;
                    InsulationPoint2 p0 = start + direction * a;
                    InsulationPoint2 p1 = start + direction * b;
                    // Corners run forward along the left edge and back along the right, so every
                    // rectangle has the same winding.
                    loops.Add(new InsulationLoop2(new List<InsulationPoint2> {
                        p0 + normal * half, p1 + normal * half,
                        p1 - normal * half, p0 - normal * half
                    }));
                    raw++;
                }
            }

            // The hull of the two end caps meeting at a vertex fills the wedge left where adjacent
            // rectangles diverge. On a straight vertex, the four points are collinear, the hull
            // has only two points, and no patch is added.
            for (int i = 1; i < path.Count - 1; i++)
            {
                InsulationPoint2 before = (path[i] - path[i - 1]).Normalized();
                InsulationPoint2 after = (path[i + 1] - path[i]).Normalized();
                if (before.Length < MinimumLength || after.Length < MinimumLength)
                    continue;
                InsulationPoint2 n0 = new InsulationPoint2(-before.Y, before.X) * half;
                InsulationPoint2 n1 = new InsulationPoint2(-after.Y, after.X) * half;
                IList<InsulationPoint2> joint = ConvexHull(new List<InsulationPoint2> {
                    path[i] + n0, path[i] - n0, path[i] + n1, path[i] - n1
                });
                if (joint.Count >= 3)
                    loops.Add(new InsulationLoop2(joint));
            }

            // Reached only when every segment is below the tolerance.
            if (loops.Count == 0)
                throw new ArgumentException("The waterproofing path is too short.", "path");
            return new WaterproofRibbonPlan(loops, raw);
        }

        /// <summary>
        /// Gives the total distance on the same scale BuildRibbon uses to measure from the path
        /// start.
        /// </summary>
        private static double PolylineLength(IList<InsulationPoint2> path)
        {
            double value = 0.0;
            for (int i = 0; i < path.Count - 1; i++)
                value += (path[i + 1] - path[i]).Length;
            return value;
        }

        /// <summary>
        /// Collects the centreline points lying between distances from and to. It then offsets each
        /// point to both sides and joins the left side forward with the right side backward.
        /// </summary>
        private static IList<InsulationPoint2> BuildRibbon(IList<InsulationPoint2> path, double from,
            double to, double halfWidth)
        {
            List<InsulationPoint2> flat = new List<InsulationPoint2>();
            double walked = 0.0;
            for (int i = 0; i < path.Count - 1; i++)
            {
                InsulationPoint2 delta = path[i + 1] - path[i];
                double length = delta.Length;
                double segmentFrom = walked;
                double segmentTo = walked + length;
                // The overlap test is inclusive, so a range ending exactly on a vertex also meets
                // the next segment; the following check drops that zero-length piece.
                if (length > MinimumLength && to >= segmentFrom && from <= segmentTo)
                {
                    double clippedFrom = Math.Max(from, segmentFrom);
                    double clippedTo = Math.Min(to, segmentTo);
                    if (clippedTo > clippedFrom + MinimumLength)
                    {
                        InsulationPoint2 direction = delta * (1.0 / length);
                        // AddUnique keeps a vertex that ends one clipped piece and starts the next
                        // from being stored twice.
                        AddUnique(flat, path[i] + direction * (clippedFrom - segmentFrom));
                        AddUnique(flat, path[i] + direction * (clippedTo - segmentFrom));
                    }
                }
                walked = segmentTo;
            }
            // An empty result is filtered out by the caller's three-point check.
            if (flat.Count < 2)
                return new List<InsulationPoint2>();

            List<InsulationPoint2> left = new List<InsulationPoint2>();
            List<InsulationPoint2> right = new List<InsulationPoint2>();
            for (int i = 0; i < flat.Count; i++)
            {
                // End points use their only segment's direction, while interior points use the
                // bisector of the incoming and outgoing directions.
                InsulationPoint2 direction;
                if (i == 0)
                    direction = (flat[1] - flat[0]).Normalized();
                else if (i == flat.Count - 1)
                    direction = (flat[i] - flat[i - 1]).Normalized();
                else
                    direction = ((flat[i] - flat[i - 1]).Normalized()
                              + (flat[i + 1] - flat[i]).Normalized()).Normalized();
                InsulationPoint2 normal = new InsulationPoint2(-direction.Y, direction.X);
                double expansion = 1.0;
                if (i > 0 && i < flat.Count - 1)
                {
                    InsulationPoint2 incoming = (flat[i] - flat[i - 1]).Normalized();
                    // This is the cosine between the incoming segment and the bisector. Dividing
                    // the offset by it keeps mitred edges halfWidth from both segments: a
                    // right-angle turn gives about 0.707, widening the offset by about 1.41. Below
                    // 0.25 the method throws instead.
                    double alignment = incoming.X * direction.X + incoming.Y * direction.Y;
                    if (alignment < 0.25)
                        throw new ArgumentException("This waterproof corner is too acute for a clean ribbon.");
                    expansion = 1.0 / alignment;
                }
                left.Add(flat[i] + normal * (halfWidth * expansion));
                right.Add(flat[i] - normal * (halfWidth * expansion));
            }
            // Reversing the right side makes the combined list run once around the strip instead
            // of zigzagging across it.
            right.Reverse();
            left.AddRange(right);
            return left;
        }

        /// <summary>
        /// Only the last stored point is compared, so earlier repeats are not detected.
        /// </summary>
        private static void AddUnique(IList<InsulationPoint2> points, InsulationPoint2 point)
        {
            if (points.Count == 0 || (points[points.Count - 1] - point).Length > MinimumLength)
                points.Add(point);
        }

        /// <summary>
        /// Uses a monotone-chain hull, which sorts the caller's list in place. It builds the lower
        /// chain left to right and the upper chain right to left, popping points that do not make a
        /// left turn beyond 1e-10, so collinear and duplicate points are dropped.
        /// </summary>
        private static IList<InsulationPoint2> ConvexHull(List<InsulationPoint2> points)
        {
            points.Sort(delegate(InsulationPoint2 a, InsulationPoint2 b)
            {
                int x = a.X.CompareTo(b.X);
                return x == 0 ? a.Y.CompareTo(b.Y) : x;
            });
            List<InsulationPoint2> hull = new List<InsulationPoint2>();
            foreach (InsulationPoint2 point in points)
            {
                while (hull.Count >= 2 && InsulationPoint2.Cross(
                    hull[hull.Count - 1] - hull[hull.Count - 2],
                    point - hull[hull.Count - 1]) <= 1.0e-10)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(point);
            }
            // The upper pass may not pop below this count, which protects the finished lower
            // chain.
            int lower = hull.Count + 1;
            for (int i = points.Count - 2; i >= 0; i--)
            {
                InsulationPoint2 point = points[i];
                while (hull.Count >= lower && InsulationPoint2.Cross(
                    hull[hull.Count - 1] - hull[hull.Count - 2],
                    point - hull[hull.Count - 1]) <= 1.0e-10)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(point);
            }
            // The upper pass ends by re-adding the first sorted point, which is already first in
            // the hull.
            if (hull.Count > 1) hull.RemoveAt(hull.Count - 1);
            return hull;
        }
    }
}
