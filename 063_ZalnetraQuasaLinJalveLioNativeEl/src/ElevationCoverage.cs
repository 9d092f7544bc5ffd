/*
 * Collects the ids of elements already tagged in a view, so the caller can tell which hosts
 * already have a tag. It visits every non-type element owned by the view. A room tag adds its room
 * id through ElevationRooms.LocalTagRoomId, and an independent tag adds each positive local host
 * id that LocalIds returns. Room tags on links and orphaned room tags are skipped. An unreadable
 * host identity throws instead of returning a partial set.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Zalnetra.QuasaLin.JalveLioNative.ElevationTags {
    internal static class ElevationCoverage {
        internal static HashSet<long> Collect(Document document, View view) {
            var covered = new HashSet<long>();
            foreach (Element element in new FilteredElementCollector(document).OwnedByView(view.Id)
                .WhereElementIsNotElementType()) {
                if (element is RoomTag roomTag) {
                    // Room tags on a link, and orphaned ones, add nothing to the set.
                    if (roomTag.IsTaggingLink || roomTag.IsOrphaned) continue;
                    long tagRoomId = ElevationRooms.LocalTagRoomId(roomTag);
                    // A room id of zero or below throws instead of being skipped, so the returned
                    // set never silently lacks a room that is actually tagged.
                    if (tagRoomId <= 0) throw new InvalidOperationException(
                        "Existing Room Tag host identity is unavailable. No new tags created.");
                    covered.Add(tagRoomId);
                    continue;
                }
                if (!(element is IndependentTag tag)) continue;
                // Host ids of zero or below from independent tags are dropped quietly, unlike the
                // room-tag path above.
                foreach (long id in LocalIds(tag)) if (id > 0) covered.Add(id);
            }
            return covered;
        }
        internal static List<long> LocalIds(IndependentTag tag) {
            var ids = new List<long>();
            try {
                // Reflection picks whichever host API exists at runtime: the parameterless plural
                // method if present, otherwise the single-id property.
                System.Reflection.MethodInfo plural = tag.GetType()
                    .GetMethod("GetTaggedLocalElementIds", Type.EmptyTypes);
                if (plural != null) {
                    var list = plural.Invoke(tag, null) as System.Collections.IEnumerable;
                    if (list == null) throw new InvalidOperationException("Tag host list unavailable.");
                    foreach (object value in list) {
                        var id = value as ElementId;
                        if (id == null) throw new InvalidOperationException(
                            "Tag host identity has an unexpected type.");
                        ids.Add(ElevationRevit.Id(id));
                    }
                    return ids;
                }
                System.Reflection.PropertyInfo old = tag.GetType()
                    .GetProperty("TaggedLocalElementId");
                if (old == null) throw new InvalidOperationException("Tag host API unavailable.");
                var single = old.GetValue(tag, null) as ElementId;
                if (single == null) throw new InvalidOperationException("Tag host identity unavailable.");
                ids.Add(ElevationRevit.Id(single));
            } catch (Exception e) {
                throw new InvalidOperationException(
                    "Could not establish existing tag coverage. No new tags created.", e);
            }
            return ids;
        }
    }
}
