/*
 * Defines the data-contract types that store review marks, calibrations and tool presets, filter
 * and row types for listing marks, and ReviewPdfOutput, which writes filtered marks into a new PDF
 * copy. The DataMember Order values fix the serialized layout of the project and tool-library
 * data. Entry copies clone their point lists, while tool and row copies are shallow. Capture
 * snapshots the matching marks and rows up front. WriteNew later reopens the source, requires the
 * same hash, adds ink and comment marks for each entry, and saves to a path that must not yet
 * exist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace Zalnetra.PdfPro.Review {
    /// <summary>
    /// Coordinates are fractions of the displayed page, and ReviewGeometry.ValidatePoint requires
    /// 0..1.
    /// </summary>
    [DataContract] public sealed class ReviewPoint {
        public ReviewPoint() { }
        public ReviewPoint(double x, double y) { X = x; Y = y; }
        [DataMember(Order = 1)] public double X { get; set; }
        [DataMember(Order = 2)] public double Y { get; set; }
        internal ReviewPoint Copy() { return new ReviewPoint(X, Y); }
    }

    [DataContract] public sealed class ReviewCalibration {
        [DataMember(Order = 1)] public int Page { get; set; }
        [DataMember(Order = 2)] public ReviewPoint Start { get; set; }
        [DataMember(Order = 3)] public ReviewPoint End { get; set; }
        [DataMember(Order = 4)] public double KnownLength { get; set; }
        [DataMember(Order = 5)] public ReviewUnit Unit { get; set; }
        /// <summary>
        /// Start and End must be non-null here because they are copied point by point.
        /// </summary>
        internal ReviewCalibration Copy() {
            return new ReviewCalibration { Page = Page, Start = Start.Copy(), End = End.Copy(), KnownLength = KnownLength, Unit = Unit };
        }
    }

    [DataContract] public sealed class ReviewEntry {
        public ReviewEntry() { Points = new List<ReviewPoint>(); Subject = Category = Author = Comment = string.Empty; }
        [DataMember(Order = 1)] public string Id { get; set; }
        [DataMember(Order = 2)] public int Page { get; set; }
        [DataMember(Order = 3)] public ReviewKind Kind { get; set; }
        [DataMember(Order = 4)] public List<ReviewPoint> Points { get; set; }
        [DataMember(Order = 5)] public ReviewUnit Unit { get; set; }
        [DataMember(Order = 6)] public string Subject { get; set; }
        [DataMember(Order = 7)] public string Category { get; set; }
        [DataMember(Order = 8)] public string Author { get; set; }
        [DataMember(Order = 9)] public string Comment { get; set; }
        [DataMember(Order = 10)] public ReviewStatus Status { get; set; }
        [DataMember(Order = 11)] public DateTime CreatedUtc { get; set; }
        [DataMember(Order = 12)] public DateTime UpdatedUtc { get; set; }
        /// <summary>
        /// MemberwiseClone shares only strings and value fields; Points is rebuilt so edits to one
        /// entry's points never reach the other.
        /// </summary>
        internal ReviewEntry Copy() {
            ReviewEntry entry = (ReviewEntry)MemberwiseClone();
            entry.Points = Points.ConvertAll(p => p.Copy());
            return entry;
        }
    }

    [DataContract] public sealed class ReviewTool {
        public ReviewTool() { Name = Subject = Category = Comment = string.Empty; }
        [DataMember(Order = 1)] public string Id { get; set; }
        [DataMember(Order = 2)] public string Name { get; set; }
        [DataMember(Order = 3)] public ReviewKind Kind { get; set; }
        [DataMember(Order = 4)] public ReviewUnit Unit { get; set; }
        [DataMember(Order = 5)] public string Subject { get; set; }
        [DataMember(Order = 6)] public string Category { get; set; }
        [DataMember(Order = 7)] public string Comment { get; set; }
        /// <summary>
        /// A shallow clone is enough because every member is a string or a value type.
        /// </summary>
        internal ReviewTool Copy() { return (ReviewTool)MemberwiseClone(); }
        public override string ToString() { return Name; }
    }

    [DataContract] internal sealed class ReviewProjectData {
        [DataMember(Order = 1)] public int SchemaVersion;
        [DataMember(Order = 2)] public string SourceSha256;
        [DataMember(Order = 3)] public int PageCount;
        [DataMember(Order = 4)] public List<ReviewCalibration> Calibrations;
        [DataMember(Order = 5)] public List<ReviewEntry> Entries;
    }

    [DataContract] internal sealed class ReviewLibraryData {
        [DataMember(Order = 1)] public int SchemaVersion;
        [DataMember(Order = 2)] public List<ReviewTool> Tools;
    }

    public sealed class ReviewFilter {
        public string Text { get; set; }
        public string Author { get; set; }
        public string Category { get; set; }
        public int? Page { get; set; }
        public ReviewStatus? Status { get; set; }
        public ReviewKind? Kind { get; set; }
    }

    public sealed class ReviewRow {
        public string Id { get; internal set; }
        public int PageNumber { get; internal set; }
        public string Kind { get; internal set; }
        public string Subject { get; internal set; }
        public string Category { get; internal set; }
        public string Author { get; internal set; }
        public string Status { get; internal set; }
        public string Comment { get; internal set; }
        public double? Quantity { get; internal set; }
        public string Unit { get; internal set; }
        public DateTime UpdatedUtc { get; internal set; }
        internal ReviewRow Copy() { return (ReviewRow)MemberwiseClone(); }
    }

    public sealed class ReviewPdfOutput {
        /// <summary>
        /// Everything is captured at construction, so later session edits do not change what
        /// WriteNew writes.
        /// </summary>
        private readonly string sourcePath, sourceHash; private readonly List<ReviewEntry> entries;
        private readonly Dictionary<string, ReviewRow> rows;
        public int MarkCount { get { return entries.Count; } }
        private ReviewPdfOutput(ReviewSession session, ReviewFilter filter) {
            sourcePath = session.Document.SourcePath; sourceHash = session.Document.SourceSha256;
            if (!session.Document.CanEdit) throw new InvalidOperationException(session.Document.EditRestriction);
            // ToDictionary throws if two rows share an Id.
            rows = session.Rows(filter).ToDictionary(r => r.Id);
            // Keeps only entries that have a filtered row and deep-copies them, so each written
            // entry has a row to take its quantity and unit from.
            entries = session.Entries.Where(e => rows.ContainsKey(e.Id)).Select(e => e.Copy()).ToList();
            if (entries.Count == 0) throw new InvalidOperationException("No review marks match the current filter.");
        }
        public static ReviewPdfOutput Capture(ReviewSession session, ReviewFilter filter) {
            if (session == null) throw new ArgumentNullException("session"); return new ReviewPdfOutput(session, filter);
        }
        public void WriteNew(IPdfReader reader, IPdfWriter writer, string destination, string password, System.Threading.CancellationToken cancellation) {
            if (reader == null || writer == null) throw new ArgumentNullException("writer");
            string output = Path.GetFullPath(destination);
            // Rejects non-.pdf names, the source path itself, and any existing file or directory,
            // comparing paths case-insensitively.
            if (!string.Equals(Path.GetExtension(output), ".pdf", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(output, Path.GetFullPath(sourcePath), StringComparison.OrdinalIgnoreCase) ||
                File.Exists(output) || Directory.Exists(output))
                throw new IOException("Choose a new PDF filename. Sources and existing files are never replaced.");
            cancellation.ThrowIfCancellationRequested();
            // The source is read again from disk, and its hash must match the one captured at
            // Capture time, or the marks could land on a different revision.
            using (PdfEditSession down = new PdfEditSession(reader.Open(sourcePath, password))) {
                if (!string.Equals(down.Sources[0].SourceSha256, sourceHash, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("The saved source changed. Reopen and review that revision before creating a PDF copy.");
                foreach (ReviewEntry entry in entries) {
                    cancellation.ThrowIfCancellationRequested();
                    ReviewRow row = rows[entry.Id];
                    // Quantity is printed with up to six decimals in invariant culture, so the
                    // decimal separator never depends on the machine's locale.
                    string text = entry.Subject + (row.Quantity == null ? "" : " | " + row.Quantity.Value.ToString("0.######", CultureInfo.InvariantCulture) + " " + row.Unit) +
                        "\nCategory: " + entry.Category + " | Author: " + entry.Author + " | Status: " + entry.Status + "\nReview ID: " + entry.Id + "\nCalibrated drawing review; not a model-derived quantity.\n" + entry.Comment;
                    if (text.Length > 10000) throw new InvalidOperationException("A review comment is too long for PDF output. Shorten it; the sidecar retains its full value.");
                    List<System.Drawing.PointF> points = entry.Points.Select(p => new System.Drawing.PointF((float)p.X, (float)p.Y)).ToList();
                    if (entry.Kind == ReviewKind.Length || entry.Kind == ReviewKind.Area) {
                        // Repeating the first point closes the area outline; lengths stay open.
                        if (entry.Kind == ReviewKind.Area) points.Add(points[0]);
                        Add(down, entry.Page, PdfMarkKind.Ink, points, text);
                    } else if (entry.Kind == ReviewKind.Count) {
                        // Each count point becomes a short horizontal stroke 0.006 page-width
                        // long, clamped to the page and numbered from 1.
                        for (int i = 0; i < points.Count; ++i) {
                            var point = points[i]; Add(down, entry.Page, PdfMarkKind.Ink,
                                new List<System.Drawing.PointF> { new System.Drawing.PointF(Math.Max(0, point.X - .003f), point.Y), new System.Drawing.PointF(Math.Min(1, point.X + .003f), point.Y) },
                                text + "\nCount point " + (i + 1));
                        }
                    }
                    // Every entry, notes included, also gets a comment mark anchored at its first
                    // point.
                    Add(down, entry.Page, PdfMarkKind.Comment, new List<System.Drawing.PointF> { points[0] }, text);
                }
                cancellation.ThrowIfCancellationRequested();
                // Saving happens only after all marks are added, so a cancellation inside the loop
                // leaves no output file.
                writer.SaveCopy(down, output);
            }
        }
        /// <summary>
        /// Pads bounds by 0.003 on the left and top and by 0.012 on the right and bottom, clamped
        /// to 0..1. A single point at (0.5, 0.5) gives 0.497..0.512 on both axes.
        /// </summary>
        private static void Add(PdfEditSession session, int page, PdfMarkKind kind, List<System.Drawing.PointF> points, string text) {
            float left = Math.Max(0, points.Min(p => p.X) - .003f), top = Math.Max(0, points.Min(p => p.Y) - .003f);
            float right = Math.Min(1, points.Max(p => p.X) + .012f), bottom = Math.Min(1, points.Max(p => p.Y) + .012f);
            PdfMark mark = new PdfMark { Kind = kind, Text = text, Bounds = System.Drawing.RectangleF.FromLTRB(left, top, right, bottom) };
            mark.Points.AddRange(points); session.AddMark(page, mark);
        }
    }
}
