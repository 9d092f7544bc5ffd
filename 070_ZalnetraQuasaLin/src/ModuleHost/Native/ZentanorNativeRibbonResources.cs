/*
 * Resolves a ribbon resource under the catalog's resource root to a full path, but only after the
 * file's SHA-256 matches an expected uppercase hex digest. A request naming another catalog hash,
 * an unsafe relative path or a malformed digest is refused, and any exception yields false.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Zalnetra.QuasaLin.ModuleHost.Native
{
    internal sealed class ZentanorNativeRibbonResources : IZentanorRibbonResourceTrustV1
    {
        private readonly string root;
        private readonly string catalogHash;

        public ZentanorNativeRibbonResources(ZentanorNativeCatalog catalog)
        {
            root = Path.GetFullPath(catalog.ResourceRoot);
            catalogHash = catalog.CatalogSha256;
        }

        public bool TryResolve(string requestedCatalogHash, string relativePath, string expectedSha256, out string verifiedFullPath)
        {
            verifiedFullPath = null;
            try
            {
                if (requestedCatalogHash != catalogHash || !ZentanorNativeCatalogStore.SafeRelative(relativePath)
                    || !Regex.IsMatch(expectedSha256 ?? "", "^[A-F0-9]{64}$", RegexOptions.CultureInvariant)) return false;
                // Forward slashes become the platform separator before combining, so "icons/a.png"
                // resolves beneath root.
                string path = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
                string content = Path.Combine(root, "by-hash", expectedSha256);
                // When a content-addressed copy named by the digest exists under by-hash, that
                // copy is used instead of the relative path.
                if (File.Exists(content)) path = content;
                // The separator is appended so that a sibling folder whose name starts with root's
                // name fails the check. Case is ignored.
                if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
                ZentanorNativeCatalogStore.RequireOrdinaryPath(root, path);
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (SHA256 sha = SHA256.Create())
                {
                    // BitConverter emits uppercase hex joined by dashes. Removing the dashes gives
                    // the 64-character form that the pattern above requires.
                    if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") != expectedSha256) return false;
                }
                verifiedFullPath = path;
                return true;
            }
            catch { return false; }
        }
    }
}
