/*
 * Defines the plan-space data carried between room dimensioning stages, together with the helpers
 * that tie it to Revit views. RoomViewFrame maps model points to 2D coordinates along a plan's
 * right and up directions and back again. RoomFaceSections uses that frame to cut a face at an
 * elevation into intervals along an edge axis, and to collect the references of vertical straight
 * edges at each cut. RoomRevitContext checks that the document and target view fit (project
 * document, primary floor plan with a level, no open edit, no temporary hide/isolate), computes
 * the cut-plane elevation, matches rooms to a view and lists candidate plans. The remaining
 * classes hold edges, profiles, finish planes, reference choices and each room's loops and sides.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions
{
    internal sealed class RoomEdge
    {
        internal Point2 Start, End;
        internal readonly List<long> Sources;
        /// <summary>
        /// Sources is copied into a new list, so Copy gives each copy its own list of source ids.
        /// </summary>
        internal RoomEdge(Point2 start, Point2 end, IEnumerable<long> sources)
        { Start = start; End = end; Sources = new List<long>(sources); }
        internal RoomEdge Copy() { return new RoomEdge(Start, End, Sources); }
    }

    internal struct TurnDiagnostic
    {
        internal readonly int Corner; internal readonly Point2 Point; internal readonly double Degrees; internal readonly bool Orthogonal;
        internal TurnDiagnostic(int corner, Point2 point, double degrees, bool orthogonal)
        { Corner = corner; Point = point; Degrees = degrees; Orthogonal = orthogonal; }
    }

    internal struct DirectionResult
    {
        internal readonly Point2 Unit; internal readonly bool Reversed;
        internal DirectionResult(Point2 unit, bool reversed) { Unit = unit; Reversed = reversed; }
    }

    /// <summary>
    /// GuideStart and GuideEnd start out equal to Start and End. PlaneShift, Axis, InwardNormal,
    /// Length and Key keep their defaults until they are assigned after construction.
    /// </summary>
    internal sealed class PhysicalRoomEdge
    {
        internal Point2 Start, End;
        internal Point2 SupportStart;
        internal Point2 GuideUnit, GuideNormal;
        internal Point2 GuideStart, GuideEnd;
        internal double PlaneShift;
        internal Point2 Axis, InwardNormal;
        internal double Length;
        internal string Key;
        internal readonly List<long> Sources;
        internal List<FinishProfile> SupportProfiles = new List<FinishProfile>();
        internal List<long> GuideSources = new List<long>();
        internal PhysicalRoomEdge(
            Point2 start, Point2 end, Point2 supportStart, Point2 guideUnit, Point2 guideNormal,
            IEnumerable<long> sources)
        {
            Start = start; End = end; SupportStart = supportStart;
            GuideUnit = guideUnit; GuideNormal = guideNormal;
            GuideStart = start; GuideEnd = end;
            Sources = new List<long>(sources);
        }
        /// <summary>
        /// Copies every field and gives the copy its own Sources, SupportProfiles and GuideSources
        /// lists, so changing those lists on one edge does not affect the other.
        /// </summary>
        internal PhysicalRoomEdge Copy()
        {
            return new PhysicalRoomEdge(
                Start, End, SupportStart, GuideUnit, GuideNormal, Sources)
            {
                GuideStart = GuideStart, GuideEnd = GuideEnd,
                SupportProfiles = new List<FinishProfile>(SupportProfiles),
                GuideSources = new List<long>(GuideSources),
                PlaneShift = PlaneShift, Axis = Axis, InwardNormal = InwardNormal,
                Length = Length, Key = Key
            };
        }
    }

    internal sealed class ReferenceChoice
    {
        internal readonly Reference Reference; internal readonly string Label;
        internal readonly double Priority; internal readonly string Key;
        /// <summary>
        /// Key is derived from the reference at construction and may be null when the reference has
        /// no stable form.
        /// </summary>
        internal ReferenceChoice(Reference reference, string label, double priority, Document document)
        { Reference = reference; Label = label; Priority = priority; Key = RoomRevitIdentity.Stable(reference, document); }
    }

    internal sealed class FaceSection
    {
        internal readonly List<Interval> Intervals;
        internal readonly List<KeyValuePair<double, Reference>> EdgeReferences;
        internal FaceSection(List<Interval> intervals, List<KeyValuePair<double, Reference>> edgeReferences)
        { Intervals = intervals; EdgeReferences = edgeReferences; }
    }

    internal sealed class RoomFinishProfile
    {
        internal readonly long SourceId;
        internal readonly double Offset;
        internal readonly List<Interval> Intervals;
        internal readonly IRoomFace Face;
        internal RoomFinishProfile(long sourceId, double offset, IEnumerable<Interval> intervals, IRoomFace face)
        { SourceId = sourceId; Offset = offset; Intervals = new List<Interval>(intervals); Face = face; }
    }

    internal static class RoomFaceSections
    {
        /// <summary>
        /// A point counts as on the face only if its projection lies within tolerance of the face
        /// and falls inside the face's boundaries. Any exception from the projection is treated as
        /// outside.
        /// </summary>
        internal static bool ContainsOnFace(IRoomFace face, XYZ point, double tolerance)
        {
            try
            {
                IntersectionResult projection = face.Project(point);
                return projection != null && projection.Distance <= tolerance &&
                    face.IsInside(projection.UVPoint);
            }
            catch { return false; }
        }

        /// <summary>
        /// Tessellates every edge of the face. Wherever a segment crosses the given elevation, it
        /// records the crossing's position along axis, measured from start in plan coordinates.
        /// </summary>
        internal static FaceSection Slice(
            IRoomFace face, double elevation, RoomViewFrame frame, Point2 start, Point2 axis)
        {
            var scalars = new List<double>();
            var references = new List<KeyValuePair<double, Reference>>();
            foreach(IEnumerable<IRoomEdge> loop in face.EdgeLoops)
                foreach(IRoomEdge edge in loop)
                {
                    Curve curve = edge.AsCurve();
                    IList<XYZ> polyline = curve.Tessellate();
                    for(int i = 0; i + 1 < polyline.Count; i++)
                    {
                        XYZ p0 = polyline[i], p1 = polyline[i + 1];
                        // The test is half-open (lower end inclusive, upper end exclusive). A
                        // vertex lying exactly on the elevation is therefore counted once by the
                        // segment rising from it, and a segment lying flat at that elevation is
                        // never counted. This also keeps the divisor below from being zero.
                        if(p0.Z <= elevation && elevation < p1.Z || p1.Z <= elevation && elevation < p0.Z)
                        {
                            // For example, p0.Z = 0, p1.Z = 10 and elevation = 4 give fraction
                            // 0.4, which places the point 40% of the way from p0 to p1.
                            double fraction = (elevation - p0.Z) / (p1.Z - p0.Z);
                            XYZ point = p0.Add(p1.Subtract(p0).Multiply(fraction));
                            double scalar = RoomGeometry.Dot(
                                RoomGeometry.Sub(frame.Uv(point), start), axis);
                            scalars.Add(scalar);
                            var line = curve as Line;
                            // Only straight edges that are nearly vertical (Z direction component
                            // beyond 0.999999) contribute references, each paired with the scalar
                            // of its crossing.
                            if(line != null && Math.Abs(line.Direction.Z) > 0.999999)
                                references.Add(new KeyValuePair<double, Reference>(
                                    scalar, edge.Reference));
                        }
                    }
                }
            // Crossings closer together than the tolerance are merged before intervals are formed.
            List<double> sorted = RoomGeometry.UniqueSorted(
                scalars, 6.561679790026247e-05);
            var intervals = new List<Interval>();
            // Consecutive cut positions bound candidate intervals, and a midpoint test decides
            // which of them lie on the face. For example, cuts at 0, 3, 5 and 9 give candidates
            // [0,3], [3,5] and [5,9]. If midpoint 4 falls in an opening, only [0,3] and [5,9]
            // remain.
            for(int i = 0; i + 1 < sorted.Count; i++)
            {
                double b = sorted[i], e = sorted[i + 1];
                if(e - b <= 6.561679790026247e-05) continue;
                Point2 sample = RoomGeometry.Add(start, RoomGeometry.Mul(axis, (b + e) * 0.5));
                // The sample is lifted to the slice elevation, not the view's level elevation,
                // before testing against the face.
                if(!ContainsOnFace(face, frame.Xyz(sample, elevation), 0.0016404199475065617))
                    continue;
                intervals.Add(new Interval(b, e));
            }
            return new FaceSection(intervals, references);
        }

        /// <summary>
        /// Returns the wall's width plus a fixed margin. Non-wall elements, or a failing Width
        /// read, give the margin alone, and Max keeps the result from ever falling below the
        /// margin.
        /// </summary>
        internal static double SourceReach(RoomGeometrySource source)
        {
            double width = 0.0;
            var wall = source.Element as Wall;
            if(wall != null)
                try { width = wall.Width; } catch { }
            return Math.Max(0.06561679790026247, width + 0.06561679790026247);
        }
    }

    internal sealed class FinishProfile
    {
        internal readonly double Offset;
        internal readonly long SourceId;
        internal readonly List<Interval> Intervals;
        internal readonly object Tag;
        internal FinishProfile(double offset, long sourceId, IEnumerable<Interval> intervals, object tag = null)
        { Offset = offset; SourceId = sourceId; Intervals = new List<Interval>(intervals); Tag = tag; }
    }

    internal sealed class FinishPlane
    {
        internal readonly double Offset;
        internal List<Interval> Intervals;
        internal double Coverage;
        internal bool Owned;
        internal readonly List<FinishProfile> Profiles = new List<FinishProfile>();
        internal FinishPlane(double offset) { Offset = offset; }
    }

    internal sealed class RoomViewFrame
    {
        internal readonly XYZ Right, Up;
        internal readonly double Elevation;
        internal RoomViewFrame(ViewPlan view)
        {
            // Both directions are normalized, so Uv yields distances in model units along each
            // axis.
            Right = view.RightDirection.Normalize();
            Up = view.UpDirection.Normalize();
            // Tilted directions are rejected because Xyz rebuilds points from the horizontal
            // components alone and supplies Z separately.
            if(Math.Abs(Right.Z) > 1e-6 || Math.Abs(Up.Z) > 1e-6)
                throw new ArgumentException("Only horizontal floor plans are supported in v0.1.");
            Elevation = view.GenLevel.ProjectElevation;
        }
        internal Point2 Uv(XYZ point)
        { return new Point2(point.DotProduct(Right), point.DotProduct(Up)); }
        /// <summary>
        /// Uv drops Z entirely and Xyz restores it from the given elevation, or from the level
        /// elevation if none is given. When Right and Up are perpendicular, Xyz(Uv(p), p.Z) returns
        /// p.
        /// </summary>
        internal XYZ Xyz(Point2 point, double? elevation = null)
        { XYZ p = Right.Multiply(point.X).Add(Up.Multiply(point.Y)); return new XYZ(p.X, p.Y, elevation ?? Elevation); }
        /// <summary>
        /// Maps a 2D direction to a model vector with no elevation applied.
        /// </summary>
        internal XYZ Vector(Point2 vector) { return Right.Multiply(vector.X).Add(Up.Multiply(vector.Y)); }
    }

    internal static class RoomRevitContext
    {
        /// <summary>
        /// Converts at 304.8 millimetres per foot.
        /// </summary>
        internal static double MillimetersToFeet(double value)
        { return value / 304.8; }

        internal static double FeetToMillimeters(double value)
        { return value * 304.8; }

        /// <summary>
        /// The cut plane's level can differ from the view's own level, so it is resolved from the
        /// view range. For example, a level at 10 ft with a cut offset of 4 ft gives 14 ft. The
        /// using block disposes the range object.
        /// </summary>
        internal static double CutElevation(Document document, ViewPlan view)
        {
            using(PlanViewRange range = view.GetViewRange())
            {
                var levelId = range.GetLevelId(PlanViewPlane.CutPlane);
                var level = document.GetElement(levelId) as Level;
                if(level == null) throw new ArgumentException("The plan cut-plane level could not be resolved.");
                return level.ProjectElevation + range.GetOffset(PlanViewPlane.CutPlane);
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure throws. An open transaction makes
        /// IsModifiable true, which is also rejected here.
        /// </summary>
        internal static ViewPlan ValidateView(Document document, View view)
        {
            if(document == null || document.IsFamilyDocument)
                throw new ArgumentException("Open a project document, not a family.");
            var plan = view as ViewPlan;
            if(plan == null || plan.ViewType != ViewType.FloorPlan)
                throw new ArgumentException("Choose a primary floor plan as the dimension target.");
            if(plan.IsTemplate || plan.GenLevel == null)
                throw new ArgumentException("A normal floor plan with an associated level is required.");
            if(document.IsReadOnly || document.IsModifiable)
                throw new ArgumentException("Finish the current edit command and use a writable project.");
            if(plan.IsTemporaryHideIsolateActive())
                throw new ArgumentException("Reset Temporary Hide/Isolate first. Hidden references can make dimensions invisible.");
            // A view with a valid primary view id is a dependent view, so it is refused.
            if(!plan.GetPrimaryViewId().Equals(ElementId.InvalidElementId))
                throw new ArgumentException("Use the primary floor plan in v0.1; dependent-view annotation ownership is not supported.");
            return plan;
        }

        /// <summary>
        /// Requires a positive area and the view's level. It also requires the two phase parameters
        /// to both be present, both store ElementIds and hold the same id.
        /// </summary>
        internal static bool RoomMatchesView(Room room, ViewPlan view)
        {
            if(room == null || view == null || view.GenLevel == null || room.Area <= 0.0 ||
                !room.LevelId.Equals(view.GenLevel.Id)) return false;
            Parameter roomView = room.get_Parameter(BuiltInParameter.ROOM_PHASE);
            Parameter viewRange = view.get_Parameter(BuiltInParameter.VIEW_PHASE);
            return roomView != null && viewRange != null &&
                roomView.StorageType == StorageType.ElementId &&
                viewRange.StorageType == StorageType.ElementId &&
                roomView.AsElementId().Equals(viewRange.AsElementId());
        }

        /// <summary>
        /// Keeps only primary, non-template floor plans that have a level. It sorts them
        /// case-insensitively by level name and then by view name, and finally by the ordinal id
        /// string so the order is deterministic.
        /// </summary>
        internal static List<ViewPlan> FloorPlanViews(Document document)
        {
            var result = new List<ViewPlan>();
            foreach(ViewPlan view in new FilteredElementCollector(document).OfClass(typeof(ViewPlan)))
            {
                if(view.ViewType != ViewType.FloorPlan || view.IsTemplate || view.GenLevel == null ||
                    !view.GetPrimaryViewId().Equals(ElementId.InvalidElementId)) continue;
                result.Add(view);
            }
            result.Sort(delegate(ViewPlan first, ViewPlan second)
            {
                int byLevel = StringComparer.OrdinalIgnoreCase.Compare(first.GenLevel.Name, second.GenLevel.Name);
                if(byLevel != 0) return byLevel;
                int byName = StringComparer.OrdinalIgnoreCase.Compare(first.Name, second.Name);
                if(byName != 0) return byName;
                return StringComparer.Ordinal.Compare(first.Id.ToString(), second.Id.ToString());
            });
            return result;
        }
    }

    /// <summary>
    /// Sides starts empty and is filled after construction. Every other field is set once by the
    /// constructor.
    /// </summary>
    internal sealed class RoomPhysicalPlan
    {
        internal readonly Room Room;
        internal readonly List<RoomSidePlan> Sides = new List<RoomSidePlan>();
        internal readonly List<List<PhysicalRoomEdge>> Loops;
        internal readonly List<List<Point2>> GuidePolygons;
        internal readonly int MissingOwnerSegments;
        internal readonly List<long> SourceIds;
        internal RoomPhysicalPlan(
            Room room, List<List<PhysicalRoomEdge>> loops, List<List<Point2>> guidePolygons,
            int missingOwnerSegments, List<long> sourceIds)
        {
            Room = room; Loops = loops; GuidePolygons = guidePolygons;
            MissingOwnerSegments = missingOwnerSegments; SourceIds = sourceIds;
        }
    }
}
