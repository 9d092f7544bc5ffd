/*
 * Holds a single static description of the tool's releases, built the first time the class is
 * used: the tool's display name, a current version string, and releases listed newest first, each
 * with a version, a date and short notes. The options form passes it to AddZentanorVersionFooter
 * to build its footer.
 */
using System;

namespace Rocks.ArrayFamilyByPath.ModelCheck.UI
{
    internal static class ModelCheckReleaseCatalog
    {
        /// <summary>
        /// The current-version argument repeats the version of the first release entry, so a new
        /// release is added at the top of the array and this string is updated with it.
        /// </summary>
        public static readonly ToolReleaseInfo ModelCheck = new ToolReleaseInfo(
            "Zalnetra Check",
            "0.2.0",
            new[]
            {
                new ToolRelease("0.2.0", new DateTime(2026, 9, 16), new[]
                {
                    "Renamed the tool to Zalnetra Check and separated every check from its settings.",
                    "Added New Check and Check History with progressive dated check names and Revit user details.",
                    "Added grouped results, complete filters, readable issue summaries, worksharing metadata, and exclusions.",
                    "Added modeless minimized results, persistent resolved states, re-evaluation, and responsive borders."
                }),
                new ToolRelease("0.1.1", new DateTime(2026, 8, 27), new[]
                {
                    "Rebuilt options and results windows with responsive ZENTANOR layouts.",
                    "Added edge and corner resizing with safe minimum sizes and DPI-aware screen fitting.",
                    "Kept the results table flexible while pinning action rows and the version footer."
                }),
                new ToolRelease("0.1.0", new DateTime(2026, 8, 27), new[]
                {
                    "Added coordinate, curve-length zalnetra, tiny-element, and off-axis checks.",
                    "Added a read-only results report with safe element selection and navigation.",
                    "Added Revit 2019-2027 compatibility adapters for units and ElementId values.",
                    "Added session memory for scope, enabled checks, axes, and tolerances."
                })
            });
    }
}
