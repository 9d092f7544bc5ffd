/*
 * Holds the outcome of migrating a legacy catalog: the effective native catalog, the native
 * payload and legacy envelope SHA-256 strings, the legacy path and revision, and an
 * explicit-override flag.
 */
using System.Security.Cryptography;

namespace Zalnetra.QuasaLin.ModuleHost.Native
{
    internal sealed class ZentanorLegacyCatalogMigrationResult
    {
        public ZentanorNativeCatalog EffectiveCatalog { get; private set; }
        public string NativePayloadSha256 { get; private set; }
        public string LegacyEnvelopeSha256 { get; private set; }
        public string LegacyPath { get; private set; }
        public string LegacyRevision { get; private set; }
        public bool ExplicitOverride { get; private set; }

        /// <summary>
        /// Stores each argument unchanged with no checks. The private setters mean values cannot
        /// change after construction.
        /// </summary>
        internal ZentanorLegacyCatalogMigrationResult(
            ZentanorNativeCatalog catalog,
            string nativeHash,
            string legacyHash,
            string path,
            string revision,
            bool explicitOverride)
        {
            EffectiveCatalog = catalog;
            NativePayloadSha256 = nativeHash;
            LegacyEnvelopeSha256 = legacyHash;
            LegacyPath = path;
            LegacyRevision = revision;
            ExplicitOverride = explicitOverride;
        }
    }
}
