/*
 * Prints Revit sheets to one PDF file through an installed Windows PDF printer. Export captures
 * every print-manager setting it will touch, switches to the PDF driver, and applies paper and
 * graphics options taken either from a caller's custom setup or from a named print setting read by
 * ReadSetup. It then submits the print and restores the captured state in a finally block.
 * Automatic paper selection measures the first sheet and picks the closest printer paper through
 * the paper matcher, so several sheets in one combined file must share one paper size. The Safe
 * helpers read print-manager state and return a default value if the read throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PrinterSettings = System.Drawing.Printing.PrinterSettings;

namespace Rocks.ArrayFamilyByPath
{
    internal static class LegacyPdfPrintService
    {
        /// <summary>
        /// This exact printer name is looked for first; FindPrinterName falls back to a similar
        /// name.
        /// </summary>
        private const string PreferredPrinterName = "Microsoft Print to PDF";
        /// <summary>
        /// Serves as an entry in GetPaperSizeNames and as the marker that tells ApplySetup to size
        /// the paper from the sheet.
        /// </summary>
        internal const string AutomaticPaperSizeName = "Automatic - use Sheet size";

        public static bool IsAvailable()
        {
            return !string.IsNullOrWhiteSpace(FindPrinterName());
        }

        /// <summary>
        /// Returns the preferred printer if it is installed. Otherwise it returns the first
        /// installed printer whose name contains both "Microsoft" and "PDF" in any case, or null if
        /// there is none.
        /// </summary>
        public static string FindPrinterName()
        {
            string fallback = null;
            foreach (string installedPrinter in PrinterSettings.InstalledPrinters)
            {
                if (string.Equals(installedPrinter, PreferredPrinterName, StringComparison.OrdinalIgnoreCase)) return installedPrinter;
                if (fallback == null
                    && installedPrinter.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0
                    && installedPrinter.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    fallback = installedPrinter;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Names of the document's saved print settings, with blank names dropped, sorted
        /// case-insensitively in the current culture.
        /// </summary>
        public static IList<string> GetPrintSettingNames(Document document)
        {
            return new FilteredElementCollector(document)
                .OfClass(typeof(PrintSetting))
                .Cast<PrintSetting>()
                .Select(setting => setting.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        public static bool Export(
            Document document,
            string targetPath,
            ElementId sheetId,
            string printSettingName,
            SmartExporterPdfSetup customSetup)
        {
            // Wraps one sheet in a list so single-sheet and multi-sheet exports share the same
            // checks and restore logic.
            return Export(document, targetPath, new List<ElementId> { sheetId }, printSettingName, customSetup);
        }

        public static bool Export(
            Document document,
            string targetPath,
            IList<ElementId> sheetIds,
            string printSettingName,
            SmartExporterPdfSetup customSetup)
        {
            string printerName = FindPrinterName();
            if (string.IsNullOrWhiteSpace(printerName))
            {
                throw new NotSupportedException(
                    "Microsoft Print to PDF is not installed. Enable the free Windows optional feature or use DWG only.");
            }

            // Ids that do not resolve to a sheet become null entries, which the check below
            // rejects together with an empty list.
            List<ViewSheet> sheets = (sheetIds ?? new List<ElementId>())
                .Select(id => document.GetElement(id) as ViewSheet)
                .ToList();
            if (sheets.Count == 0 || sheets.Any(sheet => sheet == null || !sheet.CanBePrinted))
            {
                throw new InvalidOperationException("One or more selected sheets are unavailable or not printable.");
            }

            PrintManager manager = document.PrintManager;
            // These values are read before any setting changes and are written back in the finally
            // block. A failure partway through the export therefore still leaves the print manager
            // as it was.
            IViewSheetSet originalViewSheetSet = SafeGetCurrentViewSheetSet(manager);
            bool originalWasInSession = SafeIsInSession(manager, originalViewSheetSet);
            ViewSet originalViews = CloneViews(originalViewSheetSet);
            string originalPrinterName = SafeGetPrinterName(manager);
            IPrintSetting originalPrintSetting = SafeGetCurrentPrintSetting(manager);
            bool originalPrintToFile = SafeGetPrintToFile(manager);
            string originalPrintToFileName = SafeGetPrintToFileName(manager);
            bool originalCombinedFile = SafeGetCombinedFile(manager);
            PrintRange originalPrintRange = SafeGetPrintRange(manager);

            // A custom setup is cloned so the paper-size change below does not alter the caller's
            // object; otherwise the named print setting is read.
            SmartExporterPdfSetup setup = customSetup != null && customSetup.Enabled
                ? customSetup.Clone()
                : ReadSetup(document, printSettingName);
            // Without an enabled custom setup, the paper always follows the sheet size, whatever
            // size the print setting stored.
            if (customSetup == null || !customSetup.Enabled) setup.PaperSizeName = AutomaticPaperSizeName;
            // Runs before the try, so a mixed-paper request fails before any print setting has
            // been changed.
            ValidateOnePaperGeometryForCombinedLegacyOutput(sheets);

            try
            {
                manager.SelectNewPrintDriver(printerName);
                // Switching to the in-session setting means the changes below go into a temporary
                // setting rather than into a saved, named one.
                manager.PrintSetup.CurrentPrintSetting = manager.PrintSetup.InSession;
                // Paper is chosen from the first sheet only, which holds for all sheets because
                // the validation above required them to share its size.
                ApplySetup(manager, setup, sheets[0], printerName);
                manager.PrintRange = PrintRange.Current;
                manager.CombinedFile = true;
                manager.PrintToFile = true;
                manager.PrintToFileName = targetPath;
                manager.Apply();

                // One sheet is printed directly with the Current range; only several sheets need a
                // view selection.
                if (sheets.Count == 1) return manager.SubmitPrint(sheets[0]);

                ViewSet selectedViews = new ViewSet();
                foreach (ViewSheet sheet in sheets) selectedViews.Insert(sheet);
                manager.PrintRange = PrintRange.Select;
                // The in-session view set is selected and its views are replaced with the chosen
                // sheets; RestoreViewSelection later puts the earlier views back.
                manager.ViewSheetSetting.CurrentViewSheetSet = manager.ViewSheetSetting.InSession;
                manager.ViewSheetSetting.CurrentViewSheetSet.Views = selectedViews;
                manager.Apply();
                return manager.SubmitPrint();
            }
            finally
            {
                RestoreViewSelection(manager, originalViewSheetSet, originalViews, originalWasInSession);
                Restore(manager, originalPrinterName, originalPrintSetting, originalPrintToFile, originalPrintToFileName, originalCombinedFile, originalPrintRange);
            }
        }

        public static SmartExporterPdfSetup ReadSetup(Document document, string printSettingName)
        {
            // Starts from a default setup and overwrites its fields from the named print setting.
            // If the name is blank or not found, the document's current print setting is used
            // instead. If neither can be read, the defaults are returned unchanged.
            SmartExporterPdfSetup setup = RevitExportCompatibility.CreateDefaultSetup(printSettingName);
            IPrintSetting printSetting = FindPrintSetting(document, printSettingName);
            if (printSetting == null)
            {
                try { printSetting = document.PrintManager.PrintSetup.CurrentPrintSetting; }
                catch { printSetting = null; }
            }

            PrintParameters parameters = printSetting == null ? null : printSetting.PrintParameters;
            if (parameters == null) return setup;

            // Enum values are stored as their names so that ApplySetup can parse them back by
            // reflection.
            setup.ColorDepth = parameters.ColorDepth.ToString();
            setup.PageOrientation = parameters.PageOrientation.ToString();
            setup.PaperPlacement = parameters.PaperPlacement.ToString();
            setup.PaperSizeName = parameters.PaperSize == null ? string.Empty : parameters.PaperSize.Name;
            setup.ZoomType = parameters.ZoomType.ToString();
            // The zoom percentage matters only in zoom mode; otherwise it keeps its default.
            if (IsZoomMode(setup.ZoomType)) setup.ZoomPercentage = parameters.Zoom;
            setup.RasterQuality = parameters.RasterQuality.ToString();
            setup.HideCropBoundaries = parameters.HideCropBoundaries;
            setup.HideScopeBoxes = parameters.HideScopeBoxes;
            setup.HideReferencePlanes = parameters.HideReforWorkPlanes;
            setup.HideUnreferencedViewTags = parameters.HideUnreferencedViewTags;
            setup.ReplaceHalftoneWithThinLines = parameters.ReplaceHalftoneWithThinLines;
            setup.MaskCoincidentLines = parameters.MaskCoincidentLines;
            setup.ViewLinksInBlue = parameters.ViewLinksinBlue;
            // Raster output is inferred from the hidden-line processing mode.
            setup.AlwaysUseRaster = string.Equals(parameters.HiddenLineViews.ToString(), "RasterProcessing", StringComparison.OrdinalIgnoreCase);
            return setup;
        }

        /// <summary>
        /// Returns the paper names the PDF driver offers plus the automatic entry, with duplicates
        /// removed ignoring case, and sorted. With no document or no PDF printer, only the
        /// automatic entry is returned.
        /// </summary>
        public static IList<string> GetPaperSizeNames(Document document)
        {
            List<string> names = new List<string>();
            names.Add(AutomaticPaperSizeName);
            string printerName = FindPrinterName();
            if (document == null || string.IsNullOrWhiteSpace(printerName)) return names;

            PrintManager manager = document.PrintManager;
            string originalPrinterName = SafeGetPrinterName(manager);
            try
            {
                // Paper sizes depend on the selected driver, so the PDF driver is selected only
                // for this read. The previous driver is reselected in finally, and a failure to
                // reselect is ignored.
                manager.SelectNewPrintDriver(printerName);
                foreach (PaperSize size in manager.PaperSizes)
                {
                    if (size != null && !string.IsNullOrWhiteSpace(size.Name)) names.Add(size.Name);
                }
            }
            finally
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(originalPrinterName)) manager.SelectNewPrintDriver(originalPrinterName);
                }
                catch { }
            }

            return names
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Writes the setup into the current print setting's parameters. It does nothing for a null
        /// or disabled setup, so paper and options then stay as the current setting has them.
        /// </summary>
        private static void ApplySetup(PrintManager manager, SmartExporterPdfSetup setup, ViewSheet sheet, string printerName)
        {
            if (setup == null || !setup.Enabled) return;
            PrintParameters parameters = manager.PrintSetup.CurrentPrintSetting.PrintParameters;
            SetEnumProperty(parameters, "ColorDepth", setup.ColorDepth);
            SetEnumProperty(parameters, "PageOrientation", setup.PageOrientation);
            SetEnumProperty(parameters, "PaperPlacement", setup.PaperPlacement);
            SetEnumProperty(parameters, "ZoomType", setup.ZoomType);
            SetEnumProperty(parameters, "RasterQuality", setup.RasterQuality);
            SetEnumProperty(parameters, "HiddenLineViews", setup.AlwaysUseRaster ? "RasterProcessing" : "VectorProcessing");
            // Zoom is clamped to the range 10 to 1000 percent, so 5 becomes 10 and 2000 becomes
            // 1000.
            if (IsZoomMode(setup.ZoomType)) parameters.Zoom = Math.Max(10, Math.Min(1000, setup.ZoomPercentage));
            parameters.HideCropBoundaries = setup.HideCropBoundaries;
            parameters.HideScopeBoxes = setup.HideScopeBoxes;
            parameters.HideReforWorkPlanes = setup.HideReferencePlanes;
            parameters.HideUnreferencedViewTags = setup.HideUnreferencedViewTags;
            parameters.ReplaceHalftoneWithThinLines = setup.ReplaceHalftoneWithThinLines;
            parameters.MaskCoincidentLines = setup.MaskCoincidentLines;
            parameters.ViewLinksinBlue = setup.ViewLinksInBlue;

            string paperSizeName = setup.PaperSizeName;
            // A blank paper name is treated the same as the automatic entry.
            if (string.IsNullOrWhiteSpace(paperSizeName) || string.Equals(paperSizeName, AutomaticPaperSizeName, StringComparison.OrdinalIgnoreCase))
            {
                paperSizeName = ResolveAutomaticPaperSizeName(sheet, printerName);
                // Orientation is taken from the sheet here and overrides the orientation set
                // above.
                SetEnumProperty(parameters, "PageOrientation", BrivotoPdfPaperGeometry.FromSheet(sheet).Orientation);
            }

            if (!string.IsNullOrWhiteSpace(paperSizeName))
            {
                bool matched = false;
                // The name found through the Windows printer must also appear in Revit's paper
                // list for the driver. The comparison ignores case, and a missing match throws
                // instead of printing on other paper.
                foreach (PaperSize size in manager.PaperSizes)
                {
                    if (size == null || !string.Equals(size.Name, paperSizeName, StringComparison.CurrentCultureIgnoreCase)) continue;
                    parameters.PaperSize = size;
                    matched = true;
                    break;
                }

                if (!matched)
                {
                    throw new InvalidOperationException(
                        "BRIVOTO PDF Pro matched the Sheet geometry to Windows paper '" + paperSizeName +
                        "', but Revit did not expose that paper for the selected PDF driver.");
                }
            }
        }

        /// <summary>
        /// Describes each paper the printer reports in millimetres and lets the matcher pick the
        /// best fit for the sheet's geometry. Throws when the printer settings are invalid or when
        /// no paper matches.
        /// </summary>
        private static string ResolveAutomaticPaperSizeName(ViewSheet sheet, string printerName)
        {
            BrivotoPdfPaperGeometry requested = BrivotoPdfPaperGeometry.FromSheet(sheet);
            PrinterSettings settings = new PrinterSettings();
            settings.PrinterName = printerName;
            if (!settings.IsValid) throw new InvalidOperationException("BRIVOTO PDF Pro could not read the selected legacy PDF printer capabilities.");

            List<BrivotoPdfPaperCandidate> candidates = new List<BrivotoPdfPaperCandidate>();
            foreach (System.Drawing.Printing.PaperSize size in settings.PaperSizes)
            {
                if (size == null) continue;
                // PaperSize reports width and height in hundredths of an inch, and multiplying by
                // 0.254 gives millimetres, so 827 becomes about 210.06 mm.
                candidates.Add(new BrivotoPdfPaperCandidate
                {
                    Name = size.PaperName,
                    WidthMillimetres = size.Width * 0.254,
                    HeightMillimetres = size.Height * 0.254
                });
            }

            BrivotoPdfPaperCandidate match = BrivotoPdfPaperMatcher.FindBest(requested, candidates);
            if (match != null) return match.Name;

            throw new NotSupportedException(
                "BRIVOTO PDF Pro detected " + requested.DisplaySize + " (" + requested.Orientation +
                "), but the active legacy PDF driver has no matching paper geometry. No scale-to-fit substitution was made. " +
                "Automatic arbitrary Windows form creation requires the ZENTANOR-bundled BRIVOTO PDF Pro print component, which is not implemented in this build.");
        }

        private static void ValidateOnePaperGeometryForCombinedLegacyOutput(IList<ViewSheet> sheets)
        {
            // Fewer than two sheets cannot differ in size.
            if (sheets == null || sheets.Count < 2) return;
            BrivotoPdfPaperGeometry first = BrivotoPdfPaperGeometry.FromSheet(sheets[0]);
            foreach (ViewSheet sheet in sheets.Skip(1))
            {
                BrivotoPdfPaperGeometry current = BrivotoPdfPaperGeometry.FromSheet(sheet);
                // Each sheet is compared with the first and may differ by at most 1.5 mm in width
                // and in height, so 420 against 421 passes while 420 against 594 throws.
                if (Math.Abs(first.WidthMillimetres - current.WidthMillimetres) > 1.5
                    || Math.Abs(first.HeightMillimetres - current.HeightMillimetres) > 1.5)
                {
                    throw new NotSupportedException(
                        "BRIVOTO PDF Pro cannot safely create one mixed-paper PDF through the legacy Revit print path. " +
                        "Export separate PDFs, or use a Revit version with native PDF. A trusted PDF merge component has not been added to the project.");
                }
            }
        }

        /// <summary>
        /// Sets an enum property by name through reflection, parsing the value case-insensitively.
        /// Missing, read-only or non-enum properties, and values that do not parse, are skipped
        /// without error, so an unknown name leaves the setting unchanged.
        /// </summary>
        private static void SetEnumProperty(object owner, string propertyName, string value)
        {
            if (owner == null || string.IsNullOrWhiteSpace(value)) return;
            System.Reflection.PropertyInfo property = owner.GetType().GetProperty(propertyName);
            if (property == null || !property.CanWrite || !property.PropertyType.IsEnum) return;
            try { property.SetValue(owner, Enum.Parse(property.PropertyType, value, true), null); }
            catch (ArgumentException) { }
        }

        private static bool IsZoomMode(string zoomType)
        {
            return string.Equals(zoomType, "Zoom", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Looks up a print setting by name, ignoring case; a blank name returns null without
        /// querying the document.
        /// </summary>
        private static PrintSetting FindPrintSetting(Document document, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            return new FilteredElementCollector(document)
                .OfClass(typeof(PrintSetting))
                .Cast<PrintSetting>()
                .FirstOrDefault(setting => string.Equals(setting.Name, name, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Writes back each captured setting, and the file name only when printing to file was on.
        /// Any exception is swallowed, so a failed restore does not replace the export's own result
        /// or exception from the finally block.
        /// </summary>
        private static void Restore(
            PrintManager manager,
            string printerName,
            IPrintSetting printSetting,
            bool printToFile,
            string printToFileName,
            bool combinedFile,
            PrintRange printRange)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(printerName)) manager.SelectNewPrintDriver(printerName);
                if (printSetting != null) manager.PrintSetup.CurrentPrintSetting = printSetting;
                manager.PrintRange = printRange;
                manager.CombinedFile = combinedFile;
                manager.PrintToFile = printToFile;
                if (printToFile && !string.IsNullOrWhiteSpace(printToFileName)) manager.PrintToFileName = printToFileName;
                manager.Apply();
            }
            catch { }
        }

        private static IViewSheetSet SafeGetCurrentViewSheetSet(PrintManager manager)
        {
            try { return manager.ViewSheetSetting.CurrentViewSheetSet; }
            catch { return null; }
        }

        /// <summary>
        /// Copies the views into a new set, because the export later replaces the in-session set's
        /// views. A read error keeps whatever was copied up to that point.
        /// </summary>
        private static ViewSet CloneViews(IViewSheetSet viewSheetSet)
        {
            ViewSet clone = new ViewSet();
            if (viewSheetSet == null) return clone;
            try
            {
                foreach (View view in viewSheetSet.Views)
                {
                    if (view != null) clone.Insert(view);
                }
            }
            catch { }
            return clone;
        }

        private static bool SafeIsInSession(PrintManager manager, IViewSheetSet viewSheetSet)
        {
            // The in-session set is recognised by its runtime type name.
            try { return viewSheetSet != null && string.Equals(viewSheetSet.GetType().Name, "InSessionViewSheetSet", StringComparison.Ordinal); }
            catch { return false; }
        }

        private static void RestoreViewSelection(
            PrintManager manager,
            IViewSheetSet originalViewSheetSet,
            ViewSet originalViews,
            bool originalWasInSession)
        {
            try
            {
                // A named set is only reselected. The saved views are written back only for the
                // in-session set, whose views the export replaced.
                if (originalViewSheetSet != null)
                {
                    manager.ViewSheetSetting.CurrentViewSheetSet = originalViewSheetSet;
                    if (originalWasInSession && originalViews != null) manager.ViewSheetSetting.CurrentViewSheetSet.Views = originalViews;
                }
            }
            catch { }
        }

        private static string SafeGetPrinterName(PrintManager manager)
        {
            try { return manager.PrinterName; }
            catch { return string.Empty; }
        }

        private static IPrintSetting SafeGetCurrentPrintSetting(PrintManager manager)
        {
            try { return manager.PrintSetup.CurrentPrintSetting; }
            catch { return null; }
        }

        private static bool SafeGetPrintToFile(PrintManager manager)
        {
            try { return manager.PrintToFile; }
            catch { return false; }
        }

        private static string SafeGetPrintToFileName(PrintManager manager)
        {
            try { return manager.PrintToFileName; }
            catch { return string.Empty; }
        }

        private static bool SafeGetCombinedFile(PrintManager manager)
        {
            try { return manager.CombinedFile; }
            catch { return false; }
        }

        private static PrintRange SafeGetPrintRange(PrintManager manager)
        {
            // An unreadable range falls back to Current.
            try { return manager.PrintRange; }
            catch { return PrintRange.Current; }
        }

    }
}
