/*
 * Stores a fixed release history for five tools as static read-only ToolReleaseInfo instances,
 * each pairing a display name and current version with its ToolRelease entries. Each ToolRelease
 * holds a version string, a date and change-note lines. The data is built once, when
 * ToolReleaseCatalog is first used. Nothing here formats or checks it, so callers read the name,
 * version and Releases list directly.
 */
using System;
using System.Collections.Generic;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Groups one tool's name, its current version and its release history. Version is a separate
    /// string that is not derived from Releases, so whoever edits the catalog must keep the two in
    /// step.
    /// </summary>
    internal sealed class ToolReleaseInfo
    {
        /// <summary>
        /// Releases arrive as params, so a caller can list any number of entries inline; an
        /// explicit null gives an empty history rather than a null list.
        /// </summary>
        public ToolReleaseInfo(string toolName, string version, params ToolRelease[] releases)
        {
            ToolName = toolName;
            Version = version;
            // Copies the array into a new List, so the history is its own list object; the setter
            // is private, but the returned IList still lets callers add or remove items.
            Releases = new List<ToolRelease>(releases == null ? new ToolRelease[0] : releases);
        }

        public string ToolName { get; private set; }
        public string Version { get; private set; }
        /// <summary>
        /// Exposed as IList so readers can take releases by position; index 0 is the newest release
        /// in every catalog entry.
        /// </summary>
        public IList<ToolRelease> Releases { get; private set; }
    }

    /// <summary>
    /// One version entry: the version label, the date shown with it, and zero or more lines
    /// describing what changed.
    /// </summary>
    internal sealed class ToolRelease
    {
        public ToolRelease(string version, DateTime date, params string[] changes)
        {
            Version = version;
            Date = date;
            // Null handling matches ToolReleaseInfo: a null params array becomes an empty Changes
            // list, and so does a call with no change strings.
            Changes = new List<string>(changes == null ? new string[0] : changes);
        }

        public string Version { get; private set; }
        public DateTime Date { get; private set; }
        public IList<string> Changes { get; private set; }
    }

    /// <summary>
    /// Holds only static read-only fields, so each history is created once, at type initialization,
    /// and every reader shares the same instances.
    /// </summary>
    internal static class ToolReleaseCatalog
    {
        /// <summary>
        /// These two shared dates must stay declared above the catalog fields. Static initializers
        /// run in text order, so if they were moved below, the entries that use them would be built
        /// while they still held DateTime.MinValue.
        /// </summary>
        private static readonly DateTime InitialReleaseDate = new DateTime(2026, 8, 14);
        private static readonly DateTime CurrentReleaseDate = new DateTime(2026, 8, 15);

        /// <summary>
        /// Releases are listed newest first, and in every entry here the Version argument equals
        /// the first release's version. To add a release, insert it at the top and update Version
        /// to match.
        /// </summary>
        public static readonly ToolReleaseInfo ArrayByPath = new ToolReleaseInfo(
            "Array By Path", "0.2.1",
            new ToolRelease("0.2.1", new DateTime(2026, 10, 6), "The modeless window can be minimized while working and drawing paths in Revit.", "Remembers each document's source and path after Run, Cancel, and cancelled picking.", "Supports one curve or a connected chain, with placements measured along the complete path."),
            new ToolRelease("0.2.0", new DateTime(2026, 8, 27), "Added automatic light and dark ZENTANOR identities that follow the Revit theme.", "Added theme-aware transparent ribbon artwork."),
            new ToolRelease("0.1.3", new DateTime(2026, 8, 26), "Adopted the ZENTANOR dark engineering interface and custom window chrome.", "Added unified geometric Sansation buttons, dark controls, and clearer disabled states."),
            new ToolRelease("0.1.2", new DateTime(2026, 8, 20), "Moved Revit element and path picking outside the modal tool window to prevent stalls.", "Reopens the tool with selected objects and current settings preserved.", "Pressing Esc during selection now returns safely to the tool."),
            new ToolRelease("0.1.1", CurrentReleaseDate, "Changed all buttons to Sansation Regular for clearer small-size text rendering.", "Enabled smoother compatible text rendering for buttons."),
            new ToolRelease("0.1.0", InitialReleaseDate, "Added in-tool version tracking and a scrollable What's New history.", "Unified dialog spacing, typography, button styling, and visual rendering."));

        /// <summary>
        /// Like most entries, this one uses the two shared dates for its two earliest releases, so
        /// changing either shared date shifts those rows in all four histories that use them.
        /// </summary>
        public static readonly ToolReleaseInfo AutoJoin = new ToolReleaseInfo(
            "Auto Join", "0.2.0",
            new ToolRelease("0.2.0", new DateTime(2026, 8, 27), "Added automatic light and dark ZENTANOR identities that follow the Revit theme.", "Unified window surfaces, lists, headings, notes, and action states across both themes."),
            new ToolRelease("0.1.2", new DateTime(2026, 8, 26), "Adopted the ZENTANOR dark engineering interface and custom window chrome.", "Unified button, list, field, note, and section-title styling."),
            new ToolRelease("0.1.1", CurrentReleaseDate, "Changed all buttons to Sansation Regular for clearer small-size text rendering.", "Enabled smoother compatible text rendering for buttons."),
            new ToolRelease("0.1.0", InitialReleaseDate, "Added in-tool version tracking and a scrollable What's New history.", "Unified dialog spacing, typography, button styling, and visual rendering."));

        public static readonly ToolReleaseInfo FloorLayersTags = new ToolReleaseInfo(
            "Floor Layers Tags", "0.2.1",
            new ToolRelease("0.2.1", new DateTime(2026, 10, 6), "Parameter Name and existing shared Text or Multiline Text parameters are available.", "Material fields choose actual built-in or added Text and Multiline Text parameters from lists.", "Choose file units or a length unit, with native conversion and optional unit labels."),
            new ToolRelease("0.2.0", new DateTime(2026, 8, 27), "Added automatic light and dark ZENTANOR identities across both floor-layer dialogs.", "Unified neutral light controls with the established dark engineering interface."),
            new ToolRelease("0.1.2", new DateTime(2026, 8, 26), "Adopted the ZENTANOR dark engineering interface across both floor-layer dialogs.", "Unified fields, selectors, notes, geometric buttons, and version history."),
            new ToolRelease("0.1.1", CurrentReleaseDate, "Changed all buttons to Sansation Regular for clearer small-size text rendering.", "Enabled smoother compatible text rendering for buttons."),
            new ToolRelease("0.1.0", InitialReleaseDate, "Added in-tool version tracking and a scrollable What's New history.", "Unified the Floor Layers and tag-placement dialog typography and spacing."));

        /// <summary>
        /// Change lines are free text, and an entry may carry any number of them; the oldest
        /// release here has six lines, while most others have two or three.
        /// </summary>
        public static readonly ToolReleaseInfo MassiveDelete = new ToolReleaseInfo(
            "Massive Delete", "0.2.4",
            new ToolRelease("0.2.4", new DateTime(2026, 10, 10), "Separated placed contents from optional verified purge and review-required definitions.", "Preserved template resources by default and excluded project information, coordinates, sketches and material assets from component lists.", "Added rolled-back cleanup dependency previews before explicit deletion."),
            new ToolRelease("0.2.3", new DateTime(2026, 10, 1), "Added placed Model Groups to the model-element category list and preview.", "Unused group types and detail groups remain excluded."),
            new ToolRelease("0.2.1", new DateTime(2026, 8, 27), "Removed the overlap between the Scope label and its selection list.", "Improved responsive anchoring for the scope, lists, preview, and footer actions."),
            new ToolRelease("0.2.0", new DateTime(2026, 8, 27), "Added automatic light and dark ZENTANOR identities that follow the Revit theme.", "Preserved clear destructive states and readable selection controls in both themes."),
            new ToolRelease("0.1.2", new DateTime(2026, 8, 26), "Adopted the ZENTANOR dark engineering interface and custom window chrome.", "Added a consistent red destructive treatment while preserving clear disabled text."),
            new ToolRelease("0.1.1", CurrentReleaseDate, "Changed all buttons to Sansation Regular for clearer small-size text rendering.", "Added more separation between the tool title and Scope row."),
            new ToolRelease("0.1.0", InitialReleaseDate, "Default scope is now Entire model.", "The category list now shows only categories containing elements in the current model.", "Restored the original Dynamo default category selection.", "Added category search, Select All, and Clear Selection controls.", "Corrected the ribbon icon sizing and placement.", "Added in-tool version tracking and unified dialog branding."));

        /// <summary>
        /// The longest history in the catalog, with nine releases. Several releases share one date,
        /// so Date alone does not order them; their position in the list keeps them in sequence.
        /// </summary>
        public static readonly ToolReleaseInfo InteractiveThreeDPdf = new ToolReleaseInfo(
            "Interactive 3D PDF", "0.4.0",
            new ToolRelease("0.4.0", new DateTime(2026, 8, 31), "Saved output path, detail, linked-model, and open-after-export inputs inside each Revit project, with session fallback.", "Added Open File and Open File Location actions to the completion report.", "Replaced the fixed total triangle limit and conversion timeout with chunked scene streaming and one-mesh-at-a-time conversion."),
            new ToolRelease("0.3.1", new DateTime(2026, 8, 27), "Made the exporter window resizable from every edge and corner with a safe minimum size.", "Added responsive anchoring for content, actions, margins, and the version footer.", "Verified the default, minimum, expanded, and 150 percent DPI layouts."),
            new ToolRelease("0.3.0", new DateTime(2026, 8, 27), "Added automatic light and dark ZENTANOR identities that follow the Revit theme.", "Unified export controls and release history with the dual-theme ZENTANOR system."),
            new ToolRelease("0.2.3", new DateTime(2026, 8, 26), "Adopted the ZENTANOR dark engineering interface and custom window chrome.", "Unified export controls, notes, version footer, and geometric button styling."),
            new ToolRelease("0.2.2", new DateTime(2026, 8, 21), "Removed the ViewCube, navigation title, rail background, and footer branding.", "Changed navigation to eight equal compact buttons floating at the far-right page edge.", "Kept Home black and centered every view label precisely."),
            new ToolRelease("0.2.1", new DateTime(2026, 8, 20), "Corrected the PDF camera axis so every saved view looks toward the model.", "Changed Home and every navigation view to fit the complete exported geometry with a comfortable margin.", "Redesigned the navigation rail as a compact minimal view grid."),
            new ToolRelease("0.2.0", new DateTime(2026, 8, 20), "Added a persistent ZALNETRA ViewCube navigation rail beside the interactive model.", "Added Home, Isometric, Front, Back, Left, Right, Top, and Bottom saved views.", "Linked every navigation control with standard PDF GoTo3DView actions without JavaScript."),
            new ToolRelease("0.1.1", new DateTime(2026, 8, 20), "Matched the interactive model camera direction and framing to the active Revit 3D view.", "Preserved Perspective and Isometric projection styles in the exported PDF.", "Centered the initial orbit point and added a close-fit fallback when Revit framing data is unavailable."),
            new ToolRelease("0.1.0", new DateTime(2026, 8, 20), "Added true interactive ZENTANOR model export from the active Revit 3D view.", "Added Balanced, Detailed, and Maximum geometry detail levels.", "Added optional visible Revit link export and session option memory.", "Added a high-resolution current-view preview inside the PDF.", "Bundled the open-source ZENTANOR converter with no paid external application required."));
    }
}
