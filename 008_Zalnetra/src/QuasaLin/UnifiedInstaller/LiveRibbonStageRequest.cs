namespace Zalnetra.QuasaLin.UnifiedInstaller
{
    /// <summary>
    /// One live-ribbon staging request: the unpacked bundle, its signed catalog, where to stage
    /// them, and the frozen manifest hash the bundle must match.
    /// </summary>
    internal sealed class LiveRibbonStageRequest
    {
        public string BundleRoot { get; set; }
        public string SignedCatalogPath { get; set; }
        public string DestinationRoot { get; set; }
        public string ExpectedManifestSha256 { get; set; }
        public string Channel { get; set; }
        public int RevitYear { get; set; }
        public string InstalledCoreVersion { get; set; }
        /// <summary>
        /// Whether a catalog may be installed where none exists yet.
        /// </summary>
        public bool AllowFreshCatalog { get; set; }
    }
}
