/*
 * Gathers what an elevation view shows, sorts it, and packs it into a JSON scene stored on an
 * ElevationSceneState. One pass over the view's visible elements sorts them into existing tags,
 * room tags, filled-region masks, annotation obstacles and model candidates. Rooms and nested
 * family instances then adjust the target set, and existing tags are grouped by the host they
 * point to. Tag sizes are measured inside a transaction that is always rolled back, and existing
 * tags become fixed obstacles. If any step throws, the room solids gathered so far are disposed
 * before the exception propagates.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Newtonsoft.Json.Linq;

namespace Zalnetra.QuasaLin.JalveLioNative.ElevationTags
{
    internal static class ElevationScene
    {
        /// <summary>
        /// Candidate cap checked only after the full scan; the error text repeats this value, so
        /// change both together.
        /// </summary>
        const int MaximumElements = 10000;
        /// <summary>
        /// A null delegate means the run is never cancelled; the OperationCanceledException thrown
        /// here is rethrown by the per-target catch rather than turned into a note.
        /// </summary>
        static void Check(Func<bool> cancelled)
        {
            if (cancelled != null && cancelled()) throw new OperationCanceledException();
        }
        static JArray Point(Point2 point)
        {
            return new JArray(point.X, point.Y);
        }
        static JArray Point(Point3 point)
        {
            return new JArray(point.X, point.Y, point.Z);
        }
        /// <summary>
        /// Order is left, bottom, right, top, matching how the scene's bounds and obstacles are
        /// read back.
        /// </summary>
        static JArray Rect(Rect2 rect)
        {
            return new JArray(rect.Left, rect.Bottom, rect.Right, rect.Top);
        }
        /// <summary>
        /// Keeps only the first two entries of each point array, so any third coordinate is
        /// dropped; an empty loop still yields an empty array.
        /// </summary>
        static JArray Loops(IEnumerable<List<double[]>> loops)
        {
            JArray result = new JArray();
            foreach (List<double[]> loop in loops)
            {
                JArray output = new JArray();
                foreach (double[] point in loop) output.Add(new JArray(point[0], point[1]));
                result.Add(output);
            }
            return result;
        }
        internal static ElevationSceneState Collect(Document document, View view, ElevationConfig config, ElevationProjection projection, Func<bool> cancelled, List<ElevationNote> notes)
        {
            // Created before the try so the catch below can dispose room solids that were already
            // collected.
            ElevationSceneState state = new ElevationSceneState();
            try
            {
                // Covered ids are removed from the targets only later, after the nested remap, so
                // a covered parent still absorbs its nested children.
                state.Covered.UnionWith(ElevationCoverage.Collect(document, view));
                Dictionary<long, ElevationTargetContext> targetsById = new Dictionary<long, ElevationTargetContext>();
                List<IndependentTag> existingTags = new List<IndependentTag>();
                Dictionary<long, List<RoomTag>> existingRoomTagsByLocal = new Dictionary<long, List<RoomTag>>();
                List<Rect2> fixedObstacles = new List<Rect2>();
                JArray masks = new JArray();
                List<Element> visible = new List<Element>();
                // Copied into a list so the loop can index it and poll cancellation on a fixed
                // stride.
                FilteredElementCollector collector = new FilteredElementCollector(document, view.Id).WhereElementIsNotElementType();
                foreach (Element element in collector) visible.Add(element);
                for (int visitedIndex = 0; visitedIndex < visible.Count; visitedIndex++)
                {
                    // Polls at indexes 0, 100, 200 and so on, not on every element.
                    if ((visitedIndex % 100) == 0) Check(cancelled);
                    Element item = visible[visitedIndex];
                    // Hidden tags are dropped before any sorting, so they count neither as
                    // existing tags nor as obstacles; a tag is hidden by element, by a hideable
                    // hidden category, or by an active temporary hide/isolate.
                    if ((item is IndependentTag || item is RoomTag)
                        && (item.IsHidden(view) || (item.Category != null
                            && view.CanCategoryBeHidden(item.Category.Id)
                            && view.GetCategoryHidden(item.Category.Id))
                        || (view.IsTemporaryHideIsolateActive()
                            && !view.IsElementVisibleInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate, item.Id))))
                        continue;
                    RoomTag roomTag = item as RoomTag;
                    if (roomTag != null)
                    {
                        // Several room tags may share one room id; all are kept for the obstacle
                        // pass and for skipping rooms that are already tagged.
                        long roomId = ElevationRooms.LocalTagRoomId(roomTag);
                        List<RoomTag> forRoom;
                        if (!existingRoomTagsByLocal.TryGetValue(roomId, out forRoom))
                        {
                            forRoom = new List<RoomTag>();
                            existingRoomTagsByLocal[roomId] = forRoom;
                        }
                        forRoom.Add(roomTag);
                        continue;
                    }
                    IndependentTag tag = item as IndependentTag;
                    if (tag != null) { existingTags.Add(tag); continue; }
                    if (item is RevitLinkInstance) throw new InvalidOperationException("A linked model is visible. This build is host-model only.");
                    FilledRegion region = item as FilledRegion;
                    if (region != null)
                    {
                        // Each boundary loop of a filled region becomes a separate mask, and
                        // regions never become candidates; a read failure aborts the whole
                        // collection with the cause in the message.
                        try { foreach (List<double[]> loop in projection.Loops(region.GetBoundaries())) { JArray output = new JArray(); foreach (double[] point in loop) output.Add(new JArray(point[0], point[1])); masks.Add(output); } continue; }
                        catch (Exception ex) { throw new InvalidOperationException("Could not read a filled region: " + ex.Message); }
                    }
                    Category category = item.Category;
                    if (category == null) continue;
                    if (category.CategoryType == CategoryType.Annotation)
                    {
                        // Only text notes, spatial element tags and tag categories block
                        // placement; other annotations, and any whose box is null, are ignored.
                        if (item is TextNote || item is SpatialElementTag || category.IsTagCategory)
                        {
                            BoundingBoxXYZ annotationBox = item.get_BoundingBox(view);
                            if (annotationBox != null) fixedObstacles.Add(projection.Rectangle(annotationBox));
                        }
                        continue;
                    }
                    if (category.CategoryType != CategoryType.Model) continue;
                    // Rooms and other spatial elements are skipped here because rooms arrive
                    // through ElevationRooms.Collect instead.
                    if (item is SpatialElement) continue;
                    BoundingBoxXYZ box = item.get_BoundingBox(view);
                    // A wall with no view-specific box falls back to its model box before the crop
                    // test.
                    if (box == null && item is Wall) box = item.get_BoundingBox(null);
                    if (!projection.Intersects(box)) continue;
                    // Every intersecting model element counts toward the cap and the nested remap,
                    // even when its kind is not configured as a target.
                    state.Candidates.Add(item);
                    string kind = ElevationTagApi.Kind(item);
                    if (kind != null && config.Types.ContainsKey(kind))
                        targetsById[ElevationRevit.Id(item.Id)] = new ElevationTargetContext { Element = item, Kind = kind, Box = box };
                }
                if (state.Candidates.Count > MaximumElements) throw new InvalidOperationException("More than 10,000 model elements in the crop. Reduce the crop first.");
                // Rooms are also collected when only existing room tags exist, so state.Rooms is
                // filled even when no new room tags are wanted.
                if (config.Types.ContainsKey("room") || existingRoomTagsByLocal.Count > 0)
                {
                    Dictionary<long, ElevationRoomContext> rooms = ElevationRooms.Collect(document, view, projection,
                        delegate(int done, int total) { Check(cancelled); return false; }, notes);
                    foreach (KeyValuePair<long, ElevationRoomContext> entry in rooms)
                    {
                        state.Rooms[entry.Key] = entry.Value;
                        if (config.Types.ContainsKey("room"))
                            targetsById[entry.Key] = new ElevationTargetContext { Element = entry.Value.Room, Kind = "room", Box = entry.Value.Box, Seed = entry.Value.Seed };
                    }
                }
                if (targetsById.Count == 0 && state.Rooms.Count == 0) throw new InvalidOperationException("No supported taggable elements in this view.");
                // Snapshot taken before children are removed, so a target that is itself nested
                // still acts as a parent for its own children.
                HashSet<long> targetIds = new HashSet<long>(targetsById.Keys);
                foreach (Element item in state.Candidates)
                {
                    FamilyInstance nested = item as FamilyInstance;
                    if (nested == null) continue;
                    FamilyInstance parent = nested.SuperComponent as FamilyInstance;
                    // The whole SuperComponent chain is walked and each targeted ancestor
                    // overwrites the entry. For example, if A holds B, B holds C, and both A and B
                    // are targets, C maps first to B and then to A, and B also maps to A.
                    while (parent != null)
                    {
                        long parentId = ElevationRevit.Id(parent.Id);
                        if (targetIds.Contains(parentId))
                        {
                            long childId = ElevationRevit.Id(item.Id);
                            state.Remap[childId] = parentId;
                            targetsById.Remove(childId);
                        }
                        parent = parent.SuperComponent as FamilyInstance;
                    }
                }
                // Grouping uses remapped ids, so a tag on a nested child counts as tagging its
                // parent; the Contains check stops a tag that references two children of one
                // parent from being listed twice.
                Dictionary<long, List<IndependentTag>> tagsByHost = new Dictionary<long, List<IndependentTag>>();
                foreach (IndependentTag tag in existingTags)
                {
                    foreach (long taggedId in ElevationTagApi.TaggedIds(tag))
                    {
                        long hostId;
                        if (!state.Remap.TryGetValue(taggedId, out hostId)) hostId = taggedId;
                        List<IndependentTag> forHost;
                        if (!tagsByHost.TryGetValue(hostId, out forHost)) { forHost = new List<IndependentTag>(); tagsByHost[hostId] = forHost; }
                        if (!forHost.Contains(tag)) forHost.Add(tag);
                    }
                }
                foreach (long id in state.Covered) targetsById.Remove(id);
                JArray targets = new JArray();
                // MeasureOne works inside this transaction, and the finally block rolls it back,
                // so the measuring leaves the model unchanged.
                using (Transaction transaction = new Transaction(document, "ZENTANOR temporary tag measurement - rolled back"))
                {
                    if (transaction.Start() != TransactionStatus.Started) throw new InvalidOperationException("Could not start temporary tag measurement.");
                    try
                    {
                        // Sorting the ids makes the order of the targets array repeatable across
                        // runs.
                        List<long> targetIdSnapshot = new List<long>(targetsById.Keys); targetIdSnapshot.Sort();
                        foreach (long id in targetIdSnapshot)
                        {
                            Check(cancelled);
                            ElevationTargetContext target = targetsById[id];
                            List<RoomTag> existingRoomTags;
                            bool hasExistingRoomTags = target.Kind == "room" && existingRoomTagsByLocal.TryGetValue(id, out existingRoomTags) && existingRoomTags.Count > 0;
                            // A room that already has at least one visible room tag gets no new
                            // target and no measurement.
                            if (hasExistingRoomTags) continue;
                            List<Point3> boxPoints = projection.BoxPoints(target.Box, null);
                            double sumX = 0, sumY = 0;
                            foreach (Point3 point in boxPoints) { sumX += point.X; sumY += point.Y; }
                            // The sums are divided by a fixed 8, which gives the mean only when
                            // BoxPoints yields eight points; the mean is then clamped into the
                            // bounds, so with bounds from 0 to 10 a mean of 12 becomes 10.
                            double seedX = Math.Max(projection.Bounds.Left, Math.Min(projection.Bounds.Right, sumX / 8));
                            double seedY = Math.Max(projection.Bounds.Bottom, Math.Min(projection.Bounds.Top, sumY / 8));
                            // Rooms use the seed from their room context; other targets unproject
                            // the clamped mean at ZMax.
                            XYZ seed = target.Kind == "room" ? target.Seed : projection.Unproject(seedX, seedY, projection.ZMax);
                            try
                            {
                                // A failure for one target is recorded as a note and the loop
                                // moves on; only cancellation escapes.
                                ElevationMeasuredTag measurement = ElevationTagApi.MeasureOne(document, view, config.Types[target.Kind], target.Element, seed, projection);
                                JArray existingReferences = new JArray();
                                List<IndependentTag> forHost;
                                // Each existing tag gives one reference point. A tag with no
                                // leader uses the centre of its projected box. A free-end leader
                                // with exactly one reference uses the leader end. Anything else
                                // falls back to the tag head.
                                if (target.Kind != "room" && tagsByHost.TryGetValue(id, out forHost))
                                {
                                    foreach (IndependentTag tag in forHost)
                                    {
                                        bool handled = false;
                                        if (!tag.HasLeader)
                                        {
                                            BoundingBoxXYZ tagBox = tag.get_BoundingBox(view);
                                            if (tagBox != null)
                                            {
                                                Rect2 rect = projection.Rectangle(tagBox);
                                                existingReferences.Add(Point(new Point2((rect.Left + rect.Right) * 0.5, (rect.Bottom + rect.Top) * 0.5)));
                                                handled = true;
                                            }
                                        }
                                        else if (tag.LeaderEndCondition == LeaderEndCondition.Free)
                                        {
                                            List<Reference> references = ElevationTagApi.References(tag);
                                            if (references.Count == 1)
                                            {
                                                Point3 end = projection.Project(ElevationTagApi.LeaderEnd(tag, references[0]));
                                                existingReferences.Add(Point(new Point2(end.X, end.Y)));
                                                handled = true;
                                            }
                                        }
                                        if (!handled)
                                        {
                                            Point3 fallback = projection.Project(tag.TagHeadPosition);
                                            existingReferences.Add(Point(new Point2(fallback.X, fallback.Y)));
                                        }
                                    }
                                }
                                double above;
                                // A kind missing from Above gets 0. The value is scaled by the
                                // view scale and the same constant factor used for padding.
                                if (!config.Above.TryGetValue(target.Kind, out above)) above = 0;
                                // existing_count and existing_any are derived from the same
                                // reference list, so they always agree with the existing array.
                                targets.Add(new JObject(new JProperty("id", id), new JProperty("kind", target.Kind), new JProperty("wall_leader", target.Kind == "wall" && config.WallLeader), new JProperty("width", measurement.Width), new JProperty("height", measurement.Height), new JProperty("offset_x", measurement.OffsetX), new JProperty("offset_y", measurement.OffsetY), new JProperty("existing", existingReferences), new JProperty("existing_count", existingReferences.Count), new JProperty("existing_any", existingReferences.Count > 0), new JProperty("above", above * view.Scale * 0.0032808398950131233)));
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception ex) { notes.Add(new ElevationNote { Id = id, Reason = "Tag measurement: " + ex.Message }); }
                        }
                        // Room ids are sorted for a repeatable obstacle order. Because these
                        // throws happen inside the transaction, missing or invalid bounds abort
                        // the whole run after the rollback.
                        List<long> roomIds = new List<long>(existingRoomTagsByLocal.Keys); roomIds.Sort();
                        foreach (long roomId in roomIds)
                        {
                            foreach (RoomTag existing in existingRoomTagsByLocal[roomId])
                            {
                                Check(cancelled);
                                BoundingBoxXYZ existingBox = existing.get_BoundingBox(view);
                                if (existingBox == null) throw new InvalidOperationException("An existing Room Tag has no reliable bounds. No new tags created.");
                                Rect2 existingRect = projection.Rectangle(existingBox);
                                if (!ElevationLayout.GoodRect(existingRect)) throw new InvalidOperationException("Existing Room Tag bounds are invalid.");
                                fixedObstacles.Add(existingRect);
                            }
                        }
                        foreach (IndependentTag existing in existingTags)
                        {
                            Check(cancelled);
                            BoundingBoxXYZ existingBox = existing.get_BoundingBox(view);
                            if (existingBox == null) throw new InvalidOperationException("An existing tag has no reliable bounds. No new tags created.");
                            Rect2 existingRect = projection.Rectangle(existingBox);
                            if (!ElevationLayout.GoodRect(existingRect)) throw new InvalidOperationException("An existing tag has no reliable bounds. No new tags created.");
                            fixedObstacles.Add(existingRect);
                            // Each existing tag adds its own rectangle plus leader boxes padded by
                            // the clearance, which is scaled the same way as the scene padding.
                            fixedObstacles.AddRange(ElevationTagApi.LeaderBoxes(existing, projection, existingRect, config.Clearance * view.Scale * 0.0032808398950131233));
                        }
                    }
                    finally { if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack(); }
                }
                // Fixed obstacles combine the annotation boxes from the first scan with the
                // existing tags, room tags and leaders.
                state.FixedObstacles.AddRange(fixedObstacles);
                JArray obstacleOutput = new JArray();
                foreach (Rect2 rect in fixedObstacles) obstacleOutput.Add(Rect(rect));
                JArray crop = Loops(projection.Loops(view.GetCropRegionShapeManager().GetCropShape()));
                bool annotationCrop = false;
                // An absent parameter, or any error reading it, leaves the annotation-crop flag
                // false.
                try { Parameter annotation = view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE); annotationCrop = annotation != null && annotation.AsInteger() != 0; }
                catch (Exception) { }
                // step scales Sampling by the constant factor alone, while padding also multiplies
                // Clearance by the view scale.
                state.Scene = new JObject(new JProperty("bounds", Rect(projection.Bounds)), new JProperty("z_min", projection.ZMin), new JProperty("z_max", projection.ZMax), new JProperty("step", config.Sampling * 0.0032808398950131233), new JProperty("padding", config.Clearance * view.Scale * 0.0032808398950131233), new JProperty("crop", crop), new JProperty("masks", masks), new JProperty("obstacles", obstacleOutput), new JProperty("targets", targets), new JProperty("annotation_crop", annotationCrop), new JProperty("max_cells", 2000000));
                return state;
            }
            catch { foreach (ElevationRoomContext room in state.Rooms.Values) { if (room.Solid != null) room.Solid.Dispose(); } throw; }
        }
    }
}
