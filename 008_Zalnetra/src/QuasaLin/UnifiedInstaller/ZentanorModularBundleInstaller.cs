/*
 * Stages signed module bundles and external command packages into install directories. Every file
 * is checked against a manifest entry's path, length and uppercase SHA-256. Bundle staging checks
 * the manifest hash and all paths, then takes a named mutex derived from the destination and runs
 * StageLocked in passes: shared content, preflight checks, payload copies or hard links, and
 * finally the catalogs and trust mappings, whose replacements are rolled back on failure. Copies
 * go through a verified pending file beside the target before being moved in. EnsureOrdinaryPath
 * rejects reparse points on the paths touched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Zalnetra.QuasaLin.UnifiedInstaller {
    internal static class ZentanorModularBundleInstaller {
        /// <summary>
        /// Matches the format Hash and HashFile produce, so a lowercase hash in a manifest is
        /// rejected rather than compared.
        /// </summary>
        private static readonly Regex HashPattern = new Regex("^[A-F0-9]{64}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches one path segment of 1 to 160 characters. The first character is a letter, digit,
        /// underscore or dot; later ones may also be spaces or hyphens. Trailing dots, trailing
        /// spaces and device names are refused separately.
        /// </summary>
        private static readonly Regex SegmentPattern = new Regex("^[A-Za-z0-9_.][A-Za-z0-9._ -]{0,159}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Clears the .NET Framework switches for legacy path handling and long-path blocking, so
        /// paths beyond the classic length limit can be used.
        /// </summary>
        internal static void EnableLongPaths() {
            AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
            AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        }
        /// <summary>
        /// Adds the extended-length prefix. Example: "C:\a" becomes "\\?\C:\a", "\\srv\share\a"
        /// becomes "\\?\UNC\srv\share\a", and an already prefixed path comes back unchanged.
        /// </summary>
        internal static string ToIoPath(string absolutePath) {
            if (absolutePath.StartsWith(@"\\?\", StringComparison.Ordinal)) return absolutePath;
            if (!absolutePath.StartsWith(@"\\", StringComparison.Ordinal)) return @"\\?\" + absolutePath;
            return @"\\?\UNC\" + absolutePath.Substring(2);
        }

        // Creates the verified segments one by one.
        internal static void CreateOrdinaryDirectory(string path) {
            string full = ToIoPath(Path.GetFullPath(path));
            EnsureOrdinaryPath(full);
            var missing = new Stack<string>();
            string current = full;
            // Walks up to the nearest existing ancestor, stacking each missing level. A file where
            // a directory is needed throws.
            while (!string.IsNullOrEmpty(current) && !Directory.Exists(current)) {
                if (File.Exists(current)) throw new IOException("A file blocks the module directory.");
                missing.Push(current);
                current = Path.GetDirectoryName(current);
            }
            // Pops from root to leaf so every parent already exists. Each level is checked for
            // reparse points both before and after creation.
            while (missing.Count > 0) { string item = missing.Pop(); EnsureOrdinaryPath(item); Directory.CreateDirectory(item); EnsureOrdinaryPath(item); }
        }
        /// <summary>
        /// Stored per thread: a callback set on one thread is not seen by Stage on another, and it
        /// starts as null on every thread.
        /// </summary>
        [System.ThreadStatic] private static Action<int, string> progressCallback;
        internal static Action<int, string> ProgressCallback { get { return progressCallback; } set { progressCallback = value; } }

        /// <summary>
        /// Returns false when no link is made; StageLocked then falls back to a verified copy.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateHardLink(string fileName, string existingFileName, IntPtr securityAttributes);

        /// <summary>
        /// Laid out like BY_HANDLE_FILE_INFORMATION. Only the volume serial number and the two file
        /// index halves are read; together they identify one file on disk.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FileIdentity {
            public uint Attributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
            public uint VolumeSerialNumber;
            public uint SizeHigh;
            public uint SizeLow;
            public uint NumberOfLinks;
            public uint FileIndexHigh;
            public uint FileIndexLow;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(
            SafeFileHandle handle,
            out FileIdentity information);
        /// <summary>
        /// Same as SegmentPattern, but '&amp;' is also allowed.
        /// </summary>
        private static readonly Regex ExternalSegmentPattern = new Regex("^[A-Za-z0-9_.&][A-Za-z0-9._ &-]{0,159}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// The source root must contain no loose files and one or two release directories. Each
        /// release name must be a three-part number such as "1.4.2", and each release is staged
        /// into a folder of the same name under the destination. A loose file or a release count of
        /// zero or three throws before any staging; a bad name throws when it is reached.
        /// </summary>
        internal static void StageExternalCommandPackages(string sourceRoot,
            string destinationRoot, int expectedRevitYear) {
            sourceRoot = Path.GetFullPath(sourceRoot);
            destinationRoot = Path.GetFullPath(destinationRoot);
            EnsureOrdinaryPath(sourceRoot);
            EnsureOrdinaryPath(destinationRoot);
            if (!Directory.Exists(sourceRoot) ||
                Directory.GetFiles(sourceRoot).Length != 0)
                throw new InvalidDataException(
                    "The external command package root is invalid.");
            string[] releases = Directory.GetDirectories(sourceRoot);
            if (releases.Length < 1 || releases.Length > 2)
                throw new InvalidDataException(
                    "One release per signed channel is required for external commands.");
            foreach (string releaseRoot in releases) {
                string releaseName = Path.GetFileName(releaseRoot);
                if (!Regex.IsMatch(releaseName ?? "",
                        @"^[0-9]+[.][0-9]+[.][0-9]+$",
                        RegexOptions.CultureInvariant))
                    throw new InvalidDataException(
                        "The external command release name is invalid.");
                StageFrozenOpeningPackage(releaseRoot,
                    Path.Combine(destinationRoot, releaseName),
                    expectedRevitYear);
            }
        }
        /// <summary>
        /// Stages one release in order. It checks the inventory and its metadata, verifies every
        /// listed source file, and requires the source to hold exactly those files plus the
        /// inventory. It then checks the destination for unlisted files and copies each missing
        /// file through a verified pending copy.
        /// </summary>
        internal static void StageFrozenOpeningPackage(string sourceRoot,
            string destinationRoot, int expectedRevitYear) {
            sourceRoot = Path.GetFullPath(sourceRoot);
            destinationRoot = Path.GetFullPath(destinationRoot);
            EnsureOrdinaryPath(sourceRoot);
            EnsureOrdinaryPath(destinationRoot);
            if (!Directory.Exists(sourceRoot))
                throw new DirectoryNotFoundException("The external command package is missing.");
            string inventoryPath = Path.Combine(sourceRoot, "package-files.v1.json");
            EnsureOrdinaryPath(inventoryPath);
            if (!File.Exists(inventoryPath) || new FileInfo(inventoryPath).Length < 2 || new FileInfo(inventoryPath).Length > 65536)
                throw new InvalidDataException("The external command package inventory is invalid.");
            ZentanorModularBundleManifest inventory;
            using (var file = new FileStream(inventoryPath, FileMode.Open, FileAccess.Read,
                FileShare.Read)) {
                inventory = (ZentanorModularBundleManifest)new DataContractJsonSerializer(
                    typeof(ZentanorModularBundleManifest)).ReadObject(file);
            }
            // The folder name itself is the version, and the inventory must repeat it exactly.
            string packageVersion = Path.GetFileName(sourceRoot.TrimEnd(
                Path.DirectorySeparatorChar));
            // Years up to 2024 must declare "netfx" and later ones "net8"; for example, 2025
            // expects "net8". The 2019 to 2026 range is checked in the condition below.
            string runtimeIdentifier = expectedRevitYear <= 2024 ? "netfx" : "net8";
            if (expectedRevitYear < 2019 || expectedRevitYear > 2026 ||
                inventory == null || inventory.SchemaVersion != 1 ||
                inventory.PackageVersion != packageVersion ||
                inventory.RevitYear != expectedRevitYear ||
                !string.Equals(inventory.Runtime, runtimeIdentifier,
                    StringComparison.Ordinal) ||
                !string.Equals(inventory.CommandType,
                    "Zalnetra.DoorWindowSchedules.ViewCreator.DoorWindowViewCreatorCommand",
                    StringComparison.Ordinal) ||
                !Regex.IsMatch(packageVersion ?? "",
                    @"^[0-9]+[.][0-9]+[.][0-9]+$",
                    RegexOptions.CultureInvariant) ||
                inventory.Files == null || inventory.Files.Count < 1 ||
                inventory.Files.Count > 128)
                throw new InvalidDataException("The external command package version or file count is invalid.");
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int commandCount = 0;
            foreach (var file in inventory.Files) {
                ValidateExternalRelative(file.Path);
                if (!paths.Add(file.Path) || !HashPattern.IsMatch(file.Sha256 ?? "") ||
                    file.Length < 1 || file.Length > 512L * 1024 * 1024)
                    throw new InvalidDataException("The external command package contains an invalid or duplicate entry.");
                // A file counts only when it equals CommandAssembly and matches the year's
                // pattern, such as "ZENTANOR.COV.Direct.R2023.Foo.dll" for 2023. The pattern has
                // no '/', so files in subfolders never count.
                if (Regex.IsMatch(file.Path,
                        @"^ZENTANOR[.]COV[.]Direct[.]R" +
                        expectedRevitYear.ToString(CultureInfo.InvariantCulture) +
                        @"[.][A-Za-z0-9_.-]+[.]dll$",
                        RegexOptions.CultureInvariant) &&
                    string.Equals(file.Path, inventory.CommandAssembly,
                        StringComparison.Ordinal))
                    commandCount++;
                // Each source file is hashed inside this loop, so one bad entry stops staging
                // before the destination is touched.
                Verify(Path.Combine(sourceRoot, file.Path), file);
            }
            if (commandCount != 1)
                throw new InvalidDataException("The external command package must contain exactly one command assembly.");
            // Source paths are cut to the part after the root and given '/' separators for the
            // lookup. The set ignores case, so "A.dll" matches the entry "a.dll".
            foreach (string existing in Directory.GetFiles(sourceRoot, "*",
                         SearchOption.AllDirectories)) {
                string relative = existing.Substring(
                    sourceRoot.TrimEnd('\\').Length + 1).Replace('\\', '/');
                if (relative != "package-files.v1.json" && !paths.Contains(relative))
                    throw new InvalidDataException(
                        "The external command package contains an unreviewed file.");
            }
            // Example: 12 inventory entries require exactly 13 files in the source, the inventory
            // included.
            if (Directory.GetFiles(sourceRoot, "*", SearchOption.AllDirectories).Length !=
                inventory.Files.Count + 1)
                throw new InvalidDataException(
                    "The external command package inventory is incomplete.");
            CreateOrdinaryDirectory(destinationRoot);
            // An existing destination may hold listed files only. The inventory is never copied,
            // so a package-files.v1.json already in the destination throws.
            foreach (string existing in Directory.GetFiles(destinationRoot, "*",
                         SearchOption.AllDirectories)) {
                string relative = existing.Substring(
                    destinationRoot.TrimEnd('\\').Length + 1).Replace('\\', '/');
                if (!paths.Contains(relative))
                    throw new InvalidDataException(
                        "The installed external command release contains an unexpected file.");
            }
            foreach (var file in inventory.Files) {
                string target = Path.Combine(destinationRoot,
                    file.Path.Replace('/', '\\'));
                EnsureOrdinaryPath(target);
                // Files already present are verified and kept, so rerunning over a finished
                // release copies nothing. A mismatching file throws instead of being overwritten.
                if (File.Exists(target)) { Verify(target, file); continue; }
                string pending = PrepareCopy(sourceRoot, target, file);
                // The pending file sits in the target's directory, so the move is a rename. The
                // finally block removes the pending file if the move failed, for example because
                // the target appeared meanwhile.
                try { File.Move(pending, target); }
                finally { if (File.Exists(pending)) File.Delete(pending); }
                Verify(target, file);
            }
        }
        /// <summary>
        /// Refuses empty paths, paths over 400 characters, backslashes and colons, then checks each
        /// '/' segment. "a//b" fails on its empty segment, ".." fails the trailing-dot rule, and
        /// "nul.txt" or "COM1" fail as device names.
        /// </summary>
        private static void ValidateExternalRelative(string path) {
            if (string.IsNullOrEmpty(path) || path.Length > 400 || path.IndexOf('\\') >= 0 || path.IndexOf(':') >= 0) throw new InvalidDataException("Unsafe external command package path.");
            foreach (string part in path.Split('/')) if (!ExternalSegmentPattern.IsMatch(part) || part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal) || Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])([.]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) throw new InvalidDataException("Unsafe external command package path segment.");
        }

        /// <summary>
        /// Uses this thread's ProgressCallback and no commit hook.
        /// </summary>
        internal static void Stage(string sourceRoot, string destinationRoot, string expectedManifestHash, string version) { StageCoreWithProgress(sourceRoot, destinationRoot, expectedManifestHash, version, null, ProgressCallback); }

        // Validates a clean install upgrade without copying, replacing, or activating separated modules.
        internal static void ValidateCleanUpgrade(string sourceRoot, string destinationRoot, string expectedManifestHash, string version) {
            EnsureOrdinaryPath(sourceRoot);
            EnsureOrdinaryPath(destinationRoot);
            byte[] manifestBytes = File.ReadAllBytes(Path.Combine(sourceRoot, "bundle-manifest.json"));
            // The manifest must hash to the same value given to staging and name the same version.
            // Only the trust mappings are then compared with what is installed.
            if (manifestBytes.Length > 8 * 1024 * 1024 || Hash(manifestBytes) != expectedManifestHash) throw new InvalidDataException("Clean installation module inventory changed.");
            ZentanorModularBundleManifest manifest;
            using (var stream = new MemoryStream(manifestBytes)) {
                manifest = (ZentanorModularBundleManifest)new DataContractJsonSerializer(typeof(ZentanorModularBundleManifest)).ReadObject(stream);
            }
            if (manifest == null || manifest.PackageVersion != version || manifest.Files == null) throw new InvalidDataException("Clean installation module version differs.");
            // The snapshot returned here is not used; only the exceptions matter.
            ValidateTrustUpgrade(sourceRoot, destinationRoot, manifest.Files);
        }

        internal static void StageWithProgress(string sourceRoot, string destinationRoot, string expectedManifestHash, string version, Action<int, string> progress) { StageCoreWithProgress(sourceRoot, destinationRoot, expectedManifestHash, version, null, progress); }

        internal static void StageCore(string sourceRoot, string destinationRoot, string expectedManifestHash, string version, Action<int> afterCommit) { StageCoreWithProgress(sourceRoot, destinationRoot, expectedManifestHash, version, afterCommit, null); }

        /// <summary>
        /// Reports progress from 0 to 2 while reading and 2 to 24 while verifying; StageLocked
        /// reports from 24 up.
        /// </summary>
        private static void StageCoreWithProgress(string sourceRoot, string destinationRoot, string expectedManifestHash, string version, Action<int> afterCommit, Action<int, string> progress)
        {
            Report(progress, 0, "Reading signed module catalog");
            sourceRoot = Path.GetFullPath(sourceRoot);
            destinationRoot = Path.GetFullPath(destinationRoot);
            EnsureOrdinaryPath(sourceRoot);
            EnsureOrdinaryPath(destinationRoot);
            // The paths must not be equal or nested, compared without case and with a trailing
            // separator. "C:\mods" and "C:\mods2" are disjoint; "C:\mods" and "C:\mods\x" are not.
            if (string.Equals(sourceRoot, destinationRoot, StringComparison.OrdinalIgnoreCase) ||
                sourceRoot.StartsWith(destinationRoot.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase) ||
                destinationRoot.StartsWith(sourceRoot.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Module source and destination must be disjoint.");
            // The switch to \\?\ form comes after the nesting test, which compares plain full
            // paths.
            sourceRoot = ToIoPath(sourceRoot);
            destinationRoot = ToIoPath(destinationRoot);
            string manifestPath = Path.Combine(sourceRoot, "bundle-manifest.json");
            EnsureOrdinaryPath(manifestPath);
            // The hash format is checked and the manifest capped at 8 MiB before any bytes are
            // read.
            if (!HashPattern.IsMatch(expectedManifestHash ?? "") || new FileInfo(manifestPath).Length > 8 * 1024 * 1024) throw new InvalidDataException("Invalid module bundle manifest.");
            byte[] manifestBytes = File.ReadAllBytes(manifestPath);
            if (Hash(manifestBytes) != expectedManifestHash) throw new InvalidDataException("Module bundle manifest hash mismatch.");
            ZentanorModularBundleManifest m;
            using (var ms = new MemoryStream(manifestBytes)) {
                var serializer = new DataContractJsonSerializer(typeof(ZentanorModularBundleManifest));
                m = (ZentanorModularBundleManifest)serializer.ReadObject(ms);
            }
            // Schema 1 reads each payload from its own path; schema 2 reads it from a
            // content-addressed blob. Up to 20000 entries are allowed, and zero-length files pass
            // here, unlike in external packages.
            if ((m.SchemaVersion != 1 && m.SchemaVersion != 2) ||
                m.PackageVersion != version || m.Files == null ||
                m.Files.Count == 0 || m.Files.Count > 20000) throw new InvalidDataException("Module bundle version or file count is invalid.");
            Report(progress, 2, "Verifying signed module files");
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Under schema 2, several entries can share one blob, and each distinct input path is
            // hashed only once.
            var verifiedSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int fileIndex = 0; fileIndex < m.Files.Count; fileIndex++) { var f = m.Files[fileIndex];
                ValidateRelative(f.Path);
                if (!paths.Add(f.Path) || !HashPattern.IsMatch(f.Sha256 ?? "") || f.Length < 0 || f.Length > 512L * 1024 * 1024) {
                    throw new InvalidDataException("Invalid or duplicate module bundle entry.");
                }
                if (m.SchemaVersion == 2) {
                    ValidateBlobRelative(f);
                } else if (!string.IsNullOrEmpty(f.BlobPath)) {
                    throw new InvalidDataException("Legacy module bundle cannot redirect source files.");
                }
                string inputPath = GetInputPath(sourceRoot, f);
                if (verifiedSources.Add(inputPath)) Verify(inputPath, f);
                // Maps entries onto 2 to 24. With 200 entries, the 100th reports 2 + 22 * 100 /
                // 200 = 13.
                Report(progress, 2 + 22 * (fileIndex + 1) / m.Files.Count,
                    "Verifying signed module files");
            }
            // The target path keeps independent sessions serialized.
            string targetFingerprint = Hash(Encoding.UTF8.GetBytes(
                destinationRoot.ToUpperInvariant())).Substring(0, 32);
            // The name holds the first 32 hex digits of the SHA-256 of the upper-cased
            // destination, so spellings that differ only in case share one mutex.
            using (var mutex = new Mutex(false,
                "Local\\ZALNETRA.ZENTANOR.ModuleStage." + targetFingerprint)) {
                bool acquired = false;
                try {
                    // Waits up to 30 seconds. An abandoned mutex still grants ownership, so
                    // staging goes on after a holder exited without releasing.
                    try { acquired = mutex.WaitOne(TimeSpan.FromSeconds(30)); }
                    catch (AbandonedMutexException) { acquired = true; }
                    if (!acquired)
                        throw new IOException("Another ZENTANOR module installation is in progress.");
                    StageLocked(sourceRoot, destinationRoot, m.Files,
                        m.SchemaVersion == 2, afterCommit, progress);
                }
                finally { if (acquired) mutex.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// The passes run in a fixed order. The trust check comes first, so a refused upgrade
        /// writes nothing. All ordinary payload files are in place before any catalog or trust
        /// mapping is replaced. Only the final pass is rolled back on failure; earlier copies stay
        /// on disk.
        /// </summary>
        private static void StageLocked(string source, string destination,
            List<ZentanorModularBundleFile> files, bool contentAddressed,
            Action<int> afterCommit, Action<int, string> progress)
        {
            var activationFiles = ValidateTrustUpgrade(source, destination, files);
            var sharedLinkRoots = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            if (contentAddressed) {
                // v3 stores each distinct payload once and links it into every Revit year.
                var distinctHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Counts distinct hashes to serve as the progress denominator for the
                // shared-content pass.
                foreach (var file in files) distinctHashes.Add(file.Sha256);
                int distinctCount = distinctHashes.Count;
                int preparedContentCount = 0;
                foreach (var file in files) {
                    // One shared copy per hash is kept under .content\v3\<first two hex
                    // digits>\<hash>. An existing shared copy is verified, not replaced.
                    if (sharedLinkRoots.ContainsKey(file.Sha256)) continue;
                    string shared = Path.Combine(destination, ".content", "v3",
                        file.Sha256.Substring(0, 2), file.Sha256);
                    EnsureOrdinaryPath(shared);
                    if (File.Exists(shared)) Verify(shared, file);
                    else {
                        string pending = PrepareCopy(source, shared, file);
                        try { File.Move(pending, shared); }
                        finally { if (File.Exists(pending)) File.Delete(pending); }
                    }
                    sharedLinkRoots[file.Sha256] = shared;
                    preparedContentCount++;
                    // Maps onto 24 to 48. With 4 distinct hashes, the second reports 24 + 24 * 2 /
                    // 4 = 36.
                    Report(progress, 24 + 24 * preparedContentCount / distinctCount,
                        "Preparing shared module content");
                }
            } else Report(progress, 48, "Preparing module content");
            for (int preflightIndex = 0; preflightIndex < files.Count; preflightIndex++) { var file = files[preflightIndex];
                string target = Path.Combine(destination, file.Path.Replace('/', '\\'));
                EnsureOrdinaryPath(target);
                // An installed file that is a hard link to its shared copy and has the right
                // length is accepted without rehashing. Any other existing file must verify, so a
                // changed file stops staging before the payload pass. Activation files are skipped
                // because they are compared later.
                if (File.Exists(target) && !IsActivationFile(file.Path)) {
                    bool sameSharedFile = contentAddressed &&
                        new FileInfo(target).Length == file.Length &&
                        SamePhysicalFile(target, sharedLinkRoots[file.Sha256]);
                    if (!sameSharedFile) Verify(target, file);
                }
                Report(progress, 48 + 20 * (preflightIndex + 1) / files.Count,
                    "Checking installed module files");
            }
            CleanupVerifiedRelinkRemnants(destination, files); // Remove only private, exact-name, payload-verified remnants.
            for (int diskIndex = 0; diskIndex < files.Count; diskIndex++) { var file = files[diskIndex];
                if (IsActivationFile(file.Path)) { Report(progress, 68 + 22 * (diskIndex + 1) / files.Count, "Installing separated module files"); continue; }
                string target = Path.Combine(destination, file.Path.Replace('/', '\\'));
                // Only missing targets are created, since existing ones passed the preflight. A
                // hard link to the already verified shared copy is tried first and checked by
                // existence and length only. If linking fails, a verified pending copy is moved in
                // instead.
                if (!File.Exists(target)) {
                    CreateOrdinaryDirectory(Path.GetDirectoryName(target));
                    bool usedHardLink = contentAddressed && CreateHardLink(target,
                        sharedLinkRoots[file.Sha256], IntPtr.Zero);
                    if (!usedHardLink) {
                        string pending = PrepareCopy(source, target, file);
                        try { File.Move(pending, target); }
                        finally { if (File.Exists(pending)) File.Delete(pending); }
                        Verify(target, file);
                    } else if (!File.Exists(target) ||
                        new FileInfo(target).Length != file.Length) {
                        throw new IOException(
                            "Module hard-link creation did not produce the expected file.");
                    }
                }
                Report(progress, 68 + 22 * (diskIndex + 1) / files.Count, "Installing separated module files");
            }
            // Records each activation file replaced so far with its earlier bytes, in order, so
            // the catch block can undo them newest first.
            var replacements = new List<Replacement>();
            try {
                for (int trustIndex = 0; trustIndex < files.Count; trustIndex++) { var file = files[trustIndex];
                    if (!IsActivationFile(file.Path)) { Report(progress, 90 + 9 * (trustIndex + 1) / files.Count, "Activating signed module catalogs"); continue; }
                    string target = Path.Combine(destination, file.Path.Replace('/', '\\'));
                    EnsureOrdinaryPath(target);
                    // The earlier content is held in memory for rollback, so an installed file
                    // over 2 MiB is refused.
                    if (File.Exists(target) && new FileInfo(target).Length > 2 * 1024 * 1024) {
                        throw new InvalidDataException("Existing module catalog exceeds bounds.");
                    }
                    byte[] previous = File.Exists(target) ? File.ReadAllBytes(target) : null;
                    // A trust mapping or its signature must still hold exactly the bytes that
                    // ValidateTrustUpgrade captured, or still be absent. This keeps the installed
                    // authority unchanged between the subset check and this replacement.
                    if (IsTrustResource(file.Path)) {
                        byte[] expected = activationFiles[file.Path];
                        if ((previous == null) != (expected == null) ||
                            (previous != null && Hash(previous) != Hash(expected))) {
                            throw new IOException(
                                "Module trust resource changed during installation.");
                        }
                    }
                    // A file already holding the expected hash is skipped and not recorded, so a
                    // rerun replaces nothing and has nothing to roll back. File.Replace swaps out
                    // an existing file; a new file is moved in.
                    if (previous == null || Hash(previous) != file.Sha256) {
                        string pending = PrepareCopy(source, target, file);
                        try {
                            if (File.Exists(target)) File.Replace(pending, target, null);
                            else File.Move(pending, target);
                        }
                        finally { if (File.Exists(pending)) File.Delete(pending); }
                        replacements.Add(new Replacement {
                            Path = target,
                            Previous = previous,
                            InstalledHash = file.Sha256 });
                        // afterCommit receives the running count of replacements, for example 1
                        // after the first.
                        if (afterCommit != null) afterCommit(replacements.Count);
                    }
                    Report(progress, 90 + 9 * (trustIndex + 1) / files.Count, "Activating signed module catalogs");
                }
                Report(progress, 100, "Separated modules ready");
            }
            catch (Exception ex) {
                // The original exception goes first in the error list. Undo runs newest first. A
                // file that no longer has the installed hash is left untouched and its error
                // recorded. A file that did not exist before is deleted.
                var rollbackErrors = new List<Exception> { ex };
                for (int replacementIndex = replacements.Count - 1;
                     replacementIndex >= 0; replacementIndex--) {
                    var replacement = replacements[replacementIndex];
                    try {
                        EnsureOrdinaryPath(replacement.Path);
                        if (!File.Exists(replacement.Path) ||
                            HashFile(replacement.Path) != replacement.InstalledHash) {
                            throw new IOException(
                                "Module catalog changed during rollback; it was not overwritten.");
                        }
                        if (replacement.Previous == null) {
                            File.Delete(replacement.Path);
                        } else {
                            // The earlier bytes go to a unique sibling file that File.Replace then
                            // swaps in, and the finally block removes that sibling if it is left
                            // over.
                            string rollback = replacement.Path + "." +
                                Guid.NewGuid().ToString("N") + ".rollback";
                            try {
                                File.WriteAllBytes(rollback, replacement.Previous);
                                File.Replace(rollback, replacement.Path, null);
                            }
                            finally { if (File.Exists(rollback)) File.Delete(rollback); }
                        }
                    }
                    catch (Exception rollbackEx) {
                        rollbackErrors.Add(rollbackEx);
                    }
                }
                // When every undo succeeds, the original exception is rethrown unchanged.
                // Otherwise all errors are thrown together.
                if (rollbackErrors.Count > 1)
                    throw new AggregateException(
                        "Module staging failed; rollback needs attention.",
                        rollbackErrors);
                throw;
            }
        }
        /// <summary>
        /// Clamps the value to 0 to 100 and ignores exceptions from the callback, so a failing
        /// progress handler cannot stop staging.
        /// </summary>
        private static void Report(Action<int, string> progress, int value, string status) { if (progress == null) return; try { progress(Math.Max(0, Math.Min(100, value)), status); } catch { } }
        /// <summary>
        /// Copies the entry's input, either its blob or its own path, to
        /// "&lt;target&gt;.&lt;guid&gt;.pending" without overwriting, then verifies the copy and
        /// returns its path. On any failure the pending file is deleted and the error rethrown.
        /// </summary>
        private static string PrepareCopy(string source, string target, ZentanorModularBundleFile file) {
            EnsureOrdinaryPath(target);
            CreateOrdinaryDirectory(Path.GetDirectoryName(target));
            string pending = target + "." + Guid.NewGuid().ToString("N") + ".pending";
            try {
                string effectiveSource = GetInputPath(source, file);
                EnsureOrdinaryPath(effectiveSource);
                File.Copy(effectiveSource,
                    pending, false);
                Verify(pending, file);
                return pending;
            } catch {
                if (File.Exists(pending)) File.Delete(pending);
                throw;
            }
        }
        /// <summary>
        /// Checks existence first, then length, then the full SHA-256, so a wrong size fails
        /// without hashing. The message names the manifest path.
        /// </summary>
        private static void Verify(string path, ZentanorModularBundleFile file) { EnsureOrdinaryPath(path); if (!File.Exists(path) || new FileInfo(path).Length != file.Length || HashFile(path) != file.Sha256) throw new InvalidDataException("Module bundle file verification failed: " + file.Path); }
        /// <summary>
        /// Matches catalogs for Revit2019 to Revit2027 under Review or Production, such as
        /// "Revit2024/Production/native.catalog.v1.txt" or the same name with ".envelope".
        /// </summary>
        private static bool IsCatalog(string path) { return Regex.IsMatch(path, @"^Revit20(19|2[0-7])/(Review|Production)/native[.]catalog[.]v1[.]txt([.]envelope)?$", RegexOptions.CultureInvariant); }
        /// <summary>
        /// Matches trust mappings and their signatures for Revit2019 to Revit2026, such as
        /// "Revit2021/trusted-certificates.v2.txt.signature".
        /// </summary>
        private static bool IsTrustResource(string path) { return Regex.IsMatch(path, @"^Revit20(19|2[0-6])/trusted-certificates[.]v2[.]txt([.]signature)?$", RegexOptions.CultureInvariant); }
        /// <summary>
        /// Activation files are skipped by the payload passes and written only in the final,
        /// rolled-back pass.
        /// </summary>
        private static bool IsActivationFile(string path) { return IsCatalog(path) || IsTrustResource(path); }
        // Installed policy keys must remain a subset of the new bundle and byte-identical.
        private static Dictionary<string, byte[]> ValidateTrustUpgrade(
            string source,
            string destination,
            List<ZentanorModularBundleFile> files) {
            // Collects the bundle's trust mappings and signatures by exact path; a repeated path
            // makes Add throw.
            var candidate = new Dictionary<string, ZentanorModularBundleFile>(StringComparer.Ordinal);
            foreach (ZentanorModularBundleFile file in files) if (IsTrustResource(file.Path)) candidate.Add(file.Path, file);
            var trustedSnapshot = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            // Every new mapping must verify with this embedded public key. An installed mapping
            // may instead verify with the transition key below.
            var anchor = new RSAParameters {
                Modulus = Convert.FromBase64String("tgcm9LBZ0UIKkKOqyZa2/KD+M2iNq1hJLi39sgBnsiIPIPGD+nIVkC+A8u5kueoSXVGLXaGWucaQR2HlTO49yWZx9vDzrDO0+iFsiE5lzBMLjQE92GCLDDCvXZo0vs7Lt8I+ZdGw6y4HPrXqErrod9jJpkx54+c/kLGm9CQ7qLHuxU6BxZa+b1PmNRl7XWyRlh/simIwdGNrepv4ZFA9+21vI2ENvgZ6qe9KhqMIL8oss9VZNaq6jWrRzAJVBPWFMxrrM54AQKLaeapi0WW4naHSW79ZkDRD+6mkqeLA7MEQbDmlTjF+e3yzdFyADLyYfYmbNO3ZniefN+M+124xe7lsHbp+sdzxpaDEhv4oSkGOgcfUxf3fJyycuekHd3dCWij6BzF+qKshFdqaaCMp6wodW3MGXDAD9YKdramONkPNOmWwfE1NJJLjkYJboGLwbShCCbJVaIim0U7NK/K7MxDa6VPtlLQof5a5fgcdnQg2FpsAZRcV+okoQ0a/2oIh"),
                Exponent = Convert.FromBase64String("AQAB") };
            foreach (var entry in candidate) {
                string path = entry.Key;
                // A signature entry only needs its mapping to be present; the pair is checked when
                // the loop reaches the mapping.
                if (path.EndsWith(".signature", StringComparison.Ordinal)) {
                    if (!candidate.ContainsKey(path.Substring(0,
                        path.Length - ".signature".Length))) throw new InvalidDataException("Module trust mapping is missing.");
                    continue;
                }
                ZentanorModularBundleFile sig;
                if (!candidate.TryGetValue(path + ".signature", out sig))
                    throw new InvalidDataException("Module trust mapping signature is missing.");
                // These bounds use the manifest's declared lengths and match the limits the
                // certificate map applies to the actual bytes.
                if (entry.Value.Length < 1 || entry.Value.Length > 64 * 1024 ||
                    sig.Length < 128 || sig.Length > 1024)
                    throw new InvalidDataException("Module trust mapping exceeds bounds.");
                // The new mapping comes from the source bundle and must verify and parse, or the
                // upgrade stops here.
                var signed = Zalnetra.QuasaLin.ModuleHost.Native
                    .ZentanorAuthenticatedCertificateMap.Load(
                        File.ReadAllBytes(GetInputPath(source, entry.Value)),
                        File.ReadAllBytes(GetInputPath(source, sig)), anchor);
                string target = Path.Combine(destination, path.Replace('/', '\\'));
                string targetSignature = target + ".signature";
                  EnsureOrdinaryPath(target); EnsureOrdinaryPath(targetSignature); // Reject link redirection before certificate/native load.
                // A mapping and its signature must be installed together or not at all.
                if (File.Exists(target) != File.Exists(targetSignature))
                    throw new InvalidDataException("Installed module trust mapping is incomplete.");
                byte[] previous = null, signature = null;
                if (File.Exists(target)) {
                    if (new FileInfo(target).Length > 64 * 1024 ||
                        new FileInfo(targetSignature).Length > 1024)
                        throw new InvalidDataException("Installed module trust mapping exceeds bounds.");
                    previous = File.ReadAllBytes(target);
                    signature = File.ReadAllBytes(targetSignature);
                    Dictionary<string, string> old;
                    // If loading with the main key throws InvalidDataException, for any reason,
                    // the transition key is tried. A second failure propagates.
                    try {
                        old = Zalnetra.QuasaLin.ModuleHost.Native
                            .ZentanorAuthenticatedCertificateMap.Load(previous, signature,
                            anchor);
                    }
                    catch (InvalidDataException) {
                        var transitionAnchor = new RSAParameters {
                            Modulus = Convert.FromBase64String("l81gYclielfsc8Aip+JRE4Pl9c0A/nyNTsLQCW0gHhV78aW/K47cShBTUD3YVLfuDfJ8JsU/B2a0bbGygp5ErSfqglzNjoOVMwb/ByauRPffdMOkyTK2P0pxowNDtIL/QOqzKGd8uSW1icyDz8JqmVNEW5NxiD6vTDg1xOhRFPm3X/JF+J3jvvNW0OS2xhDPTwmekmWkKWyeL9WTJ0qKtiUbQJ0DUsypAYE97uFvyEZs4bnCbpIXZBFs768vAUA+YElVW0f1fmVJohXFdmXLxlRu2JZSYzPAO55drSnoEQCu/BI1m2YrMbJeOzIQqajce8FMXuJkqa5A+5dvwTFYENwMQV9a/fIFY+hozRp5i1X6sQkJlfaIxstPoAyLfS/oqPruJDYpkET7J0OMXdrYHF33RLmK6EjwmjjH7p4SR+Yfk0XjdoxxIzaNMS5fX+on1yC4Mey2QaIqUmFjVfYDAluJL2l5zJeVOJ8bmTliawt2bxsw70Erzzhtfc5I2kXV"),
                            Exponent = Convert.FromBase64String("AQAB") };
                        old = Zalnetra.QuasaLin.ModuleHost.Native
                            .ZentanorAuthenticatedCertificateMap.Load(previous, signature,
                            transitionAnchor);
                    }
                    // Every installed name must appear in the new mapping with the same value; new
                    // names may be added. Example: {a=X} to {a=X, b=Y} passes, while {a=X} to
                    // {a=Z} throws.
                    foreach (var oldEntry in old) {
                        string replacement;
                        if (!signed.TryGetValue(oldEntry.Key, out replacement) ||
                            replacement != oldEntry.Value)
                            throw new InvalidDataException(
                                "Module trust upgrade cannot remove or replace an installed authority.");
                    }
                }
                // When nothing is installed, both snapshot values are null, which StageLocked
                // treats as "must still be absent".
                trustedSnapshot.Add(path, previous);
                trustedSnapshot.Add(path + ".signature", signature);
            }
            return trustedSnapshot;
        }
        /// <summary>
        /// Bundle paths are '/'-separated and at most 600 characters, start with a Revit2019 to
        /// Revit2027 folder, and contain no empty, trailing-dot, trailing-space or device-name
        /// segment.
        /// </summary>
        private static void ValidateRelative(string path) {
            if (string.IsNullOrEmpty(path) || path.Length > 600 || path.IndexOf('\\') >= 0 || path.IndexOf(':') >= 0) throw new InvalidDataException("Unsafe module bundle path.");
            string[] parts = path.Split('/');
            if (parts.Length < 2 || !Regex.IsMatch(parts[0], @"^Revit20(19|2[0-7])$", RegexOptions.CultureInvariant)) throw new InvalidDataException("Unsupported module bundle target.");
            foreach (string part in parts) if (!SegmentPattern.IsMatch(part) || part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal) || Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])([.]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) throw new InvalidDataException("Unsafe module bundle path segment.");
            // Two-segment paths may only be a trust mapping, its signature or a signing
            // certificate, such as "Revit2022/module-signing.cer".
            if (parts.Length == 2) {
                if (parts[1] != "trusted-certificates.v2.txt" &&
                    parts[1] != "trusted-certificates.v2.txt.signature" &&
                    parts[1] != "module-signing.cer" &&
                    !Regex.IsMatch(parts[1], @"^module-signing-[A-F0-9]{40}[.]cer$",
                        RegexOptions.CultureInvariant))
                    throw new InvalidDataException("Unsupported module trust resource.");
                return;
            }
            // Deeper paths need Review or Production as the second segment. After that comes
            // either a catalog file, or packages or resources followed by at least one more
            // segment, such as "Revit2022/Review/packages/x.dll".
            if ((parts[1] != "Review" && parts[1] != "Production") ||
                (!IsCatalog(path) && (parts.Length < 4 || (parts[2] != "packages" && parts[2] != "resources")))) throw new InvalidDataException("Unsupported module bundle resource.");
        }
        /// <summary>
        /// A blob must be named by its own hash. Example: hash "AB12…" must point to
        /// "blobs/AB/AB12…".
        /// </summary>
        private static void ValidateBlobRelative(ZentanorModularBundleFile file) {
            string expected = "blobs/" + file.Sha256.Substring(0, 2) + "/" + file.Sha256;
            if (!string.Equals(file.BlobPath, expected, StringComparison.Ordinal))
                throw new InvalidDataException("Invalid content-addressed module blob path.");
        }
        /// <summary>
        /// Reads from BlobPath when it is set and from Path otherwise.
        /// </summary>
        private static string GetInputPath(string source, ZentanorModularBundleFile file) {
            string relative = string.IsNullOrEmpty(file.BlobPath)
                ? file.Path : file.BlobPath;
            return Path.Combine(source, relative.Replace('/', '\\'));
        }
        /// <summary>
        /// Two names refer to the same file when the volume serial and both file index halves
        /// match, as with hard links. Both files are opened with full sharing. Any failure counts
        /// as different, which sends the caller to a full Verify.
        /// </summary>
        private static bool SamePhysicalFile(string leftPath, string rightPath) {
            try {
                using (var left = new FileStream(leftPath, FileMode.Open, FileAccess.Read,
                           FileShare.Read | FileShare.Write | FileShare.Delete))
                using (var right = new FileStream(rightPath, FileMode.Open, FileAccess.Read,
                           FileShare.Read | FileShare.Write | FileShare.Delete)) {
                    FileIdentity leftIdentity, rightIdentity;
                    if (!GetFileInformationByHandle(left.SafeFileHandle, out leftIdentity) ||
                        !GetFileInformationByHandle(right.SafeFileHandle, out rightIdentity))
                        return false;
                    return leftIdentity.VolumeSerialNumber == rightIdentity.VolumeSerialNumber &&
                        leftIdentity.FileIndexHigh == rightIdentity.FileIndexHigh &&
                        leftIdentity.FileIndexLow == rightIdentity.FileIndexLow;
                }
            } catch { return false; }
        }

        /// <summary>
        /// Searches only the directories of listed packages files. A file "&lt;name&gt;.&lt;32
        /// hex&gt;.relink" is deleted only when "&lt;name&gt;" is a listed target that exists and
        /// both files verify against that entry. Other .relink files are left alone.
        /// </summary>
        private static void CleanupVerifiedRelinkRemnants(
            string destination, List<ZentanorModularBundleFile> files) {
            var sharedTargets = new Dictionary<string, ZentanorModularBundleFile>(
                StringComparer.OrdinalIgnoreCase);
            var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in files) {
                if (file.Path.IndexOf("/packages/", StringComparison.Ordinal) < 0 ||
                    IsActivationFile(file.Path)) continue;
                string target = Path.Combine(destination, file.Path.Replace('/', '\\'));
                sharedTargets.Add(target, file);
                directories.Add(Path.GetDirectoryName(target));
            }
            var pendingMatches = new Dictionary<string, ZentanorModularBundleFile>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var directory in directories) {
                EnsureOrdinaryPath(directory);
                if (!Directory.Exists(directory)) continue;
                foreach (string pending in Directory.GetFiles(directory, "*.relink",
                        SearchOption.TopDirectoryOnly)) {
                    var match = Regex.Match(Path.GetFileName(pending),
                        @"^(.+)[.][a-f0-9]{32}[.]relink$",
                        RegexOptions.CultureInvariant);
                    if (!match.Success) continue;
                    string target = Path.Combine(directory, match.Groups[1].Value);
                    ZentanorModularBundleFile file;
                    // A remnant whose base name is unlisted, or whose target is missing, is
                    // skipped rather than deleted.
                    if (!sharedTargets.TryGetValue(target, out file) || !File.Exists(target))
                        continue;
                    Verify(target, file); Verify(pending, file);
                    pendingMatches.Add(pending, file);
                }
            }
            // Every candidate was verified before any deletion, and each one is verified again
            // just before it is deleted.
            foreach (var pending in pendingMatches) {
                Verify(pending.Key, pending.Value);
                // A locked remnant stops staging with a request to close Revit and run the
                // installer again.
                try { File.Delete(pending.Key); }
                catch (IOException ex) { throw new IOException("Close Revit and run this installer again to remove an old installation temporary file.", ex); }
                catch (UnauthorizedAccessException ex) { throw new IOException("Close Revit and run this installer again to remove an old installation temporary file.", ex); }
            }
        }
        /// <summary>
        /// Walks from the full path up through every ancestor to the root, throwing if any existing
        /// one is a reparse point. Missing parts are skipped, so this can run before the path is
        /// created.
        /// </summary>
        internal static void EnsureOrdinaryPath(string path) {
            string current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current)) {
                if (File.Exists(current) || Directory.Exists(current)) {
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("Redirected module bundle path is not allowed.");
                }
                current = Path.GetDirectoryName(current);
            }
        }
        /// <summary>
        /// Returns uppercase hex without separators, the same format as Hash and HashPattern.
        /// Callers compare the result ordinally.
        /// </summary>
        private static string HashFile(string path) { using (var s = File.OpenRead(path)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", ""); }
        private static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); }
        /// <summary>
        /// Previous is null when the file did not exist before. InstalledHash lets rollback detect
        /// a file changed since it was written.
        /// </summary>
        private sealed class Replacement { public string Path; public byte[] Previous; public string InstalledHash; }
    }
}
