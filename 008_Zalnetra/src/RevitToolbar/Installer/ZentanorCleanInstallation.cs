/*
 * Replaces directories under a product data root as one transaction. Each operation builds a tree
 * in "<target>.zentanor-new-<guid>", moves the current tree to "<target>.zentanor-old-<guid>",
 * moves the new tree into place, and records the change. Commit deletes the old and new siblings;
 * Dispose without Commit moves each old tree back, newest first, and removes leftover preparation
 * trees. The supplied check runs before each move or delete, and every path must lie strictly
 * inside the root with no reparse points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using Zalnetra.QuasaLin.UnifiedInstaller;

namespace Zalnetra.RevitToolbar.Installer
{
    internal sealed class ZentanorCleanInstallation : IDisposable
    {
        /// <summary>
        /// Holds the full root with one trailing backslash, so "C:\Data" admits paths under
        /// "C:\Data\" but not "C:\Data2".
        /// </summary>
        private readonly string boundary;
        /// <summary>
        /// Called before every move or delete; any exception it throws stops that step.
        /// </summary>
        private readonly Action requireClosed;
        private readonly List<Change> changes = new List<Change>();
        private readonly List<string> temporary = new List<string>();
        /// <summary>
        /// Cache targets restored from an interrupted swap, so Commit clears their siblings even
        /// when they were not replaced.
        /// </summary>
        private readonly HashSet<string> recoveredCacheTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool committed;

        internal bool IsCommitted { get { return committed; } }

        /// <summary>
        /// The check runs once here, so construction fails when it throws.
        /// </summary>
        internal ZentanorCleanInstallation(string productDataRoot, Action checkApplications)
        {
            boundary = Path.GetFullPath(productDataRoot).TrimEnd('\\') + "\\";
            requireClosed = checkApplications;
            requireClosed();
        }

        internal void Modules(string source, string target, string manifestHash, string version)
        {
            RequireTarget(target);
            // Recovery comes first so that a folder left under its ".zentanor-old-" name becomes
            // the current target before staging compares against it.
            RecoverInterruptedMove(target);
            string next = PreparePath(target);
            // Stage checks trust mappings only against the empty new tree. ValidateCleanUpgrade
            // then repeats that check against the installed target before the swap.
            ZentanorModularBundleInstaller.Stage(source, next, manifestHash, version);
            ZentanorModularBundleInstaller.ValidateCleanUpgrade(source, target, manifestHash, version);
            PreserveModuleData(target, next);
            Replace(target, next);
        }

        /// <summary>
        /// The release folders are built fresh; nothing from the old tree is carried over.
        /// </summary>
        internal void Openings(string source, string target, int year)
        {
            RequireTarget(target);
            RecoverInterruptedMove(target);
            string next = PreparePath(target);
            ZentanorModularBundleInstaller.StageExternalCommandPackages(source, next, year);
            Replace(target, next);
        }

        /// <summary>
        /// Does nothing when no tree is installed. Otherwise the new tree holds only the
        /// non-runtime files copied from the old one, so the swap drops the module runtime files.
        /// </summary>
        internal void LegacyModules(string source, string target, string manifestHash, string version)
        {
            RequireTarget(target);
            RecoverInterruptedMove(target);
            if (!Directory.Exists(target))
                return;
            ZentanorModularBundleInstaller.ValidateCleanUpgrade(source, target, manifestHash, version);
            string next = PreparePath(target);
            ZentanorModularBundleInstaller.CreateOrdinaryDirectory(next);
            PreserveModuleData(target, next);
            Replace(target, next);
        }

        /// <summary>
        /// Covers years 2019 to 2026 and the beta and stable channels. Each folder holding
        /// ribbon.catalog.xml is replaced by a copy of everything else in it, so only the catalog
        /// disappears.
        /// </summary>
        internal void LegacyRibbonCatalogs(string root)
        {
            RequireTarget(root);
            for (int year = 2019; year <= 2026; year++)
                foreach (string channel in new[] { "beta", "stable" })
                {
                    string target = Path.Combine(root,
                        year.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        channel);
                    RequireTarget(target);
                    RecoverInterruptedMove(target);
                    if (!File.Exists(Path.Combine(target, "ribbon.catalog.xml")))
                        continue;
                    string next = PreparePath(target);
                    ZentanorModularBundleInstaller.CreateOrdinaryDirectory(next);
                    foreach (string file in LegacyTogetherCleanup.Files(target, "*",
                        SearchOption.AllDirectories))
                    {
                        // The + 1 skips the separator, since target comes from Path.Combine
                        // without a trailing backslash.
                        string relative = file.Substring(target.Length + 1);
                        if (!string.Equals(relative, "ribbon.catalog.xml", StringComparison.OrdinalIgnoreCase))
                            CopyPreservedFile(file, Path.Combine(next, relative));
                    }
                    Replace(target, next);
                }
        }

        internal void ComponentCache(string root)
        {
            RequireTarget(root);
            if (!Directory.Exists(root))
                return;
            // Interrupted swaps are named "<64 hex>.zentanor-old|new-<32 hex>". The hash is taken
            // back out to find the target to restore, and Commit later clears what is left over.
            foreach (string interrupted in Directory.GetDirectories(root))
            {
                Match match = Regex.Match(Path.GetFileName(interrupted),
                    "^([a-fA-F0-9]{64})[.]zentanor-(?:old|new)-[a-f0-9]{32}$");
                if (!match.Success)
                    continue;
                string target = Path.Combine(root, match.Groups[1].Value);
                RecoverInterruptedMove(target);
                recoveredCacheTargets.Add(target);
            }
            // Only directories named by 64 hex digits, with a manifest of at most 1 MiB naming the
            // fixed product and executable, are processed; all others are skipped.
            foreach (string path in Directory.GetDirectories(root))
            {
                if (!Regex.IsMatch(Path.GetFileName(path), "^[a-fA-F0-9]{64}$"))
                    continue;
                string manifestPath = Path.Combine(path, "component-manifest.json");
                if (!File.Exists(manifestPath) || new FileInfo(manifestPath).Length > 1048576L)
                    continue;
                ComponentManifest manifest;
                using (FileStream stream = File.OpenRead(manifestPath))
                    manifest = (ComponentManifest)new DataContractJsonSerializer(typeof(ComponentManifest))
                        .ReadObject(stream);
                if (manifest == null || manifest.Product != "BRIVOTO PDF Pro"
                    || manifest.Executable != "BRIVOTO.PdfPro.exe" || manifest.Files == null)
                    continue;
                var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                expected.Add("component-manifest.json");
                foreach (ComponentFile file in manifest.Files)
                    expected.Add(file.Path.Replace('\\', '/'));
                // Unlisted files are copied to PreservedComponentData\<hash>\ under the root at
                // the same relative path. A name already taken there gets ".<guid>.preserved"
                // appended instead of being overwritten.
                string preserved = Path.Combine(boundary, "PreservedComponentData", Path.GetFileName(path));
                foreach (string file in LegacyTogetherCleanup.Files(path, "*", SearchOption.AllDirectories))
                {
                    string relative = file.Substring(path.Length + 1);
                    if (expected.Contains(relative.Replace('\\', '/')))
                        continue;
                    string destination = Path.Combine(preserved, relative);
                    RequireTarget(destination);
                    if (File.Exists(destination))
                        destination = destination + "." + Guid.NewGuid().ToString("N") + ".preserved";
                    CopyPreservedFile(file, destination);
                }
                // The directory is swapped for an empty one, so its listed files leave with the
                // old tree at Commit.
                string prepared = PreparePath(path);
                ZentanorModularBundleInstaller.CreateOrdinaryDirectory(prepared);
                Replace(path, prepared);
            }
        }

        /// <summary>
        /// The name is registered for Dispose even if the tree is never created or is later moved
        /// into place; in those cases deletion finds nothing.
        /// </summary>
        private string PreparePath(string target)
        {
            string next = target + ".zentanor-new-" + Guid.NewGuid().ToString("N");
            RequireTarget(next);
            temporary.Add(next);
            return next;
        }

        /// <summary>
        /// RequireUnused opens every current file exclusively, so a file in use stops the swap
        /// before anything moves. If moving the new tree in fails, the old tree is moved back and
        /// the error rethrown. A Change is recorded only after success.
        /// </summary>
        private void Replace(string target, string prepared)
        {
            requireClosed();
            RequireTarget(target);
            RequireTarget(prepared);
            RequireUnused(target);
            string previous = null;
            if (Directory.Exists(target))
            {
                previous = target + ".zentanor-old-" + Guid.NewGuid().ToString("N");
                RequireTarget(previous);
                Directory.Move(LegacyTogetherCleanup.ToIoPath(target), LegacyTogetherCleanup.ToIoPath(previous));
            }
            try
            {
                Directory.Move(LegacyTogetherCleanup.ToIoPath(prepared), LegacyTogetherCleanup.ToIoPath(target));
            }
            catch
            {
                if (previous != null)
                    Directory.Move(LegacyTogetherCleanup.ToIoPath(previous), LegacyTogetherCleanup.ToIoPath(target));
                throw;
            }
            changes.Add(new Change { Target = target, Previous = previous });
        }

        /// <summary>
        /// Acts only when the target is missing. A single old sibling is moved back, none means
        /// nothing to recover, and several throw because there is no safe choice among them.
        /// </summary>
        private void RecoverInterruptedMove(string target)
        {
            if (Directory.Exists(target))
                return;
            string[] retired = RetiredTrees(target).ToArray();
            if (retired.Length > 1)
                throw new IOException("Multiple interrupted ZENTANOR installations require verification: " + target);
            if (retired.Length == 1)
            {
                requireClosed();
                RequireUnused(retired[0]);
                Directory.Move(LegacyTogetherCleanup.ToIoPath(retired[0]), LegacyTogetherCleanup.ToIoPath(target));
            }
        }

        /// <summary>
        /// Sets committed before deleting, so Dispose will not roll back even when a delete throws
        /// from here. The old and new siblings of each changed or recovered target are deleted
        /// once.
        /// </summary>
        internal void Commit()
        {
            requireClosed();
            committed = true;
            foreach (string target in changes.Select(change => change.Target).Concat(recoveredCacheTargets)
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (string retired in RetiredTrees(target))
                    DeleteOwnedTree(retired);
                foreach (string preparation in SiblingTrees(target, "new"))
                    DeleteOwnedTree(preparation);
            }
        }

        private IEnumerable<string> RetiredTrees(string target)
        {
            return SiblingTrees(target, "old");
        }

        /// <summary>
        /// A lazy iterator, so its checks run during enumeration. Only names equal to "&lt;target
        /// name&gt;.zentanor-&lt;role&gt;-" plus 32 lowercase hex digits, the Guid "N" form, are
        /// returned; "x.zentanor-old-abc" is ignored.
        /// </summary>
        private IEnumerable<string> SiblingTrees(string target, string role)
        {
            RequireTarget(target);
            string parent = Path.GetDirectoryName(target);
            if (!Directory.Exists(parent))
                yield break;
            string prefix = Path.GetFileName(target) + ".zentanor-" + role + "-";
            foreach (string path in Directory.GetDirectories(parent, prefix + "*"))
            {
                string suffix = Path.GetFileName(path).Substring(prefix.Length);
                if (!Regex.IsMatch(suffix, "^[a-f0-9]{32}$"))
                    continue;
                RequireTarget(path);
                yield return path;
            }
        }

        /// <summary>
        /// Rejects the root itself, whose length equals the boundary, and anything outside it. It
        /// then checks ancestors and, for an existing directory, its whole tree for redirection.
        /// </summary>
        private void RequireTarget(string path)
        {
            string full = Path.GetFullPath(path);
            if (!full.StartsWith(boundary, StringComparison.OrdinalIgnoreCase) || full.Length <= boundary.Length)
                throw new IOException("Clean installation target escapes the ZENTANOR runtime directory.");
            LegacyTogetherCleanup.EnsureNotRedirected(full);
            if (Directory.Exists(full))
                LegacyTogetherCleanup.EnsureTreeNotRedirected(full);
        }

        /// <summary>
        /// Opens every file with no sharing and closes it at once; a file in use makes the open
        /// throw.
        /// </summary>
        private void RequireUnused(string path)
        {
            RequireTarget(path);
            if (!Directory.Exists(path))
                return;
            foreach (string file in LegacyTogetherCleanup.Files(path, "*", SearchOption.AllDirectories))
                using (new FileStream(LegacyTogetherCleanup.ToIoPath(file), FileMode.Open, FileAccess.Read, FileShare.None))
                {
                }
        }

        /// <summary>
        /// A missing tree is a no-op. Otherwise the check and the exclusive-open test run before
        /// the recursive delete.
        /// </summary>
        private void DeleteOwnedTree(string path)
        {
            RequireTarget(path);
            if (!Directory.Exists(path))
                return;
            requireClosed();
            RequireUnused(path);
            if (Directory.Exists(path))
                Directory.Delete(LegacyTogetherCleanup.ToIoPath(path), true);
        }

        /// <summary>
        /// Runtime files are anything under .content and, for Revit2019 to Revit2026, trust
        /// mappings, signing certificates, catalogs, and anything under packages, resources or
        /// checkpoint. Matching ignores case and accepts either separator, so
        /// "Revit2023\Review\checkpoint\a.bin" counts but "Revit2023\notes.txt" is preserved.
        /// </summary>
        internal static bool IsModuleRuntimeFile(string relative)
        {
            relative = relative.Replace('\\', '/');
            if (relative.StartsWith(".content/", StringComparison.OrdinalIgnoreCase))
                return true;
            return Regex.IsMatch(relative,
                "^Revit20(19|2[0-6])/(?:trusted-certificates[.]v2[.]txt(?:[.]signature)?|module-signing(?:-[A-F0-9]{40})?[.]cer|(?:Review|Production)/(?:native[.]catalog[.]v1[.]txt(?:[.]envelope)?|(?:packages|resources|checkpoint)/.*))$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Copies each non-runtime file to the same relative path in the new tree. A file that the
        /// signed payload already placed there throws rather than being overwritten.
        /// </summary>
        private void PreserveModuleData(string source, string destination)
        {
            if (!Directory.Exists(source))
                return;
            RequireTarget(source);
            foreach (string file in LegacyTogetherCleanup.Files(source, "*", SearchOption.AllDirectories))
            {
                string relative = file.Substring(source.TrimEnd('\\').Length + 1);
                if (IsModuleRuntimeFile(relative))
                    continue;
                string target = Path.Combine(destination, relative);
                RequireTarget(target);
                if (File.Exists(target))
                    throw new IOException("Preserved module data conflicts with the signed payload: " + relative);
                CopyPreservedFile(file, target);
            }
        }

        /// <summary>
        /// Copies without overwriting, then compares the SHA-256 of the source and the copy and
        /// throws on any difference.
        /// </summary>
        private void CopyPreservedFile(string source, string target)
        {
            RequireTarget(source);
            RequireTarget(target);
            Directory.CreateDirectory(LegacyTogetherCleanup.ToIoPath(Path.GetDirectoryName(target)));
            File.Copy(LegacyTogetherCleanup.ToIoPath(source), LegacyTogetherCleanup.ToIoPath(target), false);
            using (System.Security.Cryptography.SHA256 hash = System.Security.Cryptography.SHA256.Create())
            using (FileStream left = File.OpenRead(LegacyTogetherCleanup.ToIoPath(source)))
            using (FileStream right = File.OpenRead(LegacyTogetherCleanup.ToIoPath(target)))
                if (!hash.ComputeHash(left).SequenceEqual(hash.ComputeHash(right)))
                    throw new IOException("Preserved data copy could not be verified: " + target);
        }

        /// <summary>
        /// Without Commit, changes are undone newest first: the new tree is deleted, then the old
        /// tree is moved back if there was one. Preparation trees are removed either way. Failures
        /// are collected so one does not stop the rest, and all are thrown together.
        /// </summary>
        public void Dispose()
        {
            var failures = new List<Exception>();
            if (!committed)
                for (int i = changes.Count - 1; i >= 0; i--)
                {
                    Change change = changes[i];
                    try
                    {
                        DeleteOwnedTree(change.Target);
                        if (change.Previous != null)
                        {
                            RequireTarget(change.Previous);
                            Directory.Move(
                                LegacyTogetherCleanup.ToIoPath(change.Previous),
                                LegacyTogetherCleanup.ToIoPath(change.Target));
                        }
                    }
                    catch (Exception exception)
                    {
                        failures.Add(exception);
                    }
                }
            foreach (string path in temporary)
                try
                {
                    DeleteOwnedTree(path);
                }
                catch (Exception exception)
                {
                    failures.Add(exception);
                }
            if (failures.Count != 0)
                throw new AggregateException(
                    "ZENTANOR installation cleanup could not finish. Close applications using ZENTANOR and run this installer again.",
                    failures);
        }

        /// <summary>
        /// Previous is null when the target did not exist before the swap.
        /// </summary>
        private sealed class Change
        {
            internal string Target;
            internal string Previous;
        }

        /// <summary>
        /// Only product, executable and the listed file paths are read; other JSON members are
        /// ignored.
        /// </summary>
        [DataContract]
        private sealed class ComponentManifest
        {
            [DataMember(Name = "product")]
            public string Product;

            [DataMember(Name = "executable")]
            public string Executable;

            [DataMember(Name = "files")]
            public List<ComponentFile> Files;
        }

        [DataContract]
        private sealed class ComponentFile
        {
            [DataMember(Name = "path")]
            public string Path;
        }
    }
}
