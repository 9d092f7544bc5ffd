/*
 * Defines the data model for a ribbon tool catalog and turns a set of tool definitions into a
 * checked, ordered layout. Each tool definition carries presentation text, light and dark icons
 * with hashes, and implementation details: a built-in command type or an assembly file, name,
 * version, length, hash and entry type. The planner rejects null, blank or duplicate ids, splits
 * tools between the Tools panel and the experimental list, and sorts each list by Order and then
 * Id. If either list exceeds the capacity the caller passes in, the planner throws a dedicated
 * restart-required exception. The reload result records the outcome and counts and formats them as
 * a message for the user.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Drawing;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.CSharp;
using Rectangle = System.Drawing.Rectangle;

namespace Zalnetra.QuasaLin.LiveRibbon
{
    /// <summary>
    /// Plain mutable record for one ribbon tool; Id is its identity and every other property
    /// describes how it looks or what it runs.
    /// </summary>
    internal sealed class ZentanorRibbonToolDefinition
    {
        public string Id { get; set; }
        public ZentanorRibbonPanelKind Panel { get; set; }
        public int Order { get; set; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public string LargeIcon { get; set; }
        public string LargeIconDark { get; set; }
        public string SmallIcon { get; set; }
        public string SmallIconDark { get; set; }
        public ZentanorRibbonToolSource Source { get; set; }
        public Type BuiltInCommandType { get; set; }
        public string Release { get; set; }
        public string AssemblyFile { get; set; }
        public string AssemblyName { get; set; }
        public string AssemblyVersion { get; set; }
        public long AssemblyLength { get; set; }
        public string AssemblySha256 { get; set; }
        public string EntryType { get; set; }
        public string LargeIconSha256 { get; set; }
        public string LargeIconDarkSha256 { get; set; }
        public string SmallIconSha256 { get; set; }
        public string SmallIconDarkSha256 { get; set; }

        /// <summary>
        /// Shallow copy. Every property is a value, a string or a Type, so setting a property on
        /// the copy leaves the original unchanged.
        /// </summary>
        public ZentanorRibbonToolDefinition Clone()
        {
            return (ZentanorRibbonToolDefinition)MemberwiseClone();
        }

        /// <summary>
        /// Compares every property except Id, so two entries for the same tool can be checked for
        /// any visible or behavioral change. Strings go through Same, so null and "" count as
        /// equal, while "Run" and "run" differ. A null other gives false.
        /// </summary>
        public bool HasSamePresentationAndImplementation(
            ZentanorRibbonToolDefinition other)
        {
            return other != null
                && Panel == other.Panel
                && Order == other.Order
                && Source == other.Source
                && BuiltInCommandType == other.BuiltInCommandType
                && Same(Text, other.Text)
                && Same(ToolTip, other.ToolTip)
                && Same(LongDescription, other.LongDescription)
                && Same(LargeIcon, other.LargeIcon)
                && Same(LargeIconDark, other.LargeIconDark)
                && Same(SmallIcon, other.SmallIcon)
                && Same(SmallIconDark, other.SmallIconDark)
                && Same(Release, other.Release)
                && Same(AssemblyFile, other.AssemblyFile)
                && Same(AssemblyName, other.AssemblyName)
                && Same(AssemblyVersion, other.AssemblyVersion)
                && AssemblyLength == other.AssemblyLength
                && Same(AssemblySha256, other.AssemblySha256)
                && Same(EntryType, other.EntryType)
                && Same(LargeIconSha256, other.LargeIconSha256)
                && Same(LargeIconDarkSha256, other.LargeIconDarkSha256)
                && Same(SmallIconSha256, other.SmallIconSha256)
                && Same(SmallIconDarkSha256, other.SmallIconDarkSha256);
        }

        /// <summary>
        /// Ordinal comparison with null treated as empty, e.g. Same(null, "") is true.
        /// </summary>
        private static bool Same(string left, string right)
        {
            return string.Equals(
                left ?? string.Empty,
                right ?? string.Empty,
                StringComparison.Ordinal);
        }
    }

    internal sealed class ZentanorRibbonCatalog
    {
        public ZentanorRibbonCatalog()
        {
            Tools = new List<ZentanorRibbonToolDefinition>();
        }

        public string Revision { get; set; }
        /// <summary>
        /// Set only in the constructor, so callers get a list they can fill but never a null one.
        /// </summary>
        public IList<ZentanorRibbonToolDefinition> Tools { get; private set; }
    }

    /// <summary>
    /// Result of ZentanorRibbonLayoutPlanner.Plan. Both lists come back already sorted for display.
    /// </summary>
    internal sealed class ZentanorRibbonLayoutPlan
    {
        public ZentanorRibbonLayoutPlan()
        {
            Tools = new List<ZentanorRibbonToolDefinition>();
            Experimental = new List<ZentanorRibbonToolDefinition>();
        }

        public IList<ZentanorRibbonToolDefinition> Tools { get; private set; }
        public IList<ZentanorRibbonToolDefinition> Experimental { get; private set; }
    }

    internal static class ZentanorRibbonLayoutPlanner
    {
        internal const int ReservedSlotsPerPanel = 24;

        /// <summary>
        /// Checks the whole input in one pass before sorting or testing capacity, so an invalid or
        /// duplicate id is reported before any capacity problem. Example: toolsCapacity 24 with 25
        /// valid Tools-panel entries passes validation and then throws the restart exception. A
        /// null definitions argument throws ArgumentNullException.
        /// </summary>
        public static ZentanorRibbonLayoutPlan Plan(
            IEnumerable<ZentanorRibbonToolDefinition> definitions,
            int toolsCapacity,
            int experimentalCapacity)
        {
            if (definitions == null)
                throw new ArgumentNullException("definitions");
            var plan = new ZentanorRibbonLayoutPlan();
            // Ordinal set, so ids that differ only in case, such as "Draw" and "draw", are treated
            // as two different tools.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var definition in definitions)
            {
                // One bad entry rejects the whole catalog rather than being skipped.
                if (definition == null || string.IsNullOrWhiteSpace(definition.Id))
                    throw new InvalidOperationException(
                        "The ribbon catalog contains an invalid tool.");
                if (!ids.Add(definition.Id))
                    throw new InvalidOperationException(
                        "The ribbon catalog contains a duplicate tool id: " +
                        definition.Id + ".");
                // Any panel kind other than Tools goes to the experimental list.
                if (definition.Panel == ZentanorRibbonPanelKind.Tools)
                    plan.Tools.Add(definition);
                else
                    plan.Experimental.Add(definition);
            }
            Sort(plan.Tools);
            Sort(plan.Experimental);
            // Counts are checked against the caller's capacities, not against
            // ReservedSlotsPerPanel.
            if (plan.Tools.Count > toolsCapacity ||
                plan.Experimental.Count > experimentalCapacity)
                throw new ZentanorRibbonRestartRequiredException(
                    "The verified ribbon catalog needs more reserved " +
                    "slots. Restart Revit after installing a ZENTANOR core " +
                    "update.");
            return plan;
        }

        /// <summary>
        /// Sorts in place, only when the list is a List&lt;T&gt;, which holds for both lists a plan
        /// creates. List.Sort is not stable, but ids are unique after Plan's check, so the Id
        /// tie-break makes the order fixed. Example: (2,"b"), (1,"z"), (2,"a") sorts to z, a, b.
        /// </summary>
        private static void Sort(IList<ZentanorRibbonToolDefinition> items)
        {
            var list = items as List<ZentanorRibbonToolDefinition>;
            if (list == null) return;
            list.Sort((left, right) =>
            {
                var order = left.Order.CompareTo(right.Order);
                return order == 0
                    ? string.CompareOrdinal(left.Id, right.Id)
                    : order;
            });
        }
    }

    /// <summary>
    /// Separate type so callers can tell a capacity shortfall, which needs a restart, apart from
    /// other failures.
    /// </summary>
    internal sealed class ZentanorRibbonRestartRequiredException : Exception
    {
        public ZentanorRibbonRestartRequiredException(string message)
            : base(message) { }
    }

    /// <summary>
    /// Outcome of one reload. Added, Updated, Moved and Removed count tool changes, and
    /// ErrorMessage explains a reload that was not applied.
    /// </summary>
    internal sealed class ZentanorRibbonReloadResult
    {
        public bool Applied { get; set; }
        public bool RestartRequired { get; set; }
        public string Revision { get; set; }
        public string CatalogPath { get; set; }
        public string ErrorMessage { get; set; }
        public int Added { get; set; }
        public int Updated { get; set; }
        public int Moved { get; set; }
        public int Removed { get; set; }

        /// <summary>
        /// When the reload was not applied, the text explains either the restart requirement or
        /// that the ribbon was kept, followed by ErrorMessage. Otherwise it shows the revision, or
        /// "built-in" when Revision is blank, and the four counts, with Removed shown as "Hidden".
        /// </summary>
        public string ToDisplayText()
        {
            if (!Applied)
                return RestartRequired
                    ? "A ZENTANOR core update and Revit restart are required.\r\n\r\n" + ErrorMessage
                    : "The current ribbon was kept unchanged.\r\n\r\n" + ErrorMessage;
            return "Ribbon revision: " +
                (string.IsNullOrWhiteSpace(Revision) ? "built-in" : Revision) +
                "\r\n\r\nAdded: " + Added +
                "\r\nUpdated: " + Updated +
                "\r\nMoved: " + Moved +
                "\r\nHidden: " + Removed;
        }
    }
}
