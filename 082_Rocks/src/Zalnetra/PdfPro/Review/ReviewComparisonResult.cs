/*
 * Holds the result of a pixel comparison between pages of two documents. It keeps the overlay and
 * difference bitmaps, the changed-pixel counts, the channel tolerance, both SHA-256 strings and
 * both page numbers, and turns them into a text summary. Dispose releases the bitmaps.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Security.Cryptography;

namespace Zalnetra.PdfPro.Review
{
    public sealed class ReviewComparisonResult : IDisposable
    {
        public Bitmap Overlay { get; internal set; }
        public Bitmap Difference { get; internal set; }
        public long ChangedPixels { get; internal set; }
        public long TotalPixels { get; internal set; }
        /// <summary>
        /// A zero total gives 0 instead of NaN. For example, 1,250 changed of 500,000 gives 0.25.
        /// </summary>
        public double ChangedPercent { get { return TotalPixels == 0 ? 0 : 100.0 * ChangedPixels / TotalPixels; } }
        public int ChannelTolerance { get; internal set; }
        public string FirstSha256 { get; internal set; }
        public string SecondSha256 { get; internal set; }
        public int FirstPage { get; internal set; }
        public int SecondPage { get; internal set; }
        /// <summary>
        /// Uses invariant culture and up to three decimals, so 12.3456 shows as 12.346. It reads
        /// "disposed" once Overlay is gone.
        /// </summary>
        public string Description
        {
            get
            {
                return "Raster comparison foundation - no alignment or semantic change detection.\r\n" +
                    "Source-only: red | comparison-only: cyan | shared: gray.\r\n" +
                    "Changed pixels: " + ChangedPercent.ToString("0.###", CultureInfo.InvariantCulture) + "% at " +
                    (Overlay == null ? "disposed" : Overlay.Width + " x " + Overlay.Height) + "; RGB tolerance: " + ChannelTolerance + ".";
            }
        }
        /// <summary>
        /// Setting the bitmaps to null makes a repeated Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            if (Overlay != null) { Overlay.Dispose(); Overlay = null; }
            if (Difference != null) { Difference.Dispose(); Difference = null; }
        }
    }

}
