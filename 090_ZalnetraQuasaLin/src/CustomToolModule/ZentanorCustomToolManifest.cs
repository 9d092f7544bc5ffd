/*
 * Holds the fixed build metadata of one custom tool module: its id and release, the runtime file
 * name with its expected SHA-256 digest, and the entry and quiescence type names inside that
 * runtime. Commands() turns the module id into the single command binding. The command class below
 * has no logic of its own and passes the same id through its base class to the active module.
 */
using Autodesk.Revit.Attributes;
using Zalnetra.QuasaLin.Modules;
namespace Zalnetra.QuasaLin.CustomToolModule
{
    internal static class ZentanorCustomBuildInfo
    {
        internal const string ModuleId = "smart-exporter", Release = "1.9.21", RuntimeFamily = "netfx";
        internal const string SurfaceSchemaSha256 = "57620DADEF7F6FE6AF9FF1C779AF441198594DC43F229614D13A320759894D96";
        internal const string RuntimeFile = "Zalnetra.JalveLio.SmartExporter.R2024.V1_9_21.dll", RuntimeSha256 = "AB508D256ACE686413483B73BA84689432E3BFBCBAC0DF69331238B1524DDD33";
        internal const string EntryType = "Rocks.ArrayFamilyByPath.SmartExporterCommand", EntryMethod = "", Kind = "exporter", QuiescenceType = "Rocks.ArrayFamilyByPath.SmartExporterSelectionEntry", QuiescenceMethod = "IsQuiescent", StopMethod = "", SelectionTargetRelease = "", SelectionTargetIdentity = "", SelectionTargetSha256 = "";
        internal const int RevitYear = 2024;
        /// <summary>
        /// The command id equals ModuleId. EntryType names ZentanorToolCommand0 defined below.
        /// </summary>
        internal static ZentanorCommandBinding[] Commands() { return new ZentanorCommandBinding[] { new ZentanorCommandBinding { CommandId = ModuleId, EntryType = "Zalnetra.QuasaLin.CustomToolModule.ZentanorToolCommand0" } }; }
        /// <summary>
        /// Maps the module id to 0 and throws InvalidOperationException for any other id, so only
        /// one command id is recognized.
        /// </summary>
        internal static int Direction(string id) { switch (id) { case ModuleId: return 0; default: throw new System.InvalidOperationException("Unknown custom command."); } }
    }
    /// <summary>
    /// Manual transaction mode means Revit opens no transaction around the command, so the runtime
    /// command must manage its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)] public sealed class ZentanorToolCommand0 : ZentanorCustomRuntimeCommand { protected override string CommandId { get { return ZentanorCustomBuildInfo.ModuleId; } } }
}
