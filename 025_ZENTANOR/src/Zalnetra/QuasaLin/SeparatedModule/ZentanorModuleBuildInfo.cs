/*
 * Compile-time constants that identify the filter selection module: its id, release, runtime
 * family, surface schema hash, target Revit year, command id and entry type.
 */
namespace Zalnetra.QuasaLin.SeparatedModule
{
    internal static class ZentanorModuleBuildInfo
    {
        public const string ModuleId = "filter-selection-plus";
        public const string Release = "0.20.65";
        public const string RuntimeFamily = "netfx";
        public const string SurfaceSchemaSha256 = "25BFBA7EA1C731CA4312F647D4F939FFAF6E1120367ED83E2935872FCC56E826";
        public const int RevitYear = 2021;
        public const string CommandId = "filter-selection-plus";
        /// <summary>
        /// The entry type is a plain fully qualified name string, so moving or renaming that
        /// command class requires updating it here.
        /// </summary>
        public const string EntryType = "ZENTANOR.FilterSelectionPlus.Commands.FilterSelectionPlusCommand";
    }
}
