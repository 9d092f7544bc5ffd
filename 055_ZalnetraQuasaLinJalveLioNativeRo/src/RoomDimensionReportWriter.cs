/*
 * Writes a run's result to two files that share a timestamped name in the user's local
 * application-data folder: an indented JSON report and an HTML page built from that same JSON.
 * Save collects the run settings, each room record and its planned sides into a JObject, adds a
 * summary sentence, then renders and writes both files. Lengths are stored in feet and converted
 * to millimetres rounded to three decimals. Save returns the HTML path, and file errors are not
 * caught here.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions
{
    internal static class RoomDimensionReportWriter
    {
        /// <summary>
        /// The create flag sets the mode field and the wording of the summary.
        /// </summary>
        internal static string Save(RoomBatchResult result, ViewPlan view,
            DimensionType type, RoomDimensionSettings settings, bool create)
        {
            string directory = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "Northwind Design", "RoomDimensions", "Reports");
            // Creating the folder does nothing if it already exists, so every run can call it.
            Directory.CreateDirectory(directory);
            // The timestamp goes down to seven fractional-second digits, so two quick runs still
            // get different file names.
            string stem = Path.Combine(directory,
                "RoomDimensions_" + DateTime.UtcNow.ToString(
                    "yyyyMMdd_HHmmss_fffffff",
                    CultureInfo.InvariantCulture));

            JObject report = new JObject();
            report.Add("tool", "ZENTANOR Room Dimensions");
            report.Add("version", "0.1.8");
            report.Add("utc", DateTime.UtcNow.ToString("o",
                CultureInfo.InvariantCulture));
            report.Add("mode", create ? "create" : "analyze");
            report.Add("view", ((Element)view).Name);
            report.Add("view_id", RoomRevitIdentity.Number(((Element)view).Id));
            report.Add("scale", view.Scale);
            report.Add("dimension_type", ((Element)type).Name);
            report.Add("cancelled", result.Cancelled);
            // The settings are stored in feet; multiplying by 304.8 gives millimetres, for example
            // 0.5 ft becomes 152.4.
            report.Add("settings_mm", new JObject(
                new JProperty("toward_wall",
                    Math.Round(settings.Toward * 304.8, 3)),
                new JProperty("away_from_wall",
                    Math.Round(settings.Away * 304.8, 3)),
                new JProperty("chain_gap",
                    Math.Round(settings.Gap * 304.8, 3))));
            JArray rooms = new JArray();
            foreach (RoomBatchRecord record in result.Records)
            {
                JObject item = new JObject();
                item.Add("room_number", record.Room.Number);
                item.Add("room_name", record.Room.Name);
                item.Add("room_id", RoomRevitIdentity.Number(
                    record.Room.Id));
                item.Add("room_uid", record.Room.UniqueId);
                item.Add("status", record.Status);
                item.Add("message", record.Message);
                item.Add("dimensions", record.DimensionCount);
                JArray sides = new JArray();
                if (record.Plan != null)
                {
                    foreach (RoomSidePlan side in record.Plan.Sides)
                    {
                        JArray chain = new JArray();
                        // Each segment is the difference between neighbouring side positions; with
                        // n positions there are n - 1 segments, and no positions gives an empty
                        // chain.
                        for (int index = 0; index + 1 < side.Positions.Length;
                                index++)
                        {
                            chain.Add(Math.Round((side.Positions[index + 1] -
                                side.Positions[index]) * 304.8, 3));
                        }
                        JArray evidence = new JArray();
                        foreach (string text in side.Evidence) evidence.Add(text);
                        sides.Add(new JObject(
                            new JProperty("side", side.Edge.Key),
                            new JProperty("total_mm",
                                Math.Round(side.Edge.Length * 304.8, 3)),
                            new JProperty("segments_mm", chain),
                            new JProperty("evidence", evidence)));
                    }
                }
                item["sides"] = sides;
                rooms.Add(item);
            }
            report["rooms"] = rooms;
            report["summary"] = Summary(result, create);
            string html = RenderHtml(report);
            // Both files use UTF-8 without a byte-order mark; the JSON is written first, so a
            // failure writing the HTML leaves only the JSON.
            File.WriteAllText(stem + ".json", report.ToString(Formatting.Indented),
                new UTF8Encoding(false));
            File.WriteAllText(stem + ".html", html, new UTF8Encoding(false));
            return stem + ".html";
        }

        /// <summary>
        /// Counts only analyzed, created and failed statuses; skipped, cancelled and rolled_back
        /// rooms appear in neither count. In create mode, for example, 12 dimension ids across 5
        /// created rooms with one failure reads "12 dimensions created in 5 rooms; 1
        /// unsupported/failed." followed by the undo note.
        /// </summary>
        private static string Summary(RoomBatchResult result, bool create)
        {
            int analyzed = 0;
            int created = 0;
            int problems = 0;
            foreach (RoomBatchRecord record in result.Records)
            {
                if (record.Status == "analyzed") analyzed++;
                if (record.Status == "created") created++;
                if (record.Status == "failed") problems++;
            }
            if (!create)
                return analyzed + " rooms analyzed; " + problems +
                    " unsupported/failed. No model changes.";
            return result.CreatedIds.Count + " dimensions created in " +
                created + " rooms; " + problems + " unsupported/failed. " +
                (result.Cancelled
                    ? "Cancelled: all changes restored."
                    : result.CreatedIds.Count > 0
                    ? "One Undo reverses this run."
                    : "No dimensions created; no committed model changes.");
        }

        private static string Esc(string value)
        {
            // A null value becomes an empty string before HTML encoding, so a missing field
            // renders blank.
            return WebUtility.HtmlEncode(value ?? "");
        }

        /// <summary>
        /// The page is built only from the JSON object, so it shows the same rounded numbers as the
        /// JSON file; every text field passes through Esc before being inserted.
        /// </summary>
        private static string RenderHtml(JObject report)
        {
            StringBuilder html = new StringBuilder();
            html.Append("<!doctype html><html><head><meta charset=\"utf-8\">");
            html.Append("<meta name=\"viewport\" content=\"width=device-width\">");
            html.Append("<title>ZENTANOR Room Dimensions - Run report</title><style>");
            html.Append("body{font:16px Arial,sans-serif;max-width:1100px;" +
                "margin:32px auto;padding:0 24px;line-height:1.5}");
            html.Append("section{border-top:1px solid #777;padding:12px 0}" +
                "table{border-collapse:collapse;width:100%}");
            html.Append("td,th{text-align:left;padding:8px;border-bottom:1px solid #aaa}" +
                "pre{white-space:pre-wrap}");
            html.Append("@media(prefers-color-scheme:dark){body{background:#111;color:#eee}" +
                "section,td,th{border-color:#555}}</style></head><body>");
            html.Append("<p>NORTHWIND DESIGN</p><h1>Room Dimensions <small>v" +
                "0.1.8" + "</small></h1>");
            html.Append("<p>" + Esc((string)report["mode"]) + " | " +
                Esc((string)report["view"]) + " | " +
                Esc((string)report["utc"]) + "</p><p>" +
                Esc((string)report["summary"]) + "</p>");
            html.Append("<p>Geometry analysis is not native-dimension validation. " +
                "Inspect text, crop and overlaps before issuing drawings.</p>");
            JArray rooms = (JArray)report["rooms"];
            foreach (JObject room in rooms)
            {
                html.Append("<section><h2>" + Esc((string)room["room_number"]) +
                    " <small>" + Esc((string)room["room_name"]) +
                    "</small></h2><p>" + Esc((string)room["status"]) + " | " +
                    ((int)room["dimensions"]).ToString() + " dimensions</p><p>" +
                    Esc((string)room["message"]) + "</p>");
                JArray sides = (JArray)room["sides"];
                // The collapsible measurements table is only written for rooms whose plan has
                // sides; failed and skipped rooms show just their status and message.
                if (sides.Count > 0)
                {
                    html.Append("<details><summary>Side measurements and " +
                        "references</summary><table><tr><th>Side</th>" +
                        "<th>Total (mm)</th><th>Chain (mm)</th></tr>");
                    foreach (JObject side in sides)
                    {
                        System.Collections.Generic.List<string> chain =
                            new System.Collections.Generic.List<string>();
                        foreach (JToken value in (JArray)side["segments_mm"])
                            chain.Add(value.ToString(Formatting.None));
                        html.Append("<tr><td>" + Esc((string)side["side"]) +
                            "</td><td>" + Esc(side["total_mm"].ToString(Formatting.None)) +
                            "</td><td>" + Esc(string.Join(" + ", chain)) +
                            "</td></tr>");
                    }
                    html.Append("</table></details>");
                }
                html.Append("</section>");
            }
            html.Append("<p>No data was transmitted. Manual dimensions and model" +
                " geometry were not edited.</p></body></html>");
            return html.ToString();
        }
    }
}
