/*
 * Holds one module catalog as a lookup keyed by module id and release, and answers whether a
 * manifest matches the entry for the catalog's channel. Update builds the new map outside the
 * lock, then swaps channel, issue time and map together under one gate, so readers always see one
 * consistent snapshot. Clear resets to an empty snapshot. The signing-trust wrapper asks the
 * authority for the catalog's issue time and passes that time, not the caller's clock, to an inner
 * trust when it looks up a public key.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Zalnetra.QuasaLin.ModuleHost.Native
{
    internal sealed class ZentanorNativeCatalogAuthority : IZentanorModuleCatalogAuthorityV1
    {
        private readonly object gate = new object();
        private string channel;
        private DateTime issuedUtc;
        private Dictionary<string, ZentanorNativeModuleEntry> entries;

        public ZentanorNativeCatalogAuthority(ZentanorNativeCatalog catalog)
        {
            Update(catalog);
        }

        public void Update(ZentanorNativeCatalog catalog)
        {
            Dictionary<string, ZentanorNativeModuleEntry> next = new Dictionary<string, ZentanorNativeModuleEntry>(StringComparer.Ordinal);
            foreach (ZentanorNativeModuleEntry entry in catalog.Modules)
            {
                // Add throws on a duplicate id and release pair. The state swap happens below, so
                // a failed Update leaves the previous catalog in place.
                next.Add(entry.ModuleId + "\n" + entry.Release, entry);
            }
            lock (gate)
            {
                channel = catalog.Channel;
                issuedUtc = catalog.IssuedUtc;
                entries = next;
            }
        }

        public void Clear()
        {
            lock (gate)
            {
                channel = null;
                issuedUtc = DateTime.MinValue;
                entries = new Dictionary<string, ZentanorNativeModuleEntry>(StringComparer.Ordinal);
            }
        }

        internal bool TryGetInstalledSigningTime(string keyId, out DateTime value)
        {
            lock (gate)
            {
                value = issuedUtc;
                // Fails while the catalog time is not UTC-kinded or is the MinValue set by Clear.
                // On success the value is the catalog's single issue time, the same for every key
                // that any entry lists.
                if (value.Kind != DateTimeKind.Utc || value == DateTime.MinValue) return false;
                foreach (ZentanorNativeModuleEntry entry in entries.Values)
                {
                    if (entry.SigningKeyId == keyId) return true;
                }
                return false;
            }
        }

        public bool IsManifestAuthorized(
            string requestedChannel,
            string moduleId,
            string release,
            string manifestSha256,
            string signingKeyId,
            DateTime utcNow)
        {
            lock (gate)
            {
                ZentanorNativeModuleEntry entry;
                // All four checks must hold, each an ordinal, case-sensitive string comparison.
                // After Clear the map is empty, so the lookup fails.
                return requestedChannel == channel
                    && entries.TryGetValue(moduleId + "\n" + release, out entry)
                    && entry.ManifestSha256 == manifestSha256
                    && entry.SigningKeyId == signingKeyId;
            }
        }
    }

    internal sealed class ZentanorInstalledModuleSigningTrust : IZentanorModuleSigningTrustV1
    {
        private readonly IZentanorModuleSigningTrustV1 trust;
        private readonly ZentanorNativeCatalogAuthority authority;

        internal ZentanorInstalledModuleSigningTrust(IZentanorModuleSigningTrustV1 value,
            ZentanorNativeCatalogAuthority catalog)
        {
            // Rejects a null inner trust or a null authority.
            if (value == null || catalog == null) throw new ArgumentNullException();
            trust = value;
            authority = catalog;
        }

        public bool TryGetPublicKey(string keyId, DateTime utcNow, out RSAParameters publicKey)
        {
            publicKey = new RSAParameters();
            DateTime signedAt;
            // Short-circuits, so the inner trust is consulted only for a key that appears in the
            // installed catalog. Otherwise publicKey stays default.
            return authority.TryGetInstalledSigningTime(keyId, out signedAt)
                && trust.TryGetPublicKey(keyId, signedAt, out publicKey);
        }
    }
}
