/*
 * Holds compile-time constants that describe this filter selection module: its id, release,
 * runtime family, Revit year, command id, entry type name and a schema hash string.
 */
namespace Zalnetra.QuasaLin.SeparatedModule
{
    internal static class ZentanorModuleBuildInfo
    {
        public const string ModuleId = "filter-selection-plus";
        public const string Release = "0.20.65";
        public const string RuntimeFamily = "net8";
        public const string SurfaceSchemaSha256 = "25BFBA7EA1C731CA4312F647D4F939FFAF6E1120367ED83E2935872FCC56E826";
        public const int RevitYear = 2025;
        public const string CommandId = "filter-selection-plus";
        public const string EntryType = "ZENTANOR.FilterSelectionPlus.Commands.FilterSelectionPlusCommand";
    }
}
