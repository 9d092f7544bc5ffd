/*
 * Defines the JSON data contract for project settings and per-type view overrides, plus a codec
 * that serializes, migrates, validates, merges and exports them. Serialize always validates before
 * writing. Deserialize upgrades two older version pairs to the current one and then validates.
 * Several operations deep-copy by serializing and deserializing again, so they need valid input
 * and return objects independent of it. SerializeLegacy, NamingArchive and ReconcileNaming split
 * the naming fields into a separate record and join them back, for the two-record storage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    /// <summary>
    /// Per-type settings. A choice may be stored while its override flag is off; it is kept and
    /// validated, but Effective ignores it. Null choices are left out of the JSON.
    /// </summary>
    [DataContract]
    public sealed class PortableTypeChoices
    {
        [DataMember(Name="identity", Order=1)] public PortableTypeIdentity Identity;
        [DataMember(Name="overridePlan", Order=2)] public bool PlanOverride;
        [DataMember(Name="plan", Order=3, EmitDefaultValue=false)] public PortableViewChoice Plan;
        [DataMember(Name="overrideElevation", Order=4)] public bool ElevationOverride;
        [DataMember(Name="elevation", Order=5, EmitDefaultValue=false)] public PortableViewChoice Elevation;
        [DataMember(Name="overrideSection", Order=6)] public bool SectionOverride;
        [DataMember(Name="section", Order=7, EmitDefaultValue=false)] public PortableViewChoice Section;
    }

    [DataContract]
    public sealed class PortableProjectSettings
    {
        public const int CurrentSchemaVersion = 3;
        public const string TypeMarkParameterKey = "builtin:-1001405";
        public const double DefaultCropOffsetMm = 750.0;

        /// <summary>
        /// Field initializers apply only to objects built in code. Deserialized objects get their
        /// values from the JSON or from the OnDeserializing hook below.
        /// </summary>
        [DataMember(Name="schemaVersion", Order=1)] public int SchemaVersion = CurrentSchemaVersion;
        [DataMember(Name="toolVersion", Order=2)] public string ToolVersion = "0.03.3";
        [DataMember(Name="existingOwnedView", Order=3)] public string ExistingOwnedView = "reuse";
        [DataMember(Name="defaultPlan", Order=4)] public PortableViewChoice DefaultPlan =
            new PortableViewChoice { Enabled = true, NameParameter = TypeMarkParameterKey, NameSuffix = "PL" };
        [DataMember(Name="defaultElevation", Order=5)] public PortableViewChoice DefaultElevation =
            new PortableViewChoice { Enabled = true, NameParameter = TypeMarkParameterKey, NameSuffix = "EL" };
        [DataMember(Name="defaultSection", Order=6)] public PortableViewChoice DefaultSection =
            new PortableViewChoice { Enabled = true, NameParameter = TypeMarkParameterKey, NameSuffix = "SE" };
        [DataMember(Name="types", Order=7)] public List<PortableTypeChoices> Types = new List<PortableTypeChoices>();
        [DataMember(Name="elevationSide", Order=8)] public string ElevationSide = "Exterior";
        [DataMember(Name="planCropOffsetMm", Order=9)] public double PlanCropOffsetMm = DefaultCropOffsetMm;
        /// <summary>
        /// Validate accepts only values from 0 to 15.
        /// </summary>
        [DataMember(Name="scopes", Order=10)] public int Scopes = 15;
        [DataMember(Name="collectedTypeKeys", Order=11)] public List<string> CollectedTypeKeys =
            new List<string>();
        [DataMember(Name="selectedTypeKeys", Order=12)] public List<string> SelectedTypeKeys =
            new List<string>();
        [DataMember(Name="forAllViewType", Order=13)] public bool ForAllViewType;
        [DataMember(Name="forAllTemplate", Order=14)] public bool ForAllTemplate;
        [DataMember(Name="forAllNameParameter", Order=15)] public bool ForAllNameParameter;
        [DataMember(Name="forAllNameSuffix", Order=16)] public bool ForAllNameSuffix;

        /// <summary>
        /// DataContractJsonSerializer does not run field initializers, so these five fields would
        /// otherwise stay null or zero when missing from older JSON. Other missing fields, such as
        /// the default choices, stay null and make Validate throw.
        /// </summary>
        [OnDeserializing]
        private void Defaults(StreamingContext context)
        {
            ElevationSide = "Exterior";
            PlanCropOffsetMm = DefaultCropOffsetMm;
            Scopes = 15;
            CollectedTypeKeys = new List<string>();
            SelectedTypeKeys = new List<string>();
        }
    }

    public static class PortableSettingsCodec
    {
        /// <summary>
        /// Duplicate keys in the selection are collapsed, keeping the first. Missing entries are
        /// added, and all three override flags are cleared. Stored choices stay on the entries, so
        /// they can be re-enabled later.
        /// </summary>
        public static void UseGlobalChoices(PortableProjectSettings settings, IEnumerable<PortableTypeIdentity> selected)
        {
            foreach (PortableTypeIdentity identity in selected.GroupBy(item => item.Key)
                .Select(group => group.First()))
            {
                PortableTypeChoices entry = settings.Types.FirstOrDefault(item => item.Identity.Key == identity.Key);
                if (entry == null) { entry = new PortableTypeChoices { Identity = identity }; settings.Types.Add(entry); }
                entry.PlanOverride = entry.ElevationOverride = entry.SectionOverride = false;
            }
        }
        /// <summary>
        /// Only the three defaults are checked; per-type overrides do not count.
        /// </summary>
        public static bool HasRequestedViews(PortableProjectSettings settings)
        {
            return settings.DefaultPlan.Enabled || settings.DefaultElevation.Enabled || settings.DefaultSection.Enabled;
        }

        public static PortableProjectSettings MergeImport(PortableProjectSettings current, PortableProjectSettings imported)
        {
            // Imported and current types are isolated. Conflicting keys are replaced by
            // the imported entry; current types absent from the file remain untouched.
            PortableProjectSettings merged = Deserialize(Serialize(imported));
            HashSet<string> importedKeys = new HashSet<string>(merged.Types.Select(item => item.Identity.Key),
                StringComparer.Ordinal);
            merged.Types.AddRange(Deserialize(Serialize(current)).Types.Where(item =>
                !importedKeys.Contains(item.Identity.Key)));
            return merged;
        }

        public static string Serialize(PortableProjectSettings settings)
        {
            Validate(settings);
            return SerializeRaw(settings);
        }

        /// <summary>
        /// Strips the parameter and suffix from every default and per-type choice. It stamps
        /// version 2 / 0.03.0, a pair Deserialize recognizes and migrates. SerializeRaw is used
        /// because Validate would reject that version.
        /// </summary>
        internal static string SerializeLegacy(PortableProjectSettings settings)
        {
            PortableProjectSettings legacy = Deserialize(Serialize(settings));
            foreach (PortableViewChoice choice in Choices(legacy))
            { choice.NameParameter = null; choice.NameSuffix = null; }
            legacy.SchemaVersion = 2; legacy.ToolVersion = "0.03.0";
            return SerializeRaw(legacy);
        }

        /// <summary>
        /// Null per-type choices are skipped, so callers can change every returned choice without
        /// null checks.
        /// </summary>
        private static IEnumerable<PortableViewChoice> Choices(PortableProjectSettings value)
        {
            PortableViewChoice[] choices = { value.DefaultPlan, value.DefaultElevation, value.DefaultSection };
            return choices.Concat(value.Types.SelectMany(item =>
                new[] { item.Plan, item.Elevation, item.Section })).Where(item => item != null);
        }

        /// <summary>
        /// Changes and returns the legacy object, matching types by identity key. Example: a stored
        /// legacy record loads with default suffixes reset to PL/EL/SE by migration and null
        /// parameters. The archive then restores the saved parameter and suffix on each default.
        /// </summary>
        internal static PortableProjectSettings ReconcileNaming(PortableProjectSettings legacy,
            PortableProjectSettings archive)
        {
            if (archive == null) return legacy;
            CopyNaming(legacy.DefaultPlan, archive.DefaultPlan);
            CopyNaming(legacy.DefaultElevation, archive.DefaultElevation);
            CopyNaming(legacy.DefaultSection, archive.DefaultSection);
            foreach (PortableTypeChoices item in legacy.Types)
            {
                PortableTypeChoices old = archive.Types.FirstOrDefault(value => value.Identity.Key == item.Identity.Key);
                if (old == null) continue;
                CopyNaming(item.Plan, old.Plan); CopyNaming(item.Elevation, old.Elevation);
                CopyNaming(item.Section, old.Section);
            }
            return legacy;
        }

        /// <summary>
        /// Copies only when both choices exist, but it copies null values too. A blank name in the
        /// archive therefore clears the target.
        /// </summary>
        private static void CopyNaming(PortableViewChoice target, PortableViewChoice source)
        {
            if (target != null && source != null)
            { target.NameParameter = source.NameParameter; target.NameSuffix = source.NameSuffix; }
        }

        internal static PortableProjectSettings NamingArchive(PortableProjectSettings settings,
            PortableProjectSettings previous)
        {
            PortableProjectSettings archive = Deserialize(Serialize(settings));
            if (previous == null) return archive;
            // Keep previous rows missing from the current settings while current rows
            // stay authoritative and keys stay unique.
            foreach (PortableTypeChoices old in previous.Types)
            {
                PortableTypeChoices current = archive.Types.FirstOrDefault(
                    item => item.Identity.Key == old.Identity.Key);
                // Rows that exist only in the previous archive are appended as they are, so naming
                // for types removed from the settings is not lost.
                if (current == null) { archive.Types.Add(old); continue; }
                // An existing current choice is never replaced; old choices fill only empty slots.
                if (current.Plan == null) current.Plan = old.Plan;
                if (current.Elevation == null) current.Elevation = old.Elevation;
                if (current.Section == null) current.Section = old.Section;
            }
            return archive;
        }

        private static string SerializeRaw(PortableProjectSettings settings)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(PortableProjectSettings));
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, settings);
                // Writes UTF-8 without a byte-order mark, matching the encoding Deserialize reads.
                return new UTF8Encoding(false).GetString(stream.ToArray());
            }
        }

        public static PortableProjectSettings Deserialize(string json)
        {
            // The limit is measured in UTF-8 bytes, not characters, and is checked before parsing.
            if (string.IsNullOrWhiteSpace(json) || Encoding.UTF8.GetByteCount(json) > 1024 * 1024)
                throw new InvalidDataException("Settings JSON is empty or exceeds one megabyte.");
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(PortableProjectSettings));
            PortableProjectSettings value;
            try
            {
                // The throwing UTF-8 encoder rejects unpaired surrogates. That failure, and any
                // parse error, surfaces as InvalidDataException.
                using (MemoryStream stream = new MemoryStream(new UTF8Encoding(false, true).GetBytes(json)))
                    value = (PortableProjectSettings)serializer.ReadObject(stream);
            }
            catch (Exception exception)
            {
                throw new InvalidDataException("Settings JSON is invalid.", exception);
            }
            // Only these two exact version pairs are migrated; any other outdated pair fails
            // Validate. Migration overwrites the three default suffixes but leaves their
            // parameters as read.
            if (value != null && ((value.SchemaVersion == 1 && value.ToolVersion == "0.02.0") ||
                (value.SchemaVersion == 2 && value.ToolVersion == "0.03.0")))
            {
                value.SchemaVersion = PortableProjectSettings.CurrentSchemaVersion;
                value.ToolVersion = "0.03.3";
                if (value.DefaultPlan != null) value.DefaultPlan.NameSuffix = "PL";
                if (value.DefaultElevation != null) value.DefaultElevation.NameSuffix = "EL";
                if (value.DefaultSection != null) value.DefaultSection.NameSuffix = "SE";
            }
            // A JSON literal null deserializes to null and is rejected here.
            Validate(value);
            return value;
        }

        public static void ExportAtomic(string path, PortableProjectSettings settings)
        {
            string target = Path.GetFullPath(path);
            string directory = Path.GetDirectoryName(target);
            if (string.IsNullOrEmpty(directory)) throw new InvalidDataException("Invalid export location.");
            // The pending file is a unique sibling of the target, so the final move or replace
            // stays in one directory.
            Directory.CreateDirectory(directory); string pending = target + "." + Guid.NewGuid().ToString("N") + ".pending";
            try
            {
                File.WriteAllText(pending, Serialize(settings), new UTF8Encoding(false));
                // The target holds either its old content or the complete new file, never a
                // partial write. File.Replace is given no backup path.
                if (File.Exists(target)) File.Replace(pending, target, null); else File.Move(pending, target);
            }
            finally { if (File.Exists(pending)) File.Delete(pending); }
        }

        /// <summary>
        /// An override is used only when its flag is set and its choice exists; otherwise a clone
        /// of the default is used. Example: an unknown identity gets all three defaults with the
        /// flags false. The result is a new object, so changing it does not affect the settings.
        /// </summary>
        public static PortableTypeChoices Effective(PortableProjectSettings settings, PortableTypeIdentity identity)
        {
            PortableTypeChoices entry = settings.Types.FirstOrDefault(item => item.Identity != null && item.Identity.Key == identity.Key);
            return new PortableTypeChoices
            {
                Identity = identity,
                PlanOverride = entry != null && entry.PlanOverride,
                Plan = entry != null && entry.PlanOverride && entry.Plan != null ? entry.Plan.Clone() : settings.DefaultPlan.Clone(),
                ElevationOverride = entry != null && entry.ElevationOverride,
                Elevation = entry != null && entry.ElevationOverride && entry.Elevation != null ? entry.Elevation.Clone() : settings.DefaultElevation.Clone(),
                SectionOverride = entry != null && entry.SectionOverride,
                Section = entry != null && entry.SectionOverride && entry.Section != null ? entry.Section.Clone() : settings.DefaultSection.Clone()
            };
        }

        public static void Validate(PortableProjectSettings settings)
        {
            // The version must match exactly, which is why Deserialize migrates first.
            if (settings == null || settings.SchemaVersion != PortableProjectSettings.CurrentSchemaVersion ||
                settings.ToolVersion != "0.03.3")
                throw new InvalidDataException("Unsupported settings schema or tool version.");
            if (settings.ElevationSide != "Interior" && settings.ElevationSide != "Exterior" &&
                settings.ElevationSide != "Both")
                throw new InvalidDataException("Elevation side must be Interior, Exterior or Both.");
            if (double.IsNaN(settings.PlanCropOffsetMm) || double.IsInfinity(settings.PlanCropOffsetMm) ||
                settings.PlanCropOffsetMm < 0 || settings.PlanCropOffsetMm > 100000)
                throw new InvalidDataException("View crop offset must be between 0 and 100000 mm.");
            if (settings.Scopes < 0 || settings.Scopes > 15)
                throw new InvalidDataException("Unknown collection scope.");
            if (settings.ExistingOwnedView != "reuse" && settings.ExistingOwnedView != "skip")
                throw new InvalidDataException("Existing-view behavior must be reuse or skip.");
            // Null checks come before the list and choice checks below, which dereference these
            // fields.
            if (settings.DefaultPlan == null || settings.DefaultElevation == null || settings.DefaultSection == null || settings.Types == null ||
                settings.CollectedTypeKeys == null || settings.SelectedTypeKeys == null) throw new InvalidDataException("Settings fields are incomplete.");
            // Key lists hold at most 10000 non-blank entries of up to 1024 characters, unique by
            // ordinal comparison. Every selected key must also be a collected key.
            if (settings.CollectedTypeKeys.Count > 10000 || settings.SelectedTypeKeys.Count > 10000 ||
                settings.CollectedTypeKeys.Any(item => string.IsNullOrWhiteSpace(item) || item.Length > 1024) ||
                settings.SelectedTypeKeys.Any(item => string.IsNullOrWhiteSpace(item) || item.Length > 1024) ||
                settings.CollectedTypeKeys.Distinct(StringComparer.Ordinal).Count() != settings.CollectedTypeKeys.Count ||
                settings.SelectedTypeKeys.Distinct(StringComparer.Ordinal).Count() != settings.SelectedTypeKeys.Count ||
                settings.SelectedTypeKeys.Except(settings.CollectedTypeKeys, StringComparer.Ordinal).Any())
                throw new InvalidDataException("Collected type memory is invalid.");
            ValidateChoice(settings.DefaultPlan); ValidateChoice(settings.DefaultElevation); ValidateChoice(settings.DefaultSection);
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (PortableTypeChoices item in settings.Types)
            {
                // Identities must be unique by Key, and category, family and type must not be
                // blank.
                if (item == null || item.Identity == null || string.IsNullOrWhiteSpace(item.Identity.Category) || string.IsNullOrWhiteSpace(item.Identity.Family) ||
                    string.IsNullOrWhiteSpace(item.Identity.Type) || !keys.Add(item.Identity.Key)) throw new InvalidDataException("Type identities are incomplete or duplicated.");
                if ((item.PlanOverride && item.Plan == null) || (item.ElevationOverride && item.Elevation == null) || (item.SectionOverride && item.Section == null)) throw new InvalidDataException("Enabled per-type overrides are incomplete.");
                // Stored choices are validated even when their override is off.
                if (item.Plan != null) ValidateChoice(item.Plan); if (item.Elevation != null) ValidateChoice(item.Elevation); if (item.Section != null) ValidateChoice(item.Section);
            }
        }

        private static void ValidateChoice(PortableViewChoice choice)
        {
            // Length limits apply even to disabled choices.
            if ((choice.NameParameter ?? "").Length > 1024 || (choice.NameSuffix ?? "").Length > 128)
                throw new InvalidDataException("Naming parameter or suffix is too long.");
            if (!choice.Enabled) return;
            // An enabled choice must name both a view family and a view type, or neither.
            bool missingFamily = string.IsNullOrWhiteSpace(choice.ViewFamily), missingType = string.IsNullOrWhiteSpace(choice.ViewType);
            if (missingFamily != missingType || (choice.ViewFamily ?? "").Length > 128 || (choice.ViewType ?? "").Length > 256 ||
                (choice.Template ?? "").Length > 256) throw new InvalidDataException("An enabled view choice has invalid descriptors.");
        }
    }
}
