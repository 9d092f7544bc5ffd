/*
 * Builds the effective ribbon catalog for a migration by combining a verified native catalog with
 * an optional signed legacy ribbon snapshot. The legacy channel ("stable" or "beta") picks the
 * native channel ("Production" or "Review"). The legacy snapshot is checked against the historical
 * built-in tool ids, and its panel, order and text are laid over the matching native ribbon items.
 * Known tools that the legacy catalog omits are dropped, and modules and external commands are
 * filtered to the items that remain. The adapter below reads the native and legacy files into a
 * checkpoint snapshot, records the legacy revision, and later re-verifies the checkpoint through
 * the installed-snapshot path against the same host context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Zalnetra.QuasaLin.LiveRibbon;
using Zalnetra.QuasaLin.ModuleHost.Migration;

namespace Zalnetra.QuasaLin.ModuleHost.Native
{
    /// <summary>
    /// Every entry point feeds its verified native catalog and legacy bytes into Compose, whether
    /// the bytes come from files, from supplied arrays or from installed snapshots.
    /// </summary>
    internal static class ZentanorLegacyCatalogMigration
    {
        /// <summary>
        /// These ids are passed to the legacy verifier as built-in tools, and Compose uses them to
        /// decide which native items are known legacy tools. The ordinal comparer makes matching
        /// case-sensitive.
        /// </summary>
        private static readonly HashSet<string> HistoricalBuiltIns = new HashSet<string>(
            new[] { "array-family-by-path", "auto-join", "floor-layers-tags", "massive-delete", "interactive-3d-pdf", "smart-exporter", "zoom-selection", "model-check", "smart-isolate", "copy-from-link", "filter-selection-plus", "smart-insulation", "split-floor" },
            StringComparer.Ordinal);

        /// <summary>
        /// Loads the native catalog from disk through the store and reads the legacy file only when
        /// a legacy path is given.
        /// </summary>
        internal static ZentanorLegacyCatalogMigrationResult Load(
            string nativePath,
            string packageRoot,
            string legacyChannel,
            int year,
            IZentanorModuleSigningTrustV1 trust,
            DateTime utcNow,
            string legacyPath,
            bool explicitOverride)
        {
            // Only these two channel values are accepted, and the check runs before any file is
            // read; null or any other string throws.
            if (legacyChannel != "stable" && legacyChannel != "beta") throw new InvalidDataException("Migration requires the resolved existing channel.");
            ZentanorNativeCatalog native = ZentanorNativeCatalogStore.Load(nativePath, packageRoot, legacyChannel == "beta" ? "Review" : "Production", year, trust, utcNow);
            // An empty or whitespace legacy path gives null bytes, so Compose returns the native
            // catalog unchanged, or throws if an explicit override was requested.
            return Compose(native, legacyChannel, year, legacyPath, explicitOverride, string.IsNullOrWhiteSpace(legacyPath) ? null : ReadSnapshot(Path.GetFullPath(legacyPath.Trim())));
        }

        /// <summary>
        /// Works like Load, but on bytes already in memory, verified through the store's
        /// LoadSnapshot.
        /// </summary>
        internal static ZentanorLegacyCatalogMigrationResult LoadSnapshots(
            byte[] nativePayload,
            byte[] nativeEnvelope,
            string nativePath,
            string packageRoot,
            string legacyChannel,
            int year,
            IZentanorModuleSigningTrustV1 trust,
            DateTime utcNow,
            byte[] legacyEnvelope,
            string legacyPath,
            bool explicitOverride)
        {
            return LoadSnapshotsCore(nativePayload, nativeEnvelope, nativePath, packageRoot, legacyChannel, year, trust, utcNow, legacyEnvelope, legacyPath, explicitOverride, false);
        }

        /// <summary>
        /// Same as LoadSnapshots, except that the native bytes go through the store's
        /// LoadInstalledSnapshot; the adapter's VerifyCore uses this path.
        /// </summary>
        internal static ZentanorLegacyCatalogMigrationResult LoadInstalledSnapshots(
            byte[] nativePayload,
            byte[] nativeEnvelope,
            string nativePath,
            string packageRoot,
            string legacyChannel,
            int year,
            IZentanorModuleSigningTrustV1 trust,
            DateTime utcNow,
            byte[] legacyEnvelope,
            string legacyPath,
            bool explicitOverride)
        {
            return LoadSnapshotsCore(nativePayload, nativeEnvelope, nativePath, packageRoot, legacyChannel, year, trust, utcNow, legacyEnvelope, legacyPath, explicitOverride, true);
        }

        private static ZentanorLegacyCatalogMigrationResult LoadSnapshotsCore(
            byte[] nativePayload,
            byte[] nativeEnvelope,
            string nativePath,
            string packageRoot,
            string legacyChannel,
            int year,
            IZentanorModuleSigningTrustV1 trust,
            DateTime utcNow,
            byte[] legacyEnvelope,
            string legacyPath,
            bool explicitOverride,
            bool installed)
        {
            if (legacyChannel != "stable" && legacyChannel != "beta") throw new InvalidDataException("Migration requires the resolved existing channel.");
            string native = legacyChannel == "beta" ? "Review" : "Production";
            ZentanorNativeCatalog catalog = installed
                ? ZentanorNativeCatalogStore.LoadInstalledSnapshot(nativePayload, nativeEnvelope, nativePath, packageRoot, native, year, trust, utcNow)
                : ZentanorNativeCatalogStore.LoadSnapshot(nativePayload, nativeEnvelope, nativePath, packageRoot, native, year, trust, utcNow);
            // Legacy bytes and legacy path must both be present or both absent. For example, an
            // envelope with a blank path throws here.
            if ((legacyEnvelope == null) != string.IsNullOrWhiteSpace(legacyPath)) throw new InvalidDataException("Legacy snapshot provenance is incomplete.");
            // Applies the same 1 to 1048576 byte bound that ReadSnapshot applies to files.
            if (legacyEnvelope != null && (legacyEnvelope.Length < 1 || legacyEnvelope.Length > 1048576)) throw new InvalidDataException("Legacy catalog snapshot exceeds bounds.");
            // The bytes are cloned before verification and hashing, so later changes to the
            // caller's array cannot alter what is hashed.
            return Compose(catalog, legacyChannel, year, legacyPath, explicitOverride, legacyEnvelope == null ? null : (byte[])legacyEnvelope.Clone());
        }

        private static ZentanorLegacyCatalogMigrationResult Compose(
            ZentanorNativeCatalog native,
            string legacyChannel,
            int year,
            string legacyPath,
            bool explicitOverride,
            byte[] legacyBytes)
        {
            // With no legacy input, the native catalog is returned as is, with its own hash and no
            // legacy hash, path or revision, and the override flag set to false.
            if (string.IsNullOrWhiteSpace(legacyPath))
            {
                if (explicitOverride) throw new InvalidDataException("The explicit legacy override path is missing.");
                return new ZentanorLegacyCatalogMigrationResult(native, native.CatalogSha256, null, null, null, false);
            }
            // The normalized full path is what the result records as the legacy source.
            string full = Path.GetFullPath(legacyPath.Trim());
            // Each historical id becomes a BuiltIn tool definition with only Id and Source set,
            // for the legacy verifier to check against.
            IList<ZentanorRibbonToolDefinition> builtIns = HistoricalBuiltIns.Select(id => new ZentanorRibbonToolDefinition { Id = id, Source = ZentanorRibbonToolSource.BuiltIn }).ToList();
            ZentanorRibbonCatalog legacy = ZentanorLiveRibbonCatalog.LoadAndVerifySnapshot(legacyBytes, legacyChannel, year, builtIns);
            // Every Package-sourced legacy tool must pass RequireFrozenOpening, so any package
            // tool other than the one frozen opening aborts the whole migration.
            foreach (ZentanorRibbonToolDefinition value in legacy.Tools)
            {
                if (value.Source == ZentanorRibbonToolSource.Package) RequireFrozenOpening(value, native);
            }
            // ToDictionary throws if the legacy catalog has two tools with the same id.
            Dictionary<string, ZentanorRibbonToolDefinition> byId = legacy.Tools.ToDictionary(item => item.Id, StringComparer.Ordinal);
            List<ZentanorRibbonItemV1> items = new List<ZentanorRibbonItemV1>();
            // The loop walks the native items, so their order and set come from the native
            // catalog; the legacy catalog only changes fields and drops known items.
            foreach (ZentanorRibbonItemV1 item in native.Ribbon.Items)
            {
                // The frozen package id counts as known even though it is not in
                // HistoricalBuiltIns.
                bool known = HistoricalBuiltIns.Contains(item.ModuleId) || item.ModuleId == "door-window-views";
                ZentanorRibbonToolDefinition row;
                // A known tool missing from the legacy catalog is skipped. Native items outside
                // the known set are always kept.
                if (known && !byId.TryGetValue(item.ModuleId, out row)) continue;
                // Edits go to a deep copy so that native.Ribbon.Items stays unchanged.
                ZentanorRibbonItemV1 clone = Clone(item);
                if (known)
                {
                    // The tool is looked up again because, with the short-circuited TryGetValue,
                    // row is not definitely assigned here.
                    row = byId[item.ModuleId];
                    // The frozen package id must be Package-sourced in the legacy catalog, and
                    // every other known id must not be.
                    if ((item.ModuleId == "door-window-views") != (row.Source == ZentanorRibbonToolSource.Package)) throw new InvalidDataException("Legacy tool source does not match the verified native route.");
                    // The Tools panel maps to "tools"; every other panel value maps to
                    // "experimental".
                    clone.PanelId = row.Panel == ZentanorRibbonPanelKind.Tools ? "tools" : "experimental";
                    clone.Order = row.Order;
                    clone.Text = row.Text;
                    clone.ToolTip = row.ToolTip;
                    clone.LongDescription = row.LongDescription;
                    // Under an explicit override, built-in tools are marked "custom-override",
                    // while the frozen package keeps its native origin.
                    if (explicitOverride && item.ModuleId != "door-window-views") clone.Origin = "custom-override";
                }
                items.Add(clone);
            }
            string legacySha = Hash(legacyBytes);
            // The hash input is a fixed header line, then the native hash, the legacy hash and the
            // mode word, each ending in a newline. The same two hashes therefore give different
            // composition hashes in "override" and "migration" mode.
            string compositionSha = Hash(Encoding.UTF8.GetBytes("ZENTANOR-AUTHENTICATED-RIBBON-COMPOSITION/1\n" + native.CatalogSha256 + "\n" + legacySha + "\n" + (explicitOverride ? "override" : "migration") + "\n"));
            // Module ids of the surviving items; only modules and external commands for these ids
            // are carried into the effective catalog.
            HashSet<string> included = new HashSet<string>(items.Select(item => item.ModuleId), StringComparer.Ordinal);
            // Builds new entry objects and clones the year arrays rather than reusing native ones.
            // Both the catalog and its ribbon carry the composition hash instead of the native
            // hash.
            ZentanorNativeCatalog effective = new ZentanorNativeCatalog
            {
                Channel = native.Channel,
                RevitYear = native.RevitYear,
                CatalogSha256 = compositionSha,
                IssuedUtc = native.IssuedUtc,
                ResourceRoot = native.ResourceRoot,
                Modules = native.Modules.Where(entry => included.Contains(entry.ModuleId))
                    .Select(entry => new ZentanorNativeModuleEntry { ModuleId = entry.ModuleId, Release = entry.Release, ManifestSha256 = entry.ManifestSha256, SigningKeyId = entry.SigningKeyId, ManifestPath = entry.ManifestPath, AccountId = entry.AccountId }).ToList(),
                ExternalCommands = native.ExternalCommands.Where(entry => included.Contains(entry.ModuleId))
                    .Select(entry => new ZentanorExternalCommandEntry
                    {
                        ModuleId = entry.ModuleId,
                        CommandId = entry.CommandId,
                        Release = entry.Release,
                        RevitYear = entry.RevitYear,
                        AssemblyFile = entry.AssemblyFile,
                        AssemblyIdentity = entry.AssemblyIdentity,
                        AssemblyVersion = entry.AssemblyVersion,
                        AssemblyLength = entry.AssemblyLength,
                        AssemblySha256 = entry.AssemblySha256,
                        EntryType = entry.EntryType,
                        AddressedAssemblyPath = entry.AddressedAssemblyPath
                    }).ToList(),
                Ribbon = new ZentanorRibbonCatalogV1
                {
                    Contract = native.Ribbon.Contract,
                    Channel = native.Ribbon.Channel,
                    RevitYear = native.Ribbon.RevitYear,
                    ReservedSlotsPerPanel = native.Ribbon.ReservedSlotsPerPanel,
                    CatalogSha256 = compositionSha,
                    Items = items.ToArray(),
                    SupportsJalveLio = native.Ribbon.SupportsJalveLio,
                    ExternalFrozenPackages = native.Ribbon.ExternalFrozenPackages.Select(entry => new ZentanorExternalRibbonPackageV1 { ModuleId = entry.ModuleId, Release = entry.Release, RevitYears = (int[])entry.RevitYears.Clone() }).ToArray()
                }
            };
            // The native catalog hash is returned alongside the effective catalog, which carries
            // only the composition hash.
            return new ZentanorLegacyCatalogMigrationResult(effective, native.CatalogSha256, legacySha, full, legacy.Revision, explicitOverride);
        }

        /// <summary>
        /// The only accepted legacy package is door-window-views with the named entry type, and
        /// only against a 2020 native catalog. Its release must not exceed the native external
        /// command release. Equal releases also require matching assembly metadata, and the native
        /// ribbon must contain a route for it. For example, legacy 1.2 against native 1.3 passes
        /// without a metadata check, while 1.4 throws.
        /// </summary>
        private static void RequireFrozenOpening(ZentanorRibbonToolDefinition item, ZentanorNativeCatalog native)
        {
            if (native.RevitYear != 2020
                || item.Id != "door-window-views"
                || item.EntryType != "Zalnetra.DoorWindowSchedules.ViewCreator.DoorWindowViewCreatorCommand")
                throw new InvalidDataException("The legacy external package requires separate integration; it was not substituted or dropped.");
            // SingleOrDefault throws InvalidOperationException if more than one native external
            // command has this module id.
            ZentanorExternalCommandEntry external = native.ExternalCommands.SingleOrDefault(value => value.ModuleId == item.Id);
            Version legacy;
            Version frozen;
            // A missing native command or an unparsable release on either side throws the same
            // error as a newer legacy release.
            if (external == null || !Version.TryParse(item.Release, out legacy) || !Version.TryParse(external.Release, out frozen) || legacy > frozen)
                throw new InvalidDataException("The legacy external package is newer than the verified native route.");
            // The metadata check applies only to equal releases; an older legacy release skips it.
            if (legacy == frozen) RequireMatchingExternalPackageMetadata(item, external);
            ZentanorRibbonItemV1 route = native.Ribbon.Items.SingleOrDefault(value => value.ModuleId == item.Id);
            if (route == null)
                throw new InvalidDataException("The legacy external package has no verified native route.");
        }

        /// <summary>
        /// Compares the six fields a package is identified by. The assembly name is taken from the
        /// native identity string, which the AssemblyName constructor parses as a display name.
        /// </summary>
        internal static void RequireMatchingExternalPackageMetadata(ZentanorRibbonToolDefinition item, ZentanorExternalCommandEntry external)
        {
            string frozenAssemblyName = new AssemblyName(external.AssemblyIdentity).Name;
            if (item.AssemblyFile != external.AssemblyFile
                || item.AssemblyName != frozenAssemblyName
                || item.AssemblyVersion != external.AssemblyVersion
                || item.AssemblyLength != external.AssemblyLength
                || item.AssemblySha256 != external.AssemblySha256
                || item.EntryType != external.EntryType)
                throw new InvalidDataException("The current external package metadata differs from the verified native route.");
        }

        /// <summary>
        /// Copies the item field by field, with new command, icon and choice objects and a cloned
        /// choice id array, so changes to the copy do not reach the source item.
        /// </summary>
        private static ZentanorRibbonItemV1 Clone(ZentanorRibbonItemV1 item)
        {
            return new ZentanorRibbonItemV1
            {
                ModuleId = item.ModuleId,
                PanelId = item.PanelId,
                Order = item.Order,
                ControlKind = item.ControlKind,
                ControlId = item.ControlId,
                Text = item.Text,
                ToolTip = item.ToolTip,
                LongDescription = item.LongDescription,
                Origin = item.Origin,
                Enabled = item.Enabled,
                Visible = item.Visible,
                LargeIcon = item.LargeIcon,
                LargeIconSha256 = item.LargeIconSha256,
                LargeIconDark = item.LargeIconDark,
                LargeIconDarkSha256 = item.LargeIconDarkSha256,
                SmallIcon = item.SmallIcon,
                SmallIconSha256 = item.SmallIconSha256,
                SmallIconDark = item.SmallIconDark,
                SmallIconDarkSha256 = item.SmallIconDarkSha256,
                Commands = item.Commands.Select(command => new ZentanorRibbonCommandV1
                {
                    CommandId = command.CommandId,
                    EntryType = command.EntryType,
                    ControlId = command.ControlId,
                    Text = command.Text,
                    Icons = command.Icons == null ? null : new ZentanorRibbonIconsV1
                    {
                        LargeIcon = command.Icons.LargeIcon,
                        LargeIconSha256 = command.Icons.LargeIconSha256,
                        LargeIconDark = command.Icons.LargeIconDark,
                        LargeIconDarkSha256 = command.Icons.LargeIconDarkSha256,
                        SmallIcon = command.Icons.SmallIcon,
                        SmallIconSha256 = command.Icons.SmallIconSha256,
                        SmallIconDark = command.Icons.SmallIconDark,
                        SmallIconDarkSha256 = command.Icons.SmallIconDarkSha256
                    }
                }).ToArray(),
                Choice = item.Choice == null ? null : new ZentanorRibbonChoiceV1 { ControlId = item.Choice.ControlId, DefaultChoiceId = item.Choice.DefaultChoiceId, ChoiceIds = (string[])item.Choice.ChoiceIds.Clone() }
            };
        }
        /// <summary>
        /// Reads the whole legacy file after the store's path check on its directory and path.
        /// </summary>
        private static byte[] ReadSnapshot(string path)
        {
            ZentanorNativeCatalogStore.RequireOrdinaryPath(Path.GetDirectoryName(path), path);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The length is bounded before allocation, which keeps the int cast and the buffer
                // within 1 MiB.
                if (stream.Length < 1 || stream.Length > 1048576)
                    throw new InvalidDataException("Legacy catalog exceeds bounds.");
                byte[] payload = new byte[(int)stream.Length];
                int read = 0;
                // Stream.Read may return fewer bytes than asked, so reading loops until the buffer
                // is full. A zero return before then means the file got shorter than its reported
                // length.
                while (read < payload.Length)
                {
                    int chunk = stream.Read(payload, read, payload.Length - read);
                    if (chunk == 0) throw new EndOfStreamException("Legacy catalog changed while being read.");
                    read += chunk;
                }
                return payload;
            }
        }

        /// <summary>
        /// Returns the SHA-256 as 64 uppercase hex characters with the dashes from BitConverter
        /// removed.
        /// </summary>
        private static string Hash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        }
    }

    /// <summary>
    /// Fixes the host context (native path, package root, channel, year and trust) at construction.
    /// Capture and CaptureRemote build checkpoint snapshots, and Verify later re-checks a
    /// checkpoint against the same context.
    /// </summary>
    internal sealed class ZentanorMigrationSnapshotAdapter : IZentanorMigrationSnapshotVerifier<ZentanorNativeCatalog>
    {
        private readonly string nativePath;
        private readonly string packageRoot;
        private readonly string channel;
        private readonly int year;
        private readonly IZentanorModuleSigningTrustV1 trust;

        internal ZentanorMigrationSnapshotAdapter(string catalogPath, string packages, string selectedChannel, int revitYear, IZentanorModuleSigningTrustV1 signingTrust)
        {
            // The channel here uses the native names, and years outside 2019 to 2026 or a null
            // trust are rejected.
            if ((selectedChannel != "Review" && selectedChannel != "Production") || revitYear < 2019 || revitYear > 2026 || signingTrust == null) throw new ArgumentException("Migration host context is invalid.");
            // Paths are stored in full form so that SamePath can compare them with normalized
            // snapshot paths.
            nativePath = Path.GetFullPath(catalogPath);
            packageRoot = Path.GetFullPath(packages);
            channel = selectedChannel;
            year = revitYear;
            trust = signingTrust;
        }

        /// <summary>
        /// Reads the native payload (at most 1 MiB), its ".envelope" file (at most 2048 bytes) and,
        /// if given, the legacy file. It verifies them once and stores the resulting legacy
        /// revision in the snapshot.
        /// </summary>
        internal ZentanorMigrationSignedSnapshot Capture(ZentanorMigrationSelector selector, string legacyPath, DateTime utcNow)
        {
            ZentanorMigrationSignedSnapshot snapshot = new ZentanorMigrationSignedSnapshot
            {
                Selector = selector,
                NativeSourcePath = nativePath,
                PackageRoot = packageRoot,
                Channel = channel,
                RevitYear = year,
                NativePayload = Read(nativePath, 1048576),
                NativeEnvelope = Read(nativePath + ".envelope", 2048),
                LegacySourcePath = string.IsNullOrWhiteSpace(legacyPath) ? null : Path.GetFullPath(legacyPath.Trim())
            };
            // The whole legacy file is stored as LegacyEnvelope; the legacy loader receives it as
            // legacyBytes.
            if (snapshot.LegacySourcePath != null) snapshot.LegacyEnvelope = Read(snapshot.LegacySourcePath, 1048576);
            // The revision is not known yet, so the check is skipped; the result only provides the
            // revision to record.
            ZentanorLegacyCatalogMigrationResult result = VerifyCore(snapshot, utcNow, false);
            snapshot.LegacyRevision = result.LegacyRevision;
            return snapshot;
        }

        /// <summary>
        /// Runs full verification, including the recorded legacy revision, and returns only the
        /// effective catalog.
        /// </summary>
        public ZentanorNativeCatalog Verify(ZentanorMigrationSignedSnapshot snapshot, DateTime utcNow)
        {
            return VerifyCore(snapshot, utcNow, true).EffectiveCatalog;
        }

        /// <summary>
        /// Builds a checkpoint from native bytes supplied by the caller, carrying over the
        /// selector, legacy input and mask flag from preferences. Null preferences mean NativeOnly
        /// with no legacy input.
        /// </summary>
        internal ZentanorMigrationSignedSnapshot CaptureRemote(
            byte[] payload,
            byte[] envelope,
            ZentanorMigrationSignedSnapshot preferences,
            DateTime utcNow)
        {
            // The result is discarded; this only makes invalid native bytes throw before any
            // snapshot is built.
            ZentanorNativeCatalogStore.LoadSnapshot(payload, envelope, nativePath, packageRoot, channel, year, trust, utcNow);
            ZentanorMigrationSignedSnapshot snapshot = new ZentanorMigrationSignedSnapshot
            {
                Selector = preferences == null ? ZentanorMigrationSelector.NativeOnly : preferences.Selector,
                NativeSourcePath = nativePath,
                PackageRoot = packageRoot,
                Channel = channel,
                RevitYear = year,
                NativePayload = (byte[])payload.Clone(),
                NativeEnvelope = (byte[])envelope.Clone(),
                LegacySourcePath = preferences == null ? null : preferences.LegacySourcePath,
                LegacyEnvelope = preferences == null || preferences.LegacyEnvelope == null ? null : (byte[])preferences.LegacyEnvelope.Clone(),
                DefaultMaskRetired = preferences != null && preferences.DefaultMaskRetired
            };
            // Verifies the new checkpoint without a revision check and records the legacy revision
            // it yields.
            snapshot.LegacyRevision = VerifyCore(snapshot, utcNow, false).LegacyRevision;
            return snapshot;
        }

        private ZentanorLegacyCatalogMigrationResult VerifyCore(
            ZentanorMigrationSignedSnapshot snapshot,
            DateTime utcNow,
            bool checkRevision)
        {
            // Rejects non-UTC times, undefined selectors, and any snapshot whose channel, year,
            // native path or package root differs from this adapter's context.
            if (utcNow.Kind != DateTimeKind.Utc || snapshot == null
                || !Enum.IsDefined(typeof(ZentanorMigrationSelector), snapshot.Selector)
                || snapshot.Channel != channel || snapshot.RevitYear != year
                || !SamePath(snapshot.NativeSourcePath, nativePath)
                || !SamePath(snapshot.PackageRoot, packageRoot)) throw new InvalidDataException("Checkpoint differs from the current host context.");
            // Any selector other than NativeOnly requires both legacy bytes and a legacy path, and
            // NativeOnly forbids both. DefaultOneTime is also rejected once its mask is retired.
            bool needsLegacy = snapshot.Selector != ZentanorMigrationSelector.NativeOnly;
            if (needsLegacy != (snapshot.LegacyEnvelope != null) || needsLegacy != !string.IsNullOrWhiteSpace(snapshot.LegacySourcePath)
                || (snapshot.Selector == ZentanorMigrationSelector.DefaultOneTime && snapshot.DefaultMaskRetired))
                throw new InvalidDataException("Checkpoint selector and signed inputs disagree.");
            // Maps the channel back to the legacy names ("Review" to "beta", anything else to
            // "stable"); only ExplicitOverride turns on the override flag.
            ZentanorLegacyCatalogMigrationResult result = ZentanorLegacyCatalogMigration.LoadInstalledSnapshots(
                snapshot.NativePayload,
                snapshot.NativeEnvelope,
                nativePath,
                packageRoot,
                channel == "Review" ? "beta" : "stable",
                year,
                trust,
                utcNow,
                snapshot.LegacyEnvelope,
                snapshot.LegacySourcePath,
                snapshot.Selector == ZentanorMigrationSelector.ExplicitOverride);
            // The recorded revision must equal the one read from the same signed legacy bytes; the
            // comparison is ordinal.
            if (checkRevision && !string.Equals(snapshot.LegacyRevision, result.LegacyRevision, StringComparison.Ordinal)) throw new InvalidDataException("Checkpoint revision differs from its signed legacy input.");
            return result;
        }

        private static bool SamePath(string value, string expected)
        {
            // A null or blank value never matches. Otherwise the value is normalized and compared
            // case-insensitively with the stored full path.
            return !string.IsNullOrWhiteSpace(value) && string.Equals(Path.GetFullPath(value), expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the whole file after the store's path check, with a caller-chosen upper bound. The
        /// loop handles short reads and throws if the file ends early.
        /// </summary>
        private static byte[] Read(string path, int maximum)
        {
            ZentanorNativeCatalogStore.RequireOrdinaryPath(Path.GetDirectoryName(path), path);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length < 1 || stream.Length > maximum) throw new InvalidDataException("Migration input exceeds bounds.");
                byte[] payload = new byte[(int)stream.Length];
                int offset = 0;
                while (offset < payload.Length)
                {
                    int read = stream.Read(payload, offset, payload.Length - offset);
                    if (read == 0) throw new EndOfStreamException("Migration input is truncated.");
                    offset += read;
                }
                return payload;
            }
        }
    }

    internal sealed class ZentanorMigrationReloadResult
    {
        internal bool Applied;
        internal bool RestartRequired;
        internal string Detail;
    }

}
