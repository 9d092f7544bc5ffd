/*
 * Gathers what a Revit view shows into a JSON scene that describes where new tags may go. Collect
 * walks the view's elements once and sorts them into room tags, independent tags, filled-region
 * masks, annotation obstacles and model candidates whose kind has a configured tag type. It then
 * adds room contexts, maps nested family instances onto a taggable parent, drops covered ids, and
 * measures each remaining target's tag inside a transaction that the finally block rolls back. The
 * returned state holds candidates, rooms, the remap, fixed obstacles and the scene; on any
 * exception, room solids already gathered are disposed before rethrowing.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Newtonsoft.Json.Linq;
namespace Zalnetra.QuasaLin.JalveLioNative.ElevationTags {
    internal static class ElevationScene {
        /// <summary>
        /// The cap is checked after the scan and counts only model candidates that intersect the
        /// projection, not tags or annotations.
        /// </summary>
        private const int MaximumElements = 10000;
        /// <summary>
        /// A null delegate means no cancellation; the thrown OperationCanceledException is rethrown
        /// past the per-target catch below.
        /// </summary>
        private static void Check(Func<bool> cancelled) { if (cancelled != null && cancelled()) throw new OperationCanceledException(); }
        private static JArray Point(Point2 point) { return new JArray(point.X, point.Y); }
        private static JArray Point(Point3 point) { return new JArray(point.X, point.Y, point.Z); }
        /// <summary>
        /// Order is left, bottom, right, top, matching the scene's bounds and obstacle arrays.
        /// </summary>
        private static JArray Rect(Rect2 rect) { return new JArray(rect.Left, rect.Bottom, rect.Right, rect.Top); }
        /// <summary>
        /// Only the first two coordinates of each vertex are written, so each loop becomes an array
        /// of [x, y] pairs.
        /// </summary>
        private static JArray Loops(IEnumerable<List<double[]>> loops) { JArray result = new JArray(); foreach (List<double[]> cutter in loops) { JArray part = new JArray(); foreach (double[] coordinate in cutter) part.Add(new JArray(coordinate[0], coordinate[1])); result.Add(part); } return result; }
        internal static ElevationSceneState Collect(Document document, View view, ElevationConfig config, ElevationProjection projection, Func<bool> cancelled, List<ElevationNote> notes) {
            ElevationSceneState result = new ElevationSceneState();
            try {
                // Covered ids are removed from the targets only later, after nested instances have
                // been remapped.
                result.Covered.UnionWith(ElevationCoverage.Collect(document, view));
                Dictionary<long, ElevationTargetContext> contexts = new Dictionary<long, ElevationTargetContext>(); List<IndependentTag> labels = new List<IndependentTag>(); Dictionary<long, List<RoomTag>> roomTags = new Dictionary<long, List<RoomTag>>(); List<Rect2> obstacles = new List<Rect2>(); JArray masks = new JArray();
                // The collector is copied into a list so the loop can index it and check for
                // cancellation at fixed counts.
                List<Element> candidateSource = new List<Element>(); foreach (Element item in new FilteredElementCollector(document, view.Id).WhereElementIsNotElementType()) candidateSource.Add(item);
                for (int i = 0; i < candidateSource.Count; i++) {
                    // Checks at i = 0, 100, 200 and so on, not on every element.
                    if (i % 100 == 0) Check(cancelled);
                    Element element = candidateSource[i];
                    // Hidden tags are skipped here, so they become neither obstacles nor existing
                    // labels for a target.
                    if ((element is IndependentTag || element is RoomTag) && (element.IsHidden(view) || (element.Category != null && (view.CanCategoryBeHidden(element.Category.Id) && view.GetCategoryHidden(element.Category.Id))))) continue;
                    if ((element is IndependentTag || element is RoomTag) && view.IsTemporaryHideIsolateActive() && !view.IsElementVisibleInTemporaryViewMode(Autodesk.Revit.DB.TemporaryViewMode.TemporaryHideIsolate, element.Id)) continue;
                    // Room tags are grouped by the room id that ElevationRooms.LocalTagRoomId
                    // returns; a room with a tag in this list gets no new measured target.
                    RoomTag roomTag = element as RoomTag; if (roomTag != null) { long owner = ElevationRooms.LocalTagRoomId(roomTag); List<RoomTag> list; if (!roomTags.TryGetValue(owner, out list)) { list = new List<RoomTag>(); roomTags[owner] = list; } list.Add(roomTag); continue; }
                    IndependentTag label = element as IndependentTag; if (label != null) { labels.Add(label); continue; }
                    if (element is RevitLinkInstance) throw new InvalidOperationException("A linked model is visible. This build is host-model only.");
                    // Each boundary loop of a filled region becomes one mask; any failure is
                    // rethrown with the region error message.
                    FilledRegion region = element as FilledRegion; if (region != null) { try { foreach (List<double[]> loop in projection.Loops(region.GetBoundaries())) { JArray part = new JArray(); foreach (double[] coordinate in loop) part.Add(new JArray(coordinate[0], coordinate[1])); masks.Add(part); } continue; } catch (Exception exception) { throw new InvalidOperationException("Could not read a filled region: " + exception.Message); } }
                    Category category = element.Category; if (category == null) continue;
                    // Among annotations, only text notes, spatial element tags and tag categories
                    // become obstacles, using their bounds in this view.
                    if (category.CategoryType == CategoryType.Annotation) { if (element is TextNote || element is SpatialElementTag || category.IsTagCategory) { BoundingBoxXYZ screenBox = element.get_BoundingBox(view); if (screenBox != null) obstacles.Add(projection.Rectangle(screenBox)); } continue; }
                    // Rooms and other spatial elements are excluded here because ElevationRooms
                    // supplies them below.
                    if (category.CategoryType != CategoryType.Model || element is SpatialElement) continue;
                    BoundingBoxXYZ box = element.get_BoundingBox(view);
                    // Only walls fall back to their model bounding box when they have no box in
                    // the view.
                    if (box == null && element is Wall) box = element.get_BoundingBox(null);
                    // Every intersecting model element counts as a candidate, even one with no
                    // configured kind, so it still counts toward the cap and the nesting remap.
                    if (!projection.Intersects(box)) continue;
                    result.Candidates.Add(element);
                    string kind = ElevationTagApi.Kind(element);
                    if (kind == null || !config.Types.ContainsKey(kind)) continue;
                    contexts[ElevationRevit.Id(element.Id)] = new ElevationTargetContext { Element = element, Kind = kind, Box = box };
                }
                if (result.Candidates.Count > MaximumElements) throw new InvalidOperationException("More than 10,000 model elements in the crop. Reduce the crop first.");
                // Rooms are read when rooms are configured or room tags exist; the progress
                // callback only checks cancellation. Each room is kept in result.Rooms, but
                // becomes a target only when "room" is configured, replacing any context with the
                // same id.
                if (config.Types.ContainsKey("room") || roomTags.Count > 0) { Dictionary<long, ElevationRoomContext> rooms = ElevationRooms.Collect(document, view, projection, delegate(int done, int total) { Check(cancelled); return false; }, notes); foreach (KeyValuePair<long, ElevationRoomContext> pair in rooms) { result.Rooms[pair.Key] = pair.Value; if (config.Types.ContainsKey("room")) contexts[pair.Key] = new ElevationTargetContext { Element = pair.Value.Room, Kind = "room", Box = pair.Value.Box, Seed = pair.Value.Seed }; } }
                if (contexts.Count == 0 && result.Rooms.Count == 0) throw new InvalidOperationException("No supported taggable elements in this view.");
                // The id set is a snapshot taken before any removal, so the ancestor test is
                // unaffected by the removals in the loop.
                HashSet<long> targetIds = new HashSet<long>(contexts.Keys);
                // Climbing the SuperComponent chain, each targeted ancestor overwrites the remap,
                // so a child ends up mapped to its outermost targeted ancestor and is dropped as a
                // target.
                foreach (Element candidate in result.Candidates) { FamilyInstance hosted = candidate as FamilyInstance; if (hosted == null) continue; FamilyInstance parent = hosted.SuperComponent as FamilyInstance; while (parent != null) { long parentId = ElevationRevit.Id(parent.Id); if (targetIds.Contains(parentId)) { long childId = ElevationRevit.Id(candidate.Id); result.Remap[childId] = parentId; contexts.Remove(childId); } parent = parent.SuperComponent as FamilyInstance; } }
                Dictionary<long, List<IndependentTag>> labelsByOwner = new Dictionary<long, List<IndependentTag>>();
                // A tag on a nested child is credited to its remapped parent; Contains keeps a tag
                // that references several children from being listed twice.
                foreach (IndependentTag label in labels) foreach (long tagged in ElevationTagApi.TaggedIds(label)) { long owner; if (!result.Remap.TryGetValue(tagged, out owner)) owner = tagged; List<IndependentTag> list; if (!labelsByOwner.TryGetValue(owner, out list)) { list = new List<IndependentTag>(); labelsByOwner[owner] = list; } if (!list.Contains(label)) list.Add(label); }
                foreach (long id in result.Covered) contexts.Remove(id);
                JArray targets = new JArray();
                // Tag sizes are measured with real temporary tags, so the work runs in a
                // transaction that is never committed.
                using (Transaction transaction = new Transaction(document, "ZENTANOR temporary tag measurement - rolled back")) {
                    if (transaction.Start() != Autodesk.Revit.DB.TransactionStatus.Started) throw new InvalidOperationException("Could not start temporary tag measurement.");
                    try {
                        // Sorting the ids fixes the order of targets and notes in the output.
                        List<long> ids = new List<long>(contexts.Keys); ids.Sort();
                        foreach (long id in ids) {
                            Check(cancelled); ElevationTargetContext context = contexts[id]; List<RoomTag> ownedRoomTags; if (context.Kind == "room" && roomTags.TryGetValue(id, out ownedRoomTags) && ownedRoomTags.Count > 0) continue;
                            // The anchor is the mean of the box corners: the sum is divided by 8,
                            // then clamped into the projection bounds, so a corner sum x of 80
                            // gives 10 unless 10 lies outside the bounds.
                            var corners = projection.BoxPoints(context.Box, null); double anchorX = 0, anchorY = 0; foreach (Point3 p in corners) { anchorX += p.X; anchorY += p.Y; }
                            anchorX = Math.Max(projection.Bounds.Left, Math.Min(projection.Bounds.Right, anchorX / 8)); anchorY = Math.Max(projection.Bounds.Bottom, Math.Min(projection.Bounds.Top, anchorY / 8));
                            // Rooms anchor at their seed point; other elements are unprojected at
                            // the front plane ZMax.
                            XYZ anchor = context.Kind == "room" ? context.Seed : projection.Unproject(anchorX, anchorY, projection.ZMax);
                            try {
                                // A failure for one target becomes a note with its id, and the
                                // loop continues with the next id.
                                ElevationMeasuredTag measured = ElevationTagApi.MeasureOne(document, view, config.Types[context.Kind], context.Element, anchor, projection);
                                JArray leaders = new JArray();
                                List<IndependentTag> ownerLabels;
                                if (context.Kind != "room" && labelsByOwner.TryGetValue(id, out ownerLabels)) foreach (IndependentTag label in ownerLabels) {
                                    bool added = false;
                                    // An existing tag with no leader is recorded at the centre of
                                    // its projected bounds.
                                    if (!label.HasLeader) { BoundingBoxXYZ labelBox = label.get_BoundingBox(view); if (labelBox != null) { Rect2 labelRect = projection.Rectangle(labelBox); leaders.Add(Point(new Point2((labelRect.Left + labelRect.Right) * .5, (labelRect.Bottom + labelRect.Top) * .5))); added = true; } }
                                    else if (label.LeaderEndCondition == Autodesk.Revit.DB.LeaderEndCondition.Free) { IList<Reference> references = ElevationTagApi.References(label); if (references.Count == 1) { Point3 q = projection.Project(ElevationTagApi.LeaderEnd(label, references[0])); leaders.Add(Point(new Point2(q.X, q.Y))); added = true; } }
                                    // Tags with attached leaders, or free leaders with more or
                                    // fewer than one reference, fall back to the tag head
                                    // position.
                                    if (!added) { Point3 q = projection.Project(label.TagHeadPosition); leaders.Add(Point(new Point2(q.X, q.Y))); }
                                }
                                // Configured distances are treated as millimetres on paper and
                                // converted to model feet at the view scale: 5 mm at scale 100
                                // gives 500 / 304.8, about 1.64 ft.
                                double above; if (!config.Above.TryGetValue(context.Kind, out above)) above = 0;
                                targets.Add(new JObject(new JProperty("id", id), new JProperty("kind", context.Kind), new JProperty("wall_leader", context.Kind == "wall" && config.WallLeader),
                                    new JProperty("width", measured.Width), new JProperty("height", measured.Height), new JProperty("offset_x", measured.OffsetX), new JProperty("offset_y", measured.OffsetY),
                                    new JProperty("existing", leaders), new JProperty("existing_count", leaders.Count), new JProperty("existing_any", leaders.Count > 0), new JProperty("above", above * view.Scale / 304.8)));
                            } catch (OperationCanceledException) { throw; }
                            catch (Exception exception) { notes.Add(new ElevationNote { Id = id, Reason = "Tag measurement: " + exception.Message }); }
                        }
                        // Existing room tags become obstacles; one without usable bounds aborts
                        // the whole collection rather than risking overlap.
                        List<long> roomTagIds = new List<long>(roomTags.Keys); roomTagIds.Sort();
                        foreach (long id in roomTagIds) foreach (RoomTag roomTag in roomTags[id]) {
                            Check(cancelled);
                            BoundingBoxXYZ box = roomTag.get_BoundingBox(view);
                            if (box == null) throw new InvalidOperationException("An existing Room Tag has no reliable bounds. No new tags created.");
                            Rect2 rect = projection.Rectangle(box); if (!ElevationLayout.GoodRect(rect)) throw new InvalidOperationException("Existing Room Tag bounds are invalid."); obstacles.Add(rect);
                        }
                        // Existing independent tags add their own rectangle plus leader boxes
                        // padded by the clearance converted to model feet.
                        foreach (IndependentTag label in labels) { Check(cancelled); BoundingBoxXYZ box = label.get_BoundingBox(view); if (box == null) throw new InvalidOperationException("An existing tag has no reliable bounds. No new tags created."); Rect2 rect = projection.Rectangle(box); if (!ElevationLayout.GoodRect(rect)) throw new InvalidOperationException("An existing tag has no reliable bounds. No new tags created."); obstacles.Add(rect); obstacles.AddRange(ElevationTagApi.LeaderBoxes(label, projection, rect, config.Clearance * view.Scale / 304.8)); }
                    } finally { if (transaction.GetStatus() == Autodesk.Revit.DB.TransactionStatus.Started) transaction.RollBack(); }
                }
                result.FixedObstacles.AddRange(obstacles);
                JArray obstaclesJson = new JArray(); foreach (Rect2 rect in obstacles) obstaclesJson.Add(Rect(rect));
                // The crop shape is projected into the same 2D frame as bounds, masks and
                // obstacles.
                JArray crop = Loops(projection.Loops(view.GetCropRegionShapeManager().GetCropShape()));
                // The parameter is looked up by a numeric built-in id; if it is absent or the read
                // throws, annotation_crop stays false.
                bool annotationCrop = false; try { Parameter cropVisible = view.get_Parameter((BuiltInParameter)(-1005094)); annotationCrop = cropVisible != null && cropVisible.AsInteger() != 0; } catch (Exception) { }
                // Step converts the sampling value from millimetres to feet without the view
                // scale, while padding applies the scale like the clearance above.
                result.Scene = new JObject(new JProperty("bounds", Rect(projection.Bounds)), new JProperty("z_min", projection.ZMin), new JProperty("z_max", projection.ZMax), new JProperty("step", config.Sampling / 304.8),
                    new JProperty("padding", config.Clearance * view.Scale / 304.8), new JProperty("crop", crop), new JProperty("masks", masks), new JProperty("obstacles", obstaclesJson), new JProperty("targets", targets), new JProperty("annotation_crop", annotationCrop), new JProperty("max_cells", 2000000));
                return result;
            } catch { foreach (ElevationRoomContext context in result.Rooms.Values) if (context.Solid != null) context.Solid.Dispose(); throw; }
        }
    }
}
