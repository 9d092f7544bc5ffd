/*
 * Fixed identity values for this module. ZentanorSeparatedToolModule reads them for its descriptor
 * and its one command binding, using RevitYear as both the minimum and the maximum.
 */
namespace Zalnetra.QuasaLin.SeparatedModule
{
    internal static class ZentanorModuleBuildInfo
    {
        public const string ModuleId = "interactive-3d-pdf";
        public const string Release = "0.4.0";
        public const string RuntimeFamily = "netfx";
        public const string SurfaceSchemaSha256 =
            "4CCA58A280FA0BCFA732A15EBBBF74EF10E615FDA710DB135762682890A9853E";
        public const int RevitYear = 2021;
        public const string CommandId = "interactive-3d-pdf";
        public const string EntryType =
            "Rocks.ArrayFamilyByPath.ThreeDPdfCommand";
    }
}
