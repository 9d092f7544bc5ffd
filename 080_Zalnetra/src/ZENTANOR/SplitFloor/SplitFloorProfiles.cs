/*
 * Splits a set of horizontal floor boundary loops along one picked curve and returns the resulting
 * closed regions, each with its loops and a unit-height prism. The boundary and the cutter are
 * moved to z = 0. The cutter is trimmed or continued along its own carrier to the pieces lying
 * strictly inside the floor, and boundary edges are broken at the cut endpoints. Every piece
 * becomes a pair of opposite half-edges that SplitFloorGeometry traces into faces:
 * counterclockwise faces become regions, and clockwise ones become holes given to an enclosing
 * region. Every prism is extruded one unit along Z, so solid volumes equal plan areas numerically
 * in all the area, overlap and coverage checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ZENTANOR.SplitFloor
{
    /// <summary>
    /// Exact native floor-profile calculations. Arcs, ellipses, freehand curves,
    /// and arbitrary boundary openings are retained by Revit geometry objects;
    /// no polyline approximation or tangential guess is made.
    /// </summary>
    internal static class SplitFloorProfiles
    {
        /// <summary>
        /// Distance below which two points count as coincident or a point counts as lying on a
        /// curve; it is also passed to face tracing.
        /// </summary>
        internal const double VertexTolerance = 1e-7;
        /// <summary>
        /// Order matters here: the cuts must be known before boundary edges are broken at their
        /// endpoints, and the graph must hold each piece once in each direction so traced faces
        /// close. Throws InvalidOperationException when the cutter adds no region, leaves a spur,
        /// or the regions fail the area, overlap or coverage checks.
        /// </summary>
        public static List<NativeFloorRegion> Split(
            IList<CurveLoop> input,
            Curve cutter,
            double shortCurveTolerance)
        {
            // Normalizing first replaces each closed periodic boundary edge by two half-period
            // trims, so each edge in the graph has distinct endpoints.
            List<CurveLoop> loops = Normalize(input);
            // The source prism is the reference for containment, the lump count and the area sum;
            // because its height is 1, its volume is the floor area.
            Solid source = Extrude(loops);
            List<Curve> boundary = loops.SelectMany(loop => loop).ToList();
            // The cutter keeps its exact curve type and is only translated to z = 0; a sloped or
            // non-horizontal curve throws here.
            Curve input2 = Flatten(cutter);
            List<Curve> cuts = InteriorCuts(
                source,
                boundary,
                input2,
                shortCurveTolerance);
            if (cuts.Count == 0) throw new InvalidOperationException(
                "The curve and its exact native continuation do not divide the floor. " +
                "Tangency or boundary overlap alone is not a split.");

            List<Curve> all = new List<Curve>();
            // Each cut ends on the boundary or at a drawn endpoint, and boundary edges are broken
            // at these points so that cuts and boundary share vertices in the graph.
            List<XYZ> intersections = cuts
                .SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) })
                .ToList();
            foreach (Curve edge in boundary)
                all.AddRange(SplitAt(edge, intersections, shortCurveTolerance));
            all.AddRange(cuts);

            List<PlanarEdge<Curve>> graph = new List<PlanarEdge<Curve>>();
            foreach (Curve curve in all)
            {
                // Each curve adds its forward and reversed half-edges at consecutive indices. For
                // the third curve, index 4 gets twin 5 and index 5 gets twin 4, so Twin always
                // names the opposite direction of the same curve.
                int index = graph.Count;
                graph.Add(Edge(curve, index + 1));
                graph.Add(Edge(curve.CreateReversed(), index));
            }
            // The volume tolerance is the larger of the squared short-curve length and a relative
            // fraction of the floor area. For example, a tolerance of 0.0026 and an area of 1000
            // give max(6.76e-6, 1e-5) = 1e-5.
            double tolerance = Math.Max(
                shortCurveTolerance * shortCurveTolerance,
                source.Volume * 1e-8);
            List<NativeFloorRegion> regions = new List<NativeFloorRegion>();
            List<CurveLoop> holes = new List<CurveLoop>();
            foreach (List<PlanarEdge<Curve>> face in
                     SplitFloorGeometry.TraceFaces(graph, VertexTolerance))
            {
                // A face that walks both directions of one curve goes out along a cut and comes
                // back, so the cut ends inside the floor without closing a region.
                if (face.Any(e => face.Contains(graph[e.Twin])))
                    throw new InvalidOperationException(
                        "The curve leaves a dangling cut or a touching, non-manifold " +
                        "boundary. Revit cannot form a closed floor sketch from this " +
                        "continuation.");
                CurveLoop loop = CurveLoop.Create(
                    face.Select(e => e.Curve).ToList());
                // Region faces run counterclockwise seen from +Z. Clockwise faces bound openings
                // and are held back until the regions are known.
                if (loop.IsCounterclockwise(XYZ.BasisZ))
                    regions.Add(Region(new[] { loop }));
                else
                    holes.Add(loop);
            }

            // Internal product rings, including rings on a split boundary, are
            // geometric holes and are orientation-independent. A closed cut which
            // is not contained by one region proposed another external floor.
            regions = regions.OrderBy(r => r.Area).ToList();
            // The regions are ordered by ascending area before holes are assigned, so indices
            // returned by EnclosingRegion refer to that order.
            foreach (CurveLoop hole in holes)
            {
                Solid opening = Extrude(new[] { hole });
                // The predicate reports that a region contains the opening when the opening minus
                // that region's prism leaves no more than tolerance volume. A negative result
                // means no region matched, and the loop is added nowhere.
                int outer = SplitFloorGeometry.EnclosingRegion(
                    opening.Volume,
                    regions.Select(r => r.Area).ToList(),
                    index => BooleanOperationsUtils.ExecuteBooleanOperation(
                        opening,
                        regions[index].Prism,
                        BooleanOperationsType.Difference).Volume <= tolerance,
                    tolerance);
                if (outer >= 0) regions[outer].Loops.Add(hole);
            }
            // The prisms are rebuilt after holes are added, so the checks below see each region
            // with its openings removed.
            foreach (NativeFloorRegion region in regions)
                region.Prism = Extrude(region.Loops);

            // The native cutter must produce at least two closed floor-volume
            // profiles. A tangential continuation, dangling spur, or curve passing
            // through a boundary vertex cannot be accepted as a functional split.
            regions = regions.Where(region =>
                BooleanOperationsUtils.ExecuteBooleanOperation(
                    region.Prism,
                    source,
                    BooleanOperationsType.Intersect).Volume > 0).ToList();
            // The source may already be several separate lumps, and the split counts only if it
            // yields more regions than that. For example, a two-lump floor needs at least three
            // regions.
            int initialVolumes = SolidUtils.SplitVolumes(source).Count;
            if (regions.Count <= initialVolumes)
                throw new InvalidOperationException(
                    "The chosen curve does not create an additional closed floor region.");
            // Region areas must add up to the floor area within tolerance, so a region that lacks
            // an opening, or an opening counted twice, fails here.
            double sum = regions.Sum(r => r.Area);
            if (Math.Abs(sum - source.Volume) > tolerance)
                throw new InvalidOperationException(
                    "The exact curve profiles do not preserve the floor area and openings.");

            // Overlap and uncovered material are both topology errors. The Boolean
            // difference against the remainder checks overlap; the running
            // difference checks coverage.
            Solid uncovered = source;
            // Each region is differenced against what earlier regions left uncovered. Any volume
            // remaining lies in an earlier region or outside the floor.
            foreach (NativeFloorRegion region in regions)
            {
                Solid overlap = BooleanOperationsUtils.ExecuteBooleanOperation(
                    region.Prism,
                    uncovered,
                    BooleanOperationsType.Difference);
                if (overlap.Volume > tolerance)
                    throw new InvalidOperationException(
                        "The split profiles overlap or extend outside the original floor.");
                uncovered = BooleanOperationsUtils.ExecuteBooleanOperation(
                    uncovered,
                    region.Prism,
                    BooleanOperationsType.Difference);
            }
            // Leftover volume after every region has been removed is floor material that no region
            // covers.
            if (uncovered.Volume > tolerance)
                throw new InvalidOperationException(
                    "The split profiles leave an uncovered part of the original floor.");

            // The result lists the largest region first.
            return regions.OrderByDescending(r => r.Area).ToList();
        }

        /// <summary>
        /// Flattens every curve to z = 0 and rebuilds each loop. A curve that is unbound, or whose
        /// endpoints coincide, must be cyclic, and it is replaced by two trims over consecutive
        /// half periods. For example, a full circle starting at parameter 0 with period 2π becomes
        /// [0, π] and [π, 2π].
        /// </summary>
        internal static List<CurveLoop> Normalize(IList<CurveLoop> loops)
        {
            var output = new List<CurveLoop>();
            foreach (CurveLoop loop in loops)
            {
                List<Curve> edges = new List<Curve>();
                foreach (Curve input in loop)
                {
                    Curve curve = Flatten(input);
                    if (!curve.IsBound ||
                        curve.GetEndPoint(0).DistanceTo(curve.GetEndPoint(1)) < VertexTolerance)
                    {
                        if (!curve.IsCyclic)
                            throw new InvalidOperationException(
                                "Revit returned a closed non-periodic curve without a usable trim domain.");
                        // Closed periodic edges cannot seed Revit's oriented edge
                        // array. Two trims preserve the same exact geometry.
                        double a = curve.IsBound ? curve.GetEndParameter(0) : 0;
                        edges.Add(Trim(curve, a, a + curve.Period / 2));
                        edges.Add(Trim(curve, a + curve.Period / 2, a + curve.Period));
                    }
                    else edges.Add(curve);
                }
                output.Add(CurveLoop.Create(edges));
            }
            return output;
        }

        /// <summary>
        /// Builds a region from its loops and extrudes its prism; callers that later change Loops
        /// must rebuild Prism themselves.
        /// </summary>
        internal static NativeFloorRegion Region(IEnumerable<CurveLoop> loops)
        {
            NativeFloorRegion region = new NativeFloorRegion { Loops = loops.ToList() };
            region.Prism = Extrude(region.Loops);
            return region;
        }

        /// <summary>
        /// Extrudes the loops one unit along +Z from their own plane. With loops at z = 0 the prism
        /// spans z 0 to 1, which the vertical test line in Contains encloses.
        /// </summary>
        internal static Solid Extrude(IList<CurveLoop> loops)
        {
            return GeometryCreationUtilities.CreateExtrusionGeometry(
                loops,
                XYZ.BasisZ,
                1);
        }

        /// <summary>
        /// Tests plan containment with a vertical line from z = -1 to z = 2 through the point. Any
        /// intersection segment with the prism counts as inside, so the point's own Z is ignored.
        /// </summary>
        internal static bool Contains(Solid prism, XYZ point)
        {
            using (SolidCurveIntersectionOptions options =
                new SolidCurveIntersectionOptions())
            using (SolidCurveIntersection intersection =
                prism.IntersectWithCurve(
                    Line.CreateBound(
                        new XYZ(point.X, point.Y, -1),
                        new XYZ(point.X, point.Y, 2)),
                    options))
                return intersection.SegmentCount != 0;
        }

        /// <summary>
        /// Returns new loops whose curves are translated by elevation along Z.
        /// </summary>
        internal static List<CurveLoop> AtElevation(
            IEnumerable<CurveLoop> loops,
            double elevation)
        {
            Transform move = Transform.CreateTranslation(new XYZ(0, 0, elevation));
            return loops.Select(loop =>
                    CurveLoop.Create(
                        loop.Select(c => c.CreateTransformed(move)).ToList()))
                .ToList();
        }

        /// <summary>
        /// Validation runs on a clone, and an unbound cyclic clone is bounded to half a period only
        /// so that it has endpoints to test. Curves other than lines need a plane within about 1e-8
        /// of horizontal. The returned curve is the input itself translated, so an unbound input
        /// stays unbound.
        /// </summary>
        private static Curve Flatten(Curve curve)
        {
            if (curve == null) throw new InvalidOperationException(
                "A native sketch curve is required.");
            Curve c = curve.Clone();
            if (!c.IsBound)
            {
                if (!c.IsCyclic) throw new InvalidOperationException(
                    "Pick a finite sketch curve.");
                c.MakeBound(0, c.Period / 2);
            }
            if (!(c is Line))
            {
                CurveLoop sample = new CurveLoop();
                sample.Append(c);
                if (!sample.HasPlane() ||
                    Math.Abs(sample.GetPlane().Normal.Z) < 0.99999999)
                    throw new InvalidOperationException(
                        "The picked curve is not in a horizontal plane. A floor " +
                        "sketch requires a planar horizontal curve; no projection " +
                        "or flattening has been substituted.");
            }
            // Lines skip the planar test, so this endpoint Z comparison is what rejects a sloped
            // line.
            if (Math.Abs(c.GetEndPoint(0).Z - c.GetEndPoint(1).Z) > VertexTolerance)
                throw new InvalidOperationException(
                    "The picked curve is tilted out of the horizontal floor sketch plane.");
            // Move the complete native curve, preserving its arc, ellipse,
            // spline or line type, to floor sketch plane z = 0.
            return curve.CreateTransformed(Transform.CreateTranslation(
                new XYZ(0, 0, -c.GetEndPoint(0).Z)));
        }

        /// <summary>
        /// Returns the pieces of the cutter's carrier whose midpoints lie inside the floor and off
        /// its boundary. Carrier parameters at boundary hits and at boundary vertices are
        /// collected, and consecutive pairs become candidate intervals. For periodic curves,
        /// SplitFloorGeometry chooses which intervals to keep. An empty list means the cutter does
        /// not cross the interior.
        /// </summary>
        private static List<Curve> InteriorCuts(
            Solid source,
            IList<Curve> boundary,
            Curve input,
            double shortTolerance)
        {
            // True when the cutter has no domain or its ends meet, as for a full circle drawn as
            // one curve.
            bool closed = !input.IsBound ||
                input.GetEndPoint(0).DistanceTo(input.GetEndPoint(1)) < VertexTolerance;

            // A bound ellipse/arc is still a bound native carrier. Revit's
            // MakeUnbound deliberately refuses Arc and Ellipse.  The profile
            // algorithm therefore has carrier and domain as separate facts.
            double bound0 = input.IsBound ? input.GetEndParameter(0) : 0;
            double bound1 = input.IsBound ? input.GetEndParameter(1) : input.Period;
            Curve carrier = input.Clone();
            // Holds Revit's message when the carrier cannot be made unbound, and later errors
            // report it; null means continuation succeeded.
            string unbounded = null;
            try { carrier.MakeUnbound(); }
            catch (Exception ex) { carrier = input.Clone(); unbounded = ex.Message; }

            List<double> parameters = new List<double>();
            IntersectionResultArray results = null;
            foreach (Curve edge in boundary)
            {
                // Intersections are taken on the carrier, not the drawn curve, so a line drawn
                // short of the boundary still gets parameters where its continuation reaches the
                // edges.
                carrier.Intersect(edge, out results);
                if (results != null)
                    foreach (IntersectionResult r in results)
                        AddParameter(parameters, Parameter(carrier, r.XYZPoint, bound0));
                // Boundary vertices lying on the carrier are added as parameters too; AddParameter
                // drops any value already present within 1e-9.
                foreach (XYZ point in new[] { edge.GetEndPoint(0), edge.GetEndPoint(1) })
                {
                    IntersectionResult projected = ProjectIfDefined(carrier, point);
                    if (projected != null && projected.Distance <= VertexTolerance)
                        AddParameter(parameters, Parameter(carrier, point, bound0));
                }
            }
            // Parameter wraps periodic values into [bound0, bound0 + period). Shifted copies at
            // -1, +1 and +2 periods then let intervals cross the seam. For example, with period 2π
            // a hit at 1 also yields 1 − 2π, 1 + 2π and 1 + 4π.
            if (input.IsCyclic)
            {
                double period = input.Period;
                if (parameters.Count == 0)
                {
                    // Tangency or boundary overlap alone is not a split.
                    if (!closed)
                        return new List<Curve>();
                    // A closed cutter with no boundary hits can lie wholly inside the floor.
                    // Seeding the start and the half period splits it into two intervals that are
                    // tested like any others.
                    parameters.Add(bound0);
                    parameters.Add(bound0 + period / 2);
                }
                foreach (double p in parameters.ToList())
                {
                    AddParameter(parameters, p - period);
                    AddParameter(parameters, p + period);
                    AddParameter(parameters, p + 2 * period);
                }
            }
            else if (carrier.IsBound)
            {
                // A drawn chord may intentionally start or end inside the
                // floor. A tangent endpoint or overlap (neither endpoint
                // interior) is not a topological cut. A drawn line crossing
                // the whole floor must be CONTINUED to its native intersection.
                if (Contains(source, input.GetEndPoint(0)) ||
                    Contains(source, input.GetEndPoint(1)))
                {
                    // When a drawn endpoint is within the floor, both endpoints must lie on the
                    // boundary. Otherwise the bounded carrier cannot reach the boundary, and the
                    // split is refused.
                    bool overlap = OnBoundary(boundary, input.GetEndPoint(0)) &&
                        OnBoundary(boundary, input.GetEndPoint(1));
                    if (!overlap)
                        throw new InvalidOperationException(
                            "Exact continuation of " + input.GetType().Name +
                            " is required, but Revit did not expose an unbounded " +
                            "carrier. " + (unbounded ?? "The native curve remained bounded.") +
                            " Draw or pick the same native curve with a domain " +
                            "reaching the boundary; it has not been replaced with " +
                            "a tangent, chord or polyline.");
                }
                // For a bounded carrier the drawn endpoints also become interval limits, so no
                // piece extends past the drawn curve.
                AddParameter(parameters, bound0);
                AddParameter(parameters, bound1);
            }
            parameters.Sort();

            List<Curve> candidates = new List<Curve>();
            List<double> starts = new List<double>();
            List<double> ends = new List<double>();
            // Each adjacent pair of sorted parameters is one candidate interval.
            for (int i = 0; i + 1 < parameters.Count; i++)
            {
                double a = parameters[i], b = parameters[i + 1];
                // The 1e-9 slack keeps intervals that start or end exactly at the drawn bounds.
                if (carrier.IsBound &&
                    (a < bound0 - 1e-9 || b > bound1 + 1e-9)) continue;
                // A periodic interval split at a node has the same endpoint at
                // +/- period. Revit boundaries are linear intervals, so such an
                // interval is outside the bounded native curve and must not be
                // preferred by distance.
                if (input.IsCyclic &&
                    (a < bound0 - input.Period || b > bound1 + input.Period)) continue;
                Curve segment = Trim(carrier, a, b);
                // A piece at or below the short-curve tolerance is skipped when it lies outside
                // the floor or on the boundary, but it throws when interior, because Revit could
                // not sketch it.
                if (segment.Length <= shortTolerance)
                {
                    if (Contains(source, segment.Evaluate(.5, true)) &&
                        !OnBoundary(boundary, segment.Evaluate(.5, true)))
                        throw new InvalidOperationException("A resulting curve is " +
                            "shorter than Revit's ShortCurveTolerance.");
                    continue;
                }
                XYZ midpoint = segment.Evaluate(.5, true);
                // Pieces outside the floor, or running along an edge, are discarded; only interior
                // pieces become cuts.
                if (!Contains(source, midpoint) || OnBoundary(boundary, midpoint)) continue;
                candidates.Add(segment);
                // The starts and ends lists stay index-aligned with the candidates, so the
                // periodic selection can return candidate indices.
                starts.Add(a);
                ends.Add(b);
            }
            // Non-periodic parameters carry no shifted copies, so the candidates are returned as
            // found.
            if (!input.IsCyclic) return candidates;
            if (candidates.Count == 0 && unbounded != null)
                throw new InvalidOperationException(
                    "No closed split was found for " + input.GetType().Name +
                    ". Revit rejected exact continuation: " + unbounded +
                    ". No replacement geometry was used.");
            // A full loop has coincident endpoints at p and p + period. Keep
            // every sub-period segment exactly once, including a seam terminus
            // which coincides with the supplied native curve's start.
            return SplitFloorGeometry.SelectPeriodicIntervals(
                    starts, ends, bound0, bound1, input.Period, closed)
                .Select(i => candidates[i]).ToList();
        }

        /// <summary>
        /// Breaks one boundary edge at each given point that lies on it strictly between its ends,
        /// and returns the pieces in parameter order. For example, an edge over [0, 10] with cut
        /// endpoints at 3 and 7 yields [0, 3], [3, 7] and [7, 10]. Points off the edge or within
        /// 1e-9 of its ends are ignored, and any piece at or below shortTolerance throws.
        /// </summary>
        private static IEnumerable<Curve> SplitAt(
            Curve curve,
            IEnumerable<XYZ> points,
            double shortTolerance)
        {
            double start = curve.GetEndParameter(0);
            double end = curve.GetEndParameter(1);
            List<double> parameters = new List<double> { start, end };
            foreach (XYZ point in points)
            {
                IntersectionResult projected = ProjectIfDefined(curve, point);
                if (projected == null || projected.Distance > VertexTolerance) continue;
                double p = Parameter(curve, point, start);
                if (p <= start + 1e-9 || p >= end - 1e-9) continue;
                AddParameter(parameters, p);
            }
            parameters.Sort();
            for (int i = 0; i + 1 < parameters.Count; i++)
            {
                Curve piece = Trim(curve, parameters[i], parameters[i + 1]);
                if (piece.Length <= shortTolerance)
                    throw new InvalidOperationException(
                        "The intersection creates a boundary edge shorter than " +
                        "Revit's ShortCurveTolerance.");
                yield return piece;
            }
        }

        /// <summary>
        /// Projects the point to a curve parameter and, for periodic curves, wraps it into [start,
        /// start + period). For example, with start 0 and period 2π, a projected −0.5 becomes about
        /// 5.78.
        /// </summary>
        private static double Parameter(Curve curve, XYZ point, double start)
        {
            double p = curve.Project(point).Parameter;
            if (curve.IsCyclic)
            {
                while (p < start - 1e-9) p += curve.Period;
                while (p >= start + curve.Period - 1e-9) p -= curve.Period;
            }
            return p;
        }

        /// <summary>
        /// Adds the value only when no entry lies within 1e-9 of it, so the list keeps distinct
        /// parameters.
        /// </summary>
        private static void AddParameter(List<double> values, double value)
        {
            if (!values.Any(p => Math.Abs(p - value) < 1e-9)) values.Add(value);
        }

        /// <summary>
        /// Bounds a clone, so the given curve keeps its own domain.
        /// </summary>
        private static Curve Trim(Curve curve, double start, double end)
        {
            Curve copy = curve.Clone();
            copy.MakeBound(start, end);
            return copy;
        }

        /// <summary>
        /// True when any edge passes within VertexTolerance of the point. Centres for which
        /// ProjectIfDefined returns null count as not on that edge.
        /// </summary>
        private static bool OnBoundary(IEnumerable<Curve> edges, XYZ point)
        {
            return edges.Any(edge =>
                ProjectIfDefined(edge, point) is IntersectionResult projected &&
                projected.Distance <= VertexTolerance);
        }

        private static IntersectionResult ProjectIfDefined(Curve curve, XYZ point)
        {
            // Revit leaves projection ambiguous when a vertex is at an arc's
            // centre and does not return a distance for every conic centre.
            // Reporting those centres as undefined (rather than no contact)
            // preserves Revit's exact arc/radius semantics and still accepts
            // periodic seams if any other native endpoint is on the boundary.
            if (curve is Arc arc &&
                point.DistanceTo(arc.Center) <= VertexTolerance) return null;
            // The foci lie on the longer axis at sqrt(|a² − b²|) from the centre; for example,
            // radii 5 and 3 put them 4 units each way along XDirection. A point at either focus
            // also returns null.
            if (curve is Ellipse ellipse)
            {
                double a = ellipse.RadiusX, b = ellipse.RadiusY;
                XYZ focus = (a >= b ? ellipse.XDirection : ellipse.YDirection)
                    * Math.Sqrt(Math.Abs(a * a - b * b));
                if (point.DistanceTo(ellipse.Center + focus) <= VertexTolerance ||
                    point.DistanceTo(ellipse.Center - focus) <= VertexTolerance)
                    return null;
            }
            return curve.Project(point);
        }

        /// <summary>
        /// Builds one half-edge carrying plan-projected start, end and departure direction.
        /// Departure is the vector from the start to the point at normalized parameter 1e-5,
        /// falling back to the first derivative at the start when that step is too short to give a
        /// direction.
        /// </summary>
        private static PlanarEdge<Curve> Edge(Curve curve, int twin)
        {
            XYZ start = curve.GetEndPoint(0);
            XYZ end = curve.GetEndPoint(1);
            XYZ departure = curve.Evaluate(1e-5, true) - start;
            if (departure.GetLength() < 1e-12)
            {
                departure = curve.ComputeDerivatives(0, true).BasisX;
            }
            return new PlanarEdge<Curve>
            {
                Curve = curve,
                Twin = twin,
                Start = new Point2(start.X, start.Y),
                End = new Point2(end.X, end.Y),
                Departure = new Point2(departure.X, departure.Y)
            };
        }
    }
}
