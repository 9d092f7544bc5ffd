/*
 * Lists the PDF and DWG export presets of a Revit document and turns a chosen DWG preset name into
 * export options. PDF names come from RevitExportCompatibility, while DWG names are read from the
 * document's ExportDWGSettings elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    internal static class ExportPresetService
    {
        public static IList<string> GetPdfPresetNames(Document document)
        {
            return RevitExportCompatibility.GetPdfPresetNames(document);
        }

        public static IList<string> GetDwgPresetNames(Document document)
        {
            // Blank preset names are dropped and the rest are sorted case-insensitively in the
            // current culture.
            return new FilteredElementCollector(document)
                .OfClass(typeof(ExportDWGSettings))
                .Cast<ExportDWGSettings>()
                .Select(settings => settings.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        public static DWGExportOptions CreateDwgOptions(Document document, string presetName)
        {
            // A blank name means no preset was chosen, so default options are returned below.
            if (!string.IsNullOrWhiteSpace(presetName))
            {
                ExportDWGSettings settings = new FilteredElementCollector(document)
                    .OfClass(typeof(ExportDWGSettings))
                    .Cast<ExportDWGSettings>()
                    .FirstOrDefault(candidate => string.Equals(candidate.Name, presetName, StringComparison.CurrentCultureIgnoreCase));
                // Only the first setup whose name matches, ignoring case, is used.
                if (settings != null) return settings.GetDWGExportOptions();
                // A non-blank name that matches no setup is an error rather than a silent fall
                // back to default options.
                throw new InvalidOperationException("The selected DWG setup no longer exists: " + presetName + ". Choose a DWG setup before exporting.");
            }
            return new DWGExportOptions();
        }
    }
}
