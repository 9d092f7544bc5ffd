/*
 * Defines the JSON data contract for the tool's project settings: default plan, elevation and
 * section view choices, per-type choices that may replace them, collection scopes and remembered
 * type keys. PortableSettingsCodec serializes, validates, migrates and merges these objects. Field
 * initializers supply defaults for objects built in code, while an OnDeserializing hook restores
 * some of them for objects read from JSON.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    /// <summary>
    /// Per-type view choices keyed by Identity; each Override flag says whether its matching choice
    /// replaces the project default in PortableSettingsCodec.Effective, and Validate requires a
    /// non-null choice wherever a flag is set.
    /// </summary>
    [DataContract] public sealed class PortableTypeChoices
    {
        [DataMember(Name = "identity", Order = 1)] public PortableTypeIdentity Identity;
        [DataMember(Name = "overridePlan", Order = 2)] public bool PlanOverride;
        /// <summary>
        /// EmitDefaultValue = false leaves a null choice out of the JSON entirely instead of
        /// writing null.
        /// </summary>
        [DataMember(Name = "plan", Order = 3, EmitDefaultValue = false)] public PortableViewChoice Plan;
        [DataMember(Name = "overrideElevation", Order = 4)] public bool ElevationOverride;
        [DataMember(Name = "elevation", Order = 5, EmitDefaultValue = false)] public PortableViewChoice Elevation;
        [DataMember(Name = "overrideSection", Order = 6)] public bool SectionOverride;
        [DataMember(Name = "section", Order = 7, EmitDefaultValue = false)] public PortableViewChoice Section;
    }
    [DataContract] public sealed class PortableProjectSettings
    {
        /// <summary>
        /// Validate accepts only this schema version paired with tool version "0.03.3"; Deserialize
        /// upgrades the two known older pairs to it.
        /// </summary>
        public const int CurrentSchemaVersion = 3;
        public const string TypeMarkParameterKey = "builtin:-1001405";
        public const double DefaultCropOffsetMm = 750;
        [DataMember(Name = "schemaVersion", Order = 1)] public int SchemaVersion = 3;
        [DataMember(Name = "toolVersion", Order = 2)] public string ToolVersion = "0.03.3";
        [DataMember(Name = "existingOwnedView", Order = 3)] public string ExistingOwnedView = "reuse";
        [DataMember(Name = "defaultPlan", Order = 4)] public PortableViewChoice DefaultPlan = new PortableViewChoice { Enabled = true, NameParameter = TypeMarkParameterKey, NameSuffix = "PL" };
        [DataMember(Name = "defaultElevation", Order = 5)] public PortableViewChoice DefaultElevation = new PortableViewChoice { Enabled = true, NameParameter = TypeMarkParameterKey, NameSuffix = "EL" };
        [DataMember(Name = "defaultSection", Order = 6)] public PortableViewChoice DefaultSection = new PortableViewChoice { Enabled = true, NameParameter = TypeMarkParameterKey, NameSuffix = "SE" };
        [DataMember(Name = "types", Order = 7)] public List<PortableTypeChoices> Types = new List<PortableTypeChoices>();
        [DataMember(Name = "elevationSide", Order = 8)] public string ElevationSide = "Exterior";
        [DataMember(Name = "planCropOffsetMm", Order = 9)] public double PlanCropOffsetMm = DefaultCropOffsetMm;
        /// <summary>
        /// Validate accepts any value from 0 up to this default, 0x000F.
        /// </summary>
        [DataMember(Name = "scopes", Order = 10)] public int Scopes = 0x000F;
        [DataMember(Name = "collectedTypeKeys", Order = 11)] public List<string> CollectedTypeKeys = new List<string>();
        [DataMember(Name = "selectedTypeKeys", Order = 12)] public List<string> SelectedTypeKeys = new List<string>();
        [DataMember(Name = "forAllViewType", Order = 13)] public bool ForAllViewType;
        [DataMember(Name = "forAllTemplate", Order = 14)] public bool ForAllTemplate;
        [DataMember(Name = "forAllNameParameter", Order = 15)] public bool ForAllNameParameter;
        [DataMember(Name = "forAllNameSuffix", Order = 16)] public bool ForAllNameSuffix;

        /// <summary>
        /// DataContractJsonSerializer does not run field initializers, so members missing from
        /// older JSON would stay null or zero; this hook resets these five before stored values are
        /// read. Other members, such as the three default choices, are not reset, so a file lacking
        /// them fails Validate.
        /// </summary>
        [OnDeserializing]
        private void Defaults(StreamingContext context)
        {
            ElevationSide = "Exterior";
            PlanCropOffsetMm = DefaultCropOffsetMm;
            Scopes = 0x000F;
            CollectedTypeKeys = new List<string>();
            SelectedTypeKeys = new List<string>();
        }
    }
}
