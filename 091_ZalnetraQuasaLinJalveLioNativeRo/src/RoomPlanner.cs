/*
 * Turns a placed Revit room into a dimension plan for each straight side in the active floor plan.
 * PlanBoundaries reads the room's finish boundary loops, orients and merges them into straight
 * edges, and gathers candidate elements from the view around the room. DiscoverSide then gives
 * each edge a supporting finish plane before the loop is shifted onto those planes. Plan takes
 * that result and fixes each side's direction; Material finds the gaps in the solid finish at the
 * slice height, and CornerChoices ranks native references at the corners and at the gap ends. The
 * source and source-error caches are shared by all these methods. A side that cannot be resolved
 * throws RoomUnsupportedException, mostly with a "loopN-sideM" key.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions {
    /// <summary>
    /// Bound to one document and plan view; the cached sources depend on that view, so a new
    /// planner is needed for another view.
    /// </summary>
    internal sealed class RoomPlanner {
        internal const double ReferenceTolerance = 0.0016404199475065617; // 0.5 mm.
        /// <summary>
        /// Used both as the distance at which endpoints count as joined and as the minimum length
        /// an overlap must exceed to count.
        /// </summary>
        internal const double ConnectTolerance = 6.561679790026247e-05;
        /// <summary>
        /// Compared against cross and dot products of unit vectors, so it bounds a sine or cosine
        /// deviation, not an angle in degrees.
        /// </summary>
        internal const double AngularTolerance = 1.0e-6;
        /// <summary>
        /// 40 × 0.5 mm = 20 mm. It is the widest perpendicular offset allowed between a finish
        /// boundary and a candidate face, and it pads the element search box.
        /// </summary>
        internal const double SearchBuffer = ReferenceTolerance * 40.0;
        internal readonly Document Document;
        internal readonly ViewPlan View;
        /// <summary>
        /// Maps between model XYZ and the 2D plan coordinates that all the edge maths uses.
        /// </summary>
        internal readonly RoomViewFrame Frame;
        internal readonly double CutZ;
        /// <summary>
        /// Every face section and Z-span test in this class uses this height, not CutZ.
        /// </summary>
        internal readonly double SliceZ;
        /// <summary>
        /// Lazily built geometry per element id, shared by all lookups through Source.
        /// </summary>
        private readonly Dictionary<long, RoomGeometrySource> sources = new Dictionary<long, RoomGeometrySource>();
        /// <summary>
        /// Remembers why a source failed to build, so later lookups rethrow at once instead of
        /// rebuilding.
        /// </summary>
        private readonly Dictionary<long, string> sourceErrors = new Dictionary<long, string>();

        internal RoomPlanner(Document document, ViewPlan view) {
            Document = document;
            View = view;
            Frame = new RoomViewFrame(view);
            CutZ = RoomRevitContext.CutElevation(document, view);
            // Query under the cut by a fixed 0.1 mm section offset,
            // independent of cut height and document units.
            SliceZ = CutZ - RoomRevitContext.MillimetersToFeet(0.1);
        }

        /// <summary>
        /// Checks recorded failures first, then the cache, and only then builds a new source. A
        /// missing element throws each time and is not recorded. DiscoverSide and CornerChoices
        /// swallow these exceptions, but Material does not.
        /// </summary>
        internal RoomGeometrySource Source(long sourceId) {
            string error;
            if (sourceErrors.TryGetValue(sourceId, out error)) throw new RoomUnsupportedException(error);
            RoomGeometrySource result;
            if (sources.TryGetValue(sourceId, out result)) return result;
            Element element = Document.GetElement(RoomRevitIdentity.Id(sourceId));
            if (element == null) throw new RoomUnsupportedException("Boundary source " + sourceId + " is unavailable.");
            try {
                result = new RoomGeometrySource(element, View);
                sources.Add(sourceId, result);
                return result;
            } catch (Exception ex) {
                // The original exception is rethrown unchanged; only its message is kept for later
                // lookups.
                sourceErrors[sourceId] = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Produces shifted physical loops plus the unshifted finish polygons. Sides and corner
        /// references are added later by Plan.
        /// </summary>
        internal RoomPhysicalPlan PlanBoundaries(Room room) {
            if (!RoomRevitContext.RoomMatchesView(room, View))
                throw new RoomUnsupportedException("Room is unplaced, unenclosed, or does not match the active floor plan and phase.");
            List<IList<RoomEdge>> loops = new List<IList<RoomEdge>>();
            List<long> boundaryIds = new List<long>();
            // Counts boundary segments whose element id is negative, meaning they have no owning
            // element.
            int henceforthCount = 0;
            using (SpatialElementBoundaryOptions options = new SpatialElementBoundaryOptions())
            {
                // Finish location makes the boundaries follow finish faces, which is what the face
                // matching below expects.
                options.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish;
                IList<IList<BoundarySegment>> rawLoops = room.GetBoundarySegments(options);
                if (rawLoops == null || rawLoops.Count == 0) throw new RoomUnsupportedException("No room finish boundaries were returned.");
                foreach (IList<BoundarySegment> raw in rawLoops) {
                    List<RoomEdge> loop = new List<RoomEdge>();
                    foreach (BoundarySegment segment in raw) {
                        Curve curve = segment.GetCurve(); Line line = curve as Line;
                        if (line == null) throw new RoomUnsupportedException("Curved room boundary is not supported by this build.");
                        // Boundary lines must be flat, because everything after this works in 2D
                        // plan coordinates.
                        if (Math.Abs(line.Direction.Z) > AngularTolerance) throw new RoomUnsupportedException("Non-horizontal room boundary.");
                        Point2 start = Frame.Uv(line.GetEndPoint(0)), end = Frame.Uv(line.GetEndPoint(1));
                        long sourceId = RoomRevitIdentity.Number(segment.ElementId);
                        List<long> sources = new List<long>();
                        // Only non-negative ids become sources. Linked elements are rejected
                        // because their geometry belongs to another document.
                        if (sourceId >= 0) {
                            Element sourceElement = Document.GetElement(RoomRevitIdentity.Id(sourceId));
                            if (sourceElement is RevitLinkInstance) throw new RoomUnsupportedException("Linked room boundary references are not supported.");
                            sources.Add(sourceId);
                            boundaryIds.Add(sourceId);
                        } else henceforthCount++;
                        // Flips a segment whose end, not its start, meets the previous edge.
                        // Example: previous end (0,0) and segment (5,0)→(0,0); the start is 5 away
                        // and the end is within tolerance, so it becomes (0,0)→(5,0). Only the
                        // previous edge is compared, so the first segment of a loop is never
                        // flipped.
                        if (loop.Count > 0 && RoomGeometry.Distance(loop[loop.Count-1].End,start) > ConnectTolerance && RoomGeometry.Distance(loop[loop.Count-1].End,end) <= ConnectTolerance) {
                            Point2 swap = start; start = end; end = swap;
                        }
                        loop.Add(new RoomEdge(start,end,sources));
                    }
                    // Merges collinear pieces, so one physical side is one edge even where several
                    // elements share it.
                    List<RoomEdge> physicalLoop = RoomGeometry.MergeCollinear(loop, ConnectTolerance, AngularTolerance);
                    RoomGeometry.ValidateStraightLoop(physicalLoop, ConnectTolerance, 1.0e-7);
                    loops.Add(physicalLoop);
                }
            }
            List<long> searchIds = new List<long>();
            HashSet<long> searchSeen = new HashSet<long>();
            // Nearby ids are appended after the boundary owners and then deduplicated, so explicit
            // owners come first in every later search.
            boundaryIds.AddRange(NearbySourceIds(loops));
            foreach (long id in boundaryIds) if (searchSeen.Add(id)) searchIds.Add(id);
            // Vertices are taken from edge starts before any shifting; these are the exact finish
            // polygons.
            List<List<Point2>> exactLoops = new List<List<Point2>>();
            foreach (IList<RoomEdge> loop in loops)
            {
                List<Point2> polygon = new List<Point2>();
                foreach (RoomEdge edge in loop) polygon.Add(edge.Start);
                exactLoops.Add(polygon);
            }
            // The List<List<Point2>> is copied into a List<IList<Point2>> because generic lists
            // are not covariant.
            List<IList<Point2>> polygons = new List<IList<Point2>>();
            foreach (List<Point2> polygon in exactLoops) polygons.Add(polygon);
            List<List<PhysicalRoomEdge>> physicalLoops = new List<List<PhysicalRoomEdge>>();
            List<long> resolvedBoundaryIds = new List<long>();
            // The same set is reused to deduplicate resolved ids across all loops.
            searchSeen.Clear();
            for (int loopIndex = 0; loopIndex < loops.Count; loopIndex++) {
                IList<RoomEdge> loop = loops[loopIndex];
                List<PhysicalRoomEdge> physical = new List<PhysicalRoomEdge>();
                for (int edgeIndex = 0; edgeIndex < loop.Count; edgeIndex++)
                {
                    RoomEdge finish = loop[edgeIndex];
                    PhysicalRoomEdge pe = new PhysicalRoomEdge(finish.Start,finish.End,finish.Start,new Point2(0,0),new Point2(0,0),finish.Sources);
                    // One-based labels such as "loop1-side3", used in error messages.
                    string key = "loop" + (loopIndex + 1) + "-side" + (edgeIndex + 1);
                    // DiscoverSide rewrites pe in place, including its Sources, its support plane
                    // and its key.
                    DiscoverSide(pe,polygons,searchIds,key);
                    physical.Add(pe);
                }
                List<PhysicalRoomEdge> shifted = RoomGeometry.ShiftedRoomLoop(physical,ConnectTolerance,SearchBuffer);
                    // Keeps the ids in order of first appearance across all loops.
                    foreach (PhysicalRoomEdge edge in shifted) foreach (long id in edge.Sources) if (searchSeen.Add(id)) resolvedBoundaryIds.Add(id);
                physicalLoops.Add(shifted);
            }
            return new RoomPhysicalPlan(room,physicalLoops,exactLoops,henceforthCount,resolvedBoundaryIds);
        }

        /// <summary>
        /// Returns the ids of walls, columns, curtain parts and separation lines whose bounding
        /// boxes touch a padded box around the room. The box is the XY extent of every edge
        /// endpoint plus SearchBuffer on each side. Example: with x from 0 to 10, the box runs from
        /// -SearchBuffer to 10 + SearchBuffer. In Z it spans the frame elevation and SliceZ, padded
        /// the same way.
        /// </summary>
        internal List<long> NearbySourceIds(IList<IList<RoomEdge>> loops)
        {
            List<XYZ> exact = new List<XYZ>();
            foreach (IList<RoomEdge> loop in loops)
            {
                foreach (RoomEdge edge in loop)
                {
                    exact.Add(Frame.Xyz(edge.Start)); exact.Add(Frame.Xyz(edge.End));
                }
            }
            if (exact.Count == 0) throw new RoomUnsupportedException("No room boundary was returned.");
            double left = double.PositiveInfinity, bottom = double.PositiveInfinity, right = double.NegativeInfinity, top = double.NegativeInfinity;
            foreach (XYZ point in exact)
            {
                left = Math.Min(left,point.X); right = Math.Max(right,point.X); bottom = Math.Min(bottom,point.Y); top = Math.Max(top,point.Y);
            }
            Outline outline = new Outline(new XYZ(left - SearchBuffer,bottom - SearchBuffer,Math.Min(Frame.Elevation,SliceZ) - SearchBuffer),new XYZ(right + SearchBuffer,top + SearchBuffer,Math.Max(Frame.Elevation,SliceZ) + SearchBuffer));
            BoundingBoxIntersectsFilter boxFilter = new BoundingBoxIntersectsFilter(outline);
            List<long> result = new List<long>(); HashSet<long> seen = new HashSet<long>();
            try
            {
                // Category names are parsed at run time, and any name that does not parse is
                // skipped. The collector is limited to elements visible in this view.
                foreach (string categoryName in new string[] { "OST_Walls", "OST_Columns", "OST_StructuralColumns", "OST_CurtainWallPanels", "OST_CurtainWallMullions", "OST_RoomSeparationLines" })
                {
                    BuiltInCategory category;
                    if (!Enum.TryParse(categoryName,out category)) continue;
                    using (FilteredElementCollector collector = new FilteredElementCollector(Document,View.Id).OfCategory(category).WhereElementIsNotElementType().WherePasses(boxFilter))
                        foreach (Element element in collector)
                        {
                            long id = RoomRevitIdentity.Number(element.Id);
                            if (seen.Add(id)) result.Add(id);
                        }
                }
            }
            finally { boxFilter.Dispose(); outline.Dispose(); }
            return result;
        }

        /// <summary>
        /// Tests whether a source really lies along an edge at the slice height. A separation line
        /// must be parallel to the edge, lie within ReferenceTolerance of its line, and overlap it
        /// by more than ConnectTolerance. Overlap example: with edge length 10 and projections a=-2
        /// and b=4, min(10,4) - max(0,-2) = 4.
        /// </summary>
        internal bool SourceMatches(RoomGeometrySource source,RoomEdge edge)
        {
            Point2 sourceStart = edge.Start,sourceEnd = edge.End;
            Point2 sourceAxis = RoomGeometry.Unit(RoomGeometry.Sub(sourceEnd,sourceStart));
            double sourceLength = RoomGeometry.Distance(sourceStart,sourceEnd);
            // The left-hand perpendicular of the edge; the face test below ignores its sign.
            XYZ sourceNormal = Frame.Vector(new Point2(-sourceAxis.Y,sourceAxis.X));
            XYZ sectionOrigin = Frame.Xyz(sourceStart,SliceZ);
            if (source.SeparationCurve != null)
            {
                Point2 sx = Frame.Uv(source.SeparationCurve.GetEndPoint(0)), ex = Frame.Uv(source.SeparationCurve.GetEndPoint(1));
                Point2 separationAxis = RoomGeometry.Unit(RoomGeometry.Sub(ex,sx));
                if (Math.Abs(RoomGeometry.Cross(separationAxis,sourceAxis)) > AngularTolerance || Math.Abs(RoomGeometry.Cross(RoomGeometry.Sub(sx,sourceStart),sourceAxis)) > ReferenceTolerance) return false;
                double separationStart = RoomGeometry.Dot(RoomGeometry.Sub(sx,sourceStart),sourceAxis),separationEnd = RoomGeometry.Dot(RoomGeometry.Sub(ex,sourceStart),sourceAxis);
                return Math.Min(sourceLength,Math.Max(separationStart,separationEnd)) - Math.Max(0.0,Math.Min(separationStart,separationEnd)) > ConnectTolerance;
            }
            foreach (IRoomFace face in source.Faces)
            {
                // A face qualifies only if it is parallel to the edge, in either facing direction,
                // and its plane passes within ReferenceTolerance of the slice point.
                if (Math.Abs(face.FaceNormal.DotProduct(sourceNormal)) < 1.0 - AngularTolerance || Math.Abs(sectionOrigin.Subtract(face.Origin).DotProduct(face.FaceNormal)) > ReferenceTolerance) continue;
                List<XYZ> sample = new List<XYZ>();
                foreach (IEnumerable<IRoomEdge> loop in face.EdgeLoops)
                    foreach (IRoomEdge edge in loop) sample.AddRange(edge.AsCurve().Tessellate());
                // The face's Z and along-edge spans come from tessellated edge-loop points, so
                // they are a bounding range rather than an exact section.
                if (sample.Count == 0) continue;
                double minimumZ = double.PositiveInfinity,maximumZ = double.NegativeInfinity,minimumU = double.PositiveInfinity,maximumU = double.NegativeInfinity;
                foreach (XYZ point in sample)
                {
                    minimumZ = Math.Min(minimumZ,point.Z); maximumZ = Math.Max(maximumZ,point.Z);
                    double u = RoomGeometry.Dot(RoomGeometry.Sub(Frame.Uv(point),sourceStart),sourceAxis);
                    minimumU = Math.Min(minimumU,u); maximumU = Math.Max(maximumU,u);
                }
                // The face must reach SliceZ and overlap [0, length] along the edge by more than
                // ConnectTolerance.
                if (minimumZ > SliceZ + ReferenceTolerance || maximumZ < SliceZ - ReferenceTolerance) continue;
                if (Math.Min(sourceLength,maximumU) - Math.Max(0.0,minimumU) <= ConnectTolerance) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Existing sources are kept first, in order, even if they do not match; any candidate that
        /// does match is appended after them. Sources that fail to build or test are skipped. It
        /// throws when the edge ends up with no source at all.
        /// </summary>
        internal void ResolveSources(RoomEdge edge,IEnumerable<long> candidateIds,string sideKey)
        {
            HashSet<long> seen = new HashSet<long>(); List<long> coincident = new List<long>();
            List<long> existing = new List<long>(edge.Sources); List<long> search = new List<long>(existing); search.AddRange(candidateIds);
            foreach (long sourceId in search)
                if (seen.Add(sourceId))
                    try { if (SourceMatches(Source(sourceId),edge)) coincident.Add(sourceId); } catch { }
            edge.Sources.Clear(); seen.Clear();
            foreach (long id in existing) if (seen.Add(id)) edge.Sources.Add(id);
            foreach (long id in coincident) if (seen.Add(id)) edge.Sources.Add(id);
            if (edge.Sources.Count == 0) throw new RoomUnsupportedException(sideKey + ": missing boundary owner; no coincident native model face or room-separation line was found.");
        }

        /// <summary>
        /// Picks the plane that supports one finish edge and rewrites the edge's guide fields,
        /// support data and Sources.
        /// </summary>
        internal void DiscoverSide(PhysicalRoomEdge edge,IList<IList<Point2>> polygons,IEnumerable<long> candidateIds,string key)
        {
            Point2 planStart = edge.Start;
            Point2 axis = RoomGeometry.Unit(RoomGeometry.Sub(edge.End,planStart));
            // The normal pointing into the room is found by probing 10 mm off the edge against all
            // the polygons.
            Point2 normal = RoomGeometry.InwardNormal(planStart,edge.End,polygons,RoomRevitContext.MillimetersToFeet(10.0),ConnectTolerance);
            double finishLength = RoomGeometry.Distance(planStart,edge.End);
            XYZ inwardNormal = Frame.Vector(normal);
            List<long> explicitSources = new List<long>(edge.Sources);
            HashSet<long> explicitSet = new HashSet<long>(explicitSources);
            HashSet<long> seenSources = new HashSet<long>();
            List<long> supportCandidates = new List<long>(explicitSources);
            supportCandidates.AddRange(candidateIds);
            List<FinishProfile> profiles = new List<FinishProfile>();
            foreach (long sourceId in supportCandidates)
            {
                if (!seenSources.Add(sourceId)) continue;
                RoomGeometrySource source;
                try { source = Source(sourceId); } catch (Exception) { continue; }
                // A separation line counts only when the boundary segment itself names it. It must
                // be parallel to the side, within SearchBuffer of it, and overlap it by more than
                // ConnectTolerance.
                if (source.SeparationCurve != null)
                {
                    if (!explicitSet.Contains(sourceId)) continue;
                    Point2 curveStart = Frame.Uv(source.SeparationCurve.GetEndPoint(0)), curveEnd = Frame.Uv(source.SeparationCurve.GetEndPoint(1));
                    Point2 curveAxis = RoomGeometry.Unit(RoomGeometry.Sub(curveEnd,curveStart));
                    if (Math.Abs(RoomGeometry.Cross(curveAxis,axis)) > AngularTolerance) continue;
                    // Signed offset along the inward normal; a positive value is on the room side
                    // of the finish line.
                    double offset = RoomGeometry.Dot(RoomGeometry.Sub(curveStart,planStart),normal);
                    double a = RoomGeometry.Dot(RoomGeometry.Sub(curveStart,planStart),axis),b = RoomGeometry.Dot(RoomGeometry.Sub(curveEnd,planStart),axis);
                    if (Math.Abs(offset) <= SearchBuffer && Math.Min(finishLength,Math.Max(a,b)) - Math.Max(0.0,Math.Min(a,b)) > ConnectTolerance)
                        profiles.Add(new FinishProfile(offset,sourceId,new Interval[] { new Interval(Math.Min(a,b),Math.Max(a,b)) },null));
                    continue;
                }
                foreach (IRoomFace face in source.MaterialFaces)
                {
                    // Unlike SourceMatches, the sign matters here: only faces whose normal points
                    // the same way as the inward normal are kept.
                    if (face.FaceNormal.DotProduct(inwardNormal) < 1.0 - AngularTolerance) continue;
                    double offset = RoomGeometry.Dot(RoomGeometry.Sub(Frame.Uv(face.Origin),planStart),normal);
                    if (Math.Abs(offset) > SearchBuffer + 1.0e-12) continue;
                    // The slice point is the edge start moved onto the face plane along the
                    // normal.
                    Point2 cutPoint = RoomGeometry.Add(planStart,RoomGeometry.Mul(normal,offset));
                    FaceSection section = RoomFaceSections.Slice(face,SliceZ,Frame,cutPoint,axis);
                    bool useful = false;
                    foreach (Interval interval in section.Intervals)
                        if (Math.Min(finishLength,interval.End) - Math.Max(0.0,interval.Start) > ConnectTolerance) { useful = true; break; }
                    if (useful) profiles.Add(new FinishProfile(offset,sourceId,section.Intervals,face));
                }
            }
            FinishPlane finishPlane;
            try { finishPlane = RoomGeometry.ChooseFinishPlane(profiles,explicitSources,finishLength,ReferenceTolerance,SearchBuffer); }
            catch (ArgumentException ex) { throw new RoomUnsupportedException(key + ": " + ex.Message); }
            edge.GuideUnit = axis;
            edge.GuideNormal = normal;
            edge.GuideSources = explicitSources;
            // Moves the start point onto the chosen plane; PlaneShift keeps the same offset.
            edge.SupportStart = RoomGeometry.Add(planStart,RoomGeometry.Mul(normal,finishPlane.Offset));
            edge.SupportProfiles = finishPlane.Profiles;
            edge.PlaneShift = finishPlane.Offset;
            edge.Key = key;
            // Sources becomes the distinct ids of the chosen profiles, in profile order. The
            // boundary-declared ids stay in GuideSources.
            edge.Sources.Clear();
            seenSources.Clear();
            foreach (FinishProfile profile in finishPlane.Profiles)
                if (seenSources.Add(profile.SourceId)) edge.Sources.Add(profile.SourceId);
        }

        /// <summary>
        /// Finds the uncovered stretches, or gaps, along a side at the slice height, together with
        /// the edge references found at section ends. Because Source is not guarded here, a support
        /// whose geometry failed to build makes this method throw.
        /// </summary>
        internal RoomMaterialResult Material(PhysicalRoomEdge side)
        {
            Point2 start = side.Start,axis = side.Axis,normal = side.InwardNormal;double length = side.Length;
            List<Interval> intervals = new List<Interval>();
            List<KeyValuePair<double,Reference>> edgeReferences = new List<KeyValuePair<double,Reference>>();
            List<string> evidence = new List<string>();
            foreach (FinishProfile supportProfile in side.SupportProfiles) {
                RoomGeometrySource source = Source(supportProfile.SourceId);
                IRoomFace material = supportProfile.Tag as IRoomFace;
                if (material == null && source.SeparationCurve != null) {
                    Point2 separationStart = Frame.Uv(source.SeparationCurve.GetEndPoint(0)),separationEnd = Frame.Uv(source.SeparationCurve.GetEndPoint(1));
                    // A separation line contributes its whole projected span; MergeIntervals below
                    // clips it to [0, length].
                    double a = RoomGeometry.Dot(RoomGeometry.Sub(separationStart,start),axis),b = RoomGeometry.Dot(RoomGeometry.Sub(separationEnd,start),axis);
                    intervals.Add(new Interval(Math.Min(a,b),Math.Max(a,b)));
                    evidence.Add("Native room separation " + supportProfile.SourceId);
                    continue;
                }
                if (material == null) continue;
                double offset = RoomGeometry.Dot(RoomGeometry.Sub(Frame.Uv(material.Origin),start),normal);
                // The side has already been shifted onto its support plane, so only faces within
                // ReferenceTolerance of it are sliced again.
                if (Math.Abs(offset) > ReferenceTolerance) continue;
                Point2 cutPoint = RoomGeometry.Add(start,RoomGeometry.Mul(normal,offset));
                FaceSection section = RoomFaceSections.Slice(material,SliceZ,Frame,cutPoint,axis);
                intervals.AddRange(section.Intervals); edgeReferences.AddRange(section.EdgeReferences);
                evidence.Add("Native cut finish " + supportProfile.SourceId);
            }
            List<Interval> coveredIntervals = RoomGeometry.MergeIntervals(intervals,0,length,ReferenceTolerance);
            if (coveredIntervals.Count == 0) throw new RoomUnsupportedException("No coincident solid boundary-face interval at the plan cut plane.");
            // Gaps are the parts of [0, length] left uncovered after merging.
            List<Interval> gaps = RoomGeometry.IntervalGaps(coveredIntervals,length,ReferenceTolerance);
            bool curtain = false;
            // Any curtain source that has doors makes the whole side unsupported.
            foreach (long sourceId in side.Sources) { RoomGeometrySource source = Source(sourceId); curtain |= source.CurtainComponents; if (source.CurtainComponents && source.CurtainDoorIds.Count > 0) throw new RoomUnsupportedException("Curtain-wall door opening cannot be inferred safely."); }
            if (curtain && gaps.Count > 0) {
                // On curtain sides, gaps are tolerated only at the ends and only up to 30 mm wide;
                // they are then cleared, so no opening is reported. Example: a 10 mm gap at the
                // start alone is cleared, while any gap in the middle throws.
                if (!RoomGeometry.OnlyNarrowTerminalGaps(coveredIntervals,length,ReferenceTolerance,RoomRevitContext.MillimetersToFeet(30.0))) throw new RoomUnsupportedException("Curtain-wall boundary has an interior or wide gap; no opening was inferred.");
                evidence.Add("Continuous curtain panel; narrow terminal reveals are not openings"); gaps.Clear();
            }
            return new RoomMaterialResult(gaps,edgeReferences,evidence);
        }

        /// <summary>
        /// Gathers candidate references at a point and ranks them, with lower Priority first.
        /// Bands: -100 for a matched adjacent finish, -90 for an exact corner edge, -80 for
        /// separation endpoints and coincident vertical edges, -60 for an oblique finish, about 0
        /// upward for perpendicular faces and separation lines, 60 for cut-opening edges, and 80
        /// for offset vertical edges. The result keeps the best choice per Key and at most 8
        /// choices.
        /// </summary>
        internal List<ReferenceChoice> CornerChoices(Point2 point,Point2 axis,Point2 normal,IEnumerable<long> sourceIds,IEnumerable<Reference> edgeChoices,IEnumerable<FinishProfile> supportProfiles,bool allowSupportExtension,bool exactCorner)
        {
            List<ReferenceChoice> result = new List<ReferenceChoice>();
            // A face perpendicular to the side has its normal along the axis, so that is the
            // normal expected at a corner.
            XYZ expectedNormal = Frame.Vector(axis);XYZ sectionOrigin = Frame.Xyz(point,SliceZ);
            // Stable ids of the support faces; a perpendicular face found among them is later
            // accepted whatever its reach.
            HashSet<string> selectedStableIds = new HashSet<string>(StringComparer.Ordinal);
            if (supportProfiles != null)
                foreach (FinishProfile support in supportProfiles)
                {
                    IRoomFace face = support.Tag as IRoomFace; if (face == null) continue;
                    string stable = RoomRevitIdentity.Stable(face.Reference,Document); if (stable != null) selectedStableIds.Add(stable);
                    if (exactCorner && stable != null && RoomGeometry.FaceCrossesCorner(Frame.Uv(face.Origin),Frame.Uv(face.FaceNormal),point,axis,ReferenceTolerance,AngularTolerance))
                    {
                        // The sweep runs inside the face plane, perpendicular to its normal, to
                        // measure how far the face section is from the point.
                        Point2 faceNormal = Frame.Uv(face.FaceNormal),sweep = new Point2(-faceNormal.Y,faceNormal.X);
                        FaceSection section = RoomFaceSections.Slice(face,SliceZ,Frame,point,sweep);
                        double reach = NearestInterval(section.Intervals);
                        // Added only when the nearest section interval is within the source's
                        // reach. A nearer face gets a lower, better priority.
                        if (reach <= RoomFaceSections.SourceReach(Source(support.SourceId))) result.Add(new ReferenceChoice(face.Reference,"Native oblique adjacent finish " + support.SourceId,-60.0+reach,Document));
                    }
                    if (!exactCorner && Math.Abs(face.FaceNormal.DotProduct(expectedNormal)) >= 1.0 - AngularTolerance && Math.Abs(sectionOrigin.Subtract(face.Origin).DotProduct(face.FaceNormal)) <= ReferenceTolerance) result.Add(new ReferenceChoice(face.Reference,"Identified adjacent finish plane " + support.SourceId,-100,Document));
                }
            HashSet<long> visited = new HashSet<long>();
            List<long> boundarySources = new List<long>(sourceIds);
            // Goes up once per distinct source, including ones that fail to build, so earlier
            // sources rank ahead of later ones.
            int sequence = 0;
            foreach (long sourceId in boundarySources)
            {
                if (!visited.Add(sourceId)) continue;
                RoomGeometrySource source;
                try { source = Source(sourceId); } catch (Exception) { sequence++; continue; }
                if (source.SeparationCurve != null)
                {
                    Point2 start = Frame.Uv(source.SeparationCurve.GetEndPoint(0)), finish = Frame.Uv(source.SeparationCurve.GetEndPoint(1));
                    Point2 direction = RoomGeometry.Unit(RoomGeometry.Sub(finish,start));
                    // At an exact corner, only separation-line endpoints within ReferenceTolerance
                    // of the point are offered.
                    if (exactCorner)
                    {
                        Point2[] endpoints = new Point2[] { start,finish };
                        for (int endpoint = 0; endpoint < endpoints.Length; endpoint++)
                            if (RoomGeometry.Distance(endpoints[endpoint],point) <= ReferenceTolerance)
                            {
                                Reference reference = null;
                                try { reference = source.SeparationCurve.GetEndPointReference(endpoint); } catch { }
                                if (reference != null) result.Add(new ReferenceChoice(reference,"Native separation endpoint " + sourceId,-80+sequence,Document));
                            }
                    }
                    else if (Math.Abs(RoomGeometry.Dot(direction,axis)) <= AngularTolerance)
                    {
                        double along = Math.Abs(RoomGeometry.Dot(RoomGeometry.Sub(start,point),axis));
                        double a = RoomGeometry.Dot(RoomGeometry.Sub(start,point),normal),b = RoomGeometry.Dot(RoomGeometry.Sub(finish,point),normal);
                        // The line's start must sit on the normal through the point. Unless
                        // extension is allowed, the line's span along the normal must also lie
                        // within SearchBuffer of the point.
                        if (along <= ReferenceTolerance && (allowSupportExtension || RoomGeometry.IntervalDistance(0.0,a,b) <= SearchBuffer)) result.Add(new ReferenceChoice(source.SeparationCurve.Reference,"Native room separation " + sourceId,sequence,Document));
                    }
                    sequence++;
                    continue;
                }
                double sweepExtent = RoomFaceSections.SourceReach(source);
                // Major faces come first; duplicates of the same face collapse later by Key.
                List<IRoomFace> faces = new List<IRoomFace>(source.MajorFaces); faces.AddRange(source.Faces);
                foreach (IRoomFace face in faces)
                {
                    if (exactCorner || Math.Abs(face.FaceNormal.DotProduct(expectedNormal)) < 1.0 - AngularTolerance || Math.Abs(sectionOrigin.Subtract(face.Origin).DotProduct(face.FaceNormal)) > ReferenceTolerance) continue;
                    Point2 faceOrigin = Frame.Uv(face.Origin);
                    // Moves the point along the axis onto the face plane. Example: point (5,0),
                    // axis (1,0) and origin (5.2,3) give a dot product of -0.2, so the section
                    // point is (5.2,0).
                    Point2 sectionPoint = RoomGeometry.Sub(point,RoomGeometry.Mul(axis,RoomGeometry.Dot(RoomGeometry.Sub(point,faceOrigin),axis)));
                    FaceSection section = RoomFaceSections.Slice(face,SliceZ,Frame,sectionPoint,normal);
                    double faceReach = NearestInterval(section.Intervals);
                    string stable = RoomRevitIdentity.Stable(face.Reference,Document);
                    // Faces with no stable id are dropped. Faces outside the support set are also
                    // dropped when their section lies beyond the source's reach.
                    if (stable == null || (!selectedStableIds.Contains(stable) && faceReach > sweepExtent)) continue;
                    result.Add(new ReferenceChoice(face.Reference,"Native perpendicular face " + sourceId,sequence + faceReach,Document));
                }
                foreach (IRoomFace face in source.Faces)
                    foreach (IEnumerable<IRoomEdge> loop in face.EdgeLoops)
                        foreach (IRoomEdge edge in loop)
                        {
                            Line line = edge.AsCurve() as Line;
                            // Only near-vertical edges (|Z| ≥ 0.999999) that span the slice height
                            // are considered, so the plan position of one endpoint stands for the
                            // whole edge.
                            if (line == null || Math.Abs(line.Direction.Z) < 0.999999) continue;
                            XYZ a = line.GetEndPoint(0),b = line.GetEndPoint(1);
                            if (Math.Min(a.Z,b.Z) > SliceZ + ReferenceTolerance || Math.Max(a.Z,b.Z) < SliceZ - ReferenceTolerance) continue;
                            Point2 end = RoomGeometry.Sub(Frame.Uv(a),point);
                            double along = Math.Abs(RoomGeometry.Dot(end,axis));
                            double normalDistance = Math.Abs(RoomGeometry.Dot(end,normal));
                            double endDistance = RoomGeometry.Length(end);
                            if (exactCorner)
                            {
                                if (endDistance <= ReferenceTolerance) result.Add(new ReferenceChoice(edge.Reference,"Exact native corner edge " + sourceId,-90.0+sequence*0.01+endDistance,Document));
                                continue;
                            }
                            // The edge must lie on the normal through the point and within reach.
                            // A coincident edge is ranked at -80, an offset one at +80.
                            if (along <= ReferenceTolerance && normalDistance <= sweepExtent) result.Add(new ReferenceChoice(edge.Reference,"Native vertical edge " + sourceId,(endDistance <= ReferenceTolerance ? -80 : 80) + sequence + normalDistance,Document));
                        }
                sequence++;
            }
            if (edgeChoices != null) foreach (Reference edge in edgeChoices) if (edge != null) result.Add(new ReferenceChoice(edge,"Native cut-opening edge",60.0,Document));
            Dictionary<string,ReferenceChoice> best = new Dictionary<string,ReferenceChoice>(StringComparer.Ordinal);
            // Choices with a null Key are dropped; for each Key the lowest priority wins.
            foreach (ReferenceChoice choice in result) if (choice.Key != null && (!best.ContainsKey(choice.Key) || choice.Priority < best[choice.Key].Priority)) best[choice.Key] = choice;
            List<ReferenceChoice> sorted = new List<ReferenceChoice>(best.Values);
            // Ties are broken by ordinal Key comparison, so the order does not depend on how the
            // dictionary enumerates.
            sorted.Sort(delegate(ReferenceChoice first,ReferenceChoice second) { int comparison = first.Priority.CompareTo(second.Priority); return comparison == 0 ? StringComparer.Ordinal.Compare(first.Key,second.Key) : comparison; });
            if (sorted.Count > 8) sorted.RemoveRange(8,sorted.Count - 8);
            return sorted;
        }
        /// <summary>
        /// Returns positive infinity when there are no intervals, so a reach test against it always
        /// fails.
        /// </summary>
        private static double NearestInterval(IEnumerable<Interval> intervals) { double result = double.PositiveInfinity; foreach (Interval interval in intervals) result = Math.Min(result,RoomGeometry.IntervalDistance(0.0,interval.Start,interval.End)); return result; }
        /// <summary>
        /// Runs PlanBoundaries, then adds one RoomSidePlan per edge, with its gaps, chain positions
        /// and the ranked references for each position.
        /// </summary>
        internal RoomPhysicalPlan Plan(Room room)
        {
            RoomPhysicalPlan discovered = PlanBoundaries(room);
            List<IList<Point2>> polygons = new List<IList<Point2>>();
            foreach (List<PhysicalRoomEdge> loop in discovered.Loops)
            {
                List<Point2> polygon = new List<Point2>();
                foreach (PhysicalRoomEdge edge in loop) polygon.Add(edge.Start);
                polygons.Add(polygon);
            }
            for (int loopIndex = 0; loopIndex < discovered.Loops.Count; loopIndex++)
            {
                List<PhysicalRoomEdge> loop = discovered.Loops[loopIndex];
                for (int edgeIndex = 0; edgeIndex < loop.Count; edgeIndex++)
                {
                    // The side is a copy, so the loop's own edges keep their orientation for the
                    // neighbour lookups below.
                    PhysicalRoomEdge side = loop[edgeIndex].Copy();
                    DirectionResult direction = RoomGeometry.CanonicalDirection(side.Start,side.End);
                    // When the canonical direction reverses the side, its ends swap, and so do
                    // which neighbours meet the start and the end.
                    if (direction.Reversed) { Point2 swap = side.Start; side.Start = side.End; side.End = swap; }
                    side.Axis = direction.Unit;
                    side.InwardNormal = RoomGeometry.InwardNormal(side.Start,side.End,polygons,RoomRevitContext.MillimetersToFeet(10.0),ConnectTolerance);
                    side.Length = RoomGeometry.Distance(side.Start,side.End);
                    side.Key = "loop" + (loopIndex+1) + "-side" + (edgeIndex+1);
                    // Wraps around the loop: edge 0 of a 4-edge loop has edge 3 as its previous
                    // neighbour.
                    PhysicalRoomEdge neighbor = loop[(edgeIndex + loop.Count - 1) % loop.Count],next = loop[(edgeIndex + 1) % loop.Count];
                    PhysicalRoomEdge startNeighbor = direction.Reversed ? next : neighbor,endNeighbor = direction.Reversed ? neighbor : next;
                    // Neighbour sources come first, then the side's own sources, then every
                    // resolved source of the room.
                    List<long> startIds = CombinedIds(startNeighbor.Sources,side.Sources,discovered.SourceIds),endIds = CombinedIds(endNeighbor.Sources,side.Sources,discovered.SourceIds);
                    // CornerRequiresPoint decides whether each corner is treated as an exact point
                    // rather than a perpendicular plane.
                    bool startPoint = RoomGeometry.CornerRequiresPoint(side.Axis,RoomGeometry.Sub(startNeighbor.End,startNeighbor.Start),AngularTolerance);
                    bool endPoint = RoomGeometry.CornerRequiresPoint(side.Axis,RoomGeometry.Sub(endNeighbor.End,endNeighbor.Start),AngularTolerance);
                    List<ReferenceChoice> startChoices = CornerChoices(side.Start,side.Axis,side.InwardNormal,startIds,null,startNeighbor.SupportProfiles,true,startPoint);
                    List<ReferenceChoice> endChoices = CornerChoices(side.End,side.Axis,side.InwardNormal,endIds,null,endNeighbor.SupportProfiles,true,endPoint);
                    if (startChoices.Count == 0 || endChoices.Count == 0) throw new RoomUnsupportedException(side.Key + ": no reliable native reference exists at a physical room corner.");
                    RoomMaterialResult material = Material(side);
                    // The first and last positions are matched with the corner rows, and every
                    // position in between gets its own row. Example: positions [0,2,3,5] give rows
                    // start, 2, 3, end.
                    double[] boundaries = RoomGeometry.ChainPositions(side.Length,material.Gaps,ReferenceTolerance);
                    List<List<ReferenceChoice>> rowChoices = new List<List<ReferenceChoice>>();
                    rowChoices.Add(startChoices);
                    for (int boundary = 1; boundary + 1 < boundaries.Length; boundary++)
                    {
                        double position = boundaries[boundary];
                        Point2 exact = RoomGeometry.Add(side.Start,RoomGeometry.Mul(side.Axis,position));
                        List<Reference> edges = new List<Reference>();
                        // Edge references from the material sections whose position is within
                        // ReferenceTolerance of this gap boundary.
                        foreach (KeyValuePair<double,Reference> entry in material.EdgeReferences) if (Math.Abs(entry.Key - position) <= ReferenceTolerance) edges.Add(entry.Value);
                        List<ReferenceChoice> exactChoices = CornerChoices(exact,side.Axis,side.InwardNormal,side.Sources,edges,null,false,false);
                        if (exactChoices.Count == 0) throw new RoomUnsupportedException(side.Key+": opening jamb has no reliable native face or edge reference.");
                        rowChoices.Add(exactChoices);
                    }
                    rowChoices.Add(endChoices);
                    discovered.Sides.Add(new RoomSidePlan(side,material.Gaps,boundaries,rowChoices,material.Evidence));
                }
            }
            return discovered;
        }
        /// <summary>
        /// Order-preserving union that keeps the first occurrence of each id.
        /// </summary>
        private static List<long> CombinedIds(params IEnumerable<long>[] groups)
        {
            List<long> result = new List<long>(); HashSet<long> seen = new HashSet<long>();
            foreach (IEnumerable<long> group in groups) foreach (long id in group) if (seen.Add(id)) result.Add(id);
            return result;
        }
    }
}
