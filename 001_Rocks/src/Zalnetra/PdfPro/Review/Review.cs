/*
 * Compares two rendered PDF pages pixel by pixel, checks and measures review marks placed in
 * page-relative coordinates, defines the serializable review records, and writes selected marks
 * into a new PDF copy. Page comparison renders both pages at one clamped width, blends every pixel
 * onto white, and fills in a change count plus overlay and difference images. Measurements first
 * pass ReviewGeometry's shape checks, then turn 0..1 coordinates into page points and scale them
 * by a calibration factor in millimetres per point. ReviewPdfOutput copies the matching entries
 * and rows when it is captured, so a later write uses that state rather than the live session.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;

namespace Zalnetra.PdfPro.Review
{
    /// <summary>Deterministic displayed-page comparison.</summary>
    public static class ReviewComparison
    {
        /// <summary>
        /// Both pages must agree within 0.01 points in displayed width and height, or
        /// InvalidDataException is thrown, because the images are compared position for position
        /// with no scaling or alignment.
        /// </summary>
        public static ReviewComparisonResult Compare(IPdfDocument first, int firstPage, IPdfDocument second, int secondPage, int requestedWidth, int channelTolerance, CancellationToken cancellation)
        {
            if (first == null || second == null) throw new ArgumentNullException("document");
            ReviewGeometry.Require(channelTolerance >= 0 && channelTolerance <= 255, "RGB tolerance must be between 0 and 255.");
            PdfPageInfo a = first.GetPageInfo(firstPage), b = second.GetPageInfo(secondPage);
            ReviewGeometry.ValidatePage(a); ReviewGeometry.ValidatePage(b);
            ReviewGeometry.Require(Math.Abs(a.WidthPoints - b.WidthPoints) <= .01 && Math.Abs(a.HeightPoints - b.HeightPoints) <= .01,
                "Displayed page dimensions differ. This comparison does not stretch, rotate or auto-align documents.");
            double ratio = a.HeightPoints / a.WidthPoints;
            ReviewGeometry.Require(ReviewGeometry.Finite(ratio) && ratio >= .01 && ratio <= 100, "Unsupported comparison aspect ratio.");
            // The width is clamped to 64..2048, then lowered so the height stays within about 4096
            // pixels and the pixel count within about 4,000,000. Example: a 612 by 792 point page
            // has ratio 1.294, so a request of 2048 drops to about 1758, which is sqrt(4,000,000 /
            // 1.294), giving roughly 1758 by 2275 pixels.
            int width = Math.Max(64, Math.Min(2048, requestedWidth));
            width = Math.Max(1, (int)Math.Min(width, Math.Min(4096 / ratio, Math.Sqrt(4000000 / ratio))));
            // Cancellation is checked before each render and again before the pixel pass, so a
            // cancelled request stops before the next costly step.
            cancellation.ThrowIfCancellationRequested();
            using (Bitmap left = first.Render(firstPage, width, 0))
            {
                cancellation.ThrowIfCancellationRequested();
                using (Bitmap right = second.Render(secondPage, width, 0))
                {
                    cancellation.ThrowIfCancellationRequested();
                    // The renderer's output is checked here because Pixels walks both bitmaps with
                    // one rectangle and with row buffers sized from the first image.
                    ReviewGeometry.Require(left.Size == right.Size && (long)left.Width * left.Height <= 4000000, "Renderer returned incompatible or oversized comparison images.");
                    ReviewComparisonResult result = Pixels(left, right, channelTolerance, cancellation);
                    // The hashes and page numbers record which source revisions and pages the
                    // counts describe.
                    result.FirstSha256 = first.SourceSha256; result.SecondSha256 = second.SourceSha256;
                    result.FirstPage = firstPage; result.SecondPage = secondPage;
                    return result;
                }
            }
        }
        /// <summary>
        /// Walks both images one row at a time and counts pixels whose largest RGB channel
        /// difference exceeds the tolerance. It also writes two new 32bpp ARGB images: an overlay
        /// with the first page in blue and green and the second page in red, and a difference map
        /// with changed pixels in red over a pale copy of the second page.
        /// </summary>
        private static ReviewComparisonResult Pixels(Bitmap first, Bitmap second, int tolerance, CancellationToken cancellation)
        {
            ReviewComparisonResult result = new ReviewComparisonResult { ChannelTolerance = tolerance, TotalPixels = (long)first.Width * first.Height };
            // On any failure, including cancellation, the partly built result is disposed before
            // rethrowing, so its bitmaps are not left behind.
            try
            {
                result.Overlay = new Bitmap(first.Width, first.Height, PixelFormat.Format32bppArgb);
                result.Difference = new Bitmap(first.Width, first.Height, PixelFormat.Format32bppArgb);
                Rectangle area = new Rectangle(Point.Empty, first.Size);
                // These are declared outside the inner try so the finally block unlocks only the
                // bitmaps that were actually locked.
                BitmapData a = null, b = null, c = null, d = null;
                try
                {
                    // Locking as Format32bppArgb gives every pixel four bytes in blue, green, red,
                    // alpha memory order, whatever the source format is.
                    a = first.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    b = second.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    c = result.Overlay.LockBits(area, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    d = result.Difference.LockBits(area, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    // Each row buffer holds exactly width times four bytes, so any stride padding
                    // beyond that is neither read nor written.
                    byte[] l = new byte[first.Width * 4], r = new byte[l.Length], overlay = new byte[l.Length], diff = new byte[l.Length];
                    for (int row = 0; row < first.Height; row++)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        // Each row starts at Scan0 plus row times Stride, and copying one row at a
                        // time keeps the padding out of the buffers.
                        Marshal.Copy(IntPtr.Add(a.Scan0, row * a.Stride), l, 0, l.Length);
                        Marshal.Copy(IntPtr.Add(b.Scan0, row * b.Stride), r, 0, r.Length);
                        for (int i = 0; i < l.Length; i += 4)
                        {
                            // Each channel is first blended over white, so transparent areas
                            // compare as white rather than as their stored colour.
                            int lb = White(l[i], l[i + 3]), lg = White(l[i + 1], l[i + 3]), lr = White(l[i + 2], l[i + 3]);
                            int rb = White(r[i], r[i + 3]), rg = White(r[i + 1], r[i + 3]), rr = White(r[i + 2], r[i + 3]);
                            // Example: with tolerance 10, channels (200,200,200) against
                            // (200,212,200) differ by 12 and count as changed; with tolerance 12
                            // they do not.
                            bool changed = Math.Max(Math.Abs(lr - rr), Math.Max(Math.Abs(lg - rg), Math.Abs(lb - rb))) > tolerance;
                            if (changed) result.ChangedPixels++;
                            // Integer luma with weights 299, 587 and 114 keeps the grays within
                            // 0..255; pure white gives 255*1000/1000 = 255.
                            int firstGray = (lr * 299 + lg * 587 + lb * 114) / 1000, secondGray = (rr * 299 + rg * 587 + rb * 114) / 1000;
                            // Blue and green carry the first page and red carries the second.
                            // Matching content stays gray, content found only on the first page
                            // shows cyan, and content found only on the second page shows red.
                            overlay[i] = overlay[i + 1] = (byte)firstGray; overlay[i + 2] = (byte)secondGray; overlay[i + 3] = 255;
                            // Unchanged pixels range from 220 where the second page is black to
                            // 255 where it is white, so the difference image keeps a faint trace
                            // of the layout.
                            byte neutral = (byte)(220 + secondGray * 35 / 255);
                            // Every changed pixel gets the same strong red: blue and green 32, red
                            // 220.
                            diff[i] = diff[i + 1] = changed ? (byte)32 : neutral; diff[i + 2] = changed ? (byte)220 : neutral; diff[i + 3] = 255;
                        }
                        Marshal.Copy(overlay, 0, IntPtr.Add(c.Scan0, row * c.Stride), overlay.Length);
                        Marshal.Copy(diff, 0, IntPtr.Add(d.Scan0, row * d.Stride), diff.Length);
                    }
                }
                finally
                {
                    if (a != null) first.UnlockBits(a); if (b != null) second.UnlockBits(b);
                    if (c != null) result.Overlay.UnlockBits(c); if (d != null) result.Difference.UnlockBits(d);
                }
                return result;
            }
            catch { result.Dispose(); throw; }
        }
        /// <summary>
        /// Blends one colour channel over a white background using its alpha. Example: colour 0
        /// with alpha 128 gives (0 + 255*127)/255 = 127; alpha 0 gives 255, and alpha 255 returns
        /// the colour unchanged.
        /// </summary>
        private static int White(byte color, byte alpha)
        {
            return (color * alpha + 255 * (255 - alpha)) / 255;
        }
    }

    /// <summary>Pure geometry validation and unit-aware measurement.</summary>
    public static class ReviewGeometry
    {
        /// <summary>
        /// Every validation failure in this class surfaces as InvalidDataException carrying a
        /// message meant for the user.
        /// </summary>
        internal static void Require(bool valid, string message)
        { if (!valid) throw new InvalidDataException(message); }
        internal static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// Converts a measurement unit to millimetres. Callers also use it only to check that a
        /// unit value is defined, since unknown values throw.
        /// </summary>
        public static double MillimetersPerUnit(ReviewUnit unit)
        {
            switch (unit)
            {
                case ReviewUnit.Millimeters: return 1;
                case ReviewUnit.Centimeters: return 10;
                case ReviewUnit.Meters: return 1000;
                case ReviewUnit.Inches: return 25.4;
                case ReviewUnit.Feet: return 304.8;
                default: throw new InvalidDataException("Unknown measurement unit.");
            }
        }
        /// <summary>
        /// Counts are labelled "count", notes get no label, and areas append "^2". The label array
        /// is indexed by the unit's numeric value, so its order must follow ReviewUnit's values.
        /// </summary>
        public static string UnitLabel(ReviewKind kind, ReviewUnit unit)
        {
            if (kind == ReviewKind.Count) return "count";
            if (kind == ReviewKind.Note) return string.Empty;
            string u = new[]{"mm","cm","m","in","ft"}[(int)unit];
            return kind == ReviewKind.Area ? u + "^2" : u;
        }
        public static void ValidatePage(PdfPageInfo page)
        {
            Require(page != null && Finite(page.WidthPoints) && Finite(page.HeightPoints) && page.WidthPoints > 0 && page.HeightPoints > 0,
                "Invalid displayed page dimensions.");
        }
        /// <summary>
        /// Points are fractions of the displayed page on each axis, so non-finite values and
        /// anything outside 0..1 are rejected.
        /// </summary>
        internal static void ValidatePoint(ReviewPoint point)
        {
            Require(point != null && Finite(point.X) && Finite(point.Y) && point.X >= 0 && point.X <= 1 && point.Y >= 0 && point.Y <= 1,
                "Review coordinates must remain inside the displayed page.");
        }
        /// <summary>
        /// Scales the normalized differences by the page size to get page points; the two axes are
        /// scaled separately because width and height differ.
        /// </summary>
        private static double Distance(ReviewPoint a, ReviewPoint b, PdfPageInfo page)
        {
            double dx = (b.X - a.X) * page.WidthPoints, dy = (b.Y - a.Y) * page.HeightPoints;
            return Math.Sqrt(dx * dx + dy * dy);
        }
        /// <summary>
        /// Returns millimetres per page point from a reference line of known length. Example: two
        /// points 0.1 apart across a page 612 points wide span 61.2 points, and a known length of 1
        /// metre gives 1000 / 61.2, about 16.34 mm per point.
        /// </summary>
        public static double CalibrationFactor(ReviewCalibration calibration, PdfPageInfo page)
        {
            ValidatePage(page);
            Require(calibration != null, "Calibrate this page before measuring lengths or areas.");
            ValidatePoint(calibration.Start); ValidatePoint(calibration.End);
            Require(Finite(calibration.KnownLength) && calibration.KnownLength > 0 && calibration.KnownLength <= 1e12,
                "Enter a positive, finite known length.");
            double calibrationDistance = Distance(calibration.Start, calibration.End, page);
            // The minimum distance avoids dividing by zero and avoids a huge factor from two
            // nearly identical clicks.
            Require(calibrationDistance > .000001, "Calibration needs two distinct points.");
            double factor = calibration.KnownLength * MillimetersPerUnit(calibration.Unit) / calibrationDistance;
            Require(Finite(factor) && factor > 0, "Invalid calibration factor.");
            return factor;
        }
        /// <summary>
        /// Checks the point count for each kind, the range of every point and that all points are
        /// distinct. For areas it also requires a polygon whose edges neither cross nor touch and
        /// whose signed area is not zero. Notes return after the count checks, because a single
        /// anchor has nothing else to test.
        /// </summary>
        public static void ValidateShape(ReviewKind kind, IList<ReviewPoint> points)
        {
            Require(Enum.IsDefined(typeof(ReviewKind), kind), "Unknown review tool.");
            Require(points != null && points.Count > 0 && points.Count <= 1000, "Use between 1 and 1,000 points per mark.");
            foreach (ReviewPoint point in points) ValidatePoint(point);
            Require(kind != ReviewKind.Length || points.Count >= 2, "A length needs at least two points.");
            Require(kind != ReviewKind.Area || points.Count >= 3, "An area needs at least three vertices.");
            Require(kind != ReviewKind.Note || points.Count == 1, "A note needs one anchor point.");
            if (kind == ReviewKind.Note) return;
            // The pairwise check is quadratic, and with the 1,000-point cap it makes at most
            // 499,500 comparisons. Two points count as equal only when both coordinates are within
            // 1e-9.
            for (int i = 0; i < points.Count; i++)
                for (int j = i + 1; j < points.Count; j++)
                    Require(Math.Abs(points[i].X - points[j].X) > .000000001 || Math.Abs(points[i].Y - points[j].Y) > .000000001,
                        "Repeated points are not allowed. Finish the shape without clicking its first point again.");
            if (kind != ReviewKind.Area) return;
            // Sums twice the signed shoelace area in normalized coordinates while walking the
            // edges. Edge i runs from point i to point i+1, and the last edge wraps back to the
            // first point.
            double twice = 0;
            for (int i = 0; i < points.Count; i++)
            {
                ReviewPoint a = points[i], b = points[(i + 1) % points.Count];
                twice += a.X * b.Y - b.X * a.Y;
                for (int j = i + 1; j < points.Count; j++)
                {
                    // Edges that share a vertex are skipped: the next edge in order and, for the
                    // first edge, the closing edge from the last point. Any other pair of edges
                    // that crosses or touches rejects the polygon.
                    if (j == i + 1 || (i == 0 && j == points.Count - 1)) continue;
                    Require(!Intersects(a, b, points[j], points[(j + 1) % points.Count]),
                        "Self-crossing or touching area boundaries are not supported.");
                }
            }
            // The tiny absolute threshold rejects vertex sets lying on one line, whose area rounds
            // to zero.
            Require(Math.Abs(twice) > .000000000001, "The area boundary is degenerate.");
        }
        /// <summary>
        /// The sign shows which side of line ab the point c lies on; zero means the three points
        /// are collinear.
        /// </summary>
        private static double Cross(ReviewPoint a, ReviewPoint b, ReviewPoint c)
        { return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X); }
        /// <summary>
        /// True when p is collinear with ab within 1e-12 and lies inside the segment's bounding box
        /// widened by 1e-12, which catches touching endpoints and overlapping collinear edges.
        /// </summary>
        private static bool OnSegment(ReviewPoint a, ReviewPoint b, ReviewPoint p)
        {
            return Math.Abs(Cross(a, b, p)) < 1e-12 && p.X >= Math.Min(a.X, b.X) - 1e-12 && p.X <= Math.Max(a.X, b.X) + 1e-12
                && p.Y >= Math.Min(a.Y, b.Y) - 1e-12 && p.Y <= Math.Max(a.Y, b.Y) + 1e-12;
        }
        /// <summary>
        /// Two segments cross properly when each one's endpoints lie strictly on opposite sides of
        /// the other. The OnSegment tests add touching and collinear overlap, so contact at a
        /// single point also counts.
        /// </summary>
        private static bool Intersects(ReviewPoint a, ReviewPoint b, ReviewPoint c, ReviewPoint d)
        {
            double o1 = Cross(a, b, c), o2 = Cross(a, b, d), o3 = Cross(c, d, a), o4 = Cross(c, d, b);
            return (o1 * o2 < 0 && o3 * o4 < 0) || OnSegment(a, b, c) || OnSegment(a, b, d)
                || OnSegment(c, d, a) || OnSegment(c, d, b);
        }
        /// <summary>
        /// Returns null for notes, the point count for counts, and otherwise a length or an area in
        /// the requested unit. Validation runs before any branch, so invalid notes and counts also
        /// throw, while a calibration is needed only for lengths and areas.
        /// </summary>
        public static double? Measure(ReviewKind kind, IList<ReviewPoint> points, ReviewUnit unit, PdfPageInfo page, ReviewCalibration calibration)
        {
            ValidatePage(page); ValidateShape(kind, points); MillimetersPerUnit(unit);
            if (kind == ReviewKind.Note) return null;
            if (kind == ReviewKind.Count) return points.Count;
            // The value holds output units per page point: millimetres per point divided by
            // millimetres per unit. Example: 16.34 mm per point measured in centimetres gives
            // 1.634 cm per point.
            double unitsPerMillimeter = CalibrationFactor(calibration, page) / MillimetersPerUnit(unit), measured = 0;
            if (kind == ReviewKind.Length)
            {
                // A length is the sum along an open polyline; the last point is not joined back to
                // the first.
                for (int i = 1; i < points.Count; i++) measured += Distance(points[i - 1], points[i], page) * unitsPerMillimeter;
            }
            else
            {
                double twice = 0;
                for (int i = 0; i < points.Count; i++)
                {
                    ReviewPoint a = points[i], b = points[(i + 1) % points.Count];
                    twice += a.X * b.Y - b.X * a.Y;
                }
                // The shoelace half-area is in normalized units, so multiplying by width and
                // height gives square points, and the squared factor turns those into square
                // output units. Example: a 0.1 by 0.1 square on a 612 by 792 page is 0.01 *
                // 484,704 = 4,847.04 square points.
                measured = Math.Abs(twice) * .5 * page.WidthPoints * page.HeightPoints * unitsPerMillimeter * unitsPerMillimeter;
            }
            // A result that overflows to infinity or collapses to zero is rejected here.
            Require(Finite(measured) && measured > 0, "Invalid measurement result.");
            return measured;
        }
    }

    /// <summary>
    /// A normalized page coordinate; the Order values fix the member order in the serialized form.
    /// </summary>
    [DataContract]
    public sealed class ReviewPoint
    {
        [DataMember(Order=1)] public double X { get; set; }
        [DataMember(Order=2)] public double Y { get; set; }
        public ReviewPoint() { }
        public ReviewPoint(double x, double y) { X = x; Y = y; }
        /// <summary>
        /// Copy returns a separate instance, so captured snapshots do not share mutable points.
        /// </summary>
        internal ReviewPoint Copy() { return new ReviewPoint(X, Y); }
    }
    [DataContract]
    public sealed class ReviewCalibration
    {
        [DataMember(Order=1)] public int Page { get; set; }
        [DataMember(Order=2)] public ReviewPoint Start { get; set; }
        [DataMember(Order=3)] public ReviewPoint End { get; set; }
        [DataMember(Order=4)] public double KnownLength { get; set; }
        [DataMember(Order=5)] public ReviewUnit Unit { get; set; }
        /// <summary>
        /// Start and End are copied as well, so both must be set before Copy is called.
        /// </summary>
        internal ReviewCalibration Copy()
        { return new ReviewCalibration { Page=Page, Start=Start.Copy(), End=End.Copy(), KnownLength=KnownLength, Unit=Unit }; }
    }
    [DataContract]
    public sealed class ReviewEntry
    {
        [DataMember(Order=1)] public string Id { get; set; }
        [DataMember(Order=2)] public int Page { get; set; }
        [DataMember(Order=3)] public ReviewKind Kind { get; set; }
        [DataMember(Order=4)] public List<ReviewPoint> Points { get; set; }
        [DataMember(Order=5)] public ReviewUnit Unit { get; set; }
        [DataMember(Order=6)] public string Subject { get; set; }
        [DataMember(Order=7)] public string Category { get; set; }
        [DataMember(Order=8)] public string Author { get; set; }
        [DataMember(Order=9)] public string Comment { get; set; }
        [DataMember(Order=10)] public ReviewStatus Status { get; set; }
        [DataMember(Order=11)] public DateTime CreatedUtc { get; set; }
        [DataMember(Order=12)] public DateTime UpdatedUtc { get; set; }
        /// <summary>
        /// Fresh entries never hold a null list or null text. Data contract deserialization does
        /// not run this constructor, so loaded entries are not covered by it.
        /// </summary>
        public ReviewEntry() { Points = new List<ReviewPoint>(); Subject = Category = Author = Comment = string.Empty; }
        /// <summary>
        /// MemberwiseClone copies the scalar fields and string references. Points is then replaced
        /// with a list of copied points, so the clone shares no mutable state with the original.
        /// </summary>
        internal ReviewEntry Copy()
        { ReviewEntry copy = (ReviewEntry)MemberwiseClone(); copy.Points = Points.ConvertAll(p => p.Copy()); return copy; }
    }
    [DataContract]
    public sealed class ReviewTool
    {
        [DataMember(Order=1)] public string Id { get; set; }
        [DataMember(Order=2)] public string Name { get; set; }
        [DataMember(Order=3)] public ReviewKind Kind { get; set; }
        [DataMember(Order=4)] public ReviewUnit Unit { get; set; }
        [DataMember(Order=5)] public string Subject { get; set; }
        [DataMember(Order=6)] public string Category { get; set; }
        [DataMember(Order=7)] public string Comment { get; set; }
        public ReviewTool() { Name = Subject = Category = Comment = string.Empty; }
        /// <summary>
        /// A shallow clone is enough because every member is a string or an enum value.
        /// </summary>
        internal ReviewTool Copy() { return (ReviewTool)MemberwiseClone(); }
        public override string ToString() { return Name; }
    }
    /// <summary>
    /// Serializable record that pairs calibrations and entries with the source hash and page count
    /// they were made against.
    /// </summary>
    [DataContract]
    internal sealed class ReviewProjectData
    {
        [DataMember(Order=1)] public int SchemaVersion;
        [DataMember(Order=2)] public string SourceSha256;
        [DataMember(Order=3)] public int PageCount;
        [DataMember(Order=4)] public List<ReviewCalibration> Calibrations;
        [DataMember(Order=5)] public List<ReviewEntry> Entries;
    }
    [DataContract]
    internal sealed class ReviewLibraryData
    {
        [DataMember(Order=1)] public int SchemaVersion;
        [DataMember(Order=2)] public List<ReviewTool> Tools;
    }
    public sealed class ReviewFilter
    {
        public string Text { get; set; }
        public string Author { get; set; }
        public string Category { get; set; }
        public int? Page { get; set; }
        public ReviewStatus? Status { get; set; }
        public ReviewKind? Kind { get; set; }
    }
    /// <summary>
    /// The setters are internal, so only this assembly fills in rows.
    /// </summary>
    public sealed class ReviewRow
    {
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
    /// <summary>Captures one immutable review state and writes vectors on a fresh copy.</summary>
    public sealed class ReviewPdfOutput
    {
        /// <summary>
        /// These are captured at construction, so WriteNew does not see later edits to the session.
        /// </summary>
        private readonly string sourcePath, sourceHash;
        private readonly List<ReviewEntry> entries;
        private readonly Dictionary<string, ReviewRow> rows;
        public int MarkCount { get { return entries.Count; } }
        /// <summary>
        /// Refuses documents that cannot be edited, keys the filtered rows by Id (ToDictionary
        /// throws on duplicate Ids), and copies only entries that have a row. An empty selection
        /// throws, so no PDF without marks is produced.
        /// </summary>
        private ReviewPdfOutput(ReviewSession session, ReviewFilter filter)
        {
            sourcePath = session.Document.SourcePath; sourceHash = session.Document.SourceSha256;
            if (!session.Document.CanEdit) throw new InvalidOperationException(session.Document.EditRestriction);
            rows = session.Rows(filter).ToDictionary(r => r.Id);
            entries = session.Entries.Where(e => rows.ContainsKey(e.Id)).Select(e => e.Copy()).ToList();
            if (entries.Count == 0) throw new InvalidOperationException("No review marks match the current filter.");
        }
        public static ReviewPdfOutput Capture(ReviewSession session, ReviewFilter filter)
        { if (session == null) throw new ArgumentNullException("session"); return new ReviewPdfOutput(session, filter); }
        /// <summary>
        /// Opens the source again, confirms its hash still matches the captured one, adds marks for
        /// every captured entry, and saves to the new path only at the end.
        /// </summary>
        public void WriteNew(IPdfReader reader, IPdfWriter writer, string destination, string password, CancellationToken cancellation)
        {
            if (reader == null || writer == null) throw new ArgumentNullException("writer");
            // The destination must end in .pdf, must differ from the source path ignoring case,
            // and must not name an existing file or directory.
            string target = Path.GetFullPath(destination);
            if (!string.Equals(Path.GetExtension(target), ".pdf", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(target, Path.GetFullPath(sourcePath), StringComparison.OrdinalIgnoreCase) ||
                File.Exists(target) || Directory.Exists(target))
                throw new IOException("Choose a new PDF filename. Sources and existing files are never replaced.");
            cancellation.ThrowIfCancellationRequested();
            using (PdfEditSession edit = new PdfEditSession(reader.Open(sourcePath, password)))
            {
                // The hash comparison ensures the marks land on the same revision that was
                // reviewed.
                if (!string.Equals(edit.Sources[0].SourceSha256, sourceHash, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("The saved source changed. Reopen and review that revision before creating a PDF copy.");
                foreach (ReviewEntry entry in entries)
                {
                    cancellation.ThrowIfCancellationRequested();
                    ReviewRow row = rows[entry.Id];
                    // The quantity uses invariant culture with up to six decimals. Example:
                    // subject Kerb with 12.3456789 in m begins "Kerb | 12.345679 m".
                    string text = entry.Subject + (row.Quantity.HasValue ? " | " + row.Quantity.Value.ToString("0.######", CultureInfo.InvariantCulture) + " " + row.Unit : "")
                        + "\nCategory: " + entry.Category + " | Author: " + entry.Author + " | Status: " + entry.Status + "\nReview ID: " + entry.Id + "\nCalibrated drawing review; not a model-derived quantity.\n" + entry.Comment;
                    if (text.Length > 10000) throw new InvalidOperationException("A review comment is too long for PDF output. Shorten it; the sidecar retains its full value.");
                    // The points stay normalized; only their numeric type changes to float.
                    List<PointF> points = entry.Points.Select(p => new PointF((float)p.X, (float)p.Y)).ToList();
                    if (entry.Kind == ReviewKind.Length || entry.Kind == ReviewKind.Area)
                    {
                        // Repeating the first point closes the area outline.
                        if (entry.Kind == ReviewKind.Area) points.Add(points[0]);
                        Add(edit, entry.Page, PdfMarkKind.Ink, points, text);
                    }
                    else if (entry.Kind == ReviewKind.Count)
                    {
                        // Each counted point becomes its own short horizontal ink stroke, 0.006
                        // wide and clamped at the page edges, with its 1-based index added to the
                        // text.
                        for (int i = 0; i < points.Count; i++)
                        {
                            PointF p = points[i];
                            Add(edit, entry.Page, PdfMarkKind.Ink, new List<PointF> { new PointF(Math.Max(0, p.X - .003f), p.Y), new PointF(Math.Min(1, p.X + .003f), p.Y) },
                                text + "\nCount point " + (i + 1));
                        }
                    }
                    // Every entry, notes and counts included, also gets one comment mark at its
                    // first point.
                    Add(edit, entry.Page, PdfMarkKind.Comment, new List<PointF> { points[0] }, text);
                }
                cancellation.ThrowIfCancellationRequested();
                // Nothing is saved until every mark has been added and cancellation has been
                // checked again.
                writer.SaveCopy(edit, target);
            }
        }
        /// <summary>
        /// The bounds are padded by 0.003 on the left and top and by 0.012 on the right and bottom,
        /// then clamped to 0..1. Example: a single point at (0.5, 0.5) gets bounds from 0.497 to
        /// 0.512 on both axes.
        /// </summary>
        private static void Add(PdfEditSession session, int page, PdfMarkKind kind, List<PointF> points, string text)
        {
            float left = Math.Max(0, points.Min(p => p.X) - .003f), top = Math.Max(0, points.Min(p => p.Y) - .003f),
                right = Math.Min(1, points.Max(p => p.X) + .012f), bottom = Math.Min(1, points.Max(p => p.Y) + .012f);
            PdfMark mark = new PdfMark { Kind = kind, Text = text, Bounds = RectangleF.FromLTRB(left, top, right, bottom) };
            mark.Points.AddRange(points);
            session.AddMark(page, mark);
        }
    }
}
