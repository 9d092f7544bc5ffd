/*
 * Supports a Revit sheet-export feature in three parts: a thin facade that hands plan building and
 * execution to a plan builder and an export service, a per-document cache of sheet and title-block
 * facts, and three persistence stores for the same session state. The facade builds its plan
 * builder around an optional cache and gives that builder to the service, so both work from one
 * cache. The stores keep state in different places: a hashed draft file under the user's local
 * application data, a user-chosen profile file with fingerprint-based conflict detection, and a
 * single JSON string inside the project through extensible storage. Each store writes through a
 * uniquely named temporary file, then swaps it into place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Entry point that owns one plan builder and one export service; every public method just
    /// forwards to them, so behaviour lives in those two types.
    /// </summary>
    internal sealed class SmartExporterCore
    {
        private readonly SmartExportPlanBuilder planBuilder;
        private readonly SmartExportService exportService;

        /// <summary>
        /// Chains to the cache-taking constructor with null, so the plan builder gets no shared
        /// document cache.
        /// </summary>
        public SmartExporterCore()
            : this(null)
        {
        }

        /// <summary>
        /// The service is built around the same plan builder instance, so plans built directly and
        /// plans built during execution share one cache.
        /// </summary>
        internal SmartExporterCore(SmartExporterDocumentCache documentCache)
        {
            planBuilder = new SmartExportPlanBuilder(documentCache);
            exportService = new SmartExportService(planBuilder);
        }

        public SmartExportPlan BuildPlan(
            Document document,
            SmartExportRequest request,
            bool validateOutputWritable)
        {
            return planBuilder.Build(document, request, validateOutputWritable);
        }

        /// <summary>
        /// Passes false for output-writability validation and false for the builder's extra flag,
        /// which the other plan path leaves at its default.
        /// </summary>
        internal SmartExportPlan BuildMetadataOnlyPlan(Document document, SmartExportRequest request)
        {
            return planBuilder.Build(document, request, false, false);
        }

        /// <summary>
        /// Unlike the two Execute overloads, this path requires a callback and hands it to the
        /// service along with the plan; a null callback is rejected here before any work starts.
        /// </summary>
        internal SmartExportSummary ExecuteValidated(
            Document document,
            SmartExportRequest request,
            SmartExportExecutionOptions options,
            Action<SmartExportPlan> validateApprovedPlan)
        {
            if (validateApprovedPlan == null)
            {
                throw new ArgumentNullException("validateApprovedPlan");
            }
            return exportService.Execute(document, request, options, validateApprovedPlan);
        }

        public SmartExportSummary Execute(Document document, SmartExportRequest request)
        {
            return exportService.Execute(document, request);
        }

        public SmartExportSummary Execute(
            Document document,
            SmartExportRequest request,
            SmartExportExecutionOptions options)
        {
            return exportService.Execute(document, request, options);
        }
    }

    /// <summary>
    /// Lazily filled, per-document lookup tables for sheets, title blocks, sheet parameters and
    /// naming catalogs; nothing is refreshed automatically, so callers must call Invalidate when
    /// the model may have changed.
    /// </summary>
    internal sealed class SmartExporterDocumentCache
    {
        private readonly Document document;
        /// <summary>
        /// Keyed by BuildScopeKey, so equal sets of sheet ids share one catalog whatever their
        /// order.
        /// </summary>
        private readonly Dictionary<string, NamingTokenCatalog> namingCatalogs;
        private readonly Dictionary<ElementId, SmartExporterSheetDisplayInfo> sheetDisplayInfo =
            new Dictionary<ElementId, SmartExporterSheetDisplayInfo>();
        private readonly Dictionary<ElementId, IDictionary<string, string>> sheetParameterValues =
            new Dictionary<ElementId, IDictionary<string, string>>();
        private readonly SortedSet<string> sheetParameterNames =
            new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// Null until EnsureTitleBlockIndex first runs; the two title-block fields are always built
        /// together.
        /// </summary>
        private Dictionary<ElementId, FamilyInstance> titleBlocksBySheet;
        private HashSet<ElementId> multipleTitleBlockSheets;
        /// <summary>
        /// A null sheet alone is ambiguous, so the flag records that the lookup already ran even
        /// when no sheet was found.
        /// </summary>
        private ViewSheet representativeSheet;
        private bool representativeSheetResolved;
        /// <summary>
        /// Null means not yet stored; StoreBasicSheets keeps a read-only snapshot.
        /// </summary>
        private IList<SmartExporterBasicSheet> basicSheets;

        public SmartExporterDocumentCache(Document document)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }
            this.document = document;
            namingCatalogs = new Dictionary<string, NamingTokenCatalog>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Decides whether this cache may be reused for another document handle. The same object
        /// matches at once; if either document has a saved path, both must have one and the paths
        /// must agree ignoring case; two unsaved documents match only on equal hash codes and
        /// identical titles.
        /// </summary>
        public bool Matches(Document candidate)
        {
            if (candidate == null ||
                !document.IsValidObject ||
                !candidate.IsValidObject)
            {
                return false;
            }
            if (ReferenceEquals(document, candidate))
            {
                return true;
            }

            // Paths are trimmed so surrounding whitespace alone cannot make two handles differ.
            string left = (document.PathName ?? string.Empty).Trim();
            string right = (candidate.PathName ?? string.Empty).Trim();
            if (left.Length > 0 || right.Length > 0)
            {
                return left.Length > 0 &&
                    right.Length > 0 &&
                    string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
            }
            if (document.GetHashCode() != candidate.GetHashCode() ||
                !string.Equals(document.Title, candidate.Title, StringComparison.Ordinal))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Resets every cached table and the representative-sheet flag, so the next call of each
        /// getter queries the document again.
        /// </summary>
        public void Invalidate()
        {
            basicSheets = null;
            namingCatalogs.Clear();
            titleBlocksBySheet = null;
            multipleTitleBlockSheets = null;
            sheetDisplayInfo.Clear();
            sheetParameterValues.Clear();
            sheetParameterNames.Clear();
            representativeSheet = null;
            representativeSheetResolved = false;
        }

        internal IList<SmartExporterBasicSheet> BasicSheets
        {
            get { return basicSheets; }
        }

        /// <summary>
        /// Materialises the sequence once, so later changes to the caller's source do not show
        /// through the cache.
        /// </summary>
        internal void StoreBasicSheets(IEnumerable<SmartExporterBasicSheet> values)
        {
            basicSheets = values.ToList().AsReadOnly();
        }

        /// <summary>
        /// Returns the first non-placeholder sheet in collector order and remembers the answer,
        /// including null when the project has only placeholder sheets or none.
        /// </summary>
        public ViewSheet GetRepresentativeSheet()
        {
            if (representativeSheetResolved)
            {
                return representativeSheet;
            }

            representativeSheetResolved = true;
            FilteredElementCollector sheets = new FilteredElementCollector(document)
                .OfClass(typeof(ViewSheet));
            foreach (ViewSheet sheet in sheets.Cast<ViewSheet>())
            {
                if (!sheet.IsPlaceholder)
                {
                    representativeSheet = sheet;
                    break;
                }
            }
            return representativeSheet;
        }

        /// <summary>
        /// Returns the title block indexed for the sheet, building the index on first use; a sheet
        /// with several title blocks still yields the first one met, and GetSheetDisplayInfo checks
        /// the multiple set separately.
        /// </summary>
        public FamilyInstance GetFirstTitleBlock(ViewSheet sheet)
        {
            if (sheet == null)
            {
                return null;
            }
            EnsureTitleBlockIndex();
            FamilyInstance titleBlock;
            return titleBlocksBySheet.TryGetValue(sheet.Id, out titleBlock)
                ? titleBlock
                : null;
        }

        /// <summary>
        /// One pass over all title-block instances, keyed by the view that owns each one. The first
        /// instance per sheet is kept; any later instance on the same sheet only marks that sheet
        /// in multipleTitleBlockSheets.
        /// </summary>
        private void EnsureTitleBlockIndex()
        {
            if (titleBlocksBySheet != null)
            {
                return;
            }

            titleBlocksBySheet = new Dictionary<ElementId, FamilyInstance>();
            multipleTitleBlockSheets = new HashSet<ElementId>();
            FilteredElementCollector titleBlocks = new FilteredElementCollector(document)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType();
            foreach (FamilyInstance titleBlock in titleBlocks.Cast<FamilyInstance>())
            {
                ElementId sheetId = titleBlock.OwnerViewId;
                if (sheetId != null &&
                    !titleBlocksBySheet.ContainsKey(sheetId))
                {
                    titleBlocksBySheet.Add(sheetId, titleBlock);
                }
                else if (sheetId != null)
                {
                    multipleTitleBlockSheets.Add(sheetId);
                }
            }
        }

        public bool TryGetNamingCatalog(
            IList<ElementId> sheetIds,
            out NamingTokenCatalog catalog)
        {
            return namingCatalogs.TryGetValue(BuildScopeKey(sheetIds), out catalog);
        }

        internal bool HasSheetDisplayInfo(ElementId id)
        {
            return id != null && sheetDisplayInfo.ContainsKey(id);
        }

        internal bool TryGetSheetParameterValues(ElementId id, out IDictionary<string, string> values)
        {
            values = null;
            return id != null && sheetParameterValues.TryGetValue(id, out values);
        }

        /// <summary>
        /// Ignores null ids or values. The copy compares keys case-insensitively, so an input
        /// holding two keys that differ only by case makes the dictionary constructor throw.
        /// </summary>
        internal void StoreSheetParameterValues(ElementId id, IDictionary<string, string> values)
        {
            if (id == null || values == null)
            {
                return;
            }
            Dictionary<string, string> copy = new Dictionary<string, string>(
                values,
                StringComparer.CurrentCultureIgnoreCase);
            sheetParameterValues[id] = copy;
            // Names from every stored sheet gather into one sorted, case-insensitive set; names
            // are trimmed and blank ones skipped, and they leave only through Invalidate.
            foreach (string name in copy.Keys)
            {
                if (!string.IsNullOrWhiteSpace(name))
                {
                    sheetParameterNames.Add(name.Trim());
                }
            }
        }

        /// <summary>
        /// Returns a snapshot, so later stores do not change a list already handed out.
        /// </summary>
        internal IList<string> GetSheetParameterNames()
        {
            return sheetParameterNames.ToList().AsReadOnly();
        }

        /// <summary>
        /// Builds the revision, paper size and orientation text for a sheet once and caches it.
        /// Size and orientation stay at their "Automatic"/"Auto" defaults unless the sheet has
        /// exactly one title block whose width and height are positive, finite double parameters.
        /// </summary>
        internal SmartExporterSheetDisplayInfo GetSheetDisplayInfo(ViewSheet sheet)
        {
            SmartExporterSheetDisplayInfo cached;
            if (sheetDisplayInfo.TryGetValue(sheet.Id, out cached))
            {
                return cached;
            }

            // A missing parameter or a null string both give an empty revision.
            Parameter revisionParameter = sheet.get_Parameter(BuiltInParameter.SHEET_CURRENT_REVISION);
            SmartExporterSheetDisplayInfo info = new SmartExporterSheetDisplayInfo
            {
                Revision = revisionParameter == null ? string.Empty : (revisionParameter.AsString() ?? string.Empty),
                PaperSize = "Automatic",
                Orientation = "Auto"
            };
            FamilyInstance titleBlock = GetFirstTitleBlock(sheet);
            // With several title blocks the sheet size is ambiguous, so the defaults stay.
            if (titleBlock != null && !multipleTitleBlockSheets.Contains(sheet.Id))
            {
                Parameter widthParameter = titleBlock.get_Parameter(BuiltInParameter.SHEET_WIDTH);
                Parameter heightParameter = titleBlock.get_Parameter(BuiltInParameter.SHEET_HEIGHT);
                if (widthParameter != null && heightParameter != null &&
                    widthParameter.StorageType == StorageType.Double &&
                    heightParameter.StorageType == StorageType.Double)
                {
                    double widthInternal = widthParameter.AsDouble();
                    double heightInternal = heightParameter.AsDouble();
                    if (widthInternal > 0.0 && heightInternal > 0.0 &&
                        !double.IsInfinity(widthInternal) && !double.IsInfinity(heightInternal))
                    {
                        // Revit stores lengths internally in feet and 304.8 converts feet to
                        // millimetres. For example width 1.0 and height 0.5 give 304.8 and 152.4,
                        // printed as "305 x 152 mm", and because width >= height the orientation
                        // is Landscape.
                        double widthMm = widthInternal * 304.8;
                        double heightMm = heightInternal * 304.8;
                        info.PaperSize = widthMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture) +
                            " x " + heightMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " mm";
                        info.Orientation = widthInternal >= heightInternal ? "Landscape" : "Portrait";
                    }
                }
            }
            // Add rather than an indexer assignment; the early return above means a sheet id is
            // never added twice.
            sheetDisplayInfo.Add(sheet.Id, info);
            return info;
        }

        public void StoreNamingCatalog(
            IList<ElementId> sheetIds,
            NamingTokenCatalog catalog)
        {
            if (catalog == null)
            {
                return;
            }
            namingCatalogs[BuildScopeKey(sheetIds)] = catalog;
        }

        /// <summary>
        /// Builds an order-independent key: null ids are dropped, the rest are sorted ordinally and
        /// joined with "|". Ids whose strings are "12" and "7" give "12|7" in either order, because
        /// '1' sorts before '7'. A null or empty list gives the empty string, and duplicates are
        /// kept, so a list holding the same id twice gives a different key from one holding it
        /// once.
        /// </summary>
        private static string BuildScopeKey(IList<ElementId> sheetIds)
        {
            if (sheetIds == null || sheetIds.Count == 0)
            {
                return string.Empty;
            }
            return string.Join(
                "|",
                sheetIds
                    .Where(id => id != null)
                    .Select(id => id.ToString())
                    .OrderBy(value => value, StringComparer.Ordinal)
                    .ToArray());
        }
    }



    /// <summary>
    /// Display-ready strings for one sheet, filled in by GetSheetDisplayInfo.
    /// </summary>
    internal sealed class SmartExporterSheetDisplayInfo
    {
        public string Revision;
        public string PaperSize;
        public string Orientation;
    }

    /// <summary>
    /// Immutable snapshot of one sheet's identity and printability, stored in the cache by
    /// StoreBasicSheets.
    /// </summary>
    internal sealed class SmartExporterBasicSheet
    {
        internal SmartExporterBasicSheet(
            ElementId id,
            string uniqueId,
            string number,
            string name,
            bool printable)
        {
            Id = id;
            UniqueId = uniqueId;
            Number = number;
            Name = name;
            Printable = printable;
        }

        public ElementId Id { get; private set; }
        public string UniqueId { get; private set; }
        public string Number { get; private set; }
        public string Name { get; private set; }
        public bool Printable { get; private set; }
    }

    /// <summary>
    /// Keeps one draft of the session state per document key as a JSON file in the user's local
    /// application data folder.
    /// </summary>
    internal static class SmartExporterLocalDraftStore
    {
        /// <summary>
        /// Drafts with a version outside 1..CurrentVersion are refused on load.
        /// </summary>
        private const int CurrentVersion = 2;
        /// <summary>
        /// Serialises saves within this process; loads do not take the lock.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// On-disk envelope. Fields 3 and 4 are written only when non-null; TrySave always sets
        /// them to null, so they appear only in version 1 files.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        private sealed class LocalDraftRecord
        {
            [System.Runtime.Serialization.DataMember(Order = 1)]
            public int Version { get; set; }

            [System.Runtime.Serialization.DataMember(Order = 2)]
            public string SettingsJson { get; set; }

            [System.Runtime.Serialization.DataMember(Order = 3, EmitDefaultValue = false)]
            public List<string> SelectedSheetUniqueIds { get; set; }

            [System.Runtime.Serialization.DataMember(Order = 4, EmitDefaultValue = false)]
            public string SearchText { get; set; }

            [System.Runtime.Serialization.DataMember(Order = 5)]
            public string SavedUtc { get; set; }
        }

        /// <summary>
        /// Returns false, never throws, when the file is absent, unreadable, of an unknown version
        /// or without settings JSON. For version 1 records the selection and search text come from
        /// the envelope fields; newer versions keep whatever DeserializeState produced.
        /// </summary>
        public static bool TryLoad(string documentKey, out SmartExporterSessionState state)
        {
            state = null;
            try
            {
                string path = GetDraftPath(documentKey);
                if (!System.IO.File.Exists(path))
                {
                    return false;
                }

                LocalDraftRecord record;
                System.Runtime.Serialization.Json.DataContractJsonSerializer serializer =
                    new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(LocalDraftRecord));
                using (System.IO.FileStream stream = new System.IO.FileStream(
                           path,
                           System.IO.FileMode.Open,
                           System.IO.FileAccess.Read,
                           System.IO.FileShare.Read))
                {
                    record = serializer.ReadObject(stream) as LocalDraftRecord;
                }
                if (record == null ||
                    record.Version < 1 ||
                    record.Version > CurrentVersion ||
                    string.IsNullOrWhiteSpace(record.SettingsJson))
                {
                    return false;
                }

                state = SmartExporterSettingsCodec.DeserializeState(record.SettingsJson);
                if (record.Version == 1)
                {
                    state.SelectedSheetUniqueIds = record.SelectedSheetUniqueIds == null
                        ? new List<string>()
                        : new List<string>(record.SelectedSheetUniqueIds);
                    state.SearchText = record.SearchText ?? string.Empty;
                }
                return true;
            }
            catch
            {
                // Any failure, including a deserialisation error after the file was read, leaves
                // state null.
                state = null;
                return false;
            }
        }

        /// <summary>
        /// Blank keys and null state are rejected up front; any I/O or serialisation failure
        /// afterwards returns false instead of throwing.
        /// </summary>
        public static bool TrySave(string documentKey, SmartExporterSessionState state)
        {
            if (string.IsNullOrWhiteSpace(documentKey) || state == null)
            {
                return false;
            }

            try
            {
                lock (SyncRoot)
                {
                    string path = GetDraftPath(documentKey);
                    string directory = System.IO.Path.GetDirectoryName(path);
                    System.IO.Directory.CreateDirectory(directory);
                    LocalDraftRecord record = new LocalDraftRecord
                    {
                        Version = CurrentVersion,
                        SettingsJson = SmartExporterSettingsCodec.SerializeProjectState(state),
                        SelectedSheetUniqueIds = null,
                        SearchText = null,
                        SavedUtc = DateTime.UtcNow.ToString("o")
                    };

                    // A unique temporary name beside the target lets the finished file replace the
                    // old draft in one step, so readers never see a half-written draft.
                    string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        System.Runtime.Serialization.Json.DataContractJsonSerializer serializer =
                            new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(LocalDraftRecord));
                        using (System.IO.FileStream stream = new System.IO.FileStream(
                                   temporaryPath,
                                   System.IO.FileMode.CreateNew,
                                   System.IO.FileAccess.Write,
                                   System.IO.FileShare.None))
                        {
                            serializer.WriteObject(stream, record);
                            // Flush(true) pushes the bytes to disk before the swap.
                            stream.Flush(true);
                        }
                        // File.Replace needs an existing target, so a first save moves the file
                        // instead; null means no backup copy is kept.
                        if (System.IO.File.Exists(path))
                        {
                            System.IO.File.Replace(temporaryPath, path, null);
                        }
                        else
                        {
                            System.IO.File.Move(temporaryPath, path);
                        }
                    }
                    finally
                    {
                        // After a successful swap the temporary file is gone, so this delete only
                        // runs when writing or swapping failed.
                        if (System.IO.File.Exists(temporaryPath))
                        {
                            System.IO.File.Delete(temporaryPath);
                        }
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The file name is the lowercase hex SHA-256 of the key, 64 characters, so any document
        /// key maps to a valid, fixed-length file name.
        /// </summary>
        internal static string GetDraftPath(string documentKey)
        {
            string root = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FABRIKAM",
                "RevitToolbar",
                "SmartExporter",
                "drafts");
            return System.IO.Path.Combine(root, ComputeKeyHash(documentKey) + ".json");
        }

        private static string ComputeKeyHash(string value)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty));
                System.Text.StringBuilder builder = new System.Text.StringBuilder(bytes.Length * 2);
                foreach (byte item in bytes)
                {
                    builder.Append(item.ToString("x2"));
                }
                return builder.ToString();
            }
        }
    }

    /// <summary>
    /// Reads and writes standalone profile files chosen by the user, with a SHA-256 fingerprint of
    /// the file bytes used to detect outside edits.
    /// </summary>
    internal static class SmartExporterProfileStore
    {
        public const string FileExtension = ".zentanor-export.json";

        /// <summary>
        /// Unlike TrySaveActive, this writes without any conflict check and throws on bad input or
        /// I/O failure.
        /// </summary>
        public static void Save(string path, SmartExporterSessionState state)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Choose a profile file path.", "path");
            }
            if (state == null)
            {
                throw new ArgumentNullException("state");
            }
            WriteProfile(System.IO.Path.GetFullPath(path), state);
        }

        /// <summary>
        /// Wraps Load and turns every exception into false with null state.
        /// </summary>
        public static bool TryLoad(string path, out SmartExporterSessionState state)
        {
            state = null;
            try
            {
                state = Load(path);
                return state != null;
            }
            catch
            {
                state = null;
                return false;
            }
        }

        /// <summary>
        /// Optimistic-concurrency save. The file's current fingerprint must equal the one the
        /// caller last saw; a missing or blank expected value, or any change, sets conflict and
        /// writes nothing. If the file already holds exactly the serialised state, it is left
        /// untouched and the fingerprint stays the same. Other failures come back through error,
        /// not as exceptions.
        /// </summary>
        public static bool TrySaveActive(
            string path,
            SmartExporterSessionState state,
            string expectedFingerprint,
            out string newFingerprint,
            out bool conflict,
            out Exception error)
        {
            newFingerprint = string.Empty;
            conflict = false;
            error = null;
            try
            {
                string fullPath = System.IO.Path.GetFullPath(path);
                string currentFingerprint;
                if (!TryGetFingerprint(fullPath, out currentFingerprint))
                {
                    throw new System.IO.FileNotFoundException(
                        "The active BRIVOTO Exporter profile is no longer available.",
                        fullPath);
                }
                if (string.IsNullOrWhiteSpace(expectedFingerprint) ||
                    !string.Equals(currentFingerprint, expectedFingerprint, StringComparison.Ordinal))
                {
                    conflict = true;
                    return false;
                }

                // Comparing the serialised text first avoids rewriting the file, so its
                // fingerprint does not change when nothing did.
                string expectedJson = SmartExporterSettingsCodec.SerializeProfileState(state);
                if (string.Equals(System.IO.File.ReadAllText(fullPath, System.Text.Encoding.UTF8),
                    expectedJson,
                    StringComparison.Ordinal))
                {
                    newFingerprint = currentFingerprint;
                    return true;
                }
                // The fingerprint is re-read from disk after writing, so the caller gets the value
                // for the bytes actually stored.
                WriteProfile(fullPath, state);
                if (!TryGetFingerprint(fullPath, out newFingerprint))
                {
                    throw new System.IO.IOException("The active profile was written but could not be verified.");
                }
                return true;
            }
            catch (Exception exception)
            {
                error = exception;
                return false;
            }
        }

        /// <summary>
        /// Hashes the raw file bytes with SHA-256 into lowercase hex; any failure to open or read
        /// gives false and an empty string.
        /// </summary>
        internal static bool TryGetFingerprint(string path, out string fingerprint)
        {
            fingerprint = string.Empty;
            try
            {
                string fullPath = System.IO.Path.GetFullPath(path);
                using (System.IO.FileStream stream = new System.IO.FileStream(
                           fullPath,
                           System.IO.FileMode.Open,
                           System.IO.FileAccess.Read,
                           System.IO.FileShare.Read))
                using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                {
                    byte[] bytes = sha.ComputeHash(stream);
                    System.Text.StringBuilder builder = new System.Text.StringBuilder(bytes.Length * 2);
                    foreach (byte item in bytes)
                    {
                        builder.Append(item.ToString("x2"));
                    }
                    fingerprint = builder.ToString();
                    return true;
                }
            }
            catch
            {
                fingerprint = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Writes UTF-8 without a byte order mark to a temporary sibling, then replaces or moves it
        /// onto the target the same way as the draft store, deleting the temporary file if that
        /// fails.
        /// </summary>
        private static void WriteProfile(string fullPath, SmartExporterSessionState state)
        {
            string directory = System.IO.Path.GetDirectoryName(fullPath);
            // A root or otherwise folderless path gives no directory to create, so it is refused.
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new InvalidOperationException("The profile folder is not valid.");
            }
            System.IO.Directory.CreateDirectory(directory);

            string temporaryPath = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                System.IO.File.WriteAllText(
                    temporaryPath,
                    SmartExporterSettingsCodec.SerializeProfileState(state),
                    new System.Text.UTF8Encoding(false));
                if (System.IO.File.Exists(fullPath))
                {
                    System.IO.File.Replace(temporaryPath, fullPath, null);
                }
                else
                {
                    System.IO.File.Move(temporaryPath, fullPath);
                }
            }
            finally
            {
                if (System.IO.File.Exists(temporaryPath))
                {
                    System.IO.File.Delete(temporaryPath);
                }
            }
        }

        /// <summary>
        /// Throws for a blank or missing path, and throws InvalidDataException unless the parsed
        /// state has a non-blank naming template and at least one of PDF or DWG export enabled.
        /// </summary>
        public static SmartExporterSessionState Load(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
            {
                throw new System.IO.FileNotFoundException(
                    "The selected BRIVOTO Exporter profile was not found.",
                    path);
            }

            string json = System.IO.File.ReadAllText(
                System.IO.Path.GetFullPath(path),
                System.Text.Encoding.UTF8);
            SmartExporterSessionState state = SmartExporterSettingsCodec.DeserializeState(json);
            if (state == null ||
                string.IsNullOrWhiteSpace(state.NamingTemplate) ||
                (!state.ExportPdf && !state.ExportDwg))
            {
                throw new System.IO.InvalidDataException(
                    "The selected file is not a valid BRIVOTO Exporter profile.");
            }
            return state;
        }
    }

    /// <summary>
    /// Stores the session state as one JSON string on a DataStorage element in the Revit project,
    /// using an extensible-storage schema with a fixed id.
    /// </summary>
    internal static class SmartExporterProjectSettingsStore
    {
        private const string SchemaName = "ZENTANOR_SmartExporter_ProjectSettings_v1";
        private const string JsonFieldName = "SettingsJson";
        private static readonly Guid SchemaId = new Guid("8BEBF36A-E69D-49DC-AE7C-26451C3FA609");
        internal const int CurrentSettingsVersion = 2;

        /// <summary>
        /// Returns false when the schema is not registered, when the project holds zero or several
        /// matching storage elements, or when the stored JSON is blank. Only the three
        /// serialisation-related exception types below become false; any other exception
        /// propagates.
        /// </summary>
        public static bool TryLoad(Document document, out SmartExporterSessionState state)
        {
            state = null;
            if (document == null)
            {
                return false;
            }

            Schema schema = Schema.Lookup(SchemaId);
            if (schema == null)
            {
                return false;
            }

            Field jsonField = schema.GetField(JsonFieldName);
            string json = null;
            int matchingStorageCount = 0;
            // With several matches json ends up from the last one, but the count check below then
            // rejects the load anyway.
            foreach (DataStorage storage in new FilteredElementCollector(document)
                .OfClass(typeof(DataStorage))
                .Cast<DataStorage>())
            {
                Entity entity = storage.GetEntity(schema);
                if (entity.IsValid())
                {
                    matchingStorageCount++;
                    json = entity.Get<string>(jsonField);
                }
            }

            if (matchingStorageCount != 1 || string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            try
            {
                state = DeserializeState(json);
                return state != null;
            }
            catch (System.Runtime.Serialization.SerializationException)
            {
                state = null;
                return false;
            }
            catch (System.Runtime.Serialization.InvalidDataContractException)
            {
                state = null;
                return false;
            }
            catch (XmlException)
            {
                state = null;
                return false;
            }
        }

        /// <summary>
        /// Returns false without opening a transaction when the stored JSON already equals the new
        /// JSON, true after a committed write. The project must be writable and must not be inside
        /// an open transaction, because this method starts and commits its own.
        /// </summary>
        public static bool Save(Document document, SmartExporterSessionState state)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }
            if (state == null)
            {
                throw new ArgumentNullException("state");
            }
            if (document.IsReadOnly)
            {
                throw new InvalidOperationException(
                    "The current Revit project is read-only, so project settings cannot be stored in it.");
            }
            if (document.IsModifiable)
            {
                throw new InvalidOperationException(
                    "BRIVOTO Exporter project settings require their own completed Revit transaction.");
            }

            string json = SerializeState(state);
            Schema schema = GetOrCreateSchema();
            // FindStorage throws when more than one storage element carries the schema, so Save
            // refuses to pick one of duplicates.
            DataStorage storage = FindStorage(document, schema);
            if (storage != null)
            {
                Entity existing = storage.GetEntity(schema);
                string currentJson = existing.Get<string>(schema.GetField(JsonFieldName));
                // Ordinal comparison of the whole JSON string means any textual difference, even
                // in formatting, causes a write.
                if (string.Equals(currentJson, json, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            Transaction transaction = null;
            try
            {
                transaction = new Transaction(document, "Save ZENTANOR BRIVOTO Exporter settings");
                TransactionStatus started = transaction.Start();
                if (started != TransactionStatus.Started)
                {
                    throw new InvalidOperationException(
                        "Revit could not start the project-settings transaction.");
                }

                // The storage element is created only on first save and is reused afterwards.
                if (storage == null)
                {
                    storage = DataStorage.Create(document);
                    storage.Name = "ZENTANOR BRIVOTO Exporter Project Settings";
                }
                // A fresh entity replaces the whole stored value, so no fields from the previous
                // entity carry over.
                Entity entity = new Entity(schema);
                entity.Set(schema.GetField(JsonFieldName), json);
                storage.SetEntity(entity);

                TransactionStatus committed = transaction.Commit();
                if (committed != TransactionStatus.Committed)
                {
                    throw new InvalidOperationException("Revit did not commit the project settings.");
                }
                return true;
            }
            catch
            {
                // Rolls back only a transaction that is still open, then rethrows so the caller
                // sees the original failure.
                if (transaction != null && transaction.GetStatus() == TransactionStatus.Started)
                {
                    transaction.RollBack();
                }
                throw;
            }
            finally
            {
                if (transaction != null)
                {
                    transaction.Dispose();
                }
            }
        }

        /// <summary>
        /// The three helpers below forward to the shared settings codec; the project store itself
        /// uses the project form.
        /// </summary>
        internal static string SerializeState(SmartExporterSessionState state)
        {
            return SmartExporterSettingsCodec.SerializeProjectState(state);
        }

        internal static string SerializeProfileState(SmartExporterSessionState state)
        {
            return SmartExporterSettingsCodec.SerializeProfileState(state);
        }

        internal static SmartExporterSessionState DeserializeState(string json)
        {
            return SmartExporterSettingsCodec.DeserializeState(json);
        }

        /// <summary>
        /// Reuses the schema when it is already registered in this session; otherwise builds it
        /// with one string field and public read and write access.
        /// </summary>
        private static Schema GetOrCreateSchema()
        {
            Schema existing = Schema.Lookup(SchemaId);
            if (existing != null)
            {
                return existing;
            }

            SchemaBuilder builder = new SchemaBuilder(SchemaId);
            builder.SetSchemaName(SchemaName);
            builder.SetDocumentation(
                "Project-specific ZENTANOR BRIVOTO Exporter UI and export settings. No model geometry is stored.");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(JsonFieldName, typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// Returns the single storage element with a valid entity for the schema, null when there
        /// is none, and throws as soon as a second one turns up.
        /// </summary>
        private static DataStorage FindStorage(Document document, Schema schema)
        {
            DataStorage found = null;
            foreach (DataStorage storage in new FilteredElementCollector(document)
                .OfClass(typeof(DataStorage))
                .Cast<DataStorage>())
            {
                if (!storage.GetEntity(schema).IsValid())
                {
                    continue;
                }
                if (found != null)
                {
                    throw new InvalidOperationException(
                        "The Revit project contains more than one BRIVOTO Exporter settings record.");
                }
                found = storage;
            }
            return found;
        }
    }
}
