/*
 * Picks a PDF export route for a document and runs export, preset listing and setup reading along
 * that route. Native Revit export is detected by reflection: the options and settings types must
 * resolve in the loaded Revit assembly, and Document must have a three-argument Export that takes
 * the options type, so the code still runs against API versions that lack those types. Each public
 * method calls GetPdfBackend again, so detection re-runs on every call. Non-native routes hand off
 * to separate legacy services. On the native route, options come from a named settings element or
 * defaults, the caller's setup is layered on, and required values are forced last.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Chooses the PDF export path: native Revit PDF export when the API offers it,
    /// otherwise the bundled BRIVOTO vector component.
    /// </summary>
    static class RevitExportCompatibility
    {
        /// <summary>
        /// Both types are resolved by name at run time, so the assembly lookup returns null when
        /// the running Revit lacks them.
        /// </summary>
        const string PdfOptionsTypeName = "Autodesk.Revit.DB.PDFExportOptions";
        const string PdfSettingsTypeName = "Autodesk.Revit.DB.ExportPDFSettings";

        /// <summary>
        /// True only when both types resolve and a matching Export overload exists; a null document
        /// counts as unsupported.
        /// </summary>
        public static bool SupportsNativePdf(Document document)
        {
            if (document == null) return false;
            Assembly revitAssembly = typeof(Document).Assembly;
            Type optionsType = revitAssembly.GetType(PdfOptionsTypeName, false);
            Type settingsType = revitAssembly.GetType(PdfSettingsTypeName, false);
            return optionsType != null && settingsType != null && FindPdfExportMethod(optionsType) != null;
        }

        /// <summary>
        /// Backend priority is native Revit, then the BRIVOTO vector component, otherwise Unavailable.
        /// WindowsPrint and BrivotoRaster are never returned here, so their branches elsewhere are only
        /// reached if this order changes.
        /// </summary>
        public static PdfExportBackend GetPdfBackend(Document document)
        {
            // The first-party component is the primary vector engine.
            if (SupportsNativePdf(document)) return PdfExportBackend.NativeRevit;

            // The bundled BRIVOTO PDF Pro component remains a vector legacy fallback.
            if (BrivotoLegacyVectorService.IsAvailable(document)) return PdfExportBackend.BrivotoVector;

            // Fail closed when neither vector path is available.
            return PdfExportBackend.Unavailable;
        }

        public static bool SupportsPdfExport(Document document)
        {
            return GetPdfBackend(document) != PdfExportBackend.Unavailable;
        }

        /// <summary>
        /// Maps the chosen backend to a status line; the default branch covers Unavailable and any
        /// other value.
        /// </summary>
        public static string GetPdfSupportDescription(Document document)
        {
            switch (GetPdfBackend(document))
            {
                case PdfExportBackend.NativeRevit:
                    return "BRIVOTO PDF Pro export path ready - native Revit renderer.";
                case PdfExportBackend.WindowsPrint:
                    return "BRIVOTO PDF Pro export path ready - legacy Revit print renderer.";
                case PdfExportBackend.BrivotoRaster:
                    return "Revit Sheet image + BRIVOTO PDF Pro PDF writer - raster, automatic Sheet size.";
                case PdfExportBackend.BrivotoVector:
                    return "BRIVOTO vector PDF - automatic Sheet size; Revit image content retained.";
                default:
                    return "BRIVOTO PDF Pro export path unavailable: no supported Revit PDF renderer is installed.";
            }
        }

        /// <summary>
        /// Returns an empty string whenever some backend is available, so callers can treat a
        /// non-empty result as the failure message.
        /// </summary>
        public static string GetPdfUnavailableReason(Document document)
        {
            if (SupportsPdfExport(document)) return string.Empty;
            return "The bundled BRIVOTO PDF Pro vector component is missing or unavailable; update or repair the ZENTANOR package.";
        }

        /// <summary>
        /// Each route lists presets its own way: one fixed name for each of the two component
        /// routes, print setting names for the print route, and for the native route the names of
        /// the document's PDF settings elements with blanks dropped, sorted ignoring case.
        /// Unavailable gives an empty list.
        /// </summary>
        public static IList<string> GetPdfPresetNames(Document document)
        {
            List<string> values = new List<string>();
            PdfExportBackend backend = GetPdfBackend(document);
            if (backend == PdfExportBackend.BrivotoRaster)
            {
                return new List<string> { "BRIVOTO full-Sheet raster" };
            }
            if (backend == PdfExportBackend.BrivotoVector)
            {
                return new List<string> { "BRIVOTO vector - Sheet size" };
            }
            if (backend == PdfExportBackend.WindowsPrint)
            {
                return LegacyPdfPrintService.GetPrintSettingNames(document);
            }
            if (backend != PdfExportBackend.NativeRevit) return values;

            // The non-throwing lookup is enough here because the native route is chosen only after
            // this type has resolved, and OfClass needs the type object.
            Type settingsType = typeof(Document).Assembly.GetType(PdfSettingsTypeName, false);
            foreach (Element item in new FilteredElementCollector(document).OfClass(settingsType))
            {
                if (!string.IsNullOrWhiteSpace(item.Name)) values.Add(item.Name);
            }
            values.Sort(StringComparer.CurrentCultureIgnoreCase);
            return values;
        }

        /// <summary>
        /// Single-sheet overload that wraps the id in a list and passes no progress callback.
        /// </summary>
        public static bool ExportPdf(Document document, string outputFolder, string baseFileName, ElementId sheetId, string presetName, SmartExporterPdfSetup customSetup)
        {
            return ExportPdf(document, outputFolder, baseFileName, new List<ElementId> { sheetId }, presetName, customSetup, null);
        }

        /// <summary>
        /// The BRIVOTO and legacy routes build the full path themselves. The native route passes folder
        /// and file name separately and appends its own extension.
        /// </summary>
        public static bool ExportPdf(Document document, string outputFolder, string baseFileName, IList<ElementId> sheetIds, string presetName, SmartExporterPdfSetup customSetup, Action<string> report = null)
        {
            PdfExportBackend backend = GetPdfBackend(document);
            if (backend == PdfExportBackend.BrivotoVector)
            {
                // The legacy vector service receives one full path with .pdf appended, plus the
                // progress callback.
                string vectorPdfPath = Path.Combine(outputFolder, baseFileName + ".pdf");
                return BrivotoLegacyVectorService.Export(document, vectorPdfPath, sheetIds, customSetup, report);
            }
            if (backend == PdfExportBackend.BrivotoRaster)
            {
                string rasterPdfPath = Path.Combine(outputFolder, baseFileName + ".pdf");
                return BrivotoLegacyRasterService.Export(document, rasterPdfPath, sheetIds, customSetup, report);
            }
            if (backend == PdfExportBackend.WindowsPrint)
            {
                string pdfPath = Path.Combine(outputFolder, baseFileName + ".pdf");
                return LegacyPdfPrintService.Export(document, pdfPath, sheetIds, presetName, customSetup);
            }
            // Reached only when no backend is available; the exception carries the same text
            // GetPdfUnavailableReason returns.
            if (backend != PdfExportBackend.NativeRevit)
            {
                throw new NotSupportedException(GetPdfUnavailableReason(document));
            }

            // This lookup throws if the type is missing, since the native route was chosen only
            // after that type resolved.
            Type optionsType = typeof(Document).Assembly.GetType(PdfOptionsTypeName, true);
            // The options object is disposed on leaving the using block when it implements
            // IDisposable; otherwise the using does nothing.
            object options = CreatePdfOptions(document, optionsType, presetName);
            using (options as IDisposable)
            {
                // Order matters: the caller's setup goes on first and the required values
                // overwrite it, so AlwaysUseRaster ends false even when the setup asks for raster,
                // and all sheets go into one combined file named baseFileName.
                ApplyNativePdfSetup(optionsType, options, customSetup);
                SetRequiredProperty(optionsType, options, "AlwaysUseRaster", false);
                SetRequiredProperty(optionsType, options, "Combine", true);
                SetRequiredProperty(optionsType, options, "FileName", baseFileName);

                MethodInfo method = FindPdfExportMethod(optionsType);
                // The ids are copied so a null sheet list becomes empty; an empty list is rejected
                // here before Revit is called, after the options were already prepared.
                List<ElementId> ids = new List<ElementId>(sheetIds ?? new List<ElementId>());
                if (ids.Count == 0) throw new InvalidOperationException("Select at least one sheet for PDF export.");
                object result;
                try
                {
                    // Arguments follow the matched overload: folder, sheet ids, options; the file
                    // name travels on the options object.
                    result = method.Invoke(document, new object[] { outputFolder, ids, options });
                }
                catch (TargetInvocationException ex)
                {
                    // Rethrow Revit's own exception instead of the reflection wrapper.
                    if (ex.InnerException != null) throw ex.InnerException;
                    throw;
                }
                // Any non-bool result, including null, counts as failure.
                return result is bool && (bool)result;
            }
        }

        /// <summary>
        /// Values start from defaults. The BRIVOTO and unavailable routes return the defaults
        /// unchanged, and the native route overwrites each value only when the property exists and
        /// can be read.
        /// </summary>
        public static SmartExporterPdfSetup ReadPdfSetup(Document document, string presetName)
        {
            PdfExportBackend backend = GetPdfBackend(document);
            if (backend == PdfExportBackend.WindowsPrint)
            {
                // The print route reads its setup from the legacy print service instead of
                // starting from defaults.
                return LegacyPdfPrintService.ReadSetup(document, presetName);
            }

            // Defaults are filled first so any property the native options lack keeps a usable
            // value.
            SmartExporterPdfSetup setup = CreateDefaultSetup(presetName);
            if (backend != PdfExportBackend.NativeRevit)
            {
                return setup;
            }

            Type optionsType = typeof(Document).Assembly.GetType(PdfOptionsTypeName, true);
            // The same preset lookup as export is used, so the values read are those an export
            // with this preset would start from.
            object options = CreatePdfOptions(document, optionsType, presetName);
            using (options as IDisposable)
            {
                // Enum properties are read back as their names through ToString, the same form
                // SetOptionalEnum parses, so a setup read here can be applied again on export.
                setup.ColorDepth = ReadPropertyText(optionsType, options, "ColorDepth", setup.ColorDepth);
                setup.PageOrientation = ReadPropertyText(optionsType, options, "PaperOrientation", setup.PageOrientation);
                setup.PaperPlacement = ReadPropertyText(optionsType, options, "PaperPlacement", setup.PaperPlacement);
                setup.PaperFormat = ReadPropertyText(optionsType, options, "PaperFormat", setup.PaperFormat);
                setup.ZoomType = ReadPropertyText(optionsType, options, "ZoomType", setup.ZoomType);
                setup.ZoomPercentage = ReadPropertyInt(optionsType, options, "ZoomPercentage", setup.ZoomPercentage);
                setup.RasterQuality = ReadPropertyText(optionsType, options, "RasterQuality", setup.RasterQuality);
                setup.ExportQuality = ReadPropertyText(optionsType, options, "ExportQuality", setup.ExportQuality);
                // Boolean flags fall back to false when the property is absent or not a bool.
                setup.AlwaysUseRaster = ReadPropertyBool(optionsType, options, "AlwaysUseRaster", false);
                setup.HideCropBoundaries = ReadPropertyBool(optionsType, options, "HideCropBoundaries", false);
                setup.HideScopeBoxes = ReadPropertyBool(optionsType, options, "HideScopeBoxes", false);
                // The options property is named HideReferencePlane while the setup field is
                // plural; ApplyNativePdfSetup uses the same pairing.
                setup.HideReferencePlanes = ReadPropertyBool(optionsType, options, "HideReferencePlane", false);
                setup.HideUnreferencedViewTags = ReadPropertyBool(optionsType, options, "HideUnreferencedViewTags", false);
                setup.ReplaceHalftoneWithThinLines = ReadPropertyBool(optionsType, options, "ReplaceHalftoneWithThinLines", false);
                setup.MaskCoincidentLines = ReadPropertyBool(optionsType, options, "MaskCoincidentLines", false);
                setup.ViewLinksInBlue = ReadPropertyBool(optionsType, options, "ViewLinksInBlue", false);
                setup.StopOnError = ReadPropertyBool(optionsType, options, "StopOnError", false);
                return setup;
            }
        }

        /// <summary>
        /// Without native support only the automatic sheet-size entry is offered; with it, the list
        /// is the names of the paper format enum, or empty if that enum type is absent.
        /// </summary>
        public static IList<string> GetPdfPaperOptions(Document document)
        {
            if (!SupportsNativePdf(document))
            {
                return new List<string> { "Automatic - use Sheet size" };
            }
            if (GetPdfBackend(document) == PdfExportBackend.WindowsPrint)
            {
                return LegacyPdfPrintService.GetPaperSizeNames(document);
            }
            Type formatType = typeof(Document).Assembly.GetType("Autodesk.Revit.DB.ExportPaperFormat", false);
            if (formatType == null) return new List<string>();
            return Enum.GetNames(formatType).ToList();
        }

        /// <summary>
        /// Starting values for a setup, used as fallbacks by ReadPdfSetup and returned unchanged
        /// for non-native routes; a null preset name becomes empty.
        /// </summary>
        public static SmartExporterPdfSetup CreateDefaultSetup(string presetName)
        {
            return new SmartExporterPdfSetup
            {
                Enabled = true,
                BasePresetName = presetName ?? string.Empty,
                ColorDepth = "Color",
                PageOrientation = "Portrait",
                PaperPlacement = "Center",
                PaperFormat = "Default",
                PaperSizeName = "Automatic - use Sheet size",
                ZoomType = "FitToPage",
                ZoomPercentage = 100,
                RasterQuality = "High",
                ExportQuality = "DPI300"
            };
        }

        /// <summary>
        /// Returns the options of the first settings element whose name equals the preset ignoring
        /// case and whose type has a public parameterless GetOptions. A blank preset, no matching
        /// name, or no such method gives a new default options object instead.
        /// </summary>
        static object CreatePdfOptions(Document document, Type optionsType, string presetName)
        {
            Type settingsType = typeof(Document).Assembly.GetType(PdfSettingsTypeName, true);
            if (!string.IsNullOrWhiteSpace(presetName))
            {
                foreach (Element item in new FilteredElementCollector(document).OfClass(settingsType))
                {
                    if (!string.Equals(item.Name, presetName, StringComparison.CurrentCultureIgnoreCase)) continue;
                    MethodInfo getOptions = settingsType.GetMethod("GetOptions", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                    if (getOptions != null) return getOptions.Invoke(item, null);
                }
            }
            return Activator.CreateInstance(optionsType);
        }

        static void ApplyNativePdfSetup(Type optionsType, object options, SmartExporterPdfSetup setup)
        {
            // A null or disabled setup leaves the options as Revit or the preset set them.
            if (setup == null || !setup.Enabled) return;

            SetOptionalEnum(optionsType, options, "ColorDepth", setup.ColorDepth);
            SetOptionalEnum(optionsType, options, "PaperOrientation", setup.PageOrientation);
            SetOptionalEnum(optionsType, options, "PaperPlacement", setup.PaperPlacement);
            SetOptionalEnum(optionsType, options, "PaperFormat", setup.PaperFormat);
            SetOptionalEnum(optionsType, options, "ZoomType", setup.ZoomType);
            // Zoom is clamped to 10 through 1000 before writing: 5 becomes 10, 1500 becomes 1000,
            // 150 stays 150.
            SetOptionalProperty(optionsType, options, "ZoomPercentage", Math.Max(10, Math.Min(1000, setup.ZoomPercentage)));
            SetOptionalEnum(optionsType, options, "RasterQuality", setup.RasterQuality);
            SetOptionalEnum(optionsType, options, "ExportQuality", setup.ExportQuality);

            SetOptionalProperty(optionsType, options, "AlwaysUseRaster", setup.AlwaysUseRaster);
            SetOptionalProperty(optionsType, options, "HideCropBoundaries", setup.HideCropBoundaries);
            SetOptionalProperty(optionsType, options, "HideScopeBoxes", setup.HideScopeBoxes);
            SetOptionalProperty(optionsType, options, "HideReferencePlane", setup.HideReferencePlanes);
            SetOptionalProperty(optionsType, options, "HideUnreferencedViewTags", setup.HideUnreferencedViewTags);
            SetOptionalProperty(optionsType, options, "ReplaceHalftoneWithThinLines", setup.ReplaceHalftoneWithThinLines);
            SetOptionalProperty(optionsType, options, "MaskCoincidentLines", setup.MaskCoincidentLines);
            SetOptionalProperty(optionsType, options, "ViewLinksInBlue", setup.ViewLinksInBlue);
            SetOptionalProperty(optionsType, options, "StopOnError", setup.StopOnError);
        }

        /// <summary>
        /// Parses the text as the property's enum ignoring case. Blank text, or a property that is
        /// missing, read-only or not an enum, leaves the current value in place.
        /// </summary>
        static void SetOptionalEnum(Type ownerType, object owner, string name, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            PropertyInfo property = ownerType.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (property == null || !property.CanWrite || !property.PropertyType.IsEnum) return;
            try
            {
                object enumValue = Enum.Parse(property.PropertyType, value, true);
                property.SetValue(owner, enumValue, null);
            }
            catch (ArgumentException)
            {
                // Keep the Revit defaults when an installed API version uses a different enum set.
            }
        }

        /// <summary>
        /// Skips properties this API lacks or cannot write; unlike the enum setter, exceptions
        /// thrown by SetValue are not caught here.
        /// </summary>
        static void SetOptionalProperty(Type ownerType, object owner, string name, object value)
        {
            PropertyInfo property = ownerType.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (property != null && property.CanWrite)
            {
                property.SetValue(owner, value, null);
            }
        }

        /// <summary>
        /// A missing or unreadable property, or a null value, returns the fallback; any other value
        /// returns its ToString text.
        /// </summary>
        static string ReadPropertyText(Type ownerType, object owner, string name, string fallback)
        {
            PropertyInfo property = ownerType.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            object value = property == null || !property.CanRead ? null : property.GetValue(owner, null);
            return value == null ? fallback : value.ToString();
        }

        /// <summary>
        /// Only a boxed int is accepted; a value of any other type returns the fallback.
        /// </summary>
        static int ReadPropertyInt(Type ownerType, object owner, string name, int fallback)
        {
            PropertyInfo property = ownerType.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            object value = property == null || !property.CanRead ? null : property.GetValue(owner, null);
            return value is int ? (int)value : fallback;
        }

        /// <summary>
        /// Only a boxed bool is accepted; any other value, or no readable property, returns the
        /// fallback.
        /// </summary>
        static bool ReadPropertyBool(Type ownerType, object owner, string name, bool fallback)
        {
            PropertyInfo property = ownerType.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            object value = property == null || !property.CanRead ? null : property.GetValue(owner, null);
            return value is bool ? (bool)value : fallback;
        }

        /// <summary>
        /// Finds a public Document.Export with three parameters whose first is string and whose
        /// third is exactly the options type. The second parameter's type is not checked, so the
        /// first such overload in reflection order is used.
        /// </summary>
        static MethodInfo FindPdfExportMethod(Type optionsType)
        {
            foreach (MethodInfo method in typeof(Document).GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!string.Equals(method.Name, "Export", StringComparison.Ordinal)) continue;
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 3 && parameters[0].ParameterType == typeof(string) && parameters[2].ParameterType == optionsType)
                    return method;
            }
            return null;
        }

        /// <summary>
        /// Unlike the optional setters, a missing or read-only property here throws
        /// NotSupportedException, stopping the export before Revit is called.
        /// </summary>
        static void SetRequiredProperty(Type optionsType, object options, string propertyName, object value)
        {
            PropertyInfo property = optionsType.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
            if (property == null || !property.CanWrite)
                throw new NotSupportedException("Autodesk.Revit.DB.PDFExportOptions." + propertyName + " is unavailable in this Revit API.");
            property.SetValue(options, value, null);
        }
    }
}
