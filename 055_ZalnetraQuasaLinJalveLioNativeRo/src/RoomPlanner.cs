/*
 * Turns a placed room's finish boundary in a floor plan view into a dimensioning plan. For each
 * straight side it finds the model elements whose cut faces or separation lines coincide with the
 * side, picks a finish plane, finds opening gaps and ranks native references at corners and jambs.
 * Plan first calls PlanBoundaries, which reads the boundary loops, collects nearby candidate
 * element ids and runs DiscoverSide on every side before ShiftedRoomLoop solves each loop. Plan
 * then reorients each side, takes its gaps from Material and builds reference chains with
 * CornerChoices. Every method shares one per-instance cache of RoomGeometrySource objects keyed by
 * element id, and remembers build failures so they are not retried. Geometry is compared in the 2D
 * coordinates of RoomViewFrame, with faces tested at SliceZ rather than at the cut elevation
 * itself.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions
{
    /// <summary>
    /// Cached sources and cached errors live for the whole life of an instance and are never
    /// cleared or refreshed.
    /// </summary>
    internal sealed class RoomPlanner
    {
        /// <summary>
        /// Lengths are in feet, Revit's internal unit. The three distance tolerances are nested:
        /// ConnectTolerance (smallest) joins endpoints and decides whether overlaps are real,
        /// ReferenceTolerance decides whether a plane or point is coincident, and SearchBuffer
        /// (largest) widens candidate searches and limits how far a finish plane may sit from the
        /// boundary.
        /// </summary>
        internal const double ReferenceTolerance = 0.0016404199475065617;
        internal const double ConnectTolerance = 6.561679790026247e-05;
        /// <summary>
        /// Applied to products of unit vectors rather than to angles: a cross product above it
        /// means two directions are not parallel, and a dot product below one minus it means they
        /// are not aligned.
        /// </summary>
        internal const double AngularTolerance = 0.000001;
        internal const double SearchBuffer = 0.06561679790026247;
        internal readonly Document Document;
        internal readonly ViewPlan View;
        internal readonly RoomViewFrame Frame;
        internal readonly double CutZ;
        /// <summary>
        /// SliceZ is 0.1 mm below the cut elevation. Every face section and every vertical-range
        /// test in this class uses SliceZ, not CutZ.
        /// </summary>
        internal readonly double SliceZ;
        /// <summary>
        /// One geometry source per element id, built once by Source and reused for every side,
        /// corner and jamb that touches the element.
        /// </summary>
        private readonly Dictionary<long, RoomGeometrySource> sources = new Dictionary<long, RoomGeometrySource>();
        /// <summary>
        /// Exception messages from sources whose construction failed, so later lookups fail at once
        /// with the same text instead of rebuilding.
        /// </summary>
        private readonly Dictionary<long, string> sourceErrors = new Dictionary<long, string>();

        internal RoomPlanner(Document document, ViewPlan view)
        {
            Document = document;
            View = view;
            Frame = new RoomViewFrame(view);
            CutZ = RoomRevitContext.CutElevation(document, view);
            SliceZ = CutZ - RoomRevitContext.MillimetersToFeet(0.1);
        }

        /// <summary>
        /// Checks the error cache first, then the source cache, and only then builds a new source.
        /// A missing element throws without being recorded, so it is looked up again on every call.
        /// A constructor failure is stored and rethrown unchanged; later calls for that id throw
        /// RoomUnsupportedException carrying the stored message instead of the original exception
        /// type.
        /// </summary>
        internal RoomGeometrySource Source(long sourceId)
        {
            string prior;
            if (sourceErrors.TryGetValue(sourceId, out prior))
            {
                throw new RoomUnsupportedException(prior);
            }
            RoomGeometrySource source;
            if (sources.TryGetValue(sourceId, out source)) return source;
            Element element = Document.GetElement(RoomRevitIdentity.Id(sourceId));
            if (element == null)
            {
                throw new RoomUnsupportedException("Boundary source " + sourceId + " is unavailable.");
            }
            try
            {
                source = new RoomGeometrySource(element, View);
                sources.Add(sourceId, source);
                return source;
            }
            catch (Exception ex)
            {
                sourceErrors[sourceId] = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Reads the finish boundary loops, turns each segment into a 2D edge with its owning
        /// element id, and merges collinear edges. It then gives every side a finish plane through
        /// DiscoverSide and solves each loop with ShiftedRoomLoop. Throws RoomUnsupportedException
        /// for curved, sloped or linked boundaries and for rooms that do not match the view.
        /// </summary>
        internal RoomPhysicalPlan PlanBoundaries(Room room)
        {
            if (!RoomRevitContext.RoomMatchesView(room, View))
            {
                throw new RoomUnsupportedException("Room is unplaced, unenclosed, or does not match the active floor plan and phase.");
            }
            List<IList<RoomEdge>> source = new List<IList<RoomEdge>>();
            List<long> topology = new List<long>();
            int unknownSegments = 0;
            using (SpatialElementBoundaryOptions boundaryOptions = new SpatialElementBoundaryOptions())
            {
                // Finish location makes the boundary follow finish faces, which is why
                // DiscoverSide later searches for material faces lying on or near each side.
                boundaryOptions.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish;
                IList<IList<BoundarySegment>> rings = room.GetBoundarySegments(boundaryOptions);
                if (rings == null || rings.Count == 0) throw new RoomUnsupportedException("No room finish boundaries were returned.");
                foreach (IList<BoundarySegment> ring in rings)
                {
                    List<RoomEdge> loop = new List<RoomEdge>();
                    foreach (BoundarySegment segment in ring)
                    {
                        Line line = segment.GetCurve() as Line;
                        if (line == null) throw new RoomUnsupportedException("Curved room boundary is not supported by this build.");
                        if (Math.Abs(line.Direction.Z) > AngularTolerance) throw new RoomUnsupportedException("Non-horizontal room boundary.");
                        Point2 start = Frame.Uv(line.GetEndPoint(0)), end = Frame.Uv(line.GetEndPoint(1));
                        // A negative number is treated as a segment with no owning element. Such a
                        // segment is only counted, and its edge starts with no source ids.
                        long sourceId = RoomRevitIdentity.Number(segment.ElementId);
                        List<long> ids = new List<long>();
                        if (sourceId >= 0)
                        {
                            Element element = Document.GetElement(RoomRevitIdentity.Id(sourceId));
                            if (element is RevitLinkInstance) throw new RoomUnsupportedException("Linked room boundary references are not supported.");
                            ids.Add(sourceId);
                            topology.Add(sourceId);
                        }
                        else unknownSegments++;
                        // Reorients a segment whose end, not its start, meets the previous edge.
                        // Example: previous end (5,0), segment (5,3)→(5,0): the start is 3 away,
                        // the end 0 away, so it becomes (5,0)→(5,3). Only the previous edge is
                        // checked, so the first segment of a ring is never flipped.
                        if (loop.Count > 0 && RoomGeometry.Distance(loop[loop.Count - 1].End, start) > ConnectTolerance
                            && RoomGeometry.Distance(loop[loop.Count - 1].End, end) <= ConnectTolerance)
                        {
                            Point2 swap = start; start = end; end = swap;
                        }
                        loop.Add(new RoomEdge(start, end, ids));
                    }
                    List<RoomEdge> normalizedLoop = RoomGeometry.MergeCollinear(loop, ConnectTolerance, AngularTolerance);
                    RoomGeometry.ValidateStraightLoop(normalizedLoop, ConnectTolerance, 1e-7);
                    source.Add(normalizedLoop);
                }
            }
            // Candidate ids for every side: boundary owners first, then elements found near the
            // boundary, with duplicates dropped and first-seen order kept.
            List<long> uniqueTopology = new List<long>();
            HashSet<long> seenTopology = new HashSet<long>();
            topology.AddRange(NearbySourceIds(source));
            foreach (long id in topology) if (seenTopology.Add(id)) uniqueTopology.Add(id);
            // The vertices of each merged loop, taken as edge start points. They are the real
            // (unshifted) polygons used to work out inward normals.
            List<List<Point2>> realPoints = new List<List<Point2>>();
            foreach (IList<RoomEdge> loop in source)
            {
                List<Point2> points = new List<Point2>();
                foreach (RoomEdge edge in loop) points.Add(edge.Start);
                realPoints.Add(points);
            }
            // Copied into a list of IList because List<List<Point2>> cannot be passed where
            // IList<IList<Point2>> is expected; the inner lists are shared, not copied.
            List<IList<Point2>> realPolygons = new List<IList<Point2>>();
            foreach (List<Point2> points in realPoints) realPolygons.Add(points);

            List<List<PhysicalRoomEdge>> loops = new List<List<PhysicalRoomEdge>>();
            List<long> supportIds = new List<long>();
            // Reused to deduplicate supportIds across all loops.
            seenTopology.Clear();
            for (int loopIndex = 0; loopIndex < source.Count; loopIndex++)
            {
                List<PhysicalRoomEdge> physical = new List<PhysicalRoomEdge>();
                for (int sideIndex = 0; sideIndex < source[loopIndex].Count; sideIndex++)
                {
                    RoomEdge original = source[loopIndex][sideIndex];
                    // Starts as a copy of the merged edge with its reported owners. DiscoverSide
                    // then sets the guide axis, normal, support start, finish profiles, plane
                    // shift and key in place, and replaces Sources.
                    PhysicalRoomEdge side = new PhysicalRoomEdge(original.Start, original.End, original.Start, new Point2(0, 0), new Point2(0, 0), original.Sources);
                    // One-based label, for example "loop1-side3", used in error messages and later
                    // as the side key.
                    string key = "loop" + (loopIndex + 1) + "-side" + (sideIndex + 1);
                    DiscoverSide(side, realPolygons, uniqueTopology, key);
                    physical.Add(side);
                }
                // Sources are read after ShiftedRoomLoop, so supportIds holds the owners of the
                // chosen finish planes rather than only the ids the boundary reported.
                List<PhysicalRoomEdge> solved = RoomGeometry.ShiftedRoomLoop(physical, ConnectTolerance, SearchBuffer);
                foreach (PhysicalRoomEdge side in solved)
                    foreach (long id in side.Sources)
                        if (seenTopology.Add(id)) supportIds.Add(id);
                loops.Add(solved);
            }
            return new RoomPhysicalPlan(room, loops, realPoints, unknownSegments, supportIds);
        }

        /// <summary>
        /// Builds a model-space box around every boundary endpoint, widened by SearchBuffer on all
        /// three axes, and returns the ids of wall, column, curtain and separation-line elements in
        /// the view whose bounding boxes intersect it. Example: endpoints with X from 0 to 10 give
        /// a box from -SearchBuffer to 10 + SearchBuffer. The Z range runs from the frame elevation
        /// to SliceZ, whichever is lower, to the other.
        /// </summary>
        internal List<long> NearbySourceIds(IList<IList<RoomEdge>> loops)
        {
            List<XYZ> points = new List<XYZ>();
            foreach (IList<RoomEdge> loop in loops)
                foreach (RoomEdge edge in loop)
                {
                    points.Add(Frame.Xyz(edge.Start));
                    points.Add(Frame.Xyz(edge.End));
                }
            if (points.Count == 0) throw new RoomUnsupportedException("No room boundary was returned.");
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            foreach (XYZ point in points)
            {
                minX = Math.Min(minX, point.X); maxX = Math.Max(maxX, point.X);
                minY = Math.Min(minY, point.Y); maxY = Math.Max(maxY, point.Y);
            }
            XYZ lower = new XYZ(minX - SearchBuffer, minY - SearchBuffer, Math.Min(Frame.Elevation, SliceZ) - SearchBuffer);
            XYZ upper = new XYZ(maxX + SearchBuffer, maxY + SearchBuffer, Math.Max(Frame.Elevation, SliceZ) + SearchBuffer);
            Outline outline = new Outline(lower, upper);
            BoundingBoxIntersectsFilter filter = new BoundingBoxIntersectsFilter(outline);
            List<long> ids = new List<long>();
            HashSet<long> seen = new HashSet<long>();
            try
            {
                // Categories are resolved by name; a name that BuiltInCategory does not define is
                // skipped rather than failing.
                foreach (string name in new [] { "OST_Walls", "OST_Columns", "OST_StructuralColumns", "OST_CurtainWallPanels", "OST_CurtainWallMullions", "OST_RoomSeparationLines" })
                {
                    BuiltInCategory category;
                    if (!Enum.TryParse(name, out category)) continue;
                    // Collecting with the view id limits results to elements visible in this plan
                    // view.
                    using (FilteredElementCollector collector = new FilteredElementCollector(Document, View.Id)
                        .OfCategory(category).WhereElementIsNotElementType().WherePasses(filter))
                        foreach (Element element in collector)
                        {
                            long id = RoomRevitIdentity.Number(element.Id);
                            if (seen.Add(id)) ids.Add(id);
                        }
                }
            }
            finally
            {
                // The filter and outline are disposed even if collection throws partway through.
                filter.Dispose();
                outline.Dispose();
            }
            return ids;
        }

        /// <summary>
        /// Returns true when the source has geometry on the edge's line that overlaps the edge by
        /// more than ConnectTolerance. A separation line must be parallel and pass within
        /// ReferenceTolerance of the edge line. A face must be parallel to the edge (either
        /// facing), pass through the slice point, span SliceZ vertically and overlap along the
        /// axis.
        /// </summary>
        internal bool SourceMatches(RoomGeometrySource source, RoomEdge edge)
        {
            Point2 start = edge.Start, end = edge.End;
            Point2 axis = RoomGeometry.Unit(RoomGeometry.Sub(end, start));
            double length = RoomGeometry.Distance(start, end);
            XYZ normal = Frame.Vector(new Point2(-axis.Y, axis.X));
            XYZ slice = Frame.Xyz(start, SliceZ);
            if (source.SeparationCurve != null)
            {
                Point2 a = Frame.Uv(source.SeparationCurve.GetEndPoint(0));
                Point2 b = Frame.Uv(source.SeparationCurve.GetEndPoint(1));
                if (Math.Abs(RoomGeometry.Cross(RoomGeometry.Unit(RoomGeometry.Sub(b, a)), axis)) > AngularTolerance
                    || Math.Abs(RoomGeometry.Cross(RoomGeometry.Sub(a, start), axis)) > ReferenceTolerance) return false;
                double v1 = RoomGeometry.Dot(RoomGeometry.Sub(a, start), axis);
                double v2 = RoomGeometry.Dot(RoomGeometry.Sub(b, start), axis);
                // Overlap of the line's projection with the edge range 0..length. Example: length
                // 4 with v1 = 3 and v2 = 6 gives min(4,6) − max(0,3) = 1, which counts as a match.
                return Math.Min(length, Math.Max(v1, v2)) - Math.Max(0, Math.Min(v1, v2)) > ConnectTolerance;
            }
            foreach (IRoomFace face in source.Faces)
            {
                // The absolute value accepts faces pointing either way along the edge normal,
                // unlike DiscoverSide, which only accepts faces pointing inward.
                if (Math.Abs(face.FaceNormal.DotProduct(normal)) < 1.0 - AngularTolerance) continue;
                if (Math.Abs(slice.Subtract(face.Origin).DotProduct(face.FaceNormal)) > ReferenceTolerance) continue;
                List<XYZ> tess = new List<XYZ>();
                foreach (IEnumerable<IRoomEdge> edges in face.EdgeLoops)
                    foreach (IRoomEdge faceEdge in edges)
                        tess.AddRange(faceEdge.AsCurve().Tessellate());
                // The face's extent is measured from its tessellated edge loops, so a face with no
                // edges is skipped.
                if (tess.Count == 0) continue;
                double minZ = double.PositiveInfinity, maxZ = double.NegativeInfinity;
                double minV = double.PositiveInfinity, maxV = double.NegativeInfinity;
                foreach (XYZ xyz in tess)
                {
                    minZ = Math.Min(minZ, xyz.Z); maxZ = Math.Max(maxZ, xyz.Z);
                    double v = RoomGeometry.Dot(RoomGeometry.Sub(Frame.Uv(xyz), start), axis);
                    minV = Math.Min(minV, v); maxV = Math.Max(maxV, v);
                }
                if (minZ > SliceZ + ReferenceTolerance || maxZ < SliceZ - ReferenceTolerance) continue;
                if (Math.Min(length, maxV) - Math.Max(0, minV) > ConnectTolerance) return true;
            }
            return false;
        }

        /// <summary>
        /// Rebuilds edge.Sources as the original owners, kept whether they match or not, followed
        /// by candidates that SourceMatches accepts, without duplicates. Any exception from
        /// building or matching a candidate only drops that candidate. Throws when the edge ends up
        /// with no sources at all.
        /// </summary>
        internal void ResolveSources(RoomEdge edge, IEnumerable<long> candidateIds, string sideKey)
        {
            HashSet<long> seen = new HashSet<long>();
            List<long> matches = new List<long>();
            List<long> original = new List<long>(edge.Sources);
            List<long> candidates = new List<long>(original);
            candidates.AddRange(candidateIds);
            foreach (long id in candidates)
            {
                if (!seen.Add(id)) continue;
                try { if (SourceMatches(Source(id), edge)) matches.Add(id); } catch { }
            }
            edge.Sources.Clear(); seen.Clear();
            foreach (long id in original) if (seen.Add(id)) edge.Sources.Add(id);
            foreach (long id in matches) if (seen.Add(id)) edge.Sources.Add(id);
            if (edge.Sources.Count == 0)
            {
                throw new RoomUnsupportedException(sideKey + ": missing boundary owner; no coincident native model face or room-separation line was found.");
            }
        }

        /// <summary>
        /// Collects finish profiles (offset along the inward normal, owning id, covered intervals
        /// along the side) from separation lines and inward-facing material faces near the side. It
        /// then lets ChooseFinishPlane pick one offset and writes the result into the edge.
        /// Boundary-reported owners are tried before other candidates.
        /// </summary>
        internal void DiscoverSide(PhysicalRoomEdge edge, IList<IList<Point2>> polygons, IEnumerable<long> candidateIds, string key)
        {
            Point2 start = edge.Start, axis = RoomGeometry.Unit(RoomGeometry.Sub(edge.End, start));
            Point2 normal = RoomGeometry.InwardNormal(start, edge.End, polygons, RoomRevitContext.MillimetersToFeet(10), ConnectTolerance);
            double length = RoomGeometry.Distance(start, edge.End);
            XYZ inward = Frame.Vector(normal);
            List<long> ownerIds = new List<long>(edge.Sources);
            HashSet<long> owners = new HashSet<long>(ownerIds);
            HashSet<long> examined = new HashSet<long>();
            List<long> ids = new List<long>(ownerIds); ids.AddRange(candidateIds);
            List<FinishProfile> profiles = new List<FinishProfile>();
            foreach (long sourceId in ids)
            {
                // Each id is examined once. Ids whose source cannot be built are skipped, so they
                // never stop the search.
                if (!examined.Add(sourceId)) continue;
                RoomGeometrySource source;
                try { source = Source(sourceId); } catch (Exception) { continue; }
                if (source.SeparationCurve != null)
                {
                    // A separation line is used only if the boundary reported it as an owner of
                    // this side; nearby separation lines found by the box search are ignored here.
                    if (!owners.Contains(sourceId)) continue;
                    Point2 a = Frame.Uv(source.SeparationCurve.GetEndPoint(0));
                    Point2 b = Frame.Uv(source.SeparationCurve.GetEndPoint(1));
                    if (Math.Abs(RoomGeometry.Cross(RoomGeometry.Unit(RoomGeometry.Sub(b, a)), axis)) > AngularTolerance) continue;
                    // A positive offset means the line lies on the room side of the boundary,
                    // because normal points inward.
                    double offset = RoomGeometry.Dot(RoomGeometry.Sub(a, start), normal);
                    double s1 = RoomGeometry.Dot(RoomGeometry.Sub(a, start), axis);
                    double s2 = RoomGeometry.Dot(RoomGeometry.Sub(b, start), axis);
                    if (Math.Abs(offset) > SearchBuffer || Math.Min(length, Math.Max(s1, s2)) - Math.Max(0, Math.Min(s1, s2)) <= ConnectTolerance) continue;
                    profiles.Add(new FinishProfile(offset, sourceId, new [] { new Interval(Math.Min(s1, s2), Math.Max(s1, s2)) }, null));
                }
                else foreach (IRoomFace face in source.MaterialFaces)
                {
                    // Without an absolute value, only faces whose normal points into the room are
                    // kept, so a wall's far face is skipped.
                    if (face.FaceNormal.DotProduct(inward) < 1.0 - AngularTolerance) continue;
                    double offset = RoomGeometry.Dot(RoomGeometry.Sub(Frame.Uv(face.Origin), start), normal);
                    if (Math.Abs(offset) > 0.06561679890026247) continue;
                    // The side's start moved onto the face's plane; the face is sectioned along
                    // the side's axis from this origin at SliceZ.
                    Point2 origin = RoomGeometry.Add(start, RoomGeometry.Mul(normal, offset));
                    FaceSection section = RoomFaceSections.Slice(face, SliceZ, Frame, origin, axis);
                    // A face counts only if some cut interval overlaps the side range 0..length by
                    // more than ConnectTolerance.
                    bool coincident = false;
                    foreach (Interval areaInterval in section.Intervals)
                        if (Math.Min(length, areaInterval.End) - Math.Max(0, areaInterval.Start) > ConnectTolerance)
                        { coincident = true; break; }
                    if (!coincident) continue;
                    profiles.Add(new FinishProfile(offset, sourceId, section.Intervals, face));
                }
            }
            FinishPlane finishPlane;
            // An ArgumentException from the chooser becomes a room error prefixed with the side
            // key.
            try { finishPlane = RoomGeometry.ChooseFinishPlane(profiles, ownerIds, length, ReferenceTolerance, SearchBuffer); }
            catch (ArgumentException ex) { throw new RoomUnsupportedException(key + ": " + ex.Message); }
            edge.GuideUnit = axis;
            edge.GuideNormal = normal;
            // GuideSources keeps the boundary-reported owners, while Sources below is rebuilt from
            // the chosen plane's profiles, so the two can differ.
            edge.GuideSources = ownerIds;
            edge.SupportStart = RoomGeometry.Add(start, RoomGeometry.Mul(normal, finishPlane.Offset));
            edge.SupportProfiles = finishPlane.Profiles;
            edge.PlaneShift = finishPlane.Offset;
            edge.Key = key;
            edge.Sources.Clear();
            examined.Clear();
            foreach (FinishProfile profile in finishPlane.Profiles)
                if (examined.Add(profile.SourceId)) edge.Sources.Add(profile.SourceId);
        }

        /// <summary>
        /// Works out which stretches along a side are covered by solid boundary material at the cut
        /// and returns the uncovered stretches as gaps, which Plan treats as openings. Separation
        /// lines cover their whole projection. Faces add their cut intervals and edge references
        /// only when they lie within ReferenceTolerance of the side line. Profiles with neither a
        /// face nor a separation curve add nothing.
        /// </summary>
        internal RoomMaterialResult Material(PhysicalRoomEdge side)
        {
            Point2 start = side.Start, axis = side.Axis, normal = side.InwardNormal; double length = side.Length;
            List<Interval> intervals = new List<Interval>();
            List<KeyValuePair<double, Reference>> edgeReferences = new List<KeyValuePair<double, Reference>>();
            List<string> evidence = new List<string>();
            foreach (FinishProfile profile in side.SupportProfiles)
            {
                RoomGeometrySource source = Source(profile.SourceId);
                IRoomFace face = profile.Tag as IRoomFace;
                if (face == null && source.SeparationCurve != null)
                {
                    Point2 a = Frame.Uv(source.SeparationCurve.GetEndPoint(0));
                    Point2 b = Frame.Uv(source.SeparationCurve.GetEndPoint(1));
                    double v1 = RoomGeometry.Dot(RoomGeometry.Sub(a, start), axis);
                    double v2 = RoomGeometry.Dot(RoomGeometry.Sub(b, start), axis);
                    intervals.Add(new Interval(Math.Min(v1, v2), Math.Max(v1, v2)));
                    evidence.Add("Native room separation " + profile.SourceId);
                }
                else if (face != null)
                {
                    double offset = RoomGeometry.Dot(RoomGeometry.Sub(Frame.Uv(face.Origin), start), normal);
                    if (Math.Abs(offset) > ReferenceTolerance) continue;
                    Point2 origin = RoomGeometry.Add(start, RoomGeometry.Mul(normal, offset));
                    FaceSection section = RoomFaceSections.Slice(face, SliceZ, Frame, origin, axis);
                    intervals.AddRange(section.Intervals);
                    edgeReferences.AddRange(section.EdgeReferences);
                    evidence.Add("Native cut finish " + profile.SourceId);
                }
            }
            // Intervals are merged over the range 0 to length. If nothing is covered, the side has
            // no material at the cut and is rejected.
            List<Interval> merged = RoomGeometry.MergeIntervals(intervals, 0, length, ReferenceTolerance);
            if (merged.Count == 0) throw new RoomUnsupportedException("No coincident solid boundary-face interval at the plan cut plane.");
            List<Interval> gaps = RoomGeometry.IntervalGaps(merged, length, ReferenceTolerance);
            bool curtain = false;
            // The curtain flag is set if any source of the side has curtain components; a curtain
            // source that carries door ids rejects the side.
            foreach (long sourceId in side.Sources) {
                RoomGeometrySource source = Source(sourceId);
                curtain |= source.CurtainComponents;
                if (source.CurtainComponents && source.CurtainDoorIds.Count > 0)
                    throw new RoomUnsupportedException("Curtain-wall door opening cannot be inferred safely.");
            }
            // On curtain boundaries, gaps are accepted only if they are narrow (up to 30 mm) gaps
            // at the ends; they are then dropped, so no opening is reported.
            if (curtain && gaps.Count > 0) {
                if (!RoomGeometry.OnlyNarrowTerminalGaps(merged, length, ReferenceTolerance, RoomRevitContext.MillimetersToFeet(30))) throw new RoomUnsupportedException("Curtain-wall boundary has an interior or wide gap; no opening was inferred.");
                evidence.Add("Continuous curtain panel; narrow terminal reveals are not openings");
                gaps.Clear();
            }
            return new RoomMaterialResult(gaps, edgeReferences, evidence);
        }

        /// <summary>
        /// Ranks native references that could dimension to a point on a side: lower Priority is
        /// better. The best bands are adjacent finish planes (-100), exact corner edges (-90),
        /// separation endpoints (-80) and oblique finishes (-60 plus distance). After those come
        /// separation lines and perpendicular faces weighted by source order and distance, vertical
        /// edges, and cut-opening edges at 60. Choices are deduplicated by Key, keeping the lowest
        /// priority, sorted by priority then ordinal key, and capped at eight.
        /// </summary>
        internal List<ReferenceChoice> CornerChoices(Point2 point, Point2 axis, Point2 normal,
            IEnumerable<long> sourceIds, IEnumerable<Reference> edgeChoices,
            IEnumerable<FinishProfile> supportProfiles, bool allowSupportExtension, bool exactCorner)
        {
            List<ReferenceChoice> choices = new List<ReferenceChoice>();
            XYZ localAxis = Frame.Vector(axis), plane = Frame.Xyz(point, SliceZ);
            // Stable keys of faces behind the adjacent side's finish profiles. A perpendicular
            // face whose key is in this set is accepted below even when it lies beyond the
            // source's reach.
            HashSet<string> coincidentFinish = new HashSet<string>(StringComparer.Ordinal);
            if (supportProfiles != null) foreach (FinishProfile profile in supportProfiles) {
                IRoomFace face = profile.Tag as IRoomFace;
                if (face == null) continue;
                string key = RoomRevitIdentity.Stable(face.Reference, Document);
                if (key != null) coincidentFinish.Add(key);
                // At an exact corner, an oblique adjacent finish face that crosses the point is
                // accepted if its nearest cut material, measured along the face, is within the
                // source's reach.
                if (exactCorner && key != null && RoomGeometry.FaceCrossesCorner(
                    Frame.Uv(face.Origin), Frame.Uv(face.FaceNormal), point, axis, ReferenceTolerance, AngularTolerance)) {
                    Point2 localNormal = Frame.Uv(face.FaceNormal);
                    Point2 faceSide = new Point2(-localNormal.Y, localNormal.X);
                    double adjacent = NearestInterval(RoomFaceSections.Slice(face, SliceZ, Frame, point, faceSide).Intervals);
                    if (adjacent <= RoomFaceSections.SourceReach(Source(profile.SourceId)))
                        choices.Add(new ReferenceChoice(face.Reference, "Native oblique adjacent finish " + profile.SourceId, -60 + adjacent, Document));
                }
                // Away from exact corners, a support face whose normal runs along this side's axis
                // and whose plane passes through the point at SliceZ is the strongest choice.
                if (!exactCorner && Math.Abs(face.FaceNormal.DotProduct(localAxis)) >= 1.0 - AngularTolerance
                    && Math.Abs(plane.Subtract(face.Origin).DotProduct(face.FaceNormal)) <= ReferenceTolerance)
                    choices.Add(new ReferenceChoice(face.Reference, "Identified adjacent finish plane " + profile.SourceId, -100, Document));
            }
            HashSet<long> seen = new HashSet<long>();
            // Counts sources processed so far, including ones that failed to build. It is added to
            // priorities so that earlier ids (for example the neighbouring side's owners, which
            // CombinedIds puts first) rank ahead of later ones.
            int support = 0;
            foreach (long sourceId in sourceIds)
            {
                if (!seen.Add(sourceId)) continue;
                RoomGeometrySource source;
                try { source = Source(sourceId); }
                catch (Exception) { support++; continue; }
                if (source.SeparationCurve != null)
                {
                    Point2 a = Frame.Uv(source.SeparationCurve.GetEndPoint(0));
                    Point2 b = Frame.Uv(source.SeparationCurve.GetEndPoint(1));
                    Point2 curveUnit = RoomGeometry.Unit(RoomGeometry.Sub(b, a));
                    if (exactCorner)
                    {
                        Point2[] endpoints = { a, b };
                        for (int endpoint = 0; endpoint < endpoints.Length; endpoint++)
                        {
                            // Only an endpoint within ReferenceTolerance of the point yields a
                            // reference; failures to get an endpoint reference are ignored.
                            if (RoomGeometry.Distance(endpoints[endpoint], point) > ReferenceTolerance) continue;
                            Reference reference = null;
                            try { reference = source.SeparationCurve.GetEndPointReference(endpoint); } catch { }
                            if (reference != null) choices.Add(new ReferenceChoice(reference, "Native separation endpoint " + sourceId, -80 + support, Document));
                        }
                    }
                    else if (Math.Abs(RoomGeometry.Dot(curveUnit, axis)) <= AngularTolerance)
                    {
                        double lateral = Math.Abs(RoomGeometry.Dot(RoomGeometry.Sub(a, point), axis));
                        double s1 = RoomGeometry.Dot(RoomGeometry.Sub(a, point), normal);
                        double s2 = RoomGeometry.Dot(RoomGeometry.Sub(b, point), normal);
                        bool sameJoint = lateral <= ReferenceTolerance;
                        bool wallFace = allowSupportExtension
                            || RoomGeometry.IntervalDistance(0, s1, s2) <= SearchBuffer;
                        if (sameJoint && wallFace)
                            choices.Add(new ReferenceChoice(source.SeparationCurve.Reference, "Native room separation " + sourceId, support, Document));
                    }
                    support++;
                }
                else
                {
                    // Faces from MajorFaces and Faces are combined; repeated faces are merged
                    // later by key.
                    double sectionLength = RoomFaceSections.SourceReach(source);
                    List<IRoomFace> faces = new List<IRoomFace>(source.MajorFaces);
                    faces.AddRange(source.Faces);
                    foreach (IRoomFace face in faces)
                    {
                        if (exactCorner || Math.Abs(face.FaceNormal.DotProduct(localAxis)) < 1.0 - AngularTolerance) continue;
                        if (Math.Abs(plane.Subtract(face.Origin).DotProduct(face.FaceNormal)) > ReferenceTolerance) continue;
                        Point2 origin = Frame.Uv(face.Origin);
                        // Slides the point along the axis onto the face's plane, so the face is
                        // sectioned along the side normal through that foot point. The distance to
                        // the nearest cut interval then decides whether the face is close enough.
                        Point2 relative = RoomGeometry.Sub(point, RoomGeometry.Mul(axis, RoomGeometry.Dot(RoomGeometry.Sub(point, origin), axis)));
                        double distance = NearestInterval(RoomFaceSections.Slice(face, SliceZ, Frame, relative, normal).Intervals);
                        string key = RoomRevitIdentity.Stable(face.Reference, Document);
                        if (key != null && (coincidentFinish.Contains(key) || distance <= sectionLength))
                            choices.Add(new ReferenceChoice(face.Reference, "Native perpendicular face " + sourceId, support + distance, Document));
                    }
                    foreach (IRoomFace face in source.Faces)
                    {
                        foreach (IEnumerable<IRoomEdge> loop in face.EdgeLoops)
                        {
                            foreach (IRoomEdge native in loop)
                            {
                                Line line = native.AsCurve() as Line;
                                // Only straight edges that are nearly vertical and span SliceZ
                                // within tolerance can serve as corner or jamb edges.
                                if (line == null || Math.Abs(line.Direction.Z) < 1.0 - AngularTolerance) continue;
                                XYZ first = line.GetEndPoint(0), second = line.GetEndPoint(1);
                                if (Math.Min(first.Z, second.Z) > SliceZ + ReferenceTolerance
                                    || Math.Max(first.Z, second.Z) < SliceZ - ReferenceTolerance) continue;
                                Point2 rel = RoomGeometry.Sub(Frame.Uv(first), point);
                                double lateral = Math.Abs(RoomGeometry.Dot(rel, axis));
                                double depth = Math.Abs(RoomGeometry.Dot(rel, normal));
                                double span = RoomGeometry.Length(rel);
                                if (exactCorner)
                                {
                                    // An edge at the point itself ranks at -90. Source order is
                                    // scaled by 0.01 here so it cannot outweigh the fixed band.
                                    if (span <= ReferenceTolerance) choices.Add(new ReferenceChoice(native.Reference, "Exact native corner edge " + sourceId, -90 + support * 0.01 + span, Document));
                                }
                                else if (lateral <= ReferenceTolerance && depth <= sectionLength)
                                    choices.Add(new ReferenceChoice(native.Reference, "Native vertical edge " + sourceId, (span <= ReferenceTolerance ? -80 : 80) + support + depth, Document));
                            }
                        }
                    }
                    support++;
                }
            }
            // Opening edge references from Material, already matched to this position by Plan,
            // rank after every face or line choice.
            if (edgeChoices != null) foreach (Reference edge in edgeChoices) if (edge != null) choices.Add(new ReferenceChoice(edge, "Native cut-opening edge", 60, Document));
            Dictionary<string, ReferenceChoice> unique = new Dictionary<string, ReferenceChoice>(StringComparer.Ordinal);
            foreach (ReferenceChoice choice in choices)
            {
                // A choice whose Key is null is dropped, since it cannot be deduplicated.
                if (choice.Key == null) continue;
                if (!unique.ContainsKey(choice.Key) || choice.Priority < unique[choice.Key].Priority) unique[choice.Key] = choice;
            }
            List<ReferenceChoice> sorted = new List<ReferenceChoice>(unique.Values);
            sorted.Sort(delegate(ReferenceChoice first, ReferenceChoice second)
            {
                int comparison = first.Priority.CompareTo(second.Priority);
                return comparison == 0 ? StringComparer.Ordinal.Compare(first.Key, second.Key) : comparison;
            });
            if (sorted.Count > 8) sorted.RemoveRange(8, sorted.Count - 8);
            return sorted;
        }

        /// <summary>
        /// Smallest distance from position 0 to any interval. It returns positive infinity when
        /// there are no intervals, so every reach comparison fails.
        /// </summary>
        private static double NearestInterval(IEnumerable<Interval> intervals)
        {
            double value = double.PositiveInfinity;
            foreach (Interval interval in intervals) value = Math.Min(value, RoomGeometry.IntervalDistance(0, interval.Start, interval.End));
            return value;
        }

        /// <summary>
        /// Runs PlanBoundaries, then, for every side, fixes a canonical direction, recomputes its
        /// inward normal against the solved polygons, and finds reference choices at both corners
        /// and at every jamb position from Material's gaps. Each result is stored as a RoomSidePlan
        /// in plan.Sides. Any corner or jamb without a reference rejects the whole room.
        /// </summary>
        internal RoomPhysicalPlan Plan(Room room)
        {
            RoomPhysicalPlan plan = PlanBoundaries(room);
            List<IList<Point2>> polygons = new List<IList<Point2>>();
            foreach (List<PhysicalRoomEdge> loop in plan.Loops) {
                List<Point2> points = new List<Point2>();
                foreach (PhysicalRoomEdge side in loop) points.Add(side.Start);
                polygons.Add(points);
            }
            for (int loopIndex = 0; loopIndex < plan.Loops.Count; loopIndex++)
            {
                List<PhysicalRoomEdge> loop = plan.Loops[loopIndex];
                for (int index = 0; index < loop.Count; index++)
                {
                    // A copy is changed so that swapping ends does not alter the loop, whose
                    // neighbours are still read in their solved orientation.
                    PhysicalRoomEdge side = loop[index].Copy();
                    DirectionResult direction = RoomGeometry.CanonicalDirection(side.Start, side.End);
                    if (direction.Reversed) { Point2 swap = side.Start; side.Start = side.End; side.End = swap; }
                    side.Axis = direction.Unit;
                    side.InwardNormal = RoomGeometry.InwardNormal(side.Start, side.End, polygons, RoomRevitContext.MillimetersToFeet(10), ConnectTolerance);
                    side.Length = RoomGeometry.Distance(side.Start, side.End);
                    side.Key = "loop" + (loopIndex + 1) + "-side" + (index + 1);
                    // Neighbours wrap around the loop. Example: with four sides, index 0 has
                    // previous index 3 and next index 1.
                    PhysicalRoomEdge previous = loop[(index + loop.Count - 1) % loop.Count], next = loop[(index + 1) % loop.Count];
                    // When the side is reversed, its new start touches the next side, so the
                    // neighbour roles swap.
                    PhysicalRoomEdge first = direction.Reversed ? next : previous;
                    PhysicalRoomEdge second = direction.Reversed ? previous : next;
                    // The neighbour's sources come first, then this side's, then all support ids
                    // of the room, so the neighbour's elements get the smallest support ranks in
                    // CornerChoices.
                    List<long> firstIds = CombinedIds(first.Sources, side.Sources, plan.SourceIds);
                    List<long> secondIds = CombinedIds(second.Sources, side.Sources, plan.SourceIds);
                    // Whether the angle to the neighbour calls for an exact-point corner; this
                    // switches CornerChoices into exactCorner mode.
                    bool firstNeedsPoint = RoomGeometry.CornerRequiresPoint(side.Axis, RoomGeometry.Sub(first.End, first.Start), AngularTolerance);
                    bool secondNeedsPoint = RoomGeometry.CornerRequiresPoint(side.Axis, RoomGeometry.Sub(second.End, second.Start), AngularTolerance);
                    List<ReferenceChoice> startChoices = CornerChoices(side.Start, side.Axis, side.InwardNormal, firstIds, null, first.SupportProfiles, true, firstNeedsPoint);
                    List<ReferenceChoice> endChoices = CornerChoices(side.End, side.Axis, side.InwardNormal, secondIds, null, second.SupportProfiles, true, secondNeedsPoint);
                    if (startChoices.Count == 0 || endChoices.Count == 0) throw new RoomUnsupportedException(side.Key + ": no reliable native reference exists at a physical room corner.");
                    RoomMaterialResult material = Material(side);
                    // Positions along the side: the first is the start corner, the last is the end
                    // corner, and each one between them is a jamb. Example: four positions give
                    // jambs at positions[1] and positions[2].
                    double[] positions = RoomGeometry.ChainPositions(side.Length, material.Gaps, ReferenceTolerance);
                    List<List<ReferenceChoice>> physicalChains = new List<List<ReferenceChoice>>();
                    physicalChains.Add(startChoices);
                    for (int position = 1; position + 1 < positions.Length; position++)
                    {
                        double value = positions[position];
                        Point2 point = RoomGeometry.Add(side.Start, RoomGeometry.Mul(side.Axis, value));
                        List<Reference> edgeChoices = new List<Reference>();
                        // Only edge references cut within ReferenceTolerance of this jamb position
                        // are offered.
                        foreach (KeyValuePair<double, Reference> reference in material.EdgeReferences)
                            if (Math.Abs(reference.Key - value) <= ReferenceTolerance) edgeChoices.Add(reference.Value);
                        // Jambs use only this side's sources, no support profiles, no extension
                        // and no exact-corner mode.
                        List<ReferenceChoice> internalChoices = CornerChoices(point, side.Axis, side.InwardNormal, side.Sources, edgeChoices, null, false, false);
                        if (internalChoices.Count == 0) throw new RoomUnsupportedException(side.Key + ": opening jamb has no reliable native face or edge reference.");
                        physicalChains.Add(internalChoices);
                    }
                    physicalChains.Add(endChoices);
                    plan.Sides.Add(new RoomSidePlan(side, material.Gaps, positions, physicalChains, material.Evidence));
                }
            }
            return plan;
        }

        /// <summary>
        /// Concatenates the groups in order, keeping the first occurrence of each id.
        /// </summary>
        private static List<long> CombinedIds(params IEnumerable<long>[] groups)
        {
            List<long> ids = new List<long>();
            HashSet<long> seen = new HashSet<long>();
            foreach (IEnumerable<long> group in groups) foreach (long id in group) if (seen.Add(id)) ids.Add(id);
            return ids;
        }
    }
}
