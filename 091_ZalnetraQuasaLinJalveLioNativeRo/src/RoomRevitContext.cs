/*
 * Checks that a document and floor plan are fit for room dimensioning, finds a plan's top clip
 * elevation, tests whether a room belongs to a plan's level, and lists the qualifying floor plans
 * in a stable order. ValidateView and FloorPlanViews apply the same floor-plan filter
 * (non-template, has a level, not dependent). RoomPhysicalPlan bundles one room with its boundary
 * loops, guide polygons and source ids.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions
{
    internal static class RoomRevitContext
    {
        /// <summary>
        /// Revit stores lengths in feet, and one foot is 304.8 mm, so 3048 mm becomes 10 ft.
        /// </summary>
        internal static double MillimetersToFeet(double value) { return value / 304.8; }
        internal static double FeetToMillimeters(double value) { return value * 304.8; }

        internal static double CutElevation(Document document, ViewPlan view)
        {
            // PlanViewRange is disposable, and the using block releases it once the elevation is
            // read.
            using (PlanViewRange range = view.GetViewRange())
            {
                Level level = document.GetElement(range.GetLevelId(PlanViewPlane.TopClipPlane)) as Level;
                if (level == null) { throw new ArgumentException("The plan cut-plane level could not be resolved."); }
                // Adds the top clip plane's offset to its level's elevation: a level at 10 ft with
                // a 4 ft offset gives 14 ft.
                return level.ProjectElevation + range.GetOffset(PlanViewPlane.TopClipPlane);
            }
        }

        internal static ViewPlan ValidateView(Document document, View view)
        {
            if (document == null || document.IsFamilyDocument) { throw new ArgumentException("Open a project document, not a family."); }
            ViewPlan plan = view as ViewPlan;
            if (plan == null || plan.ViewType != ViewType.FloorPlan) { throw new ArgumentException("Choose a primary floor plan as the dimension target."); }
            if (plan.IsTemplate || plan.GenLevel == null) { throw new ArgumentException("A normal floor plan with an associated level is required."); }
            // IsModifiable is true while a transaction is open, so this requires that no edit is
            // in progress.
            if (document.IsReadOnly || document.IsModifiable) { throw new ArgumentException("Finish the current edit command and use a writable project."); }
            if (plan.IsTemporaryHideIsolateActive()) { throw new ArgumentException("Reset Temporary Hide/Isolate first. Hidden references can make dimensions invisible."); }
            // An invalid primary view id means the plan is not a dependent view.
            if (!plan.GetPrimaryViewId().Equals(ElementId.InvalidElementId))
            {
                throw new ArgumentException("Use the primary floor plan in v0.1; dependent-view annotation ownership is not supported.");
            }
            return plan;
        }

        internal static bool RoomMatchesView(Room room, ViewPlan view)
        {
            // Rooms with zero or negative area are rejected before any level comparison.
            if (room == null || view == null || view.GenLevel == null || room.Area <= 0.0 || !room.LevelId.Equals(view.GenLevel.Id))
            {
                return false;
            }
            // Confirms the level match a second time through the room's and the view's level
            // parameters, and both must store element ids.
            Parameter parameter = room.get_Parameter(BuiltInParameter.ROOM_LEVEL_ID);
            Parameter level = view.get_Parameter(BuiltInParameter.PLAN_VIEW_LEVEL_ID);
            return parameter != null && level != null && parameter.StorageType == StorageType.ElementId
                && level.StorageType == StorageType.ElementId && parameter.AsElementId().Equals(level.AsElementId());
        }

        internal static List<ViewPlan> FloorPlanViews(Document document)
        {
            List<ViewPlan> results = new List<ViewPlan>();
            foreach (ViewPlan view in new FilteredElementCollector(document).OfClass(typeof(ViewPlan)))
            {
                if (view.ViewType == ViewType.FloorPlan && !view.IsTemplate && view.GenLevel != null
                    && view.GetPrimaryViewId().Equals(ElementId.InvalidElementId))
                {
                    results.Add(view);
                }
            }
            // Orders by level name, then view name (both case-insensitive), then by id text. The
            // id text is compared ordinally, so "10" sorts before "9", but the order is still
            // repeatable.
            results.Sort((first, second) =>
            {
                int level = StringComparer.OrdinalIgnoreCase.Compare(first.GenLevel.Name, second.GenLevel.Name);
                if (level != 0) { return level; }
                int name = StringComparer.OrdinalIgnoreCase.Compare(first.Name, second.Name);
                return name != 0 ? name : StringComparer.Ordinal.Compare(first.Id.ToString(), second.Id.ToString());
            });
            return results;
        }
    }

    /// <summary>
    /// Sides is the only list created here and starts empty. The other lists are kept by reference
    /// exactly as passed.
    /// </summary>
    internal sealed class RoomPhysicalPlan
    {
        internal readonly Room Room;
        internal readonly List<RoomSidePlan> Sides = new List<RoomSidePlan>();
        internal readonly List<List<PhysicalRoomEdge>> Loops;
        internal readonly List<List<Point2>> GuidePolygons;
        internal readonly int MissingOwnerSegments;
        internal readonly List<long> SourceIds;
        internal RoomPhysicalPlan(Room room, List<List<PhysicalRoomEdge>> loops, List<List<Point2>> guidePolygons,
            int missingOwnerSegments, List<long> sourceIds)
        {
            Room = room; Loops = loops; GuidePolygons = guidePolygons; MissingOwnerSegments = missingOwnerSegments; SourceIds = sourceIds;
        }
    }
}
