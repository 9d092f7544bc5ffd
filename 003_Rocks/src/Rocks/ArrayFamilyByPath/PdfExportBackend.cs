/*
 * Enumerates PDF export routes; Unavailable is first, so it is the default value.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rocks.ArrayFamilyByPath
{
    internal enum PdfExportBackend
    {
        Unavailable,
        NativeRevit,
        BrivotoRaster,
        WindowsPrint,
        BrivotoVector
    }
}
