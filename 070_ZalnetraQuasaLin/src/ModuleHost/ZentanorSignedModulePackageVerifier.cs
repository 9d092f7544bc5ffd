/*
 * Checks a module package before it is used, either as files under a fixed approved root or as
 * manifest and envelope bytes for a download. For files on disk, the code holds the manifest, its
 * envelope and every listed file open with read-only sharing, checks the manifest digest and RSA
 * signature, and then checks identity and location and asks the catalog authority. It then checks
 * each file's length and SHA-256 from the open stream, picks one entry assembly, compares the
 * directory tree with the listing and resolves every managed reference. On success the open
 * streams pass to the returned package, and on any failure they are closed in reverse order. The
 * load entry points also reject a package whose assemblies clash with ones already loaded in the
 * current AppDomain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.ModuleHost
{
    /// <summary>
    /// Holds only configuration fixed at construction, so calls share no mutable state; every
    /// failure during verification surfaces as InvalidDataException.
    /// </summary>
    public sealed class ZentanorSignedModulePackageVerifier
    {
        /// <summary>
        /// Manifest size limit of 2 MiB (2,097,152 bytes), checked on the stream length in
        /// LockAndRead and on the payload length in VerifyDownloadManifest.
        /// </summary>
        private const int MaximumManifestBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Envelope size limit of 2 KiB (2,048 bytes); the envelope is a short five-line text, so
        /// this bounds the read before parsing.
        /// </summary>
        private const int MaximumEnvelopeBytes = 2 * 1024;
        /// <summary>
        /// Upper bound on manifest file records; ValidateIdentity also requires at least one
        /// record.
        /// </summary>
        private const int MaximumFiles = 4096;
        /// <summary>
        /// Per-file limit of 512 MiB (536,870,912 bytes), checked in ValidateFileRecord before any
        /// file is opened.
        /// </summary>
        private const long MaximumFileBytes = 512L * 1024L * 1024L;
        /// <summary>
        /// Limit on the sum of all listed lengths, 1 GiB (1,073,741,824 bytes); for example, three
        /// 400 MiB files total 1,200 MiB and the third record is rejected.
        /// </summary>
        private const long MaximumPackageBytes = 1024L * 1024L * 1024L;
        /// <summary>
        /// Module and key identifiers: a lowercase letter first, then lowercase letters and digits,
        /// with single '.' or '-' separators each followed by at least one letter or digit;
        /// "pdc-revit-exporter" matches, while "a..b", "a-" and "Abc" do not.
        /// </summary>
        private static readonly Regex Id = new Regex("^[a-z][a-z0-9]*(?:[.-][a-z0-9]+)*$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Exactly 64 uppercase hex digits, the form produced by BitConverter.ToString with dashes
        /// removed, so digests can be compared with ordinal string equality; lowercase digests
        /// fail.
        /// </summary>
        private static readonly Regex Hash = new Regex("^[A-F0-9]{64}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Absolute approved root without trailing separators; every containment test appends one
        /// separator to it, so a sibling such as "root2" never passes as inside "root".
        /// </summary>
        private readonly string root;
        private readonly int revitYear;
        private readonly string runtime;
        private readonly string channel;
        private readonly IZentanorModuleSigningTrustV1 trust;
        private readonly IZentanorModuleCatalogAuthorityV1 catalog;
        private readonly IZentanorHostAssemblyTrustV1 hostAssemblies;
        /// <summary>
        /// Optional map from the signed release string to a package-relative entry path; when it is
        /// null, the entry comes from the reserved rule or the file-name convention in VerifyCore.
        /// </summary>
        private readonly Func<string, string> explicitEntryAssembly;

        /// <summary>
        /// Same as the full constructor with no entry selector.
        /// </summary>
        public ZentanorSignedModulePackageVerifier(string approvedRoot, int expectedRevitYear,
            string expectedRuntime, string expectedChannel, IZentanorModuleSigningTrustV1 signingTrust,
            IZentanorModuleCatalogAuthorityV1 catalogAuthority, IZentanorHostAssemblyTrustV1 hostAssemblyTrust)
            : this(approvedRoot, expectedRevitYear, expectedRuntime, expectedChannel, signingTrust,
                catalogAuthority, hostAssemblyTrust, null)
        {
        }

        public ZentanorSignedModulePackageVerifier(string approvedRoot, int expectedRevitYear,
            string expectedRuntime, string expectedChannel, IZentanorModuleSigningTrustV1 signingTrust,
            IZentanorModuleCatalogAuthorityV1 catalogAuthority, IZentanorHostAssemblyTrustV1 hostAssemblyTrust,
            Func<string, string> entryAssemblySelector)
        {
            // All three authorities and a non-blank root are required, because every verification
            // call depends on them.
            if (string.IsNullOrWhiteSpace(approvedRoot) || signingTrust == null ||
                catalogAuthority == null || hostAssemblyTrust == null)
            {
                throw new ArgumentException("A bounded module trust root and authorities are required.");
            }
            // ArgumentOutOfRangeException derives from ArgumentException, so it must be caught
            // first; both catches only rename the parameter the caller sees.
            try { ZentanorRuntimeCompatibility.Validate(expectedRevitYear, expectedRuntime); }
            catch (ArgumentOutOfRangeException) { throw new ArgumentOutOfRangeException("expectedRevitYear"); }
            catch (ArgumentException exception) { throw new ArgumentException(exception.Message, "expectedRuntime"); }
            // Ordinal, case-sensitive match; the channel later picks the required signature status
            // and is passed to the catalog authority.
            if (expectedChannel != "Review" && expectedChannel != "Production")
            {
                throw new ArgumentException("Invalid module channel.", "expectedChannel");
            }
            // Trimming makes "C:\mods\" and "C:\mods" the same root, which the containment tests
            // rely on.
            root = Path.GetFullPath(approvedRoot).TrimEnd(Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            // The root must already be a real directory and not a reparse point; ValidateChain
            // checks this again on every call.
            RequireOrdinaryDirectory(root);
            revitYear = expectedRevitYear;
            runtime = expectedRuntime;
            channel = expectedChannel;
            trust = signingTrust;
            catalog = catalogAuthority;
            hostAssemblies = hostAssemblyTrust;
            explicitEntryAssembly = entryAssemblySelector;
        }

        /// <summary>
        /// Public path for a package in the catalog layout, with a check against assemblies already
        /// loaded.
        /// </summary>
        public ZentanorVerifiedModulePackage Verify(string manifestPath, DateTime utcNow)
        {
            return VerifyForLoad(manifestPath, utcNow, false);
        }

        /// <summary>
        /// For a candidate whose manifest sits directly in the approved root rather than in the
        /// catalog layout.
        /// </summary>
        internal ZentanorVerifiedModulePackage VerifyPrivateStagingRoot(string manifestPath, DateTime utcNow)
        {
            return VerifyForLoad(manifestPath, utcNow, true);
        }

        /// <summary>
        /// Checks content only and skips the already-loaded assembly check.
        /// </summary>
        internal ZentanorVerifiedModulePackage VerifyStoredContent(string manifestPath, DateTime utcNow)
        {
            return VerifyPackage(manifestPath, utcNow, false);
        }

        internal ZentanorVerifiedModulePackage VerifyPrivateStagingContent(string manifestPath, DateTime utcNow)
        {
            return VerifyPackage(manifestPath, utcNow, true);
        }

        /// <summary>
        /// The returned package owns the open file streams, so when the load check fails it is
        /// disposed to release them before the exception continues.
        /// </summary>
        private ZentanorVerifiedModulePackage VerifyForLoad(string manifestPath, DateTime utcNow, bool privateStaging)
        {
            ZentanorVerifiedModulePackage result = VerifyPackage(manifestPath, utcNow, privateStaging);
            try
            {
                EnsureLoadCompatible(result);
                return result;
            }
            catch
            {
                result.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Wraps any other exception, for example I/O or cryptographic errors, in
        /// InvalidDataException while keeping it as the inner exception, so callers handle one
        /// exception type.
        /// </summary>
        private ZentanorVerifiedModulePackage VerifyPackage(string manifestPath, DateTime utcNow, bool privateStaging)
        {
            try { return VerifyCore(manifestPath, utcNow, privateStaging); }
            catch (InvalidDataException) { throw; }
            catch (Exception exception)
            {
                throw new InvalidDataException("The module package could not be verified.", exception);
            }
        }

        /// <summary>
        /// Verifies bounded manifest bytes and their exact envelope without trusting paths or
        /// mutating a package.
        /// </summary>
        public ZentanorModuleDownloadPlan VerifyDownloadManifest(byte[] payload, byte[] signatureEnvelope, DateTime utcNow)
        {
            // Rejects empty or oversized inputs and any clock whose Kind is not Utc, so a Local or
            // Unspecified time fails before any parsing.
            if (payload == null || payload.Length < 1 || payload.Length > MaximumManifestBytes ||
                signatureEnvelope == null || signatureEnvelope.Length < 1 ||
                signatureEnvelope.Length > MaximumEnvelopeBytes || utcNow.Kind != DateTimeKind.Utc)
            {
                throw new InvalidDataException("Module download metadata exceeds bounds or has an invalid clock.");
            }
            // Working on copies means a caller changing its arrays cannot alter the bytes between
            // hashing, signature check and parsing.
            byte[] manifestBytes = (byte[])payload.Clone();
            byte[] envelopeBytes = (byte[])signatureEnvelope.Clone();
            Envelope envelope = ParseEnvelope(envelopeBytes);
            string manifestHash = HashBytes(manifestBytes);
            if (envelope.ManifestSha256 != manifestHash)
                throw new InvalidDataException("Module manifest digest mismatch.");
            VerifySignature(manifestBytes, envelope, utcNow);
            PackageManifest expected = ParseManifest(manifestBytes);
            // Passes the by-hash folder built from this same digest, so the location check in
            // ValidateIdentity returns at once and only the signed fields are checked, with no
            // disk access.
            ValidateIdentity(expected, Path.Combine(root, "by-hash", manifestHash.Substring(0, 32)), manifestHash, false);
            if (!catalog.IsManifestAuthorized(channel, expected.ModuleId, expected.Release,
                manifestHash, envelope.KeyId, utcNow))
            {
                throw new InvalidDataException("The selected signed catalog does not authorize this package.");
            }
            // Case-insensitive so that two records differing only in case count as duplicates,
            // matching how EnsureExactTree compares names.
            HashSet<string> listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<ZentanorModuleDownloadFile> files = new List<ZentanorModuleDownloadFile>();
            long total = 0L;
            foreach (PackageFile file in expected.Files)
            {
                ValidateFileRecord(file, listed, ref total);
                // A file record may not use either metadata name in any casing, because writing it
                // would replace the signed manifest or envelope that EnsureExactTree expects
                // beside the content.
                if (string.Equals(file.Path, "package-content.v1.json", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(file.Path, "package-content.v1.json.envelope", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Module content must not overwrite its signed metadata.");
                files.Add(new ZentanorModuleDownloadFile(file.Path, file.Length, file.Sha256));
            }
            // The plan carries the digest, key and per-file length and hash, so later steps can
            // check downloaded bytes against the signed values.
            return new ZentanorModuleDownloadPlan(expected.ModuleId, expected.Release, manifestHash,
                envelope.KeyId, files, total);
        }

        private ZentanorVerifiedModulePackage VerifyCore(string manifestPath, DateTime utcNow, bool privateStaging)
        {
            // Every stream opened during the call is collected here; on success the list passes to
            // the result, and on failure the catch below disposes each one.
            List<FileStream> locks = new List<FileStream>();
            try
            {
                // Resolves the path, requires it to be below the root, and checks each relative
                // segment.
                string manifestFullPath = FullInsideRoot(manifestPath);
                // Ordinal match, so "Package-Content.v1.json" is rejected even on a
                // case-insensitive file system.
                if (!string.Equals(Path.GetFileName(manifestFullPath), "package-content.v1.json", StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Unexpected module manifest name.");
                }
                string directory = Path.GetDirectoryName(manifestFullPath);
                // Every component from the root to the package directory must be an ordinary
                // directory, with no reparse points on the way.
                ValidateChain(directory, true);
                // The manifest is read from a stream that stays open with read sharing, so it
                // cannot be rewritten while the package is held.
                byte[] manifestBytes = LockAndRead(manifestFullPath, MaximumManifestBytes, locks);
                string envelopePath = manifestFullPath + ".envelope";
                byte[] envelopeBytes = LockAndRead(envelopePath, MaximumEnvelopeBytes, locks);
                Envelope envelope = ParseEnvelope(envelopeBytes);
                string manifestHash = HashBytes(manifestBytes);
                // Both sides are uppercase hex, so an ordinal comparison binds the envelope to
                // these exact bytes.
                if (envelope.ManifestSha256 != manifestHash)
                {
                    throw new InvalidDataException("Module manifest digest mismatch.");
                }
                // The signature is checked before parsing, so the JSON reader only ever sees bytes
                // whose signature has already been verified.
                VerifySignature(manifestBytes, envelope, utcNow);
                PackageManifest manifest = ParseManifest(manifestBytes);
                // Checks the signed fields against this host's year, runtime and channel, and
                // checks that the directory matches the signed identity.
                ValidateIdentity(manifest, directory, manifestHash, privateStaging);
                // Even a valid signature is not enough; the catalog authority must also allow this
                // channel, module, release, digest and key at this time.
                if (!catalog.IsManifestAuthorized(channel, manifest.ModuleId, manifest.Release,
                    manifestHash, envelope.KeyId, utcNow))
                {
                    throw new InvalidDataException("The selected signed catalog does not authorize this package.");
                }

                HashSet<string> listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The reserved rule applies only when no explicit selector was given and the
                // module id is exactly this value.
                bool reservedTools = explicitEntryAssembly == null &&
                    manifest.ModuleId == "pdc-revit-exporter";
                if (reservedTools)
                {
                    // The reserved module is accepted only for year 2024, the "netfx" runtime, the
                    // Review channel and a surface schema digest equal to the fixed value.
                    if (revitYear != 2024 || runtime != "netfx" ||
                        channel != "Review" ||
                        manifest.SurfaceSchemaSha256 !=
                            "1F3CAE3E6DFCD6CAC4ADC34E6AC406FBEDBE726AF81B9C18DC3C7646D8A36417")
                    {
                        throw new InvalidDataException(
                            "Managed Publish requires its qualified Revit 2024 Review package surface.");
                    }
                }
                // The entry path is derived from the signed release. For example, release 3.1.7
                // selects revit/2024/Pdc.Revit.Zentanor.R2024.V3_1_7.dll.
                string selectedEntry = reservedTools ? "revit/2024/Pdc.Revit.Zentanor.R2024.V" +
                    manifest.Release.Replace('.', '_') + ".dll" :
                    explicitEntryAssembly == null ? null : explicitEntryAssembly(manifest.Release);
                // A derived or selected entry path must be a relative path that passes
                // SafeRelative and ends in ".dll"; a selector that returns null fails here.
                if (reservedTools || explicitEntryAssembly != null)
                {
                    if (!SafeRelative(selectedEntry) || !selectedEntry.EndsWith(".dll", StringComparison.Ordinal))
                        throw new InvalidDataException("The signed local integration entry path is invalid.");
                }
                // Keyed by full assembly display name with ordinal comparison, so two files with
                // the same identity cannot both be recorded.
                Dictionary<string, ZentanorManagedFile> managed = new Dictionary<string, ZentanorManagedFile>(StringComparer.Ordinal);
                string entryAssembly = null;
                string entrySha256 = null;
                string entryIdentity = null;
                long total = 0L;
                // Each record is checked, then resolved, then opened with read sharing before
                // hashing, so the hashed bytes are the ones that stay locked.
                foreach (PackageFile file in manifest.Files)
                {
                    ValidateFileRecord(file, listed, ref total);
                    // The relative path has already passed SafeRelative; this adds a containment
                    // check on the resolved full path.
                    string full = FullInsideDirectory(directory, file.Path);
                    ValidateChain(full, false);
                    FileStream stream = OpenLocked(full);
                    locks.Add(stream);
                    VerifyLockedFile(stream, file.Length, file.Sha256);
                    // Any ".dll" is hashed like other files, but only files with managed metadata
                    // are tracked as assemblies.
                    if (file.Path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                    {
                        // Null here means the file is not a managed image, such as a native
                        // library, and it is not tracked as an assembly.
                        AssemblyName identity = TryAssemblyName(full);
                        if (identity != null)
                        {
                            if (managed.ContainsKey(identity.FullName))
                            {
                                throw new InvalidDataException("Package contains duplicate managed assembly identities.");
                            }
                            managed.Add(identity.FullName, new ZentanorManagedFile
                            {
                                Path = full,
                                Sha256 = file.Sha256,
                                AssemblyIdentity = identity.FullName
                            });
                            // With a selector or the reserved rule, the entry is the exact path,
                            // compared ordinally; otherwise it is a top-level file starting with
                            // "Zalnetra.ZENTANOR.Modules.", so
                            // "lib/Zalnetra.ZENTANOR.Modules.A.dll" does not qualify.
                            bool selectedPath = reservedTools || explicitEntryAssembly != null ?
                                file.Path == selectedEntry :
                                file.Path.IndexOf('/') < 0 && file.Path.StartsWith("Zalnetra.ZENTANOR.Modules.", StringComparison.Ordinal);
                            if (selectedPath)
                            {
                                // Exactly one file may qualify as the entry; a second match fails
                                // instead of silently choosing one.
                                if (entryAssembly != null)
                                {
                                    throw new InvalidDataException("Module package contains multiple entry assemblies.");
                                }
                                if (reservedTools)
                                {
                                    // For release 3.1.7 the assembly name must equal the entry
                                    // file name without ".dll" and the version must be 3.1.7.x; a
                                    // version without a revision part is rejected.
                                    if (identity.Name != Path.GetFileNameWithoutExtension(selectedEntry) ||
                                        identity.Version == null || identity.Version.Revision < 0 ||
                                        identity.Version.ToString(3) != manifest.Release)
                                    {
                                        throw new InvalidDataException(
                                            "Managed Publish assembly identity differs from the signed release entry.");
                                    }
                                }
                                entryAssembly = full;
                                entrySha256 = file.Sha256;
                                entryIdentity = identity.FullName;
                            }
                        }
                    }
                }
                // A package in which no managed file matched the entry rule is rejected.
                if (entryAssembly == null)
                {
                    throw new InvalidDataException("Module entry assembly is missing.");
                }
                // Runs after all listed files have been opened, so any extra file or directory
                // entry on disk beyond the listing fails the package.
                EnsureExactTree(directory, listed);
                // Every managed reference must resolve inside the package or through the host
                // allowlist.
                ValidateDependencyGraph(managed);
                // The result takes ownership of the streams and so keeps the files locked until it
                // is disposed.
                return new ZentanorVerifiedModulePackage(channel, manifest.ModuleId, manifest.Release,
                    entryAssembly, entryIdentity, entrySha256, manifest.SurfaceSchemaSha256,
                    manifestHash, envelope.KeyId, managed, locks)
                {
                    ToolsPublish = reservedTools
                };
            }
            catch
            {
                // Closes streams in reverse order of opening on any failure, so a rejected package
                // leaves no files locked.
                for (int index = locks.Count - 1; index >= 0; index--) locks[index].Dispose();
                throw;
            }
        }

        /// <summary>
        /// Gets the public key for the envelope's key id at the given time and verifies an RSA
        /// signature with SHA-256 over the exact manifest bytes.
        /// </summary>
        private void VerifySignature(byte[] manifestBytes, Envelope envelope, DateTime utcNow)
        {
            RSAParameters publicKey;
            // The modulus must be 256 to 512 bytes, which is 2048 to 4096 bits, and the exponent 1
            // to 8 bytes; otherwise the key is refused.
            if (!trust.TryGetPublicKey(envelope.KeyId, utcNow, out publicKey) ||
                publicKey.Modulus == null || publicKey.Exponent == null ||
                publicKey.Modulus.Length < 256 || publicKey.Modulus.Length > 512 ||
                publicKey.Exponent.Length < 1 || publicKey.Exponent.Length > 8)
            {
                throw new InvalidDataException("Module signing key is not trusted.");
            }
            byte[] signature;
            try { signature = Convert.FromBase64String(envelope.Signature); }
            catch (FormatException) { throw new InvalidDataException("Invalid module signature encoding."); }
            // Re-encoding must give back the same text, so only canonical base64 passes; a
            // signature with a line break inside decodes but re-encodes differently and fails.
            if (signature.Length < 256 || signature.Length > 512 ||
                Convert.ToBase64String(signature) != envelope.Signature)
            {
                throw new InvalidDataException("Invalid module signature encoding.");
            }
            // RSACryptoServiceProvider.VerifyData checks PKCS#1 v1.5 signatures over the SHA-256
            // digest of the data.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(publicKey);
                if (!rsa.VerifyData(manifestBytes, CryptoConfig.MapNameToOID("SHA256"), signature))
                {
                    throw new InvalidDataException("Module manifest signature is invalid.");
                }
            }
        }

        /// <summary>
        /// Used by both the download and the disk path; it adds each path to the shared set and
        /// adds each length to the running total.
        /// </summary>
        internal static void ValidateFileRecord(PackageFile file, HashSet<string> listed, ref long total)
        {
            // Case-insensitive duplicates such as "a.dll" and "A.dll" are rejected, as are
            // zero-length files and digests that are not in the uppercase hex form.
            if (!SafeRelative(file.Path) || !listed.Add(file.Path) || file.Length < 1 ||
                file.Length > MaximumFileBytes || !Hash.IsMatch(file.Sha256 ?? ""))
            {
                throw new InvalidDataException("Invalid or duplicate module file record.");
            }
            // The addition is checked, and the total is tested after each record, so the limit is
            // enforced before the remaining files are looked at.
            total = checked(total + file.Length);
            if (total > MaximumPackageBytes) throw new InvalidDataException("Module package is too large.");
        }

        private void ValidateIdentity(PackageManifest manifest, string directory, string manifestHash, bool privateStaging)
        {
            // Review packages must declare "signed-review" and Production packages
            // "signed-production", so a package signed for one channel fails on the other.
            string expectedStatus = channel == "Review" ? "signed-review" : "signed-production";
            // Requires the fixed schema and policy strings, a matching year and runtime, a
            // three-part release, 1 to 4096 files and a well-formed surface digest.
            if (manifest == null || manifest.Schema != "zentanor-module-package/v1" ||
                !Id.IsMatch(manifest.ModuleId ?? "") || !CanonicalVersion(manifest.Release) ||
                manifest.RevitYear != revitYear || manifest.Runtime != runtime ||
                manifest.ActivationPolicy != "signed-envelope-required" ||
                manifest.SignatureStatus != expectedStatus || manifest.Files == null ||
                manifest.Files.Count < 1 || manifest.Files.Count > MaximumFiles ||
                !Hash.IsMatch(manifest.SurfaceSchemaSha256 ?? ""))
            {
                throw new InvalidDataException("Module manifest identity, channel, or compatibility is invalid.");
            }
            if (privateStaging)
            {
                // A private candidate is accepted only when its manifest directory is exactly the
                // root, compared case-insensitively.
                if (!string.Equals(directory, root, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Private candidate must be directly inside its approved staging root.");
                }
            }
            else
            {
                // The first 32 hex digits of the manifest digest name the by-hash folder, and a
                // package found there needs no further location check.
                string hashFolder = Path.Combine(root, "by-hash", manifestHash.Substring(0, 32));
                if (string.Equals(directory, hashFolder, StringComparison.OrdinalIgnoreCase)) return;
                // Otherwise the last three directory names must be year, module and release, for
                // example Revit2024/pdc-revit-exporter/3.1.7.
                string releaseFolder = Path.GetFileName(directory);
                string moduleFolder = Path.GetFileName(Path.GetDirectoryName(directory));
                string yearFolder = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(directory)));
                if (!string.Equals(releaseFolder, manifest.Release, StringComparison.Ordinal) ||
                    !string.Equals(moduleFolder, manifest.ModuleId, StringComparison.Ordinal) ||
                    !string.Equals(yearFolder, "Revit" + revitYear.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Module package path does not match its identity.");
                }
            }
        }

        /// <summary>
        /// Parses with the strict reader and requires exactly the known fields at both the top
        /// level and in each file record, so extra or missing keys fail.
        /// </summary>
        internal static PackageManifest ParseManifest(byte[] bytes)
        {
            ZentanorJsonValue value = ZentanorStrictJsonReader.Read(bytes);
            // This local shadows the root field; here it is only the top-level JSON object.
            Dictionary<string, ZentanorJsonValue> root = Object(value);
            Exact(root, "schema", "moduleId", "release", "revitYear", "runtime",
                "activationPolicy", "signatureStatus", "surfaceSchemaSha256", "files");
            // Integer returns a long, and years above int.MaxValue are rejected before the cast.
            long year = Integer(root, "revitYear");
            if (year > int.MaxValue) throw new InvalidDataException("Revit year is out of range.");
            var fileValues = Array(root, "files");
            List<PackageFile> files = new List<PackageFile>();
            foreach (ZentanorJsonValue element in fileValues)
            {
                Dictionary<string, ZentanorJsonValue> item = Object(element);
                Exact(item, "path", "length", "sha256");
                // Each record must have exactly path, length and sha256, with the right JSON
                // types; the values themselves are checked later by ValidateFileRecord.
                files.Add(new PackageFile { Path = String(item, "path"), Length = Integer(item, "length"), Sha256 = String(item, "sha256") });
            }
            return new PackageManifest
            {
                Schema = String(root, "schema"), ModuleId = String(root, "moduleId"),
                Release = String(root, "release"), RevitYear = (int)year,
                Runtime = String(root, "runtime"), ActivationPolicy = String(root, "activationPolicy"),
                SignatureStatus = String(root, "signatureStatus"),
                SurfaceSchemaSha256 = String(root, "surfaceSchemaSha256"), Files = files
            };
        }

        /// <summary>
        /// The helpers below throw when a value has the wrong JSON type, so a number where a string
        /// is expected fails instead of being converted.
        /// </summary>
        private static Dictionary<string, ZentanorJsonValue> Object(ZentanorJsonValue value)
        {
            if (value == null || value.ObjectValue == null) throw new InvalidDataException("Expected a JSON object.");
            return value.ObjectValue;
        }

        private static List<ZentanorJsonValue> Array(Dictionary<string, ZentanorJsonValue> value, string name)
        {
            ZentanorJsonValue item;
            if (!value.TryGetValue(name, out item) || item.ArrayValue == null) throw new InvalidDataException("Expected a JSON array.");
            return item.ArrayValue;
        }

        private static string String(Dictionary<string, ZentanorJsonValue> value, string name)
        {
            ZentanorJsonValue item;
            if (!value.TryGetValue(name, out item) || item.StringValue == null) throw new InvalidDataException("Expected a JSON string.");
            return item.StringValue;
        }

        private static long Integer(Dictionary<string, ZentanorJsonValue> value, string name)
        {
            ZentanorJsonValue item;
            if (!value.TryGetValue(name, out item) || !item.IntegerValue.HasValue) throw new InvalidDataException("Expected a JSON integer.");
            return item.IntegerValue.Value;
        }

        /// <summary>
        /// A count check plus a presence check means the object holds exactly these keys; an extra
        /// "notes" key makes ten entries against nine names and fails.
        /// </summary>
        private static void Exact(Dictionary<string, ZentanorJsonValue> value, params string[] names)
        {
            if (value.Count != names.Length) throw new InvalidDataException("JSON object has missing or unknown fields.");
            foreach (string name in names)
            {
                if (!value.ContainsKey(name)) throw new InvalidDataException("JSON object has missing or unknown fields.");
            }
        }

        /// <summary>
        /// Fields of the text envelope: the signing key id, the uppercase manifest digest and the
        /// base64 signature.
        /// </summary>
        private sealed class Envelope
        {
            public string KeyId;
            public string ManifestSha256;
            public string Signature;
        }

        private static Envelope ParseEnvelope(byte[] bytes)
        {
            // Strict UTF-8 decoding throws on invalid byte sequences; a leading byte order mark
            // would stay in the first line and fail the header check.
            string text = new UTF8Encoding(false, true).GetString(bytes);
            // A final LF is required and CR is rejected, so CRLF files are refused.
            if (!text.EndsWith("\n", StringComparison.Ordinal) || text.IndexOf('\r') >= 0)
                throw new InvalidDataException("Noncanonical module envelope.");
            // Five LF-terminated lines split into six parts, the last one empty: header,
            // algorithm, keyId, manifestSha256 and signature, in that order.
            string[] lines = text.Split('\n');
            if (lines.Length != 6 || lines[0] != "ZENTANOR-MODULE-ENVELOPE/1" ||
                lines[1] != "algorithm=RSA-SHA256" || lines[5] != "")
                throw new InvalidDataException("Invalid module envelope contract.");
            string keyId = EnvelopeValue(lines[2], "keyId");
            string manifestSha256 = EnvelopeValue(lines[3], "manifestSha256");
            string signature = EnvelopeValue(lines[4], "signature");
            // The key id follows the identifier pattern and is at most 80 characters; the
            // signature text is limited to 1024 characters before base64 decoding.
            if (!Id.IsMatch(keyId) || keyId.Length > 80 || !Hash.IsMatch(manifestSha256) ||
                signature.Length > 1024)
                throw new InvalidDataException("Invalid module envelope fields.");
            return new Envelope { KeyId = keyId, ManifestSha256 = manifestSha256, Signature = signature };
        }

        /// <summary>
        /// A line must begin with "key=" and have a value after it, so "keyId=" alone or "keyid=x"
        /// fails.
        /// </summary>
        private static string EnvelopeValue(string line, string key)
        {
            string prefix = key + "=";
            if (!line.StartsWith(prefix, StringComparison.Ordinal) || line.Length == prefix.Length)
                throw new InvalidDataException("Missing module envelope field.");
            return line.Substring(prefix.Length);
        }

        /// <summary>
        /// Accepts exactly three dot-separated numbers from 0 to 65535 with no sign, spaces or
        /// leading zeros: "3.1.7" passes, while "3.01.7", "3.1" and "3.1.70000" fail.
        /// </summary>
        private static bool CanonicalVersion(string value)
        {
            string[] parts = (value ?? "").Split('.');
            if (parts.Length != 3) return false;
            foreach (string part in parts)
            {
                int number;
                // NumberStyles.None refuses signs and whitespace, and the round-trip comparison
                // refuses leading zeros.
                if (!Int32.TryParse(part, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out number) ||
                    number < 0 || number > 65535 ||
                    number.ToString(System.Globalization.CultureInfo.InvariantCulture) != part)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Package paths use forward slashes only; rooted paths, backslashes, colons and pipes are
        /// refused, and each segment must pass SafeSegment.
        /// </summary>
        private static bool SafeRelative(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length > 512 || Path.IsPathRooted(path) ||
                path.IndexOf('\\') >= 0 || path.IndexOf(':') >= 0 || path.IndexOf('|') >= 0)
                return false;
            foreach (string part in path.Split('/')) if (!SafeSegment(part)) return false;
            return true;
        }

        /// <summary>
        /// Empty segments are refused, so "a//b" and a trailing "/" fail, as do "." and "..", names
        /// over 180 characters, names ending in a dot or space, and invalid file name characters.
        /// </summary>
        private static bool SafeSegment(string part)
        {
            if (string.IsNullOrEmpty(part) || part == "." || part == ".." || part.Length > 180 ||
                part[part.Length - 1] == '.' || part[part.Length - 1] == ' ' ||
                part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
            // Device names are matched on the part before the first dot, so "nul.txt" and
            // "com1.dll" are rejected while "com10.dll" (stem length 5) passes.
            string stem = part.Split('.')[0].ToUpperInvariant();
            if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL") return false;
            if (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) ||
                stem.StartsWith("LPT", StringComparison.Ordinal)) &&
                stem[3] >= '1' && stem[3] <= '9') return false;
            return true;
        }

        /// <summary>
        /// The path is normalized first, so ".." segments are resolved before the containment test;
        /// the root itself is not accepted because a separator must follow it.
        /// </summary>
        private string FullInsideRoot(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidDataException("Unsafe module path.");
            string full = Path.GetFullPath(path);
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Module path is outside the approved root.");
            // The part below the root is converted to forward slashes and checked again with
            // SafeRelative, so segment rules also apply to the manifest's own path.
            string relative = full.Substring(root.Length + 1).Replace('\\', '/');
            if (!SafeRelative(relative)) throw new InvalidDataException("Unsafe module path.");
            return full;
        }

        /// <summary>
        /// Resolves a package-relative path and confirms the result is still below the package
        /// directory after normalization.
        /// </summary>
        private static string FullInsideDirectory(string directory, string relative)
        {
            string full = Path.GetFullPath(Path.Combine(directory,
                relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Module file escapes its package.");
            return full;
        }

        /// <summary>
        /// Walks down from the root one segment at a time; every intermediate step must be an
        /// ordinary directory, and the last step is a file or a directory depending on the flag.
        /// </summary>
        private void ValidateChain(string path, bool directory)
        {
            string full = Path.GetFullPath(path);
            if (!full.Equals(root, StringComparison.OrdinalIgnoreCase) &&
                !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Module path is outside its root.");
            // The root is checked again on every call, because it may have changed since
            // construction.
            RequireOrdinaryDirectory(root);
            if (full.Equals(root, StringComparison.OrdinalIgnoreCase)) return;
            string relative = full.Substring(root.Length + 1);
            string[] parts = relative.Split(Path.DirectorySeparatorChar);
            string current = root;
            for (int index = 0; index < parts.Length; index++)
            {
                if (!SafeSegment(parts[index])) throw new InvalidDataException("Module path component is invalid.");
                current = Path.Combine(current, parts[index]);
                // Only the final segment of a file path is checked as a file; all the other
                // segments must be directories.
                if (index == parts.Length - 1 && !directory) RequireOrdinaryFile(current);
                else RequireOrdinaryDirectory(current);
            }
        }

        /// <summary>
        /// Checks attributes before opening; FileShare.Read lets others read but not write or
        /// delete the file while the stream is open.
        /// </summary>
        private static FileStream OpenLocked(string path)
        {
            RequireOrdinaryFile(path);
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        private static byte[] LockAndRead(string path, int maximum, List<FileStream> locks)
        {
            // The stream is added to the list before the size check, so a failure still leaves it
            // for the caller's cleanup.
            FileStream stream = OpenLocked(path);
            locks.Add(stream);
            if (stream.Length < 1 || stream.Length > maximum) throw new InvalidDataException("Module metadata exceeds bounds.");
            byte[] bytes = new byte[(int)stream.Length];
            int offset = 0;
            // Read may return fewer bytes than asked, so the loop continues until the buffer is
            // full; zero bytes before that means the file shrank.
            while (offset < bytes.Length)
            {
                int read = stream.Read(bytes, offset, bytes.Length - offset);
                if (read == 0) throw new InvalidDataException("Truncated module metadata.");
                offset += read;
            }
            // The position is rewound so the kept stream starts at the beginning for later use.
            stream.Position = 0;
            return bytes;
        }

        /// <summary>
        /// Compares the length first and then hashes the locked stream itself, so the digest covers
        /// the same bytes that stay locked.
        /// </summary>
        private static void VerifyLockedFile(FileStream stream, long length, string expected)
        {
            if (stream.Length != length) throw new InvalidDataException("Module file length mismatch.");
            stream.Position = 0;
            using (SHA256 sha = SHA256.Create())
            {
                // Uppercase hex without dashes, the same form the Hash pattern requires, so an
                // ordinal comparison is enough.
                string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                if (actual != expected) throw new InvalidDataException("Module file hash mismatch.");
            }
            stream.Position = 0;
        }

        private static string HashBytes(byte[] value)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", "");
        }

        /// <summary>
        /// BadImageFormatException marks a file with no managed metadata, returned as null; a
        /// managed file whose metadata cannot be read fails the package.
        /// </summary>
        private static AssemblyName TryAssemblyName(string path)
        {
            try { return AssemblyName.GetAssemblyName(path); }
            catch (BadImageFormatException) { return null; }
            catch (FileLoadException exception)
            {
                throw new InvalidDataException("Managed assembly metadata is invalid.", exception);
            }
        }

        /// <summary>
        /// A null identity is never allowed; otherwise the answer comes from the host assembly
        /// trust authority.
        /// </summary>
        internal bool IsAllowedHostAssembly(AssemblyName identity)
        {
            return identity != null && hostAssemblies.IsAllowedHostAssembly(identity);
        }

        /// <summary>
        /// For each managed file, every referenced assembly must exactly match a packaged identity
        /// or be allowed by the host authority; the first unresolved reference fails the package
        /// and is named in the message.
        /// </summary>
        private void ValidateDependencyGraph(Dictionary<string, ZentanorManagedFile> managed)
        {
            foreach (ZentanorManagedFile file in managed.Values)
            {
                AssemblyName[] references = ReadReferences(file.Path);
                foreach (AssemblyName reference in references)
                {
                    bool packaged = false;
                    foreach (string name in managed.Keys)
                    {
                        // Uses the exact comparison below rather than string equality, so culture
                        // spelling and key tokens are compared in normalized form.
                        if (ExactAssemblyIdentity(reference, new AssemblyName(name)))
                        {
                            packaged = true;
                            break;
                        }
                    }
                    if (!packaged && !hostAssemblies.IsAllowedHostAssembly(reference))
                    {
                        throw new InvalidDataException("Managed dependency is neither signed in the package nor in the exact host allowlist: " + reference.FullName);
                    }
                }
            }
        }

        /// <summary>
        /// Reads references in a separate AppDomain with a unique name and unloads it in finally,
        /// so anything loaded while reading leaves with that domain; only the name strings come
        /// back.
        /// </summary>
        private static AssemblyName[] ReadReferences(string path)
        {
            AppDomain domain = null;
            try
            {
                domain = AppDomain.CreateDomain("zentanor-metadata-" + Guid.NewGuid().ToString("N"));
                ZentanorLegacyMetadataProbe probe = (ZentanorLegacyMetadataProbe)domain.CreateInstanceFromAndUnwrap(
                    typeof(ZentanorLegacyMetadataProbe).Assembly.Location,
                    typeof(ZentanorLegacyMetadataProbe).FullName);
                string[] names = probe.Read(path);
                AssemblyName[] result = new AssemblyName[names.Length];
                // Each returned display name is parsed back into an AssemblyName for comparison.
                for (int i = 0; i < names.Length; i++) result[i] = new AssemblyName(names[i]);
                return result;
            }
            catch (Exception exception) { throw new InvalidDataException("Managed dependency metadata is invalid.", exception); }
            finally { if (domain != null) AppDomain.Unload(domain); }
        }

        /// <summary>
        /// Names are compared case-insensitively, versions must be equal or both null, cultures are
        /// compared after normalization, and public key tokens must match byte for byte.
        /// </summary>
        internal static bool ExactAssemblyIdentity(AssemblyName left, AssemblyName right)
        {
            if (left == null || right == null || !string.Equals(left.Name, right.Name, StringComparison.OrdinalIgnoreCase) ||
                !object.Equals(left.Version, right.Version) ||
                !string.Equals(NormalizeCulture(left.CultureName), NormalizeCulture(right.CultureName), StringComparison.OrdinalIgnoreCase)) return false;
            // A missing token counts as empty, so an unsigned reference only matches an unsigned
            // packaged assembly.
            byte[] leftToken = left.GetPublicKeyToken() ?? new byte[0];
            byte[] rightToken = right.GetPublicKeyToken() ?? new byte[0];
            if (leftToken.Length != rightToken.Length) return false;
            for (int i = 0; i < leftToken.Length; i++) if (leftToken[i] != rightToken[i]) return false;
            return true;
        }

        /// <summary>
        /// Treats null, empty and "neutral" as the same culture.
        /// </summary>
        private static string NormalizeCulture(string value)
        {
            return string.IsNullOrEmpty(value) || string.Equals(value, "neutral", StringComparison.OrdinalIgnoreCase) ? string.Empty : value;
        }

        /// <summary>
        /// Only assemblies already loaded whose full name matches a packaged file are checked; each
        /// must have a file location whose SHA-256 equals the signed digest.
        /// </summary>
        internal static void EnsureLoadCompatible(ZentanorVerifiedModulePackage package)
        {
            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
            {
                ZentanorManagedFile @file;
                if (!package.ManagedFiles.TryGetValue(loaded.FullName, out file)) continue;
                string location = null;
                string sha256 = null;
                try
                {
                    location = loaded.Location;
                    // An assembly loaded from memory has an empty Location, so sha256 stays null
                    // and the mismatch below reports that it cannot be verified.
                    if (!string.IsNullOrEmpty(location)) sha256 = HashPath(location);
                }
                catch (Exception exception) { throw new InvalidDataException(ConflictDetail(package, @file, location, "The loaded library cannot be verified."), exception); }
                if (!string.Equals(sha256, @file.Sha256, StringComparison.Ordinal))
                    throw new InvalidDataException(ConflictDetail(package, @file, location,
                        sha256 == null ? "The loaded library has no verifiable file." :
                        "A different assembly with the same identity is already loaded."));
            }
        }

        /// <summary>
        /// Builds a multi-line message naming the module, the clashing identity, the loaded
        /// location and the candidate path.
        /// </summary>
        private static string ConflictDetail(ZentanorVerifiedModulePackage package, ZentanorManagedFile file,
            string location, string reason)
        {
            return "Module " + package.ModuleId + ": " + reason + Environment.NewLine +
                "Library: " + file.AssemblyIdentity + Environment.NewLine +
                "Loaded: " + (string.IsNullOrEmpty(location) ? "<memory or unknown source>" : location) +
                Environment.NewLine + "Candidate: " + file.Path;
        }

        private static string HashPath(string path)
        {
            // Sharing ReadWrite and Delete lets the hash open succeed even when the file is held
            // open by the loader or by others.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }

        /// <summary>
        /// Walks the package directory depth-first with an explicit stack; each directory and file
        /// must be ordinary, and each file must be listed or be one of the two metadata files.
        /// </summary>
        private static void EnsureExactTree(string directory, HashSet<string> listed)
        {
            HashSet<string> observed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Stack<string> directories = new Stack<string>();
            directories.Push(directory);
            while (directories.Count != 0)
            {
                string current = directories.Pop();
                RequireOrdinaryDirectory(current);
                foreach (string child in Directory.GetDirectories(current))
                {
                    RequireOrdinaryDirectory(child);
                    directories.Push(child);
                }
                foreach (string file in Directory.GetFiles(current))
                {
                    RequireOrdinaryFile(file);
                    string relative = file.Substring(directory.Length + 1).Replace('\\', '/');
                    // Case-insensitive, so "A.dll" and "a.dll" side by side on a case-sensitive
                    // directory are rejected.
                    if (!observed.Add(relative)) throw new InvalidDataException("Package contains case-colliding paths.");
                    if (relative != "package-content.v1.json" &&
                        relative != "package-content.v1.json.envelope" &&
                        !listed.Contains(relative)) throw new InvalidDataException("Module package contains an unlisted file: " + relative);
                }
            }
            // With the unlisted check above, an exact count proves a one-to-one match; for
            // example, 5 listed files require exactly 7 files on disk.
            if (observed.Count != listed.Count + 2) throw new InvalidDataException("Module package tree does not match its signed manifest.");
        }

        /// <summary>
        /// A missing path is reported as InvalidDataException, and directories and reparse points
        /// such as symbolic links are refused.
        /// </summary>
        private static void RequireOrdinaryFile(string path)
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(path); }
            catch (Exception exception) { throw new InvalidDataException("Required module file is missing.", exception); }
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new InvalidDataException("Module file is not ordinary.");
        }

        /// <summary>
        /// The path must have the directory attribute and must not be a reparse point such as a
        /// junction.
        /// </summary>
        private static void RequireOrdinaryDirectory(string path)
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(path); }
            catch (Exception exception) { throw new InvalidDataException("Required module directory is missing.", exception); }
            if ((attributes & FileAttributes.Directory) == 0 || (attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Module directory is not ordinary.");
        }
    }
}
