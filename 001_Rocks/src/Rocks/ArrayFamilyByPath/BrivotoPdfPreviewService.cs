/*
 * Produces a one-sheet preview PDF in a new temporary folder through BrivotoPdfEngine. The result
 * bundles the PDF path with the sheet's number and name, paper geometry, a shadow analysis and a
 * renderer label. BrivotoPdfRenderAnalysis is the same check the engine uses to decide whether to
 * raise quality for shadows.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;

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

    internal sealed class BrivotoPdfRenderAnalysis
    {
        public BrivotoPdfRenderAnalysis() { ShadowedViewNames = new System.Collections.Generic.List<string>(); }
        public System.Collections.Generic.List<string> ShadowedViewNames { get; private set; }
        public bool HasShadows { get { return ShadowedViewNames.Count > 0; } }
        public string PreviewNotice
        {
            get { return HasShadows ? "Shadows detected - inspect model-line weight against annotations before export." : "No shadow-enabled placed view was detected."; }
        }

        /// <summary>
        /// A view is recorded when its MODEL_GRAPHICS_STYLE parameter holds a nonzero integer. Null
        /// inputs give an empty result. Errors per view or for the whole sheet are swallowed, so a
        /// failed read is reported as no shadows.
        /// </summary>
        public static BrivotoPdfRenderAnalysis Analyze(Document document, ViewSheet sheet)
        {
            var result = new BrivotoPdfRenderAnalysis();
            if (document == null || sheet == null) return result;
            try
            {
                foreach (ElementId viewportId in sheet.GetAllViewports())
                {
                    Viewport viewport = document.GetElement(viewportId) as Viewport;
                    View view = viewport == null ? null : document.GetElement(viewport.ViewId) as View;
                    if (view == null) continue;
                    try
                    {
                        Parameter shadows = view.get_Parameter(BuiltInParameter.MODEL_GRAPHICS_STYLE);
                        if (shadows != null && shadows.AsInteger() != 0) result.ShadowedViewNames.Add(view.Name);
                    }
                    catch { }
                }
            }
            catch (Exception) { }
            // Names are de-duplicated and sorted ignoring case under the current culture, so
            // "Level 1" and "LEVEL 1" count once.
            result.ShadowedViewNames = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Distinct(result.ShadowedViewNames, StringComparer.CurrentCultureIgnoreCase), name => name, StringComparer.CurrentCultureIgnoreCase));
            return result;
        }
    }

    internal static class BrivotoPdfPreviewService
    {
        public static BrivotoPdfPreviewResult Create(Document document, ViewSheet sheet, string presetName, SmartExporterPdfSetup setup)
        {
            if (sheet == null) throw new ArgumentNullException("sheet");
            // The folder is not deleted here, because the returned path points into it.
            string folder = Path.Combine(Path.GetTempPath(), "ZALNETRA", "BRIVOTO PDF Engine", Guid.NewGuid().ToString("N"));
            if (!BrivotoPdfEngine.Export(document, folder, "BRIVOTO_Preview", sheet.Id, presetName, setup))
                throw new InvalidOperationException("BRIVOTO PDF Pro did not create the exact preview output.");

            return new BrivotoPdfPreviewResult
            {
                PdfPath = Path.Combine(folder, "BRIVOTO_Preview.pdf"),
                SheetNumber = sheet.SheetNumber,
                SheetName = sheet.Name,
                Paper = BrivotoPdfPaperGeometry.FromSheet(sheet),
                RenderAnalysis = BrivotoPdfRenderAnalysis.Analyze(document, sheet),
                Renderer = RevitExportCompatibility.GetPdfBackend(document) == PdfExportBackend.NativeRevit
                    ? "Native Revit renderer"
                    : "Revit DWFx + BRIVOTO PDF Pro vector writer"
            };
        }
    }
}
