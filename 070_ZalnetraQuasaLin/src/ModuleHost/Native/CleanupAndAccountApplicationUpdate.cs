/*
 * Removes obsolete installed tool packages and hashed icon files under a channel root, and
 * downloads, verifies and runs an application installer. Cleanup first builds a set of protected
 * paths from every supplied catalog and from the currently loaded files. It then sweeps
 * hash-keyed, external and legacy package directories and icons, moving each unprotected, verified
 * item into a quarantine directory under a random name before deleting it, and finally clears
 * leftover quarantine entries. The update class verifies signed metadata when built, stages the
 * installer in its own GUID-named directory, checks it, and then runs it silently or hands over
 * its path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Zalnetra.QuasaLin.AccessControl;
using Zalnetra.QuasaLin.ToolTransport;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.QuasaLin.ModuleHost.Native
{
    /// <summary>
    /// Every item that cannot be verified, locked or moved is recorded as deferred and left in
    /// place. Only unprotected items that pass verification are removed.
    /// </summary>
    internal sealed class ZentanorInstalledToolCleanup
    {
        /// <summary>
        /// This is the first 32 characters of an uppercase SHA-256 hex string, used as the
        /// directory name under by-hash and external.
        /// </summary>
        private static readonly Regex Key = new Regex("^[A-F0-9]{32}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// A full 64-character uppercase SHA-256 hex name, used for icon files and for icon hashes
        /// taken from catalogs.
        /// </summary>
        private static readonly Regex Hash = new Regex("^[A-F0-9]{64}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Three numeric parts without leading zeros: "1.20.3" matches, while "01.2.3" and "1.2" do
        /// not.
        /// </summary>
        private static readonly Regex Release = new Regex("^(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Lowercase ids that start with a letter, with single dots or hyphens between segments:
        /// "tool.sheet-export" matches, while "Tool" and "tool..x" do not.
        /// </summary>
        private static readonly Regex Module = new Regex("^[a-z][a-z0-9]*(?:[.-][a-z0-9]+)*$", RegexOptions.CultureInvariant);
        private readonly string root, packages, resources, quarantine;
        private readonly int year;
        /// <summary>
        /// Supplies the files in use at cleanup time. When no delegate is given, a fresh Capture is
        /// taken on each Clean.
        /// </summary>
        private readonly Func<ZentanorLoadedToolFiles> loaded;
        /// <summary>
        /// Rebuilt on each Clean. An entry protects itself, every ancestor directory and everything
        /// beneath it (see IsProtected).
        /// </summary>
        private readonly HashSet<string> protectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal ZentanorInstalledToolCleanup(string channelRoot, string packageRoot, int revitYear, Func<ZentanorLoadedToolFiles> loadedFiles)
        {
            root = Full(channelRoot); packages = Full(packageRoot); year = revitYear;
            // Both paths are normalized first, so "C:\X\packages\" passes for root "C:\X". The
            // year must lie in 2019..2026 inclusive.
            if (!string.Equals(packages, Full(Path.Combine(root, "packages")), StringComparison.OrdinalIgnoreCase) || year < 2019 || year > 2026) throw new ArgumentException("Cleanup requires the exact native tool package root and supported year.");
            resources = Path.Combine(root, "resources"); quarantine = Path.Combine(root, "cleanup-work");
            loaded = loadedFiles ?? (() => ZentanorLoadedToolFiles.Capture());
        }
        /// <summary>
        /// The protected set is completed before any sweep starts, so nothing a catalog or loaded
        /// file references can be retired. A failure in that phase stops the whole run and becomes
        /// a single deferred message.
        /// </summary>
        internal ZentanorToolCleanupResult Clean(ZentanorToolUpdateLease lease, IEnumerable<ZentanorNativeCatalog> catalogs)
        {
            var r = new ZentanorToolCleanupResult();
            try
            {
                lease.Require(root); ZentanorToolUpdateLease.RequireDirectory(root);
                // Clearing drops paths protected by a previous call on the same instance.
                protectedPaths.Clear(); int count = 0;
                foreach (var catalog in catalogs) { Protect(catalog); count++; }
                // With no catalogs nothing would be protected, so the run is refused rather than
                // sweeping everything.
                if (count == 0) throw new InvalidOperationException("No authenticated retained catalog was supplied.");
                var loadedFiles = loaded();
                // A null result stops the cleanup instead of being treated as "nothing loaded".
                if (loadedFiles == null) throw new IOException("Loaded tool inspection did not complete.");
                foreach (var path in loadedFiles.Paths) if (!String.IsNullOrWhiteSpace(path)) protectedPaths.Add(Full(path));
                SweepDirectories(Path.Combine(packages, "by-hash"), "module", r);
                SweepDirectories(Path.Combine(packages, "external"), "external", r);
                string legacy = Path.Combine(packages, "Revit" + year.ToString(CultureInfo.InvariantCulture));
                // Legacy layout is packages\<prefix+year>\<module id>\<release>. Only
                // subdirectories shaped like a module id are entered, and inside them only
                // release-shaped names are swept.
                if (Directory.Exists(legacy)) { ZentanorToolUpdateLease.RequireDirectory(legacy); foreach (var item in Directory.GetDirectories(legacy)) if (Module.IsMatch(Path.GetFileName(item))) SweepDirectories(item, "legacy", r); }
                string icons = Path.Combine(resources, "by-hash");
                if (Directory.Exists(icons))
                {
                    ZentanorToolUpdateLease.RequireDirectory(icons);
                    // Only names that are full 64-hex hashes are considered. While OtherRevit is
                    // set, every such icon is kept regardless of catalogs.
                    foreach (var file in Directory.GetFiles(icons)) if (Hash.IsMatch(Path.GetFileName(file))) { if (loadedFiles.OtherRevit || IsProtected(file)) r.Retained++; else TryRetire(file, "icon", r); }
                }
                // Runs last and removes GUID-named entries that remain in quarantine, such as
                // directories left after a failed move.
                SweepQuarantine(r);
            }
            catch (Exception ex) { r.Deferred.Add("Cleanup deferred: " + ex.Message); }
            return r;
        }
        /// <summary>
        /// A catalog for another year or resource root throws and aborts the whole run. For each
        /// module, three paths are protected: the manifest directory, the by-hash directory named
        /// by the first 32 characters of its manifest hash, and its legacy release directory.
        /// </summary>
        private void Protect(ZentanorNativeCatalog catalog)
        {
            if (catalog == null || catalog.RevitYear != year || !string.Equals(Full(catalog.ResourceRoot), Full(resources), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Cleanup catalog belongs to another installation.");
            // RequireInside keeps each protected module path strictly below packages. Substring(0,
            // 32) throws on a hash shorter than 32 characters, which also aborts the run.
            foreach (var module in catalog.Modules) { string manifestDirectory = Full(Path.GetDirectoryName(module.ManifestPath)); RequireInside(packages, manifestDirectory); protectedPaths.Add(manifestDirectory); protectedPaths.Add(Full(Path.Combine(packages, "by-hash", module.ManifestSha256.Substring(0, 32)))); string releaseDirectory = Full(Path.Combine(packages, "Revit" + year, module.ModuleId, module.Release)); RequireInside(packages, releaseDirectory); protectedPaths.Add(releaseDirectory); }
            // The whole directory holding each external assembly is protected, and therefore so is
            // its single file.
            foreach (var external in catalog.ExternalCommands) { RequireInside(packages, external.AddressedAssemblyPath); protectedPaths.Add(Full(Path.GetDirectoryName(external.AddressedAssemblyPath))); }
            foreach (var item in catalog.Ribbon.Items)
            {
                // Null or empty icon hashes are skipped by ProtectIcon. All four theme and size
                // variants are protected.
                foreach (var hash in new[] { item.SmallIconSha256, item.LargeIconSha256, item.SmallIconDarkSha256, item.LargeIconDarkSha256 }) ProtectIcon(hash);
                foreach (var command in item.Commands) if (command.Icons != null) foreach (var hash in new[] { command.Icons.SmallIconSha256, command.Icons.LargeIconSha256, command.Icons.SmallIconDarkSha256, command.Icons.LargeIconDarkSha256 }) ProtectIcon(hash);
            }
        }
        /// <summary>
        /// A malformed hash throws instead of being skipped, so an unreadable catalog cannot cause
        /// icons to be deleted.
        /// </summary>
        private void ProtectIcon(string hash) { if (String.IsNullOrEmpty(hash)) return; if (!Hash.IsMatch(hash)) throw new InvalidDataException("Invalid retained resource hash."); protectedPaths.Add(Full(Path.Combine(resources, "by-hash", hash))); }
        /// <summary>
        /// There are three tests: exact match, candidate is an ancestor of a protected path, or
        /// candidate lies inside one. Example: protecting ...\by-hash\AB12…\x.dll keeps
        /// ...\by-hash\AB12…. Appending the separator stops "AB1" from matching "AB12".
        /// </summary>
        private bool IsProtected(string path) { string full = Full(path); foreach (var item in protectedPaths) if (String.Equals(full, item, StringComparison.OrdinalIgnoreCase) || item.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || full.StartsWith(item + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true; return false; }
        private void SweepDirectories(string parent, string kind, ZentanorToolCleanupResult result)
        {
            if (!Directory.Exists(parent)) return; ZentanorToolUpdateLease.RequireDirectory(parent);
            // Names that do not match the pattern are ignored entirely and are neither counted nor
            // removed.
            foreach (var candidate in Directory.GetDirectories(parent)) { string name = Path.GetFileName(candidate); if ((kind == "legacy" ? Release.IsMatch(name) : Key.IsMatch(name))) { if (IsProtected(candidate)) result.Retained++; else TryRetire(candidate, kind, result); } }
        }
        /// <summary>
        /// The item is verified while its files are held open, moved into quarantine, and then
        /// deleted. A failure defers only this item, and finally closes every stream.
        /// </summary>
        private void TryRetire(string path, string kind, ZentanorToolCleanupResult result)
        {
            // Handles share only Read and Delete, so other processes cannot write between
            // verification and the move, while this code can still move and delete the files.
            List<FileStream> locks = new List<FileStream>();
            try
            {
                RequireInside(root, path);
                List<string> files = new List<string>(), directories = new List<string>();
                if (kind == "icon") files.Add(path); else ReadTree(path, files, directories);
                // Opening for ReadWrite fails when another process holds an incompatible handle.
                // That makes the item deferred instead of partly removed.
                foreach (string file in files) { ZentanorNativeCatalogStore.RequireOrdinaryPath(root, file); locks.Add(new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.Read | FileShare.Delete)); }
                // Icons must be 1 byte to 1 MiB and hash to their own file name. External packages
                // must hold exactly one .dll of 1 byte to 512 MiB whose hash starts with the
                // directory name.
                if (kind == "icon") { if (locks[0].Length < 1 || locks[0].Length > 1048576 || Digest(locks[0]) != Path.GetFileName(path)) throw new InvalidDataException("Unrecognized obsolete resource."); }
                else if (kind == "external") { if (files.Count != 1 || !files[0].EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || locks[0].Length < 1 || locks[0].Length > 512L * 1048576 || !Digest(locks[0]).StartsWith(Path.GetFileName(path), StringComparison.Ordinal)) throw new InvalidDataException("Unrecognized external package content."); }
                else VerifyOwnedPackage(path, kind, files, locks);
                // The GUID uses the 32-hex "N" format, which SweepQuarantine parses to recognize
                // entries it may delete.
                EnsureQuarantine(); string retired = Path.Combine(quarantine, Guid.NewGuid().ToString("N")); RequireInside(quarantine, retired);
                // The .blob suffix marks a single-file entry, so a leftover can still be
                // recognized if the delete fails.
                if (kind == "icon") { File.Move(path, retired + ".blob"); File.Delete(retired + ".blob"); }
                else
                {
                    // Relative paths come from Substring(path.Length + 1). For example,
                    // ...\AB12\bin\a.dll maps to retired\bin\a.dll.
                    var moved = new List<string>(); Directory.CreateDirectory(retired);
                    // The root itself is skipped because retired was already created for it.
                    foreach (var directory in directories) if (directory != path) Directory.CreateDirectory(Path.Combine(retired, directory.Substring(path.Length + 1)));
                    // If a move fails, the moved files go back in reverse order to restore the
                    // source tree. The rethrow then defers the item.
                    try { foreach (var file in files) { File.Move(file, Path.Combine(retired, file.Substring(path.Length + 1))); moved.Add(file); } }
                    catch { moved.Reverse(); foreach (var file in moved) File.Move(Path.Combine(retired, file.Substring(path.Length + 1)), file); throw; }
                    // These deletes happen while the handles are still open, which
                    // FileShare.Delete permits.
                    foreach (var file in files) File.Delete(Path.Combine(retired, file.Substring(path.Length + 1)));
                    Close(locks);
                    // ReadTree lists parents before children, so reversing deletes the deepest
                    // directories first. Non-recursive Delete fails if anything unexpected
                    // appeared in a directory.
                    directories.Reverse(); foreach (var directory in directories) { Directory.Delete(directory); Directory.Delete(directory == path ? retired : Path.Combine(retired, directory.Substring(path.Length + 1))); }
                }
                // The item counts as removed only after every file and directory is gone.
                result.Removed++;
            }
            catch (Exception ex) { result.Deferred.Add(Path.GetFileName(path) + ": " + ex.Message); }
            finally { Close(locks); }
        }
        /// <summary>
        /// An installed package is accepted only if its envelope matches the manifest hash, the
        /// inventory matches this year and the directory name, and the files present are exactly
        /// the listed files plus the two metadata files.
        /// </summary>
        private void VerifyOwnedPackage(string directory, string kind, List<string> files, List<FileStream> locks)
        {
            string manifest = Path.Combine(directory, "package-content.v1.json"), envelope = manifest + ".envelope";
            // Indexes into files also index locks, because the locks were opened in the same
            // order.
            int manifestIndex = files.FindIndex(path => String.Equals(path, manifest, StringComparison.OrdinalIgnoreCase)); int envelopeIndex = files.FindIndex(path => String.Equals(path, envelope, StringComparison.OrdinalIgnoreCase));
            if (manifestIndex < 0 || envelopeIndex < 0) throw new InvalidDataException("No installed package inventory.");
            // The manifest is capped at 2 MiB and the envelope at 2048 bytes.
            byte[] payload = ReadBounded(locks[manifestIndex], 2097152), envelopePayload = ReadBounded(locks[envelopeIndex], 2048);
            // Uppercase hex without hyphens, the same form the Key and Hash patterns expect.
            string payloadHash; using (SHA256 sha = SHA256.Create()) payloadHash = BitConverter.ToString(sha.ComputeHash(payload)).Replace("-", "");
            if (ZentanorNativeCatalogStore.ReadEnvelopePayloadHash(envelopePayload) != payloadHash) throw new InvalidDataException("Installed package inventory differs from its envelope.");
            PackageManifest parsed = ZentanorSignedModulePackageVerifier.ParseManifest(payload);
            if (parsed.Schema != "zentanor-module-package/v1" || parsed.RevitYear != year || !Module.IsMatch(parsed.ModuleId ?? "") || !Release.IsMatch(parsed.Release ?? "") || parsed.Files.Count < 1 || parsed.Files.Count > 4096) throw new InvalidDataException("Unrecognized installed package inventory.");
            // A module directory must be named by the first 32 hex characters of the manifest
            // hash. A legacy directory ...\tool.x\1.2.0 must parse with ModuleId "tool.x" and
            // Release "1.2.0".
            if (kind == "module" ? !payloadHash.StartsWith(Path.GetFileName(directory), StringComparison.Ordinal) : (Path.GetFileName(directory) != parsed.Release || Path.GetFileName(Path.GetDirectoryName(directory)) != parsed.ModuleId)) throw new InvalidDataException("Installed package directory differs from its inventory.");
            // The set starts with the two metadata names. The count and membership checks below
            // treat it as the complete list of allowed relative paths.
            HashSet<string> expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "package-content.v1.json", "package-content.v1.json.envelope" }; long totalBytes = 0;
            foreach (var record in parsed.Files) ZentanorSignedModulePackageVerifier.ValidateFileRecord(record, expected, ref totalBytes);
            // The count check catches extra files. The membership loop catches a different file at
            // the same count, after converting bin\a.dll to bin/a.dll.
            if (expected.Count != files.Count) throw new InvalidDataException("Package contains unlisted data; cleanup deferred.");
            foreach (var file in files) if (!expected.Contains(file.Substring(directory.Length + 1).Replace(Path.DirectorySeparatorChar, '/'))) throw new InvalidDataException("Package contains unlisted data; cleanup deferred.");
        }
        /// <summary>
        /// Deletes each quarantine entry whose name is an "N" GUID, with or without .blob. Files
        /// are held open while deleted, directories are removed deepest first, and failures are
        /// deferred per entry.
        /// </summary>
        private void SweepQuarantine(ZentanorToolCleanupResult result)
        {
            if (!Directory.Exists(quarantine)) return; ZentanorToolUpdateLease.RequireDirectory(quarantine);
            foreach (var item in Directory.GetFileSystemEntries(quarantine)) { string name = Path.GetFileName(item); bool blob = name.EndsWith(".blob", StringComparison.Ordinal); Guid ignored; if (!Guid.TryParseExact(blob ? name.Substring(0, name.Length - 5) : name, "N", out ignored)) continue; if (IsProtected(item)) { result.Retained++; continue; } List<string> files = new List<string>(), directories = new List<string>(); List<FileStream> locks = new List<FileStream>(); try { RequireInside(quarantine, item); if (blob) files.Add(item); else ReadTree(item, files, directories); foreach (var file in files) { ZentanorNativeCatalogStore.RequireOrdinaryPath(quarantine, file); locks.Add(new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.Read | FileShare.Delete)); } foreach (var file in files) File.Delete(file); Close(locks); directories.Reverse(); foreach (var directory in directories) Directory.Delete(directory); result.Removed++; } catch (Exception ex) { result.Deferred.Add("Retired content: " + ex.Message); } finally { Close(locks); } }
        }
        private void EnsureQuarantine() { ZentanorToolUpdateLease.RequireDirectory(root); if (!Directory.Exists(quarantine)) Directory.CreateDirectory(quarantine); ZentanorToolUpdateLease.RequireDirectory(quarantine); }
        /// <summary>
        /// Depth-first pre-order walk. Entries over 32768 throw, and files over 4098 throw, which
        /// matches the 4096-record inventory limit plus the two metadata files.
        /// </summary>
        private void ReadTree(string directory, List<string> files, List<string> directories) { RequireInside(root, directory); ZentanorToolUpdateLease.RequireDirectory(directory); directories.Add(directory); if (files.Count + directories.Count > 32768) throw new InvalidDataException("Cleanup tree exceeds bounds."); foreach (string file in Directory.GetFiles(directory)) { ZentanorNativeCatalogStore.RequireOrdinaryPath(root, file); files.Add(file); } if (files.Count > 4098) throw new InvalidDataException("Cleanup file count exceeds bounds."); foreach (string child in Directory.GetDirectories(directory)) ReadTree(child, files, directories); }
        /// <summary>
        /// Reads in a loop because Read may return fewer bytes than asked. A zero read before the
        /// buffer is full means the file shrank.
        /// </summary>
        private static byte[] ReadBounded(FileStream stream, int maximum) { if (stream.Length < 1 || stream.Length > maximum) throw new InvalidDataException("Cleanup metadata exceeds bounds."); stream.Position = 0; byte[] data = new byte[(int)stream.Length]; int offset = 0; while (offset < data.Length) { int read = stream.Read(data, offset, data.Length - offset); if (read == 0) throw new EndOfStreamException(); offset += read; } return data; }
        /// <summary>
        /// Rewinds first because the stream may already have been read.
        /// </summary>
        private static string Digest(FileStream stream) { stream.Position = 0; using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); }
        /// <summary>
        /// Clearing the list turns the later Close in finally into a no-op.
        /// </summary>
        private static void Close(List<FileStream> locks) { foreach (var stream in locks) stream.Dispose(); locks.Clear(); }
        /// <summary>
        /// Trimming the trailing separator makes "C:\A\" and "C:\A" compare equal and keeps prefix
        /// tests with an appended separator correct.
        /// </summary>
        private static string Full(string path) { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar); }
        /// <summary>
        /// Only strict descendants pass. With parent C:\A, both C:\A itself and C:\AB\x fail.
        /// </summary>
        private static void RequireInside(string parent, string path) { if (!Full(path).StartsWith(Full(parent) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Cleanup path is outside its approved root."); }
    }

    /// <summary>
    /// Expected order is construct, Download, then RunQuietly or DetachForManualLaunch, and finally
    /// Dispose.
    /// </summary>
    internal sealed class ZentanorAccountApplicationUpdate : IDisposable
    {
        private static readonly Uri Origin = new Uri("https://tools-portal.example/");
        internal readonly NativeUpdateReleaseSession Session;
        internal readonly ZalnetraUpdateManifest Manifest;
        /// <summary>
        /// ownership is a read-only handle on the installer that shares only Read, so nobody can
        /// write to the file between verification and launch.
        /// </summary>
        private readonly ZentanorToolHttpsTransport transport; private readonly NativeAccessClient account; private string ownedDirectory; private FileStream ownership; private bool launched;
        internal ZentanorAccountApplicationUpdate(NativeAccessClient client, NativeUpdateReleaseSession session, CancellationToken cancel)
        {
            // Only offers of kind "application" are accepted.
            if (session == null || session.Offer == null || session.Offer.Kind != "application") throw new ArgumentException("No application release selected.");
            account = client; Session = session; account.RequireReleaseUpdateSession(session, false);
            transport = new ZentanorToolHttpsTransport(Origin, TimeSpan.FromMinutes(5), session.Binding.Token, session.Offer.ReleaseId);
            // The constructor is the only place that disposes the transport on failure, because a
            // failed constructor leaves the caller nothing to dispose.
            try {
                // Metadata is capped at 1 MiB and checked against the offer's hash. The strict
                // UTF-8 decoder throws on invalid bytes.
                using (var metadata = new MemoryStream()) { transport.Download(Route("application/manifest.xml"), metadata, 1048576, null, session.Offer.MetadataSha256, cancel); Manifest = ZalnetraUpdateManifestParser.ParseAndVerify(new UTF8Encoding(false, true).GetString(metadata.ToArray())); }
                // The channel must be "beta", the version must equal the offer's, and the offer
                // year must fall within the manifest's inclusive range.
                if (Manifest.Channel != "beta" || Manifest.Version != session.Offer.Version || session.Offer.Year < Manifest.MinimumRevitVersion || session.Offer.Year > Manifest.MaximumRevitVersion) throw new InvalidDataException("The signed application target differs from the release policy.");
                account.RequireReleaseUpdateBinding(session);
            } catch { transport.Dispose(); throw; }
        }
        /// <summary>
        /// Release id R and "application/manifest.xml" resolve to
        /// v1/native/releases/R/application/manifest.xml under Origin.
        /// </summary>
        private Uri Route(string path) { return new Uri(Origin, "v1/native/releases/" + Session.Offer.ReleaseId + "/" + path); }
        internal string Download(string root, CancellationToken cancel)
        {
            account.RequireReleaseUpdateBinding(Session);
            // Each instance stages at most one download.
            if (ownedDirectory != null) throw new InvalidOperationException("This download already owns a staging directory.");
            // The existing parent is checked before root is created, then root is checked again.
            ZentanorToolUpdateLease.RequireDirectory(Path.GetDirectoryName(root)); Directory.CreateDirectory(root); ZentanorToolUpdateLease.RequireDirectory(root);
            ownedDirectory = Path.Combine(root, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(ownedDirectory); ZentanorToolUpdateLease.RequireDirectory(ownedDirectory);
            string path = Path.Combine(ownedDirectory, "ZENTANOR " + Manifest.Version + ".exe");
            // CreateNew refuses an existing file. The manifest size is passed as both limit and
            // expected length, along with the manifest hash.
            using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) transport.Download(Route("application/objects/" + Manifest.Sha256 + ".exe"), output, Manifest.FileSize, Manifest.FileSize, Manifest.Sha256, cancel);
            // Opened only after the writer closes, and held until DetachForManualLaunch or
            // Dispose.
            ownership = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Verification reads through the held handle, then the binding is checked again.
            VerifyExecutable(path, ownership, Manifest); account.RequireReleaseUpdateBinding(Session); cancel.ThrowIfCancellationRequested(); return path;
        }
        internal int RunQuietly(string path, CancellationToken cancel)
        {
            // Only the exact staged path of this instance may run.
            if (ownership == null || ownedDirectory == null || path != Path.Combine(ownedDirectory, "ZENTANOR " + Manifest.Version + ".exe")) throw new InvalidOperationException("The installer is not owned by this verified download.");
            // The session is validated remotely and then locally right before launch.
            account.ValidateReleaseUpdateSessionAsync(Session, true, cancel).GetAwaiter().GetResult(); account.RequireReleaseUpdateSession(Session, true); cancel.ThrowIfCancellationRequested();
            var start = new ProcessStartInfo(path, "/silent") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = ownedDirectory };
            // launched stays true while the installer runs, and after a rejected exit code, so
            // Dispose leaves the staging files alone. Exit codes 0 and 2 are returned, and any
            // other code throws.
            using (var process = Process.Start(start))
            { if (process == null) throw new IOException("The quiet installer could not start."); launched = true; while (!process.WaitForExit(250)) { } if (process.ExitCode != 0 && process.ExitCode != 2) throw new IOException("The quiet installer did not complete successfully."); launched = false; return process.ExitCode; }
        }
        /// <summary>
        /// After detaching, Dispose no longer deletes the installer or its directory, and the
        /// caller takes over both.
        /// </summary>
        internal string DetachForManualLaunch()
        {
            if (ownership == null || ownedDirectory == null) throw new InvalidOperationException("No verified installer is ready.");
            string path = Path.Combine(ownedDirectory, "ZENTANOR " + Manifest.Version + ".exe"); account.RequireReleaseUpdateSession(Session, false);
            ownership.Dispose(); ownership = null; ownedDirectory = null; return path;
        }
        /// <summary>
        /// Checks the installer's size, SHA-256, file and product versions, and signer.
        /// </summary>
        internal static void VerifyExecutable(string path, Stream stream, ZalnetraUpdateManifest manifest)
        {
            if (stream.Length != manifest.FileSize) throw new InvalidDataException("Installer size differs.");
            stream.Position = 0;
            using (SHA256 sha = SHA256.Create()) if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") != manifest.Sha256) throw new InvalidDataException("Installer hash differs.");
            // Missing version parts are padded with zero, so manifest "2.4.1" becomes 2.4.1.0.
            // Both the file and product versions must equal that value.
            var info = FileVersionInfo.GetVersionInfo(path); var expected = new Version(manifest.Version); var actual = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart); var four = new Version(expected.Major, expected.Minor, Math.Max(0, expected.Build), Math.Max(0, expected.Revision)); if (actual != four || info.ProductMajorPart != four.Major || info.ProductMinorPart != four.Minor || info.ProductBuildPart != four.Build || info.ProductPrivatePart != four.Revision) throw new InvalidDataException("Installer version differs.");
            ZentanorQuietInstallerTrust.Verify(path, "EB9D1009678709E6A1040C637A6C85B43A7BCE21");
        }
        /// <summary>
        /// Only the installer file is deleted, followed by a non-recursive directory delete, so any
        /// other content keeps the directory. Errors here are ignored.
        /// </summary>
        public void Dispose() { if (ownership != null) { ownership.Dispose(); ownership = null; } transport.Dispose(); if (ownedDirectory != null && !launched) { try { ZentanorToolUpdateLease.RequireDirectory(ownedDirectory); string installer = Path.Combine(ownedDirectory, "ZENTANOR " + Manifest.Version + ".exe"); if (File.Exists(installer)) { ZentanorNativeCatalogStore.RequireOrdinaryPath(ownedDirectory, installer); File.Delete(installer); } Directory.Delete(ownedDirectory, false); } catch { } } }
    }
    /// <summary>
    /// Verifies a file's Authenticode signature with WinVerifyTrust and then compares the signing
    /// certificate's thumbprint.
    /// </summary>
    internal static class ZentanorQuietInstallerTrust
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct FileInfo { internal uint Size; [MarshalAs(UnmanagedType.LPWStr)] internal string Path; internal IntPtr File; internal IntPtr Subject; }
        /// <summary>
        /// Both layouts follow the native WinTrust structures, and their Size fields are set from
        /// the managed marshal size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct TrustData { internal uint Size; internal IntPtr Callback, Sip; internal uint Ui, Revocation, Choice; internal IntPtr File; internal uint StateAction; internal IntPtr State, Url; internal uint Flags, Context; }
        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)] private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
        internal static void Verify(string path, string expectedThumbprint)
        {
            var file = new FileInfo { Size = (uint)Marshal.SizeOf(typeof(FileInfo)), Path = path };
            // TrustData refers to the file record by pointer, so the record is marshaled into an
            // unmanaged buffer.
            IntPtr fileData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FileInfo)));
            var data = new TrustData { Size = (uint)Marshal.SizeOf(typeof(TrustData)), Ui = 2, Choice = 1, File = fileData, StateAction = 1, Flags = 0x00001010 };
            Guid action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
            // Any nonzero result rejects the file. The thumbprint comparison ignores case. The
            // finally block calls WinVerifyTrust again with the state action changed, then frees
            // the marshaled structure and the buffer.
            try { Marshal.StructureToPtr(file, fileData, false); if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0) throw new InvalidDataException("Installer Authenticode verification failed."); using (X509Certificate signer = X509Certificate.CreateFromSignedFile(path)) using (X509Certificate2 certificate = new X509Certificate2(signer)) if (!String.Equals(certificate.Thumbprint, expectedThumbprint, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Installer publisher is not the approved ORBITAL identity."); }
            finally { data.StateAction = 2; WinVerifyTrust(new IntPtr(-1), ref action, ref data); Marshal.DestroyStructure(fileData, typeof(FileInfo)); Marshal.FreeHGlobal(fileData); }
        }
    }
}
