/*
 * Checks the selected sheets, then may raise the PDF setup when placed views use shadows. The
 * export itself goes through RevitExportCompatibility.ExportPdf, and the engine then polls until
 * the output file is non-empty. The single-sheet overload only wraps its id in a list. Sheet
 * geometry is read up front so that an unreadable outline fails before any folder or file is
 * created. BrivotoPdfRenderAnalysis decides whether the shadow setup applies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    internal static class BrivotoPdfEngine
    {
        public const string ProductName = "BRIVOTO PDF Pro";

        public static bool Export(
            Document document,
            string outputFolder,
            string baseFileName,
            ElementId sheetId,
            string presetName,
            SmartExporterPdfSetup setup,
            Action<string> report = null)
        {
            return Export(
                document,
                outputFolder,
                baseFileName,
                new List<ElementId> { sheetId },
                presetName,
                setup,
                report);
        }

        public static bool Export(
            Document document,
            string outputFolder,
            string baseFileName,
            IList<ElementId> sheetIds,
            string presetName,
            SmartExporterPdfSetup setup,
            Action<string> report = null)
        {
            if (document == null) throw new ArgumentNullException("document");
            if (string.IsNullOrWhiteSpace(outputFolder)) throw new ArgumentException("BRIVOTO PDF Pro requires an output folder.", "outputFolder");
            if (string.IsNullOrWhiteSpace(baseFileName)) throw new ArgumentException("BRIVOTO PDF Pro requires a file name.", "baseFileName");
            // An empty selection raises InvalidOperationException, unlike the ArgumentException
            // used for the other inputs.
            if (sheetIds == null || sheetIds.Count == 0) throw new InvalidOperationException("Select at least one Sheet for PDF export.");

            // Fail closed if Revit cannot provide an intrinsic Sheet geometry.
            var sheets = new List<ViewSheet>();
            foreach (ElementId id in sheetIds)
            {
                ViewSheet sheet = document.GetElement(id) as ViewSheet;
                if (sheet == null || !sheet.CanBePrinted)
                    throw new InvalidOperationException("One or more selected Sheets are unavailable or not printable.");
                // The result is discarded; the call is made only so that missing or non-positive
                // paper bounds throw here.
                BrivotoPdfPaperGeometry.FromSheet(sheet);
                sheets.Add(sheet);
            }

            // Either the caller's setup object comes back unchanged, or a separate, adjusted setup
            // is returned.
            SmartExporterPdfSetup exportSetup = ApplyShadowQualityFloor(document, sheets, presetName, setup);

            Directory.CreateDirectory(outputFolder);
            if (!RevitExportCompatibility.ExportPdf(document, outputFolder, baseFileName, sheetIds, presetName, exportSetup, report))
                return false;

            // The output path assumes ExportPdf names the file baseFileName plus ".pdf" inside
            // outputFolder.
            string result = Path.Combine(outputFolder, baseFileName + ".pdf");
            // The wait is 30 seconds for the WindowsPrint backend and 3 seconds for any other
            // backend.
            return WaitForNonEmptyFile(
                result,
                RevitExportCompatibility.GetPdfBackend(document) == PdfExportBackend.WindowsPrint ? 30000 : 3000);
        }

        /// <summary>
        /// When no sheet has a shadowed view, the given setup is returned unchanged. Otherwise an
        /// enabled setup with Presentation raster quality is returned. Any exception falls back to
        /// the original setup.
        /// </summary>
        private static SmartExporterPdfSetup ApplyShadowQualityFloor(
            Document document,
            IEnumerable<ViewSheet> sheets,
            string presetName,
            SmartExporterPdfSetup setup)
        {
            try
            {
                bool hasShadows = false;
                foreach (ViewSheet sheet in sheets ?? new ViewSheet[0])
                {
                    if (BrivotoPdfRenderAnalysis.Analyze(document, sheet).HasShadows)
                    {
                        hasShadows = true;
                        break;
                    }
                }
                if (!hasShadows) return setup;

                // An enabled caller setup is cloned so the caller's object is not modified.
                // Otherwise the preset is read, and a default setup is created if that returns
                // null.
                bool caller = setup != null && setup.Enabled;
                SmartExporterPdfSetup exportSetup = caller
                    ? setup.Clone()
                    : RevitExportCompatibility.ReadPdfSetup(document, presetName);
                if (exportSetup == null) exportSetup = RevitExportCompatibility.CreateDefaultSetup(presetName);

                exportSetup.Enabled = true;
                exportSetup.RasterQuality = "Presentation";
                PdfExportBackend backend = RevitExportCompatibility.GetPdfBackend(document);
                // NativeRevit raises vector resolution to at least DPI600. WindowsPrint switches
                // to automatic sheet-size paper, but only when the setup did not come from the
                // caller.
                if (backend == PdfExportBackend.NativeRevit)
                    exportSetup.ExportQuality = BrivotoPdfShadowQualityPolicy.PreserveOrRaiseVectorResolution(exportSetup.ExportQuality);
                else if (backend == PdfExportBackend.WindowsPrint && !caller)
                    exportSetup.PaperSizeName = "Automatic - use Sheet size";

                return exportSetup;
            }
            catch (Exception)
            {
                return setup;
            }
        }

        /// <summary>
        /// Checks every 100 ms until the file exists with a length above zero, or the deadline
        /// passes. At least one check always happens, because a negative timeout is clamped to 0
        /// and the deadline is tested after each attempt. A 3000 ms timeout gives about 30 checks.
        /// </summary>
        internal static bool WaitForNonEmptyFile(string path, int timeoutMilliseconds)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(0, timeoutMilliseconds));
            do
            {
                try
                {
                    FileInfo info = new FileInfo(path);
                    if (info.Exists && info.Length > 0) return true;
                }
                catch (IOException)
                {
                    // The Windows print-to-file path can briefly retain a handle.
                }
                if (DateTime.UtcNow >= deadline) break;
                Thread.Sleep(100);
            }
            while (true);
            return false;
        }
    }
}
