/*
 * Provides tolerance-based plane geometry for room boundaries, plus thin adapters over Revit
 * element ids, references, edges and faces. Boundary edges are first joined into straight sides by
 * MergeCollinear, then checked by ValidateStraightLoop for gaps, reversals and self-crossings.
 * Intervals along one side are clipped, merged and inverted into gaps. These feed the chain
 * positions behind an expected dimension layout, and the choice of a finish plane among offset
 * profiles. ShiftedRoomLoop rebuilds corners from offset support lines and reruns the loop
 * validation on the result. The Revit wrappers keep no shared state; only the world-space edge
 * caches its transformed curve.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions {
  /// <summary>
  /// Stateless helpers. Every tolerance is compared directly against distances or parameters
  /// computed from the inputs, so it must be in the same length units as the points.
  /// </summary>
  internal static class RoomGeometry {
    internal static Point2 Add(Point2 a, Point2 b) {
      return new Point2(a.X + b.X, a.Y + b.Y);
    }

    internal static Point2 Sub(Point2 a, Point2 b) {
      return new Point2(a.X - b.X, a.Y - b.Y);
    }

    internal static Point2 Mul(Point2 a, double scalar) {
      return new Point2(a.X * scalar, a.Y * scalar);
    }

    internal static double Dot(Point2 a, Point2 b) {
      return a.X * b.X + a.Y * b.Y;
    }

    internal static double Cross(Point2 a, Point2 b) {
      return a.X * b.Y - a.Y * b.X;
    }

    internal static double Length(Point2 a) {
      return Math.Sqrt(Dot(a, a));
    }

    internal static double Distance(Point2 a, Point2 b) {
      return Length(Sub(a, b));
    }

    internal static Point2 Lerp(Point2 a, Point2 b, double t) {
      return Add(a, Mul(Sub(b, a), t));
    }

    /// <summary>
    /// Cross(delta, relative) divided by length is the perpendicular distance, and projection
    /// divided by length is the distance along the segment. Both are tested without dividing by
    /// length. Example: start (0,0), end (10,0), point (5,0.05), tolerance 0.1 gives cross 0.5
    /// &lt;= 1 and projection 50 within [-1, 101], so the result is true. A segment no longer than
    /// the tolerance is treated as a single point.
    /// </summary>
    internal static bool OnSegment(Point2 point, Point2 start,
                                    Point2 end, double tolerance) {
      Point2 delta = Sub(end, start);
      double length = Length(delta);
      if (length <= tolerance) {
        return Distance(point, start) <= tolerance;
      }
      Point2 relative = Sub(point, start);
      double projection = Dot(delta, relative);
      return Math.Abs(Cross(delta, relative)) <= tolerance * length &&
             -tolerance * length <= projection &&
             projection <= length * length + tolerance * length;
    }

    // +1 inside, 0 on boundary, -1 outside.
    internal static int PointInPolygon(Point2 point, IList<Point2> polygon,
                                        double tolerance) {
      // Casts a ray toward +X and flips parity at each crossing. The boundary test runs first on
      // every edge, so an on-edge point returns 0 before parity matters. The strict '>' on both
      // ends counts a vertex lying exactly at point.Y only once. A horizontal edge never sets
      // crosses, which keeps the division by end.Y - start.Y away from zero. An empty polygon
      // returns -1.
      bool inside = false;
      for (int index = 0; index < polygon.Count; index++) {
        Point2 start = polygon[index];
        Point2 end = polygon[(index + 1) % polygon.Count];
        if (OnSegment(point, start, end, tolerance)) {
          return 0;
        }
        bool crosses = (start.Y > point.Y) != (end.Y > point.Y);
        if (crosses && start.X + (point.Y - start.Y) *
            (end.X - start.X) / (end.Y - start.Y) > point.X) {
          inside = !inside;
        }
      }
      return inside ? 1 : -1;
    }

    // Even-odd region test. Nested loops are holes.
    internal static bool InsideRegion(Point2 point,
                                       IList<IList<Point2>> loops,
                                       double tolerance,
                                       bool boundaryAllowed) {
      // Counts the loops that strictly contain the point. Example: a point inside an outer loop
      // and inside one hole loop counts 2, which is even, so the result is false. Touching any
      // loop's boundary ends the test at once with boundaryAllowed. An empty loop list gives
      // false.
      int inside = 0;
      foreach (IList<Point2> loop in loops) {
        int relation = PointInPolygon(point, loop, tolerance);
        if (relation == 0) {
          return boundaryAllowed;
        }
        if (relation > 0) {
          inside++;
        }
      }
      return inside % 2 == 1;
    }

    /// <summary>
    /// Sorts the caller's list in place. Each value is compared to the last value kept, not to its
    /// neighbour. Example with tolerance 1: 0, 0.6, 1.2 keeps 0, drops 0.6 (0.6 - 0 &lt;= 1), then
    /// keeps 1.2 (1.2 - 0 &gt; 1).
    /// </summary>
    internal static List<double> UniqueSorted(List<double> values,
                                               double tolerance) {
      values.Sort();
      List<double> output = new List<double>();
      foreach (double value in values) {
        if (output.Count == 0 || value - output[output.Count - 1] > tolerance) {
          output.Add(value);
        }
      }
      return output;
    }

    /// <summary>
    /// Splits the segment at every parameter where it meets a loop edge, then tests the midpoint of
    /// each piece with boundary points allowed. Example: (0,0) to (10,0) against a hole with sides
    /// at x = 4 and x = 6 gives hits 0, 0.4, 0.6, 1. The piece midpoint at 0.5 is (5,0), inside the
    /// hole, so the result is false.
    /// </summary>
    internal static bool LineInsideRegion(Point2 start, Point2 end,
                                           IList<IList<Point2>> loops,
                                           double tolerance) {
      Point2 direction = Sub(end, start);
      double length = Length(direction);
      // A segment no longer than the tolerance is tested as its start point.
      if (length <= tolerance) {
        return InsideRegion(start, loops, tolerance, true);
      }

      List<double> hits = new List<double>();
      // The endpoints are always split points, so even with no hits the whole segment's midpoint
      // is tested.
      hits.Add(0.0);
      hits.Add(1.0);
      foreach (IList<Point2> loop in loops) {
        for (int index = 0; index < loop.Count; index++) {
          Point2 first = loop[index];
          Point2 second = loop[(index + 1) % loop.Count];
          Point2 edge = Sub(second, first);
          double denominator = Cross(direction, edge);
          // Parallel test is relative to the product of the two lengths, so it behaves the same at
          // any scale.
          if (Math.Abs(denominator) <=
              1.0e-12 * Math.Max(1.0, length * Length(edge))) {
            // A collinear, overlapping edge adds both of its endpoints, projected onto the segment
            // and clamped to [0,1]. The overlap's ends then become split points, and the overlap
            // lies on the boundary, which passes.
            if (Math.Abs(Cross(Sub(first, start), direction)) <=
                tolerance * length) {
              hits.Add(Math.Max(0.0, Math.Min(1.0,
                Dot(Sub(first, start), direction) /
                Dot(direction, direction))));
              hits.Add(Math.Max(0.0, Math.Min(1.0,
                Dot(Sub(second, start), direction) /
                Dot(direction, direction))));
            }
            continue;
          }
          // probe is the intersection parameter along the segment; onEdge is the parameter along
          // the loop edge, where 0..1 means within the edge.
          double probe = Cross(Sub(first, start), edge) / denominator;
          double onEdge = Cross(Sub(first, start), direction) / denominator;
          // Dividing the distance tolerance by length turns it into a parameter tolerance along
          // the segment. The edge parameter uses a fixed slack of about 1e-8.
          if (probe >= -tolerance / length &&
              probe <= 1.0 + tolerance / length &&
              onEdge >= -1.0e-8 && onEdge <= 1.000000010) {
            hits.Add(Math.Max(0.0, Math.Min(1.0, probe)));
          }
        }
      }

      // Near-duplicate hits are collapsed with the same parameter tolerance, so pieces between
      // them do not get their own midpoint tests.
      List<double> parameters = UniqueSorted(hits, tolerance / length);
      for (int index = 0; index + 1 < parameters.Count; index++) {
        double a = parameters[index];
        double b = parameters[index + 1];
        // Pieces shorter than the tolerance are skipped, since their midpoints sit within
        // tolerance of a boundary.
        if ((b - a) * length <= tolerance) {
          continue;
        }
        if (!InsideRegion(Lerp(start, end, (a + b) * 0.5), loops, tolerance, true)) {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Normalises reversed intervals, clips them to [lower, upper], drops those no longer than the
    /// tolerance, sorts by start then end, and joins any interval that starts within tolerance of
    /// the current end. Example with bounds 0..4 and tolerance 0.1: (0,2), (5,3), (2.05,2.5) clip
    /// to (0,2), (3,4), (2.05,2.5). Sorted and merged, they become (0,2.5) and (3,4).
    /// </summary>
    internal static List<Interval> MergeIntervals(IEnumerable<Interval> intervals,
                                                   double lower,
                                                   double upper,
                                                   double tolerance) {
      List<Interval> clipped = new List<Interval>();
      foreach (Interval interval in intervals) {
        double first = Math.Max(lower, Math.Min(interval.Start, interval.End));
        double second = Math.Min(upper, Math.Max(interval.Start, interval.End));
        if (second - first > tolerance) {
          clipped.Add(new Interval(first, second));
        }
      }
      clipped.Sort(delegate(Interval left, Interval right) {
        int order = left.Start.CompareTo(right.Start);
        return order == 0 ? left.End.CompareTo(right.End) : order;
      });

      List<Interval> merged = new List<Interval>();
      foreach (Interval interval in clipped) {
        int last = merged.Count - 1;
        if (last >= 0 && interval.Start <= merged[last].End + tolerance) {
          merged[last] = new Interval(merged[last].Start,
            Math.Max(merged[last].End, interval.End));
        } else {
          merged.Add(interval);
        }
      }
      return merged;
    }

    /// <summary>
    /// Walks the merged material from 0 to total and records the uncovered stretches wider than the
    /// tolerance. Continuing the example with total 4, the only gap is (2.5,3). With no material
    /// the single gap is (0,total), when total exceeds the tolerance.
    /// </summary>
    internal static List<Interval> IntervalGaps(IEnumerable<Interval> material,
                                                 double total,
                                                 double tolerance) {
      List<Interval> gaps = new List<Interval>();
      double cursor = 0.0;
      foreach (Interval interval in MergeIntervals(material, 0.0, total, tolerance)) {
        if (interval.Start - cursor > tolerance) {
          gaps.Add(new Interval(cursor, interval.Start));
        }
        cursor = Math.Max(cursor, interval.End);
      }
      if (total - cursor > tolerance) {
        gaps.Add(new Interval(cursor, total));
      }
      return gaps;
    }

    /// <summary>
    /// True only when the material merges into exactly one piece, leaves at least one gap, and
    /// every gap touches 0 or total and is at most limit wide. Example: total 10, material
    /// (0.2,10), limit 0.3 gives one terminal gap (0,0.2), so the result is true. Full coverage
    /// returns false because there is no gap.
    /// </summary>
    internal static bool OnlyNarrowTerminalGaps(IEnumerable<Interval> material,
                                                 double total,
                                                 double tolerance,
                                                 double limit) {
      List<Interval> merged = MergeIntervals(material, 0.0, total, tolerance);
      if (merged.Count != 1) {
        return false;
      }
      List<Interval> gaps = IntervalGaps(merged, total, tolerance);
      if (gaps.Count == 0) {
        return false;
      }
      foreach (Interval gap in gaps) {
        bool terminal = Math.Abs(gap.Start) <= tolerance ||
          Math.Abs(gap.End - total) <= tolerance;
        if (!terminal || gap.End - gap.Start > limit + tolerance) {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Gaps may overshoot the side by up to the tolerance; their ends are then clamped into
    /// [0,total]. A gap no wider than the tolerance throws rather than being skipped. Example:
    /// total 10 with gap (3,4) gives positions 0, 3, 4, 10.
    /// </summary>
    internal static double[] ChainPositions(double total,
                                             IEnumerable<Interval> gaps,
                                             double tolerance) {
      if (total <= tolerance) {
        throw new ArgumentException("Side is too short.");
      }
      List<double> values = new List<double>();
      values.Add(0.0);
      values.Add(total);
      foreach (Interval gap in gaps) {
        if (gap.Start < -tolerance || gap.End > total + tolerance ||
            gap.End - gap.Start <= tolerance) {
          throw new ArgumentException("Invalid opening interval.");
        }
        values.Add(Math.Max(0.0, gap.Start));
        values.Add(Math.Min(total, gap.End));
      }
      List<double> unique = UniqueSorted(values, tolerance);
      // UniqueSorted keeps the first value of each cluster, so a gap end just below total could
      // replace total. Pinning both ends restores exact 0 and total.
      unique[0] = 0.0;
      unique[unique.Count - 1] = total;
      return unique.ToArray();
    }

    /// <summary>
    /// A negative textSign takes toward as the primary offset; anything else, including zero, takes
    /// away. Consecutive position differences become the segments. Example: positions 0, 3, 4, 10
    /// give segments 3, 1, 6. Interior positions exist, so the second value is primary + chainGap
    /// and the count passed is 2. With no gaps there is one segment equal to total, and both
    /// offsets equal primary with count 1.
    /// </summary>
    internal static DimensionLayout ExpectedLayout(double total,
                                                    IEnumerable<Interval> gaps,
                                                    double textSign,
                                                    double toward,
                                                    double away,
                                                    double chainGap,
                                                    double tolerance) {
      double primary = textSign < 0.0 ? toward : away;
      double[] positions = ChainPositions(total, gaps, tolerance);
      double[] segments = new double[positions.Length - 1];
      for (int index = 0; index < segments.Length; index++) {
        segments[index] = positions[index + 1] - positions[index];
      }
      bool hasChain = positions.Length > 2;
      return new DimensionLayout(segments, total, primary,
        hasChain ? primary + chainGap : primary,
        hasChain ? 2 : 1);
    }

    /// <summary>
    /// Throws on vectors shorter than 1e-12 instead of returning NaN components.
    /// </summary>
    internal static Point2 Unit(Point2 vector) {
      double length = Length(vector);
      if (length <= 1.0e-12) {
        throw new ArgumentException("Zero-length direction.");
      }
      return Mul(vector, 1.0 / length);
    }

    /// <summary>
    /// Removes duplicate ids while keeping first-occurrence order.
    /// </summary>
    static List<long> OrderedUnique(IEnumerable<long> values) {
      HashSet<long> seen = new HashSet<long>();
      List<long> output = new List<long>();
      foreach (long value in values) {
        if (seen.Add(value)) {
          output.Add(value);
        }
      }
      return output;
    }

    // Merges collinear neighbouring sides around the complete closed loop.
    internal static List<RoomEdge> MergeCollinear(IList<RoomEdge> edges,
                                                   double tolerance,
                                                   double angularTolerance) {
      // Each incoming side must be non-degenerate and start within tolerance of where the previous
      // kept side ends. A side heading the same way as the previous one (positive dot, |sine|
      // within angularTolerance) extends it and appends its sources. Opposite directions are never
      // merged. Example: (0,0)-(5,0) followed by (5,0)-(10,0) becomes one side (0,0)-(10,0)
      // carrying both sources.
      List<RoomEdge> result = new List<RoomEdge>();
      foreach (RoomEdge item in edges) {
        RoomEdge edge = item.Copy();
        if (Distance(edge.Start, edge.End) <= tolerance) {
          throw new ArgumentException("Boundary contains a degenerate segment.");
        }
        if (result.Count > 0 &&
            Distance(result[result.Count - 1].End, edge.Start) > tolerance) {
          throw new ArgumentException("Room boundary is not continuous.");
        }
        if (result.Count > 0) {
          RoomEdge previous = result[result.Count - 1];
          Point2 a = Unit(Sub(previous.End, previous.Start));
          Point2 b = Unit(Sub(edge.End, edge.Start));
          if (Dot(a, b) > 0.0 && Math.Abs(Cross(a, b)) <= angularTolerance) {
            previous.End = edge.End;
            previous.Sources.AddRange(edge.Sources);
            continue;
          }
        }
        result.Add(edge);
      }
      // When the loop starts part-way along a straight side, the last and first pieces are
      // collinear across the closing point. The last piece is folded into the first, with its
      // sources inserted in front to keep loop order. The Count > 3 guard stops folding from ever
      // leaving fewer than three sides.
      while (result.Count > 3 &&
             Distance(result[result.Count - 1].End, result[0].Start) <=
             tolerance) {
        RoomEdge last = result[result.Count - 1];
        RoomEdge first = result[0];
        Point2 a = Unit(Sub(last.End, last.Start));
        Point2 b = Unit(Sub(first.End, first.Start));
        if (Dot(a, b) <= 0.0 || Math.Abs(Cross(a, b)) > angularTolerance) {
          break;
        }
        first.Start = last.Start;
        first.Sources.InsertRange(0, last.Sources);
        result.RemoveAt(result.Count - 1);
      }
      if (result.Count < 3 ||
          Distance(result[result.Count - 1].End, result[0].Start) >
          tolerance) {
        throw new ArgumentException("Room boundary is not a closed polygon.");
      }
      // Merging can bring the same source id in from several pieces. Duplicates are removed while
      // keeping order.
      foreach (RoomEdge edge in result) {
        List<long> ids = OrderedUnique(edge.Sources);
        edge.Sources.Clear();
        edge.Sources.AddRange(ids);
      }
      return result;
    }

    /// <summary>
    /// Here angularTolerance bounds the absolute cosine between consecutive sides. The result is
    /// true when every corner, including the wrap from the last side to the first, is within that
    /// of 90 degrees. An empty list returns true.
    /// </summary>
    internal static bool OrthogonalCorners(IList<RoomEdge> edges,
                                            double angularTolerance) {
      for (int index = 0; index < edges.Count; index++) {
        RoomEdge edge = edges[index];
        RoomEdge previous = edges[(index + edges.Count - 1) % edges.Count];
        if (Math.Abs(Dot(Unit(Sub(edge.End, edge.Start)),
                         Unit(Sub(previous.End, previous.Start)))) >
            angularTolerance) {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// The first pass checks each corner between side index-1 and side index, including the wrap
    /// corner. A near-zero sine means a straight continuation or a reversal, and throws. The turn
    /// is recorded in degrees via Atan2, positive for a left turn. Example: previous (1,0) and
    /// current (0,1) give cross 1 and dot 0, so 90 degrees, flagged as right-angled. Corner and
    /// side numbers in messages are 1-based.
    /// </summary>
    internal static List<TurnDiagnostic>
    ValidateStraightLoop(IList<RoomEdge> edges,
                         double tolerance,
                         double angularTolerance) {
      if (edges.Count < 3) {
        throw new ArgumentException(
          "Room boundary needs at least three straight sides.");
      }
      List<TurnDiagnostic> diagnostics = new List<TurnDiagnostic>();
      for (int index = 0; index < edges.Count; index++) {
        RoomEdge edge = edges[index];
        RoomEdge previous = edges[(index + edges.Count - 1) % edges.Count];
        if (Distance(previous.End, edge.Start) > tolerance) {
          throw new ArgumentException("Room boundary is not continuous at side " +
            (index + 1).ToString() + ".");
        }
        if (Distance(edge.Start, edge.End) <= tolerance) {
          throw new ArgumentException("Room boundary contains a degenerate side.");
        }
        Point2 a = Unit(Sub(previous.End, previous.Start));
        Point2 b = Unit(Sub(edge.End, edge.Start));
        double cross = Cross(a, b);
        double dot = Dot(a, b);
        if (Math.Abs(cross) <= angularTolerance) {
          throw new ArgumentException(
            "Room boundary reverses or has unresolved parallel sides at corner " +
            (index + 1).ToString() + ".");
        }
        diagnostics.Add(new TurnDiagnostic(index + 1, edge.Start,
          Math.Atan2(cross, dot) * 180.0 / Math.PI,
          Math.Abs(dot) <= 1.0e-6));
      }
      // The second pass tests every pair of non-adjacent sides. Neighbours share an endpoint by
      // design, and that includes the pair of first and last sides.
      for (int first = 0; first < edges.Count; first++) {
        RoomEdge firstEdge = edges[first];
        for (int second = first + 1; second < edges.Count; second++) {
          if (second == first + 1 ||
              (first == 0 && second == edges.Count - 1)) {
            continue;
          }
          RoomEdge secondEdge = edges[second];
          Point2 p0 = firstEdge.Start;
          Point2 p1 = firstEdge.End;
          Point2 q0 = secondEdge.Start;
          Point2 q1 = secondEdge.End;
          Point2 r = Sub(p1, p0);
          Point2 s = Sub(q1, q0);
          // Bounding boxes that are separated by more than the tolerance cannot meet, so the exact
          // tests are skipped.
          if (Math.Max(p0.X, p1.X) + tolerance < Math.Min(q0.X, q1.X) ||
              Math.Max(q0.X, q1.X) + tolerance < Math.Min(p0.X, p1.X) ||
              Math.Max(p0.Y, p1.Y) + tolerance < Math.Min(q0.Y, q1.Y) ||
              Math.Max(q0.Y, q1.Y) + tolerance < Math.Min(p0.Y, p1.Y)) {
            continue;
          }
          double cross = Cross(r, s);
          // Any endpoint lying on the other side counts as a touch, which catches collinear
          // overlaps that the crossing test below cannot see.
          bool endpointTouch =
            OnSegment(p0, q0, q1, tolerance) ||
            OnSegment(p1, q0, q1, tolerance) ||
            OnSegment(q0, p0, p1, tolerance) ||
            OnSegment(q1, p0, p1, tolerance);
          // A proper crossing is only computed when the sine between the sides exceeds
          // angularTolerance; a and b are the parameters along each side.
          if (Math.Abs(cross) > angularTolerance * Length(r) * Length(s)) {
            double a = Cross(Sub(q0, p0), s) / cross;
            double b = Cross(Sub(q0, p0), r) / cross;
            endpointTouch = endpointTouch || (a >= 0.0 && a <= 1.0 &&
                                              b >= 0.0 && b <= 1.0);
          }
          if (endpointTouch) {
            throw new ArgumentException(
              "Room boundary intersects itself between sides " +
              (first + 1).ToString() + " and " + (second + 1).ToString() + ".");
          }
        }
      }
      return diagnostics;
    }

    /// <summary>
    /// True when the two axes are not within angularTolerance of perpendicular, measured as
    /// absolute cosine.
    /// </summary>
    internal static bool CornerRequiresPoint(Point2 axis,
                                              Point2 adjacentAxis,
                                              double angularTolerance) {
      return Math.Abs(Dot(Unit(axis), Unit(adjacentAxis))) >
        angularTolerance;
    }

    /// <summary>
    /// True when the face normal has more than angularTolerance of its length along the axis, and
    /// the corner lies within tolerance of the face plane. The second check is the distance along
    /// the unit normal.
    /// </summary>
    internal static bool FaceCrossesCorner(Point2 faceOrigin,
                                            Point2 faceNormal,
                                            Point2 corner,
                                            Point2 axis,
                                            double tolerance,
                                            double angularTolerance) {
      Point2 normal = Unit(faceNormal);
      return Math.Abs(Dot(normal, Unit(axis))) > angularTolerance &&
             Math.Abs(Dot(Sub(corner, faceOrigin), normal)) <= tolerance;
    }

    /// <summary>
    /// Flips the direction so X is positive, or, when X is within 1e-7 of zero, so Y is
    /// non-negative; the flag reports a flip. Example: (0,0) to (-3,4) has unit (-0.6,0.8), which
    /// flips to (0.6,-0.8) with reversed true.
    /// </summary>
    internal static DirectionResult CanonicalDirection(Point2 start,
                                                        Point2 end) {
      Point2 raw = Unit(Sub(end, start));
      bool reversed = raw.X < -1.0e-7 ||
        (Math.Abs(raw.X) <= 1.0e-7 && raw.Y < 0.0);
      return new DirectionResult(reversed ? Mul(raw, -1.0) : raw, reversed);
    }

    /// <summary>
    /// Probes both sides of the midpoint along the left normal (-dy, dx), with boundary points
    /// counted as outside. The first distance at which exactly one probe is inside decides the
    /// side. Example: side (0,0)-(10,0) of a room above it, probe 1, tests (5,1) inside and (5,-1)
    /// outside, so it returns (0,1).
    /// </summary>
    internal static Point2 InwardNormal(Point2 start,
                                         Point2 end,
                                         IList<IList<Point2>> loops,
                                         double probe,
                                         double tolerance) {
      Point2 direction = Unit(Sub(end, start));
      Point2 normal = new Point2(-direction.Y, direction.X);
      Point2 mid = Lerp(start, end, 0.5);
      // Shrinking to 0.2 and then 0.04 of probe lets narrow rooms succeed when a long probe jumps
      // past the far wall. The 3 x tolerance floor keeps probes off the boundary.
      foreach (double factor in new double[] { 1.0, 0.2, 0.04 }) {
        double distance = Math.Max(probe * factor, tolerance * 3.0);
        bool positive = InsideRegion(Add(mid, Mul(normal, distance)), loops,
          tolerance, false);
        bool negative = InsideRegion(Add(mid, Mul(normal, -distance)), loops,
          tolerance, false);
        if (positive != negative) {
          return positive ? normal : Mul(normal, -1.0);
        }
      }
      throw new ArgumentException(
        "Could not determine the room side of this boundary.");
    }

    /// <summary>
    /// Solves a + t*u = b + s*v for t. For unit directions den is the sine between them. Example: a
    /// (0,0), u (1,0), b (5,-3), v (0,1) give den 1 and t = 5, so the point is (5,0).
    /// </summary>
    internal static Point2 IntersectSupportLines(Point2 a, Point2 u,
                                                  Point2 b, Point2 v,
                                                  double angularTolerance) {
      double den = Cross(u, v);
      if (Math.Abs(den) <= angularTolerance) {
        throw new ArgumentException(
          "Adjacent room support lines are parallel.");
      }
      double t = Cross(Sub(b, a), v) / den;
      return Add(a, Mul(u, t));
    }

    /// <summary>
    /// Returns 0 inside the range and the distance to the nearer bound outside it; bounds may be
    /// given in either order. Example: 7 against [5,2] gives 2.
    /// </summary>
    internal static double IntervalDistance(double value,
                                             double lower,
                                             double upper) {
      double low = Math.Min(lower, upper);
      double high = Math.Max(lower, upper);
      return Math.Max(Math.Max(low - value, 0.0), value - high);
    }

    // Validates the shifted corners and builds the physical boundary.
    internal static List<PhysicalRoomEdge>
    ShiftedRoomLoop(IList<PhysicalRoomEdge> edges,
                    double tolerance,
                    double buffer) {
      // Each corner is where the previous side's support line meets this side's support line. Each
      // support line runs through SupportStart along GuideUnit.
      List<Point2> corners = new List<Point2>();
      for (int index = 0; index < edges.Count; index++) {
        PhysicalRoomEdge edge = edges[index];
        PhysicalRoomEdge previous = edges[(index + edges.Count - 1) %
                                          edges.Count];
        Point2 corner = IntersectSupportLines(previous.SupportStart,
          previous.GuideUnit, edge.SupportStart, edge.GuideUnit, 1.0e-7);
        // test measures how far the new corner lies from this side's original start.
        Point2 test = Sub(corner, edge.Start);
        double den = Math.Abs(Cross(previous.GuideUnit, edge.GuideUnit));
        double dot = Math.Abs(Dot(previous.GuideUnit, edge.GuideUnit));
        if (den <= 1.0e-7) {
          throw new ArgumentException(
            "Adjacent physical finish planes are too nearly parallel.");
        }
        // Across both normals the corner must stay within buffer + tolerance. Along the side the
        // allowed drift grows as the corner sharpens. A right angle gives (buffer + tolerance) x 1
        // / 1. A 60-degree corner gives (buffer + tolerance) x 1.5 / 0.866, about 1.73 times as
        // much.
        double allowedParallel = (buffer + tolerance) * (1.0 + dot) / den;
        if (Math.Abs(Dot(test, edge.GuideNormal)) > buffer + tolerance ||
            Math.Abs(Dot(test, previous.GuideNormal)) > buffer + tolerance ||
            Math.Abs(Dot(test, edge.GuideUnit)) > allowedParallel) {
          throw new ArgumentException(
            "Physical wall intersection lies outside the two boundary search strips.");
        }
        corners.Add(corner);
      }

      List<PhysicalRoomEdge> result = new List<PhysicalRoomEdge>();
      List<RoomEdge> checkEdges = new List<RoomEdge>();
      for (int index = 0; index < edges.Count; index++) {
        PhysicalRoomEdge original = edges[index];
        // The original Start and End are kept as the guide endpoints. The new side runs between
        // consecutive corners, with the last one wrapping to corner 0.
        PhysicalRoomEdge shifted = original.Copy();
        shifted.GuideStart = original.Start;
        shifted.GuideEnd = original.End;
        shifted.Start = corners[index];
        shifted.End = corners[(index + 1) % corners.Count];
        // A shifted side whose length along its guide direction is no more than the tolerance has
        // collapsed or flipped. It is rejected before the loop-wide check.
        if (Dot(Sub(shifted.End, shifted.Start), original.GuideUnit) <=
            tolerance) {
          throw new ArgumentException(
            "Physical finish offsets collapse or reverse a room side.");
        }
        result.Add(shifted);
        checkEdges.Add(new RoomEdge(shifted.Start, shifted.End,
          shifted.Sources));
      }
      // The rebuilt loop is rechecked with a fixed 1e-7 angular tolerance, and any failure throws.
      // The returned diagnostics are discarded.
      ValidateStraightLoop(checkEdges, tolerance, 1.0e-7);
      return result;
    }

    // Owned finish material is preferred over ordinary wall-to-wall material.
    internal static FinishPlane
    ChooseFinishPlane(IEnumerable<FinishProfile> profiles,
                      IEnumerable<long> originalIds,
                      double total,
                      double tolerance,
                      double buffer) {
      // Candidates are sorted by absolute offset, so each group is seeded by its nearest offset.
      // Profiles beyond the buffer are skipped. A profile joins the first group whose offset is
      // within tolerance of its own. Signs matter: offsets +0.1 and -0.1 form separate groups.
      List<FinishProfile> candidates = new List<FinishProfile>(profiles);
      candidates.Sort(delegate(FinishProfile first, FinishProfile second) {
        return Math.Abs(first.Offset).CompareTo(Math.Abs(second.Offset));
      });
      List<FinishPlane> groups = new List<FinishPlane>();
      foreach (FinishProfile profile in candidates) {
        if (Math.Abs(profile.Offset) > buffer + 1.0e-9) {
          continue;
        }
        FinishPlane match = null;
        foreach (FinishPlane group in groups) {
          if (Math.Abs(group.Offset - profile.Offset) <= tolerance) {
            match = group;
            break;
          }
        }
        if (match == null) {
          match = new FinishPlane(profile.Offset);
          groups.Add(match);
        }
        match.Profiles.Add(profile);
      }
      if (groups.Count == 0) {
        throw new ArgumentException(
          "No room-facing physical finish plane in the boundary search strip.");
      }

      // A group is owned when any of its profiles has a SourceId among originalIds. Coverage is
      // the total length of its merged intervals inside [0,total].
      HashSet<long> owned = new HashSet<long>(originalIds);
      foreach (FinishPlane group in groups) {
        List<Interval> raw = new List<Interval>();
        foreach (FinishProfile profile in group.Profiles) {
          raw.AddRange(profile.Intervals);
          if (owned.Contains(profile.SourceId)) {
            group.Owned = true;
          }
        }
        group.Intervals = MergeIntervals(raw, 0.0, total, tolerance);
        foreach (Interval interval in group.Intervals) {
          group.Coverage += interval.End - interval.Start;
        }
      }
      groups.RemoveAll(delegate(FinishPlane group) {
        return group.Coverage <= tolerance;
      });
      if (groups.Count == 0) {
        throw new ArgumentException(
          "No physical finish face overlaps this room side at the cut plane.");
      }

      // Owned planes first, then the closer one, then the larger coverage.
      groups.Sort(delegate(FinishPlane first, FinishPlane second) {
        if (first.Owned != second.Owned) {
          return first.Owned ? -1 : 1;
        }
        int closer = Math.Abs(first.Offset).CompareTo(Math.Abs(second.Offset));
        return closer == 0 ? second.Coverage.CompareTo(first.Coverage) : closer;
      });
      FinishPlane selected = groups[0];
      List<Interval> selectedGaps = IntervalGaps(selected.Intervals, total,
        tolerance);
      // A second group with the same ownership and the same absolute offset makes the choice
      // ambiguous, and throws.
      for (int index = 1; index < groups.Count; index++) {
        FinishPlane other = groups[index];
        if (other.Owned == selected.Owned &&
            Math.Abs(Math.Abs(other.Offset) -
                     Math.Abs(selected.Offset)) <= tolerance) {
          throw new ArgumentException(
            "Two different physical finish planes are equally plausible in the search strip.");
        }
        // When both are owned, the other plane must not fill any gap of the selected plane by more
        // than the tolerance. Otherwise the side steps between two owned finish planes, and that
        // throws rather than treating the step as an opening.
        if (other.Owned && selected.Owned) {
          foreach (Interval doorX in other.Intervals) {
            foreach (Interval doorA in selectedGaps) {
              if (Math.Min(doorX.End, doorA.End) -
                  Math.Max(doorX.Start, doorA.Start) > tolerance) {
                throw new ArgumentException(
                  "This guide side spans different physical finish planes; no opening was inferred from that step.");
              }
            }
          }
        }
      }
      return selected;
    }
  }

  /// <summary>
  /// Thrown by the identity helpers below when an element id cannot be read.
  /// </summary>
  internal sealed class RoomUnsupportedException : Exception {
    internal RoomUnsupportedException(string message)
      : base(message) {
    }
  }

  internal static class RoomRevitIdentity {
    /// <summary>
    /// Resolved once, when the class is first used: the "Value" property, or "IntegerValue" when
    /// "Value" is absent. It stays null when neither exists, and every Number call then throws.
    /// </summary>
    private static readonly System.Reflection.PropertyInfo ValueProperty =
      typeof(ElementId).GetProperty("Value") ??
      typeof(ElementId).GetProperty("IntegerValue");

    internal static long Number(ElementId id) {
      if (id == null || ValueProperty == null) {
        throw new RoomUnsupportedException("Element identity is unavailable.");
      }
      // Converts either an int or a long property value to long, using invariant culture.
      return Convert.ToInt64(ValueProperty.GetValue(id, null),
        CultureInfo.InvariantCulture);
    }

    internal static ElementId Id(long value) {
      return new ElementId(value);
    }

    /// <summary>
    /// Returns null both for a null reference and for any exception during conversion, so callers
    /// must treat null as no stable string.
    /// </summary>
    internal static string Stable(Reference reference, Document document) {
      if (reference == null) {
        return null;
      }
      try {
        return reference.ConvertToStableRepresentation(document);
      }
      catch {
        return null;
      }
    }
  }

  /// <summary>
  /// Forwards both members directly to the wrapped edge, with no transform.
  /// </summary>
  internal sealed class DirectRoomEdge : IRoomEdge {
    private readonly Edge edge;

    internal DirectRoomEdge(Edge edge) {
      this.edge = edge;
    }

    public Reference Reference {
      get { return edge.Reference; }
    }

    public Curve AsCurve() {
      return edge.AsCurve();
    }
  }

  /// <summary>
  /// The curve is transformed once, on the first AsCurve call, and cached. Reference still comes
  /// from the untransformed edge.
  /// </summary>
  internal sealed class WorldRoomEdge : IRoomEdge {
    private readonly Edge edge;
    private readonly Transform transform;
    private Curve curve;

    internal WorldRoomEdge(Edge edge, Transform transform) {
      this.edge = edge;
      this.transform = transform;
    }

    public Reference Reference {
      get { return edge.Reference; }
    }

    public Curve AsCurve() {
      if (curve == null) {
        curve = edge.AsCurve().CreateTransformed(transform);
      }
      return curve;
    }
  }

  /// <summary>
  /// The reference is supplied by the caller, not read from the face. Origin, normal, projection
  /// and inside tests forward to the face.
  /// </summary>
  internal sealed class DirectRoomFace : IRoomFace {
    private readonly PlanarFace face;
    private readonly Reference reference;

    internal DirectRoomFace(PlanarFace face, Reference reference) {
      this.face = face;
      this.reference = reference;
    }

    public Reference Reference {
      get { return reference; }
    }

    public XYZ Origin {
      get { return face.Origin; }
    }

    public XYZ FaceNormal {
      get { return face.FaceNormal; }
    }

    public IEnumerable<IEnumerable<IRoomEdge>> EdgeLoops {
      get {
        // A lazy iterator: every enumeration wraps the edges again, and each loop is materialised
        // as a list before it is yielded.
        foreach (EdgeArray loop in face.EdgeLoops) {
          List<IRoomEdge> edges = new List<IRoomEdge>();
          foreach (Edge edge in loop) {
            edges.Add(new DirectRoomEdge(edge));
          }
          yield return edges;
        }
      }
    }

    public IntersectionResult Project(XYZ point) {
      return face.Project(point);
    }

    public bool IsInside(UV point) {
      return face.IsInside(point);
    }
  }
}
