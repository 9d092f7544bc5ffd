/*
 * Enumerates the two PDF output choices: separate files or one combined file.
 */
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath {
    internal enum SmartExporterPdfOutputMode {
        SeparateFiles,
        CombinedFile,
    }
}
