/*
 * Plain property bag for a single-sheet PDF preview: file path, sheet number and name, paper
 * geometry, render analysis and renderer name.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class BrivotoPdfPreviewResult
    {
        public string PdfPath { get; set; }
        public string SheetNumber { get; set; }
        public string SheetName { get; set; }
        public BrivotoPdfPaperGeometry Paper { get; set; }
        public BrivotoPdfRenderAnalysis RenderAnalysis { get; set; }
        public string Renderer { get; set; }
    }
}
