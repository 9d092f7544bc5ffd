/*
 * Serializes, parses, validates and merges PortableProjectSettings as JSON. Serialize and
 * Deserialize both call Validate, so neither writes nor returns settings that break its rules.
 * Deserialize(Serialize(x)) serves throughout as a validated, separate copy before merging or
 * editing. Effective resolves one type's view choices from its overrides and the project defaults.
 * The legacy helpers write schema 2 JSON without naming fields, and ReconcileNaming later restores
 * naming from an archive built by NamingArchive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    public static class PortableSettingsCodec
    {
        /// <summary>
        /// Deduplicates the selection by Key, keeping the first identity for each key, makes sure
        /// each has an entry in Types and clears its three override flags, so Effective falls back
        /// to the defaults. Stored Plan, Elevation and Section choices are kept, so setting a flag
        /// again brings them back.
        /// </summary>
        public static void UseGlobalChoices(PortableProjectSettings settings, IEnumerable<PortableTypeIdentity> selected)
        {
            foreach (var identity in selected.GroupBy(item => item.Key).Select(group => group.First()))
            {
                var existing = settings.Types.FirstOrDefault(item => item.Identity.Key == identity.Key);
                if (existing == null)
                {
                    existing = new PortableTypeChoices { Identity = identity };
                    settings.Types.Add(existing);
                }

                existing.PlanOverride = existing.ElevationOverride = existing.SectionOverride = false;
            }
        }

        /// <summary>
        /// True when at least one default view kind is enabled; per-type overrides are not
        /// consulted.
        /// </summary>
        public static bool HasRequestedViews(PortableProjectSettings settings)
        {
            return settings.DefaultPlan.Enabled || settings.DefaultElevation.Enabled || settings.DefaultSection.Enabled;
        }

        /// <summary>
        /// Imported settings win: the result starts as a validated copy of imported, and only types
        /// from current whose key is absent from the import are appended. Example: current has keys
        /// A and B, the import has B and C; the result holds the import's B and C, then current's
        /// A. Both inputs must pass Validate or this throws.
        /// </summary>
        public static PortableProjectSettings MergeImport(PortableProjectSettings current, PortableProjectSettings imported)
        {
            var merged = Deserialize(Serialize(imported));
            var importedKeys = new HashSet<string>(merged.Types.Select(item => item.Identity.Key), StringComparer.Ordinal);
            merged.Types.AddRange(Deserialize(Serialize(current)).Types.Where(item => !importedKeys.Contains(item.Identity.Key)));
            return merged;
        }

        public static string Serialize(PortableProjectSettings settings)
        {
            Validate(settings);
            return SerializeRaw(settings);
        }

        /// <summary>
        /// Produces JSON stamped as schema 2 and tool version 0.03.0 with every NameParameter and
        /// NameSuffix cleared, working on a copy so settings itself stays unchanged. SerializeRaw
        /// is needed because Validate refuses these versions; reading the result back through
        /// Deserialize upgrades it and resets the default suffixes to PL, EL and SE.
        /// </summary>
        internal static string SerializeLegacy(PortableProjectSettings settings)
        {
            var failure = Deserialize(Serialize(settings));
            foreach (var choice in Choices(failure)) { choice.NameParameter = null; choice.NameSuffix = null; }
            failure.SchemaVersion = 2;
            failure.ToolVersion = "0.03.0";
            return SerializeRaw(failure);
        }

        /// <summary>
        /// Yields the three default choices followed by each type's plan, elevation and section
        /// choice, skipping nulls.
        /// </summary>
        private static IEnumerable<PortableViewChoice> Choices(PortableProjectSettings value)
        {
            var defaults = new[] { value.DefaultPlan, value.DefaultElevation, value.DefaultSection };
            return defaults.Concat(value.Types.SelectMany(item => new[] { item.Plan, item.Elevation, item.Section })).Where(item => item != null);
        }

        /// <summary>
        /// Copies NameParameter and NameSuffix from the archive onto the defaults and onto per-type
        /// choices whose type key exists in both; other fields and unmatched types are left as they
        /// are. The legacy object is changed in place and returned, and a null archive returns it
        /// unchanged.
        /// </summary>
        internal static PortableProjectSettings ReconcileNaming(PortableProjectSettings legacy, PortableProjectSettings archive)
        {
            if (archive == null) { return legacy; }
            CopyNaming(legacy.DefaultPlan, archive.DefaultPlan);
            CopyNaming(legacy.DefaultElevation, archive.DefaultElevation);
            CopyNaming(legacy.DefaultSection, archive.DefaultSection);
            foreach (var item in legacy.Types)
            {
                var old = archive.Types.FirstOrDefault(value => value.Identity.Key == item.Identity.Key);
                if (old == null) { continue; }
                CopyNaming(item.Plan, old.Plan);
                CopyNaming(item.Elevation, old.Elevation);
                CopyNaming(item.Section, old.Section);
            }
            return legacy;
        }

        private static void CopyNaming(PortableViewChoice target, PortableViewChoice source)
        {
            // A null on either side leaves the target's naming as it was.
            if (target == null || source == null) { return; }
            target.NameParameter = source.NameParameter;
            target.NameSuffix = source.NameSuffix;
        }

        /// <summary>
        /// Starts from a validated copy of settings and fills gaps from previous: types missing
        /// from the copy are added whole, and null plan, elevation or section choices on matching
        /// types are taken from previous. Objects taken from previous are added by reference, so
        /// the archive shares them with previous.
        /// </summary>
        internal static PortableProjectSettings NamingArchive(PortableProjectSettings settings, PortableProjectSettings previous)
        {
            var archive = Deserialize(Serialize(settings));
            if (previous != null)
            {
                foreach (var old in previous.Types)
                {
                    var current = archive.Types.FirstOrDefault(item => item.Identity.Key == old.Identity.Key);
                    if (current == null) { archive.Types.Add(old); continue; }
                    if (current.Plan == null) { current.Plan = old.Plan; }
                    if (current.Elevation == null) { current.Elevation = old.Elevation; }
                    if (current.Section == null) { current.Section = old.Section; }
                }
            }
            return archive;
        }

        /// <summary>
        /// Writes JSON without calling Validate; Serialize calls it after validating, and
        /// SerializeLegacy calls it directly for versions Validate refuses.
        /// </summary>
        private static string SerializeRaw(PortableProjectSettings settings)
        {
            var serializer = new DataContractJsonSerializer(typeof(PortableProjectSettings));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, settings);
                return new UTF8Encoding(false).GetString(stream.ToArray());
            }
        }

        public static PortableProjectSettings Deserialize(string json)
        {
            // The limit counts UTF-8 bytes rather than characters: 1024 * 1024 = 1,048,576 bytes,
            // so text made of multi-byte characters reaches it with fewer characters.
            if (string.IsNullOrWhiteSpace(json) || Encoding.UTF8.GetByteCount(json) > 1024 * 1024)
            {
                throw new InvalidDataException("Settings JSON is empty or exceeds one megabyte.");
            }

            var serializer = new DataContractJsonSerializer(typeof(PortableProjectSettings));
            PortableProjectSettings settings;
            try
            {
                // The throwing encoder rejects unpaired surrogates; that error, like any
                // serializer failure, is rewrapped as InvalidDataException below.
                using (var stream = new MemoryStream(new UTF8Encoding(false, true).GetBytes(json)))
                {
                    settings = (PortableProjectSettings)serializer.ReadObject(stream);
                }
            }
            catch (Exception exception)
            {
                throw new InvalidDataException("Settings JSON is invalid.", exception);
            }

            // Only these two exact older version pairs are upgraded to schema 3; their default
            // NameSuffix values are reset to PL, EL and SE, while per-type suffixes stay as read.
            // Any other pair is left as is and fails Validate.
            if (settings != null && ((settings.SchemaVersion == 1 && settings.ToolVersion == "0.02.0") || (settings.SchemaVersion == 2 && settings.ToolVersion == "0.03.0")))
            {
                settings.SchemaVersion = 3;
                settings.ToolVersion = "0.03.3";
                if (settings.DefaultPlan != null) { settings.DefaultPlan.NameSuffix = "PL"; }
                if (settings.DefaultElevation != null) { settings.DefaultElevation.NameSuffix = "EL"; }
                if (settings.DefaultSection != null) { settings.DefaultSection.NameSuffix = "SE"; }
            }
            // Also rejects a null result, which a JSON literal null produces.
            Validate(settings);
            return settings;
        }

        /// <summary>
        /// Writes to a uniquely named .pending file beside the target, then swaps it in with
        /// File.Replace or moves it when no target exists, so the target itself is never written in
        /// place. Serialize runs before the pending file is created, so invalid settings throw
        /// without touching disk; the finally block removes a pending file left behind by a failed
        /// swap.
        /// </summary>
        public static void ExportAtomic(string path, PortableProjectSettings settings)
        {
            var target = Path.GetFullPath(path);
            var directory = Path.GetDirectoryName(target);
            // Path.GetDirectoryName returns null for a root path, which is rejected here.
            if (string.IsNullOrEmpty(directory)) { throw new InvalidDataException("Invalid export location."); }
            Directory.CreateDirectory(directory);
            var pending = target + "." + Guid.NewGuid().ToString("N") + ".pending";
            try
            {
                File.WriteAllText(pending, Serialize(settings), new UTF8Encoding(false));
                if (File.Exists(target)) { File.Replace(pending, target, null); }
                else { File.Move(pending, target); }
            }
            finally
            {
                if (File.Exists(pending)) { File.Delete(pending); }
            }
        }

        /// <summary>
        /// Builds a fresh resolved record: each view kind uses the stored choice only when its
        /// override flag is set and the choice is non-null, otherwise a Clone of the project
        /// default. Example: an entry with PlanOverride true and Plan null reports PlanOverride
        /// true yet carries the default plan. Identity comes from the argument, and settings.Types
        /// is not changed.
        /// </summary>
        public static PortableTypeChoices Effective(PortableProjectSettings settings, PortableTypeIdentity identity)
        {
            var existing = settings.Types.FirstOrDefault(item => item.Identity != null && item.Identity.Key == identity.Key);
            return new PortableTypeChoices
            {
                Identity = identity,
                PlanOverride = existing != null && existing.PlanOverride,
                Plan = existing != null && existing.PlanOverride && existing.Plan != null ? existing.Plan.Clone() : settings.DefaultPlan.Clone(),
                ElevationOverride = existing != null && existing.ElevationOverride,
                Elevation = existing != null && existing.ElevationOverride && existing.Elevation != null ? existing.Elevation.Clone() : settings.DefaultElevation.Clone(),
                SectionOverride = existing != null && existing.SectionOverride,
                Section = existing != null && existing.SectionOverride && existing.Section != null ? existing.Section.Clone() : settings.DefaultSection.Clone()
            };
        }

        /// <summary>
        /// Throws InvalidDataException at the first broken rule; the version pair is checked first,
        /// so a file with the wrong version reports that before any field error.
        /// </summary>
        public static void Validate(PortableProjectSettings settings)
        {
            if (settings == null || settings.SchemaVersion != 3 || settings.ToolVersion != "0.03.3")
            {
                throw new InvalidDataException("Unsupported settings schema or tool version.");
            }
            if (settings.ElevationSide != "Interior" && settings.ElevationSide != "Exterior" && settings.ElevationSide != "Both")
            {
                throw new InvalidDataException("Elevation side must be Interior, Exterior or Both.");
            }
            if (double.IsNaN(settings.PlanCropOffsetMm) || double.IsInfinity(settings.PlanCropOffsetMm) || settings.PlanCropOffsetMm < 0 || settings.PlanCropOffsetMm > 100000)
            {
                throw new InvalidDataException("View crop offset must be between 0 and 100000 mm.");
            }
            if (settings.Scopes < 0 || settings.Scopes > 0x000F)
            {
                throw new InvalidDataException("Unknown collection scope.");
            }
            if (settings.ExistingOwnedView != "reuse" && settings.ExistingOwnedView != "skip")
            {
                throw new InvalidDataException("Existing-view behavior must be reuse or skip.");
            }
            if (settings.DefaultPlan == null || settings.DefaultElevation == null || settings.DefaultSection == null || settings.Types == null || settings.CollectedTypeKeys == null || settings.SelectedTypeKeys == null)
            {
                throw new InvalidDataException("Settings fields are incomplete.");
            }
            // Each key list may hold at most 10000 distinct non-blank keys of up to 1024
            // characters, compared ordinally, and every selected key must also be collected.
            // Example: collected [A, B] with selected [B] passes, while selected [C] fails.
            if (settings.CollectedTypeKeys.Count > 10000 || settings.SelectedTypeKeys.Count > 10000 ||
                settings.CollectedTypeKeys.Any(item => string.IsNullOrWhiteSpace(item) || item.Length > 1024) ||
                settings.SelectedTypeKeys.Any(item => string.IsNullOrWhiteSpace(item) || item.Length > 1024) ||
                settings.CollectedTypeKeys.Distinct(StringComparer.Ordinal).Count() != settings.CollectedTypeKeys.Count ||
                settings.SelectedTypeKeys.Distinct(StringComparer.Ordinal).Count() != settings.SelectedTypeKeys.Count ||
                settings.SelectedTypeKeys.Except(settings.CollectedTypeKeys, StringComparer.Ordinal).Any())
            {
                throw new InvalidDataException("Collected type memory is invalid.");
            }
            ValidateChoice(settings.DefaultPlan);
            ValidateChoice(settings.DefaultElevation);
            ValidateChoice(settings.DefaultSection);
            // Type keys must be unique under ordinal comparison, and Category, Family and Type
            // must each be non-blank.
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in settings.Types)
            {
                if (item == null || item.Identity == null || string.IsNullOrWhiteSpace(item.Identity.Category) ||
                    string.IsNullOrWhiteSpace(item.Identity.Family) || string.IsNullOrWhiteSpace(item.Identity.Type) ||
                    !keys.Add(item.Identity.Key))
                {
                    throw new InvalidDataException("Type identities are incomplete or duplicated.");
                }
                // && binds tighter than ||, so this fails when any set override flag has a null
                // choice; choices whose flag is off are still validated below.
                if (item.PlanOverride && item.Plan == null || item.ElevationOverride && item.Elevation == null || item.SectionOverride && item.Section == null)
                {
                    throw new InvalidDataException("Enabled per-type overrides are incomplete.");
                }
                if (item.Plan != null) { ValidateChoice(item.Plan); }
                if (item.Elevation != null) { ValidateChoice(item.Elevation); }
                if (item.Section != null) { ValidateChoice(item.Section); }
            }
        }

        /// <summary>
        /// Length limits apply to every choice, enabled or not, and the descriptor rules only to
        /// enabled ones. ViewFamily and ViewType must be both blank or both filled, so an enabled
        /// choice naming a family without a type is rejected.
        /// </summary>
        private static void ValidateChoice(PortableViewChoice choice)
        {
            if ((choice.NameParameter ?? "").Length > 1024 || (choice.NameSuffix ?? "").Length > 128) { throw new InvalidDataException("Naming parameter or suffix is too long."); }
            if (!choice.Enabled) { return; }
            bool emptyFamily = string.IsNullOrWhiteSpace(choice.ViewFamily);
            bool emptyType = string.IsNullOrWhiteSpace(choice.ViewType);
            if (emptyFamily != emptyType || (choice.ViewFamily ?? "").Length > 128 || (choice.ViewType ?? "").Length > 256 || (choice.Template ?? "").Length > 256)
            {
                throw new InvalidDataException("An enabled view choice has invalid descriptors.");
            }
        }
    }
}
