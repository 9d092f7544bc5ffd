/*
 * Fixed build constants for one custom Revit tool module: its identity, release, schema and
 * runtime digests, the runtime assembly's relative path, the names of the reflective entry,
 * quiescence and stop hooks, and the command table the host binds.
 */
using System;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.CustomToolModule
{
    internal static class ZentanorCustomBuildInfo
    {
        internal const string ModuleId = "cpt-refamily";
        internal const string Release = "0.5.4";
        internal const string RuntimeFamily = "netfx";
        internal const string SurfaceSchemaSha256 = "3A7AE55C286A9FAD3496B75990D3D012E408D12806B6D4CCA0990FC4DA09DBC6";
        internal const string RuntimeFile = "runtime/Zalnetra.InPlaceFamilies.R2022.V0_5_4.dll";
        internal const string RuntimeSha256 = "4CF3123625DC91BF44A4B891E45A6032C6CF01CC46F75FC246D1AF151609C826";
        internal const string EntryType = "Zalnetra.InPlaceFamilies.ReFamilyEntry";
        internal const string EntryMethod = "Execute";
        internal const string Kind = "static";
        internal const string QuiescenceType = "Zalnetra.InPlaceFamilies.ReFamilyEntry";
        internal const string QuiescenceMethod = "IsQuiescent";
        internal const string StopMethod = "";
        internal const int RevitYear = 2022;
        /// <summary>
        /// Each binding pairs a command id with the command class that forwards to the module; a
        /// new array is built on every call.
        /// </summary>
        internal static ZentanorCommandBinding[] Commands()
        {
            return new ZentanorCommandBinding[]
            {
                new ZentanorCommandBinding{CommandId="cpt-refamily",EntryType="Zalnetra.QuasaLin.CustomToolModule.ZentanorToolCommand0"},
            };
        }

        /// <summary>
        /// Maps a command id to the extra int argument for the entry method; unknown ids throw
        /// instead of falling through.
        /// </summary>
        internal static int Direction(string id)
        {
            switch (id)
            {
                case "cpt-refamily": return 0;
                default: throw new InvalidOperationException("Unknown custom command.");
            }
        }
    }
}
