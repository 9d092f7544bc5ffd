/*
 * Catalog swaps for a Revit add-in happen as one step, and the trust checks around them are
 * enforced here. A catalog change goes through a transition port in a fixed order: authority, then
 * preflight, a checkpoint, activation, removal, ribbon and commit. On failure, authority,
 * checkpoint and ribbon are each restored separately. Signing keys are found by chaining an
 * RSA-verified thumbprint map to a certificate file or a current-user store. Host assemblies are
 * admitted only by exact full identity, and pinned assemblies only by file length and SHA-256. The
 * fixed Revit command classes all forward to ZentanorNativeRuntime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.Modules;
using Zalnetra.QuasaLin.Revit;
using Zalnetra.QuasaLin.Revit.PlatformObjectHost;

namespace Zalnetra.QuasaLin.ModuleHost.Native
{
    #region ZentanorNativeGenerationPolicy.cs
    // ZentanorNativeGenerationPolicy.cs

    // Catalog replacement is the native generation boundary.
    internal static class ZentanorNativeCatalogTransition
    {
        /// <summary>
        /// Works out which modules need a new generation and which disappear, then drives the port.
        /// Example: previous {A r1, B r1}, next {A r1, B r2, C r1} gives activate [B, C] and remove
        /// []; A is kept untouched.
        /// </summary>
        public static void Apply(ZentanorNativeCatalog previous, ZentanorNativeCatalog next, IZentanorNativeCatalogTransitionPort port)
        {
            // A null previous is allowed and means a first load, so nothing is removed and every
            // module activates.
            if (next == null || port == null) throw new ArgumentNullException();
            var activate = new System.Collections.Generic.List<ZentanorNativeModuleEntry>();
            var remove = Removed(previous, next);
            foreach (ZentanorNativeModuleEntry item in next.Modules)
            {
                // New identities and changed same-identity artifacts both
                // replace a generation; unchanged artifacts are retained.
                var old = Find(previous, item.ModuleId);
                // Release and manifest hash are compared with string equality, so any difference
                // in either replaces the generation.
                if (old == null || old.Release != item.Release || old.ManifestSha256 != item.ManifestSha256) activate.Add(item);
            }
            // Records whether a checkpoint is open, so rollback is only attempted after
            // BeginCheckpoint has returned.
            bool active = false;
            // Authority switches to the new catalog before preflight, so the preflight calls see
            // next; the catch block puts previous back, or clears authority when there was none.
            port.SetAuthority(next);
            try
            {
                port.PreflightRibbon(next);
                // Every module in next is preflighted, including unchanged ones, while only
                // changed modules are activated later.
                foreach (ZentanorNativeModuleEntry item in next.Modules) port.PreflightActivate(item);
                foreach (ZentanorNativeModuleEntry item in remove) port.PreflightRemove(item.ModuleId);
                // The checkpoint covers only activated and removed ids; retained modules are not
                // listed.
                var owner = new System.Collections.Generic.List<string>();
                foreach (ZentanorNativeModuleEntry item in activate) owner.Add(item.ModuleId);
                foreach (ZentanorNativeModuleEntry item in remove) owner.Add(item.ModuleId);
                // Begin only after ribbon and every module has survived every
                // reversible preflight.
                port.BeginCheckpoint(owner.ToArray());
                // If BeginCheckpoint itself throws, this stays false and no rollback is requested.
                active = true;
                // Activation runs before removal, and the ribbon is applied only after both, just
                // ahead of the commit.
                foreach (ZentanorNativeModuleEntry item in activate) port.Activate(item);
                foreach (ZentanorNativeModuleEntry item in remove) port.Remove(item.ModuleId);
                port.ApplyRibbon(next);
                port.CommitCheckpoint();
                active = false;
            }
            catch (Exception ex)
            {
                // Each restore step has its own try, so one failing step does not skip the others;
                // their messages are collected instead.
                var failures = new System.Collections.Generic.List<string>();
                try { if (previous == null) port.ClearAuthority(); else port.SetAuthority(previous); }
                catch (Exception restore) { failures.Add("authority:" + restore.Message); }
                if (active) try { port.RollbackCheckpoint(); } catch (Exception c) { failures.Add("checkpoint:" + c.Message); }
                // RestoreRibbon receives previous even when it is null, leaving the port to decide
                // what an empty prior ribbon means.
                try { port.RestoreRibbon(previous); } catch (Exception restore) { failures.Add("ribbon:" + restore.Message); }
                // The original exception stays as the inner exception; the rollback text is
                // appended only when some restore step failed.
                throw new InvalidOperationException(ex.Message + (failures.Count == 0 ? string.Empty : " Rollback failed: " + string.Join(", ", failures.ToArray()) + ". Restart Revit before retrying."), ex);
            }
        }

        /// <summary>
        /// Returns previous entries whose id is absent from next, compared ordinally; the result is
        /// empty when previous is null.
        /// </summary>
        private static System.Collections.Generic.List<ZentanorNativeModuleEntry> Removed(ZentanorNativeCatalog previous, ZentanorNativeCatalog next)
        {
            var result = new System.Collections.Generic.List<ZentanorNativeModuleEntry>();
            if (previous == null) return result;
            var retained = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            foreach (ZentanorNativeModuleEntry item in next.Modules) retained.Add(item.ModuleId);
            foreach (ZentanorNativeModuleEntry item in previous.Modules) if (!retained.Contains(item.ModuleId)) result.Add(item);
            return result;
        }

        /// <summary>
        /// Returns the first entry with an ordinally equal id, or null for a null catalog or no
        /// match.
        /// </summary>
        private static ZentanorNativeModuleEntry Find(ZentanorNativeCatalog catalog, string id)
        {
            if (catalog != null) foreach (ZentanorNativeModuleEntry item in catalog.Modules) if (item.ModuleId == id) return item;
            return null;
        }
    }
    #endregion

    #region ZentanorNativeExternalCommandPolicy.cs
    // ZentanorNativeExternalCommandPolicy.cs

    internal static class ZentanorExternalCommandTransition
    {
        /// <summary>
        /// Blocks a catalog swap while a previous command whose generation key changed, or which
        /// was dropped, still holds leases on its module. The first busy module found stops the
        /// check.
        /// </summary>
        public static void EnsureIdle(ZentanorNativeCatalog previous, ZentanorNativeCatalog next, Func<string, int> outstandingLeases)
        {
            if (outstandingLeases == null) throw new ArgumentNullException("outstandingLeases");
            // With no previous commands there is nothing in flight that could clash with the new
            // catalog.
            if (previous == null || previous.ExternalCommands == null) return;
            foreach (ZentanorExternalCommandEntry previousCommand in previous.ExternalCommands)
            {
                ZentanorExternalCommandEntry nextCommand = Find(next, previousCommand.CommandId);
                // Only an exact generation-key match skips the lease check; a null next catalog
                // makes every previous command count as changed.
                if (nextCommand != null && nextCommand.GenerationKey == previousCommand.GenerationKey) continue;
                // A changed command cannot single-flight against two module
                // instances. Retain the atomic catalog and require user drain.
                if (outstandingLeases(previousCommand.ModuleId) != 0) throw new InvalidOperationException("External module " + previousCommand.ModuleId + " is busy. Close its active command or window, then reload again.");
            }
        }

        /// <summary>
        /// Returns null when the catalog or its command list is null, so absent lists behave like
        /// an empty one.
        /// </summary>
        private static ZentanorExternalCommandEntry Find(ZentanorNativeCatalog catalog, string commandId)
        {
            if (catalog == null || catalog.ExternalCommands == null) return null;
            foreach (ZentanorExternalCommandEntry command in catalog.ExternalCommands) if (command.CommandId == commandId) return command;
            return null;
        }
    }
    #endregion

    #region ZentanorNativeRibbonLifecycleBinding.cs
    // Keep the signed ribbon manifest declarative. Lifecycle owns which
    // concrete control every manifest command binds to.
    internal static class ZentanorNativeRibbonBinding
    {
        /// <summary>
        /// Binds each command of ribbon items whose module is in the catalog to a concrete control,
        /// after the caller validates it against that module's release.
        /// </summary>
        public static void BindLifecycleControls(ZentanorNativeCatalog catalog, Func<string, object> resolveControl, Action<string, string, string, string> validateCommand, Action<string, object> bindControl)
        {
            if (catalog == null || catalog.Ribbon == null || catalog.Ribbon.Items == null || catalog.Modules == null || resolveControl == null || validateCommand == null || bindControl == null) throw new ArgumentNullException();
            var modules = new Dictionary<string, ZentanorNativeModuleEntry>(StringComparer.Ordinal);
            // Dictionary.Add throws on a repeated module id, so a catalog with duplicate ids fails
            // before any binding.
            foreach (ZentanorNativeModuleEntry item in catalog.Modules) modules.Add(item.ModuleId, item);
            foreach (ZentanorRibbonItemV1 item in catalog.Ribbon.Items)
            {
                ZentanorNativeModuleEntry module;
                // Ribbon items for modules outside this catalog are skipped, not rejected.
                if (!modules.TryGetValue(item.ModuleId, out module)) continue;
                if (item.Commands == null || item.Commands.Length == 0) throw new InvalidDataException("A lifecycle-owned ribbon item has no command.");
                foreach (ZentanorRibbonCommandV1 command in item.Commands)
                {
                    // The ribbon command is a control, not a second
                    // authority. Validate it against the module generation.
                    validateCommand(module.ModuleId, module.Release, command.CommandId, command.EntryType);
                    // A missing control throws, but bindings already made by earlier iterations
                    // are not undone here.
                    object resolved = resolveControl(command.CommandId);
                    if (resolved == null) throw new InvalidDataException("A lifecycle-owned ribbon command has no native control: " + command.CommandId + ".");
                    bindControl(command.CommandId, resolved);
                }
            }
        }
    }
    #endregion

    #region ZentanorGraphicContextMenuPolicy.cs
    // ZentanorGraphicContextMenuPolicy.cs

    internal static class ZentanorGraphicContextMenuPolicy
    {
        /// <summary>
        /// A null delegate yields false; the load action is asked first and the save action only if
        /// load is available.
        /// </summary>
        public static bool ShouldOffer(Func<string, bool> isCommandAvailable)
        {
            // The menu is offered only when both graphics actions are available.
            return isCommandAvailable != null && isCommandAvailable("graphic-properties-load") && isCommandAvailable("graphic-properties-save");
        }
    }
    #endregion

    #region ZentanorNativeChannelPolicy.cs
    internal static class ZentanorNativeChannelPolicy
    {
        /// <summary>
        /// Only "beta", in any letter case, maps to "Review"; null and every other value map to
        /// "Production".
        /// </summary>
        public static string FromLegacyUpdateChannel(string value)
        {
            return string.Equals(value, "beta", StringComparison.OrdinalIgnoreCase) ? "Review" : "Production";
        }
    }
    #endregion

    #region ZentanorNativeSigningTrust.cs
    // ZentanorNativeSigningTrust.cs

    /// The Revit DLL carries the root of trust.
    internal static class ZentanorAuthenticatedCertificateMap
    {
        /// <summary>
        /// The signature is read from a sibling file named by appending ".signature" to the map
        /// path.
        /// </summary>
        public static Dictionary<string, string> Load(string path, RSAParameters anchor)
        {
            return Load(File.ReadAllBytes(path), File.ReadAllBytes(path + ".signature"), anchor);
        }
        /// <summary>
        /// Canonical form: a header line, then one or more "name=thumbprint" lines, then "end", and
        /// a final newline. For example, "ZENTANOR-TRUSTED-CERTIFICATES/2\nA=&lt;40 hex&gt;\nend\n"
        /// splits into 4 parts with an empty last part.
        /// </summary>
        public static Dictionary<string, string> Load(byte[] canonical, byte[] signature, RSAParameters anchor)
        {
            // The signature is checked over the raw bytes before any decoding, so unsigned content
            // is never parsed.
            Verify(canonical, signature, anchor);
            // The strict decoder throws on invalid UTF-8 rather than substituting characters.
            string text = new UTF8Encoding(false, true).GetString(canonical);
            // Carriage returns are refused, so only the LF form whose bytes were signed is
            // accepted.
            if (text.IndexOf('\r') >= 0 || !text.EndsWith("\n", StringComparison.Ordinal)) throw new InvalidDataException("Trusted certificate mapping is not canonical.");
            var lines = text.Split(new[] { '\n' });
            if (lines.Length < 3 || lines[0] != "ZENTANOR-TRUSTED-CERTIFICATES/2" || lines[lines.Length - 2] != "end" || lines[lines.Length - 1] != "") throw new InvalidDataException("Trusted certificate mapping is invalid.");
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            // Records lie between the header and the "end" line; in the four-part example only
            // index 1 is read.
            for (int index = 1; index < lines.Length - 2; index++)
            {
                var pair = lines[index].Split('=');
                // Splitting on '=' means a name containing '=' yields more than two parts and is
                // rejected. Names must be 1 to 80 characters, thumbprints exactly 40 hex digits,
                // and a repeated name fails.
                if (pair.Length != 2 || pair[0].Length < 1 || pair[0].Length > 80 || pair[1].Length != 40 || pair[1].Any(c => !Uri.IsHexDigit(c)) || result.ContainsKey(pair[0])) throw new InvalidDataException("Trusted certificate record is invalid.");
                // Thumbprints are upper-cased to match the locator's normalized form.
                result.Add(pair[0], pair[1].ToUpperInvariant());
            }
            // At least one record and at most 32 are allowed, so a header immediately followed by
            // "end" fails here.
            if (result.Count < 1 || result.Count > 32) throw new InvalidDataException("Trusted certificate mapping count is invalid.");
            return result;
        }
        private static void Verify(byte[] content, byte[] signature, RSAParameters anchor)
        {
            // Size limits apply before any crypto: content 1 to 65536 bytes, signature 128 to 1024
            // bytes.
            if (content == null || content.Length < 1 || content.Length > 65536 || signature == null || signature.Length < 128 || signature.Length > 1024)
                throw new InvalidDataException("Trusted certificate mapping exceeds bounds.");
            // Any other failure from key import or verification is rewrapped, so callers see a
            // single InvalidDataException type.
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(anchor);
                    // RSACryptoServiceProvider verifies a PKCS#1 v1.5 signature over the SHA-256
                    // digest of the content.
                    if (!rsa.VerifyData(content, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("Trusted certificate mapping signature is invalid.");
                }
            }
            catch (InvalidDataException) { throw; }
            catch (Exception error) { throw new InvalidDataException("Trusted certificate mapping signature is invalid.", error); }
        }
    }

    /// Opens only exact thumbprint matches.
    internal static class ZentanorWindowsCertificateLocator
    {
        /// <summary>
        /// Search order is the pinned certificate file, then a sibling file named after the
        /// thumbprint, then the current-user stores. The first exact match wins.
        /// </summary>
        public static X509Certificate2 Find(string pinnedCertificatePath, string authenticatedThumbprint)
        {
            // A malformed thumbprint returns null without touching the file system or stores.
            string wanted = Normalize(authenticatedThumbprint); if (wanted == null) return null;
            var result = FindFile(pinnedCertificatePath, wanted);
            if (result == null && !string.IsNullOrEmpty(pinnedCertificatePath)) result = FindFile(Path.Combine(Path.GetDirectoryName(pinnedCertificatePath), "module-signing-" + wanted + ".cer"), wanted);
            return result ?? FindCurrentUser(wanted);
        }
        private static X509Certificate2 FindFile(string path, string thumbprint)
        {
            // Any load error, including a null or missing path, is swallowed and gives null; a
            // certificate that does not match is disposed.
            try { var cert = new X509Certificate2(path); if (Normalize(cert.Thumbprint) == thumbprint) return cert; cert.Dispose(); } catch { }
            return null;
        }
        private static X509Certificate2 FindCurrentUser(string thumbprint)
        {
            // Stores are searched in the order My, Root, TrustedPublisher.
            StoreName[] names = { StoreName.My, StoreName.Root, StoreName.TrustedPublisher };
            foreach (var name in names)
            {
                using (var store = new X509Store(name, StoreLocation.CurrentUser))
                {
                    try
                    {
                        // OpenExistingOnly makes a missing store throw; the empty catch then moves
                        // on to the next store.
                        store.Open(OpenFlags.OpenExistingOnly);
                        foreach (var cert in store.Certificates)
                            if (Normalize(cert.Thumbprint) == thumbprint) return new X509Certificate2(cert);
                    }
                    catch { }
                }
            }
            return null;
        }
        /// <summary>
        /// Removes spaces and upper-cases, then requires exactly 40 hex characters. For example,
        /// "ab cd" plus 36 more hex digits becomes "ABCD…". Tabs and other whitespace are not
        /// removed, so they fail the check.
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            string v = value.Replace(" ", string.Empty).ToUpperInvariant();
            if (v.Length != 40) return null;
            foreach (char c in v) if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F'))) return null;
            return v;
        }
    }

    internal sealed class ZentanorWindowsCertificateTrust : IZentanorModuleSigningTrustV1
    {
        private const string ProductionCoreModulus = "l81gYclielfsc8Aip+JRE4Pl9c0A/nyNTsLQCW0gHhV78aW/K47cShBTUD3YVLfuDfJ8JsU/B2a0bbGygp5ErSfqglzNjoOVMwb/ByauRPffdMOkyTK2P0pxowNDtIL/QOqzKGd8uSW1icyDz8JqmVNEW5NxiD6vTDg1xOhRFPm3X/JF+J3jvvNW0OS2xhDPTwmekmWkKWyeL9WTJ0qKtiUbQJ0DUsypAYE97uFvyEZs4bnCbpIXZBFs768vAUA+YElVW0f1fmVJohXFdmXLxlRu2JZSYzPAO55drSnoEQCu/BI1m2YrMbJeOzIQqajce8FMXuJkqa5A+5dvwTFYENwMQV9a/fIFY+hozRp5i1X6sQkJlfaIxstPoAyLfS/oqPruJDYpkET7J0OMXdrYHF33RLmK6EjwmjjH7p4SR+Yfk0XjdoxxIzaNMS5fX+on1yC4Mey2QaIqUmFjVfYDAluJL2l5zJeVOJ8bmTliawt2bxsw70Erzzhtfc5I2kXV";
        private const string ProductionCoreExponent = "AQAB";
        private readonly Dictionary<string, string> thumbprints;
        private readonly string pinnedCertificatePath;
        /// <summary>
        /// The public constructor always uses the built-in anchor; the internal one accepts another
        /// key.
        /// </summary>
        public ZentanorWindowsCertificateTrust(string allowlistPath) : this(allowlistPath, DefaultAnchor()) { }
        internal ZentanorWindowsCertificateTrust(string allowlistPath, RSAParameters anchor)
        {
            // A bad map or signature throws out of the constructor, so no trust object exists
            // without a verified map.
            thumbprints = ZentanorAuthenticatedCertificateMap.Load(allowlistPath, anchor);
            // The pinned certificate is expected next to the allowlist under a fixed file name.
            pinnedCertificatePath = Path.Combine(Path.GetDirectoryName(allowlistPath), "module-signing.cer");
        }
        /// <summary>
        /// Resolves keyId to thumbprint, thumbprint to certificate, and certificate to an RSA
        /// public key, returning false at the first missing or unacceptable step.
        /// </summary>
        public bool TryGetPublicKey(string keyId, DateTime utcNow, out RSAParameters publicKey)
        {
            publicKey = default(RSAParameters);
            string thumbprint;
            if (!thumbprints.TryGetValue(keyId, out thumbprint)) return false;
            using (var certificate = ZentanorWindowsCertificateLocator.Find(pinnedCertificatePath, thumbprint))
            {
                // The certificate's validity bounds are converted to UTC before comparison, so
                // utcNow must already be UTC.
                if (certificate == null || utcNow < certificate.NotBefore.ToUniversalTime() || utcNow > certificate.NotAfter.ToUniversalTime()) return false;
                using (RSA rsa = certificate.GetRSAPublicKey())
                {
                    // Bound the key size accepted from the certificate.
                    if (rsa == null || rsa.KeySize < 2048 || rsa.KeySize > 4096) return false;
                    // Passing false exports only the public parameters.
                    publicKey = rsa.ExportParameters(false);
                    return true;
                }
            }
        }
        private static RSAParameters DefaultAnchor()
        {
            return new RSAParameters { Modulus = Convert.FromBase64String("tgcm9LBZ0UIKkKOqyZa2/KD+M2iNq1hJLi39sgBnsiIPIPGD+nIVkC+A8u5kueoSXVGLXaGWucaQR2HlTO49yWZx9vDzrDO0+iFsiE5lzBMLjQE92GCLDDCvXZo0vs7Lt8I+ZdGw6y4HPrXqErrod9jJpkx54+c/kLGm9CQ7qLHuxU6BxZa+b1PmNRl7XWyRlh/simIwdGNrepv4ZFA9+21vI2ENvgZ6qe9KhqMIL8oss9VZNaq6jWrRzAJVBPWFMxrrM54AQKLaeapi0WW4naHSW79ZkDRD+6mkqeLA7MEQbDmlTjF+e3yzdFyADLyYfYmbNO3ZniefN+M+124xe7lsHbp+sdzxpaDEhv4oSkGOgcfUxf3fJyycuekHd3dCWij6BzF+qKshFdqaaCMp6wodW3MGXDAD9YKdramONkPNOmWwfE1NJJLjkYJboGLwbShCCbJVaIim0U7NK/K7MxDa6VPtlLQof5a5fgcdnQg2FpsAZRcV+okoQ0a/2oIh"), Exponent = Convert.FromBase64String(ProductionCoreExponent) };
        }
    }
    #endregion

    #region ZentanorNativeHostTrust.cs
    // ZentanorNativeHostTrust.cs

    public sealed class ZentanorRevitHostAssemblyTrust : IZentanorHostAssemblyTrustV1
    {
        // Keep the Revit server surface explicit; no ambient assembly or
        // namespace match can become a module server dependency.
        private readonly HashSet<string> identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each Add records one assembly's full identity; nothing is matched by prefix.
        /// </summary>
        public ZentanorRevitHostAssemblyTrust()
        {
            // Root both the exact Revit SDK surface loaded by Revit and the
            // ordinary framework types it uses.
            Add(typeof(object).Assembly);
            Add(typeof(System.Uri).Assembly);
            Add(typeof(System.Linq.Enumerable).Assembly);
            Add(typeof(System.Security.Cryptography.SHA256).Assembly);
            Add(typeof(System.Runtime.Serialization.DataContractAttribute).Assembly);
            Add(typeof(System.Windows.Forms.Form).Assembly);
            Add(typeof(System.Drawing.Image).Assembly);
            Add(typeof(System.Windows.Media.Imaging.BitmapImage).Assembly);
            Add(typeof(System.Windows.DependencyObject).Assembly);
            Add(typeof(Autodesk.Revit.DB.Element).Assembly);
            Add(typeof(Autodesk.Revit.UI.ExternalCommandData).Assembly);
            Add(typeof(Zalnetra.QuasaLin.Modules.IZentanorModuleV1).Assembly);
            Add(typeof(ZentanorModulePlatformBootstrap).Assembly);
            // Identities from the generated list are added on top of the framework and Revit
            // assemblies above.
            foreach (string item in ZentanorGeneratedHostAssemblyTrust.Identities) identities.Add(item);
        }

        public bool IsAllowedHostAssembly(System.Reflection.AssemblyName requestedIdentity)
        {
            // The match is on the full name, including version, culture and public key token,
            // ignoring case; null is refused.
            return requestedIdentity != null && identities.Contains(requestedIdentity.FullName);
        }

        /// No assembly is admitted by namespace or simple name.
        private void Add(System.Reflection.Assembly assembly)
        {
            identities.Add(assembly.GetName().FullName);
        }
    }

    // The identity/length/hash binding closes the loaded same-name race for
    // a single package path.
    internal static class ZentanorPinnedAssemblyLoader
    {
        /// <summary>
        /// The package file is checked first. An already-loaded assembly with the same full
        /// identity is reused only if its own file also matches, and otherwise LoadFrom is used and
        /// checked again.
        /// </summary>
        public static Assembly LoadExact(string packagePath, string expectedIdentity, long expectedLength, string expectedSha256)
        {
            string full = Path.GetFullPath(packagePath);
            VerifyFile(full, expectedLength, expectedSha256);
            // The first loaded match is returned or throws; a mismatch does not fall back to
            // loading the package.
            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!string.Equals(loaded.FullName, expectedIdentity, StringComparison.Ordinal)) continue;
                VerifyLoadedAssembly(loaded, expectedLength, expectedSha256);
                return loaded;
            }
            Assembly result = Assembly.LoadFrom(full);
            // LoadFrom may produce a different identity than expected, and that throws even though
            // the file hash matched.
            if (!string.Equals(result.FullName, expectedIdentity, StringComparison.Ordinal)) throw new InvalidDataException("The pinned assembly identity changed.");
            VerifyLoadedAssembly(result, expectedLength, expectedSha256);
            return result;
        }
        private static void VerifyLoadedAssembly(Assembly assembly, long expectedLength, string expectedSha256)
        {
            string location;
            // Location can throw or be empty for assemblies without a backing file; both cases are
            // treated as unverifiable.
            try { location = assembly.Location; } catch (Exception error) { throw new InvalidDataException("The pinned assembly location is unavailable.", error); }
            if (string.IsNullOrWhiteSpace(location)) throw new InvalidDataException("The pinned assembly location is unavailable.");
            VerifyFile(Path.GetFullPath(location), expectedLength, expectedSha256);
        }
        private static void VerifyFile(string path, long expectedLength, string expectedSha256)
        {
            var info = new FileInfo(path);
            // Length is checked before hashing, which is the cheaper test.
            if (!info.Exists || info.Length != expectedLength) throw new InvalidDataException("The pinned assembly length changed.");
            string actual;
            // FileShare.Read lets other readers open the file during hashing but refuses writers.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = System.Security.Cryptography.SHA256.Create()) actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            if (!string.Equals(actual, expectedSha256, StringComparison.Ordinal)) throw new InvalidDataException("The pinned assembly hash changed.");
        }
    }
    #endregion

    #region ZentanorNativeRuntime.cs
    // ZentanorNativeRuntime.cs

    public sealed class ZentanorModulePlatformApplication : IExternalApplication
    {
        /// <summary>
        /// Passes this assembly's location to the runtime; any startup exception is recorded, shown
        /// to the user, and reported as Failed.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                ZentanorNativeRuntime.Initialize(application, Assembly.GetExecutingAssembly().Location);
                return Result.Succeeded;
            }
            catch (Exception error) { ZentanorNativeRuntime.SetDiagnostic(error); TaskDialog.Show("ZENTANOR Startup", "ZENTANOR tools could not start.\n\n" + error.Message); return Result.Failed; }
        }
        /// <summary>
        /// Shutdown always reports success to Revit.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application) { ZentanorNativeRuntime.Shutdown(); return Result.Succeeded; }

    }

    /// <summary>
    /// Reload reports Succeeded when applied, Cancelled with the status as Revit's message when
    /// declined, and Failed on an exception.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorReloadCatalogCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {
                string status;
                if (ZentanorNativeRuntime.Reload(out status)) { TaskDialog.Show("ZENTANOR Update", "The staged signed ZENTANOR catalog was applied."); return Result.Succeeded; }
                message = status;
                TaskDialog.Show("ZENTANOR Update", string.IsNullOrEmpty(status) ? "The staged catalog was not applied." : status);
                return Result.Cancelled;
            }
            catch (Exception error) { message = error.Message; TaskDialog.Show("ZENTANOR Update", error.Message); return Result.Failed; }
        }
    }

    /// <summary>
    /// Subclasses supply only a panel id and slot index, which select the live catalog command at
    /// run time.
    /// </summary>
    public abstract class ZentanorNativeSlotCommand : IExternalCommand
    {
        protected abstract string PanelId { get; }
        protected abstract int SlotIndex { get; }
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            // Revit ExternalCommand entries are fixed, while the trusted
            // catalog changes. The fixed entry explicitly calls the live
            // runtime below.
            return ZentanorNativeRuntime.Dispatch(PanelId, SlotIndex, commandData, ref message, elements);
        }
    }
    /// <summary>
    /// Each proxy class binds one fixed Revit entry to one catalog command id and forwards data,
    /// message and elements unchanged.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorGraphicLoadProxyCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            return ZentanorNativeRuntime.DispatchCommand("graphic-properties-load", data, ref message, elements);
        }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorGraphicSaveProxyCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            return ZentanorNativeRuntime.DispatchCommand("graphic-properties-save", data, ref message, elements);
        }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorManagedPublishProxyCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            return ZentanorNativeRuntime.DispatchCommand("pdc-model-sync", data, ref message, elements);
        }
    }
    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorManagedPublishSettingsProxyCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            return ZentanorNativeRuntime.DispatchCommand("pdc-publish-settings", data, ref message, elements);
        }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorProjectScriptsManagerCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            return ZentanorNativeRuntime.DispatchCommand("project-scripts", data, ref message, elements);
        }
    }
    #endregion
}
