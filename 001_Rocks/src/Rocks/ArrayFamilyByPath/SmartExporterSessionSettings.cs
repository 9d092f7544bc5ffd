/*
 * Decides which export workflow state a document starts with, and saves that state to every place
 * it lives. Load tries its sources in a fixed order: settings embedded in the project, the profile
 * file tracked for the document key, the local recovery draft (which may point on to its own
 * profile file), and finally defaults. SaveAuthoritative writes the project settings, then the
 * active profile file with its fingerprint conflict check, then the draft, and collects each
 * outcome in a SmartExporterSettingsSaveResult instead of throwing. SmartExporterSettingsCodec
 * converts between the state and a versioned JSON record in two forms: a full project form and a
 * reduced profile form.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Complete export workflow carrier. Project settings are authoritative;
    /// the machine-local payload is a recovery draft for unsaved projects and crashes.
    /// </summary>
    internal static class SmartExporterSessionSettings
    {
        /// <summary>
        /// Sources are tried in order, and the first one that loads wins. Every state that gets
        /// returned passes through Clone.
        /// </summary>
        public static SmartExporterSessionState Load(Autodesk.Revit.DB.Document document)
        {
            string documentKey = GetDocumentKey(document);

            SmartExporterSessionState projectState;
            // Project-embedded settings win even when a profile file is also tracked. If they name
            // a profile path, that path is registered for the document key so later saves can find
            // it.
            if (SmartExporterProjectSettingsStore.TryLoad(document, out projectState))
            {
                TrackProjectProfile(documentKey, projectState);
                return projectState.Clone();
            }

            SmartExporterActiveProfileRegistration active;
            // The active profile path is written back onto the loaded state because profile files
            // are serialized without it.
            if (SmartExporterActiveProfileStore.TryGet(documentKey, out active)
                && SmartExporterProfileStore.TryLoad(active.Path, out projectState))
            {
                projectState.ActiveProfilePath = active.Path;
                return projectState.Clone();
            }

            SmartExporterSessionState draftState;
            if (SmartExporterLocalDraftStore.TryLoad(documentKey, out draftState))
            {
                // When the draft names a profile file that still loads, that file's content is
                // used in place of the draft's, and the path is registered again. If that profile
                // does not load, the draft itself is returned.
                if (!string.IsNullOrWhiteSpace(draftState.ActiveProfilePath)
                    && SmartExporterProfileStore.TryLoad(draftState.ActiveProfilePath, out projectState))
                {
                    projectState.ActiveProfilePath = draftState.ActiveProfilePath;
                    SmartExporterActiveProfileStore.EnsureTracked(documentKey, draftState.ActiveProfilePath);
                    return projectState.Clone();
                }
                return draftState.Clone();
            }
            return CreateDefaults();
        }

        /// <summary>
        /// The defaults pass the profile validation in SmartExporterProfileStore.Load: a non-blank
        /// naming template and at least one export format enabled (here both). Output goes to the
        /// current user's desktop, PDFs are written as separate files, and existing files are
        /// skipped.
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
        /// Saves the document-owned settings transactionally and refreshes the
        /// machine-local draft. A recovery-write failure is reported, but does not
        /// falsely report that the authoritative project-settings transaction failed.
        /// </summary>
        public static SmartExporterSettingsSaveResult SaveAuthoritative(
            Autodesk.Revit.DB.Document document,
            SmartExporterSessionState state)
        {
            // Exceptions from the project save are stored in ProjectError, not rethrown. The
            // profile update and the draft save run whatever the project save's outcome was.
            if (document == null) throw new ArgumentNullException("document");
            if (state == null) throw new ArgumentNullException("state");

            SmartExporterSettingsSaveResult result = new SmartExporterSettingsSaveResult();
            try
            {
                // The boolean that Save returns is ignored, so unchanged settings that needed no
                // write still count as ProjectSaved.
                SmartExporterProjectSettingsStore.Save(document, state);
                result.ProjectSaved = true;
            }
            catch (Exception ex)
            {
                result.ProjectError = ex;
            }

            // For a document that has never been saved, the key is session-based, so the draft is
            // stored under a key that only lasts for this session.
            string documentKey = GetDocumentKey(document);
            UpdateActiveProfile(documentKey, state, result);
            result.RecoverySaved = SmartExporterLocalDraftStore.TrySave(documentKey, state);
            return result;
        }

        /// <summary>
        /// A blank key or a null state returns false without calling the draft store.
        /// </summary>
        public static bool SaveRecovery(string documentKey, SmartExporterSessionState state)
        {
            if (string.IsNullOrWhiteSpace(documentKey) || state == null) return false;
            return SmartExporterLocalDraftStore.TrySave(documentKey, state);
        }

        /// <summary>
        /// Does nothing when the project state has no active profile path.
        /// </summary>
        private static void TrackProjectProfile(string documentKey, SmartExporterSessionState state)
        {
            if (state == null || string.IsNullOrWhiteSpace(state.ActiveProfilePath))
                return;
            SmartExporterActiveProfileStore.EnsureTracked(documentKey, state.ActiveProfilePath);
        }

        /// <summary>
        /// Without an active profile path this returns early and ProfileUpdateAttempted stays
        /// false. If no registration exists, or it points to a different path, the path is tracked
        /// and the registration is read again to get its fingerprint. A failure there sets
        /// ProfileError and stops before any file write.
        /// </summary>
        private static void UpdateActiveProfile(
            string documentKey,
            SmartExporterSessionState state,
            SmartExporterSettingsSaveResult result)
        {
            if (state == null || string.IsNullOrWhiteSpace(state.ActiveProfilePath))
                return;
            result.ProfileUpdateAttempted = true;

            SmartExporterActiveProfileRegistration registration;
            if (!SmartExporterActiveProfileStore.TryGet(documentKey, out registration)
                || !string.Equals(registration.Path, state.ActiveProfilePath, StringComparison.OrdinalIgnoreCase))
            {
                if (!SmartExporterActiveProfileStore.EnsureTracked(documentKey, state.ActiveProfilePath)
                    || !SmartExporterActiveProfileStore.TryGet(documentKey, out registration))
                {
                    result.ProfileError = new InvalidOperationException(
                        "The active supplemental profile could not be tracked.");
                    return;
                }
            }

            string newFingerprint;
            bool conflict;
            Exception profileError;
            // The write uses the registration's stored path and fingerprint. A conflict ends with
            // ProfileSaved false, ProfileConflict true and ProfileError null.
            result.ProfileSaved = SmartExporterProfileStore.TrySaveActive(
                registration.Path,
                state,
                registration.Fingerprint,
                out newFingerprint,
                out conflict,
                out profileError);
            result.ProfileConflict = conflict;
            result.ProfileError = profileError;

            // The new fingerprint has to be stored for the next save. If the registration still
            // held the old hash "ab…" after the file changed to "cd…", the next TrySaveActive
            // would report a false conflict. When storing fails, ProfileSaved stays true but
            // ProfileError is set.
            if (result.ProfileSaved
                && !SmartExporterActiveProfileStore.TrySet(documentKey, registration.Path, newFingerprint))
            {
                result.ProfileError = new System.IO.IOException(
                    "The active profile was saved, but its conflict fingerprint could not be updated.");
            }
        }

        /// <summary>
        /// A saved document is keyed by its full path, for example "PATH|C:\Jobs\Tower.rvt", so it
        /// gets the same key in later sessions. An unsaved one is keyed by its title and object
        /// hash code, for example "SESSION|Project1|12345678", which only identifies it within this
        /// process.
        /// </summary>
        internal static string GetDocumentKey(Autodesk.Revit.DB.Document document)
        {
            // Every call with a null document shares this single key.
            if (document == null) return "<no-document>";
            string path = document.PathName;
            if (!string.IsNullOrWhiteSpace(path)) return "PATH|" + path;
            return "SESSION|" + document.Title + "|" + document.GetHashCode();
        }
    }

    /// <summary>
    /// Reports each destination separately. ProfileSaved can be true while ProfileError is set,
    /// when the file was written but its new fingerprint was not recorded. ProfileUpdateAttempted
    /// false means no active profile path was set.
    /// </summary>
    internal sealed class SmartExporterSettingsSaveResult
    {
        public bool ProjectSaved { get; set; }
        public bool RecoverySaved { get; set; }
        public Exception ProjectError { get; set; }
        public bool ProfileUpdateAttempted { get; set; }
        public bool ProfileSaved { get; set; }
        public bool ProfileConflict { get; set; }
        public Exception ProfileError { get; set; }
    }

    /// <summary>
    /// The state is stored as a DataContract JSON record that carries SettingsVersion. Writing
    /// always stamps CurrentSettingsVersion, and reading accepts versions 1 through
    /// CurrentSettingsVersion.
    /// </summary>
    internal static class SmartExporterSettingsCodec
    {
        internal const int CurrentSettingsVersion = 2;

        public static string SerializeProjectState(SmartExporterSessionState state)
        {
            // The project form keeps the unfinished sheet input (selection, search, filter,
            // visible columns, sort) and the active profile path.
            return SerializeRecord(SettingsRecord.FromState(state, true, true));
        }

        /// <summary>Excludes the owning profile's self-reference.</summary>
        public static string SerializeProfileState(SmartExporterSessionState state)
        {
            // Unfinished sheet input is dropped too, so a profile file holds only reusable export
            // settings.
            return SerializeRecord(SettingsRecord.FromState(state, false, false));
        }

        /// <summary>
        /// Version 0, which is also what a JSON without SettingsVersion reads as, and anything
        /// above CurrentSettingsVersion are rejected with SerializationException. The project
        /// store's TryLoad catches that exception. Members missing from older JSON keep their
        /// defaults, and ToState replaces those where it can.
        /// </summary>
        public static SmartExporterSessionState DeserializeState(string json)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(SettingsRecord));
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                // The cast gives null for a JSON literal null, and the version check turns that
                // into the same exception.
                SettingsRecord record = serializer.ReadObject(stream) as SettingsRecord;
                if (record == null || record.SettingsVersion < 1 || record.SettingsVersion > CurrentSettingsVersion)
                    throw new SerializationException("Unsupported BRIVOTO Exporter settings version.");
                return record.ToState();
            }
        }

        /// <summary>
        /// Output is UTF-8 JSON with members in DataMember Order. Equal records give identical
        /// text, which is what the ordinal string comparisons in the project Save and in
        /// TrySaveActive rely on to spot unchanged settings.
        /// </summary>
        private static string SerializeRecord(SettingsRecord record)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(SettingsRecord));
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                serializer.WriteObject(stream, record);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Members marked EmitDefaultValue = false are left out when null or false. For example,
        /// the profile form sets SearchText to null so it is omitted, while the project form writes
        /// "SearchText":"" for an empty search.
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
            /// In both forms, null strings for the core settings become empty strings. Enums are
            /// stored by name, so a stored value keeps its meaning even if the enum's numeric
            /// values change. The two flags choose which optional groups get filled and which stay
            /// null.
            /// </summary>
            public static SettingsRecord FromState(
                SmartExporterSessionState state,
                bool includeUnfinishedInput,
                bool includeActiveProfileReference)
            {
                if (state == null) throw new ArgumentNullException("state");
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
                            ? new string[0]
                            : state.SelectedSheetUniqueIds.ToArray())
                        : null,
                    SearchText = includeUnfinishedInput ? state.SearchText ?? string.Empty : null,
                    SheetFilterParameter = includeUnfinishedInput
                        ? state.SheetFilterParameter ?? string.Empty
                        : null,
                    SheetFilterOperator = includeUnfinishedInput
                        ? state.SheetFilterOperator ?? string.Empty
                        : null,
                    SheetFilterValue = includeUnfinishedInput
                        ? state.SheetFilterValue ?? string.Empty
                        : null,
                    VisibleSheetParameterColumns = includeUnfinishedInput
                        && state.VisibleSheetParameterColumns != null
                        ? state.VisibleSheetParameterColumns.ToArray()
                        : null,
                    SheetSortColumn = includeUnfinishedInput
                        ? state.SheetSortColumn ?? string.Empty
                        : null,
                    SheetSortAscending = includeUnfinishedInput && state.SheetSortAscending,
                    ActiveProfilePath = includeActiveProfileReference
                        ? state.ActiveProfilePath ?? string.Empty
                        : null
                };
            }

            /// <summary>
            /// Enum names are parsed ignoring case, so "skipexisting" is accepted. A missing or
            /// unknown name such as "Foo" falls back to SkipExisting or SeparateFiles. Core strings
            /// such as OutputFolder pass through as they are, even when null. Lists and the
            /// unfinished input strings never come back null.
            /// </summary>
            public SmartExporterSessionState ToState()
            {
                SmartExporterOverwritePolicy overwrite;
                if (!Enum.TryParse(OverwritePolicy, true, out overwrite))
                    overwrite = SmartExporterOverwritePolicy.SkipExisting;
                SmartExporterPdfOutputMode pdfOutputMode;
                if (!Enum.TryParse(PdfOutputMode, true, out pdfOutputMode))
                    pdfOutputMode = SmartExporterPdfOutputMode.SeparateFiles;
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
                    PdfOutputMode = pdfOutputMode,
                    CombinedPdfFileName = CombinedPdfFileName,
                    SelectedSheetUniqueIds = SelectedSheetUniqueIds == null
                        ? new List<string>()
                        : new List<string>(SelectedSheetUniqueIds),
                    SearchText = SearchText ?? string.Empty,
                    SheetFilterParameter = SheetFilterParameter ?? string.Empty,
                    SheetFilterOperator = SheetFilterOperator ?? string.Empty,
                    SheetFilterValue = SheetFilterValue ?? string.Empty,
                    VisibleSheetParameterColumns = VisibleSheetParameterColumns == null
                        ? new List<string>()
                        : new List<string>(VisibleSheetParameterColumns),
                    SheetSortColumn = SheetSortColumn ?? string.Empty,
                    SheetSortAscending = SheetSortAscending,
                    ActiveProfilePath = ActiveProfilePath ?? string.Empty
                };
            }
        }

        /// <summary>
        /// Flat copy of the PDF setup with no default-omission rules, so every member is always
        /// written. A new member has to be added to the property list, FromModel and ToModel to
        /// round-trip.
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
            /// <summary>
            /// Stored as given; this record does no range checks on the percentage.
            /// </summary>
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

            public static PdfSetupRecord FromModel(SmartExporterPdfSetup model)
            {
                // A null setup maps to a null record, which is omitted from the JSON and read back
                // as null by ToState.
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
                // String members pass through unchanged, so a value missing from the JSON comes
                // back as null rather than empty.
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
}
