/*
 * Exports selected sheets to a raster PDF. Revit's image export renders each sheet to a single PNG
 * in its own numbered folder. The PNG is checked against the sheet's aspect ratio and listed as a
 * page for an external raster converter. The converter writes result.pdf, which is then moved to
 * the target. Export and ExportUsingComponent both forward to ExportUsingComponentWithReport,
 * which owns the job folder and deletes it afterwards. TargetDpi turns the setup's RasterQuality
 * into a requested resolution used for rendering and reporting; DescribeQuality gives a summary
 * line before export.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    internal static class BrivotoLegacyRasterService
    {
        /// <summary>
        /// Besides the installed component, this needs Document.ExportImage(ImageExportOptions);
        /// the method is looked up by reflection rather than called directly.
        /// </summary>
        internal static bool IsAvailable(Document document)
        {
            return document != null && Zalnetra.PdfPro.BrivotoPdfProLauncher.IsInstalled
                && typeof(Document).GetMethod("ExportImage", new[] { typeof(ImageExportOptions) }) != null;
        }

        internal static bool Export(Document document, string targetPath, IList<ElementId> sheetIds, SmartExporterPdfSetup setup, Action<string> report = null)
        {
            return ExportUsingComponentWithReport(document, targetPath, sheetIds, setup, Zalnetra.PdfPro.BrivotoPdfProLauncher.InstalledComponentDirectory, report);
        }

        /// <summary>
        /// Same as Export, but with an explicit component directory and no reporting.
        /// </summary>
        internal static bool ExportUsingComponent(Document document, string targetPath, IList<ElementId> sheetIds, SmartExporterPdfSetup setup, string component)
        {
            return ExportUsingComponentWithReport(document, targetPath, sheetIds, setup, component, null);
        }

        /// <summary>
        /// Returns true or throws, following the same job-folder and target rules as the vector
        /// export.
        /// </summary>
        internal static bool ExportUsingComponentWithReport(Document document, string targetPath, IList<ElementId> sheetIds, SmartExporterPdfSetup setup, string component, Action<string> report)
        {
            if (document == null || sheetIds == null || sheetIds.Count == 0) throw new ArgumentException("Choose at least one complete Sheet.");
            if (File.Exists(targetPath)) throw new IOException("The planned PDF target is not empty. Paired conflict handling must run before rendering.");
            // The manifest returned by validation supplies MaximumRasterPixels, which caps each
            // page's pixel budget below.
            var manifest = Zalnetra.PdfPro.BrivotoPdfProLauncher.ValidateComponent(component);
            var jobRoot = Path.Combine(Zalnetra.PdfPro.PdfRasterProcessContract.JobsRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(jobRoot);
            var request = new Zalnetra.PdfPro.PdfRasterRequest {
                OutputPath = Path.Combine(jobRoot, "result.pdf"),
                Grayscale = setup != null && setup.Enabled && !string.Equals(setup.ColorDepth, "Color", StringComparison.OrdinalIgnoreCase)
            };
            try {
                // order numbers the per-sheet folders 0001, 0002, and so on. details collects one
                // report line per sheet, and those lines are delivered only after the PDF is in
                // place.
                var order = 0; var details = new List<string>();
                foreach (var id in sheetIds)
                {
                    var sheet = document.GetElement(id) as ViewSheet;
                    if (sheet == null || !sheet.CanBePrinted) throw new InvalidOperationException("A selected Sheet is unavailable or not printable.");
                    var paper = BrivotoPdfPaperGeometry.FromSheet(sheet);
                    var widthPoints = paper.WidthMillimetres / 25.4 * 72.0;
                    var heightPoints = paper.HeightMillimetres / 25.4 * 72.0;
                    // The budget is recomputed for each sheet from the memory available at that
                    // moment, so later sheets may get a smaller budget than earlier ones.
                    var budget = Zalnetra.PdfPro.PdfRasterSizing.BudgetForMemory(Zalnetra.PdfPro.PdfRasterSizing.AvailableMemoryBytes(), manifest.MaximumRasterPixels);
                    // A separate folder per sheet means the PNG search after export sees only this
                    // sheet's output.
                    var renderRoot = Path.Combine(jobRoot, (++order).ToString("0000"));
                    Directory.CreateDirectory(renderRoot);
                    using (var options = new ImageExportOptions()) {
                        options.ExportRange = ExportRange.SetOfViews;
                        options.SetViewsAndSheets(new List<ElementId>{ id });
                        options.FilePath = Path.Combine(renderRoot, "sheet");
                        options.HLRandWFViewsFileType = ImageFileType.PNG;
                        options.ShadowViewsFileType = ImageFileType.PNG;
                        options.ShouldCreateWebSite = false;
                        options.ImageResolution = ImageResolution.DPI_600;
                        options.ZoomType = ZoomFitType.FitToPage;
                        // The fit direction follows the longer paper edge, the same edge PixelSize
                        // is computed for.
                        options.FitDirection = widthPoints >= heightPoints ? FitDirectionType.Horizontal : FitDirectionType.Vertical;
                        options.PixelSize = Zalnetra.PdfPro.PdfRasterSizing.LongEdgePixels(widthPoints, heightPoints, TargetDpi(setup), budget);
                        document.ExportImage(options);
                    }
                    var generated = Directory.GetFiles(renderRoot, "*.png");
                    // Exactly one PNG must appear; zero files or several files abort the whole
                    // job.
                    if (generated.Length != 1) throw new InvalidDataException("Revit did not produce exactly one complete Sheet image.");
                    // Image.FromFile keeps the file open until disposed, so the image is released
                    // before the converter reads it. The reported DPI is pixels per inch of paper.
                    // For example, 4961 px across a 1190.6 pt page gives 4961 / 1190.6 * 72 ≈
                    // 300.0.
                    using (var sourceImage = Image.FromFile(generated[0])) {
                        Zalnetra.PdfPro.PdfRasterSizing.ValidateAspect(sourceImage.Width, sourceImage.Height, widthPoints, heightPoints);
                        details.Add(sheet.SheetNumber + ": actual raster PDF image " + sourceImage.Width + " x " + sourceImage.Height
                            + " px; " + (sourceImage.Width / widthPoints * 72.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " x "
                            + (sourceImage.Height / heightPoints * 72.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " DPI; "
                            + TargetDpi(setup) + " DPI requested; memory/component limit " + budget
                            + " pixels. Shadows and tones unchanged; no vector source text.");
                    }
                    // The page points at the PNG in place, so the sheet's folder must survive
                    // until the converter has run.
                    request.Pages.Add(new Zalnetra.PdfPro.PdfRasterPage { ImagePath = generated[0], WidthPoints = widthPoints, HeightPoints = heightPoints });
                }
                Zalnetra.PdfPro.PdfRasterProcessContract.Run(component, request, jobRoot);
                // Moving the result out before cleanup keeps it from being deleted along with the
                // job folder.
                File.Move(request.OutputPath, targetPath);
                // Report lines are sent only after a successful move, and each callback failure is
                // ignored separately.
                if (report != null) foreach (var detail in details)
                {
                    try { report(detail); } catch { }
                }
                return true;
            }
            finally {
                // The trailing separator limits deletion to folders that really sit inside the
                // raster jobs root.
                var root = Path.GetFullPath(Zalnetra.PdfPro.PdfRasterProcessContract.JobsRoot) + Path.DirectorySeparatorChar;
                if (Path.GetFullPath(jobRoot).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    try { Directory.Delete(jobRoot, true); } catch { }
            }
        }

        /// <summary>
        /// A null or disabled setup gives 600 DPI. "Low" gives 150 and "Medium" 300. Any other
        /// value, including "Presentation" or null, gives 600; the comparison is case-sensitive.
        /// </summary>
        internal static int TargetDpi(SmartExporterPdfSetup setup)
        {
            if (setup == null || !setup.Enabled) return 600;
            if (setup.RasterQuality == "Low") return 150;
            if (setup.RasterQuality == "Medium") return 300;
            return 600;
        }
        /// <summary>
        /// Builds the description from the requested DPI and paper size only; it renders nothing
        /// and inspects no image.
        /// </summary>
        internal static string DescribeQuality(ViewSheet sheet, SmartExporterPdfSetup setup)
        {
            var paper = BrivotoPdfPaperGeometry.FromSheet(sheet);
            return sheet.SheetNumber + ": BRIVOTO full-Sheet raster PDF, " + TargetDpi(setup) + " DPI requested, " + paper.DisplaySize
                + ". Adaptive memory/component bounds may reduce DPI; actual pixel dimensions and DPI are reported after conversion. Current Sheet appearance; no vector/searchable source text. Native print-only visibility/placement/scale overrides do not apply.";
        }
    }
}
