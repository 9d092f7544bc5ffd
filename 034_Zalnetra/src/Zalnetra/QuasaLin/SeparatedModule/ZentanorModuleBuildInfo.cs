/*
 * Compile-time constants naming the module, its release, runtime family, Revit year, command id
 * and entry type name. Being const, the values are copied into referencing assemblies at compile
 * time.
 */
namespace Zalnetra.QuasaLin.SeparatedModule
{
    internal static class ZentanorModuleBuildInfo
    {
        public const string ModuleId = "workset-control";
        public const string Release = "0.1.4";
        public const string RuntimeFamily = "net8";
        public const string SurfaceSchemaSha256 = "BAFBBA439A75FE0A2E42667D19AA1DD6CBD5AF43B2829580446E407AE91F7BF4";
        public const int RevitYear = 2025;
        public const string CommandId = "workset-control";
        public const string EntryType = "Zalnetra.JalveLio.WorksetControl.WorksetControlCommand";
    }
}
