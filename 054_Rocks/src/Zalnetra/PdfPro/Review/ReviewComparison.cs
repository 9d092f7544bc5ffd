/*
 * Renders one page from each of two documents at one shared pixel width and compares them pixel by
 * pixel into two new 32-bit bitmaps, which are returned in a disposable result. Compare validates
 * the inputs, clamps the width to a pixel budget, renders both pages and passes the bitmaps to
 * Pixels. Pixels flattens each pixel against white, counts pixels whose largest channel difference
 * exceeds the tolerance, and writes an overlay image and a difference image row by row. The caller
 * owns the result and must dispose it to free both bitmaps. If Pixels fails partway, it disposes
 * the result itself before rethrowing.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace Zalnetra.PdfPro.Review {
    /// <summary>
    /// After Dispose the counts and hashes stay readable, but Overlay and Difference become null.
    /// </summary>
    public sealed class ReviewComparisonResult : IDisposable {
        public Bitmap Overlay { get; internal set; }
        public Bitmap Difference { get; internal set; }
        public long ChangedPixels { get; internal set; }
        public long TotalPixels { get; internal set; }
        /// <summary>
        /// For example, 1,000 changed pixels out of 400,000 gives 0.25; a zero total returns 0
        /// instead of dividing by zero.
        /// </summary>
        public double ChangedPercent { get { return TotalPixels == 0 ? 0 : 100.0 * ChangedPixels / TotalPixels; } }
        public int ChannelTolerance { get; internal set; }
        public string FirstSha256 { get; internal set; }
        public string SecondSha256 { get; internal set; }
        public int FirstPage { get; internal set; }
        public int SecondPage { get; internal set; }
        public string Description {
            get {
                // Reads Overlay, so once the result is disposed this text shows "disposed" where
                // the image size would be.
                return "Raster comparison foundation - no alignment or semantic change detection.\r\nSource-only: red | comparison-only: cyan | shared: gray.\r\nChanged pixels: " +
                    ChangedPercent.ToString("0.###", CultureInfo.InvariantCulture) + "% at " + (Overlay == null ? "disposed" : Overlay.Width + " x " + Overlay.Height) +
                    "; RGB tolerance: " + ChannelTolerance + ".";
            }
        }

        /// <summary>
        /// Setting each property to null after disposing it means a second Dispose call does
        /// nothing.
        /// </summary>
        public void Dispose() {
            if (Overlay != null) { Overlay.Dispose(); Overlay = null; }
            if (Difference != null) { Difference.Dispose(); Difference = null; }
        }
    }

    public static class ReviewComparison {
        public static ReviewComparisonResult Compare(
            IPdfDocument first, int firstPage, IPdfDocument second, int secondPage,
            int requestedWidth, int channelTolerance, CancellationToken cancellation) {
            if (first == null || second == null) throw new ArgumentNullException("document");
            ReviewGeometry.Require(channelTolerance >= 0 && channelTolerance <= 255, "RGB tolerance must be between 0 and 255.");
            PdfPageInfo info1 = first.GetPageInfo(firstPage), info2 = second.GetPageInfo(secondPage);
            ReviewGeometry.ValidatePage(info1); ReviewGeometry.ValidatePage(info2);
            // Allows only 0.01 points of difference per side, because the pixel loop assumes both
            // renders line up one to one.
            ReviewGeometry.Require(Math.Abs(info1.WidthPoints - info2.WidthPoints) <= 0.01 &&
                Math.Abs(info1.HeightPoints - info2.HeightPoints) <= 0.01,
                "Displayed page dimensions differ. This comparison does not stretch, rotate or auto-align documents.");
            // Height over width; the 0.01 to 100 bound also keeps the width limits below from
            // collapsing to nothing.
            double ratio = info1.HeightPoints / info1.WidthPoints;
            ReviewGeometry.Require(ReviewGeometry.Finite(ratio) && ratio >= 0.01 && ratio <= 100, "Unsupported comparison aspect ratio.");
            // First clamps the request to 64..2048, then caps it so that height (width × ratio)
            // stays at or below 4096 and the area stays at or below 4,000,000 pixels. For A4
            // portrait (ratio ≈ 1.415) with 2048 requested, the caps are 4096/1.415 ≈ 2894 and
            // √(4e6/1.415) ≈ 1681, so the width becomes 1681.
            int width = Math.Max(64, Math.Min(2048, requestedWidth));
            width = Math.Max(1, (int)Math.Min((double)width, Math.Min(4096d / ratio, Math.Sqrt(4000000d / ratio))));
            cancellation.ThrowIfCancellationRequested();
            // The nested usings dispose both renders even when a later step throws or is
            // cancelled.
            using (Bitmap image1 = first.Render(firstPage, width, 0)) {
                cancellation.ThrowIfCancellationRequested();
                using (Bitmap image2 = second.Render(secondPage, width, 0)) {
                    cancellation.ThrowIfCancellationRequested();
                    // The renderer's real output is checked again because Pixels locks both images
                    // with the first image's bounds.
                    ReviewGeometry.Require(image1.Size == image2.Size && (long)image1.Width * image1.Height <= 4000000, "Renderer returned incompatible or oversized comparison images.");
                    ReviewComparisonResult result = Pixels(image1, image2, channelTolerance, cancellation);
                    result.FirstSha256 = first.SourceSha256; result.SecondSha256 = second.SourceSha256;
                    result.FirstPage = firstPage; result.SecondPage = secondPage;
                    return result;
                }
            }
        }

        private static ReviewComparisonResult Pixels(Bitmap first, Bitmap second, int tolerance, CancellationToken cancellation) {
            ReviewComparisonResult result = new ReviewComparisonResult { ChannelTolerance = tolerance, TotalPixels = (long)first.Width * first.Height };
            // On any failure, including cancellation, the partly built result is disposed before
            // the exception is rethrown.
            try {
                result.Overlay = new Bitmap(first.Width, first.Height, PixelFormat.Format32bppArgb);
                result.Difference = new Bitmap(first.Width, first.Height, PixelFormat.Format32bppArgb);
                Rectangle bounds = new Rectangle(Point.Empty, first.Size);
                // Starting these as null lets the finally block unlock only the bitmaps that were
                // actually locked.
                BitmapData data1 = null, data2 = null, output = null, differenceOutput = null;
                try {
                    // Locking as Format32bppArgb gives BGRA byte order whatever the source format
                    // is, so offsets 0..3 in each pixel are blue, green, red and alpha.
                    data1 = first.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    data2 = second.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    output = result.Overlay.LockBits(bounds, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    differenceOutput = result.Difference.LockBits(bounds, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    // Each buffer holds exactly one row of Width × 4 bytes, so any stride padding
                    // is never copied; the buffers are reused for every row.
                    byte[] line1 = new byte[first.Width * 4], line2 = new byte[line1.Length], outline = new byte[line1.Length], differenceLine = new byte[line1.Length];
                    for (int y = 0; y < first.Height; y++) {
                        cancellation.ThrowIfCancellationRequested();
                        Marshal.Copy(data1.Scan0 + y * data1.Stride, line1, 0, line1.Length);
                        Marshal.Copy(data2.Scan0 + y * data2.Stride, line2, 0, line2.Length);
                        for (int x = 0; x < line1.Length; x += 4) {
                            int blue1 = White(line1[x], line1[x + 3]), green1 = White(line1[x + 1], line1[x + 3]), red1 = White(line1[x + 2], line1[x + 3]);
                            int blue2 = White(line2[x], line2[x + 3]), green2 = White(line2[x + 1], line2[x + 3]), red2 = White(line2[x + 2], line2[x + 3]);
                            // A pixel counts as changed when its largest RGB difference exceeds
                            // the tolerance: 0 flags any difference, and 255 flags nothing.
                            bool changed = Math.Max(Math.Abs(red1 - red2), Math.Max(Math.Abs(green1 - green2), Math.Abs(blue1 - blue2))) > tolerance;
                            if (changed) ++result.ChangedPixels;
                            // Integer luma with weights 0.299/0.587/0.114, which gives 0..255.
                            int luminance1 = (red1 * 299 + green1 * 587 + blue1 * 114) / 1000;
                            int luminance2 = (red2 * 299 + green2 * 587 + blue2 * 114) / 1000;
                            // Blue and green come from the first page and red from the second. Ink
                            // only on the first page therefore shows red, ink only on the second
                            // shows cyan, and ink on both shows gray.
                            outline[x] = outline[x + 1] = (byte)luminance1;
                            outline[x + 2] = (byte)luminance2;
                            outline[x + 3] = 255;
                            // Maps the second page's luminance into 220..255 (black gives 220,
                            // white gives 255), so unchanged areas appear as a faint light-gray
                            // ghost.
                            byte muted = (byte)(220 + luminance2 * 35 / 255);
                            // Changed pixels get B = G = 32 and R = 220, a strong red over the
                            // muted background.
                            differenceLine[x] = differenceLine[x + 1] = changed ? (byte)32 : muted;
                            differenceLine[x + 2] = changed ? (byte)220 : muted;
                            differenceLine[x + 3] = 255;
                        }
                        Marshal.Copy(outline, 0, output.Scan0 + y * output.Stride, outline.Length);
                        Marshal.Copy(differenceLine, 0, differenceOutput.Scan0 + y * differenceOutput.Stride, differenceLine.Length);
                    }
                } finally {
                    if (data1 != null) first.UnlockBits(data1);
                    if (data2 != null) second.UnlockBits(data2);
                    if (output != null) result.Overlay.UnlockBits(output);
                    if (differenceOutput != null) result.Difference.UnlockBits(differenceOutput);
                }
                return result;
            } catch { result.Dispose(); throw; }
        }

        /// <summary>
        /// Composites a channel over white: a fully transparent pixel becomes 255, and color 0 at
        /// alpha 128 gives (0 + 255 × 127) / 255 = 127.
        /// </summary>
        private static int White(byte color, byte alpha) { return (color * alpha + 255 * (255 - alpha)) / 255; }
    }
}
