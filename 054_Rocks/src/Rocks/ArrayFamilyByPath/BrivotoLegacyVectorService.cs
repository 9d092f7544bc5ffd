/*
 * Exports selected Revit sheets to a vector PDF. Each sheet is first exported to its own DWFx file
 * inside a throwaway transaction, and the collected pages are then handed to an external converter
 * process. Export looks up the installed component directory and passes the work to
 * ExportUsingComponent. That method checks its inputs, creates a unique job folder under the
 * converter's jobs root, builds a PdfVectorRequest one page at a time, runs the converter and
 * moves its result.pdf to the target. ExportSheetInTemporaryTransaction uses either a
 * SubTransaction or a Transaction, and rolls it back. The job folder is deleted whether the export
 * succeeds or fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Zalnetra.PdfPro;

namespace Rocks.ArrayFamilyByPath
{
    internal static class BrivotoLegacyVectorService
    {
        /// <summary>
        /// True only when a document is given and the launcher reports the component as installed.
        /// </summary>
        internal static bool IsAvailable(Document document)
        {
            return document != null && Zalnetra.PdfPro.BrivotoPdfProLauncher.IsInstalled;
        }

        /// <summary>
        /// Uses the installed component directory; every check and exception comes from
        /// ExportUsingComponent.
        /// </summary>
        internal static bool Export(Document document, string targetPath, IList<ElementId> sheetIds, SmartExporterPdfSetup setup, Action<string> report)
        {
            return ExportUsingComponent(
                document,
                targetPath,
                sheetIds,
                setup,
                Zalnetra.PdfPro.BrivotoPdfProLauncher.InstalledComponentDirectory,
                report);
        }

        /// <summary>
        /// Returns true or throws. Bad input, an existing target, an unprintable sheet, a failed
        /// DWFx export, converter failure and move failure all surface as exceptions, never as
        /// false.
        /// </summary>
        internal static bool ExportUsingComponent(Document document, string targetPath, IList<ElementId> sheetIds, SmartExporterPdfSetup setup, string component, Action<string> report)
        {
            // A null document, a null list and an empty list all fail here, before any folder is
            // created.
            if (document == null || sheetIds == null || sheetIds.Count == 0)
                throw new ArgumentException("Choose at least one complete Sheet.");
            // File.Move at the end throws if the destination exists. Checking first avoids
            // rendering every sheet only to fail on the move.
            if (File.Exists(targetPath)) throw new IOException("The planned PDF target is not empty.");

            Zalnetra.PdfPro.BrivotoPdfProLauncher.RequireVectorComponent(component);

            // Each call gets its own folder, named by a 32-hex-digit GUID (format "N"), so
            // repeated exports do not share intermediate DWFx files.
            var jobRoot = Path.Combine(
                PdfVectorProcessContract.JobsRoot,
                Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(jobRoot);

            // Grayscale is requested only when a setup is given, is enabled, and has a ColorDepth
            // other than "Color" (case-insensitive). A null or disabled setup keeps colour.
            var request = new PdfVectorRequest
            {
                OutputPath = Path.Combine(jobRoot, "result.pdf"),
                Grayscale = setup != null && setup.Enabled
                    && !string.Equals(setup.ColorDepth, "Color", StringComparison.OrdinalIgnoreCase)
            };

            try
            {
                foreach (var sheetId in sheetIds)
                {
                    var sheet = document.GetElement(sheetId) as ViewSheet;
                    // Any missing or unprintable sheet aborts the whole job; pages already
                    // exported are removed by the finally block.
                    if (sheet == null || !sheet.CanBePrinted)
                        throw new InvalidOperationException("A selected Sheet is unavailable or not printable.");

                    var paper = BrivotoPdfPaperGeometry.FromSheet(sheet);
                    // Keys are numbered from the current page count, so the first sheet becomes
                    // "sheet-0001" and the second "sheet-0002". This keeps file names unique and
                    // matches page order.
                    var key = "sheet-" + (request.Pages.Count + 1).ToString("0000");

                    var views = new ViewSet();
                    views.Insert(sheet);

                    // Each sheet is exported alone with merged views, no object data or areas, and
                    // lossless images. Crop boxes stay visible unless an enabled setup asks to
                    // hide them.
                    var options = new DWFXExportOptions
                    {
                        MergedViews = true,
                        ExportObjectData = false,
                        ExportingAreas = false,
                        StopOnError = true,
                        PaperFormat = ExportPaperFormat.Default,
                        PortraitLayout = !paper.IsLandscape,
                        ImageFormat = DWFImageFormat.Lossless,
                        CropBoxVisible = setup == null || !setup.Enabled || !setup.HideCropBoundaries
                    };
                    if (!ExportSheetInTemporaryTransaction(document, jobRoot, key, views, options))
                        throw new IOException("Revit did not export the vector Sheet: " + sheet.SheetNumber);

                    // The export must write <key>.dwfx directly in the job folder; a true return
                    // without that file still counts as failure.
                    var expected = Path.Combine(jobRoot, key + ".dwfx");
                    if (!File.Exists(expected))
                        throw new IOException("Revit did not produce the expected DWFx Sheet.");

                    // Millimetres become PDF points by dividing by 25.4 for inches, then
                    // multiplying by 72. For example, a 420 x 297 mm sheet gives about 1190.6 x
                    // 841.9 points.
                    request.Pages.Add(new PdfVectorPage
                    {
                        SourcePath = expected,
                        WidthPoints = paper.WidthMillimetres / 25.4 * 72.0,
                        HeightPoints = paper.HeightMillimetres / 25.4 * 72.0
                    });
                }

                Zalnetra.PdfPro.PdfVectorProcessContract.Run(component, request, jobRoot);

                // Moving the result out before the finally block runs keeps it from being deleted
                // along with the job folder.
                File.Move(request.OutputPath, targetPath);
                if (report != null)
                {
                    // An exception from the report callback is swallowed, so it cannot turn a
                    // finished export into an error.
                    try
                    {
                        report("BRIVOTO vector PDF: " + request.Pages.Count + " Sheet(s); native paths and text retained. Raster content is limited to the images supplied by Revit.");
                    }
                    catch
                    {
                    }
                }
                return true;
            }
            finally
            {
                // Runs on both success and failure. The trailing separator makes the prefix test
                // accept only paths inside the jobs root, so a sibling such as "JobsX" does not
                // match "Jobs". Deletion errors are ignored.
                var root = Path.GetFullPath(PdfVectorProcessContract.JobsRoot) + Path.DirectorySeparatorChar;
                if (Path.GetFullPath(jobRoot).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    try { Directory.Delete(jobRoot, true); } catch { }
                }
            }
        }

        /// <summary>
        /// Runs one DWFx export inside a temporary transaction that is rolled back, so document
        /// changes made during the export are discarded. Returns the result of Document.Export.
        /// </summary>
        private static bool ExportSheetInTemporaryTransaction(
            Document document,
            string folder,
            string name,
            ViewSet views,
            DWFXExportOptions options)
        {
            // Neither kind of transaction can start on a read-only document, so this fails early
            // with a clear message.
            if (document.IsReadOnly)
                throw new InvalidOperationException("Revit cannot start the temporary Sheet export transaction while the document is read-only.");

            // Revit does not permit a Transaction while IsModifiable is true, so
            // a SubTransaction is used and rolled back instead. Otherwise a
            // top-level transaction is started and rolled back.
            if (document.IsModifiable)
            {
                using (var subtransaction = new SubTransaction(document))
                {
                    if (subtransaction.Start() != TransactionStatus.Started)
                        throw new InvalidOperationException("Revit could not start the temporary Sheet export subtransaction.");
                    try
                    {
                        return document.Export(folder, name, views, options);
                    }
                    finally
                    {
                        // The status is read again here, and only a subtransaction still in the
                        // Started state is rolled back. Any other final state throws, and that
                        // exception replaces one already thrown by Export.
                        var status = subtransaction.GetStatus();
                        if (status == TransactionStatus.Started)
                            status = subtransaction.RollBack();
                        if (status != TransactionStatus.RolledBack)
                            throw new InvalidOperationException("The temporary Sheet export subtransaction did not finish rolling back.");
                    }
                }
            }

            using (var transaction = new Transaction(document, "BRIVOTO temporary vector export"))
            {
                if (transaction.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Revit could not start the temporary Sheet export transaction.");

                try
                {
                    var failureOptions = transaction.GetFailureHandlingOptions();
                    // Failures posted during the temporary transaction are cleared once it rolls
                    // back.
                    failureOptions.SetClearAfterRollback(true);
                    transaction.SetFailureHandlingOptions(failureOptions);
                    return document.Export(folder, name, views, options);
                }
                finally
                {
                    // Same rule as the subtransaction: roll back if still started, and throw
                    // unless the final status is RolledBack.
                    var status = transaction.GetStatus();
                    if (status == TransactionStatus.Started)
                        status = transaction.RollBack();
                    if (status != TransactionStatus.RolledBack)
                        throw new InvalidOperationException("The temporary Sheet export transaction did not finish rolling back.");
                }
            }
        }
    }
}
