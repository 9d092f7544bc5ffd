// Stand-in for Revit's export of views and sheets (DWG, DWFX, PDF): Document.Export writes one plain
// text file per view (its format, view type and name, the options' main settings), or for merged or
// combined output one file naming every view, so the outputs can be checked. Export setups are named
// elements (ExportSettings.cs) whose options come back as set in the model file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public enum ExportPaperFormat { Default, ISO_A0, ISO_A1, ISO_A2, ISO_A3, ISO_A4, ANSI_A, ANSI_B, ANSI_C, ANSI_D, ANSI_E }
    public enum DWFImageFormat { Lossless, Lossy }
    public enum PDFExportQualityType { DPI72, DPI144, DPI300, DPI600, DPI1200, DPI2400, DPI4000 }
    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }

    public class DWGExportOptions : IDisposable
    {
        [JsonProperty] public bool MergedViews { get; set; }
        /// <summary>
        /// FileVersion is a string in this stub, unlike Revit, where it takes an ACADVersion value.
        /// </summary>
        [JsonProperty] public string FileVersion { get; set; } = "AutoCAD 2018";
        public void Dispose() { }
    }

    public class DWFXExportOptions : IDisposable
    {
        public bool MergedViews { get; set; }
        public bool ExportObjectData { get; set; } = true;
        public bool ExportingAreas { get; set; }
        public bool StopOnError { get; set; }
        public ExportPaperFormat PaperFormat { get; set; }
        public bool PortraitLayout { get; set; }
        public DWFImageFormat ImageFormat { get; set; }
        public bool CropBoxVisible { get; set; }
        public void Dispose() { }
    }

    public class PDFExportOptions : IDisposable
    {
        [JsonProperty] public bool Combine { get; set; }
        [JsonProperty] public string FileName { get; set; } = "";
        [JsonProperty] public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
        [JsonProperty] public PageOrientationType PaperOrientation { get; set; } = PageOrientationType.Auto;
        [JsonProperty] public PaperPlacementType PaperPlacement { get; set; } = PaperPlacementType.Center;
        [JsonProperty] public ExportPaperFormat PaperFormat { get; set; }
        [JsonProperty] public ZoomType ZoomType { get; set; } = ZoomType.FitToPage;
        [JsonProperty] public int ZoomPercentage { get; set; } = 100;
        [JsonProperty] public RasterQualityType RasterQuality { get; set; } = RasterQualityType.High;
        [JsonProperty] public PDFExportQualityType ExportQuality { get; set; } = PDFExportQualityType.DPI300;
        [JsonProperty] public bool AlwaysUseRaster { get; set; }
        [JsonProperty] public bool HideCropBoundaries { get; set; }
        [JsonProperty] public bool HideScopeBoxes { get; set; }
        [JsonProperty] public bool HideReferencePlane { get; set; }
        [JsonProperty] public bool HideUnreferencedViewTags { get; set; }
        [JsonProperty] public bool ReplaceHalftoneWithThinLines { get; set; }
        [JsonProperty] public bool MaskCoincidentLines { get; set; }
        [JsonProperty] public bool ViewLinksInBlue { get; set; }
        [JsonProperty] public bool StopOnError { get; set; }
        public void Dispose() { }
    }

    internal static class SheetExport
    {
        internal static bool Export(Document document, string folder, string name, IEnumerable<ElementId> viewIds, string format, bool merged, string settings)
        {
            List<View> views = viewIds.Select(id => document.GetElement(id) as View).ToList();
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) throw new Autodesk.Revit.Exceptions.ArgumentException("The export folder does not exist.");
            if (views.Count == 0 || views.Any(v => v == null || !v.CanBePrinted)) throw new Autodesk.Revit.Exceptions.ArgumentException("A view to export is missing or cannot be printed.");
            if (merged || views.Count == 1) Write(Path.Combine(folder, name + "." + format.ToLowerInvariant()), format, views, settings);
            else foreach (View view in views) Write(Path.Combine(folder, name + "-" + view.ViewType + "-" + view.Name + "." + format.ToLowerInvariant()), format, new List<View> { view }, settings);
            return true;
        }

        /// <summary>
        /// This stub writes a plain text file: the format and settings on the first line, then one
        /// line per view. Revit writes a real DWG, DWFX or PDF file.
        /// </summary>
        private static void Write(string path, string format, List<View> views, string settings)
            => File.WriteAllLines(path, new[] { format + " " + settings }.Concat(views.Select(v => (v is ViewSheet s ? "Sheet " + s.SheetNumber + " - " : v.ViewType + " ") + v.Name)));
    }
}
