/*
 * Checks a list of sheets, raises PDF quality when any sheet contains shadows, and hands the
 * export to RevitExportCompatibility. It then polls until the expected PDF exists with a non-zero
 * length. The single-sheet Export wraps its id in a list. The list version checks its arguments,
 * resolves each sheet and its paper geometry, gets the effective setup from
 * ApplyShadowQualityFloor, creates the output folder and exports. Success needs both a complete
 * export and a non-empty <baseFileName>.pdf before the backend's timeout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Validates the selected Sheets and exports them to PDF, raising the export
    /// quality when a Sheet shows shadows.
    /// </summary>
    internal static class BrivotoPdfEngine
    {
        public const string ProductName = "BRIVOTO PDF Pro";

        public static bool Export(Document document, string outputFolder, string baseFileName, ElementId sheetId, string presetName, SmartExporterPdfSetup setup, Action<string> report = null)
        {
            return Export(document, outputFolder, baseFileName, new List<ElementId> { sheetId }, presetName, setup, report);
        }

        /// <summary>
        /// Argument and sheet problems throw. An incomplete export, or a file that does not appear
        /// in time, returns false.
        /// </summary>
        public static bool Export(Document document, string outputFolder, string baseFileName, IList<ElementId> sheetIds, string presetName, SmartExporterPdfSetup setup, Action<string> report = null)
        {
            if (document == null) throw new ArgumentNullException("document");
            if (string.IsNullOrWhiteSpace(outputFolder)) throw new ArgumentException("BRIVOTO PDF Pro requires an output folder.", "outputFolder");
            if (string.IsNullOrWhiteSpace(baseFileName)) throw new ArgumentException("BRIVOTO PDF Pro requires a file name.", "baseFileName");
            if (sheetIds == null || sheetIds.Count == 0) throw new InvalidOperationException("Select at least one Sheet for PDF export.");
            var exportSheets = new List<ViewSheet>();
            foreach (var id in sheetIds)
            {
                var sheet = document.GetElement(id) as ViewSheet;
                if (sheet == null || !sheet.CanBePrinted)
                    throw new InvalidOperationException("One or more selected Sheets are unavailable or not printable.");
                // The result is discarded; the call runs during validation, so any exception from
                // FromSheet happens before the export starts.
                BrivotoPdfPaperGeometry.FromSheet(sheet);
                exportSheets.Add(sheet);
            }
            var effectiveSetup = ApplyShadowQualityFloor(document, exportSheets, presetName, setup);
            Directory.CreateDirectory(outputFolder);
            var complete = RevitExportCompatibility.ExportPdf(document, outputFolder, baseFileName, sheetIds, presetName, effectiveSetup, report);
            if (!complete) return false;
            // The wait assumes the export writes exactly baseFileName plus ".pdf" into the output
            // folder.
            var path = Path.Combine(outputFolder, baseFileName + ".pdf");
            // The Windows print backend gets 30 s to produce the file; every other backend gets 3
            // s.
            var timeout = RevitExportCompatibility.GetPdfBackend(document) == PdfExportBackend.WindowsPrint ? 30000 : 3000;
            return WaitForNonEmptyFile(path, timeout);
        }

        /// <summary>
        /// Returns the caller's setup unchanged when no sheet has shadows or when anything throws.
        /// Otherwise returns another setup object with Enabled set and RasterQuality forced to
        /// "Presentation"; the caller's object is not modified.
        /// </summary>
        private static SmartExporterPdfSetup ApplyShadowQualityFloor(Document document, IEnumerable<ViewSheet> sheets, string presetName, SmartExporterPdfSetup setup)
        {
            try
            {
                var shadows = false;
                // Stops at the first sheet with shadows; a null sheet list counts as no shadows.
                foreach (var sheet in sheets ?? Enumerable.Empty<ViewSheet>())
                    if (BrivotoPdfRenderAnalysis.Analyze(document, sheet).HasShadows) { shadows = true; break; }
                if (!shadows) return setup;
                // A disabled setup counts as absent. The base then comes from the document's
                // stored preset, or from a default for presetName when none is read.
                var explicitSetup = setup != null && setup.Enabled;
                var raised = explicitSetup ? setup.Clone() : RevitExportCompatibility.ReadPdfSetup(document, presetName);
                if (raised == null) raised = RevitExportCompatibility.CreateDefaultSetup(presetName);
                raised.Enabled = true;
                raised.RasterQuality = "Presentation";
                var backend = RevitExportCompatibility.GetPdfBackend(document);
                // The native backend may raise vector resolution through the policy. For Windows
                // print, the paper size becomes the sheet size only when the caller gave no
                // enabled setup.
                if (backend == PdfExportBackend.NativeRevit)
                    raised.ExportQuality = BrivotoPdfShadowQualityPolicy.PreserveOrRaiseVectorResolution(raised.ExportQuality);
                else if (backend == PdfExportBackend.WindowsPrint && !explicitSetup)
                    raised.PaperSizeName = "Automatic - use Sheet size";
                return raised;
            }
            catch (Exception) { return setup; }
        }

        /// <summary>
        /// Polls every 100 ms until the file exists with a length above zero, or until the deadline
        /// passes. A negative timeout is treated as zero, so the file is still checked once. An
        /// IOException while reading file info counts as "not ready". A 3000 ms timeout gives about
        /// 30 checks.
        /// </summary>
        internal static bool WaitForNonEmptyFile(string path, int timeoutMilliseconds)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(0, timeoutMilliseconds));
            while (true)
            {
                try
                {
                    var file = new FileInfo(path);
                    if (file.Exists && file.Length > 0) return true;
                }
                catch (IOException) { }
                if (DateTime.UtcNow >= deadline) break;
                Thread.Sleep(100);
            }
            return false;
        }
    }
}
