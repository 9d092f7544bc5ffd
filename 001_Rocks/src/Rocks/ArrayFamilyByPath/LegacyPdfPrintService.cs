/*
 * Prints one or more Revit sheets to a single PDF through a Windows PDF printer and the Revit
 * PrintManager. Export first records the manager's printer, print setting, file options, range and
 * view sheet set. It then selects the PDF driver, makes the in-session print setting current,
 * applies a setup object and submits the print. The setup is either the caller's enabled setup or
 * one read from a named print setting. A finally block writes the recorded state back, and any
 * errors while doing so are swallowed. Paper is chosen by name; in automatic mode it is matched to
 * the first sheet's size from the printer's Windows paper list, and multi-sheet jobs must share
 * one sheet size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rocks.ArrayFamilyByPath
{
    internal static class LegacyPdfPrintService
    {
        /// <summary>
        /// Looked up first, by exact case-insensitive name, among the installed printers;
        /// FindPrinterName describes the fallback.
        /// </summary>
        private const string PreferredPrinterName = "Microsoft Print to PDF";
        /// <summary>
        /// Paper name that means "pick paper from sheet geometry". ApplySetup treats it, or a blank
        /// name, as the trigger for automatic matching, and GetPaperSizeNames always lists it.
        /// </summary>
        internal const string AutomaticPaperSizeName = "Automatic - use Sheet size";

        /// <summary>
        /// True exactly when FindPrinterName finds a printer; Export throws NotSupportedException
        /// in the opposite case.
        /// </summary>
        public static bool IsAvailable()
        {
            return !string.IsNullOrWhiteSpace(FindPrinterName());
        }

        /// <summary>
        /// Scans the installed printers once. An exact case-insensitive match on the preferred name
        /// is returned at once. Otherwise the first printer whose name contains both "Microsoft"
        /// and "PDF" (ignoring case) is kept as the fallback. Returns null when neither exists.
        /// </summary>
        public static string FindPrinterName()
        {
            string fallback = null;
            foreach (string name in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
            {
                if (string.Equals(name, PreferredPrinterName, StringComparison.OrdinalIgnoreCase))
                {
                    return name;
                }

                if (fallback == null &&
                    name.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    name.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    fallback = name;
                }
            }

            return fallback;
        }

        /// <summary>
        /// Names of every PrintSetting element in the document, with blank names dropped and the
        /// rest sorted case-insensitively under the current culture; duplicate names are kept.
        /// </summary>
        public static IList<string> GetPrintSettingNames(Document document)
        {
            return new FilteredElementCollector(document)
                .OfClass(typeof(PrintSetting))
                .Cast<PrintSetting>()
                .Select(setting => setting.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Single-sheet overload that wraps the id in a list and defers to the list version.
        /// </summary>
        public static bool Export(Document document, string targetPath, ElementId sheetId, string printSettingName, SmartExporterPdfSetup customSetup)
        {
            return Export(document, targetPath, new List<ElementId> { sheetId }, printSettingName, customSetup);
        }

        /// <summary>
        /// Returns the result of SubmitPrint. It throws before changing any print manager setting
        /// if no PDF printer is installed, if no id is given, if an id is not a printable
        /// ViewSheet, or if several sheets differ in size.
        /// </summary>
        public static bool Export(Document document, string targetPath, IList<ElementId> sheetIds, string printSettingName, SmartExporterPdfSetup customSetup)
        {
            string printerName = FindPrinterName();
            if (string.IsNullOrWhiteSpace(printerName))
            {
                throw new NotSupportedException("Microsoft Print to PDF is not installed. Enable the free Windows optional feature or use DWG only.");
            }

            // A null list becomes empty, so it fails the count check below instead of failing
            // inside LINQ.
            sheetIds = sheetIds ?? new List<ElementId>();
            // Ids that are not sheets turn into null here and are rejected by the next check.
            List<ViewSheet> sheets = sheetIds.Select(id => document.GetElement(id) as ViewSheet).ToList();
            if (sheets.Count == 0 || sheets.Any(sheet => sheet == null || !sheet.CanBePrinted))
            {
                throw new InvalidOperationException("One or more selected sheets are unavailable or not printable.");
            }

            PrintManager manager = document.PrintManager;
            // Records the manager state before anything is changed. Each getter returns a default
            // if Revit throws, and the finally block hands these values to the restore methods.
            IViewSheetSet viewSheetSet = SafeGetCurrentViewSheetSet(manager);
            bool originalWasInSession = SafeIsInSession(manager, viewSheetSet);
            // The views are copied into a new ViewSet now, because the multi-sheet branch later
            // overwrites the in-session set's Views.
            ViewSet originalViews = CloneViews(viewSheetSet);
            string originalPrinterName = SafeGetPrinterName(manager);
            IPrintSetting originalPrintSetting = SafeGetCurrentPrintSetting(manager);
            bool originalPrintToFile = SafeGetPrintToFile(manager);
            string originalPrintToFileName = SafeGetPrintToFileName(manager);
            bool originalCombinedFile = SafeGetCombinedFile(manager);
            PrintRange originalPrintRange = SafeGetPrintRange(manager);
            // The setup comes from a clone of an enabled custom setup, or else from the values of
            // the named print setting (see ReadSetup).
            SmartExporterPdfSetup setup = customSetup != null && customSetup.Enabled
                ? customSetup.Clone()
                : ReadSetup(document, printSettingName);
            // Without an enabled custom setup, paper is always matched from sheet geometry,
            // whatever paper the print setting named.
            if (customSetup == null || !customSetup.Enabled)
            {
                setup.PaperSizeName = AutomaticPaperSizeName;
            }
            // Mixed sheet sizes are rejected because ApplySetup chooses one paper from sheets[0]
            // for the whole combined file.
            ValidateOnePaperGeometryForCombinedLegacyOutput(sheets);

            try
            {
                // The driver is selected first. The in-session setting is then made current, so
                // the edits ApplySetup makes to CurrentPrintSetting land on the in-session setting
                // rather than on a saved one.
                manager.SelectNewPrintDriver(printerName);
                manager.PrintSetup.CurrentPrintSetting = manager.PrintSetup.InSession;
                // Paper and automatic orientation are derived from the first sheet only.
                ApplySetup(manager, setup, sheets[0], printerName);
                // Output is one combined file at targetPath; Apply commits these settings before
                // submission.
                manager.PrintRange = PrintRange.Current;
                manager.CombinedFile = true;
                manager.PrintToFile = true;
                manager.PrintToFileName = targetPath;
                manager.Apply();
                // A single sheet is passed straight to SubmitPrint.
                if (sheets.Count == 1)
                {
                    return manager.SubmitPrint(sheets[0]);
                }

                // For several sheets, the sheets become the Views of the in-session view sheet
                // set, and the range switches to Select so that set is what gets printed into the
                // combined file.
                ViewSet viewSet = new ViewSet();
                foreach (ViewSheet sheet in sheets)
                {
                    viewSet.Insert(sheet);
                }
                manager.PrintRange = PrintRange.Select;
                manager.ViewSheetSetting.CurrentViewSheetSet = manager.ViewSheetSetting.InSession;
                manager.ViewSheetSetting.CurrentViewSheetSet.Views = viewSet;
                manager.Apply();
                return manager.SubmitPrint();
            }
            finally
            {
                // View selection is restored before the other settings. Both restore methods
                // swallow their own exceptions, so a restore failure cannot replace an exception
                // thrown by printing.
                RestoreViewSelection(manager, viewSheetSet, originalViews, originalWasInSession);
                Restore(
                    manager,
                    originalPrinterName,
                    originalPrintSetting,
                    originalPrintToFile,
                    originalPrintToFileName,
                    originalCombinedFile,
                    originalPrintRange);
            }
        }

        /// <summary>
        /// Starts from CreateDefaultSetup, then overwrites the values from the named print setting.
        /// If the name is blank or not found, the document's current print setting is used instead.
        /// If no setting or no parameters can be read, the defaults come back unchanged.
        /// </summary>
        public static SmartExporterPdfSetup ReadSetup(Document document, string printSettingName)
        {
            SmartExporterPdfSetup setup = RevitExportCompatibility.CreateDefaultSetup(printSettingName);
            IPrintSetting printSetting = FindPrintSetting(document, printSettingName);
            if (printSetting == null)
            {
                try
                {
                    printSetting = document.PrintManager.PrintSetup.CurrentPrintSetting;
                }
                catch
                {
                    printSetting = null;
                }
            }
            PrintParameters parameters = printSetting == null ? null : printSetting.PrintParameters;
            if (parameters == null)
            {
                return setup;
            }

            // Enum values are stored as their names, so SetEnumProperty in ApplySetup can parse
            // them back case-insensitively.
            setup.ColorDepth = parameters.ColorDepth.ToString();
            setup.PageOrientation = parameters.PageOrientation.ToString();
            setup.PaperPlacement = parameters.PaperPlacement.ToString();
            // A missing paper size becomes an empty name, which ApplySetup handles the same way as
            // automatic.
            setup.PaperSizeName = parameters.PaperSize == null ? string.Empty : parameters.PaperSize.Name;
            setup.ZoomType = parameters.ZoomType.ToString();
            // The percentage is copied only when the zoom type is Zoom; other zoom types keep the
            // default percentage.
            if (IsZoomMode(setup.ZoomType))
            {
                setup.ZoomPercentage = parameters.Zoom;
            }
            setup.RasterQuality = parameters.RasterQuality.ToString();
            setup.HideCropBoundaries = parameters.HideCropBoundaries;
            setup.HideScopeBoxes = parameters.HideScopeBoxes;
            setup.HideReferencePlanes = parameters.HideReforWorkPlanes;
            setup.HideUnreferencedViewTags = parameters.HideUnreferencedViewTags;
            setup.ReplaceHalftoneWithThinLines = parameters.ReplaceHalftoneWithThinLines;
            setup.MaskCoincidentLines = parameters.MaskCoincidentLines;
            setup.ViewLinksInBlue = parameters.ViewLinksinBlue;
            // True only when hidden line views are set to RasterProcessing; any other value reads
            // as false.
            setup.AlwaysUseRaster = string.Equals(parameters.HiddenLineViews.ToString(), "RasterProcessing", StringComparison.OrdinalIgnoreCase);
            return setup;
        }

        /// <summary>
        /// Returns the automatic entry plus every non-blank paper name Revit exposes for the PDF
        /// driver. Duplicates are removed case-insensitively and the list is sorted, so the
        /// automatic entry ends up wherever it sorts. With no document or no PDF printer, only the
        /// automatic entry is returned.
        /// </summary>
        public static IList<string> GetPaperSizeNames(Document document)
        {
            List<string> result = new List<string> { AutomaticPaperSizeName };
            string printerName = FindPrinterName();
            if (document == null || string.IsNullOrWhiteSpace(printerName))
            {
                return result;
            }

            PrintManager manager = document.PrintManager;
            string originalPrinter = SafeGetPrinterName(manager);
            try
            {
                // The driver must be selected to read its paper list; the finally block selects
                // the previous printer again and ignores any failure there.
                manager.SelectNewPrintDriver(printerName);
                foreach (PaperSize size in manager.PaperSizes)
                {
                    if (size != null && !string.IsNullOrWhiteSpace(size.Name))
                    {
                        result.Add(size.Name);
                    }
                }
            }
            finally
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(originalPrinter))
                    {
                        manager.SelectNewPrintDriver(originalPrinter);
                    }
                }
                catch
                {
                }
            }

            return result
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Writes the setup into the current print parameters, which Export has already set to the
        /// in-session setting. Enum fields go through SetEnumProperty, so names that don't parse
        /// leave the existing value. A blank or automatic paper name triggers geometry matching
        /// from the sheet, and that also replaces the orientation set earlier. A named paper that
        /// the driver doesn't list throws InvalidOperationException.
        /// </summary>
        private static void ApplySetup(PrintManager manager, SmartExporterPdfSetup setup, ViewSheet sheet, string printerName)
        {
            if (setup == null || !setup.Enabled)
            {
                return;
            }

            PrintParameters parameters = manager.PrintSetup.CurrentPrintSetting.PrintParameters;
            SetEnumProperty(parameters, "ColorDepth", setup.ColorDepth);
            SetEnumProperty(parameters, "PageOrientation", setup.PageOrientation);
            SetEnumProperty(parameters, "PaperPlacement", setup.PaperPlacement);
            SetEnumProperty(parameters, "ZoomType", setup.ZoomType);
            SetEnumProperty(parameters, "RasterQuality", setup.RasterQuality);
            SetEnumProperty(parameters, "HiddenLineViews", setup.AlwaysUseRaster ? "RasterProcessing" : "VectorProcessing");
            if (IsZoomMode(setup.ZoomType))
            {
                // Clamped to 10–1000 percent: 5 becomes 10, 1500 becomes 1000, and 75 stays 75.
                parameters.Zoom = Math.Max(10, Math.Min(1000, setup.ZoomPercentage));
            }
            parameters.HideCropBoundaries = setup.HideCropBoundaries;
            parameters.HideScopeBoxes = setup.HideScopeBoxes;
            parameters.HideReforWorkPlanes = setup.HideReferencePlanes;
            parameters.HideUnreferencedViewTags = setup.HideUnreferencedViewTags;
            parameters.ReplaceHalftoneWithThinLines = setup.ReplaceHalftoneWithThinLines;
            parameters.MaskCoincidentLines = setup.MaskCoincidentLines;
            parameters.ViewLinksinBlue = setup.ViewLinksInBlue;

            string requestedPaperName = setup.PaperSizeName;
            if (string.IsNullOrWhiteSpace(requestedPaperName) ||
                string.Equals(requestedPaperName, AutomaticPaperSizeName, StringComparison.OrdinalIgnoreCase))
            {
                requestedPaperName = ResolveAutomaticPaperSizeName(sheet, printerName);
                // Orientation comes from the sheet's geometry and replaces the PageOrientation
                // applied above.
                SetEnumProperty(parameters, "PageOrientation", BrivotoPdfPaperGeometry.FromSheet(sheet).Orientation);
            }

            if (!string.IsNullOrWhiteSpace(requestedPaperName))
            {
                bool selected = false;
                // Names are compared case-insensitively under the current culture, and the first
                // match wins.
                foreach (PaperSize size in manager.PaperSizes)
                {
                    if (size != null && string.Equals(size.Name, requestedPaperName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        parameters.PaperSize = size;
                        selected = true;
                        break;
                    }
                }

                if (!selected)
                {
                    throw new InvalidOperationException(
                        "BRIVOTO PDF Pro matched the Sheet geometry to Windows paper '" + requestedPaperName +
                        "', but Revit did not expose that paper for the selected PDF driver.");
                }
            }
        }

        /// <summary>
        /// Reads the printer's Windows paper list through System.Drawing, converts each size to
        /// millimetres, and lets BrivotoPdfPaperMatcher.FindBest choose one for the sheet's
        /// geometry. Throws if the printer settings are invalid or no candidate matches; no
        /// scale-to-fit paper is substituted.
        /// </summary>
        private static string ResolveAutomaticPaperSizeName(ViewSheet sheet, string printerName)
        {
            BrivotoPdfPaperGeometry target = BrivotoPdfPaperGeometry.FromSheet(sheet);
            System.Drawing.Printing.PrinterSettings printer = new System.Drawing.Printing.PrinterSettings { PrinterName = printerName };
            if (!printer.IsValid)
            {
                throw new InvalidOperationException("BRIVOTO PDF Pro could not read the selected legacy PDF printer capabilities.");
            }

            List<BrivotoPdfPaperCandidate> candidates = new List<BrivotoPdfPaperCandidate>();
            foreach (System.Drawing.Printing.PaperSize paper in printer.PaperSizes)
            {
                if (paper != null)
                {
                    // System.Drawing paper sizes are in hundredths of an inch, and 0.01 in is
                    // 0.254 mm, so Letter at 850 x 1100 becomes 215.9 x 279.4 mm.
                    candidates.Add(new BrivotoPdfPaperCandidate
                    {
                        Name = paper.PaperName,
                        WidthMillimetres = paper.Width * 0.254D,
                        HeightMillimetres = paper.Height * 0.254D
                    });
                }
            }

            BrivotoPdfPaperCandidate match = BrivotoPdfPaperMatcher.FindBest(target, candidates);
            if (match != null) { return match.Name; }

            throw new NotSupportedException(
                "BRIVOTO PDF Pro detected " + target.DisplaySize + " (" + target.Orientation + "), but the active legacy PDF driver has no matching paper geometry. " +
                "No scale-to-fit substitution was made. Automatic arbitrary Windows form creation requires the ZENTANOR-bundled BRIVOTO PDF Pro print component, which is not implemented in this build.");
        }

        /// <summary>
        /// Applies only to multi-sheet jobs: each sheet's width and height must each lie within 1.5
        /// mm of the first sheet's. Widths are compared with widths, so a same-size sheet in the
        /// other orientation fails. Example: 841 x 594 against 842 x 594 passes (delta 1), but
        /// against 594 x 841 it throws.
        /// </summary>
        private static void ValidateOnePaperGeometryForCombinedLegacyOutput(IList<ViewSheet> sheets)
        {
            if (sheets == null || sheets.Count < 2) { return; }

            BrivotoPdfPaperGeometry first = BrivotoPdfPaperGeometry.FromSheet(sheets[0]);
            const double toleranceMillimetres = 1.5D;
            foreach (ViewSheet sheet in sheets.Skip(1))
            {
                BrivotoPdfPaperGeometry current = BrivotoPdfPaperGeometry.FromSheet(sheet);
                double directWidthDelta = Math.Abs(first.WidthMillimetres - current.WidthMillimetres);
                double directHeightDelta = Math.Abs(first.HeightMillimetres - current.HeightMillimetres);
                if (directWidthDelta > toleranceMillimetres || directHeightDelta > toleranceMillimetres)
                {
                    throw new NotSupportedException(
                        "BRIVOTO PDF Pro cannot safely create one mixed-paper PDF through the legacy Revit print path. Export separate PDFs, or use a Revit version with native PDF. A trusted PDF merge component has not been added to the project.");
                }
            }
        }

        /// <summary>
        /// Sets an enum property by name through reflection, parsing the value case-insensitively.
        /// Nothing happens if the owner or value is blank, if the property is missing, read-only or
        /// not an enum, or if Enum.Parse rejects the value with ArgumentException.
        /// </summary>
        private static void SetEnumProperty(object owner, string propertyName, string value)
        {
            if (owner == null || string.IsNullOrWhiteSpace(value)) return;
            PropertyInfo property = owner.GetType().GetProperty(propertyName);
            if (property == null || !property.CanWrite || !property.PropertyType.IsEnum) return;
            try { property.SetValue(owner, Enum.Parse(property.PropertyType, value, true), null); } catch (ArgumentException) { }
        }

        /// <summary>
        /// Case-insensitive test for the Zoom type; ReadSetup and ApplySetup both use it to decide
        /// whether the zoom percentage applies.
        /// </summary>
        private static bool IsZoomMode(string zoomType)
        {
            return string.Equals(zoomType, "Zoom", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the first print setting whose name matches case-insensitively under the current
        /// culture, or null for a blank name or no match.
        /// </summary>
        private static PrintSetting FindPrintSetting(Document document, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            return new FilteredElementCollector(document)
                .OfClass(typeof(PrintSetting))
                .Cast<PrintSetting>()
                .FirstOrDefault(setting => string.Equals(setting.Name, name, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Writes back the recorded state in this order: printer driver, print setting, range,
        /// combined flag, print-to-file and file name, then Apply. The file name is written only
        /// when print-to-file was on and the name is non-blank. The first exception silently
        /// abandons the remaining steps.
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
                if (!string.IsNullOrWhiteSpace(printerName))
                {
                    manager.SelectNewPrintDriver(printerName);
                }
                if (printSetting != null)
                {
                    manager.PrintSetup.CurrentPrintSetting = printSetting;
                }
                manager.PrintRange = printRange;
                manager.CombinedFile = combinedFile;
                manager.PrintToFile = printToFile;
                if (printToFile && !string.IsNullOrWhiteSpace(printToFileName))
                {
                    manager.PrintToFileName = printToFileName;
                }
                manager.Apply();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null when the set can't be read; CloneViews then returns an empty set and
        /// RestoreViewSelection does nothing.
        /// </summary>
        private static IViewSheetSet SafeGetCurrentViewSheetSet(PrintManager manager)
        {
            try
            {
                return manager.ViewSheetSetting.CurrentViewSheetSet;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies the non-null views into a new ViewSet; if enumeration throws, the views copied so
        /// far are kept.
        /// </summary>
        private static ViewSet CloneViews(IViewSheetSet viewSheetSet)
        {
            ViewSet clone = new ViewSet();
            if (viewSheetSet == null)
            {
                return clone;
            }

            try
            {
                foreach (View view in viewSheetSet.Views)
                {
                    if (view != null)
                    {
                        clone.Insert(view);
                    }
                }
            }
            catch
            {
            }

            return clone;
        }

        /// <summary>
        /// Recognises the in-session set by its runtime type name "InSessionViewSheetSet"; returns
        /// false for null or on any exception.
        /// </summary>
        private static bool SafeIsInSession(PrintManager manager, IViewSheetSet viewSheetSet)
        {
            try
            {
                return viewSheetSet != null && string.Equals(viewSheetSet.GetType().Name, "InSessionViewSheetSet", StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Makes the original set current again. Its Views are rewritten only when it was the
        /// in-session set, because that is the set Export overwrites for multi-sheet prints.
        /// Exceptions are swallowed.
        /// </summary>
        private static void RestoreViewSelection(PrintManager manager, IViewSheetSet originalViewSheetSet, ViewSet originalViews, bool originalWasInSession)
        {
            try
            {
                if (originalViewSheetSet != null)
                {
                    manager.ViewSheetSetting.CurrentViewSheetSet = originalViewSheetSet;
                    if (originalWasInSession && originalViews != null)
                    {
                        manager.ViewSheetSetting.CurrentViewSheetSet.Views = originalViews;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns an empty name if Revit throws, and Restore then skips reselecting the driver.
        /// </summary>
        private static string SafeGetPrinterName(PrintManager manager)
        {
            try
            {
                return manager.PrinterName;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns null on failure, and Restore then leaves the current print setting as it is.
        /// </summary>
        private static IPrintSetting SafeGetCurrentPrintSetting(PrintManager manager)
        {
            try
            {
                return manager.PrintSetup.CurrentPrintSetting;
            }
            catch
            {
                return null;
            }
        }

        private static bool SafeGetPrintToFile(PrintManager manager)
        {
            try
            {
                return manager.PrintToFile;
            }
            catch
            {
                return false;
            }
        }

        private static string SafeGetPrintToFileName(PrintManager manager)
        {
            try
            {
                return manager.PrintToFileName;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static bool SafeGetCombinedFile(PrintManager manager)
        {
            try
            {
                return manager.CombinedFile;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Falls back to Current when the range can't be read, so Restore then writes Current.
        /// </summary>
        private static PrintRange SafeGetPrintRange(PrintManager manager)
        {
            try
            {
                return manager.PrintRange;
            }
            catch
            {
                return PrintRange.Current;
            }
        }
    }
}
