/*
 * Downloads a signed tool catalog and its packages from one HTTPS origin and stages them into
 * hash-named storage beside the native catalog file. Check fetches the catalog envelope for the
 * channel and year, then fetches its payload by digest and authenticates both. When an approved
 * download is supplied, Check prefers that source's catalog if it was issued no earlier. Stage
 * authenticates an offer again and holds a lock file on the catalog directory. It downloads each
 * module, icon and external assembly into a per-attempt work folder, moves each into its final
 * hash-named place, verifies everything again and hands the lock to the returned offer. The two
 * small helper types record which files running processes have loaded and count cleanup outcomes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Zalnetra.QuasaLin.ToolTransport;

namespace Zalnetra.QuasaLin.ModuleHost.Native
{
    /// <summary>
    /// Owns the download delegate and, only when it built one itself, the HTTPS transport. Dispose
    /// releases that transport and any injected owner.
    /// </summary>
    internal sealed class ZentanorToolUpdateStager : IDisposable
    {
        /// <summary>
        /// Last segment of the per-channel, per-year route that Check reads first.
        /// </summary>
        private const string CatalogPointer = "catalog-v6.envelope";
        /// <summary>
        /// resourceRoot and workRoot are sibling folders of the catalog file, and runtime is
        /// derived from the year in the constructor.
        /// </summary>
        private readonly Uri origin; private readonly string catalogPath, packageRoot, resourceRoot, workRoot, channel, runtime; private readonly int year;
        private readonly IZentanorModuleSigningTrustV1 trust; private readonly IZentanorHostAssemblyTrustV1 hostTrust;
        private readonly ZentanorArtifactDownload download; private readonly Func<DateTime> clock; private readonly ZentanorToolHttpsTransport transport; private readonly string audience; private readonly Action<CancellationToken> validateAudience; private readonly Action requireActivation;
        private readonly IDisposable downloadOwner;
        /// <summary>
        /// Optional second download source. When it is set, Check compares its catalog against the
        /// origin's catalog and keeps the newer one.
        /// </summary>
        private readonly ZentanorArtifactDownload approvedCatalogDownload;
        /// <summary>
        /// Passing null for the download and the clock makes the full constructor build its own
        /// transport and read DateTime.UtcNow.
        /// </summary>
        internal ZentanorToolUpdateStager(Uri allowedOrigin, string nativePath, string packages, string selectedChannel, int revitYear, IZentanorModuleSigningTrustV1 signingTrust, IZentanorHostAssemblyTrustV1 hostAssemblyTrust)
            : this(allowedOrigin, nativePath, packages, selectedChannel, revitYear, signingTrust, hostAssemblyTrust, null, null) { } // Real transport remains the default.
        internal ZentanorToolUpdateStager(Uri allowedOrigin, string nativePath, string packages, string selectedChannel, int revitYear, IZentanorModuleSigningTrustV1 signingTrust, IZentanorHostAssemblyTrustV1 hostAssemblyTrust, ZentanorArtifactDownload injectedDownload, Func<DateTime> utcClock, string updateAudience = "approved", Action<CancellationToken> validateUpdateAudience = null, Action activationGuard = null, IDisposable injectedOwner = null, ZentanorArtifactDownload approvedDownload = null)
        { if (allowedOrigin == null || !allowedOrigin.IsAbsoluteUri || allowedOrigin.Scheme != Uri.UriSchemeHttps || allowedOrigin.UserInfo.Length != 0 || allowedOrigin.Fragment.Length != 0 || allowedOrigin.Query.Length != 0 || allowedOrigin.AbsolutePath != "/") throw new ArgumentException("An exact HTTPS origin is required."); if ((selectedChannel != "Review" && selectedChannel != "Production") || revitYear < 2019 || revitYear > 2026 || signingTrust == null || hostAssemblyTrust == null) throw new ArgumentException("Tool update context is invalid."); origin = allowedOrigin; catalogPath = Path.GetFullPath(nativePath); packageRoot = Path.GetFullPath(packages); resourceRoot = Path.Combine(Path.GetDirectoryName(catalogPath), "resources"); workRoot = Path.Combine(Path.GetDirectoryName(catalogPath), "update-work"); channel = selectedChannel; year = revitYear; runtime = year <= 2024 ? "netfx" : "net8"; trust = signingTrust; hostTrust = hostAssemblyTrust;
            // Only the transport created here is disposed by Dispose. An injected download stays
            // the caller's to release unless an owner is passed in injectedOwner.
            clock = utcClock ?? (() => DateTime.UtcNow); audience = updateAudience; validateAudience = validateUpdateAudience; requireActivation = activationGuard; downloadOwner = injectedOwner; approvedCatalogDownload = approvedDownload; if (injectedDownload == null) { transport = new ZentanorToolHttpsTransport(origin, TimeSpan.FromMinutes(5)); download = transport.Download; } else download = injectedDownload; }

        internal ZentanorToolUpdateOffer Check(CancellationToken cancellation)
        {
            // The envelope is fetched first, capped at 2048 bytes and not digest-checked, because
            // its payload hash is what addresses the payload. The payload is then capped at 1 MiB
            // and must match that hash.
            byte[] e = Metadata("tools/v1/" + channel + "/Revit" + year.ToString(CultureInfo.InvariantCulture) + "/" + CatalogPointer, 2048, null, cancellation), p = Metadata(ObjectRoute(ZentanorNativeCatalogStore.ReadEnvelopePayloadHash(e)), 1048576, ZentanorNativeCatalogStore.ReadEnvelopePayloadHash(e), cancellation);
            var catalog = Authenticate(p, e);
            // The nested stager is given no approved download, so the comparison goes only one
            // level deep. Because its download is injected, it creates no transport of its own.
            if (approvedCatalogDownload != null) {
                // The test is >=, so when both catalogs were issued at the same moment the
                // approved source wins.
                using (var approved = new ZentanorToolUpdateStager(origin, catalogPath, packageRoot, channel, year, trust, hostTrust, approvedCatalogDownload, clock))
                using (var remote = approved.Check(cancellation))
                    if (remote.Catalog.IssuedUtc >= catalog.IssuedUtc) { p = remote.Payload; e = remote.Envelope; catalog = remote.Catalog; }
            }
            // Stage compares this audience stamp with its own and rejects offers made under a
            // different account or channel.
            return new ZentanorToolUpdateOffer(p, e, catalog) { Audience = audience };
        }
        /// <summary>
        /// Authentication uses the clock at call time, so an offer that passed in Check can still
        /// fail later in Stage.
        /// </summary>
        internal ZentanorNativeCatalog Authenticate(byte[] payload, byte[] envelope) { return ZentanorNativeCatalogStore.LoadSnapshot(payload, envelope, catalogPath, packageRoot, channel, year, trust, clock()); }
        internal ZentanorToolUpdateOffer Stage(ZentanorToolUpdateOffer offer, CancellationToken cancellation, Action<string, int, int> progress)
        {
            // This audience check and the optional validateAudience callback run again just before
            // Stage returns. An audience change during staging is therefore caught on both sides.
            if (offer == null) throw new ArgumentNullException("offer"); if (offer.Audience != audience) throw new InvalidOperationException("The update account or channel changed. Check for updates again.");
            if (validateAudience != null) validateAudience(cancellation);
            byte[] payload = offer.Payload, envelope = offer.Envelope; var audited = Authenticate(payload, envelope);
            var authority = new ZentanorNativeCatalogAuthority(audited);
            // The lease holds an exclusive lock file. A concurrent update or reload fails here
            // instead of interleaving with this one.
            var lease = ZentanorToolUpdateLease.Acquire(Path.GetDirectoryName(catalogPath));
            string attempt = null;
            // The finally block deletes the attempt folder on every exit. It releases the lease
            // only if ownership has not passed to the returned offer.
            try
            {
                // Packages and shared resources are immutable. Verify/stage first; any cancellation leaves only scoped attempt cleanup, never an active catalog/config mutation.
                EnsureDirectory(packageRoot); EnsureDirectory(workRoot); EnsureDirectory(resourceRoot); attempt = Path.Combine(workRoot, Guid.NewGuid().ToString("N")); EnsureDirectory(attempt);
                // progress receives the module id, the number already finished and the total
                // before each module is staged.
                int complete = 0;
                foreach (var module in audited.Modules) { cancellation.ThrowIfCancellationRequested(); if (progress != null) progress(module.ModuleId, complete, audited.Modules.Count); StageModule(module, attempt, authority, cancellation); complete++; }
                var resources = new Dictionary<string, string>(StringComparer.Ordinal); // signed SHA-256 -> legacy relative file
                // Icons that share a digest collapse into one entry, with the last path seen
                // winning. Icons with an empty path are skipped.
                foreach (var i in audited.Ribbon.Items) { AddIcon(resources, i.LargeIcon, i.LargeIconSha256); AddIcon(resources, i.LargeIconDark, i.LargeIconDarkSha256); AddIcon(resources, i.SmallIcon, i.SmallIconSha256); AddIcon(resources, i.SmallIconDark, i.SmallIconDarkSha256); foreach (var c in i.Commands) if (c.Icons != null) { AddIcon(resources, c.Icons.LargeIcon, c.Icons.LargeIconSha256); AddIcon(resources, c.Icons.LargeIconDark, c.Icons.LargeIconDarkSha256); AddIcon(resources, c.Icons.SmallIcon, c.Icons.SmallIconSha256); AddIcon(resources, c.Icons.SmallIconDark, c.Icons.SmallIconDarkSha256); } }
                foreach (var r in resources) { // Hash-addressed storage is canonical; a legacy file is reused only when its digest matches.
                    string canonical = Path.Combine(resourceRoot, "by-hash", r.Key), legacyFile = Path.Combine(resourceRoot, r.Value.Replace('/', Path.DirectorySeparatorChar));
                    // Resources are capped at 1 MiB and carry no expected length. The legacy file
                    // is read in relaxed mode, so a mismatch falls back to downloading instead of
                    // throwing.
                    StageBlob(canonical, resourceRoot, attempt, 1048576, null, r.Key, cancellation, legacyFile); }
                foreach (var external in audited.ExternalCommands) { StageExternal(external, attempt, cancellation); }
                // Reauthenticate this exact offer before marking update complete.
                cancellation.ThrowIfCancellationRequested(); audited = Authenticate(payload, envelope);
                // Every module's stored package is verified again from packageRoot, including
                // modules that were already present before this run.
                foreach (var module in audited.Modules) using (Verifier(packageRoot, authority).VerifyStoredContent(module.ManifestPath, clock())) { }
                if (progress != null) progress("Verified", complete, audited.Modules.Count);
                if (validateAudience != null) validateAudience(cancellation);
                var result = new ZentanorToolUpdateOffer(payload, envelope, audited, lease) { Audience = audience, RequireActivation = requireActivation };
                // Clearing the local variable moves lease ownership to the result, so the finally
                // block does not release the lock.
                lease = null;
                return result;
            }
            finally { if (attempt != null) TryRemoveAttempt(attempt); if (lease != null) lease.Dispose(); }
        }

        /// <summary>
        /// Installs one module package, or verifies an existing one if its manifest is already on
        /// disk.
        /// </summary>
        private void StageModule(ZentanorNativeModuleEntry module, string attempt, ZentanorNativeCatalogAuthority authority, CancellationToken cancellation)
        {
            if (File.Exists(module.ManifestPath)) { using (Verifier(packageRoot, authority).VerifyStoredContent(module.ManifestPath, clock())) { } return; }
            // The manifest is addressed and checked by its digest, capped at 2 MiB. Its envelope
            // is addressed by manifest digest plus signing key id and capped at 2048 bytes.
            byte[] manifest = Metadata(ObjectRoute(module.ManifestSha256), 2097152, module.ManifestSha256, cancellation);
            byte[] env = Metadata("tools/v1/envelopes/" + module.ManifestSha256 + "/" + module.SigningKeyId, 2048, null, cancellation);
            var verifier = Verifier(attempt, authority);
            var plan = verifier.VerifyDownloadManifest(manifest, env, clock());
            // The verified plan must repeat the catalog entry's id, release, manifest digest and
            // key id. This stops a validly signed but different package from being substituted.
            if (plan.ModuleId != module.ModuleId || plan.Release != module.Release || plan.ManifestSha256 != module.ManifestSha256 || plan.SigningKeyId != module.SigningKeyId) throw new InvalidDataException("Downloaded package differs from the selected catalog entry.");
            // The package folder name uses the first 32 of the manifest digest's 64 hex
            // characters.
            string keyPath = Path.Combine("by-hash", plan.ManifestSha256.Substring(0, 32));
            // Every module stages in the same attempt/p folder. The folder is consumed by the move
            // below and recreated for the next module.
            string staged = Path.Combine(attempt, "p"); EnsureDirectory(staged); WriteNew(staged, "package-content.v1.json", manifest); WriteNew(staged, "package-content.v1.json.envelope", env);
            // Each file path from the plan is resolved through Inside, so a path such as "../x"
            // cannot write outside the staging folder.
            foreach (var file in plan.Files) { cancellation.ThrowIfCancellationRequested(); string target = Inside(staged, file.Path); EnsureDirectory(Path.GetDirectoryName(target)); DownloadFile(target, file.Length, file.Length, file.Sha256, cancellation); }
            using (Verifier(staged, authority).VerifyPrivateStagingContent(Path.Combine(staged, "package-content.v1.json"), clock())) { }
            // Package content is content-addressed; deterministic contention is benign once the winning identical/authentic package verifies again.
            string destination = Path.Combine(packageRoot, keyPath); EnsureDirectory(Path.GetDirectoryName(destination));
            // If the move fails because another process already placed the same package, that copy
            // is accepted. The verification on the next line still has to pass.
            try { Directory.Move(staged, destination); } catch (IOException) { if (!Directory.Exists(destination)) throw; }
            using (Verifier(packageRoot, authority).VerifyStoredContent(Path.Combine(destination, "package-content.v1.json"), clock())) { } }

        /// <summary>
        /// Places an external command assembly by moving a whole staged folder into the parent
        /// directory of the addressed assembly.
        /// </summary>
        private void StageExternal(ZentanorExternalCommandEntry entry, string attempt, CancellationToken cancellation)
        {
            string directory = Path.GetDirectoryName(entry.AddressedAssemblyPath);
            // An existing assembly with the wrong length or digest throws rather than being
            // overwritten, because ExistingBlob runs in immutable mode here.
            bool immutableExists = ExistingBlob(entry.AddressedAssemblyPath, packageRoot, entry.AssemblyLength, entry.AssemblySha256);
            if (immutableExists) return;
            string staged = Path.Combine(attempt, "external-" + entry.AssemblySha256.Substring(0, 32)); EnsureDirectory(staged);
            string file = Path.Combine(staged, entry.AssemblyFile);
            DownloadFile(file, entry.AssemblyLength, entry.AssemblyLength, entry.AssemblySha256, cancellation);
            // The assembly's full name must equal the identity in the signed catalog, in addition
            // to the length and digest checks.
            if (AssemblyName.GetAssemblyName(file).FullName != entry.AssemblyIdentity) throw new InvalidDataException("External package assembly identity does not match the signed catalog.");
            EnsureDirectory(Path.GetDirectoryName(directory));
            try { Directory.Move(staged, directory); }
            catch (IOException) { if (!Directory.Exists(directory)) throw; }
            // The addressed path must now hold the exact signed bytes, whether this call or a
            // concurrent one produced them.
            if (!ExistingBlob(entry.AddressedAssemblyPath, packageRoot, entry.AssemblyLength, entry.AssemblySha256)) throw new InvalidDataException("External package was not staged.");
        }

        /// <summary>
        /// Stores one hash-addressed file. It reuses a matching legacy copy when one exists, and
        /// otherwise downloads into a .part file inside the attempt folder before moving it into
        /// place.
        /// </summary>
        private void StageBlob(string destination, string root, string attempt, long maximum, long? length, string hash, CancellationToken cancellation, string legacy = null)
        {
            // An existing destination that does not match the hash throws. A null legacy path
            // simply means there is no legacy copy.
            cancellation.ThrowIfCancellationRequested(); if (ExistingBlob(destination, root, length, hash)) return; string part = Path.Combine(attempt, Guid.NewGuid().ToString("N") + ".part");
            if (ExistingBlob(legacy, root, length, hash, false)) {
                // The copy is hashed again after writing, so a legacy file that changes between
                // the first check and the copy is rejected.
                using (var source = new FileStream(legacy, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var dst = new FileStream(part, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)) { if (source.Length > maximum) throw new InvalidDataException("Local resource exceeds bounds."); source.CopyTo(dst); dst.Flush(true); dst.Position = 0; using (var sha = SHA256.Create()) if (Hex(sha.ComputeHash(dst)) != hash) throw new InvalidDataException("Local resource changed during staging."); }
            } else DownloadFile(part, maximum, length, hash, cancellation);
            EnsureDirectory(Path.GetDirectoryName(destination));
            // A move that loses a race to an identical file is tolerated. The final ExistingBlob
            // call then checks the winner's bytes.
            try { File.Move(part, destination); }
            catch (IOException) { if (!File.Exists(destination)) throw; }
            if (!ExistingBlob(destination, root, length, hash)) throw new InvalidDataException("Content was not staged."); }
        private void DownloadFile(string path, long maximum, long? length, string hash, CancellationToken cancellation)
        {
            // The target is created new, so an existing file makes this throw. The result must be
            // 1 to maximum bytes long, equal length when one is given, and match the digest even
            // though the download delegate also receives the hash.
            RequireDirectory(Path.GetDirectoryName(path)); using (var dst = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)) { download(new Uri(origin, ObjectRoute(hash)), dst, maximum, length, hash, cancellation); dst.Flush(true); if (dst.Length < 1 || dst.Length > maximum || (length != null && dst.Length != length.Value)) throw new InvalidDataException("Downloaded content length is invalid."); dst.Position = 0; using (var sha = SHA256.Create()) if (Hex(sha.ComputeHash(dst)) != hash) throw new InvalidDataException("Downloaded content digest is invalid."); }
        }
        /// <summary>
        /// Metadata is buffered in memory and limited to 1 to maximum bytes. Its digest is checked
        /// only when a hash is given, as it is for the catalog payload and module manifests.
        /// </summary>
        private byte[] Metadata(string relative, int maximum, string hash, CancellationToken cancellation) { cancellation.ThrowIfCancellationRequested(); using (var ms = new MemoryStream()) { download(new Uri(origin, relative), ms, maximum, null, hash, cancellation); if (ms.Length < 1 || ms.Length > maximum) throw new InvalidDataException("Downloaded metadata exceeds bounds."); var bytes = ms.ToArray(); if (hash != null) using (var sha = SHA256.Create()) if (Hex(sha.ComputeHash(bytes)) != hash) throw new InvalidDataException("Downloaded metadata digest is invalid."); return bytes; } }
        /// <summary>
        /// The root argument chooses where the verifier looks: the attempt folder, the private
        /// staging folder or packageRoot.
        /// </summary>
        private ZentanorSignedModulePackageVerifier Verifier(string root, ZentanorNativeCatalogAuthority authority) { return new ZentanorSignedModulePackageVerifier(root, year, runtime, channel, trust, authority, hostTrust); }
        /// <summary>
        /// Only uppercase hex is accepted, matching what Hex produces. For example, a 64-character
        /// lowercase digest is rejected.
        /// </summary>
        private static string ObjectRoute(string hash) { if (hash == null || hash.Length != 64 || hash.Any(c => !((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F')))) throw new InvalidDataException("Invalid object digest."); return "tools/v1/objects/" + hash; }
        /// <summary>
        /// Produces uppercase hex with no separators; for example, the bytes 0x0A and 0xFF become
        /// "0AFF".
        /// </summary>
        private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", ""); }
        private static void AddIcon(Dictionary<string, string> icons, string path, string hash) { if (!string.IsNullOrEmpty(path)) icons[hash] = path; }
        /// <summary>
        /// The full resolved path must start with the root plus a separator, compared without
        /// regard to case. For example, with root C:\w\p, the path "../x" resolves to C:\w\x and
        /// throws.
        /// </summary>
        private static string Inside(string root, string relative) { var target = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar))); if (!target.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Content path escapes its staging root."); return target; }
        /// <summary>
        /// CreateNew makes this fail if the name already exists. Flush(true) pushes the bytes to
        /// disk before verification reads them.
        /// </summary>
        private static void WriteNew(string root, string name, byte[] bytes) { using (var fs = new FileStream(Inside(root, name), FileMode.CreateNew, FileAccess.Write, FileShare.None)) { fs.Write(bytes, 0, bytes.Length); fs.Flush(true); } }
        /// <summary>
        /// Returns false only when the file is missing. A length or digest mismatch throws for
        /// immutable content but returns false when immutable is false, which StageBlob uses for
        /// legacy files.
        /// </summary>
        private static bool ExistingBlob(string path, string root, long? length, string hash, bool immutable = true) { if (!File.Exists(path)) return false; ZentanorNativeCatalogStore.RequireOrdinaryPath(root, path); using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) using (var sha = SHA256.Create()) { if (length != null && fs.Length != length.Value) { if (!immutable) return false; throw new InvalidDataException("Existing immutable content length differs."); } if (Hex(sha.ComputeHash(fs)) != hash) { if (!immutable) return false; throw new InvalidDataException("Existing immutable content digest differs."); } return true; } }
        /// <summary>
        /// Every ancestor up to the drive root must exist and must not be a reparse point.
        /// </summary>
        private static void RequireDirectory(string path) { for (var d = new DirectoryInfo(Path.GetFullPath(path)); d != null; d = d.Parent) { if (!d.Exists || (d.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Staging directory is missing or follows a reparse point."); } }
        /// <summary>
        /// Missing parents are created from the top down by recursion. The whole chain is then
        /// checked by RequireDirectory, even when the folder already existed.
        /// </summary>
        private static void EnsureDirectory(string path) { var full = Path.GetFullPath(path); if (!Directory.Exists(full)) { var parent = Path.GetDirectoryName(full); if (parent == null || parent == full) throw new InvalidDataException("Staging directory has no ordinary parent."); EnsureDirectory(parent); Directory.CreateDirectory(full); } RequireDirectory(full); }
        /// <summary>
        /// Only paths under workRoot are deleted. IO and access errors are swallowed, so cleanup
        /// never masks the outcome of Stage.
        /// </summary>
        private void TryRemoveAttempt(string attempt) { try { if (!Path.GetFullPath(attempt).StartsWith(workRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return; RemoveOrdinaryTree(attempt); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        /// <summary>
        /// Deletes depth-first. Each file must pass RequireOrdinaryPath and each folder must pass
        /// the reparse check before anything inside it is removed.
        /// </summary>
        private static void RemoveOrdinaryTree(string root) { RequireDirectory(root); foreach (string file in Directory.GetFiles(root)) { ZentanorNativeCatalogStore.RequireOrdinaryPath(root, file); File.Delete(file); } foreach (string child in Directory.GetDirectories(root)) RemoveOrdinaryTree(child); Directory.Delete(root); }
        public void Dispose()
        {
            if (transport != null) transport.Dispose();
            if (downloadOwner != null) downloadOwner.Dispose();
        }
    }

    /// <summary>
    /// An exclusive handle on tool-update.lock in the catalog directory marks one in-progress
    /// update. The lease lasts until Dispose.
    /// </summary>
    internal sealed class ZentanorToolUpdateLease : IDisposable
    {
        private FileStream stream; private readonly string root;
        private ZentanorToolUpdateLease(string directory, FileStream value) { root = directory; stream = value; }
        /// <summary>
        /// FileShare.None makes a second open fail with IOException while the lease is held, and
        /// that error is rethrown with a retry message. An existing lock file must pass
        /// RequireOrdinaryPath first.
        /// </summary>
        internal static ZentanorToolUpdateLease Acquire(string directory) { string full = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar); RequireDirectory(full); string path = Path.Combine(full, "tool-update.lock"); if (File.Exists(path)) ZentanorNativeCatalogStore.RequireOrdinaryPath(full, path); try { return new ZentanorToolUpdateLease(full, new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)); } catch (IOException ex) { throw new IOException("Another ZENTANOR tool update or reload is using this installation. Retry when it finishes.", ex); } }
        /// <summary>
        /// Throws once the lease has been disposed, or when asked about a directory other than the
        /// one it locked.
        /// </summary>
        internal void Require(string directory) { if (stream == null || !string.Equals(root, Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The staged update no longer owns this installation's update lease."); }
        internal static void RequireDirectory(string path) { for (var d = new DirectoryInfo(Path.GetFullPath(path)); d != null; d = d.Parent) { if (!d.Exists || (d.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("The update directory is missing or redirected."); } }
        /// <summary>
        /// Interlocked.Exchange lets only one caller close the stream, so repeated or concurrent
        /// Dispose calls are harmless.
        /// </summary>
        public void Dispose() { var value = Interlocked.Exchange(ref stream, null); if (value != null) value.Dispose(); }
    }

    internal sealed class ZentanorLoadedToolFiles
    {
        internal bool OtherRevit;
        internal readonly List<string> Paths = new List<string>();
        /// <summary>
        /// Collects the file paths of the current domain's loaded assemblies and of the modules
        /// held by processes with the listed names. It marks OtherRevit when a Revit process other
        /// than this one is running. A failure reading a process is ignored only if that process
        /// has since exited.
        /// </summary>
        internal static ZentanorLoadedToolFiles Capture()
        {
            var result = new ZentanorLoadedToolFiles();
            // Dynamic assemblies and assemblies with an empty Location are skipped, since they
            // have no file to protect.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) if (!assembly.IsDynamic && !string.IsNullOrEmpty(assembly.Location)) result.Paths.Add(assembly.Location);
            // Also capture the modules loaded by related processes.
            using (var current = Process.GetCurrentProcess()) foreach (string name in new[] { "Revit", "ZENTANOR.Together.Agent", "BRIVOTO.PdfPro" })
                foreach (var process in Process.GetProcessesByName(name)) using (process) { try { if (process.HasExited) continue; if (name == "Revit" && process.Id != current.Id) result.OtherRevit = true; foreach (ProcessModule module in process.Modules) result.Paths.Add(module.FileName); } catch { if (!process.HasExited) throw; } }
            return result;
        }
    }

    internal sealed class ZentanorToolCleanupResult
    {
        /// <summary>
        /// Summary reports Removed and the count of Deferred, but not Retained.
        /// </summary>
        internal int Removed, Retained;
        internal readonly List<string> Deferred = new List<string>();
        internal string Summary() { return "Obsolete tool content removed: " + Removed + ". Cleanup deferred: " + Deferred.Count + "."; }
    }
}
