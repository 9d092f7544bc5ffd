using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace Zalnetra.PdfPro
{
    /// <summary>
    /// A raster job: Sheet images (PNG, inside the job folder) that become one image-only PDF page
    /// each, at the Sheet's paper size, written to OutputPath in the job folder.
    /// </summary>
    [DataContract]
    internal sealed class PdfRasterRequest
    {
        [DataMember(Name = "outputPath", Order = 1)] public string OutputPath;
        [DataMember(Name = "grayscale", Order = 2)] public bool Grayscale;
        [DataMember(Name = "pages", Order = 3)] public List<PdfRasterPage> Pages = new List<PdfRasterPage>();

        internal void Validate(string jobFolder)
        {
            PdfProcessRules.Output(OutputPath, jobFolder);
            if (Pages == null || Pages.Count == 0) throw new InvalidDataException("The PDF job names no Sheet pages.");
            foreach (PdfRasterPage page in Pages)
            {
                if (page == null) throw new InvalidDataException("The PDF job names no Sheet pages.");
                PdfProcessRules.Source(page.ImagePath, jobFolder, ".png");
                PdfProcessRules.Size(page.WidthPoints, page.HeightPoints);
            }
        }
    }

    [DataContract]
    internal sealed class PdfRasterPage
    {
        [DataMember(Name = "imagePath", Order = 1)] public string ImagePath;
        [DataMember(Name = "widthPoints", Order = 2)] public double WidthPoints;
        [DataMember(Name = "heightPoints", Order = 3)] public double HeightPoints;
    }

    /// <summary>A vector job: one DWFx (XPS) Sheet per page, inside the job folder.</summary>
    [DataContract]
    internal sealed class PdfVectorRequest
    {
        [DataMember(Name = "outputPath", Order = 1)] public string OutputPath;
        [DataMember(Name = "grayscale", Order = 2)] public bool Grayscale;
        [DataMember(Name = "pages", Order = 3)] public List<PdfVectorPage> Pages = new List<PdfVectorPage>();

        internal void Validate(string jobFolder)
        {
            PdfProcessRules.Output(OutputPath, jobFolder);
            if (Pages == null || Pages.Count == 0) throw new InvalidDataException("The PDF job names no Sheet pages.");
            foreach (PdfVectorPage page in Pages)
            {
                if (page == null) throw new InvalidDataException("The PDF job names no Sheet pages.");
                PdfProcessRules.Source(page.SourcePath, jobFolder, ".dwfx");
                PdfProcessRules.Size(page.WidthPoints, page.HeightPoints);
            }
        }
    }

    [DataContract]
    internal sealed class PdfVectorPage
    {
        [DataMember(Name = "sourcePath", Order = 1)] public string SourcePath;
        [DataMember(Name = "widthPoints", Order = 2)] public double WidthPoints;
        [DataMember(Name = "heightPoints", Order = 3)] public double HeightPoints;
    }

    /// <summary>What both worker requests must hold: every path inside the job folder, a new output.</summary>
    internal static class PdfProcessRules
    {
        /// <summary>The PDF format's largest page side, 200 inches.</summary>
        internal const double MaximumPagePoints = 14400;

        internal static void Output(string path, string jobFolder)
        {
            string full = Inside(path, jobFolder, ".pdf");
            if (File.Exists(full) || Directory.Exists(full)) throw new IOException("The PDF job output already exists.");
        }

        internal static void Source(string path, string jobFolder, string extension)
        {
            if (!File.Exists(Inside(path, jobFolder, extension))) throw new FileNotFoundException("A Sheet file of the PDF job is missing.", path);
        }

        internal static void Size(double width, double height)
        {
            if (!(width > 0 && height > 0 && width <= MaximumPagePoints && height <= MaximumPagePoints))
                throw new InvalidDataException("A Sheet page size is outside the PDF page limits.");
        }

        private static string Inside(string path, string jobFolder, string extension)
        {
            string root = Path.GetFullPath(jobFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) || path.IndexOf('\0') >= 0)
                throw new InvalidDataException("The PDF job names a file outside its job folder.");
            string full = Path.GetFullPath(path);
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetExtension(full), extension, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The PDF job names a file outside its job folder.");
            return full;
        }
    }

    /// <summary>
    /// Pixel sizes for raster Sheets: the requested DPI bounded by a pixel budget that follows free
    /// memory and the component's limit, and the check that an image has its Sheet's proportions.
    /// </summary>
    internal static class PdfRasterSizing
    {
        /// <summary>
        /// Bytes held per pixel while one Sheet is converted: the decoded image, its 32-bit copy and
        /// the native bitmap, 4 bytes each, and the same again for the encoded page.
        /// </summary>
        internal const long BytesPerPixel = 16;
        /// <summary>Below one megapixel a full Sheet is no longer legible.</summary>
        internal const long MinimumPixels = 1000000;

        internal static long AvailableMemoryBytes()
        {
            return (long)Math.Min((ulong)long.MaxValue, new Microsoft.VisualBasic.Devices.ComputerInfo().AvailablePhysicalMemory);
        }

        /// <summary>
        /// Half of the free memory divided by the bytes per pixel, capped by the component's maximum
        /// when it sets one (0 sets none).
        /// </summary>
        internal static long BudgetForMemory(long availableBytes, long maximumRasterPixels)
        {
            long budget = Math.Max(0, availableBytes) / 2 / BytesPerPixel;
            if (maximumRasterPixels > 0) budget = Math.Min(budget, maximumRasterPixels);
            if (budget < MinimumPixels) throw new InsufficientMemoryException("Not enough free memory to render a complete Sheet image. Close other programs and export again.");
            return budget;
        }

        /// <summary>
        /// The long edge in pixels at the requested DPI; when the whole Sheet would exceed the budget
        /// both edges shrink by the same factor, so the DPI falls but the Sheet stays whole.
        /// </summary>
        internal static int LongEdgePixels(double widthPoints, double heightPoints, int dpi, long budget)
        {
            PdfProcessRules.Size(widthPoints, heightPoints);
            if (dpi <= 0) throw new ArgumentOutOfRangeException("dpi");
            double longEdge = Math.Max(widthPoints, heightPoints) / 72.0 * dpi;
            double shortEdge = Math.Min(widthPoints, heightPoints) / 72.0 * dpi;
            if (longEdge * shortEdge > budget) longEdge *= Math.Sqrt(budget / (longEdge * shortEdge));
            return Math.Max(1, (int)Math.Floor(longEdge));
        }

        /// <summary>
        /// The image is placed on the whole page, so its proportions must be the Sheet's: the short
        /// edge may differ from the one the long edge implies by rounding only (1 pixel or 0.5%).
        /// </summary>
        internal static void ValidateAspect(int imageWidth, int imageHeight, double widthPoints, double heightPoints)
        {
            PdfProcessRules.Size(widthPoints, heightPoints);
            bool landscape = widthPoints >= heightPoints;
            double longPixels = landscape ? imageWidth : imageHeight, shortPixels = landscape ? imageHeight : imageWidth;
            double expected = longPixels * Math.Min(widthPoints, heightPoints) / Math.Max(widthPoints, heightPoints);
            if (imageWidth < 1 || imageHeight < 1 || Math.Abs(shortPixels - expected) > Math.Max(1.0, expected * .005))
                throw new InvalidDataException("The Sheet image does not have the Sheet's proportions; no scaled or clipped page was written.");
        }
    }
}
