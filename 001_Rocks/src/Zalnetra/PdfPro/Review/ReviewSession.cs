/*
 * Keeps the review marks and per-page scale calibrations for one PDF, identified by the PDF's
 * SHA-256. Every edit follows the same path. It builds a candidate, validates it against the page
 * geometry and the fixed size budgets, and only then calls Checkpoint, which saves a copy for
 * undo, marks the session dirty and drops the row cache. Rows derives measured quantities from the
 * current data, and Summary and ExportCsvNew both build on Rows. ReviewStorage writes JSON and CSV
 * only to new file names, and ReviewToolLibrary supplies the validated templates that Add turns
 * into entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace Zalnetra.PdfPro.Review
{
    /// <summary>
    /// In-memory, source-bound review/markup session.
    /// Durable data is a JSON project plus explicit CSV export.
    /// </summary>
    public sealed class ReviewSession
    {
        /// <summary>
        /// The page count and the SHA-256 are compared against this document whenever a project is
        /// validated, so a loaded project cannot attach to a different PDF revision.
        /// </summary>
        private readonly IPdfDocument document;
        private ReviewProjectData data;
        /// <summary>
        /// Holds whole-project snapshots. Checkpoint limits it to 12, and each snapshot is an
        /// independent deep copy.
        /// </summary>
        private readonly Stack<ReviewProjectData> undo = new Stack<ReviewProjectData>();
        /// <summary>
        /// Caches each page's geometry after it has passed ValidatePage once, so later calls skip
        /// both the fetch and the check.
        /// </summary>
        private readonly Dictionary<int, PdfPageInfo> pageInfo = new Dictionary<int, PdfPageInfo>();
        /// <summary>
        /// Holds the unfiltered rows with their computed quantities. A null value means the rows
        /// must be rebuilt from data on the next call to Rows.
        /// </summary>
        private List<ReviewRow> rowCache;

        public bool IsDirty { get; private set; }
        public IPdfDocument Document { get { return document; } }

        public IList<ReviewEntry> Entries
        {
            // Returns copies in a read-only wrapper, so callers can neither reorder the list nor
            // change entries behind the validation.
            get { return data.Entries.ConvertAll(e => e.Copy()).AsReadOnly(); }
        }

        public ReviewSession(IPdfDocument source)
        {
            if (source == null) throw new ArgumentNullException("source");
            // The source hash must be exactly 64 hex digits. It is stored in the project and later
            // compared case-insensitively in ValidateProject.
            ReviewGeometry.Require(!string.IsNullOrEmpty(source.SourceSha256) && source.SourceSha256.Length == 64 && source.SourceSha256.All(Uri.IsHexDigit), "A review requires the immutable source SHA-256.");
            document = source;
            data = new ReviewProjectData { SchemaVersion = 1, SourceSha256 = source.SourceSha256, PageCount = source.PageCount, Calibrations = new List<ReviewCalibration>(), Entries = new List<ReviewEntry>() };
        }

        private void Editable()
        {
            if (!document.CanEdit) throw new InvalidOperationException(document.EditRestriction);
        }

        private PdfPageInfo PageInfo(int page)
        {
            // The range is checked on every call, including cache hits, so a bad page index is
            // rejected before the dictionary is read.
            ReviewGeometry.Require(page >= 0 && page < document.PageCount, "Review page is outside the source document.");
            PdfPageInfo value;
            if (!pageInfo.TryGetValue(page, out value))
            {
                value = document.GetPageInfo(page);
                ReviewGeometry.ValidatePage(value);
                pageInfo.Add(page, value);
            }
            return value;
        }

        public ReviewCalibration Calibration(int page)
        {
            // Called only for its range check, so asking about a page outside the document throws
            // instead of returning null.
            PageInfo(page);
            var found = data.Calibrations.FirstOrDefault(c => c.Page == page);
            return found == null ? null : found.Copy();
        }

        private static ReviewProjectData Copy(ReviewProjectData value)
        {
            return new ReviewProjectData { SchemaVersion = value.SchemaVersion, SourceSha256 = value.SourceSha256, PageCount = value.PageCount, Calibrations = value.Calibrations.ConvertAll(c => c.Copy()), Entries = value.Entries.ConvertAll(e => e.Copy()) };
        }

        private void Checkpoint()
        {
            // Keeps the 11 newest snapshots. Take reads from the top of the stack, and Reverse
            // restores push order. After the push below there are at most 12, and the oldest is
            // dropped.
            if (undo.Count >= 12) { var retained = undo.Take(11).Reverse().ToArray(); undo.Clear(); foreach (var item in retained) undo.Push(item); }
            undo.Push(Copy(data));
            IsDirty = true;
            rowCache = null;
        }

        public void Calibrate(ReviewCalibration calibration)
        {
            Editable();
            if (calibration == null) throw new ArgumentNullException("calibration");
            // Validating the factor against the page first rejects a bad calibration before any
            // copy is made.
            ReviewGeometry.CalibrationFactor(calibration, PageInfo(calibration.Page));
            var candidate = Copy(data);
            // A page has at most one calibration, so the old one is replaced rather than added to.
            candidate.Calibrations.RemoveAll(c => c.Page == calibration.Page);
            candidate.Calibrations.Add(calibration.Copy());
            // The whole candidate is revalidated because existing entries on this page are
            // measured again with the new calibration. If the new scale makes any of them invalid,
            // nothing changes.
            ValidateProject(candidate);
            // The checkpoint runs only after validation has passed, so a rejected edit leaves both
            // the data and the undo history untouched.
            Checkpoint(); data = candidate;
        }

        public ReviewEntry Add(int page, ReviewTool tool, IEnumerable<ReviewPoint> points, string author)
        {
            Editable(); ReviewToolLibrary.Validate(tool);
            ReviewGeometry.Require(data.Entries.Count < 2000, "This release supports up to 2,000 marks per review project.");
            // CreatedUtc and UpdatedUtc come from two separate clock reads, so UpdatedUtc is never
            // earlier than CreatedUtc and passes the timestamp check. Points are copied so the
            // caller's objects cannot change the entry later.
            var entry = new ReviewEntry { Id = Guid.NewGuid().ToString("N"), Page = page, Kind = tool.Kind, Unit = tool.Unit, Subject = tool.Subject, Category = tool.Category, Comment = tool.Comment, Author = author ?? string.Empty, Status = ReviewStatus.Open, CreatedUtc = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow, Points = points == null ? null : points.Select(p => p == null ? null : p.Copy()).ToList() };
            ValidateEntry(entry, data);
            // The budgets cover the whole project, with at most 16,000 points and 262,144 comment
            // characters. This check runs after ValidateEntry has accepted the entry.
            ReviewGeometry.Require(data.Entries.Sum(e => e.Points.Count) + entry.Points.Count <= 16000 && data.Entries.Sum(e => e.Comment.Length) + entry.Comment.Length <= 262144, "Review exceeds the bounded point or comment budget. Split this review into separate projects.");
            Checkpoint(); data.Entries.Add(entry); return entry.Copy();
        }

        public void Update(string id, string subject, string category, string comment, ReviewStatus status)
        {
            Editable(); var current = data.Entries.FirstOrDefault(e => e.Id == id); ReviewGeometry.Require(current != null, "Select an editable review mark.");
            // The Id, page, kind, unit and points are kept from the copy. Only the text fields,
            // the status and the update time change.
            var replacement = current.Copy(); replacement.Subject = subject; replacement.Category = category; replacement.Comment = comment; replacement.Status = status; replacement.UpdatedUtc = DateTime.UtcNow;
            ValidateEntry(replacement, data);
            // The old comment's length is subtracted so the budget counts the replacement only
            // once. For example, with a total of 262,000 and an old comment of 100, the new
            // comment can be up to 244 characters.
            ReviewGeometry.Require(data.Entries.Sum(e => e.Comment.Length) - current.Comment.Length + replacement.Comment.Length <= 262144, "Review comment budget exceeded.");
            Checkpoint(); data.Entries[data.Entries.IndexOf(current)] = replacement;
        }

        public void Remove(string id)
        {
            Editable(); var current = data.Entries.FirstOrDefault(e => e.Id == id); ReviewGeometry.Require(current != null, "Select an editable review mark."); Checkpoint(); data.Entries.Remove(current);
        }

        public bool Undo()
        {
            // Undo is also blocked when the document forbids editing. The restored snapshot is
            // still marked dirty because it may differ from the saved file.
            Editable(); if (undo.Count == 0) return false; data = undo.Pop(); IsDirty = true; rowCache = null; return true;
        }

        internal static void Text(string value, string label, int limit, bool required)
        {
            // A null value always fails. When a value is required, it must also contain something
            // other than whitespace.
            ReviewGeometry.Require(value != null && value.Length <= limit && (!required || !string.IsNullOrWhiteSpace(value)), label + " is missing or too long.");
        }

        private void ValidateEntry(ReviewEntry entry, ReviewProjectData project)
        {
            // An Id must be 32 hex digits, the shape Guid.ToString("N") produces in Add.
            ReviewGeometry.Require(entry != null && !string.IsNullOrEmpty(entry.Id) && entry.Id.Length == 32 && entry.Id.All(Uri.IsHexDigit), "Invalid review identity.");
            Text(entry.Subject, "Subject", 200, true); Text(entry.Category, "Category", 200, false); Text(entry.Author, "Author", 200, false); Text(entry.Comment, "Comment", 10000, false);
            ReviewGeometry.Require(Enum.IsDefined(typeof(ReviewStatus), entry.Status), "Unknown review status.");
            ReviewGeometry.Require(entry.CreatedUtc != default(DateTime) && entry.UpdatedUtc >= entry.CreatedUtc, "Invalid review timestamps.");
            // Measure is called here only to reject geometry that cannot be measured. It uses the
            // given project's calibration for the page, which may be a candidate that has not been
            // committed yet.
            ReviewGeometry.Measure(entry.Kind, entry.Points, entry.Unit, PageInfo(entry.Page), project.Calibrations.FirstOrDefault(c => c.Page == entry.Page));
        }

        private void ValidateProject(ReviewProjectData candidate)
        {
            ReviewGeometry.Require(candidate != null && candidate.SchemaVersion == 1, "Unsupported review project schema.");
            ReviewGeometry.Require(string.Equals(candidate.SourceSha256, document.SourceSha256, StringComparison.OrdinalIgnoreCase) && candidate.PageCount == document.PageCount, "This review belongs to another PDF revision. The source SHA-256 must match exactly.");
            // Duplicate pages are rejected below, so this count limit means every calibrated page
            // is distinct.
            ReviewGeometry.Require(candidate.Calibrations != null && candidate.Entries != null && candidate.Calibrations.Count <= document.PageCount && candidate.Entries.Count <= 2000, "Review project exceeds supported limits.");
            var pages = new HashSet<int>(); var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // PageInfo also enforces the page range for each calibration.
            foreach (var cal in candidate.Calibrations) { ReviewGeometry.Require(cal != null && pages.Add(cal.Page), "Duplicate or missing page calibration."); ReviewGeometry.CalibrationFactor(cal, PageInfo(cal.Page)); }
            // Each entry is checked against the candidate's own calibrations, not the current
            // ones. Ids must be unique regardless of case.
            foreach (var entry in candidate.Entries) { ValidateEntry(entry, candidate); ReviewGeometry.Require(ids.Add(entry.Id), "Duplicate review identity."); }
            ReviewGeometry.Require(candidate.Entries.Sum(e => e.Points.Count) <= 16000 && candidate.Entries.Sum(e => e.Comment.Length) <= 262144, "Review data exceeds bounded point/comment limits.");
        }

        public void SaveNew(string path)
        {
            // The data is revalidated before writing. IsDirty is cleared only if
            // ReviewStorage.SaveNew returns without an exception.
            ValidateProject(data); ReviewStorage.SaveNew(path, ".prsreview.json", data); IsDirty = false;
        }

        public void Load(string path)
        {
            // The loaded data is validated before it replaces the current data. Clearing the undo
            // history stops Undo from bringing back a state from before the load.
            var loaded = ReviewStorage.Load<ReviewProjectData>(path, ".prsreview.json"); ValidateProject(loaded); data = Copy(loaded); undo.Clear(); IsDirty = false; rowCache = null;
        }

        private static bool Contains(string haystack, string needle)
        {
            // An empty or whitespace needle matches everything, so an unset filter field excludes
            // nothing.
            return string.IsNullOrWhiteSpace(needle) || (haystack ?? string.Empty).IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public IList<ReviewRow> Rows(ReviewFilter filter)
        {
            // A null filter behaves like an empty ReviewFilter.
            filter = filter ?? new ReviewFilter();
            // Quantities are computed once per data change. Filtering and sorting run on every
            // call.
            if (rowCache == null)
            {
                rowCache = new List<ReviewRow>();
                foreach (var entry in data.Entries) rowCache.Add(new ReviewRow { Id = entry.Id, PageNumber = entry.Page + 1, Kind = entry.Kind.ToString(), Subject = entry.Subject, Category = entry.Category, Author = entry.Author, Comment = entry.Comment, Status = entry.Status.ToString(), UpdatedUtc = entry.UpdatedUtc, Quantity = ReviewGeometry.Measure(entry.Kind, entry.Points, entry.Unit, PageInfo(entry.Page), data.Calibrations.FirstOrDefault(c => c.Page == entry.Page)), Unit = ReviewGeometry.UnitLabel(entry.Kind, entry.Unit) });
            }
            // filter.Page is zero-based and PageNumber is one-based, so a filter page of 0 matches
            // rows on page 1. Ordering by page, then update time, then ordinal Id gives a stable
            // order, and copying the rows keeps callers from changing the cache.
            return rowCache.Where(r =>
                (!filter.Page.HasValue || r.PageNumber == filter.Page.Value + 1) && (!filter.Kind.HasValue || r.Kind == filter.Kind.Value.ToString()) && (!filter.Status.HasValue || r.Status == filter.Status.Value.ToString()) && Contains(r.Author, filter.Author) && Contains(r.Category, filter.Category) && Contains(r.Subject + "\n" + r.Comment + "\n" + r.Category + "\n" + r.Author, filter.Text))
                .OrderBy(r => r.PageNumber).ThenBy(r => r.UpdatedUtc).ThenBy(r => r.Id, StringComparer.Ordinal).Select(r => r.Copy()).ToList().AsReadOnly();
        }

        public string Summary(ReviewFilter filter)
        {
            var rows = Rows(filter); var lines = new List<string>();
            lines.Add("BRIVOTO PDF Pro - Review summary"); lines.Add("Source SHA-256: " + data.SourceSha256); lines.Add("Filtered marks: " + rows.Count);
            lines.Add("Open: " + rows.Count(r => r.Status == "Open") + " | Reviewed: " + rows.Count(r => r.Status == "Reviewed") + " | Resolved: " + rows.Count(r => r.Status == "Resolved"));
            lines.Add("Quantities are calibrated drawing measurements, not model-derived quantities."); lines.Add("Totals remain separate by kind, category and unit."); lines.Add(string.Empty);
            // Only rows that have a quantity are totalled, and each group has a single kind,
            // category and unit, so values in different units are never added together. With the
            // format used, a total of 12.5 prints as 12.5 and at most six decimals are shown.
            foreach (var group in rows.Where(r => r.Quantity.HasValue).GroupBy(r => new { r.Kind, r.Category, r.Unit }).OrderBy(g => g.Key.Kind).ThenBy(g => g.Key.Category).ThenBy(g => g.Key.Unit)) lines.Add(group.Key.Kind + " | " + group.Key.Category + " | " + group.Sum(r => r.Quantity.Value).ToString("0.######", CultureInfo.InvariantCulture) + " " + group.Key.Unit);
            return string.Join(Environment.NewLine, lines);
        }

        public void ExportCsvNew(string path, ReviewFilter filter)
        {
            var lines = new List<string> { "Id,SourceSha256,Page,Kind,Subject,Category,Author,Status,Quantity,Unit,Comment,UpdatedUtc" };
            // The "R" format writes quantities so they round-trip exactly. Timestamps are written
            // in ISO 8601 round-trip form, and both use the invariant culture so the output does
            // not depend on locale.
            foreach (var r in Rows(filter)) { var values = new[] { r.Id, data.SourceSha256, r.PageNumber.ToString(CultureInfo.InvariantCulture), r.Kind, r.Subject, r.Category, r.Author, r.Status, r.Quantity.HasValue ? r.Quantity.Value.ToString("R", CultureInfo.InvariantCulture) : string.Empty, r.Unit, r.Comment, r.UpdatedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) }; lines.Add(string.Join(",", values.Select(Csv))); }
            // Lines end with CRLF, including the last one.
            ReviewStorage.SaveTextNew(path, ".csv", string.Join("\r\n", lines) + "\r\n");
        }
        private static string Csv(string value)
        {
            // A value whose first non-blank character is =, +, - or @, or whose raw first
            // character is a tab or carriage return, gets a leading apostrophe. Every value is
            // then quoted, with inner quotes doubled.
            value = value ?? string.Empty; var i = value.TrimStart(); if (i.Length > 0 && "=+-@".IndexOf(i[0]) >= 0 || value.StartsWith("\t") || value.StartsWith("\r")) value = "'" + value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }

    /// <summary>Bounded, non-overwriting review bytes. Used by review/tool libraries.</summary>
    internal static class ReviewStorage
    {
        internal const int MaximumBytes = 4 * 1024 * 1024;

        private static string Target(string path, string extension)
        {
            // The extension check runs on the full normalized path, and case is ignored.
            var full = Path.GetFullPath(path);
            ReviewGeometry.Require(full.EndsWith(extension, StringComparison.OrdinalIgnoreCase), "Choose a " + extension + " file.");
            return full;
        }

        internal static T Load<T>(string path, string extension)
        {
            using (var stream = new FileStream(Target(path, extension), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The size is checked before deserialization, so an empty file or one over 4 MB is
                // never parsed.
                ReviewGeometry.Require(stream.Length > 0 && stream.Length <= MaximumBytes, "Review data must be non-empty and no larger than 4 MB.");
                var serializer = new DataContractJsonSerializer(typeof(T)); return (T)serializer.ReadObject(stream);
            }
        }

        internal static void SaveNew<T>(string path, string extension, T value)
        {
            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(T)); serializer.WriteObject(stream, value); WriteNew(Target(path, extension), stream.ToArray());
            }
        }

        internal static void SaveTextNew(string path, string extension, string text)
        {
            // GetBytes does not emit the byte order mark, so the UTF-8 preamble is added to the
            // front by hand.
            var bytes = new UTF8Encoding(true).GetBytes(text); var preamble = new UTF8Encoding(true).GetPreamble(); var output = new byte[preamble.Length + bytes.Length]; Buffer.BlockCopy(preamble, 0, output, 0, preamble.Length); Buffer.BlockCopy(bytes, 0, output, preamble.Length, bytes.Length); WriteNew(Target(path, extension), output);
        }

        private static void WriteNew(string full, byte[] bytes)
        {
            ReviewGeometry.Require(bytes.Length <= MaximumBytes, "Review data exceeds the 4 MB safe limit.");
            // Existing files and directories are refused instead of being replaced.
            if (File.Exists(full) || Directory.Exists(full)) throw new IOException("Destination exists. Choose a new name; existing files are never replaced.");
            // The temp file is created in the destination's directory, so the final move stays in
            // one directory.
            var temp = Path.Combine(Path.GetDirectoryName(full), ".brivoto-review-" + Guid.NewGuid().ToString("N") + ".tmp");
            // Flush(true) writes the bytes to disk before the move. File.Move without overwrite
            // throws if the destination appeared in the meantime, and the finally block then
            // removes the leftover temp file.
            try { using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); } File.Move(temp, full); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    /// <summary>User-managed tool library.</summary>
    public sealed class ReviewToolLibrary
    {
        private List<ReviewTool> tools = new List<ReviewTool>();
        /// <summary>
        /// Returns copies, so the stored templates change only through Add, Remove and Load.
        /// </summary>
        public IList<ReviewTool> Tools { get { return tools.ConvertAll(t => t.Copy()).AsReadOnly(); } }

        internal static void Validate(ReviewTool tool)
        {
            ReviewGeometry.Require(tool != null && Enum.IsDefined(typeof(ReviewKind), tool.Kind), "Choose a valid review tool.");
            // Called only to reject a unit it does not recognize.
            ReviewGeometry.MillimetersPerUnit(tool.Unit);
            ReviewSession.Text(tool.Name, "Tool name", 200, true); ReviewSession.Text(tool.Subject, "Subject", 200, true); ReviewSession.Text(tool.Category, "Category", 200, false); ReviewSession.Text(tool.Comment, "Comment", 10000, false);
        }

        public ReviewTool Add(ReviewTool template)
        {
            Validate(template); ReviewGeometry.Require(tools.Count < 256, "The tool library supports up to 256 tools.");
            // Names are unique after trimming and ignoring case, so "Pipe " and "pipe" count as
            // the same name.
            ReviewGeometry.Require(!tools.Any(t => string.Equals(t.Name.Trim(), template.Name.Trim(), StringComparison.OrdinalIgnoreCase)), "A tool with this name already exists.");
            // The template's Id is always replaced with a fresh one, and the caller gets a copy.
            var copy = template.Copy(); copy.Id = Guid.NewGuid().ToString("N"); tools.Add(copy); return copy.Copy();
        }
        /// <summary>
        /// Succeeds only if exactly one tool had this Id.
        /// </summary>
        public void Remove(string id) { ReviewGeometry.Require(tools.RemoveAll(t => t.Id == id) == 1, "Select a saved tool to remove."); }
        public void SaveNew(string path) { ReviewStorage.SaveNew(path, ".prstools.json", new ReviewLibraryData { SchemaVersion = 1, Tools = tools }); }
        public void Load(string path)
        {
            // Every tool is validated below before any replacement, so a bad file leaves the
            // current library unchanged.
            var loaded = ReviewStorage.Load<ReviewLibraryData>(path, ".prstools.json"); ReviewGeometry.Require(loaded != null && loaded.SchemaVersion == 1 && loaded.Tools != null && loaded.Tools.Count <= 256, "Unsupported tool library.");
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Ids must be 32 hex digits, and both Ids and trimmed names must be unique, ignoring
            // case.
            foreach (var tool in loaded.Tools) { Validate(tool); ReviewGeometry.Require(tool.Id != null && tool.Id.Length == 32 && tool.Id.All(Uri.IsHexDigit) && ids.Add(tool.Id) && names.Add(tool.Name.Trim()), "Invalid or duplicate tool identity/name."); }
            tools = loaded.Tools.ConvertAll(t => t.Copy());
        }
    }
}
