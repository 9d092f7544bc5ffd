/*
 * Wraps a module signing trust so that public-key lookups pass straight through, and adds an
 * activation check supplied as a delegate. It also defines plain data holders for module entries,
 * external command entries and a parsed catalog. The static helpers accept any trust object. Only
 * this wrapper, with a true activation result, enables clock-independent replay, and only then
 * does InstalledOperationTime cap the clock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.ModuleHost.Native
{
    internal sealed class ZentanorPermanentOfficeCatalogTrust : IZentanorModuleSigningTrustV1
    {
        private readonly IZentanorModuleSigningTrustV1 trust;
        private readonly Func<bool> activated;

        internal ZentanorPermanentOfficeCatalogTrust(IZentanorModuleSigningTrustV1 value,
            Func<bool> officeActivation)
        {
            // Both arguments are required; the exception carries no parameter name.
            if (value == null || officeActivation == null) throw new ArgumentNullException();
            trust = value; activated = officeActivation;
        }

        internal bool HasPermanentActivation
        {
            get
            {
                // Any exception from the delegate counts as not activated, so a failing activation
                // source never enables replay.
                try { return activated(); }
                catch { return false; }
            }
        }

        public bool TryGetPublicKey(string keyId, DateTime utcNow,
            out System.Security.Cryptography.RSAParameters publicKey)
        {
            return trust.TryGetPublicKey(keyId, utcNow, out publicKey);
        }

        internal static bool AllowsClockIndependentReplay(IZentanorModuleSigningTrustV1 value)
        {
            var permanent = value as ZentanorPermanentOfficeCatalogTrust;
            // Any other trust implementation, or null, returns false.
            return permanent != null && permanent.HasPermanentActivation;
        }

        internal static DateTime InstalledOperationTime(
            IZentanorModuleSigningTrustV1 value,
            DateTime utcNow)
        {
            // A time later than this ceiling is replaced by the ceiling only for a permanently
            // activated wrapper; for any other trust, and for every earlier time, utcNow is
            // returned unchanged.
            var ceiling = new DateTime(9999, 12, 30, 0, 0, 0, DateTimeKind.Utc);
            return utcNow > ceiling && AllowsClockIndependentReplay(value)
                ? ceiling
                : utcNow;
        }
    }

    internal sealed class ZentanorNativeModuleEntry
    {
        public string ModuleId;
        public string Release;
        public string ManifestSha256;
        public string SigningKeyId;
        public string ManifestPath;
        public string AccountId;
    }

    internal sealed class ZentanorExternalCommandEntry
    {
        public string ModuleId;
        public string CommandId;
        public string Release;
        public int RevitYear;
        public string AssemblyFile;
        public string AssemblyIdentity;
        public string AssemblyVersion;
        public long AssemblyLength;
        public string AssemblySha256;
        public string EntryType;
        public string AddressedAssemblyPath;

        public string GenerationKey
        {
            get
            {
                // Joins the fields with newlines. AssemblyFile, AssemblyVersion and
                // AddressedAssemblyPath are left out, so two entries that differ only in those
                // fields produce the same key.
                return ModuleId + "\n" + CommandId + "\n" + Release + "\n" +
                    RevitYear.ToString(CultureInfo.InvariantCulture) + "\n" +
                    AssemblyIdentity + "\n" + AssemblyLength.ToString(CultureInfo.InvariantCulture) + "\n" +
                    AssemblySha256 + "\n" + EntryType;
            }
        }
    }

    internal sealed class ZentanorNativeCatalog
    {
        public string Channel;
        public int RevitYear;
        public string CatalogSha256;
        public DateTime IssuedUtc;
        public ZentanorRibbonCatalogV1 Ribbon;
        public List<ZentanorNativeModuleEntry> Modules;
        public List<ZentanorExternalCommandEntry> ExternalCommands;
        public string ResourceRoot;
    }
}
