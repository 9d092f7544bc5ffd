/*
 * Provides tolerance-based 2D geometry for straight-sided room boundary loops, plus small Revit
 * helpers for element identities and boundary edges. Boundary edges are cleaned by MergeCollinear
 * and checked by ValidateStraightLoop. Point and segment containment work against a set of loops
 * by even-odd parity. Material along a side is handled as intervals: MergeIntervals and
 * IntervalGaps find openings, and ChainPositions turns them into the breakpoints that
 * ExpectedLayout uses to size a dimension chain. ChooseFinishPlane picks one offset finish plane
 * per side, and ShiftedRoomLoop rebuilds the loop from those offset lines and runs
 * ValidateStraightLoop on the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions
{
    /// <summary>
    /// Immutable plan-view point or vector, used for both positions and directions throughout
    /// RoomGeometry.
    /// </summary>
    internal struct Point2
    {
        internal readonly double X;
        internal readonly double Y;
        internal Point2(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// Span along a room side measured from its start. Start may exceed End; MergeIntervals orders
    /// the pair before using it.
    /// </summary>
    internal struct Interval
    {
        internal readonly double Start;
        internal readonly double End;
        internal Interval(double start, double end)
        {
            Start = start;
            End = end;
        }
    }

    /// <summary>
    /// Result of ExpectedLayout. Segments are the distances between consecutive chain breakpoints,
    /// so they add up to Total.
    /// </summary>
    internal sealed class DimensionLayout
    {
        internal readonly double[] Segments;
        internal readonly double Total;
        /// <summary>
        /// Offset of the dimension line closest to the side, picked from the toward or away value
        /// by the text sign.
        /// </summary>
        internal readonly double NearOffset;
        /// <summary>
        /// Equals NearOffset when only one dimension is needed; otherwise it is NearOffset plus the
        /// chain gap, so the total sits outside the chain.
        /// </summary>
        internal readonly double TotalOffset;
        /// <summary>
        /// Either 1 (single overall dimension) or 2 (segment chain plus overall total), as set by
        /// ExpectedLayout.
        /// </summary>
        internal readonly int DimensionCount;

        internal DimensionLayout(double[] segments, double total,
            double nearOffset, double totalOffset, int dimensionCount)
        {
            Segments = segments;
            Total = total;
            NearOffset = nearOffset;
            TotalOffset = totalOffset;
            DimensionCount = dimensionCount;
        }
    }

    internal static class RoomGeometry
    {
        internal static Point2 Add(Point2 a, Point2 b)
        { return new Point2(a.X + b.X, a.Y + b.Y); }
        internal static Point2 Sub(Point2 a, Point2 b)
        { return new Point2(a.X - b.X, a.Y - b.Y); }
        internal static Point2 Mul(Point2 a, double scalar)
        { return new Point2(a.X * scalar, a.Y * scalar); }
        internal static double Dot(Point2 a, Point2 b)
        { return a.X * b.X + a.Y * b.Y; }
        /// <summary>
        /// Z component of the 3D cross product; positive when b turns counterclockwise from a, e.g.
        /// (1,0)x(0,1) = 1.
        /// </summary>
        internal static double Cross(Point2 a, Point2 b)
        { return a.X * b.Y - a.Y * b.X; }
        internal static double Length(Point2 a)
        { return Math.Sqrt(Dot(a, a)); }
        internal static double Distance(Point2 a, Point2 b)
        { return Length(Sub(a, b)); }
        /// <summary>
        /// t = 0 gives a and t = 1 gives b; values between interpolate linearly.
        /// </summary>
        internal static Point2 Lerp(Point2 a, Point2 b, double t)
        { return Add(a, Mul(Sub(b, a), t)); }

        /// <summary>
        /// Tests whether point lies within a tolerance band around the segment. Cross/length is the
        /// perpendicular distance and param/length is the projection along the axis, so both limits
        /// are scaled by length. Example: segment (0,0)-(10,0), tolerance 0.01, point (5,0.005):
        /// cross is 0.05 &lt;= 0.1 and param 50 lies in [-0.1, 100.1], so the result is true. A
        /// segment no longer than the tolerance is treated as a single point.
        /// </summary>
        internal static bool OnSegment(Point2 point, Point2 start,
            Point2 end, double tolerance)
        {
            Point2 axis = Sub(end, start);
            double length = Length(axis);
            if (length <= tolerance)
                return Distance(point, start) <= tolerance;
            Point2 offset = Sub(point, start);
            double param = Dot(offset, axis);
            return Math.Abs(Cross(axis, offset)) <= tolerance * length
                && -tolerance * length <= param
                && param <= length * length + tolerance * length;
        }

        /// <summary>
        /// Returns 0 when the point is on an edge within tolerance, 1 when inside and -1 when
        /// outside, using even-odd ray casting towards +X. The boundary test runs edge by edge
        /// before counting, so a point on any edge returns 0 even if earlier edges were already
        /// counted.
        /// </summary>
        internal static int PointInPolygon(Point2 point,
            IList<Point2> polygon, double tolerance)
        {
            bool inside = false;
            for (int i = 0; i < polygon.Count; i++)
            {
                Point2 a = polygon[i];
                Point2 b = polygon[(i + 1) % polygon.Count];
                if (OnSegment(point, a, b, tolerance))
                    return 0;
                // The half-open comparison counts a vertex on the ray only once and skips
                // horizontal edges, so the division below never has a zero denominator.
                if ((a.Y > point.Y) != (b.Y > point.Y))
                {
                    // X coordinate where the edge meets the horizontal line through the point;
                    // only crossings to the right toggle the parity.
                    double cross = a.X
                        + (point.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y);
                    if (cross > point.X)
                        inside = !inside;
                }
            }
            return inside ? 1 : -1;
        }

        /// <summary>
        /// Combines all loops by even-odd parity, so a point inside the outer loop and also inside
        /// a hole loop counts twice and is outside. Touching any loop's boundary returns
        /// boundaryAllowed at once, whatever later loops would say.
        /// </summary>
        internal static bool InsideRegion(Point2 point,
            IList<IList<Point2>> loops, double tolerance,
            bool boundaryAllowed)
        {
            int parity = 0;
            foreach (IList<Point2> loop in loops)
            {
                int location = PointInPolygon(point, loop, tolerance);
                if (location == 0)
                    return boundaryAllowed;
                if (location == 1)
                    parity++;
            }
            return parity % 2 == 1;
        }

        /// <summary>
        /// Sorts the caller's list in place, then keeps a value only when it is more than tolerance
        /// above the last kept value. Clusters therefore collapse to their smallest member: 0, 0.6,
        /// 1.2 with tolerance 1 gives 0 and 1.2.
        /// </summary>
        internal static List<double> UniqueSorted(List<double> values,
            double tolerance)
        {
            values.Sort();
            List<double> unique = new List<double>();
            foreach (double item in values)
            {
                if (unique.Count == 0
                    || item - unique[unique.Count - 1] > tolerance)
                    unique.Add(item);
            }
            return unique;
        }

        /// <summary>
        /// Checks that a whole segment stays inside the region, boundary included. It collects the
        /// parameters where the segment meets loop edges, then tests the midpoint of each piece
        /// between consecutive parameters. A segment no shorter than tolerance in length is handled
        /// as a point.
        /// </summary>
        internal static bool LineInsideRegion(Point2 start, Point2 end,
            IList<IList<Point2>> loops, double tolerance)
        {
            Point2 segment = Sub(end, start);
            double length = Length(segment);
            if (length <= tolerance)
                return InsideRegion(start, loops, tolerance, true);
            // Parameters 0 and 1 bound the first and last pieces, so the ends of the segment are
            // always covered.
            List<double> parameters = new List<double> { 0, 1 };
            foreach (IList<Point2> loop in loops)
            {
                for (int j = 0; j < loop.Count; j++)
                {
                    Point2 a = loop[j];
                    Point2 b = loop[(j + 1) % loop.Count];
                    Point2 wall = Sub(b, a);
                    double denominator = Cross(segment, wall);
                    // Parallel test relative to the product of the two lengths, so it does not
                    // depend on drawing units.
                    if (Math.Abs(denominator)
                        <= 1e-12 * Math.Max(1.0, length * Length(wall)))
                    {
                        // Collinear overlap: both wall endpoints are projected onto the segment
                        // and clamped to [0, 1], splitting the segment where the wall begins and
                        // ends.
                        if (Math.Abs(Cross(Sub(a, start), segment))
                                <= tolerance * length)
                        {
                            parameters.Add(Math.Max(0, Math.Min(1,
                                Dot(Sub(a, start), segment) / Dot(segment, segment))));
                            parameters.Add(Math.Max(0, Math.Min(1,
                                Dot(Sub(b, start), segment) / Dot(segment, segment))));
                        }
                        continue;
                    }
                    // Candidate is the crossing parameter along the segment and partner the one
                    // along the wall. The segment check widens by tolerance/length, while the wall
                    // check uses a fixed 1e-8 margin.
                    double candidate = Cross(Sub(a, start), wall) / denominator;
                    double partner = Cross(Sub(a, start), segment) / denominator;
                    if (-tolerance / length <= candidate
                        && candidate <= 1 + tolerance / length
                        && -1e-8 <= partner && partner <= 1 + 1e-8)
                        parameters.Add(Math.Max(0, Math.Min(1, candidate)));
                }
            }
            // Tolerance/length converts a distance into parameter units, e.g. length 10 and
            // tolerance 0.01 give 0.001.
            List<double> sorted = UniqueSorted(parameters, tolerance / length);
            for (int i = 0; i + 1 < sorted.Count; i++)
            {
                double a = sorted[i];
                double b = sorted[i + 1];
                // Pieces no longer than the tolerance are skipped, since their midpoints would sit
                // on a boundary.
                if ((b - a) * length <= tolerance)
                    continue;
                if (!InsideRegion(Lerp(start, end, 0.5 * (a + b)),
                        loops, tolerance, true))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Orders each pair, clips it to [lower, upper] and drops spans no longer than tolerance,
        /// which also removes spans lying wholly outside the range. The rest are sorted by start,
        /// then end, and joined when they overlap or leave a gap of at most tolerance. Example:
        /// [0,2] and [2.005,5] with tolerance 0.01 merge into [0,5].
        /// </summary>
        internal static List<Interval> MergeIntervals(
            IEnumerable<Interval> intervals, double lower,
            double upper, double tolerance)
        {
            List<Interval> clipped = new List<Interval>();
            foreach (Interval interval in intervals)
            {
                double start = Math.Max(lower,
                    Math.Min(interval.Start, interval.End));
                double end = Math.Min(upper,
                    Math.Max(interval.Start, interval.End));
                if (end - start > tolerance)
                    clipped.Add(new Interval(start, end));
            }
            clipped.Sort(delegate(Interval first, Interval second)
            {
                int order = first.Start.CompareTo(second.Start);
                return order == 0
                    ? first.End.CompareTo(second.End)
                    : order;
            });
            List<Interval> result = new List<Interval>();
            foreach (Interval interval in clipped)
            {
                int last = result.Count - 1;
                if (last >= 0
                    && interval.Start <= result[last].End + tolerance)
                    result[last] = new Interval(result[last].Start,
                        Math.Max(result[last].End, interval.End));
                else
                    result.Add(interval);
            }
            return result;
        }

        /// <summary>
        /// Returns the uncovered parts of [0, total] after merging the material. Example: material
        /// [1,3] and [4,10] with total 10 gives gaps [0,1] and [3,4]. The cursor tracks the
        /// furthest covered end.
        /// </summary>
        internal static List<Interval> IntervalGaps(
            IEnumerable<Interval> material, double total, double tolerance)
        {
            List<Interval> result = new List<Interval>();
            double cursor = 0;
            foreach (Interval interval
                in MergeIntervals(material, 0, total, tolerance))
            {
                if (interval.Start - cursor > tolerance)
                    result.Add(new Interval(cursor, interval.Start));
                cursor = Math.Max(cursor, interval.End);
            }
            if (total - cursor > tolerance)
                result.Add(new Interval(cursor, total));
            return result;
        }

        /// <summary>
        /// True only when the material merges into one interval, leaves at least one gap, and every
        /// gap touches an end of the side and is no wider than limit plus tolerance. A fully
        /// covered side returns false, as does any interior gap.
        /// </summary>
        internal static bool OnlyNarrowTerminalGaps(
            IEnumerable<Interval> material, double total,
            double tolerance, double limit)
        {
            List<Interval> merged = MergeIntervals(material, 0, total, tolerance);
            if (merged.Count != 1)
                return false;
            List<Interval> gaps = IntervalGaps(merged, total, tolerance);
            if (gaps.Count == 0)
                return false;
            foreach (Interval gap in gaps)
            {
                bool terminal = Math.Abs(gap.Start) <= tolerance
                    || Math.Abs(gap.End - total) <= tolerance;
                if (!terminal || gap.End - gap.Start > limit + tolerance)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the sorted breakpoints of a dimension chain: 0, total, and the clamped ends of
        /// each gap. Throws when the side is no longer than tolerance, or when a gap lies outside
        /// the side or is too narrow. Example: total 10 and gap [2,3] give 0, 2, 3, 10.
        /// </summary>
        internal static double[] ChainPositions(double total,
            IEnumerable<Interval> gaps, double tolerance)
        {
            if (total <= tolerance)
                throw new ArgumentException("Side is too short.");
            List<double> boundaries = new List<double> { 0, total };
            foreach (Interval gap in gaps)
            {
                if (gap.Start < -tolerance || gap.End > total + tolerance
                    || gap.End - gap.Start <= tolerance)
                    throw new ArgumentException(
                        "Invalid opening interval.");
                boundaries.Add(Math.Max(0, gap.Start));
                boundaries.Add(Math.Min(total, gap.End));
            }
            List<double> positions = UniqueSorted(boundaries, tolerance);
            positions[0] = 0;
            // Clustering keeps the smallest member, so a gap ending just below total could replace
            // total. Snapping the first and last entries restores the exact ends so the segments
            // add up to total.
            positions[positions.Count - 1] = total;
            return positions.ToArray();
        }

        /// <summary>
        /// A negative textSign selects toward as the near offset; zero or positive selects away.
        /// With total 10 and gap [2,3] the segments are 2, 1 and 7, DimensionCount is 2 and
        /// TotalOffset is near plus chainGap. With no gaps there is one segment of 10 and
        /// TotalOffset equals near.
        /// </summary>
        internal static DimensionLayout ExpectedLayout(double total,
            IEnumerable<Interval> gaps, double textSign,
            double toward, double away, double chainGap, double tolerance)
        {
            double near = textSign < 0 ? toward : away;
            double[] positions = ChainPositions(total, gaps, tolerance);
            double[] segments = new double[positions.Length - 1];
            for (int i = 0; i < segments.Length; i++)
                segments[i] = positions[i + 1] - positions[i];
            // More than two positions means at least one interior breakpoint, so a chain and a
            // separate total are needed.
            bool chain = positions.Length > 2;
            return new DimensionLayout(segments, total, near,
                chain ? near + chainGap : near, chain ? 2 : 1);
        }

        /// <summary>
        /// Normalises a direction; throws for vectors of length 1e-12 or less instead of dividing
        /// by near zero.
        /// </summary>
        internal static Point2 Unit(Point2 vector)
        {
            double length = Length(vector);
            if (length <= 1e-12)
                throw new ArgumentException("Zero-length direction.");
            return Mul(vector, 1.0 / length);
        }

        /// <summary>
        /// Removes repeated ids and keeps the order of first appearance.
        /// </summary>
        private static List<long> OrderedUnique(IEnumerable<long> values)
        {
            HashSet<long> seen = new HashSet<long>();
            List<long> result = new List<long>();
            foreach (long value in values)
            {
                if (seen.Add(value))
                    result.Add(value);
            }
            return result;
        }

        /// <summary>
        /// Takes an ordered boundary and joins consecutive sides that point the same way, within
        /// angularTolerance on the cross product of their unit directions. Sources of joined sides
        /// accumulate in the surviving edge. Throws for sides no longer than tolerance, for breaks
        /// between consecutive sides, and for results that have fewer than three sides or do not
        /// close.
        /// </summary>
        internal static List<RoomEdge> MergeCollinear(
            IList<RoomEdge> edges, double tolerance,
            double angularTolerance)
        {
            List<RoomEdge> result = new List<RoomEdge>();
            foreach (RoomEdge source in edges)
            {
                RoomEdge edge = source.Copy();
                if (Distance(edge.Start, edge.End) <= tolerance)
                    throw new ArgumentException(
                        "Boundary contains a degenerate segment.");
                if (result.Count > 0
                    && Distance(result[result.Count - 1].End, edge.Start)
                        > tolerance)
                    throw new ArgumentException(
                        "Room boundary is not continuous.");
                if (result.Count > 0)
                {
                    RoomEdge previous = result[result.Count - 1];
                    Point2 a = Unit(Sub(previous.End, previous.Start));
                    Point2 b = Unit(Sub(edge.End, edge.Start));
                    // A positive dot excludes sides that double back, which are nearly parallel
                    // but reversed.
                    if (Dot(a, b) > 0
                        && Math.Abs(Cross(a, b)) <= angularTolerance)
                    {
                        // The kept edge is stretched to the new end; the join point between the
                        // two sides is dropped.
                        previous.End = edge.End;
                        previous.Sources.AddRange(edge.Sources);
                        continue;
                    }
                }
                result.Add(edge);
            }
            if (result.Count < 3
                || Distance(result[result.Count - 1].End,
                    result[0].Start) > tolerance)
                throw new ArgumentException(
                    "Room boundary is not a closed polygon.");
            // The closing side and the opening side can also be collinear. The last edge is folded
            // into the first, with its sources put in front because it precedes the first side
            // around the loop. Stopping at three sides keeps a triangle intact.
            while (result.Count > 3)
            {
                RoomEdge first = result[0];
                RoomEdge last = result[result.Count - 1];
                Point2 a = Unit(Sub(last.End, last.Start));
                Point2 b = Unit(Sub(first.End, first.Start));
                if (Dot(a, b) <= 0
                    || Math.Abs(Cross(a, b)) > angularTolerance)
                    break;
                first.Start = last.Start;
                first.Sources.InsertRange(0, last.Sources);
                result.RemoveAt(result.Count - 1);
            }
            foreach (RoomEdge edge in result)
            {
                List<long> ids = OrderedUnique(edge.Sources);
                edge.Sources.Clear();
                edge.Sources.AddRange(ids);
            }
            return result;
        }

        /// <summary>
        /// True when every corner, including the wrap-around one, has an absolute cosine between
        /// side directions within angularTolerance, i.e. all corners are close to right angles.
        /// </summary>
        internal static bool OrthogonalCorners(IList<RoomEdge> edges,
            double angularTolerance)
        {
            for (int i = 0; i < edges.Count; i++)
            {
                RoomEdge next = edges[i];
                RoomEdge previous =
                    edges[(i + edges.Count - 1) % edges.Count];
                if (Math.Abs(Dot(Unit(Sub(next.End, next.Start)),
                        Unit(Sub(previous.End, previous.Start))))
                    > angularTolerance)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Checks a closed loop of straight sides: each side starts where the previous one ends,
        /// has non-zero length, turns at each corner, and meets no side it is not adjacent to. Each
        /// failure throws with a 1-based side or corner number. The returned list has one entry per
        /// corner.
        /// </summary>
        internal static List<TurnDiagnostic> ValidateStraightLoop(
            IList<RoomEdge> edges, double tolerance,
            double angularTolerance)
        {
            if (edges.Count < 3)
                throw new ArgumentException(
                    "Room boundary needs at least three straight sides.");
            List<TurnDiagnostic> turns = new List<TurnDiagnostic>();
            for (int i = 0; i < edges.Count; i++)
            {
                RoomEdge next = edges[i];
                RoomEdge previous = edges[(i + edges.Count - 1)
                    % edges.Count];
                if (Distance(previous.End, next.Start) > tolerance)
                    throw new ArgumentException(
                        "Room boundary is not continuous at side "
                        + (i + 1) + ".");
                if (Distance(next.Start, next.End) <= tolerance)
                    throw new ArgumentException(
                        "Room boundary contains a degenerate side.");
                Point2 a = Unit(Sub(previous.End, previous.Start));
                Point2 b = Unit(Sub(next.End, next.Start));
                double cross = Cross(a, b);
                double dot = Dot(a, b);
                if (Math.Abs(cross) <= angularTolerance)
                    throw new ArgumentException(
                        "Room boundary reverses or has unresolved parallel "
                        + "sides at corner " + (i + 1) + ".");
                // The turn angle is signed in degrees, positive for left turns: a = (1,0), b =
                // (0,1) gives cross 1, dot 0, so 90 degrees, flagged as a right angle because the
                // cosine is within 1e-6 of zero.
                turns.Add(new TurnDiagnostic(i + 1, next.Start,
                    Math.Atan2(cross, dot) * 180 / Math.PI,
                    Math.Abs(dot) <= 1e-6));
            }
            for (int i = 0; i < edges.Count; i++)
            {
                RoomEdge first = edges[i];
                Point2 a0 = first.Start;
                Point2 a1 = first.End;
                for (int j = i + 1; j < edges.Count; j++)
                {
                    // Neighbouring sides share a vertex and would always touch; the first and last
                    // sides are neighbours across the loop seam.
                    if ((j == i + 1)
                        || (i == 0 && j == edges.Count - 1))
                        continue;
                    RoomEdge second = edges[j];
                    Point2 b0 = second.Start;
                    Point2 b1 = second.End;
                    Point2 r = Sub(a1, a0);
                    Point2 s = Sub(b1, b0);
                    // Quick rejection of pairs whose bounding boxes, grown by tolerance, are
                    // apart.
                    if (Math.Max(a0.X, a1.X) + tolerance < Math.Min(b0.X, b1.X)
                        || Math.Max(b0.X, b1.X) + tolerance < Math.Min(a0.X, a1.X)
                        || Math.Max(a0.Y, a1.Y) + tolerance < Math.Min(b0.Y, b1.Y)
                        || Math.Max(b0.Y, b1.Y) + tolerance < Math.Min(a0.Y, a1.Y))
                        continue;
                    double denominator = Cross(r, s);
                    // Endpoint contact within tolerance counts as an intersection; this also
                    // catches collinear overlaps that the parametric test below skips.
                    bool intersects =
                        OnSegment(a0, b0, b1, tolerance)
                        || OnSegment(a1, b0, b1, tolerance)
                        || OnSegment(b0, a0, a1, tolerance)
                        || OnSegment(b1, a0, a1, tolerance);
                    // For pairs that are not nearly parallel, t and u are the crossing parameters
                    // on each side; both within [0, 1] means the sides cross.
                    if (Math.Abs(denominator)
                            > angularTolerance * Length(r) * Length(s))
                    {
                        double t = Cross(Sub(b0, a0), s) / denominator;
                        double u = Cross(Sub(b0, a0), r) / denominator;
                        intersects = intersects
                            || (0 <= t && t <= 1 && 0 <= u && u <= 1);
                    }
                    if (intersects)
                        throw new ArgumentException(
                            "Room boundary intersects itself between sides "
                            + (i + 1) + " and " + (j + 1) + ".");
                }
            }
            return turns;
        }

        /// <summary>
        /// True when the two axes are not perpendicular within angularTolerance on the absolute
        /// cosine.
        /// </summary>
        internal static bool CornerRequiresPoint(Point2 axis,
            Point2 adjacentAxis, double angularTolerance)
        {
            return Math.Abs(Dot(Unit(axis),
                Unit(adjacentAxis))) > angularTolerance;
        }

        /// <summary>
        /// True when the face normal is not perpendicular to the axis and the corner lies within
        /// tolerance of the face line, measured along the unit normal.
        /// </summary>
        internal static bool FaceCrossesCorner(Point2 faceOrigin,
            Point2 faceNormal, Point2 corner, Point2 axis,
            double tolerance, double angularTolerance)
        {
            Point2 normal = Unit(faceNormal);
            return Math.Abs(Dot(normal, Unit(axis))) > angularTolerance
                && Math.Abs(Dot(Sub(corner, faceOrigin), normal))
                    <= tolerance;
        }

        /// <summary>
        /// Flips the unit direction so X is positive, or Y is positive for near-vertical
        /// directions, and reports whether it flipped. Example: (0,-1) becomes (0,1) with inverted
        /// true, so opposite sides of a line share one direction.
        /// </summary>
        internal static DirectionResult CanonicalDirection(Point2 start,
            Point2 end)
        {
            Point2 unit = Unit(Sub(end, start));
            bool inverted = unit.X < -1e-7 || (Math.Abs(unit.X) <= 1e-7 && unit.Y < 0);
            return new DirectionResult(inverted
                ? Mul(unit, -1.0) : unit, inverted);
        }

        /// <summary>
        /// Probes both sides of the side's midpoint at probe, 0.2 probe and 0.04 probe, each at
        /// least three tolerances, with boundary points counted as outside. It returns the left or
        /// right normal once exactly one probe is inside. Smaller steps are tried when a long probe
        /// lands on the same side as the other, for example past a narrow room.
        /// </summary>
        internal static Point2 InwardNormal(Point2 start, Point2 end,
            IList<IList<Point2>> loops, double probe, double tolerance)
        {
            Point2 t = Unit(Sub(end, start));
            Point2 left = new Point2(-t.Y, t.X);
            Point2 middle = Lerp(start, end, 0.5);
            foreach (double factor in new[] { 1.0, 0.2, 0.04 })
            {
                double distance = Math.Max(probe * factor, tolerance * 3);
                bool leftInside = InsideRegion(
                    Add(middle, Mul(left, distance)), loops,
                    tolerance, false);
                bool rightInside = InsideRegion(
                    Add(middle, Mul(left, -distance)), loops,
                    tolerance, false);
                if (leftInside != rightInside)
                    return leftInside ? left : Mul(left, -1.0);
            }
            throw new ArgumentException(
                "Could not determine the room side of this boundary.");
        }

        /// <summary>
        /// Solves a + s u = b + t v with s = cross(b - a, v) / cross(u, v). Example: a (0,0), u
        /// (1,0), b (5,-3), v (0,1) gives s = 5 and the point (5,0). The cross limit acts as a sine
        /// bound when u and v are unit vectors.
        /// </summary>
        internal static Point2 IntersectSupportLines(Point2 a, Point2 u,
            Point2 b, Point2 v, double angularTolerance)
        {
            double cross = Cross(u, v);
            if (Math.Abs(cross) <= angularTolerance)
                throw new ArgumentException(
                    "Adjacent room support lines are parallel.");
            return Add(a, Mul(u, Cross(Sub(b, a), v) / cross));
        }

        /// <summary>
        /// Zero when value lies between the bounds, otherwise the distance to the nearer bound; the
        /// bounds may be passed in either order. Example: 7 against [2,5] gives 2.
        /// </summary>
        internal static double IntervalDistance(double value,
            double lower, double upper)
        {
            double low = Math.Min(lower, upper);
            double high = Math.Max(lower, upper);
            return Math.Max(Math.Max(low - value, 0), value - high);
        }

        /// <summary>
        /// Rebuilds a room loop from offset finish lines. Each vertex is where the previous and
        /// next support lines meet, and it must stay within the search strips around the side's
        /// start. Sides are then rebuilt between consecutive vertices and the loop is checked again
        /// as a closed, non-crossing polygon.
        /// </summary>
        internal static List<PhysicalRoomEdge> ShiftedRoomLoop(
            IList<PhysicalRoomEdge> edges, double tolerance,
            double buffer)
        {
            List<Point2> vertices = new List<Point2>();
            for (int i = 0; i < edges.Count; i++)
            {
                PhysicalRoomEdge next = edges[i];
                PhysicalRoomEdge previous = edges[(i + edges.Count - 1)
                    % edges.Count];
                // The original endpoints are only search-strip seeds.  The
                // shifted faces define the room loop; a vertex far outside a
                // narrow wall pair is reported instead of accepted.
                Point2 point = IntersectSupportLines(
                    previous.SupportStart, previous.GuideUnit,
                    next.SupportStart, next.GuideUnit, 1e-7);
                Point2 delta = Sub(point, next.Start);
                double cross = Math.Abs(Cross(previous.GuideUnit,
                    next.GuideUnit));
                double angle = Math.Abs(Dot(previous.GuideUnit,
                    next.GuideUnit));
                if (cross <= 1e-7)
                    throw new ArgumentException(
                        "Adjacent physical finish planes are too nearly parallel.");
                // The along-side allowance grows as the corner moves away from square: for a right
                // angle it is buffer plus tolerance, e.g. 0.51 for buffer 0.5 and tolerance 0.01,
                // and at 45 degrees it is about 1.707/0.707 times that, about 1.23.
                double radialLimit = (buffer + tolerance)
                    * (1.0 + angle) / cross;
                if (Math.Abs(Dot(delta, next.GuideNormal))
                        > buffer + tolerance
                    || Math.Abs(Dot(delta, previous.GuideNormal))
                        > buffer + tolerance
                    || Math.Abs(Dot(delta, next.GuideUnit))
                        > radialLimit)
                    throw new ArgumentException(
                        "Physical wall intersection lies outside the two boundary search strips.");
                vertices.Add(point);
            }
            List<PhysicalRoomEdge> shifted =
                new List<PhysicalRoomEdge>();
            List<RoomEdge> checkedEdges = new List<RoomEdge>();
            for (int i = 0; i < edges.Count; i++)
            {
                PhysicalRoomEdge source = edges[i];
                PhysicalRoomEdge copy = source.Copy();
                // The side's starting endpoints are kept as guide endpoints before Start and End
                // are replaced by the shifted vertices.
                copy.GuideStart = source.Start;
                copy.GuideEnd = source.End;
                copy.Start = vertices[i];
                copy.End = vertices[(i + 1) % vertices.Count];
                // A side whose new span no longer runs forward along its guide direction by more
                // than tolerance has collapsed or flipped.
                if (Dot(Sub(copy.End, copy.Start), source.GuideUnit)
                    <= tolerance)
                    throw new ArgumentException(
                        "Physical finish offsets collapse or reverse a room side.");
                shifted.Add(copy);
                checkedEdges.Add(new RoomEdge(copy.Start, copy.End,
                    copy.Sources));
            }
            // Only the exceptions matter here; the corner diagnostics are discarded.
            ValidateStraightLoop(checkedEdges, tolerance, 1e-7);
            return shifted;
        }

        /// <summary>
        /// Groups finish profiles within buffer of the side into planes whose offsets agree within
        /// tolerance. Each plane gets merged coverage intervals and is marked owned when a profile
        /// comes from one of the original ids. Planes with no coverage are dropped. Owned planes
        /// are preferred, then the smaller absolute offset, then more coverage. Throws when nothing
        /// qualifies or the choice is ambiguous.
        /// </summary>
        internal static FinishPlane ChooseFinishPlane(
            IEnumerable<FinishProfile> profiles,
            IEnumerable<long> originalIds, double total,
            double tolerance, double buffer)
        {
            List<FinishProfile> ordered =
                new List<FinishProfile>(profiles);
            // Sorting by absolute offset makes each group's founding offset the one nearest the
            // side.
            ordered.Sort(delegate(FinishProfile first,
                FinishProfile second)
            {
                return Math.Abs(first.Offset)
                    .CompareTo(Math.Abs(second.Offset));
            });
            List<FinishPlane> groups = new List<FinishPlane>();
            foreach (FinishProfile profile in ordered)
            {
                if (Math.Abs(profile.Offset) > buffer + 1e-9)
                    continue;
                FinishPlane match = null;
                foreach (FinishPlane candidate in groups)
                {
                    // Profiles are matched against the group's founding offset, not a running
                    // mean: offsets 0, 0.008 and 0.016 with tolerance 0.01 form groups {0, 0.008}
                    // and {0.016}.
                    if (Math.Abs(candidate.Offset - profile.Offset)
                        <= tolerance)
                    {
                        match = candidate;
                        break;
                    }
                }
                if (match == null)
                {
                    match = new FinishPlane(profile.Offset);
                    groups.Add(match);
                }
                match.Profiles.Add(profile);
            }
            if (groups.Count == 0)
                throw new ArgumentException(
                    "No room-facing physical finish plane in the boundary search strip.");
            HashSet<long> original =
                new HashSet<long>(originalIds);
            foreach (FinishPlane group in groups)
            {
                List<Interval> material = new List<Interval>();
                foreach (FinishProfile profile in group.Profiles)
                {
                    material.AddRange(profile.Intervals);
                    if (original.Contains(profile.SourceId))
                        group.Owned = true;
                }
                group.Intervals = MergeIntervals(material, 0, total,
                    tolerance);
                foreach (Interval interval in group.Intervals)
                    group.Coverage += interval.End - interval.Start;
            }
            // Planes whose coverage of the side is no more than tolerance are removed.
            groups.RemoveAll(delegate(FinishPlane group)
            {
                return group.Coverage <= tolerance;
            });
            if (groups.Count == 0)
                throw new ArgumentException(
                    "No physical finish face overlaps this room side at the cut plane.");
            // Ordering: owned before not owned, then nearer absolute offset, then larger coverage
            // for equal offsets.
            groups.Sort(delegate(FinishPlane first, FinishPlane second)
            {
                if (first.Owned != second.Owned)
                    return first.Owned ? -1 : 1;
                int byOffset = Math.Abs(first.Offset)
                    .CompareTo(Math.Abs(second.Offset));
                if (byOffset == 0)
                    return second.Coverage.CompareTo(first.Coverage);
                return byOffset;
            });
            FinishPlane primary = groups[0];
            List<Interval> primaryGaps = IntervalGaps(primary.Intervals,
                total, tolerance);
            for (int i = 1; i < groups.Count; i++)
            {
                FinishPlane candidate = groups[i];
                // A plane with the same ownership and the same absolute offset within tolerance,
                // such as equal offsets on opposite sides, makes the choice ambiguous.
                if (candidate.Owned == primary.Owned
                    && Math.Abs(Math.Abs(candidate.Offset)
                        - Math.Abs(primary.Offset)) <= tolerance)
                    throw new ArgumentException(
                        "Two different physical finish planes are equally plausible in the search strip.");
                // When both planes are owned, any candidate coverage inside an opening of the
                // primary plane means the side steps between planes, so that opening is not
                // accepted.
                if (candidate.Owned && primary.Owned)
                {
                    foreach (Interval area in candidate.Intervals)
                    {
                        foreach (Interval opening in primaryGaps)
                        {
                            if (Math.Min(area.End, opening.End)
                                    - Math.Max(area.Start, opening.Start)
                                > tolerance)
                                throw new ArgumentException(
                                    "This guide side spans different physical finish planes; no opening was inferred from that step.");
                        }
                    }
                }
            }
            return primary;
        }
    }

    /// <summary>
    /// Raised by the identity helpers below, as a type separate from the ArgumentException the
    /// geometry code throws.
    /// </summary>
    internal sealed class RoomUnsupportedException : Exception
    {
        internal RoomUnsupportedException(string message) : base(message) { }
    }

    internal static class RoomRevitIdentity
    {
        private static readonly System.Reflection.PropertyInfo ValueProperty;

        /// <summary>
        /// Looks up the ElementId property named Value first, falling back to IntegerValue, so
        /// either one can be read through reflection.
        /// </summary>
        static RoomRevitIdentity()
        {
            ValueProperty = typeof(ElementId).GetProperty("Value")
                ?? typeof(ElementId).GetProperty("IntegerValue");
        }

        /// <summary>
        /// Convert.ToInt64 accepts either an int or a long property value; a null id or a missing
        /// property throws.
        /// </summary>
        internal static long Number(ElementId id)
        {
            if (id == null || ValueProperty == null)
                throw new RoomUnsupportedException(
                    "Element identity is unavailable.");
            return Convert.ToInt64(ValueProperty.GetValue(id, null),
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only values in the int range are accepted, because the id is built with the int
        /// constructor.
        /// </summary>
        internal static ElementId Id(long value)
        {
            if (value < int.MinValue || value > int.MaxValue)
                throw new RoomUnsupportedException(
                    "This element ID is outside this Revit version's range.");
            return new ElementId((int)value);
        }

        /// <summary>
        /// Returns null for a null reference or for any exception from the conversion.
        /// </summary>
        internal static string Stable(Reference reference, Document document)
        {
            if (reference == null)
                return null;
            try { return reference.ConvertToStableRepresentation(document); }
            catch { return null; }
        }
    }

    /// <summary>
    /// Passes the edge's reference and curve through unchanged.
    /// </summary>
    internal sealed class DirectRoomEdge : IRoomEdge
    {
        private readonly Edge edge;
        internal DirectRoomEdge(Edge edge) { this.edge = edge; }
        public Reference Reference { get { return edge.Reference; } }
        public Curve AsCurve() { return edge.AsCurve(); }
    }

    /// <summary>
    /// Gives the edge's curve through a transform while keeping the untransformed edge's reference.
    /// </summary>
    internal sealed class WorldRoomEdge : IRoomEdge
    {
        private readonly Edge edge;
        private readonly Transform transform;
        /// <summary>
        /// Transformed curve, built on the first AsCurve call and reused after that.
        /// </summary>
        private Curve curve;

        internal WorldRoomEdge(Edge edge, Transform transform)
        { this.edge = edge; this.transform = transform; }

        public Reference Reference { get { return edge.Reference; } }
        public Curve AsCurve()
        {
            if (curve == null)
                curve = edge.AsCurve().CreateTransformed(transform);
            return curve;
        }
    }
}
