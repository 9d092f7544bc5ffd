/*
 * Dimensions rooms in a Revit plan view and reports on each run. RoomDimensionBatch.Run removes
 * duplicate rooms from the selection, checks each room against the view and against dimensions the
 * tool already owns, and asks RoomPlanner for a physical plan. When create is set, it calls
 * RoomDimensionCreation.CreateRoom for each planned room inside one outer transaction group.
 * CreateRoom replaces the room's old tool dimensions, places and tags one dimension per side plus
 * an overall one for chained sides, and validates the measured values. RoomDimensionReportWriter
 * turns the batch records into JSON and HTML files, with each record's Status string carrying the
 * room's outcome.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FormsDrawFont = System.Drawing.Font;
using FormsDrawFontFamily = System.Drawing.FontFamily;
using FormsDrawFontStyle = System.Drawing.FontStyle;
using FormsDrawPoint = System.Drawing.Point;
using FormsDrawSize = System.Drawing.Size;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions
{
    internal static class RoomDimensionCreation
    {
        /// <summary>
        /// Builds the dimensions for one room inside its own transaction group and assimilates that
        /// group on success, so it merges into any enclosing group. It returns the created ids
        /// paired with their expected segment lengths. On any exception it rolls back whatever is
        /// still started and rethrows. Ids in existing are deleted first; null or empty skips
        /// deletion.
        /// </summary>
        internal static RoomCreatedDimensions CreateRoom(Document document, ViewPlan view,
            RoomPlanner planner, RoomPhysicalPlan plan, RoomDimensionSettings settings,
            DimensionType dimensionType, IList<ElementId> existing)
        {
            var created = new RoomCreatedDimensions();
            // Each loop becomes the list of its edge start points, and this list goes to every
            // SetOffset call as the room's outline.
            var occupied = new List<IList<Point2>>();
            foreach (var loop in plan.Loops)
            {
                var points = new List<Point2>();
                foreach (var edge in loop) points.Add(edge.Start);
                occupied.Add(points);
            }
            using (var group = new TransactionGroup(document,
                "ZENTANOR Room Dimensions: " + plan.Room.Number))
            {
                group.Start();
                using (var transaction = new Transaction(document,
                    "Dimension room " + plan.Room.Number))
                {
                    var collector = new RoomFailureCollector();
                    try
                    {
                        transaction.Start();
                        var failureOptions = transaction.GetFailureHandlingOptions();
                        // The collector records failure messages during commit, so a rolled-back
                        // commit can report them in the exception text.
                        failureOptions.SetFailuresPreprocessor(collector);
                        failureOptions.SetClearAfterRollback(true);
                        transaction.SetFailureHandlingOptions(failureOptions);
                        // Document.Delete returns every id it removed, including dependents. If
                        // any removed id was not one of the requested ones, the exception aborts
                        // the room, and the catch block rolls the deletion back. Ids are compared
                        // by their number from RoomRevitIdentity.Number.
                        if (existing != null && existing.Count > 0)
                        {
                            var allowed = new HashSet<long>();
                            foreach (var id in existing) allowed.Add(RoomRevitIdentity.Number(id));
                            var deleted = document.Delete(existing);
                            foreach (var id in deleted)
                                if (!allowed.Contains(RoomRevitIdentity.Number(id)))
                                    throw new RoomUnsupportedException(
                                        "Replacing old tool dimensions would delete a dependent element.");
                        }
                        foreach (var side in plan.Sides)
                        {
                            var edge = side.Edge;
                            // Positions are offsets along the edge. More than two means
                            // intermediate break points, so the first dimension is a chain. For
                            // example, {0, 1.2, 3.5} gives a chain, while {0, 3.5} gives a single
                            // overall dimension.
                            bool chains = side.Positions.Length > 2;
                            var overall = RoomNativeDimensions.Create(document, view, planner.Frame,
                                dimensionType, edge, side.Choices, side.Positions, settings.Away);
                            // The sign of TextSide picks the second offset given to SetOffset: a
                            // negative sign uses settings.Toward, and zero or a positive sign uses
                            // settings.Away.
                            double sign = RoomDimensionPlacement.TextSide(overall.Dimension, edge,
                                planner.Frame);
                            double toward = sign < 0 ? settings.Toward : settings.Away;
                            RoomDimensionPlacement.SetOffset(document, overall.Dimension, planner.Frame,
                                edge, settings.Away, toward, occupied);
                            RoomDimensionOwnership.Tag(overall.Dimension, plan.Room, view, edge,
                                chains ? "details" : "overall");
                            // These expected segment lengths feed ValidateCreated. For example,
                            // positions {0, 2, 5} give {2, 3}.
                            var lengths = new List<double>();
                            for (int i = 0; i + 1 < side.Positions.Length; i++)
                                lengths.Add(side.Positions[i + 1] - side.Positions[i]);
                            created.Add(overall.Dimension, lengths);
                            if (chains)
                            {
                                // The extra overall dimension spans only the first and last
                                // reference choices, from 0 to edge.Length. It is offset by toward
                                // plus Gap; for example, toward 0.5 and Gap 0.3 give 0.8.
                                double banner = toward + settings.Gap;
                                var pair = new List<List<ReferenceChoice>>
                                {
                                    side.Choices[0], side.Choices[side.Choices.Count - 1]
                                };
                                var opposite = RoomNativeDimensions.Create(document, view, planner.Frame,
                                    dimensionType, edge, pair, new double[] { 0.0, edge.Length }, banner);
                                RoomDimensionPlacement.SetOffset(document, opposite.Dimension,
                                    planner.Frame, edge, banner, banner, occupied);
                                RoomDimensionOwnership.Tag(opposite.Dimension, plan.Room, view,
                                    edge, "overall");
                                created.Add(opposite.Dimension, new double[] { edge.Length });
                            }
                        }
                        // Regeneration comes first so the new dimensions have values before
                        // validation. The check runs again after commit, against the committed
                        // state.
                        document.Regenerate();
                        ValidateCreated(document, created);
                        var status = transaction.Commit();
                        // Any status other than Committed means the commit rolled back; the
                        // collected failure messages explain why.
                        if (status != TransactionStatus.Committed)
                            throw new RoomUnsupportedException("Revit rolled back the room: " +
                                string.Join("; ", collector.Messages));
                        ValidateCreated(document, created);
                        // Assimilate merges this group into a single undo step, or into the
                        // caller's outer group when Run invoked it.
                        if (group.Assimilate() != TransactionStatus.Committed)
                            throw new RoomUnsupportedException(
                                "The room transaction group did not commit.");
                        return created;
                    }
                    catch
                    {
                        // After a successful commit the transaction is no longer Started. A later
                        // failure, such as the second validation or assimilation, therefore rolls
                        // back only the group. The exception is rethrown so the caller can mark
                        // the room failed.
                        if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
                        if (group.GetStatus() == TransactionStatus.Started) group.RollBack();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Ids and Expected are paired by index, as added by RoomCreatedDimensions.Add. The
        /// tolerance 0.0016404199475065617 is 0.5 mm in feet (0.5 / 304.8), the same feet-to-mm
        /// factor the report uses.
        /// </summary>
        private static void ValidateCreated(Document document, RoomCreatedDimensions created)
        {
            for (int i = 0; i < created.Ids.Count; i++)
                RoomNativeDimensions.Validate(
                    document.GetElement(created.Ids[i]) as Dimension,
                    created.Expected[i], 0.0016404199475065617);
        }
    }

    /// <summary>
    /// Holds one room's outcome. Status moves through pending, failed, skipped, analyzed, created,
    /// cancelled and rolled_back. Only a non-null Plan makes the room a creation candidate.
    /// </summary>
    internal sealed class RoomBatchRecord
    {
        internal readonly Room Room;
        internal RoomPhysicalPlan Plan;
        internal int DimensionCount;
        internal string Status = "pending";
        internal string Message = "";
        internal RoomBatchRecord(Room room) { Room = room; }
    }

    /// <summary>
    /// CreatedIds gathers ids across all rooms and is cleared whenever the outer group is rolled
    /// back, so it lists only ids kept in the model.
    /// </summary>
    internal sealed class RoomBatchResult
    {
        internal readonly List<RoomBatchRecord> Records = new List<RoomBatchRecord>();
        internal readonly List<ElementId> CreatedIds = new List<ElementId>();
        internal bool Cancelled;
    }

    internal static class RoomDimensionBatch
    {
        /// <summary>
        /// Works in two phases, analysis and then optional creation. The progress callback receives
        /// a stage name, an index and a total, and returning true cancels the run. It is called
        /// before each item and once more with index equal to total. With replace false, rooms that
        /// already own tool dimensions are skipped. With create false, Run returns after analysis
        /// without touching the model.
        /// </summary>
        internal static RoomBatchResult Run(Document document, ViewPlan view,
            IEnumerable<Room> selectedRooms, DimensionType dimensionType,
            RoomDimensionSettings settings, bool create, bool replace,
            Func<string, int, int, bool> progress)
        {
            RoomRevitContext.ValidateView(document, view);
            if (selectedRooms == null) throw new ArgumentNullException("selectedRooms");
            if (dimensionType == null ||
                dimensionType.StyleType != DimensionStyleType.Linear)
                throw new RoomUnsupportedException("Select a linear dimension type.");
            var planner = new RoomPlanner(document, view);
            var ownership = RoomDimensionOwnership.ExistingByRoom(document, view);
            var result = new RoomBatchResult();
            // Null rooms are dropped, and a repeated UniqueId (compared ordinally) keeps only its
            // first occurrence.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var rooms = new List<Room>();
            foreach (var room in selectedRooms)
                if (room != null && seen.Add(room.UniqueId)) rooms.Add(room);

            for (int i = 0; i < rooms.Count; i++)
            {
                // Cancelling during analysis returns the records gathered so far; no transaction
                // has been started yet.
                if (progress != null && progress("Analyze room geometry", i, rooms.Count))
                {
                    result.Cancelled = true;
                    return result;
                }
                var room = rooms[i];
                var record = new RoomBatchRecord(room);
                result.Records.Add(record);
                if (!RoomRevitContext.RoomMatchesView(room, view))
                {
                    record.Status = "failed";
                    record.Message = "Room level or phase does not match the target plan.";
                    continue;
                }
                List<ElementId> old;
                // With replace true, the old ids are kept in ownership and deleted later inside
                // CreateRoom.
                if (!replace &&
                    ownership.TryGetValue(room.UniqueId, out old) && old.Count > 0)
                {
                    record.Status = "skipped";
                    record.Message = "Existing tool dimensions were retained.";
                    continue;
                }
                try
                {
                    // A planning exception marks the room failed and leaves Plan null, which
                    // excludes it from creation.
                    record.Plan = planner.Plan(room);
                    record.Status = "analyzed";
                    record.Message =
                        "Physical geometry and candidate references analyzed; native dimensions are not verified yet.";
                }
                catch (Exception ex) { record.Status = "failed"; record.Message = ex.Message; }
            }
            if (progress != null && progress("Analyze room geometry", rooms.Count, rooms.Count))
            {
                result.Cancelled = true;
                return result;
            }
            if (!create) return result;

            var candidates = result.Records.FindAll(record => record.Plan != null);
            // All per-room groups are assimilated into this outer group, so committing it lets one
            // Undo reverse the whole run.
            using (var group = new TransactionGroup(document, "ZENTANOR | Room Dimensions"))
            {
                group.Start();
                try
                {
                    for (int i = 0; i < candidates.Count; i++)
                    {
                        // Cancelling mid-run rolls back the outer group, undoing rooms that
                        // already committed, so their records change from created to cancelled.
                        if (progress != null &&
                            progress("Dimension rooms", i, candidates.Count))
                        {
                            result.Cancelled = true;
                            group.RollBack();
                            result.CreatedIds.Clear();
                            foreach (var done in result.Records)
                                if (done.Status == "created")
                                {
                                    done.Status = "cancelled";
                                    done.DimensionCount = 0;
                                }
                            return result;
                        }
                        var record = candidates[i];
                        try
                        {
                            // Rooms with no tool dimensions get an empty list, so CreateRoom
                            // deletes nothing for them.
                            List<ElementId> old;
                            if (!ownership.TryGetValue(record.Room.UniqueId, out old))
                                old = new List<ElementId>();
                            var created = RoomDimensionCreation.CreateRoom(document, view, planner,
                                record.Plan, settings, dimensionType, old);
                            result.CreatedIds.AddRange(created.Ids);
                            record.DimensionCount = created.Ids.Count;
                            record.Status = "created";
                            record.Message =
                                "Native dimensions committed and measurements verified.";
                        }
                        catch (RegenerationFailedException) { throw; }
                        catch (Exception ex)
                        {
                            record.Status = "failed";
                            record.Message = ex.Message;
                        }
                    }
                    // This last progress call is a final chance to cancel after all rooms are
                    // done, and it still undoes everything.
                    if (progress != null &&
                        progress("Dimension rooms", candidates.Count, candidates.Count))
                    {
                        result.Cancelled = true;
                        group.RollBack();
                        result.CreatedIds.Clear();
                        foreach (var record in result.Records)
                            if (record.Status == "created")
                            {
                                record.Status = "cancelled";
                                record.DimensionCount = 0;
                            }
                        return result;
                    }
                    // A run that created nothing rolls the group back instead of committing it.
                    if (result.CreatedIds.Count > 0)
                    {
                        if (group.Assimilate() != TransactionStatus.Committed)
                            throw new RoomUnsupportedException(
                                "The room dimension batch did not commit.");
                    }
                    else group.RollBack();
                    return result;
                }
                catch
                {
                    // On a batch-level failure every committed room is undone, so created records
                    // are marked rolled_back with zero dimensions before the exception is
                    // rethrown.
                    if (group.GetStatus() == TransactionStatus.Started) group.RollBack();
                    result.CreatedIds.Clear();
                    foreach (var record in result.Records)
                        if (record.Status == "created")
                        {
                            record.Status = "rolled_back";
                            record.DimensionCount = 0;
                        }
                    throw;
                }
            }
        }
    }

    internal static class RoomDimensionReportWriter
    {
        /// <summary>
        /// Writes a JSON report and an HTML report that share a timestamped stem, and returns the
        /// HTML path. Lengths are converted from feet to mm by multiplying by 304.8 and rounding to
        /// 3 decimals; for example, Toward 0.5 becomes 152.4.
        /// </summary>
        internal static string Save(RoomBatchResult result, ViewPlan view,
            DimensionType type, RoomDimensionSettings settings, bool create)
        {
            string root = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
                "Northwind Drafting", "RoomDimensions", "Reports");
            Directory.CreateDirectory(root);
            // The timestamp goes down to seven fractional-second digits, so runs seconds apart
            // still get distinct names.
            string stem = Path.Combine(root, "RoomDimensions_" +
                DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fffffff",
                CultureInfo.InvariantCulture));
            var report = new JObject
            {
                { "tool", (JToken)"ZENTANOR Room Dimensions" },
                { "version", (JToken)"0.1.8" },
                { "utc", (JToken)DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) },
                { "mode", (JToken)(create ? "create" : "analyze") },
                { "view", (JToken)view.Name },
                { "view_id", (JToken)RoomRevitIdentity.Number(view.Id) },
                { "scale", (JToken)view.Scale },
                { "dimension_type", (JToken)type.Name },
                { "cancelled", (JToken)result.Cancelled },
                { "settings_mm", (JToken)new JObject {
                    { "toward_wall", (JToken)Math.Round(settings.Toward * 304.8, 3) },
                    { "away_from_wall", (JToken)Math.Round(settings.Away * 304.8, 3) },
                    { "chain_gap", (JToken)Math.Round(settings.Gap * 304.8, 3) }
                } }
            };
            var rooms = new JArray();
            foreach (var item in result.Records)
            {
                var entry = new JObject
                {
                    { "room_number", (JToken)item.Room.Number },
                    { "room_name", (JToken)item.Room.Name },
                    { "room_id", (JToken)RoomRevitIdentity.Number(item.Room.Id) },
                    { "room_uid", (JToken)item.Room.UniqueId },
                    { "status", (JToken)item.Status },
                    { "message", (JToken)item.Message },
                    { "dimensions", (JToken)item.DimensionCount }
                };
                var sides = new JArray();
                // Records without a plan (failed or skipped before analysis) get an empty sides
                // array, so the HTML shows no table for them.
                if (item.Plan != null)
                    foreach (var side in item.Plan.Sides)
                    {
                        var segments = new JArray();
                        // Segment lengths are the differences of consecutive positions converted
                        // to mm; for example, positions {0, 1, 3} give 304.8 and 609.6.
                        for (int i = 0; i + 1 < side.Positions.Length; i++)
                            segments.Add((JToken)Math.Round(
                                (side.Positions[i + 1] - side.Positions[i]) * 304.8, 3));
                        var evidence = new JArray();
                        foreach (var note in side.Evidence) evidence.Add((JToken)note);
                        sides.Add(new JObject {
                            { "side", (JToken)side.Edge.Key },
                            { "total_mm", (JToken)Math.Round(side.Edge.Length * 304.8, 3) },
                            { "segments_mm", segments },
                            { "evidence", evidence }
                        });
                    }
                entry["sides"] = sides;
                rooms.Add(entry);
            }
            report["rooms"] = rooms;
            report["summary"] = Summary(result, create);
            string html = RenderHtml(report);
            // UTF8Encoding(false) writes the files without a byte-order mark.
            File.WriteAllText(stem + ".json", report.ToString(Formatting.Indented),
                new UTF8Encoding(false));
            File.WriteAllText(stem + ".html", html, new UTF8Encoding(false));
            return stem + ".html";
        }

        /// <summary>
        /// In analyze mode it counts analyzed rooms; in create mode it counts created rooms.
        /// Skipped, cancelled and rolled_back records add to neither count nor to failed. After a
        /// cancel, no record remains created, so the room count is 0.
        /// </summary>
        private static string Summary(RoomBatchResult result, bool create)
        {
            int analyzed = 0, rooms = 0, failed = 0;
            foreach (var item in result.Records)
            {
                if (item.Status == "analyzed") analyzed++;
                if (item.Status == "created") rooms++;
                if (item.Status == "failed") failed++;
            }
            if (!create)
                return analyzed + " rooms analyzed; " + failed +
                    " unsupported/failed. No model changes.";
            return result.CreatedIds.Count + " dimensions created in " + rooms + " rooms; " +
                failed + " unsupported/failed. " +
                (result.Cancelled ? "Cancelled: all changes restored."
                : result.CreatedIds.Count > 0
                ? "One Undo reverses this run."
                : "No dimensions created; no committed model changes.");
        }

        private static string Esc(string value)
        {
            // Null becomes an empty string before HTML encoding, so missing JSON values render as
            // blanks.
            return WebUtility.HtmlEncode(value ?? "");
        }

        /// <summary>
        /// Builds the HTML only from the report JObject, so both files show the same values. Every
        /// string goes through Esc, while the dimension count is appended as an int.
        /// </summary>
        private static string RenderHtml(JObject report)
        {
            var html = new StringBuilder();
            html.Append("<!doctype html><html><head><meta charset=\"utf-8\">" +
                "<meta name=\"viewport\" content=\"width=device-width\">" +
                "<title>ZENTANOR Room Dimensions - Run report</title><style>" +
                "body{font:16px Arial,sans-serif;max-width:1100px;margin:32px auto;padding:0 24px;line-height:1.5}" +
                "section{border-top:1px solid #777;padding:12px 0}table{border-collapse:collapse;width:100%}" +
                "td,th{text-align:left;padding:8px;border-bottom:1px solid #aaa}pre{white-space:pre-wrap}" +
                "@media(prefers-color-scheme:dark){body{background:#111;color:#eee}section,td,th{border-color:#555}}" +
                "</style></head><body><p>NORTHWIND DRAFTING</p>" +
                "<h1>Room Dimensions <small>v0.1.8</small></h1>");
            html.Append("<p>").Append(Esc((string)report["mode"])).Append(" | ")
                .Append(Esc((string)report["view"])).Append(" | ")
                .Append(Esc((string)report["utc"])).Append("</p>");
            html.Append("<p>").Append(Esc((string)report["summary"])).Append("</p>");
            html.Append("<p>Geometry analysis is not native-dimension validation. " +
                "Inspect text, crop and overlaps before issuing drawings.</p>");
            foreach (var room in (JArray)report["rooms"])
            {
                html.Append("<section><h2>").Append(Esc((string)room["room_number"]))
                    .Append(" <small>").Append(Esc((string)room["room_name"]))
                    .Append("</small></h2><p>").Append(Esc((string)room["status"]))
                    .Append(" | ").Append((int)room["dimensions"]).Append(" dimensions</p>");
                html.Append("<p>").Append(Esc((string)room["message"])).Append("</p>");
                var sides = (JArray)room["sides"];
                if (sides.Count > 0)
                {
                    html.Append("<details><summary>Side measurements and references</summary>" +
                        "<table><tr><th>Side</th><th>Total (mm)</th><th>Chain (mm)</th></tr>");
                    foreach (JObject side in sides)
                    {
                        var segments = new List<string>();
                        // Formatting.None keeps each number in its JSON form, and the segments are
                        // joined with " + ", for example "304.8 + 609.6".
                        foreach (var value in (JArray)side["segments_mm"])
                            segments.Add(value.ToString(Formatting.None));
                        html.Append("<tr><td>").Append(Esc((string)side["side"]))
                            .Append("</td><td>").Append(Esc(side["total_mm"].ToString(Formatting.None)))
                            .Append("</td><td>").Append(Esc(string.Join(" + ", segments)))
                            .Append("</td></tr>");
                    }
                    html.Append("</table></details>");
                }
                html.Append("</section>");
            }
            html.Append("<p>No data was transmitted. Manual dimensions and model geometry were not edited.</p></body></html>");
            return html.ToString();
        }
    }
}
