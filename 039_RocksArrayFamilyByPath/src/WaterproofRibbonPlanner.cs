/*
 * Turns a 2D polyline into closed outline polygons that mark it with evenly spaced dashes of a
 * given width, returned as a WaterproofRibbonPlan holding the loops and a dash count. In
 * continuous mode the spacing is measured over the whole path and each dash is traced along the
 * polyline by BuildRibbon, bending through vertices with mitred offsets. Otherwise each segment
 * gets its own straight rectangular dashes, and each bent interior vertex gets an extra ConvexHull
 * patch to cover the corner. These patches are not counted as dashes.
 */
using System;
using System.Collections.Generic;

namespace Rocks.ArrayFamilyByPath
{
    internal static class WaterproofRibbonPlanner
    {
        /// <summary>
        /// Distance tolerance shared by the degenerate-segment checks, the closed-path test and the
        /// duplicate-point filter in AddUnique.
        /// </summary>
        private const double MinimumLength = 0.00000001;

        public static WaterproofRibbonPlan Create(
            IList<InsulationPoint2> path,
            double width,
            double repeatsPerUnit,
            double fillRatio)
        {
            // Defaults to per-segment mode.
            return Create(path, width, repeatsPerUnit, fillRatio, false);
        }

        public static WaterproofRibbonPlan Create(
            IList<InsulationPoint2> path,
            double width,
            double repeatsPerUnit,
            double fillRatio,
            bool continuousPath)
        {
            if (path == null || path.Count < 2)
            {
                throw new ArgumentException("A waterproofing path needs at least two points.", "path");
            }

            if (width <= 0)
            {
                throw new ArgumentOutOfRangeException("width");
            }

            if (repeatsPerUnit <= 0)
            {
                throw new ArgumentOutOfRangeException("repeatsPerUnit");
            }

            // Clamping keeps every dash at least 15% of its pitch and leaves a gap of at least 5%,
            // so dashes neither vanish nor merge; out-of-range ratios are corrected rather than
            // rejected.
            fillRatio = Math.Max(0.15, Math.Min(0.95, fillRatio));
            double halfWidth = width * 0.5;
            var loops = new List<InsulationLoop2>();
            int ribbons = 0;

            if (continuousPath)
            {
                double length = PolylineLength(path);
                // Math.Round rounds half to even, so 2.5 repeats give 2 dashes; a zero-length path
                // still gets one dash, which then yields no outline and fails below.
                int dashCount = Math.Max(1, (int)Math.Round(length * repeatsPerUnit));
                if (dashCount > 5000)
                {
                    throw new ArgumentException(
                        "This chain exceeds 5000 dashes. Split the chain or reduce density.");
                }

                double pitch = length / dashCount;
                double dash = pitch * fillRatio;
                bool closedInterior = (path[0] - path[path.Count - 1]).Length < MinimumLength;
                // An open path gets one extra dash so both ends are marked: length 10,
                // repeatsPerUnit 0.5 and fillRatio 0.5 give pitch 2 and dash 1, centres at 0, 2,
                // ..., 10, with the end dashes clipped to [0, 0.5] and [9.5, 10]. A closed path
                // shifts centres by half a pitch to 1, 3, ..., 9, so the gap across the seam
                // equals every other gap.
                for (int index = 0; index < dashCount + (closedInterior ? 0 : 1); index++)
                {
                    double center = (index + (closedInterior ? 0.5 : 0.0)) * pitch;
                    double from = Math.Max(0, center - dash * 0.5);
                    double to = Math.Min(length, center + dash * 0.5);
                    // BuildRibbon throws on a corner that is too sharp, and that exception
                    // propagates out of Create.
                    IList<InsulationPoint2> outline = BuildRibbon(path, from, to, halfWidth);
                    if (outline.Count >= 3)
                    {
                        loops.Add(new InsulationLoop2(outline));
                        ribbons++;
                    }
                }

                // Reached when every dash outline came back with fewer than three points, as on a
                // path whose points all coincide.
                if (loops.Count == 0)
                {
                    throw new ArgumentException("The waterproofing path is too short.", "path");
                }

                return new WaterproofRibbonPlan(loops, ribbons);
            }

            // Per-segment mode restarts the dash pattern at each vertex, so spacing follows each
            // segment's own length rather than the whole path.
            for (int segment = 0; segment < path.Count - 1; segment++)
            {
                InsulationPoint2 start = path[segment];
                InsulationPoint2 end = path[segment + 1];
                InsulationPoint2 delta = end - start;
                double length = delta.Length;
                if (length < MinimumLength)
                {
                    continue;
                }

                InsulationPoint2 along = delta.Normalized();
                // Left-hand perpendicular of the unit direction, used to offset both long edges by
                // halfWidth.
                InsulationPoint2 across = new InsulationPoint2(-along.Y, along.X);
                int dashCount = Math.Max(1, (int)Math.Round(length * repeatsPerUnit));
                double pitch = length / dashCount;
                double dash = pitch * fillRatio;
                // Running to dashCount inclusive puts a half dash at both ends of every segment,
                // so two half dashes meet at each shared vertex.
                for (int index = 0; index <= dashCount; index++)
                {
                    double center = index * pitch;
                    double from = Math.Max(0, center - dash * 0.5);
                    double to = Math.Min(length, center + dash * 0.5);
                    if (to - from < MinimumLength)
                    {
                        continue;
                    }

                    InsulationPoint2 dashStart = start + along * from;
                    InsulationPoint2 dashEnd = start + along * to;
                    // Corners go upper start, upper end, lower end, lower start, so the rectangle
                    // does not cross itself.
                    loops.Add(new InsulationLoop2(new List<InsulationPoint2>
                    {
                        dashStart + across * halfWidth,
                        dashEnd + across * halfWidth,
                        dashEnd - across * halfWidth,
                        dashStart - across * halfWidth
                    }));
                    ribbons++;
                }
            }

            // Each interior vertex gets a patch spanning the offset points of both adjoining
            // segments, filling the wedge left where the two end dashes meet at different angles.
            for (int joint = 1; joint < path.Count - 1; joint++)
            {
                InsulationPoint2 incoming = (path[joint] - path[joint - 1]).Normalized();
                InsulationPoint2 outgoing = (path[joint + 1] - path[joint]).Normalized();
                if (incoming.Length < MinimumLength || outgoing.Length < MinimumLength)
                {
                    continue;
                }

                InsulationPoint2 incomingNormal = new InsulationPoint2(-incoming.Y, incoming.X) * halfWidth;
                InsulationPoint2 outgoingNormal = new InsulationPoint2(-outgoing.Y, outgoing.X) * halfWidth;
                var outline = ConvexHull(new List<InsulationPoint2>
                {
                    path[joint] + incomingNormal,
                    path[joint] - incomingNormal,
                    path[joint] + outgoingNormal,
                    path[joint] - outgoingNormal
                });
                // At a straight joint the four points reduce to two distinct ones, the hull keeps
                // only those two, and no patch is added.
                if (outline.Count >= 3)
                {
                    loops.Add(new InsulationLoop2(outline));
                }
            }

            if (loops.Count == 0)
            {
                throw new ArgumentException("The waterproofing path is too short.", "path");
            }

            // The ribbon count excludes joint patches, so it can be smaller than the number of
            // loops.
            return new WaterproofRibbonPlan(loops, ribbons);
        }

        /// <summary>
        /// This summed arc length is the coordinate system for the from and to values passed to
        /// BuildRibbon.
        /// </summary>
        private static double PolylineLength(IList<InsulationPoint2> path)
        {
            double length = 0;
            for (int index = 0; index < path.Count - 1; index++)
            {
                length += (path[index + 1] - path[index]).Length;
            }

            return length;
        }

        /// <summary>
        /// Cuts the arc-length interval [from, to] out of the polyline and returns an outline
        /// halfWidth either side of it, listed along the upper side and back along the lower side;
        /// returns an empty list when fewer than two distinct centreline points result.
        /// </summary>
        private static IList<InsulationPoint2> BuildRibbon(
            IList<InsulationPoint2> path,
            double from,
            double to,
            double halfWidth)
        {
            var centerline = new List<InsulationPoint2>();
            double cursor = 0;
            for (int segment = 0; segment < path.Count - 1; segment++)
            {
                InsulationPoint2 delta = path[segment + 1] - path[segment];
                double length = delta.Length;
                double start = cursor;
                double end = cursor + length;
                // Overlap test against this segment's arc-length range [start, end]; zero-length
                // segments still advance the cursor but add nothing.
                if (length > MinimumLength && to >= start && from <= end)
                {
                    double a = Math.Max(from, start);
                    double b = Math.Min(to, end);
                    // Requiring a positive overlap skips a dash that only touches a vertex.
                    if (b > a + MinimumLength)
                    {
                        InsulationPoint2 along = (path[segment + 1] - path[segment]) * (1.0 / length);
                        // Consecutive segments share a vertex, so AddUnique keeps that point once.
                        AddUnique(centerline, path[segment] + along * (a - start));
                        AddUnique(centerline, path[segment] + along * (b - start));
                    }
                }

                cursor = end;
            }

            if (centerline.Count < 2)
            {
                return new List<InsulationPoint2>();
            }

            var upper = new List<InsulationPoint2>();
            var lower = new List<InsulationPoint2>();
            for (int index = 0; index < centerline.Count; index++)
            {
                InsulationPoint2 along;
                if (index == 0)
                {
                    along = (centerline[1] - centerline[0]).Normalized();
                }
                else if (index == centerline.Count - 1)
                {
                    along = (centerline[index] - centerline[index - 1]).Normalized();
                }
                else
                {
                    InsulationPoint2 incoming = (centerline[index] - centerline[index - 1]).Normalized();
                    InsulationPoint2 outgoing = (centerline[index + 1] - centerline[index]).Normalized();
                    // Interior points use the bisector of the two directions, so one offset point
                    // serves both adjoining edges.
                    along = (incoming + outgoing).Normalized();
                }

                InsulationPoint2 normal = new InsulationPoint2(-along.Y, along.X);
                double miter = 1.0;
                if (index > 0 && index < centerline.Count - 1)
                {
                    InsulationPoint2 incoming = (centerline[index] - centerline[index - 1]).Normalized();
                    double cos = incoming.X * along.X + incoming.Y * along.Y;
                    if (cos < 0.25)
                    {
                        throw new ArgumentException(
                            "This waterproof corner is too acute for a clean ribbon.");
                    }

                    // Dividing by the cosine between the incoming direction and the bisector keeps
                    // both offset edges at halfWidth from their segments; a right-angle turn gives
                    // cos 0.707 and a miter of about 1.41. The 0.25 limit caps the miter at 4 and
                    // rejects turns sharper than about 151 degrees.
                    miter = 1.0 / cos;
                }

                double offset = halfWidth * miter;
                upper.Add(centerline[index] + normal * offset);
                lower.Add(centerline[index] - normal * offset);
            }

            // Reversing the lower side makes the combined list walk around the ribbon once instead
            // of crossing itself.
            lower.Reverse();
            upper.AddRange(lower);
            return upper;
        }

        private static void AddUnique(IList<InsulationPoint2> points, InsulationPoint2 point)
        {
            if (points.Count == 0 || (points[points.Count - 1] - point).Length > MinimumLength)
            {
                points.Add(point);
            }
        }

        /// <summary>
        /// Monotone-chain hull: sorts the list in place by X then Y, builds the lower chain left to
        /// right and the upper chain right to left, popping any point whose cross product with the
        /// previous edge is at most 1e-10, which also drops collinear and duplicate points.
        /// </summary>
        private static IList<InsulationPoint2> ConvexHull(List<InsulationPoint2> points)
        {
            points.Sort((a, b) =>
            {
                int comparison = a.X.CompareTo(b.X);
                return comparison == 0 ? a.Y.CompareTo(b.Y) : comparison;
            });

            var hull = new List<InsulationPoint2>();
            foreach (var point in points)
            {
                while (hull.Count >= 2 && InsulationPoint2.Cross(
                    hull[hull.Count - 1] - hull[hull.Count - 2],
                    point - hull[hull.Count - 1]) <= 1e-10)
                {
                    hull.RemoveAt(hull.Count - 1);
                }

                hull.Add(point);
            }

            // The upper pass may only pop points it added itself, never the finished lower chain.
            int lower = hull.Count;
            for (int index = points.Count - 2; index >= 0; index--)
            {
                var point = points[index];
                while (hull.Count > lower && InsulationPoint2.Cross(
                    hull[hull.Count - 1] - hull[hull.Count - 2],
                    point - hull[hull.Count - 1]) <= 1e-10)
                {
                    hull.RemoveAt(hull.Count - 1);
                }

                hull.Add(point);
            }

            if (hull.Count > 1)
            {
                // The upper chain ends on the first sorted point, which already opens the hull.
                hull.RemoveAt(hull.Count - 1);
            }

            return hull;
        }
    }
}
