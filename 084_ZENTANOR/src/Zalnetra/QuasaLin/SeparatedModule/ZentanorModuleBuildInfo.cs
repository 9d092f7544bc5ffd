/*
 * Compile-time identity of the graphic-properties module, read by ZentanorSeparatedToolModule for
 * its descriptor, load binding and state envelope. ImportState rejects envelopes whose ModuleId
 * differs from this one, and RevitYear becomes both the minimum and the maximum year.
 */
namespace Zalnetra.QuasaLin.SeparatedModule
{
    internal static class ZentanorModuleBuildInfo
    {
        public const string ModuleId = "graphic-properties";
        public const string Release = "0.1.0";
        public const string RuntimeFamily = "netfx";
        public const string SurfaceSchemaSha256 = "CC1E1F0E19EC21E392F6C5A109652078192839652199A9467B240A46782D4EB9";
        public const int RevitYear = 2022;
        public const string CommandId = "graphic-properties-load";
        public const string EntryType = "ZENTANOR.Tools.GraphicProperties.LoadGraphicPropertiesCommand";
    }
}
