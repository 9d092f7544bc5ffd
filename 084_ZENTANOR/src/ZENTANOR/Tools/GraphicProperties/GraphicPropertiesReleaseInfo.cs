using Rocks.ArrayFamilyByPath;
using Zalnetra.QuasaLin.SeparatedModule;

namespace ZENTANOR.Tools.GraphicProperties
{
    /// <summary>
    /// The name and version the forms show in their footer.
    /// </summary>
    internal static class GraphicPropertiesReleaseInfo
    {
        public static readonly ToolReleaseInfo Current = new ToolReleaseInfo("Graphic Properties", ZentanorModuleBuildInfo.Release);
    }
}
