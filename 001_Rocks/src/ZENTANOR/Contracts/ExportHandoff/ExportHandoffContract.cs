/*
 * Defines the serialized handoff request that pairs one model reference with frozen settings JSON
 * and a list of sheets, each carrying planned PDF and DWG output paths. The request and model
 * constructors call Validate as their last step, so instances built in code have already passed
 * the schema, identity, version and sheet checks. Data-contract deserialization skips
 * constructors, so a deserialized instance has not passed them until Validate is called. The
 * derived counts read the sheet paths and treat blank paths as no output.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;

namespace ZENTANOR.Contracts.ExportHandoff
{
    [DataContract]
    public sealed class ExportHandoffRequest
    {
        public const int CurrentSchemaVersion = 1;

        public ExportHandoffRequest(int schemaVersion, string requestId, string revitMajorVersion, ExportModelReference model, string settingsJson, IEnumerable<ExportHandoffSheet> sheets, string combinedPdfPath)
        {
            this.SchemaVersion = schemaVersion;
            this.RequestId = requestId;
            this.RevitMajorVersion = revitMajorVersion;
            this.Model = model;
            this.SettingsJson = settingsJson;
            // The sequence is copied to an array once here, so later changes to the caller's
            // collection do not reach the request; null is kept so Validate can reject it.
            this.sheets = sheets == null ? null : sheets.ToArray();
            // A missing combined path becomes empty, which RequiresSingleTask and PdfFileCount
            // treat as no combined PDF.
            this.CombinedPdfPath = combinedPdfPath ?? String.Empty;
            Validate();
        }

        [DataMember(Order = 1)]
        public int SchemaVersion { get; private set; }
        [DataMember(Order = 2)]
        public string RequestId { get; private set; }
        [DataMember(Order = 3)]
        public string RevitMajorVersion { get; private set; }
        [DataMember(Order = 4)]
        public ExportModelReference Model { get; private set; }
        [DataMember(Order = 5)]
        public string SettingsJson { get; private set; }
        [DataMember(Order = 6)]
        public string CombinedPdfPath { get; private set; }
        /// <summary>
        /// The backing array, not the read-only wrapper, is the serialized member, and it is
        /// written under the name Sheets.
        /// </summary>
        [DataMember(Name = "Sheets", Order = 7)]
        private ExportHandoffSheet[] sheets;

        public ReadOnlyCollection<ExportHandoffSheet> Sheets { get { return Array.AsReadOnly(this.sheets); } }
        public int SheetCount { get { return this.sheets.Length; } }
        /// <summary>
        /// Counts distinct non-blank PDF targets across every sheet plus the combined file,
        /// ignoring case; for example sheet paths "A.pdf" and "a.pdf" with combined "All.pdf" give
        /// 2.
        /// </summary>
        public int PdfFileCount { get { return this.sheets.Select(s => s.PdfPath).Concat(new[] { CombinedPdfPath }).Where(p => !String.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).Count(); } }
        /// <summary>
        /// DWG paths are not deduplicated, so two sheets naming the same DWG count twice.
        /// </summary>
        public int DwgFileCount { get { return this.sheets.Count(s => !String.IsNullOrWhiteSpace(s.DwgPath)); } }
        public int TotalOutputCount { get { return PdfFileCount + DwgFileCount; } }
        public bool RequiresSingleTask { get { return !String.IsNullOrWhiteSpace(CombinedPdfPath); } }

        /// <summary>
        /// The first failing check throws ArgumentException: the schema must equal
        /// CurrentSchemaVersion, RequestId must parse as a non-empty GUID, RevitMajorVersion must
        /// be an integer from 2019 to 2026 inclusive, the model must be present and pass its own
        /// Validate, and SettingsJson must not be blank.
        /// </summary>
        public void Validate()
        {
            if (SchemaVersion != CurrentSchemaVersion) throw new ArgumentException("Unsupported export handoff schema.");
            Guid parsedRequest;
            if (!Guid.TryParse(RequestId, out parsedRequest) || parsedRequest == Guid.Empty) throw new ArgumentException("Invalid handoff request id.");
            int revitMajor;
            if (!Int32.TryParse(RevitMajorVersion, out revitMajor) || revitMajor < 2019 || revitMajor > 2026) throw new ArgumentException("Unsupported handoff Revit version.");
            if (Model == null) throw new ArgumentException("Model launch reference is required.");
            Model.Validate();
            if (String.IsNullOrWhiteSpace(SettingsJson)) throw new ArgumentException("Frozen settings are required.");
            // Sheets must be non-empty, with no null entry and no blank UniqueId, and ids must be
            // distinct under ordinal comparison, so ids differing only in case count as distinct.
            if (sheets == null || sheets.Length == 0 || sheets.Any(s => s == null || String.IsNullOrWhiteSpace(s.UniqueId)) || sheets.Select(s => s.UniqueId).Distinct(StringComparer.Ordinal).Count() != sheets.Length)
                throw new ArgumentException("Handoff must contain distinct approved sheet identities.");
        }
    }

    [DataContract]
    public sealed class ExportModelReference
    {
        public ExportModelReference(string kind, string networkPath, string cloudRegion, string cloudProjectGuid, string cloudModelGuid, string stableIdentity, string displayName)
        {
            Kind = kind;
            NetworkPath = networkPath ?? String.Empty;
            CloudRegion = cloudRegion ?? String.Empty;
            CloudProjectGuid = cloudProjectGuid ?? String.Empty;
            CloudModelGuid = cloudModelGuid ?? String.Empty;
            StableIdentity = stableIdentity;
            DisplayName = displayName ?? String.Empty;
            Validate();
        }
        [DataMember(Order = 1)] public string Kind { get; private set; }
        [DataMember(Order = 2)] public string NetworkPath { get; private set; }
        [DataMember(Order = 3)] public string CloudRegion { get; private set; }
        [DataMember(Order = 4)] public string CloudProjectGuid { get; private set; }
        [DataMember(Order = 5)] public string CloudModelGuid { get; private set; }
        [DataMember(Order = 6)] public string StableIdentity { get; private set; }
        [DataMember(Order = 7)] public string DisplayName { get; private set; }
        /// <summary>
        /// StableIdentity is required for every kind; Kind is matched case-sensitively,
        /// "NetworkFile" needs only a non-blank NetworkPath and returns before the cloud fields are
        /// read, and any other value except "AccCloudModel", including null, throws.
        /// </summary>
        public void Validate()
        {
            if (String.IsNullOrWhiteSpace(StableIdentity)) throw new ArgumentException("Model identity is required.");
            if (Kind == "NetworkFile")
            {
                if (String.IsNullOrWhiteSpace(NetworkPath)) throw new ArgumentException("Save the model before handing off work.");
                return;
            }
            if (Kind != "AccCloudModel") throw new ArgumentException("Unsupported model launch reference kind.");
            Guid projectGuid, modelGuid;
            // A cloud reference needs both GUIDs to parse and be non-empty, plus a non-blank
            // region; NetworkPath is not consulted.
            if (!Guid.TryParse(CloudProjectGuid, out projectGuid) || projectGuid == Guid.Empty || !Guid.TryParse(CloudModelGuid, out modelGuid) || modelGuid == Guid.Empty || String.IsNullOrWhiteSpace(CloudRegion))
                throw new ArgumentException("Cloud region, project GUID and model GUID are required.");
        }
    }

    [DataContract]
    public sealed class ExportHandoffSheet
    {
        /// <summary>
        /// Nothing is validated here; null output paths become empty so the request's counts treat
        /// them as no file.
        /// </summary>
        public ExportHandoffSheet(string uniqueId, string number, string name, string baseName, string pdfPath, string dwgPath)
        { UniqueId = uniqueId; SheetNumber = number; SheetName = name; PlannedBaseName = baseName; PdfPath = pdfPath ?? String.Empty; DwgPath = dwgPath ?? String.Empty; }
        [DataMember(Order = 1)] public string UniqueId { get; private set; }
        [DataMember(Order = 2)] public string SheetNumber { get; private set; }
        [DataMember(Order = 3)] public string SheetName { get; private set; }
        [DataMember(Order = 4)] public string PlannedBaseName { get; private set; }
        [DataMember(Order = 5)] public string PdfPath { get; private set; }
        [DataMember(Order = 6)] public string DwgPath { get; private set; }
    }
}
