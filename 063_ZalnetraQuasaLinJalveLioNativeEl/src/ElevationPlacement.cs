/*
 * Creates new Revit tags from a batch of JSON placement records. All records share one
 * transaction, and each record runs in its own sub-transaction, so a failed record is rolled back
 * and logged as a note while the other records are kept. For each record the code resolves the
 * host and converts the 2D head and 3D anchor from view coordinates to model points. It then
 * creates the tag, regenerates the document, and checks the tag's projected bounds against the
 * proposed box and against rectangles already taken. Leader kinds get a vertical leader and a
 * re-check of the head position; other kinds get a re-check of their final bounds. Accepted tags
 * extend the covered-host set and the occupied list, so later records must avoid them.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace Zalnetra.QuasaLin.JalveLioNative.ElevationTags
{
    internal static class ElevationPlacement
    {
        /// <summary>
        /// Place calls this once per record. The exception is rethrown by the inner catch after
        /// that record's sub-transaction rolls back, and the outer catch then rolls back the whole
        /// batch. A null delegate means the batch cannot be cancelled.
        /// </summary>
        private static void Check(Func<bool> cancelled)
        {
            if (cancelled != null && cancelled())
            {
                throw new OperationCanceledException();
            }
        }

        /// <summary>
        /// A token that is missing or has fewer than two elements throws here; inside Place that
        /// turns into a note for the record.
        /// </summary>
        private static Point2 Point(JToken token)
        {
            return new Point2((double)token[0], (double)token[1]);
        }

        /// <summary>
        /// This reads x, y and a depth value z in the view frame, in the same order Project returns
        /// them.
        /// </summary>
        private static Point3 Point3(JToken token)
        {
            return new Point3((double)token[0], (double)token[1], (double)token[2]);
        }

        /// <summary>
        /// Reads left, bottom, right, top, the same order Array writes. For example, [0,0,2,1] is a
        /// rectangle 2 wide and 1 tall.
        /// </summary>
        private static Rect2 Rect(JToken token)
        {
            return new Rect2((double)token[0], (double)token[1], (double)token[2], (double)token[3]);
        }

        private static JArray Array(Rect2 rect)
        {
            return new JArray(rect.Left, rect.Bottom, rect.Right, rect.Top);
        }

        /// <summary>
        /// Each edge is compared on its own. With a tolerance of 0.01, an actual left of 1.005
        /// against a proposed 1.0 passes, but 1.02 fails. The actual rectangle must also pass
        /// ElevationLayout.GoodRect.
        /// </summary>
        private static bool Matches(Rect2 actual, Rect2 proposed, double tolerance)
        {
            return ElevationLayout.GoodRect(actual)
                && Math.Abs(actual.Left - proposed.Left) <= tolerance
                && Math.Abs(actual.Bottom - proposed.Bottom) <= tolerance
                && Math.Abs(actual.Right - proposed.Right) <= tolerance
                && Math.Abs(actual.Top - proposed.Top) <= tolerance;
        }

        /// <summary>
        /// Wall tags take a leader only when config.WallLeader is set; skirting, ceiling and
        /// lighting always take one. Any other kind, room included, is placed without a leader.
        /// </summary>
        private static bool IsLeaderKind(string kind, ElevationConfig config)
        {
            return (kind == "wall" && config.WallLeader) || kind == "skirting"
                || kind == "ceiling" || kind == "lighting";
        }

        /// <summary>
        /// Anything that is not a four-element array, including a missing key, counts as having no
        /// leader box. The leader collision check is then skipped and the record does not fail.
        /// </summary>
        private static bool GoodOptionalRect(JToken value)
        {
            JArray items = value as JArray;
            if (items == null || items.Count != 4)
            {
                return false;
            }
            return ElevationLayout.GoodRect(Rect(value));
        }

        internal static ElevationPlacementResult Place(Document document,
            View view, ElevationConfig config, ElevationProjection projection,
            ElevationSceneState state, JArray placements, Func<bool> cancelled,
            List<ElevationNote> notes)
        {
            var result = new ElevationPlacementResult();
            // This outer transaction collects every committed sub-transaction. When nothing was
            // created, it is rolled back so the document is left unchanged.
            using (Transaction transaction = new Transaction(document, "ZENTANOR Elevation Tags"))
            {
                if (transaction.Start() != TransactionStatus.Started)
                {
                    throw new InvalidOperationException("Could not start tag placement.");
                }
                try
                {
                    // Hosts already tagged in the view, plus those in state.Covered, are skipped.
                    // The set grows as tags are placed, so a repeated host id later in the batch
                    // is skipped too.
                    HashSet<long> covered = ElevationCoverage.Collect(
                        document, view);
                    covered.UnionWith(state.Covered);
                    // A new list is built here, so the rectangles added during placement do not go
                    // into state.FixedObstacles.
                    List<Rect2> occupied = new List<Rect2>(state.FixedObstacles);
                    // Clearance is scaled by the view scale and then converted from millimetres to
                    // feet. For example, a clearance of 2 at scale 100 gives 200 mm, about 0.656
                    // ft.
                    double minimum = config.Clearance * view.Scale * ElevationRevit.FeetPerMillimeter;
                    foreach (JObject item in placements)
                    {
                        // This throw sits outside the per-record try, so it aborts the whole batch
                        // and the outer catch rolls back any tags already placed. A missing key
                        // reads as null, which is not greater than 0, so such records pass this
                        // check.
                        if ((long?)item["existing_tag_id"] > 0)
                        {
                            throw new InvalidOperationException(
                                "The engine attempted to change an existing tag. No new tags kept.");
                        }
                        Check(cancelled);
                        long id = (long)item["id"];
                        string kind = (string)item["kind"];
                        if (covered.Contains(id))
                        {
                            continue;
                        }
                        using (SubTransaction sub = new SubTransaction(document))
                        {
                            sub.Start();
                            try
                            {
                                // A deleted host, a host whose kind no longer matches, and a kind
                                // with no configured tag type all fail the record with the same
                                // message.
                                Element host = document.GetElement(ElevationRevit.ElementId(id));
                                if (host == null || ElevationTagApi.Kind(host) != kind
                                    || !config.Types.ContainsKey(kind))
                                {
                                    throw new InvalidOperationException(
                                        "Host element is no longer available.");
                                }
                                Point2 head = Point(item["head"]);
                                // The head is lifted to ZMax, the largest depth in the view range.
                                XYZ point = projection.Unproject(head.X, head.Y,
                                    projection.ZMax);
                                // Room tags are instead placed at the point
                                // ElevationRooms.InsideOnRay returns for the head's x and y. A
                                // room id missing from state.Rooms throws here and becomes a note.
                                if (kind == "room")
                                {
                                    ElevationRoomContext context = state.Rooms[id];
                                    point = ElevationRooms.InsideOnRay(context.Room,
                                        context.Solid, projection, head.X, head.Y);
                                }
                                // The anchor keeps its own depth. It is only used as the target of
                                // a leader.
                                Point3 anchor3 = Point3(item["anchor"]);
                                XYZ anchor = projection.Unproject(anchor3.X, anchor3.Y,
                                    anchor3.Z);
                                Element tag = ElevationTagApi.CreatePlain(document,
                                    view, config.Types[kind], host, point);
                                // Regenerate runs before text or bounds are read, so that both
                                // measurements come from the newly created tag.
                                document.Regenerate();
                                // The text is kept so it can be compared after the leader or
                                // orientation step, which must not change it.
                                string text = ElevationTagApi.RequireText(document, tag,
                                    host, kind);
                                BoundingBoxXYZ actualBox = tag.get_BoundingBox(view);
                                if (actualBox == null)
                                {
                                    throw new InvalidOperationException(
                                        "Created tag has no measurable bounds.");
                                }
                                Rect2 actual = projection.Rectangle(actualBox);
                                Rect2 proposed = Rect(item["box"]);
                                // The tolerance is the larger of 0.02 mm scaled by the view and 1%
                                // of the sampling step. For example, at scale 100 with Sampling 5:
                                // 2 mm against 0.05 mm, so 2 mm, about 0.0066 ft.
                                double tolerance = Math.Max(0.02 * view.Scale
                                    * ElevationRevit.FeetPerMillimeter,
                                    0.01 * config.Sampling * ElevationRevit.FeetPerMillimeter);
                                if (!Matches(actual, proposed, tolerance))
                                {
                                    throw new InvalidOperationException(
                                        "Actual tag body differs from measured layout.");
                                }
                                // The measured body must keep the minimum clearance from fixed
                                // obstacles and from every tag placed earlier in this batch.
                                if (!ElevationLayout.FreeOf(actual, occupied, minimum))
                                {
                                    throw new InvalidOperationException(
                                        "No collision-free tag position remains.");
                                }
                                if (IsLeaderKind(kind, config))
                                {
                                    if (GoodOptionalRect(item["leader_box"])
                                        && !ElevationLayout.FreeOf(Rect(item["leader_box"]),
                                            occupied, minimum))
                                    {
                                        throw new InvalidOperationException(
                                            "Leader would cross another tag.");
                                    }
                                    // Only an IndependentTag can be given the vertical leader; any
                                    // other tag element fails the record.
                                    IndependentTag independent = tag as IndependentTag;
                                    if (independent == null)
                                    {
                                        throw new InvalidOperationException(
                                            "The chosen tag does not support a leader.");
                                    }
                                    ElevationTagApi.SetVerticalLeader(document,
                                        independent, projection, anchor, head.Y, actual);
                                    // After the leader is set, the head is projected back and
                                    // compared with the planned head. The limit is 0.002 mm
                                    // scaled, but never below 1e-6 ft; at scale 50 that is 0.1 mm,
                                    // about 0.00033 ft.
                                    Point3 headCheck = projection.Project(independent.TagHeadPosition);
                                    double headTolerance = Math.Max(0.000001,
                                        0.002 * view.Scale * ElevationRevit.FeetPerMillimeter);
                                    if (Math.Abs(headCheck.X - head.X) > headTolerance
                                        || Math.Abs(headCheck.Y - head.Y) > headTolerance)
                                    {
                                        throw new InvalidOperationException(
                                            "Leader correction moved the label out of its safe layout.");
                                    }
                                }
                                else if (kind == "wall")
                                {
                                    // Non-leader wall tags are cast directly. If the element is
                                    // not an IndependentTag, the cast throws and the record
                                    // becomes a note.
                                    ElevationTagApi.EnsureHorizontal((IndependentTag)tag,
                                        document);
                                }
                                // The text is read again after the leader or orientation step and
                                // must equal the text read right after creation.
                                if (ElevationTagApi.RequireText(document, tag, host, kind)
                                    != text)
                                {
                                    throw new InvalidOperationException(
                                        "Tag text changed during placement.");
                                }
                                // Non-leader tags are measured again after the horizontal step.
                                // Missing bounds become a default Rect2, which then goes through
                                // Matches and FreeOf like any other rectangle. Leader tags keep
                                // the body measured before the leader was set.
                                if (!IsLeaderKind(kind, config))
                                {
                                    BoundingBoxXYZ confirmed = tag.get_BoundingBox(view);
                                    Rect2 finalBox = confirmed == null
                                        ? new Rect2() : projection.Rectangle(confirmed);
                                    if (!Matches(finalBox, proposed, tolerance)
                                        || !ElevationLayout.FreeOf(finalBox, occupied, minimum))
                                    {
                                        throw new InvalidOperationException(
                                            "Final tag bounds do not fit the collision-free layout.");
                                    }
                                    actual = finalBox;
                                }
                                // The id is taken before the commit, and the result entry uses it.
                                ElementId tagId = tag.Id;
                                if (sub.Commit() != TransactionStatus.Committed)
                                {
                                    throw new InvalidOperationException(
                                        "Tag placement could not be committed.");
                                }
                                // Covered and occupied change only after the commit succeeds, so a
                                // rolled-back record never blocks later records.
                                covered.Add(id);
                                occupied.Add(actual);
                                if (IsLeaderKind(kind, config)
                                    && GoodOptionalRect(item["leader_box"]))
                                {
                                    occupied.Add(Rect(item["leader_box"]));
                                }
                                // A record with no patch is reported with patch 0.
                                result.Created.Add(new JObject {
                                    { "tag_id", ElevationRevit.Id(tagId) },
                                    { "host_id", id },
                                    { "kind", kind },
                                    { "patch", item["patch"] == null ? 0
                                        : (int)item["patch"] }
                                });
                            }
                            catch (OperationCanceledException)
                            {
                                // A rollback is attempted only while the sub-transaction is still
                                // started, so a sub-transaction that has already ended is not
                                // touched.
                                if (sub.GetStatus() == TransactionStatus.Started)
                                {
                                    sub.RollBack();
                                }
                                throw;
                            }
                            catch (Exception exception)
                            {
                                if (sub.GetStatus() == TransactionStatus.Started)
                                {
                                    sub.RollBack();
                                }
                                // Any other failure is recorded with a "Placement: " prefix and
                                // the loop moves on to the next record.
                                notes.Add(new ElevationNote {
                                    Id = id, Reason = "Placement: " + exception.Message
                                });
                            }
                        }
                    }
                    // The outer commit runs only when something changed. A failed commit throws,
                    // and the catch below then rolls back if the transaction is still started.
                    if (result.Created.Count > 0 || result.MovedRooms.Count > 0)
                    {
                        if (transaction.Commit() != TransactionStatus.Committed)
                        {
                            throw new InvalidOperationException(
                                "Revit did not commit the tag transaction.");
                        }
                    }
                    else
                    {
                        transaction.RollBack();
                    }
                    return result;
                }
                catch
                {
                    if (transaction.GetStatus() == TransactionStatus.Started)
                    {
                        transaction.RollBack();
                    }
                    // The lists are emptied on any failure, so the result object holds no entries
                    // for tags that were rolled back.
                    result.MovedRooms.Clear();
                    result.Created.Clear();
                    throw;
                }
            }
        }
    }
}
