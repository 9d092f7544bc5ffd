/*
 * Constants for the split-floor module's identity, runtime, schema hash, Revit year and command
 * entry type. ZentanorSeparatedToolModule writes the same values as literals, so both must change
 * together.
 */
namespace Zalnetra.QuasaLin.SeparatedModule
{
    internal static class ZentanorModuleBuildInfo
    {
        public const string ModuleId = "split-floor";
        public const string Release = "0.1.2";
        public const string RuntimeFamily = "net8";
        public const string SurfaceSchemaSha256 = "2BA84B15392F858B29DB3DCC579C880B64D5A588A8916E1E20CACD054335C633";
        public const int RevitYear = 2025;
        public const string CommandId = "split-floor";
        public const string EntryType = "ZENTANOR.SplitFloor.SplitFloorCommand";
    }
}
