namespace Zalnetra.QuasaLin.SeparatedModule {
    /// <summary>Portable-module build metadata.</summary>
    internal static class ZentanorModuleBuildInfo {
        /// <summary>Stable module identifier.</summary>
        public const string ModuleId = "model-check";
        /// <summary>Release version.</summary>
        public const string Release = "0.2.0";
        /// <summary>Target runtime family.</summary>
        public const string RuntimeFamily = "netfx";
        /// <summary>Surface schema hash.</summary>
        public const string SurfaceSchemaSha256 = "0F09BCD2B780AFB066A80C3F1CAD3D745ED5A522284A97921DE6DC5ECDCE35E3";
        /// <summary>Target Revit year.</summary>
        public const int RevitYear = 2020;
        /// <summary>Command identifier.</summary>
        public const string CommandId = "model-check";
        /// <summary>Entry type.</summary>
        public const string EntryType = "Rocks.ArrayFamilyByPath.ModelCheckCommand";
    }
}
