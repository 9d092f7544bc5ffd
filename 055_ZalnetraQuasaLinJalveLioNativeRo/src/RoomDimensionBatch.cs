/*
 * Runs a room-dimensioning batch in two phases: it first analyzes each selected room into a plan
 * without touching the model, then, only when asked to create, builds dimensions for the planned
 * rooms inside one Revit transaction group. Each room gets one RoomBatchRecord in the shared
 * result, and its status string moves from analyzed to created, failed, skipped, cancelled or
 * rolled_back as the run proceeds. The optional progress callback is polled before every step, and
 * a true return stops the run; during creation, stopping also undoes the whole group. The same
 * records later feed the report window and the report files.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.Exceptions;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions
{
    internal static class RoomDimensionBatch
    {
        /// <summary>
        /// Returns the filled result, or one marked Cancelled when progress returns true; with
        /// create false the model is never opened for changes. Validation errors and regeneration
        /// failures are thrown, while other per-room errors become failed records and do not stop
        /// the batch.
        /// </summary>
        internal static RoomBatchResult Run(Document document,
            ViewPlan view,
            IEnumerable<Room> selectedRooms,
            DimensionType dimensionType,
            RoomDimensionSettings settings,
            bool create,
            bool replace,
            Func<string, int, int, bool> progress)
        {
            RoomRevitContext.ValidateView(document, view);
            if (selectedRooms == null) throw new System.ArgumentNullException("selectedRooms");
            // A null type and any non-linear style are both refused, before any planning or
            // collection work starts.
            if (dimensionType == null ||
                dimensionType.StyleType != DimensionStyleType.Linear)
            {
                throw new RoomUnsupportedException(
                    "Select a linear dimension type.");
            }

            RoomPlanner planner = new RoomPlanner(document, view);
            // Existing tool dimensions in this view, keyed by room UniqueId; later lookups use
            // that key both to decide skips and to hand the old dimensions to creation.
            Dictionary<string, List<ElementId>> ownership =
                RoomDimensionOwnership.ExistingByRoom(document, view);
            RoomBatchResult result = new RoomBatchResult();
            HashSet<string> processed =
                new HashSet<string>(StringComparer.Ordinal);
            // Removes nulls and duplicates by UniqueId with ordinal comparison while keeping
            // first-seen order, so a room picked twice is planned once and gets a single record.
            List<Room> rooms = new List<Room>();
            foreach (Room candidate in selectedRooms)
            {
                if (candidate != null && processed.Add(candidate.UniqueId))
                    rooms.Add(candidate);
            }

            for (int index = 0; index < rooms.Count; index++)
            {
                // Cancelling during analysis just returns the records gathered so far; no
                // transaction has been opened yet, so there is nothing to undo.
                if (progress != null &&
                    progress("Analyze room geometry", index, rooms.Count))
                {
                    result.Cancelled = true;
                    return result;
                }

                Room room = rooms[index];
                // The record is added before any check so that every room reached gets a report
                // row, including those that then fail or are skipped.
                RoomBatchRecord record = new RoomBatchRecord(room);
                result.Records.Add(record);
                if (!RoomRevitContext.RoomMatchesView(room, view))
                {
                    record.Status = "failed";
                    record.Message =
                        "Room level or phase does not match the target plan.";
                    continue;
                }
                List<ElementId> existing;
                // In skip mode, a room that already has at least one tool dimension is left alone;
                // in replace mode it is planned again and its old dimensions are passed to
                // creation.
                if (!replace && ownership.TryGetValue(room.UniqueId, out existing) &&
                    existing.Count > 0)
                {
                    record.Status = "skipped";
                    record.Message = "Existing tool dimensions were retained.";
                    continue;
                }

                try
                {
                    // A planner exception fails only this room, and its Plan stays null, which
                    // later keeps it out of the creation phase.
                    record.Plan = planner.Plan(room);
                    record.Status = "analyzed";
                    record.Message =
                        "Physical geometry and candidate references analyzed; " +
                        "native dimensions are not verified yet.";
                }
                catch (Exception exception)
                {
                    record.Status = "failed";
                    record.Message = exception.Message;
                }
            }

            // A last call with completed equal to total lets the progress display reach its end
            // and gives one more chance to cancel before any model change.
            if (progress != null && progress(
                    "Analyze room geometry", rooms.Count, rooms.Count))
            {
                result.Cancelled = true;
                return result;
            }
            if (!create) return result;

            // Only records with a plan, meaning status analyzed, are created; failed and skipped
            // rooms never reach the transaction group.
            List<RoomBatchRecord> creatable = result.Records.FindAll(
                delegate(RoomBatchRecord record) { return record.Plan != null; });
            // The group collects whatever transactions room creation runs, so the run can be
            // committed as one undo step or rolled back as a whole.
            using (TransactionGroup group =
                new TransactionGroup(document, "ZENTANOR | Room Dimensions"))
            {
                group.Start();
                try
                {
                    for (int index = 0; index < creatable.Count; index++)
                    {
                        // Cancelling mid-creation rolls back every room already built, so created
                        // records are reset to cancelled with zero dimensions and the created id
                        // list is cleared to match.
                        if (progress != null &&
                            progress("Dimension rooms", index, creatable.Count))
                        {
                            result.Cancelled = true;
                            group.RollBack();
                            result.CreatedIds.Clear();
                            foreach (RoomBatchRecord other in result.Records)
                            {
                                if (other.Status == "created")
                                {
                                    other.Status = "cancelled";
                                    other.DimensionCount = 0;
                                }
                            }
                            return result;
                        }

                        RoomBatchRecord record = creatable[index];
                        try
                        {
                            List<ElementId> current;
                            // Rooms without an ownership entry pass an empty list, so creation
                            // always receives a list and never null.
                            if (!ownership.TryGetValue(
                                    record.Room.UniqueId, out current))
                            {
                                current = new List<ElementId>();
                            }
                            RoomCreatedDimensions created =
                                RoomDimensionCreation.CreateRoom(document, view,
                                    planner, record.Plan, settings, dimensionType,
                                    current);
                            result.CreatedIds.AddRange(created.Ids);
                            record.DimensionCount = created.Ids.Count;
                            record.Status = "created";
                            record.Message =
                                "Native dimensions committed and measurements verified.";
                        }
                        catch (RegenerationFailedException)
                        {
                            // A regeneration failure is not treated as a per-room error;
                            // rethrowing sends it to the outer catch, which rolls back the whole
                            // group.
                            throw;
                        }
                        catch (Exception exception)
                        {
                            record.Status = "failed";
                            record.Message = exception.Message;
                        }
                    }
                    if (progress != null && progress(
                            "Dimension rooms", creatable.Count, creatable.Count))
                    {
                        result.Cancelled = true;
                        group.RollBack();
                        result.CreatedIds.Clear();
                        foreach (RoomBatchRecord record in result.Records)
                        {
                            if (record.Status == "created")
                            {
                                record.Status = "cancelled";
                                record.DimensionCount = 0;
                            }
                        }
                        return result;
                    }
                    // Assimilate merges the group into one undo item; a status other than
                    // Committed is thrown, and the outer catch then marks the rooms rolled back.
                    if (result.CreatedIds.Count > 0)
                    {
                        if (group.Assimilate() !=
                            TransactionStatus.Committed)
                        {
                            throw new RoomUnsupportedException(
                                "The room dimension batch did not commit.");
                        }
                    }
                    else
                    {
                        // When nothing was created, for example all rooms failed, the group is
                        // rolled back so the run leaves no committed change.
                        group.RollBack();
                    }
                    return result;
                }
                catch
                {
                    // The group may already be rolled back or assimilated when the error is
                    // thrown, so rollback only runs while it is still Started; created records
                    // become rolled_back before the exception continues.
                    if (group.GetStatus() == TransactionStatus.Started)
                        group.RollBack();
                    result.CreatedIds.Clear();
                    foreach (RoomBatchRecord record in result.Records)
                    {
                        if (record.Status == "created")
                        {
                            record.Status = "rolled_back";
                            record.DimensionCount = 0;
                        }
                    }
                    throw;
                }
            }
        }
    }
}
