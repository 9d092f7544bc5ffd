/*
 * Splits walls into eligible and excluded groups using the wall and wall-type UniqueIds listed in
 * the settings. A wall listed individually is excluded first. Otherwise its type is resolved and
 * checked against the type list. Any failure to read the identity excludes the wall too.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace Zalnetra.QuasaLin.JalveLioNative.LightingDim
{
    internal sealed class LightingExcludedWall
    {
        /// <summary>
        /// May be empty when the wall's identity could not be read.
        /// </summary>
        internal readonly string UniqueId;
        internal readonly string Reason;
        internal LightingExcludedWall(string uniqueId, string reason) { UniqueId = uniqueId; Reason = reason; }
    }
    internal sealed class LightingWallPartition
    {
        internal readonly List<Wall> Eligible = new List<Wall>();
        internal readonly List<LightingExcludedWall> Excluded = new List<LightingExcludedWall>();
    }
    internal static class LightingWallExclusions
    {
        internal static LightingWallPartition Partition(Document document, IEnumerable<Wall> walls, JToken settings)
        {
            if (document == null || walls == null) throw new ArgumentNullException(document == null ? "document" : "walls");
            JObject normalized = LightingSettings.Normalize(settings, false);
            HashSet<string> typeIds = new HashSet<string>(StringComparer.Ordinal), wallIds = new HashSet<string>(StringComparer.Ordinal);
            // Relies on Normalize to supply both arrays, since the casts throw if either is
            // missing.
            foreach (JToken item in (JArray)normalized["excluded_wall_types"]) typeIds.Add((string)item["uid"]);
            foreach (JToken item in (JArray)normalized["excluded_walls"]) wallIds.Add((string)item["uid"]);
            LightingWallPartition partition = new LightingWallPartition();
            foreach (Wall wall in walls)
            {
                // With no exclusions, every wall is eligible and no identity is read.
                if (typeIds.Count == 0 && wallIds.Count == 0) { partition.Eligible.Add(wall); continue; }
                string uid = ""; string reason = null;
                try
                {
                    uid = ((Element)wall).UniqueId;
                    // This throw is caught below, so a wall with no UniqueId ends up as
                    // "unresolved-wall-identity".
                    if (string.IsNullOrEmpty(uid)) throw new LightingSettingsException("Wall identity is missing.");
                    if (wallIds.Contains(uid)) reason = "individual-wall";
                    else if (typeIds.Count > 0)
                    {
                        Element type = document.GetElement(((Element)wall).GetTypeId());
                        // A wall whose type cannot be found is excluded rather than assumed
                        // eligible.
                        if (type == null) reason = "unresolved-wall-type";
                        else if (typeIds.Contains(type.UniqueId)) reason = "wall-type";
                    }
                }
                catch (Exception) { reason = "unresolved-wall-identity"; }
                // Both lists keep the input order.
                if (reason == null) partition.Eligible.Add(wall); else partition.Excluded.Add(new LightingExcludedWall(uid, reason));
            }
            return partition;
        }
    }
}
