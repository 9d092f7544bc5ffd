/*
 * Carries the result of comparing two rendered pages: overlay and difference bitmaps, changed and
 * total pixel counts, the RGB tolerance used, and the digest and page number of each input.
 * Setters are internal, so callers only read these values. Dispose releases both bitmaps.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;

namespace Zalnetra.PdfPro.Review
{
    /// <summary>
    /// Result of a raster comparison between two PDF pages.
    /// </summary>
    public sealed class ReviewComparisonResult : IDisposable
    {
        public Bitmap Overlay { get; internal set; }
        public Bitmap Difference { get; internal set; }
        public long ChangedPixels { get; internal set; }
        public long TotalPixels { get; internal set; }
        /// <summary>
        /// Zero total pixels gives 0 instead of dividing by zero; 500 changed of 20000 gives 2.5.
        /// </summary>
        public double ChangedPercent { get { return TotalPixels == 0 ? 0 : 100.0 * ChangedPixels / TotalPixels; } }
        public int ChannelTolerance { get; internal set; }
        public string FirstSha256 { get; internal set; }
        public string SecondSha256 { get; internal set; }
        public int FirstPage { get; internal set; }
        public int SecondPage { get; internal set; }
        /// <summary>
        /// Shows "disposed" for the size once Overlay is null, so it still works after Dispose.
        /// </summary>
        public string Description
        {
            get
            {
                return "Raster comparison foundation - no alignment or semantic change detection.\r\n"
                    + "Source-only: red | comparison-only: cyan | shared: gray.\r\n"
                    + "Changed pixels: " + ChangedPercent.ToString("0.###", CultureInfo.InvariantCulture)
                    + "% at " + (Overlay == null ? "disposed" : Overlay.Width + " x " + Overlay.Height)
                    + "; RGB tolerance: " + ChannelTolerance + ".";
            }
        }
        /// <summary>
        /// Nulling each bitmap after disposal makes repeated calls harmless.
        /// </summary>
        public void Dispose()
        {
            if (Overlay != null) { Overlay.Dispose(); Overlay = null; }
            if (Difference != null) { Difference.Dispose(); Difference = null; }
        }
    }
}
