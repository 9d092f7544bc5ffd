/*
 * Fixed display labels for the eight groups that found rows are filed under, with All listing them
 * in one set order; rows store and compare these labels as text.
 */
namespace Zalnetra.JalveLio.GlobalFindReplace
{
    internal static class FindGroups
    {
        internal const string Model = "Model Elements", Datums = "Datums & References", Views = "Views & Sheets",
            Annotations = "Annotations & Details", Graphics = "Materials & Graphics", Organization = "Project Organization",
            Systems = "Systems & Engineering Definitions", Print = "Print & Export";
        internal static readonly string[] All = new string[] { Model, Datums, Views, Annotations, Graphics,
            Organization, Systems, Print };
    }
}
