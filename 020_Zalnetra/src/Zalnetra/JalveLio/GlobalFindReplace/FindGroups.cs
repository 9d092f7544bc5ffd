/*
 * Fixed labels for the eight groups that found names are filed under, with All listing them in one
 * fixed order.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Zalnetra.JalveLio.GlobalFindReplace
{
    internal static class FindGroups
    {
        internal const string Model = "Model Elements";
        internal const string Datums = "Datums & References";
        internal const string Views = "Views & Sheets";
        internal const string Annotations = "Annotations & Details";
        internal const string Graphics = "Materials & Graphics";
        internal const string Organization = "Project Organization";
        internal const string Systems = "Systems & Engineering Definitions";
        internal const string Print = "Print & Export";
        /// <summary>
        /// This order is separate from FindJob.Rows, which sorts groups alphabetically by label.
        /// </summary>
        internal static readonly string[] All = new string[] { Model, Datums, Views, Annotations, Graphics, Organization, Systems, Print };

    }
}
