/*
 * Exports selected Revit sheets to a vector PDF. Each sheet is first written as a DWFx file into a
 * fresh job folder. A request listing those pages then goes to an external PDF component, and its
 * result is moved to the target path. Export calls ExportUsingComponent with the installed
 * component directory, and IsAvailable reports whether that route can be used at all. Every DWFx
 * export runs inside a transaction or subtransaction that is rolled back, so the document is not
 * left changed. The job folder is removed afterwards, on success or failure, but only when it
 * resolves under the jobs root.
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
        internal static bool IsAvailable(Document document)
        {
            return (document != null) && BrivotoPdfProLauncher.IsInstalled;
        }

        internal static bool Export(Document document, string targetPath, IList<ElementId> sheetIds, SmartExporterPdfSetup setup, Action<string> report)
        {
            return ExportUsingComponent(document, targetPath, sheetIds, setup, BrivotoPdfProLauncher.InstalledComponentDirectory, report);
        }

        internal static bool ExportUsingComponent(Document document, string targetPath, IList<ElementId> sheetIds, SmartExporterPdfSetup setup, string component, Action<string> report)
        {
            // A null document, a null list and an empty list all end in the same
            // ArgumentException.
            if ((document == null) || (sheetIds == null) || (sheetIds.Count == 0))
            {
                throw new ArgumentException("Choose at least one complete Sheet.");
            }
            // Existing files are never overwritten, since the final File.Move would fail on an
            // existing target anyway.
            if (File.Exists(targetPath))
            {
                throw new IOException("The planned PDF target is not empty.");
            }

            // The component is checked before the job folder is created, so a missing component
            // leaves nothing on disk.
            BrivotoPdfProLauncher.RequireVectorComponent(component);
            // The "N" format gives 32 hex digits without hyphens, so each call works in its own
            // folder.
            string jobFolder = Path.Combine(PdfVectorProcessContract.JobsRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(jobFolder);

            // Grayscale is set only when a setup exists, is enabled and has a ColorDepth other
            // than "Color" in any letter case. A null or disabled setup exports in colour.
            PdfVectorRequest contract = new PdfVectorRequest
            {
                OutputPath = Path.Combine(jobFolder, "result.pdf"),
                Grayscale = (setup != null) && setup.Enabled &&
                    !string.Equals(setup.ColorDepth, "Color", StringComparison.OrdinalIgnoreCase)
            };

            try
            {
                foreach (ElementId id in sheetIds)
                {
                    ViewSheet sheet = document.GetElement(id) as ViewSheet;
                    if ((sheet == null) || !sheet.CanBePrinted)
                    {
                        throw new InvalidOperationException("A selected Sheet is unavailable or not printable.");
                    }

                    BrivotoPdfPaperGeometry paper = BrivotoPdfPaperGeometry.FromSheet(sheet);
                    // The name comes from the pages already added, so the first sheet becomes
                    // "sheet-0001" and files keep the order of sheetIds.
                    string sheetName = "sheet-" + (contract.Pages.Count + 1).ToString("0000");
                    ViewSet views = new ViewSet();
                    views.Insert(sheet);

                    // Width equal to height counts as portrait. The crop box stays visible unless
                    // an enabled setup asks to hide crop boundaries.
                    DWFXExportOptions options = new DWFXExportOptions
                    {
                        MergedViews = true,
                        ExportObjectData = false,
                        ExportingAreas = false,
                        StopOnError = true,
                        PaperFormat = ExportPaperFormat.Default,
                        PortraitLayout = !paper.IsLandscape,
                        ImageFormat = DWFImageFormat.Lossless,
                        CropBoxVisible = (setup == null) || !setup.Enabled || !setup.HideCropBoundaries
                    };

                    if (!ExportSheetInTemporaryTransaction(document, jobFolder, sheetName, views, options))
                    {
                        throw new IOException("Revit did not export the vector Sheet: " + sheet.SheetNumber);
                    }
                    // The file name must match the name given to Export plus ".dwfx". A true
                    // return alone is not taken as proof that the file exists.
                    string dwfx = Path.Combine(jobFolder, sheetName + ".dwfx");
                    if (!File.Exists(dwfx))
                    {
                        throw new IOException("Revit did not produce the expected DWFx Sheet.");
                    }

                    // Millimetres become PDF points at 25.4 mm and 72 points per inch. For
                    // example, 841 mm / 25.4 * 72 is about 2383.9 points.
                    contract.Pages.Add(new PdfVectorPage
                    {
                        SourcePath = dwfx,
                        WidthPoints = paper.WidthMillimetres / 25.4 * 72.0,
                        HeightPoints = paper.HeightMillimetres / 25.4 * 72.0
                    });
                }

                // Run is reached only after every sheet has exported, because any earlier failure
                // throws out of the loop.
                PdfVectorProcessContract.Run(component, contract, jobFolder);
                // The result has to leave the job folder before the finally block deletes that
                // folder.
                File.Move(contract.OutputPath, targetPath);
                if (report != null)
                {
                    // Exceptions from the report callback are swallowed, so a failing callback
                    // cannot turn a finished export into an error.
                    try
                    {
                        report("BRIVOTO vector PDF: " + contract.Pages.Count + " Sheet(s); native paths and text retained. Raster content is limited to the images supplied by Revit.");
                    }
                    catch
                    {
                    }
                }
                return true;
            }
            finally
            {
                // A trailing backslash is added so that a sibling folder sharing the prefix, such
                // as "JobsX" next to "Jobs", does not match. Deletion errors are ignored.
                string jobsRoot = Path.GetFullPath(PdfVectorProcessContract.JobsRoot)
                    .TrimEnd('\\') + "\\";
                if (Path.GetFullPath(jobFolder).StartsWith(jobsRoot, StringComparison.OrdinalIgnoreCase))
                {
                    try { Directory.Delete(jobFolder, true); } catch { }
                }
            }
        }

        /// <summary>
        /// Returns the result of document.Export. If a transaction is already open, the export runs
        /// in a subtransaction; otherwise it runs in its own transaction. Both are rolled back
        /// afterwards.
        /// </summary>
        private static bool ExportSheetInTemporaryTransaction(
            Document document,
            string folder,
            string name,
            ViewSet views,
            DWFXExportOptions options)
        {
            if (document.IsReadOnly)
            {
                throw new InvalidOperationException("Revit cannot start the temporary Sheet export transaction while the document is read-only.");
            }

            // In the Revit API, IsModifiable is true while a transaction is open, and a new
            // Transaction cannot start then, so a SubTransaction is used.
            if (document.IsModifiable)
            {
                using (SubTransaction sub = new SubTransaction(document))
                {
                    if (sub.Start() != TransactionStatus.Started)
                    {
                        throw new InvalidOperationException("Revit could not start the temporary Sheet export subtransaction.");
                    }

                    try
                    {
                        return document.Export(folder, name, views, options);
                    }
                    finally
                    {
                        // If the rollback does not end as RolledBack, the exception thrown here
                        // replaces both the export's return value and any exception Export raised.
                        TransactionStatus status = sub.GetStatus();
                        if (status == TransactionStatus.Started) status = sub.RollBack();
                        if (status != TransactionStatus.RolledBack)
                        {
                            throw new InvalidOperationException("The temporary Sheet export subtransaction did not finish rolling back.");
                        }
                    }
                }
            }

            using (Transaction transaction = new Transaction(document, "BRIVOTO temporary vector export"))
            {
                if (transaction.Start() != TransactionStatus.Started)
                {
                    throw new InvalidOperationException("Revit could not start the temporary Sheet export transaction.");
                }
                try
                {
                    // Failures posted during the export are cleared when the transaction rolls
                    // back.
                    FailureHandlingOptions failures = transaction.GetFailureHandlingOptions();
                    failures.SetClearAfterRollback(true);
                    transaction.SetFailureHandlingOptions(failures);
                    return document.Export(folder, name, views, options);
                }
                finally
                {
                    TransactionStatus status = transaction.GetStatus();
                    if (status == TransactionStatus.Started) status = transaction.RollBack();
                    if (status != TransactionStatus.RolledBack)
                    {
                        throw new InvalidOperationException("The temporary Sheet export transaction did not finish rolling back.");
                    }
                }
            }
        }
    }
}
