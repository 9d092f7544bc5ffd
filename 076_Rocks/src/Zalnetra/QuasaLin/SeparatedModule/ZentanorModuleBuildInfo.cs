using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.SeparatedModule
{
    /// <summary>
    /// Build constants for this module. They repeat the literals in ZentanorSeparatedToolModule's
    /// Descriptor, Commands and ExportState, so each pair has to be edited together.
    /// </summary>
    internal static class ZentanorModuleBuildInfo
    {
        public const string ModuleId = "floor-layers-tags";
        public const string Release = "0.2.1";
        public const string RuntimeFamily = "netfx";
        public const string SurfaceSchemaSha256 = "EB35E7DA08B7CB2E17E0087A8A97693FDEB7CB69513BCB1EF6DAE88F7546C60E";
        public const int RevitYear = 2022;
        public const string CommandId = "floor-layers-tags";
        /// <summary>
        /// Type name of the command class, held as text and bound by the host rather than through a
        /// compile-time reference.
        /// </summary>
        public const string EntryType = "Rocks.ArrayFamilyByPath.FloorLayersCommand";
    }
}
