/*
 * Holds compile-time constants that describe one separately packaged module: its identifier,
 * release, runtime family, a SHA-256 hex string, target Revit year, command identifier and the
 * full name of its entry type.
 */
namespace Zalnetra.QuasaLin.SeparatedModule
{
    internal static class ZentanorModuleBuildInfo
    {
        public const string ModuleId = "zoom-selection";
        public const string Release = "0.2.0";
        public const string RuntimeFamily = "netfx";
        public const string SurfaceSchemaSha256 =
            "AA16ABDDA9D58D68F975BE2CF1FBF75A126EC59FD35C3481574A1F7F334461A1";
        public const int RevitYear = 2024;
        public const string CommandId = "zoom-selection";
        public const string EntryType = "Rocks.ArrayFamilyByPath.ZoomSelectionCommand";
    }
}
