/*
 * Keeps one review project (marks and per-page scale calibrations) bound to a PDF by its SHA-256
 * and page count. Each mutation is validated first, then Checkpoint pushes a snapshot of the old
 * data onto a bounded undo stack before the new state is published. Rows measures every entry into
 * a cached row list that Summary and the CSV export filter and format. ReviewStorage loads
 * size-bounded JSON and writes JSON or CSV only to new files, through a temp file that is then
 * moved into place. ReviewToolLibrary holds named templates that Add copies into new entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Zalnetra.PdfPro.Review {
/// <summary>Stateful review record model. Mutations are prepared and independently validated before publication.</summary>
public sealed class ReviewSession {
    /// <summary>
    /// The source PDF. Its hash and page count are the identity every loaded or saved project must
    /// match.
    /// </summary>
    readonly IPdfDocument document;
    /// <summary>
    /// Snapshots of the project taken before each change. Checkpoint keeps at most 12 of them.
    /// </summary>
    private readonly Stack<ReviewProjectData> undo = new Stack<ReviewProjectData>();
    /// <summary>
    /// Validated page info, keyed by zero-based page index, so each page is fetched from the
    /// document once.
    /// </summary>
    private readonly Dictionary<int, PdfPageInfo> pageInfo = new Dictionary<int, PdfPageInfo>();
    private ReviewProjectData data;
    /// <summary>
    /// Measured rows for all entries. Null means stale: every mutation, Undo and Load clear it, and
    /// Rows rebuilds it.
    /// </summary>
    private List<ReviewRow> rowCache;
    public bool IsDirty { get; private set; }

    public ReviewSession(IPdfDocument source) {
        if (source == null) throw new ArgumentNullException("source");
        // The hash must be exactly 64 hex characters. Case is not fixed here, because
        // ValidateProject compares it ignoring case.
        ReviewGeometry.Require(!string.IsNullOrEmpty(source.SourceSha256) && source.SourceSha256.Length == 64 && source.SourceSha256.All(c => Uri.IsHexDigit(c)), "A review requires the immutable source SHA-256.");
        document = source;
        data = new ReviewProjectData { SchemaVersion = 1, SourceSha256 = source.SourceSha256, PageCount = source.PageCount, Calibrations = new List<ReviewCalibration>(), Entries = new List<ReviewEntry>() };
    }

    public IPdfDocument Document { get { return document; } }
    /// <summary>
    /// Hands out copies, so callers cannot change session state without going through the validated
    /// methods.
    /// </summary>
    public IList<ReviewEntry> Entries { get { return data.Entries.ConvertAll(e => e.Copy()).AsReadOnly(); } }
    private void Editable() { if (!document.CanEdit) throw new InvalidOperationException(document.EditRestriction); }
    private PdfPageInfo PageInfo(int page) {
        ReviewGeometry.Require(page >= 0 && page < document.PageCount, "Review page is outside the source document.");
        PdfPageInfo cached;
        // A page that fails ValidatePage throws before it is added, so the cache only ever holds
        // valid pages.
        if (!pageInfo.TryGetValue(page, out cached)) { cached = document.GetPageInfo(page); ReviewGeometry.ValidatePage(cached); pageInfo.Add(page, cached); }
        return cached;
    }
    /// <summary>
    /// PageInfo is called first so an out-of-range page throws even when no calibration exists. An
    /// uncalibrated page returns null.
    /// </summary>
    public ReviewCalibration Calibration(int page) { PageInfo(page); var c = data.Calibrations.FirstOrDefault(x => x.Page == page); return c == null ? null : c.Copy(); }

    /// <summary>
    /// Deep copy built from each element's Copy. It is used both for undo snapshots and for
    /// candidate states.
    /// </summary>
    private static ReviewProjectData Copy(ReviewProjectData value) { return new ReviewProjectData { SchemaVersion = value.SchemaVersion, SourceSha256 = value.SourceSha256, PageCount = value.PageCount, Calibrations = value.Calibrations.ConvertAll(c => c.Copy()), Entries = value.Entries.ConvertAll(e => e.Copy()) }; }
    private void Checkpoint() {
        // Take on a stack enumerates newest first. Reversing the newest 11 and pushing them back
        // drops only the oldest. Example: s1..s12 held leaves s2..s12, and the push below makes
        // s2..s13.
        if (undo.Count >= 12) { var retained = undo.Take(11).Reverse().ToArray(); undo.Clear(); foreach (var item in retained) undo.Push(item); }
        // Callers change data right after this, so the session is marked dirty and the cached rows
        // are dropped here.
        undo.Push(Copy(data)); IsDirty = true; rowCache = null;
    }
    public void Calibrate(ReviewCalibration calibration) {
        Editable(); if (calibration == null) throw new ArgumentNullException("calibration");
        // Checks the calibration against its page before anything is changed.
        ReviewGeometry.CalibrationFactor(calibration, PageInfo(calibration.Page));
        // Any older calibration for the page is replaced. The whole candidate is revalidated
        // because a new scale changes how existing entries on that page measure.
        var next = Copy(data); next.Calibrations.RemoveAll(c => c.Page == calibration.Page); next.Calibrations.Add(calibration.Copy());
        ValidateProject(next); Checkpoint(); data = next;
    }
    public ReviewEntry Add(int page, ReviewTool tool, IEnumerable<ReviewPoint> points, string author) {
        // The 2,000-mark cap is checked before the entry is built. ValidateProject enforces the
        // same cap on load.
        Editable(); ReviewToolLibrary.Validate(tool); ReviewGeometry.Require(data.Entries.Count < 2000, "This release supports up to 2,000 marks per review project.");
        // The entry takes kind, unit and text from the tool template. Points are copied so the
        // caller's objects are not shared.
        var entry = new ReviewEntry { Id = Guid.NewGuid().ToString("N"), Page = page, Kind = tool.Kind, Unit = tool.Unit, Subject = tool.Subject, Category = tool.Category, Comment = tool.Comment, Author = author ?? string.Empty, Status = ReviewStatus.Open, CreatedUtc = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow, Points = points == null ? null : points.Select(p => p == null ? null : p.Copy()).ToList() };
        // Project-wide budgets: at most 16,000 points and 262,144 comment characters, counting the
        // new entry.
        ValidateEntry(entry, data); ReviewGeometry.Require(data.Entries.Sum(e => e.Points.Count) + entry.Points.Count <= 16000 && !(data.Entries.Sum(e => e.Comment.Length) + entry.Comment.Length > 262144), "Review exceeds the bounded point or comment budget. Split this review into separate projects.");
        // Unlike Calibrate, the entry is appended to the live list after the checkpoint. The
        // caller gets a copy.
        Checkpoint(); data.Entries.Add(entry); return entry.Copy();
    }
    public void Update(string id, string subject, string category, string comment, ReviewStatus status) {
        Editable(); var existing = data.Entries.FirstOrDefault(e => e.Id == id); ReviewGeometry.Require(existing != null, "Select an editable review mark.");
        // Only text fields, status and the update time change. Page, kind, unit, points and
        // creation time are kept.
        var next = existing.Copy(); next.Subject = subject; next.Category = category; next.Comment = comment; next.Status = status; next.UpdatedUtc = DateTime.UtcNow;
        // The old comment length is swapped for the new one. Example: with a total of 262,000,
        // replacing a 100-character comment with 300 characters gives 262,200, which is over the
        // limit and fails.
        ValidateEntry(next, data); ReviewGeometry.Require(data.Entries.Sum(e => e.Comment.Length) - existing.Comment.Length + next.Comment.Length <= 262144, "Review comment budget exceeded.");
        // Replaced in place, so the entry keeps its list position.
        Checkpoint(); data.Entries[data.Entries.IndexOf(existing)] = next;
    }
    public void Remove(string id) { Editable(); var entry = data.Entries.FirstOrDefault(e => e.Id == id); ReviewGeometry.Require(entry != null, "Select an editable review mark."); Checkpoint(); data.Entries.Remove(entry); }
    /// <summary>
    /// Restores the newest snapshot. No redo is kept, and IsDirty stays true even if this returns
    /// to the saved state.
    /// </summary>
    public bool Undo() { Editable(); if (undo.Count == 0) return false; data = undo.Pop(); IsDirty = true; rowCache = null; return true; }

    /// <summary>
    /// Null always fails. The limit counts characters. A required value must also contain
    /// non-whitespace.
    /// </summary>
    internal static void Text(string value, string label, int limit, bool required) { ReviewGeometry.Require(value != null && value.Length <= limit && (!required || !string.IsNullOrWhiteSpace(value)), label + " is missing or too long."); }
    private void ValidateEntry(ReviewEntry entry, ReviewProjectData project) {
        // 32 hex characters is the Guid "N" form that Add generates.
        ReviewGeometry.Require(entry != null && !string.IsNullOrEmpty(entry.Id) && entry.Id.Length == 32 && entry.Id.All(c => Uri.IsHexDigit(c)), "Invalid review identity.");
        Text(entry.Subject, "Subject", 200, true); Text(entry.Category, "Category", 200, false); Text(entry.Author, "Author", 200, false); Text(entry.Comment, "Comment", 10000, false);
        ReviewGeometry.Require(Enum.IsDefined(typeof(ReviewStatus), entry.Status), "Unknown review status.");
        // CreatedUtc must be set, and UpdatedUtc may not be earlier than it.
        ReviewGeometry.Require(entry.CreatedUtc != default(DateTime) && entry.UpdatedUtc >= entry.CreatedUtc, "Invalid review timestamps.");
        // Measures against the given project's calibration for the page, so a candidate's
        // calibrations are checked together with its entries.
        ReviewGeometry.Measure(entry.Kind, entry.Points, entry.Unit, PageInfo(entry.Page), project.Calibrations.FirstOrDefault(c => c.Page == entry.Page));
    }
    private void ValidateProject(ReviewProjectData candidate) {
        ReviewGeometry.Require(candidate != null && candidate.SchemaVersion == 1, "Unsupported review project schema.");
        ReviewGeometry.Require(string.Equals(candidate.SourceSha256, document.SourceSha256, StringComparison.OrdinalIgnoreCase) && candidate.PageCount == document.PageCount, "This review belongs to another PDF revision. The source SHA-256 must match exactly.");
        // Allows at most one calibration per page and at most 2,000 entries.
        ReviewGeometry.Require(candidate.Calibrations != null && candidate.Entries != null && candidate.Calibrations.Count <= document.PageCount && candidate.Entries.Count <= 2000, "Review project exceeds supported limits.");
        var calibratedPages = new HashSet<int>(); var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each page may have only one calibration. PageInfo also rejects pages outside the
        // document.
        foreach (var c in candidate.Calibrations) { ReviewGeometry.Require(c != null && calibratedPages.Add(c.Page), "Duplicate or missing page calibration."); ReviewGeometry.CalibrationFactor(c, PageInfo(c.Page)); }
        // Ids must be unique ignoring case.
        foreach (var e in candidate.Entries) { ValidateEntry(e, candidate); ReviewGeometry.Require(ids.Add(e.Id), "Duplicate review identity."); }
        ReviewGeometry.Require(candidate.Entries.Sum(e => e.Points.Count) <= 16000 && candidate.Entries.Sum(e => e.Comment.Length) <= 262144, "Review data exceeds bounded point/comment limits.");
    }

    /// <summary>
    /// The whole project is validated before writing. IsDirty is cleared only if the write did not
    /// throw.
    /// </summary>
    public void SaveNew(string path) { ValidateProject(data); ReviewStorage.SaveNew(path, ".prsreview.json", data); IsDirty = false; }
    /// <summary>
    /// The loaded file is validated before it replaces anything. Undo is cleared so it cannot
    /// restore state from the previous project.
    /// </summary>
    public void Load(string path) { var loaded = ReviewStorage.Load<ReviewProjectData>(path, ".prsreview.json"); ValidateProject(loaded); data = Copy(loaded); undo.Clear(); IsDirty = false; rowCache = null; }

    /// <summary>
    /// An empty or whitespace needle matches everything. A null haystack is searched as an empty
    /// string.
    /// </summary>
    private static bool Contains(string haystack, string needle) { return string.IsNullOrWhiteSpace(needle) || (haystack ?? string.Empty).IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0; }
    public IList<ReviewRow> Rows(ReviewFilter filter) {
        filter = filter ?? new ReviewFilter();
        if (rowCache == null) {
            // PageNumber is one-based for display. Quantity is measured with the page's
            // calibration, if one exists.
            rowCache = new List<ReviewRow>(); foreach (var e in data.Entries) { var cal = data.Calibrations.FirstOrDefault(c => c.Page == e.Page); rowCache.Add(new ReviewRow { Id = e.Id, PageNumber = e.Page + 1, Kind = e.Kind.ToString(), Subject = e.Subject, Category = e.Category, Author = e.Author, Comment = e.Comment, Status = e.Status.ToString(), UpdatedUtc = e.UpdatedUtc, Quantity = ReviewGeometry.Measure(e.Kind, e.Points, e.Unit, PageInfo(e.Page), cal), Unit = ReviewGeometry.UnitLabel(e.Kind, e.Unit) }); }
        }
        // filter.Page is zero-based, hence the +1. Kind and Status are compared by enum name. Free
        // text searches subject, comment, category and author joined by newlines. The order is
        // page, then update time, then Id ordinal, so equal times sort the same way every time.
        return rowCache.Where(r => (!filter.Page.HasValue || r.PageNumber == filter.Page.Value + 1) && (!filter.Kind.HasValue || r.Kind == filter.Kind.Value.ToString()) && (!filter.Status.HasValue || r.Status == filter.Status.Value.ToString()) && Contains(r.Author, filter.Author) && Contains(r.Category, filter.Category) && Contains(r.Subject + "\n" + r.Comment + "\n" + r.Category + "\n" + r.Author, filter.Text)).OrderBy(r => r.PageNumber).ThenBy(r => r.UpdatedUtc).ThenBy(r => r.Id, StringComparer.Ordinal).Select(r => r.Copy()).ToList().AsReadOnly();
    }
    public string Summary(ReviewFilter filter) {
        // Status counts match the enum names that Rows stores as strings.
        var rows = Rows(filter); var lines = new List<string> { "BRIVOTO PDF Pro - Review summary", "Source SHA-256: " + data.SourceSha256, "Filtered marks: " + rows.Count, "Open: " + rows.Count(r => r.Status == "Open") + " | Reviewed: " + rows.Count(r => r.Status == "Reviewed") + " | Resolved: " + rows.Count(r => r.Status == "Resolved"), "Quantities are calibrated drawing measurements, not model-derived quantities.", "Totals remain separate by kind, category and unit.", string.Empty };
        // Only measured rows are summed, grouped by kind, category and unit so different units are
        // never added together. Example: 12.3456789 prints as 12.345679.
        foreach (var group in rows.Where(r => r.Quantity.HasValue).GroupBy(r => new { r.Kind, r.Category, r.Unit }).OrderBy(g => g.Key.Kind).ThenBy(g => g.Key.Category).ThenBy(g => g.Key.Unit)) lines.Add(group.Key.Kind + " | " + group.Key.Category + " | " + group.Sum(r => r.Quantity.Value).ToString("0.######", CultureInfo.InvariantCulture) + " " + group.Key.Unit);
        return string.Join(Environment.NewLine, lines);
    }
    public void ExportCsvNew(string path, ReviewFilter filter) {
        var lines = new List<string> { "Id,SourceSha256,Page,Kind,Subject,Category,Author,Status,Quantity,Unit,Comment,UpdatedUtc" };
        foreach (var row in Rows(filter)) {
            // "R" writes a quantity that parses back to the same double. Timestamps are written as
            // ISO 8601 in UTC.
            lines.Add(string.Join(",", new[] { row.Id, data.SourceSha256, row.PageNumber.ToString(CultureInfo.InvariantCulture), row.Kind, row.Subject, row.Category, row.Author, row.Status, row.Quantity.HasValue ? row.Quantity.Value.ToString("R", CultureInfo.InvariantCulture) : string.Empty, row.Unit, row.Comment, row.UpdatedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) }.Select(Csv)));
        }
        // Uses CRLF line endings, including after the last row.
        ReviewStorage.SaveTextNew(path, ".csv", string.Join("\r\n", lines) + "\r\n");
    }
    /// <summary>
    /// A value whose first non-space character is = + - or @, or that starts with a tab or CR, gets
    /// a leading apostrophe so spreadsheets show it as text. Example: =SUM(A1) is written as
    /// "'=SUM(A1)". Every value is then quoted, with inner quotes doubled.
    /// </summary>
    private static string Csv(string value) { value = value ?? string.Empty; string trimmed = value.TrimStart(); if ((trimmed.Length > 0 && "=+-@".IndexOf(trimmed[0]) >= 0) || value.StartsWith("\t") || value.StartsWith("\r")) value = "'" + value; return "\"" + value.Replace("\"", "\"\"") + "\""; }
}

internal static class ReviewStorage {
    /// <summary>
    /// The 4 MiB cap applies to both reading and writing.
    /// </summary>
    internal const int MaximumBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Resolves the path to a full path and requires the given extension, ignoring case.
    /// </summary>
    private static string Target(string path, string extension) { string full = Path.GetFullPath(path); ReviewGeometry.Require(full.EndsWith(extension, StringComparison.OrdinalIgnoreCase), "Choose a " + extension + " file."); return full; }
    /// <summary>
    /// Size is checked before deserializing, and empty files are rejected. A null result is left
    /// for the caller to check.
    /// </summary>
    internal static T Load<T>(string path, string extension) { using (var input = new FileStream(Target(path, extension), FileMode.Open, FileAccess.Read, FileShare.Read)) { ReviewGeometry.Require(input.Length > 0 && input.Length <= MaximumBytes, "Review data must be non-empty and no larger than 4 MB."); return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(input); } }
    /// <summary>
    /// Serializes to memory first, so the size check in WriteNew happens before any file is
    /// created.
    /// </summary>
    internal static void SaveNew<T>(string path, string extension, T value) { using (var memory = new MemoryStream()) { new DataContractJsonSerializer(typeof(T)).WriteObject(memory, value); WriteNew(Target(path, extension), memory.ToArray()); } }
    /// <summary>
    /// GetBytes does not emit the BOM, so the UTF-8 preamble is prepended by hand.
    /// </summary>
    internal static void SaveTextNew(string path, string extension, string text) { byte[] body = new UTF8Encoding(true).GetBytes(text), bom = new UTF8Encoding(true).GetPreamble(), bytes = new byte[bom.Length + body.Length]; Buffer.BlockCopy(bom, 0, bytes, 0, bom.Length); Buffer.BlockCopy(body, 0, bytes, bom.Length, body.Length); WriteNew(Target(path, extension), bytes); }
    private static void WriteNew(string full, byte[] bytes) {
        ReviewGeometry.Require(bytes.Length <= MaximumBytes, "Review data exceeds the 4 MB safe limit.");
        // Existing files or folders are refused. File.Move also throws if the destination appears
        // later.
        if (File.Exists(full) || Directory.Exists(full)) throw new IOException("Destination exists. Choose a new name; existing files are never replaced.");
        // The temp file is placed in the target folder so the final step is a move within one
        // directory.
        string temp = Path.Combine(Path.GetDirectoryName(full), ".brivoto-review-" + Guid.NewGuid().ToString("N") + ".tmp");
        // Flush(true) pushes the bytes to disk before the file becomes visible under its final
        // name.
        try { using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(bytes, 0, bytes.Length); output.Flush(true); } File.Move(temp, full); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

/// <summary>Board-local reusable tools.</summary>
public sealed class ReviewToolLibrary {
    /// <summary>
    /// Replaced wholesale by Load, and only after every loaded tool has passed validation.
    /// </summary>
    private List<ReviewTool> tools = new List<ReviewTool>();
    public IList<ReviewTool> Tools { get { return tools.ConvertAll(t => t.Copy()).AsReadOnly(); } }
    /// <summary>
    /// MillimetersPerUnit is called to reject an unsupported unit.
    /// </summary>
    internal static void Validate(ReviewTool tool) { ReviewGeometry.Require(tool != null && Enum.IsDefined(typeof(ReviewKind), tool.Kind), "Choose a valid review tool."); ReviewGeometry.MillimetersPerUnit(tool.Unit); ReviewSession.Text(tool.Name, "Tool name", 200, true); ReviewSession.Text(tool.Subject, "Subject", 200, true); ReviewSession.Text(tool.Category, "Category", 200, false); ReviewSession.Text(tool.Comment, "Comment", 10000, false); }
    /// <summary>
    /// Names must be unique ignoring case and surrounding whitespace. A fresh Id overwrites the
    /// template's Id.
    /// </summary>
    public ReviewTool Add(ReviewTool template) { Validate(template); ReviewGeometry.Require(tools.Count < 256, "The tool library supports up to 256 tools."); ReviewGeometry.Require(!tools.Any(t => string.Equals(t.Name.Trim(), template.Name.Trim(), StringComparison.OrdinalIgnoreCase)), "A tool with this name already exists."); var copy = template.Copy(); copy.Id = Guid.NewGuid().ToString("N"); tools.Add(copy); return copy.Copy(); }
    /// <summary>
    /// Exactly one tool must be removed, so an unknown id fails.
    /// </summary>
    public void Remove(string id) { ReviewGeometry.Require(tools.RemoveAll(t => t.Id == id) == 1, "Select a saved tool to remove."); }
    /// <summary>
    /// Existing tool Ids are saved, so Load can check them for uniqueness.
    /// </summary>
    public void SaveNew(string path) { ReviewStorage.SaveNew(path, ".prstools.json", new ReviewLibraryData { SchemaVersion = 1, Tools = tools }); }
    /// <summary>
    /// Every tool is validated, with Ids and trimmed names unique ignoring case, before the list is
    /// replaced. Any failure leaves the current tools unchanged.
    /// </summary>
    public void Load(string path) { var loaded = ReviewStorage.Load<ReviewLibraryData>(path, ".prstools.json"); ReviewGeometry.Require(loaded != null && loaded.SchemaVersion == 1 && loaded.Tools != null && loaded.Tools.Count <= 256, "Unsupported tool library."); var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach (var t in loaded.Tools) { Validate(t); ReviewGeometry.Require(t.Id != null && t.Id.Length == 32 && t.Id.All(c => Uri.IsHexDigit(c)) && ids.Add(t.Id) && names.Add(t.Name.Trim()), "Invalid or duplicate tool identity/name."); } tools = loaded.Tools.ConvertAll(t => t.Copy()); }
}
}
