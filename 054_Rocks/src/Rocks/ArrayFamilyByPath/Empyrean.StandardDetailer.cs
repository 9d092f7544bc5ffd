/*
 * Loads and saves the exporter's session settings for a Revit document, converts them to and from
 * versioned JSON, and provides helpers for reading, filtering and range-selecting sheets. Load
 * checks its sources in priority order: settings stored in the project, then the profile file
 * registered for the document, then a local draft (which can point to a profile of its own), and
 * finally built-in defaults. SaveAuthoritative writes the project, the active profile and the
 * local draft one after another and records each outcome in a result object. Every store is keyed
 * by the string from GetDocumentKey, so the same document always finds its own registration and
 * draft.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    internal static class SmartExporterSessionSettings
    {
        /// <summary>
        /// Each branch that reads from a store returns projectState.Clone() or
        /// recoveryState.Clone(), not the instance it loaded. When no store yields a state, a fresh
        /// default state is returned.
        /// </summary>
        public static SmartExporterSessionState Load(Document document)
        {
            string documentKey = GetDocumentKey(document);
            SmartExporterSessionState projectState;
            if (SmartExporterProjectSettingsStore.TryLoad(document, out projectState))
            {
                // A project state can name a profile path. Registering it here gives a later
                // SaveAuthoritative a fingerprint to compare against when it writes that profile.
                TrackProjectProfile(documentKey, projectState);
                return projectState.Clone();
            }
            SmartExporterActiveProfileRegistration activeRegistration;
            if (SmartExporterActiveProfileStore.TryGet(documentKey, out activeRegistration) &&
                SmartExporterProfileStore.TryLoad(activeRegistration.Path, out projectState))
            {
                // Profile files are written without ActiveProfilePath (SerializeProfileState
                // passes false), so the path has to be restored from the registration.
                projectState.ActiveProfilePath = activeRegistration.Path;
                return projectState.Clone();
            }
            SmartExporterSessionState recoveryState;
            if (SmartExporterLocalDraftStore.TryLoad(documentKey, out recoveryState))
            {
                // A draft that names a loadable profile is replaced by that profile's contents,
                // and the profile is re-registered for this document. A draft whose profile path
                // is blank or does not load is returned as it is.
                if (!string.IsNullOrWhiteSpace(recoveryState.ActiveProfilePath) &&
                    SmartExporterProfileStore.TryLoad(recoveryState.ActiveProfilePath, out projectState))
                {
                    projectState.ActiveProfilePath = recoveryState.ActiveProfilePath;
                    SmartExporterActiveProfileStore.EnsureTracked(documentKey, recoveryState.ActiveProfilePath);
                    return projectState.Clone();
                }
                return recoveryState.Clone();
            }
            return CreateDefaults();
        }

        /// <summary>
        /// These values are used only when no project setting, profile or draft can be loaded. The
        /// naming template is a literal placeholder pattern and is not expanded here.
        /// </summary>
        public static SmartExporterSessionState CreateDefaults()
        {
            return new SmartExporterSessionState
            {
                OutputFolder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                NamingTemplate = "{ProjectNumber}_{SheetNumber}_{SheetName}",
                ExportPdf = true,
                ExportDwg = true,
                KeepDwgPcpFiles = false,
                UseFormatSubfolders = false,
                PdfOutputMode = SmartExporterPdfOutputMode.SeparateFiles,
                CombinedPdfFileName = string.Empty,
                OverwritePolicy = SmartExporterOverwritePolicy.SkipExisting
            };
        }

        /// <summary>
        /// The three targets are independent: a failed project save does not stop the profile or
        /// the draft from being written. Callers read the returned flags to see which ones
        /// succeeded. Only a null argument throws.
        /// </summary>
        public static SmartExporterSettingsSaveResult SaveAuthoritative(Document document, SmartExporterSessionState state)
        {
            if (document == null) throw new ArgumentNullException("document");
            if (state == null) throw new ArgumentNullException("state");
            var result = new SmartExporterSettingsSaveResult();
            try
            {
                // An exception from the project store is caught and kept in ProjectError, so the
                // profile and draft writes below still run.
                SmartExporterProjectSettingsStore.Save(document, state);
                result.ProjectSaved = true;
            }
            catch (Exception ex)
            {
                result.ProjectError = ex;
            }
            string documentKey = GetDocumentKey(document);
            UpdateActiveProfile(documentKey, state, result);
            // The draft is written on every call, even when both earlier writes failed, so local
            // recovery data keeps up with the latest state.
            result.RecoverySaved = SmartExporterLocalDraftStore.TrySave(documentKey, state);
            return result;
        }

        /// <summary>
        /// Returns false without touching the draft store when the key is blank or the state is
        /// null.
        /// </summary>
        public static bool SaveRecovery(string documentKey, SmartExporterSessionState state)
        {
            if (string.IsNullOrWhiteSpace(documentKey) || state == null) return false;
            return SmartExporterLocalDraftStore.TrySave(documentKey, state);
        }

        private static void TrackProjectProfile(string documentKey, SmartExporterSessionState state)
        {
            if (state == null || string.IsNullOrWhiteSpace(state.ActiveProfilePath)) return;
            SmartExporterActiveProfileStore.EnsureTracked(documentKey, state.ActiveProfilePath);
        }

        /// <summary>
        /// Does nothing, and leaves ProfileUpdateAttempted false, when the state names no profile
        /// path.
        /// </summary>
        private static void UpdateActiveProfile(string documentKey, SmartExporterSessionState state, SmartExporterSettingsSaveResult result)
        {
            if (state == null || string.IsNullOrWhiteSpace(state.ActiveProfilePath)) return;
            result.ProfileUpdateAttempted = true;
            SmartExporterActiveProfileRegistration registration;
            // The registration is refreshed when none exists or when it points to a different
            // path. Paths are compared without regard to case, so "P.json" and "p.json" count as
            // the same.
            if (!SmartExporterActiveProfileStore.TryGet(documentKey, out registration) ||
                !string.Equals(registration.Path, state.ActiveProfilePath, StringComparison.OrdinalIgnoreCase))
            {
                bool migrationTracked = SmartExporterActiveProfileStore.EnsureTracked(documentKey, state.ActiveProfilePath);
                // The registration is read again after tracking because the fingerprint used below
                // has to come from the store.
                if (!migrationTracked || !SmartExporterActiveProfileStore.TryGet(documentKey, out registration))
                {
                    result.ProfileError = new InvalidOperationException("The active supplemental profile could not be tracked.");
                    return;
                }
            }
            string newFingerprint;
            bool conflict;
            Exception error;
            // The stored fingerprint is passed as the expected value. If the file no longer
            // matches it, the store reports a conflict through the out flags instead of this
            // method throwing.
            result.ProfileSaved = SmartExporterProfileStore.TrySaveActive(registration.Path, state,
                registration.Fingerprint, out newFingerprint, out conflict, out error);
            result.ProfileConflict = conflict;
            result.ProfileError = error;
            // After a successful write, the new fingerprint is stored so the next save compares
            // against it. If that fails, ProfileError is set even though ProfileSaved stays true.
            if (result.ProfileSaved && !SmartExporterActiveProfileStore.TrySet(
                documentKey, registration.Path, newFingerprint))
            {
                result.ProfileError = new IOException(
                    "The active profile was saved, but its conflict fingerprint could not be updated.");
            }
        }

        /// <summary>
        /// A saved document with path D:\Model.rvt gives "PATH|D:\Model.rvt". A document with a
        /// blank PathName and title "Project1" gives "SESSION|Project1|" followed by its hash code,
        /// which ties the key to that object instance rather than to a file.
        /// </summary>
        internal static string GetDocumentKey(Document document)
        {
            if (document == null) return "<no-document>";
            string path = document.PathName;
            return !string.IsNullOrWhiteSpace(path)
                ? "PATH|" + path
                : "SESSION|" + document.Title + "|" + document.GetHashCode();
        }
    }

    /// <summary>
    /// Holds the outcome of SaveAuthoritative, one field per target. A false flag with a null error
    /// means the write was not attempted or reported failure without an exception.
    /// </summary>
    internal sealed class SmartExporterSettingsSaveResult
    {
        public bool ProjectSaved { get; set; }
        public bool RecoverySaved { get; set; }
        /// <summary>
        /// Set only when the project store threw. ProjectSaved is then false.
        /// </summary>
        public Exception ProjectError { get; set; }
        /// <summary>
        /// True only when the state carried a non-blank ActiveProfilePath. The profile fields below
        /// mean nothing while this is false.
        /// </summary>
        public bool ProfileUpdateAttempted { get; set; }
        public bool ProfileSaved { get; set; }
        /// <summary>
        /// Comes straight from the profile store's conflict check against the registered
        /// fingerprint.
        /// </summary>
        public bool ProfileConflict { get; set; }
        /// <summary>
        /// Can be set while ProfileSaved is true, when the profile was written but its new
        /// fingerprint could not be recorded.
        /// </summary>
        public Exception ProfileError { get; set; }
    }

    /// <summary>
    /// Both serialize methods write the same record type and differ only in which fields they fill.
    /// DeserializeState reads either form back into a full session state.
    /// </summary>
    internal static class SmartExporterSettingsCodec
    {
        /// <summary>
        /// Written into every record. DeserializeState accepts versions 1 through this value.
        /// </summary>
        internal const int CurrentSettingsVersion = 2;

        /// <summary>
        /// Project storage keeps everything, including sheet selection, search, filter, column and
        /// sort input, and the active profile reference.
        /// </summary>
        public static string SerializeProjectState(SmartExporterSessionState state)
        {
            return SerializeRecord(SettingsRecord.FromState(state, true, true));
        }

        /// <summary>
        /// Profile files leave out the unfinished input and the profile reference. Those members
        /// become null and are therefore not written.
        /// </summary>
        public static string SerializeProfileState(SmartExporterSessionState state)
        {
            return SerializeRecord(SettingsRecord.FromState(state, false, false));
        }

        /// <summary>
        /// A null json string throws from Encoding.GetBytes before parsing. Malformed JSON throws
        /// from ReadObject.
        /// </summary>
        public static SmartExporterSessionState DeserializeState(string json)
        {
            var serializer = new DataContractJsonSerializer(typeof(SettingsRecord));
            using (var readStream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                var settings = serializer.ReadObject(readStream) as SettingsRecord;
                // A record without SettingsVersion reads as 0 and is rejected like any version
                // above CurrentSettingsVersion.
                if (settings == null || settings.SettingsVersion < 1 ||
                    settings.SettingsVersion > CurrentSettingsVersion)
                    throw new SerializationException("Unsupported BRIVOTO Exporter settings version.");
                return settings.ToState();
            }
        }

        /// <summary>
        /// The serializer writes UTF-8 bytes to the stream, which are turned back into a string
        /// with the same encoding.
        /// </summary>
        private static string SerializeRecord(SettingsRecord record)
        {
            var serializer = new DataContractJsonSerializer(typeof(SettingsRecord));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, record);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// JSON shape shared by project and profile storage. Members marked EmitDefaultValue =
        /// false are left out of the output when they are null or false, so profile JSON carries
        /// none of the excluded fields.
        /// </summary>
        [DataContract]
        private sealed class SettingsRecord
        {
            [DataMember(Order = 1)] public int SettingsVersion { get; set; }
            [DataMember(Order = 2)] public string OutputFolder { get; set; }
            [DataMember(Order = 3)] public string NamingTemplate { get; set; }
            [DataMember(Order = 4)] public bool ExportPdf { get; set; }
            [DataMember(Order = 5)] public bool ExportDwg { get; set; }
            [DataMember(Order = 6)] public string PdfPresetName { get; set; }
            [DataMember(Order = 7)] public string DwgPresetName { get; set; }
            [DataMember(Order = 8)] public string OverwritePolicy { get; set; }
            [DataMember(Order = 10, EmitDefaultValue = false)] public PdfSetupRecord PdfSetup { get; set; }
            [DataMember(Order = 11, EmitDefaultValue = false)] public string SheetSetName { get; set; }
            [DataMember(Order = 12, EmitDefaultValue = false)] public bool UseFormatSubfolders { get; set; }
            [DataMember(Order = 13, EmitDefaultValue = false)] public string PdfOutputMode { get; set; }
            [DataMember(Order = 14, EmitDefaultValue = false)] public string CombinedPdfFileName { get; set; }
            [DataMember(Order = 15, EmitDefaultValue = false)] public string[] SelectedSheetUniqueIds { get; set; }
            [DataMember(Order = 16, EmitDefaultValue = false)] public string SearchText { get; set; }
            [DataMember(Order = 17, EmitDefaultValue = false)] public string ActiveProfilePath { get; set; }
            [DataMember(Order = 18, EmitDefaultValue = false)] public bool KeepDwgPcpFiles { get; set; }
            [DataMember(Order = 19, EmitDefaultValue = false)] public string SheetFilterParameter { get; set; }
            [DataMember(Order = 20, EmitDefaultValue = false)] public string SheetFilterOperator { get; set; }
            [DataMember(Order = 21, EmitDefaultValue = false)] public string SheetFilterValue { get; set; }
            [DataMember(Order = 22, EmitDefaultValue = false)] public string[] VisibleSheetParameterColumns { get; set; }
            [DataMember(Order = 23, EmitDefaultValue = false)] public string SheetSortColumn { get; set; }
            [DataMember(Order = 24, EmitDefaultValue = false)] public bool SheetSortAscending { get; set; }

            /// <summary>
            /// Null strings among the always-persisted fields become empty strings. Excluded fields
            /// become null so they drop out of the JSON. For example, with includeUnfinishedInput
            /// false and SearchText "abc", SearchText becomes null and is not written.
            /// </summary>
            public static SettingsRecord FromState(SmartExporterSessionState state, bool includeUnfinishedInput,
                bool includeActiveProfileReference)
            {
                if (state == null) throw new ArgumentNullException("state");
                // When included, a null sheet-id list is written as an empty array. A null column
                // list stays null, however, and is omitted.
                return new SettingsRecord
                {
                    SettingsVersion = CurrentSettingsVersion,
                    OutputFolder = state.OutputFolder ?? string.Empty,
                    NamingTemplate = state.NamingTemplate ?? string.Empty,
                    ExportPdf = state.ExportPdf,
                    ExportDwg = state.ExportDwg,
                    PdfPresetName = state.PdfPresetName ?? string.Empty,
                    DwgPresetName = state.DwgPresetName ?? string.Empty,
                    KeepDwgPcpFiles = state.KeepDwgPcpFiles,
                    OverwritePolicy = state.OverwritePolicy.ToString(),
                    PdfSetup = PdfSetupRecord.FromModel(state.PdfSetup),
                    SheetSetName = state.SheetSetName ?? string.Empty,
                    UseFormatSubfolders = state.UseFormatSubfolders,
                    PdfOutputMode = state.PdfOutputMode.ToString(),
                    CombinedPdfFileName = state.CombinedPdfFileName ?? string.Empty,
                    SelectedSheetUniqueIds = includeUnfinishedInput
                        ? (state.SelectedSheetUniqueIds == null
                            ? new string[0] : state.SelectedSheetUniqueIds.ToArray()) : null,
                    SearchText = includeUnfinishedInput ? (state.SearchText ?? string.Empty) : null,
                    SheetFilterParameter = includeUnfinishedInput
                        ? (state.SheetFilterParameter ?? string.Empty) : null,
                    SheetFilterOperator = includeUnfinishedInput
                        ? (state.SheetFilterOperator ?? string.Empty) : null,
                    SheetFilterValue = includeUnfinishedInput
                        ? (state.SheetFilterValue ?? string.Empty) : null,
                    VisibleSheetParameterColumns = includeUnfinishedInput
                        && state.VisibleSheetParameterColumns != null
                        ? state.VisibleSheetParameterColumns.ToArray() : null,
                    SheetSortColumn = includeUnfinishedInput ? (state.SheetSortColumn ?? string.Empty) : null,
                    SheetSortAscending = includeUnfinishedInput && state.SheetSortAscending,
                    ActiveProfilePath = includeActiveProfileReference ? (state.ActiveProfilePath ?? string.Empty) : null
                };
            }

            /// <summary>
            /// Fields missing from the JSON arrive as null or false. Unfinished-input fields and
            /// ActiveProfilePath are turned into empty strings and both lists into empty lists.
            /// OutputFolder, NamingTemplate and the preset names can stay null.
            /// </summary>
            public SmartExporterSessionState ToState()
            {
                SmartExporterOverwritePolicy overwrite;
                // Matching ignores case. A missing or unrecognized name falls back to
                // SkipExisting, and the PDF mode below falls back to SeparateFiles, so old or
                // edited files still load.
                if (!Enum.TryParse(OverwritePolicy, true, out overwrite)) overwrite = SmartExporterOverwritePolicy.SkipExisting;
                SmartExporterPdfOutputMode outputMode;
                if (!Enum.TryParse(PdfOutputMode, true, out outputMode)) outputMode = SmartExporterPdfOutputMode.SeparateFiles;
                return new SmartExporterSessionState
                {
                    OutputFolder = OutputFolder,
                    NamingTemplate = NamingTemplate,
                    ExportPdf = ExportPdf,
                    ExportDwg = ExportDwg,
                    PdfPresetName = PdfPresetName,
                    DwgPresetName = DwgPresetName,
                    KeepDwgPcpFiles = KeepDwgPcpFiles,
                    OverwritePolicy = overwrite,
                    PdfSetup = PdfSetup == null ? null : PdfSetup.ToModel(),
                    SheetSetName = SheetSetName,
                    UseFormatSubfolders = UseFormatSubfolders,
                    PdfOutputMode = outputMode,
                    CombinedPdfFileName = CombinedPdfFileName,
                    SelectedSheetUniqueIds = SelectedSheetUniqueIds == null
                        ? new List<string>() : new List<string>(SelectedSheetUniqueIds),
                    SearchText = SearchText ?? string.Empty,
                    SheetFilterParameter = SheetFilterParameter ?? string.Empty,
                    SheetFilterOperator = SheetFilterOperator ?? string.Empty,
                    SheetFilterValue = SheetFilterValue ?? string.Empty,
                    VisibleSheetParameterColumns = VisibleSheetParameterColumns == null
                        ? new List<string>() : new List<string>(VisibleSheetParameterColumns),
                    SheetSortColumn = SheetSortColumn ?? string.Empty,
                    SheetSortAscending = SheetSortAscending,
                    ActiveProfilePath = ActiveProfilePath ?? string.Empty
                };
            }
        }

        /// <summary>
        /// Mirrors the PDF setup model field by field. Every member is always written, so a present
        /// PdfSetup object round-trips completely.
        /// </summary>
        [DataContract]
        private sealed class PdfSetupRecord
        {
            [DataMember(Order = 1)] public bool Enabled { get; set; }
            [DataMember(Order = 2)] public string BasePresetName { get; set; }
            [DataMember(Order = 3)] public string ColorDepth { get; set; }
            [DataMember(Order = 4)] public string PageOrientation { get; set; }
            [DataMember(Order = 5)] public string PaperPlacement { get; set; }
            [DataMember(Order = 6)] public string PaperFormat { get; set; }
            [DataMember(Order = 7)] public string PaperSizeName { get; set; }
            [DataMember(Order = 8)] public string ZoomType { get; set; }
            [DataMember(Order = 9)] public int ZoomPercentage { get; set; }
            [DataMember(Order = 10)] public string RasterQuality { get; set; }
            [DataMember(Order = 11)] public string ExportQuality { get; set; }
            [DataMember(Order = 12)] public bool AlwaysUseRaster { get; set; }
            [DataMember(Order = 13)] public bool HideCropBoundaries { get; set; }
            [DataMember(Order = 14)] public bool HideScopeBoxes { get; set; }
            [DataMember(Order = 15)] public bool HideUnreferencedViewTags { get; set; }
            [DataMember(Order = 16)] public bool ReplaceHalftoneWithThinLines { get; set; }
            [DataMember(Order = 17)] public bool MaskCoincidentLines { get; set; }
            [DataMember(Order = 18)] public bool ViewLinksInBlue { get; set; }
            [DataMember(Order = 19)] public bool HideReferencePlanes { get; set; }
            [DataMember(Order = 20)] public bool StopOnError { get; set; }

            /// <summary>
            /// A null model gives a null record, which the parent omits. ToState then maps the
            /// missing record back to a null PdfSetup.
            /// </summary>
            public static PdfSetupRecord FromModel(SmartExporterPdfSetup model)
            {
                if (model == null) return null;
                return new PdfSetupRecord
                {
                    Enabled = model.Enabled,
                    BasePresetName = model.BasePresetName,
                    ColorDepth = model.ColorDepth,
                    PageOrientation = model.PageOrientation,
                    PaperPlacement = model.PaperPlacement,
                    PaperFormat = model.PaperFormat,
                    PaperSizeName = model.PaperSizeName,
                    ZoomType = model.ZoomType,
                    ZoomPercentage = model.ZoomPercentage,
                    RasterQuality = model.RasterQuality,
                    ExportQuality = model.ExportQuality,
                    AlwaysUseRaster = model.AlwaysUseRaster,
                    HideCropBoundaries = model.HideCropBoundaries,
                    HideScopeBoxes = model.HideScopeBoxes,
                    HideReferencePlanes = model.HideReferencePlanes,
                    HideUnreferencedViewTags = model.HideUnreferencedViewTags,
                    ReplaceHalftoneWithThinLines = model.ReplaceHalftoneWithThinLines,
                    MaskCoincidentLines = model.MaskCoincidentLines,
                    ViewLinksInBlue = model.ViewLinksInBlue,
                    StopOnError = model.StopOnError
                };
            }

            public SmartExporterPdfSetup ToModel()
            {
                return new SmartExporterPdfSetup
                {
                    Enabled = Enabled,
                    BasePresetName = BasePresetName,
                    ColorDepth = ColorDepth,
                    PageOrientation = PageOrientation,
                    PaperPlacement = PaperPlacement,
                    PaperFormat = PaperFormat,
                    PaperSizeName = PaperSizeName,
                    ZoomType = ZoomType,
                    ZoomPercentage = ZoomPercentage,
                    RasterQuality = RasterQuality,
                    ExportQuality = ExportQuality,
                    AlwaysUseRaster = AlwaysUseRaster,
                    HideCropBoundaries = HideCropBoundaries,
                    HideScopeBoxes = HideScopeBoxes,
                    HideReferencePlanes = HideReferencePlanes,
                    HideUnreferencedViewTags = HideUnreferencedViewTags,
                    ReplaceHalftoneWithThinLines = ReplaceHalftoneWithThinLines,
                    MaskCoincidentLines = MaskCoincidentLines,
                    ViewLinksInBlue = ViewLinksInBlue,
                    StopOnError = StopOnError
                };
            }
        }
    }

    /// <summary>
    /// Turns a sheet's parameters into a name-to-text map and tests those texts against the sheet
    /// filter conditions.
    /// </summary>
    internal static class SmartExporterSheetParameterService
    {
        /// <summary>
        /// Names are trimmed and compared without regard to case under the current culture. When
        /// names repeat, a later value replaces an earlier one only if the earlier one is empty.
        /// For example, "Drawn By"="" then "drawn by"="AB" then "Drawn By"="CD" leaves "AB". A
        /// parameter that throws while being read is skipped.
        /// </summary>
        internal static IDictionary<string, string> ReadValues(ViewSheet sheet)
        {
            var values = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
            if (sheet == null) return values;
            foreach (Parameter parameter in sheet.Parameters)
            {
                try
                {
                    string name = parameter == null || parameter.Definition == null
                        ? string.Empty : parameter.Definition.Name;
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    name = name.Trim();
                    string value = ReadValue(parameter);
                    string existing;
                    if (!values.TryGetValue(name, out existing) || string.IsNullOrEmpty(existing))
                        values[name] = value;
                }
                catch
                {
                }
            }
            // These two entries always exist and override any parameter of the same name, so
            // filtering on them works on every sheet.
            values["Sheet Number"] = sheet.SheetNumber ?? string.Empty;
            values["Sheet Name"] = sheet.Name ?? string.Empty;
            return values;
        }

        /// <summary>
        /// Null actual or expected values count as empty. Condition names are matched ignoring
        /// case, and any unrecognized or null condition acts as "contains". With an empty expected
        /// value, "contains" and "Starts with" return true and "Does not contain" returns false.
        /// </summary>
        internal static bool Matches(string actual, string condition, string expected)
        {
            actual = actual ?? string.Empty;
            expected = expected ?? string.Empty;
            if (string.Equals(condition, "Is empty", StringComparison.OrdinalIgnoreCase))
                return string.IsNullOrWhiteSpace(actual);
            if (string.Equals(condition, "Is not empty", StringComparison.OrdinalIgnoreCase))
                return !string.IsNullOrWhiteSpace(actual);
            if (string.Equals(condition, "Equals", StringComparison.OrdinalIgnoreCase))
                return string.Equals(actual, expected, StringComparison.CurrentCultureIgnoreCase);
            if (string.Equals(condition, "Does not equal", StringComparison.OrdinalIgnoreCase))
                return !string.Equals(actual, expected, StringComparison.CurrentCultureIgnoreCase);
            if (string.Equals(condition, "Starts with", StringComparison.OrdinalIgnoreCase))
                return actual.StartsWith(expected, StringComparison.CurrentCultureIgnoreCase);
            if (string.Equals(condition, "Ends with", StringComparison.OrdinalIgnoreCase))
                return actual.EndsWith(expected, StringComparison.CurrentCultureIgnoreCase);
            if (string.Equals(condition, "Does not contain", StringComparison.OrdinalIgnoreCase))
                return actual.IndexOf(expected, StringComparison.CurrentCultureIgnoreCase) < 0;
            return actual.IndexOf(expected, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// String parameters return their raw text. Other types prefer Revit's formatted display
        /// string (with units, for example). The raw number or id text is used only when that
        /// string is blank.
        /// </summary>
        private static string ReadValue(Parameter parameter)
        {
            if (parameter.StorageType == StorageType.String)
                return parameter.AsString() ?? string.Empty;
            string formatted = parameter.AsValueString();
            if (!string.IsNullOrWhiteSpace(formatted)) return formatted;
            if (parameter.StorageType == StorageType.Integer)
                return parameter.AsInteger().ToString(CultureInfo.CurrentCulture);
            if (parameter.StorageType == StorageType.Double)
                return parameter.AsDouble().ToString("G", CultureInfo.CurrentCulture);
            if (parameter.StorageType == StorageType.ElementId)
            {
                var id = parameter.AsElementId();
                return id == null ? string.Empty : id.ToString();
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// Computes the block of rows covered by a shift-style selection between an anchor row and a
    /// target row.
    /// </summary>
    internal static class SmartExporterSheetRangeSelection
    {
        /// <summary>
        /// Order does not matter: anchor 5 and target 2 give 2,3,4,5. Any index outside
        /// 0..itemCount-1 gives an empty list, so an itemCount of 0 always does. A negative
        /// itemCount throws.
        /// </summary>
        internal static IList<int> GetInclusiveIndices(int itemCount, int anchorIndex, int targetIndex)
        {
            if (itemCount < 0) throw new ArgumentOutOfRangeException("itemCount");
            if (anchorIndex < 0 || targetIndex < 0 || anchorIndex >= itemCount || targetIndex >= itemCount)
                return new int[0];

            int start = Math.Min(anchorIndex, targetIndex);
            int end = Math.Max(anchorIndex, targetIndex);
            var indices = new List<int>(end - start + 1);
            for (int i = start; i <= end; i++) indices.Add(i);
            return indices.AsReadOnly();
        }
    }

    /// <summary>
    /// One sheet set as shown in a picker, with its counts already computed by the caller.
    /// </summary>
    internal sealed class SmartExporterSheetSetInfo
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
        public int SheetCount { get; set; }
        public int OtherViewCount { get; set; }
        public bool IsAutomatic { get; set; }

        /// <summary>
        /// For example, Name "A", SheetCount 1, IsAutomatic true gives "A  (1 sheet · automatic)".
        /// OtherViewCount does not appear in the text.
        /// </summary>
        public override string ToString()
        {
            string count = SheetCount + (SheetCount == 1 ? " sheet" : " sheets");
            string automatic = IsAutomatic ? " · automatic" : string.Empty;
            return Name + "  (" + count + automatic + ")";
        }
    }

    /// <summary>
    /// Sheets found in a set, plus how many of its other views were not sheets.
    /// </summary>
    internal sealed class SmartExporterSheetSetLoadResult
    {
        public SmartExporterSheetSetLoadResult()
        {
            // The list is created here and its setter is private, so callers can add to SheetIds
            // but never find it null.
            SheetIds = new List<ElementId>();
        }

        public List<ElementId> SheetIds { get; private set; }
        public int OtherViewCount { get; set; }
    }
}
