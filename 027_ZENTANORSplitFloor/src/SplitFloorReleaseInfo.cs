/*
 * Holds the tool's version string and a release record that pairs the display name and version
 * with three release-note lines, both exposed as static members.
 */
using System;
using Rocks.ArrayFamilyByPath;

namespace ZENTANOR.SplitFloor {
  internal static class SplitFloorReleaseInfo {
    /// <summary>
    /// Kept equal to the version string passed to Release below.
    /// </summary>
    public const string Version = "0.1.2";
    public static readonly ToolReleaseInfo Release = new ToolReleaseInfo("Split Floor", "0.1.2",
      new ToolRelease("0.1.2", new DateTime(2026, 10, 10),
        "Excluded the exterior face from resulting openings using complete native-solid containment.",
        "Retained small material regions without applying the whole-floor area tolerance as a minimum piece size.",
        "Corrected the ribbon icon density metadata while preserving the approved artwork."));
  }
}
