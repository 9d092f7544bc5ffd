/*
 * Splits a floor's sketch loops along a picked horizontal curve into closed regions, each with an
 * outer boundary and the openings it encloses. Split flattens the boundary and the cutter to z = 0
 * and extrudes the boundary as a unit-height prism, so the prism's volume equals the plan area. It
 * then asks InteriorCuts for the pieces of the cutter, or of its unbounded continuation, that run
 * through the floor's interior. Boundary curves are broken at the cut endpoints, and every curve
 * becomes a pair of twinned half-edges that SplitFloorGeometry.TraceFaces turns into faces. Faces
 * inside the floor become counterclockwise boundaries or clockwise openings, and the regions are
 * checked by count, total area and Boolean coverage before being returned largest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ZENTANOR.SplitFloor
{
    /// <summary>
    /// Pure solid/profile derivation for native floor curves. No UI, filesystem or log effects.
    /// A resulting opening belongs to the nested boundary that surrounds it.
    /// </summary>
    internal static class SplitFloorProfiles
    {
        /// <summary>
        /// Distance below which points count as coincident or as lying on a curve; it is also the
        /// face-tracing tolerance and the allowed Z difference between a cutter's endpoints.
        /// </summary>
        internal const double VertexTolerance = 1e-7;

        /// <summary>
        /// Returns regions sorted largest area first, and throws InvalidOperationException when the
        /// cutter yields no extra closed region or the profiles fail the area or coverage checks.
        /// shortCurveTolerance rejects edges that are too short and, squared, sets the lower bound
        /// of the comparison tolerance.
        /// </summary>
        public static List<NativeFloorRegion> Split(
            IList<CurveLoop> input, Curve cutter, double shortCurveTolerance)
        {
            var boundaries = Normalize(input);
            // Unit-height prism of the whole floor, openings included; it serves for inside tests
            // and as the reference volume, whose value equals the plan area.
            var source = Extrude(boundaries);
            var boundaryCurves = boundaries.SelectMany(loop => loop).ToList();
            var normalizedCutter = Flatten(cutter);
            var cuts = InteriorCuts(source, boundaryCurves, normalizedCutter, shortCurveTolerance);
            // Zero cuts means the cutter only touches the boundary or runs along it.
            if (cuts.Count == 0)
            {
                throw new InvalidOperationException("The curve and its exact native continuation do not divide the floor. Tangency or boundary overlap alone is not a split.");
            }
            var arrangement = new List<Curve>();
            // Endpoints incident with the selected cut are real planar-subdivision vertices.
            var cutPoints = cuts.SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();
            // Each boundary curve is broken at every cut endpoint lying on it, so cuts and
            // boundary share vertices in the arrangement.
            foreach (Curve boundary in boundaryCurves)
            {
                arrangement.AddRange(SplitAt(boundary, cutPoints, shortCurveTolerance));
            }
            arrangement.AddRange(cuts);
            var graph = new List<PlanarEdge<Curve>>();
            foreach (Curve line in arrangement)
            {
                // Each curve adds a forward half-edge at index first and its reverse at first + 1,
                // each naming the other as Twin, so graph[e.Twin] is always e in the opposite
                // direction.
                int first = graph.Count;
                graph.Add(Edge(line, first + 1));
                graph.Add(Edge(line.CreateReversed(), first));
            }
            // Retain only faces inside the original floor.
            var finalBoundaries = new List<CurveLoop>();
            var openings = new List<CurveLoop>();
            foreach (var face in SplitFloorGeometry.TraceFaces(graph, VertexTolerance))
            {
                // A face that walks a curve in both directions has the same region on both sides
                // of it, as with a cut ending inside the floor or a pinch point; such a face
                // cannot become a closed sketch loop.
                if (face.Any(e => face.Contains(graph[e.Twin])))
                {
                    throw new InvalidOperationException("The curve leaves a dangling cut or a touching, non-manifold boundary. Revit cannot form a closed floor sketch from this continuation.");
                }
                Curve left = face[0].Curve;
                // The sample point lies just left of the first edge, so the unbounded outer face
                // and the interiors of existing openings test as outside and are dropped.
                XYZ sample = LeftSample(left);
                if (!Contains(source, sample)) continue;
                var loop = CurveLoop.Create(face.Select(e => e.Curve).ToList());
                // Kept faces have the floor on their left, so they run counterclockwise around
                // material and clockwise around an opening.
                if (loop.IsCounterclockwise(XYZ.BasisZ)) finalBoundaries.Add(loop);
                else openings.Add(loop);
            }
            // Ascending area makes FirstOrDefault below pick the smallest containing region, which
            // for nested boundaries is the innermost one.
            var regions = finalBoundaries.Select(loop => Region(new[] { loop }))
                .OrderBy(r => r.Area).ToList();
            foreach (CurveLoop opening in openings)
            {
                XYZ point = LeftSample(opening.First());
                NativeFloorRegion host = regions.FirstOrDefault(r => Contains(r.Prism, point));
                if (host == null)
                {
                    throw new InvalidOperationException("A resulting opening has no enclosing floor boundary.");
                }
                // The opening joins the host's loop list; the host's prism is rebuilt below.
                host.Loops.Add(opening);
            }
            // Re-extruding with the openings removes them from each prism, so Contains and the
            // coverage checks see the holes.
            foreach (NativeFloorRegion region in regions) region.Prism = Extrude(region.Loops);
            // SplitVolumes counts the disconnected pieces already present in the floor; for
            // example, a floor made of two separate islands needs at least three regions to count
            // as split.
            int naturalParts = SolidUtils.SplitVolumes(source).Count;
            if (regions.Count <= naturalParts)
            {
                throw new InvalidOperationException("The chosen curve does not create an additional closed floor region.");
            }
            // Example: a shortCurveTolerance of 0.01 gives 1e-4 and a volume of 1000 gives 1e-5,
            // so 1e-4 is used; large floors fall back to the relative bound instead.
            double tolerance = Math.Max(shortCurveTolerance * shortCurveTolerance, source.Volume * 1e-8);
            // Because each prism has unit height, the source volume stands for the total plan
            // area.
            if (Math.Abs(regions.Sum(r => r.Area) - source.Volume) > tolerance)
            {
                throw new InvalidOperationException("The exact curve profiles do not preserve the floor area and openings.");
            }
            Solid uncovered = source;
            // Each region minus the still-uncovered part must be empty, because any leftover lies
            // outside the floor or inside an earlier region. Subtracting the region then shrinks
            // the uncovered part for the next check.
            foreach (NativeFloorRegion candidate in regions)
            {
                Solid overlap = BooleanOperationsUtils.ExecuteBooleanOperation(
                    candidate.Prism, uncovered, BooleanOperationsType.Difference);
                if (overlap.Volume > tolerance)
                {
                    throw new InvalidOperationException("The split profiles overlap or extend outside the original floor.");
                }
                uncovered = BooleanOperationsUtils.ExecuteBooleanOperation(
                    uncovered, candidate.Prism, BooleanOperationsType.Difference);
            }
            // Whatever remains after all the subtractions is floor area that no region claims.
            if (uncovered.Volume > tolerance)
            {
                throw new InvalidOperationException("The split profiles leave an uncovered part of the original floor.");
            }
            return regions.OrderByDescending(r => r.Area).ToList();
        }

        /// <summary>
        /// Flattens every edge to z = 0 and replaces each closed edge (unbound, or with coincident
        /// ends) by two half-period pieces, so the loop gets separate vertices. A closed edge that
        /// is not periodic cannot be split and throws.
        /// </summary>
        internal static List<CurveLoop> Normalize(IList<CurveLoop> loops)
        {
            var normalized = new List<CurveLoop>();
            foreach (CurveLoop loop in loops)
            {
                var edges = new List<Curve>();
                foreach (Curve edge in loop)
                {
                    Curve flat = Flatten(edge);
                    if (!flat.IsBound || flat.GetEndPoint(0).DistanceTo(flat.GetEndPoint(1)) < VertexTolerance)
                    {
                        if (!flat.IsCyclic)
                            throw new InvalidOperationException("Revit returned a closed non-periodic curve without a usable trim domain.");
                        // Unbound curves start at parameter 0; for example, a full circle of
                        // period 2π becomes pieces over [0, π] and [π, 2π].
                        double start = flat.IsBound ? flat.GetEndParameter(0) : 0;
                        edges.Add(Trim(flat, start, start + flat.Period / 2));
                        edges.Add(Trim(flat, start + flat.Period / 2, start + flat.Period));
                    }
                    else edges.Add(flat);
                }
                normalized.Add(CurveLoop.Create(edges));
            }
            return normalized;
        }

        /// <summary>
        /// The region's loops are the given loops, and its prism is their unit-height extrusion.
        /// </summary>
        internal static NativeFloorRegion Region(IEnumerable<CurveLoop> loops)
        {
            return new NativeFloorRegion
            {
                Loops = loops.ToList(),
                Prism = Extrude(loops.ToList())
            };
        }

        /// <summary>
        /// Extrudes by one unit along +Z from the loops' own plane; with flattened loops this spans
        /// z = 0 to 1.
        /// </summary>
        internal static Solid Extrude(IList<CurveLoop> loops)
        {
            return GeometryCreationUtilities.CreateExtrusionGeometry(loops, XYZ.BasisZ, 1);
        }

        /// <summary>
        /// Plan-view inside test: a vertical line from z = -1 to 2 through the point's XY crosses
        /// the 0–1 prism when that XY lies over the solid. The point's own Z plays no part.
        /// </summary>
        internal static bool Contains(Solid prism, XYZ point)
        {
            using (var options = new SolidCurveIntersectionOptions())
            using (SolidCurveIntersection intersection = prism.IntersectWithCurve(
                Line.CreateBound(new XYZ(point.X, point.Y, -1), new XYZ(point.X, point.Y, 2)), options))
            {
                return intersection.SegmentCount > 0;
            }
        }

        /// <summary>
        /// Returns copies of the loops raised by elevation along Z.
        /// </summary>
        internal static List<CurveLoop> AtElevation(IEnumerable<CurveLoop> loops, double elevation)
        {
            Transform move = Transform.CreateTranslation(new XYZ(0, 0, elevation));
            return loops.Select(loop => CurveLoop.Create(loop.Select(c => c.CreateTransformed(move)).ToList())).ToList();
        }

        /// <summary>
        /// Checks that a curve is horizontal and returns it moved so its start lies at z = 0,
        /// keeping its bound or unbound state.
        /// </summary>
        private static Curve Flatten(Curve curve)
        {
            if (curve == null) throw new InvalidOperationException("A native sketch curve is required.");
            Curve working = curve.Clone();
            if (!working.IsBound)
            {
                if (!working.IsCyclic) throw new InvalidOperationException("Pick a finite sketch curve.");
                // An unbound periodic curve gets a temporary half-period domain only so that its
                // plane and endpoints can be checked.
                working.MakeBound(0, working.Period / 2);
            }
            var loop = new CurveLoop();
            loop.Append(working);
            // Lines are exempt because a single line does not fix a plane; any other curve needs a
            // plane normal within 1e-8 of ±Z.
            if (!(working is Line) && (!loop.HasPlane() || Math.Abs(loop.GetPlane().Normal.Z) < 1 - 1e-8))
            {
                throw new InvalidOperationException("The picked curve is not in a horizontal plane. A floor sketch requires a planar horizontal curve; no projection or flattening has been substituted.");
            }
            XYZ start = working.GetEndPoint(0), end = working.GetEndPoint(1);
            // Requiring equal endpoint heights also rejects sloping lines.
            if (Math.Abs(start.Z - end.Z) > VertexTolerance)
            {
                throw new InvalidOperationException("The picked curve is tilted out of the horizontal floor sketch plane.");
            }
            // The original curve, not the trimmed working copy, is translated, so an unbound input
            // stays unbound.
            return curve.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, -start.Z)));
        }

        // Endpoint tangency is not a split. The strict midpoint check is authoritative.
        private static List<Curve> InteriorCuts(
            Solid source, IList<Curve> boundary, Curve input, double shortTolerance)
        {
            // singleClosedCurve marks a cutter that is itself closed. The carrier is the unbounded
            // extension when Revit allows one; otherwise the bounded copy is used and Revit's
            // refusal message is kept for later errors.
            bool singleClosedCurve = !input.IsBound || input.GetEndPoint(0).DistanceTo(input.GetEndPoint(1)) < VertexTolerance;
            double originalStart = input.IsBound ? input.GetEndParameter(0) : 0;
            double originalEnd = input.IsBound ? input.GetEndParameter(1) : input.Period;
            Curve carrier = input.Clone();
            string unboundError = null;
            try { carrier.MakeUnbound(); }
            catch (Exception failure)
            {
                carrier = input.Clone();
                unboundError = failure.Message;
            }

            var parameters = new List<double>();
            foreach (Curve edge in boundary)
            {
                // Each crossing between the carrier and a boundary edge gives a split parameter.
                carrier.Intersect(edge, out IntersectionResultArray hits);
                if (hits != null)
                {
                    foreach (IntersectionResult hit in hits)
                    {
                        AddParameter(parameters, Parameter(carrier, hit.XYZPoint, originalStart));
                    }
                }
                // Boundary vertices lying on the carrier are added too, so a carrier that passes
                // exactly through a corner also yields a parameter.
                foreach (XYZ point in new[] { edge.GetEndPoint(0), edge.GetEndPoint(1) })
                {
                    IntersectionResult hit = ProjectIfDefined(carrier, point);
                    if (hit != null && hit.Distance <= VertexTolerance)
                    {
                        AddParameter(parameters, Parameter(carrier, point, originalStart));
                    }
                }
            }
            if (input.IsCyclic)
            {
                double p = input.Period;
                if (parameters.Count == 0)
                {
                    // Without boundary incidence a single closed curve is divided at half its period.
                    if (!singleClosedCurve) return new List<Curve>();
                    parameters.Add(originalStart); parameters.Add(originalStart + p / 2);
                }
                // Each parameter is repeated one period below and one and two periods above, so
                // intervals that cross the seam exist. Example: with period 6.283 and hits at 1
                // and 5, the added values are -5.283, 7.283, 13.566, -1.283, 11.283 and 17.566.
                // The interval from 5 to 7.283 is then the arc through parameter 0.
                foreach (double src in parameters.ToList())
                {
                    AddParameter(parameters, src - p); AddParameter(parameters, src + p);
                    AddParameter(parameters, src + 2 * p);
                }
            }
            else if (carrier.IsBound)
            {
                // A bounded, non-periodic carrier can be used as it is only when neither end lies
                // inside the floor or both ends sit on the boundary; an end inside the floor would
                // leave a dangling cut.
                if (Contains(source, input.GetEndPoint(0)) || Contains(source, input.GetEndPoint(1)))
                {
                    bool coincidentBoundary = OnBoundary(boundary, input.GetEndPoint(0))
                        && OnBoundary(boundary, input.GetEndPoint(1));
                    if (!coincidentBoundary)
                    {
                        string reason = unboundError ?? "The native curve remained bounded.";
                        throw new InvalidOperationException(
                            "Exact continuation of " + input.GetType().Name
                            + " is required, but Revit did not expose an unbounded carrier. " + reason
                            + " Draw or pick the same native curve with a domain reaching the boundary; it has not been replaced with a tangent, chord or polyline.");
                    }
                }
                // The original ends then bound the intervals.
                AddParameter(parameters, originalStart);
                AddParameter(parameters, originalEnd);
            }
            parameters.Sort();
            var candidates = new List<Curve>();
            var starts = new List<double>();
            var ends = new List<double>();
            // Each pair of consecutive sorted parameters forms a candidate piece.
            for (int i = 0; i + 1 < parameters.Count; i++)
            {
                double start = parameters[i], end = parameters[i + 1];
                // Bounded carriers keep only pieces within the picked domain, while periodic ones
                // allow one extra period on either side.
                if (carrier.IsBound && (start < originalStart - 1e-9 || end > originalEnd + 1e-9)) continue;
                if (input.IsCyclic && (start < originalStart - input.Period || end > originalEnd + input.Period)) continue;
                Curve cut = Trim(carrier, start, end);
                // A short piece inside the floor would become an unusable sketch edge, so it
                // throws; short pieces outside the floor or along the boundary are simply
                // discarded.
                if (cut.Length <= shortTolerance)
                {
                    if (Contains(source, cut.Evaluate(0.5, true)) && !OnBoundary(boundary, cut.Evaluate(0.5, true)))
                    {
                        throw new InvalidOperationException("A resulting curve is shorter than Revit's ShortCurveTolerance.");
                    }
                    continue;
                }
                XYZ midpoint = cut.Evaluate(0.5, true);
                // A piece whose midpoint is outside the floor or on its boundary runs outside or
                // along an edge, so it is not a cut.
                if (!Contains(source, midpoint) || OnBoundary(boundary, midpoint)) continue;
                candidates.Add(cut); starts.Add(start); ends.Add(end);
            }
            if (!input.IsCyclic)
            {
                // When no cut is found and MakeUnbound had failed, the missing continuation is
                // reported as the cause.
                if (candidates.Count == 0 && unboundError != null)
                {
                    throw new InvalidOperationException(
                        "No closed split was found for " + input.GetType().Name
                        + ". Revit rejected exact continuation: " + unboundError
                        + ". No replacement geometry was used.");
                }
                return candidates;
            }
            // SelectPeriodicIntervals receives the parallel starts and ends lists and returns
            // indices into candidates, which narrows the periodic pieces.
            return SplitFloorGeometry.SelectPeriodicIntervals(
                    starts, ends, originalStart, originalEnd, input.Period, singleClosedCurve)
                .Select(i => candidates[i]).ToList();
        }

        /// <summary>
        /// Breaks a boundary curve at each given point within VertexTolerance of its interior.
        /// Enumeration is lazy, so the short-edge exception is raised while the caller's AddRange
        /// consumes the pieces.
        /// </summary>
        private static IEnumerable<Curve> SplitAt(Curve curve, IEnumerable<XYZ> points, double shortTolerance)
        {
            double start = curve.GetEndParameter(0), end = curve.GetEndParameter(1);
            var parameters = new List<double> { start, end };
            foreach (XYZ point in points)
            {
                IntersectionResult hit = ProjectIfDefined(curve, point);
                if (hit == null || hit.Distance > VertexTolerance) continue;
                double p = Parameter(curve, point, start);
                // Points at or beyond the curve's ends add nothing, since those ends are already
                // vertices.
                if (p > start + 1e-9 && p < end - 1e-9) AddParameter(parameters, p);
            }
            parameters.Sort();
            for (int i = 0; i + 1 < parameters.Count; i++)
            {
                Curve piece = Trim(curve, parameters[i], parameters[i + 1]);
                if (piece.Length <= shortTolerance)
                {
                    throw new InvalidOperationException("The intersection creates a boundary edge shorter than Revit's ShortCurveTolerance.");
                }
                yield return piece;
            }
        }

        /// <summary>
        /// Projects the point and, for periodic curves, wraps the parameter into [start, start +
        /// Period); for example, start 0, period 6.283 and a projected value of -1 give 5.283.
        /// </summary>
        private static double Parameter(Curve curve, XYZ point, double start)
        {
            double parameter = curve.Project(point).Parameter;
            if (curve.IsCyclic)
            {
                for (; parameter < start - 1e-9; parameter += curve.Period) {}
                for (; parameter >= start + curve.Period - 1e-9; parameter -= curve.Period) {}
            }
            return parameter;
        }

        private static void AddParameter(List<double> values, double value)
        {
            // Keeps parameters unique within 1e-9, so a crossing reported twice, once by Intersect
            // and once as a vertex, adds only one value.
            if (!values.Any(p => Math.Abs(p - value) < 1e-9)) values.Add(value);
        }

        private static Curve Trim(Curve curve, double start, double end)
        {
            Curve result = curve.Clone();
            result.MakeBound(start, end);
            return result;
        }

        /// <summary>
        /// True when the point is within VertexTolerance of any edge, skipping edges whose
        /// projection is undefined for that point.
        /// </summary>
        private static bool OnBoundary(IEnumerable<Curve> edges, XYZ point)
        {
            return edges.Any(edge =>
            {
                IntersectionResult hit = ProjectIfDefined(edge, point);
                return hit != null && hit.Distance <= VertexTolerance;
            });
        }

        // Projection onto an arc's center or an ellipse's focus is treated as undefined and yields null.
        private static IntersectionResult ProjectIfDefined(Curve curve, XYZ point)
        {
            // The ellipse's foci lie sqrt(|a² − b²|) from the center along the longer axis; for
            // example, radii 5 and 3 put the foci 4 units along XDirection.
            if (curve is Arc arc && point.DistanceTo(arc.Center) <= VertexTolerance) return null;
            if (curve is Ellipse ellipse)
            {
                double major = ellipse.RadiusX, minor = ellipse.RadiusY;
                XYZ focusOffset = (major >= minor ? ellipse.XDirection : ellipse.YDirection)
                    * Math.Sqrt(Math.Abs(major * major - minor * minor));
                if (point.DistanceTo(ellipse.Center + focusOffset) <= VertexTolerance
                    || point.DistanceTo(ellipse.Center - focusOffset) <= VertexTolerance) return null;
            }
            return curve.Project(point);
        }

        // Prefer the left normal in world XY.
        private static XYZ LeftSample(Curve curve)
        {
            // Offsets the curve's midpoint 2e-6 to the left of its tangent; for example, tangent
            // (1, 0, 0) gives offset (0, 2e-6, 0), which falls inside a counterclockwise face.
            XYZ point = curve.Evaluate(0.5, true);
            XYZ tangent = curve.ComputeDerivatives(0.5, true).BasisX.Normalize();
            return point + new XYZ(-tangent.Y, tangent.X, 0) * 2e-6;
        }

        /// <summary>
        /// Builds one half-edge. Departure is the XY direction just after the start, taken from the
        /// point at normalized parameter 1e-5, or from the first derivative when that point is too
        /// close. It is passed to TraceFaces together with the endpoints.
        /// </summary>
        private static PlanarEdge<Curve> Edge(Curve curve, int twin)
        {
            XYZ start = curve.GetEndPoint(0), end = curve.GetEndPoint(1);
            XYZ turn = curve.Evaluate(1e-5, true) - start;
            if (turn.GetLength() < 1e-12) turn = curve.ComputeDerivatives(0, true).BasisX;
            return new PlanarEdge<Curve>
            {
                Curve = curve, Twin = twin,
                Start = new Point2(start.X, start.Y), End = new Point2(end.X, end.Y),
                Departure = new Point2(turn.X, turn.Y)
            };
        }
    }
}
