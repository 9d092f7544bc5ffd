// Stand-in for Revit's image export (ImageExportOptions, Document.ExportImage): a plain render of
// each view as a PNG (or JPEG) of the size asked. The model elements the view shows are drawn as flat boxes,
// the extent of their geometry seen along the view (parallel projection, farthest first, moved by
// the view's displacements), in their material's colour or grey, on white, framed by the crop box.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ExportRange { CurrentView, VisibleRegionOfCurrentView, SetOfViews }
    public enum ImageFileType { BMP, JPEGLossless, JPEGMedium, JPEGSmallest, PNG, TARGA, TIFF }
    public enum ZoomFitType { FitToPage, Zoom }
    public enum FitDirectionType { Horizontal, Vertical }

    public class ImageExportOptions : IDisposable
    {
        private List<ElementId> views = new List<ElementId>();
        public ExportRange ExportRange { get; set; } = ExportRange.CurrentView;
        public string FilePath { get; set; } = "";
        public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageFileType ShadowViewsFileType { get; set; } = ImageFileType.PNG;
        /// <summary>
        /// ZoomType is never read in this stub, so the image is always sized from PixelSize and
        /// FitDirection; Revit's Zoom mode sizes it by the Zoom percentage instead.
        /// </summary>
        public ZoomFitType ZoomType { get; set; } = ZoomFitType.FitToPage;
        public FitDirectionType FitDirection { get; set; } = FitDirectionType.Horizontal;
        public int PixelSize { get; set; } = 512;
        public bool ShouldCreateWebSite { get; set; }
        /// <summary>
        /// ImageResolution is never read here, where Revit uses it to set the exported image's
        /// resolution.
        /// </summary>
        public ImageResolution ImageResolution { get; set; } = ImageResolution.DPI_72;
        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) { views = viewsAndSheets.ToList(); }
        public void Dispose() { }

        /// <summary>Each view to one file: FilePath plus " - view type - view name.png" (.jpg) for a set of views, else FilePath as given.</summary>
        internal void Export(Document document)
        {
            if (string.IsNullOrEmpty(FilePath) || PixelSize < 1) throw new Autodesk.Revit.Exceptions.ArgumentException("The image options need a file path and a pixel size.");
            // Every range but SetOfViews, VisibleRegionOfCurrentView included, exports the whole
            // active view here, where Revit limits that range to the part of the view shown on
            // screen.
            IEnumerable<View> targets = ExportRange == ExportRange.SetOfViews ? views.Select(id => document.GetElement(id) as View) : new[] { document.ActiveView };
            foreach (View view in targets.ToList())
            {
                if (view == null || view.IsTemplate) throw new Autodesk.Revit.Exceptions.ArgumentException("A view to export is missing or cannot be printed.");
                bool shaded = view.DisplayStyle != DisplayStyle.Wireframe && view.DisplayStyle != DisplayStyle.HLR;
                ImageFileType type = shaded ? ShadowViewsFileType : HLRandWFViewsFileType;
                bool jpeg = type == ImageFileType.JPEGLossless || type == ImageFileType.JPEGMedium || type == ImageFileType.JPEGSmallest;
                // Revit also writes BMP, TARGA and TIFF files; this stub throws
                // InvalidOperationException for those types.
                if (type != ImageFileType.PNG && !jpeg) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The stand-in writes PNG and JPEG images only.");
                string path = ExportRange == ExportRange.SetOfViews ? FilePath + " - " + (view.ViewType == ViewType.ThreeD ? "3D View" : view.ViewType.ToString()) + " - " + view.Name + (jpeg ? ".jpg" : ".png")
                    : Path.HasExtension(FilePath) ? FilePath : FilePath + (jpeg ? ".jpg" : ".png");
                using (Bitmap image = Render(document, view)) image.Save(path, jpeg ? ImageFormat.Jpeg : ImageFormat.Png);
            }
        }

        private Bitmap Render(Document document, View view)
        {
            Transform axes = view.ViewTransform;
            var shapes = new FilteredElementCollector(document, view.Id).Where(e => !e.ViewSpecific && !(e is View) && e.Category?.CategoryType == CategoryType.Model)
                .Select(e =>
                {
                    XYZ offset = DisplacementElement.OffsetIn(view, e);
                    List<XYZ> points = Points(e.get_Geometry(new Options { View = view })).Select(p => p + offset - axes.Origin)
                        .Select(p => new XYZ(p.DotProduct(axes.BasisX), p.DotProduct(axes.BasisY), p.DotProduct(axes.BasisZ))).ToList();
                    return new { Element = e, Points = points };
                })
                .Where(s => s.Points.Count > 0).OrderBy(s => s.Points.Max(p => p.Z)).ToList();
            BoundingBoxXYZ crop = view.CropBoxActive ? view.CropBox : null;
            List<XYZ> all = shapes.SelectMany(s => s.Points).ToList();
            XYZ min = crop?.Min ?? (all.Count > 0 ? new XYZ(all.Min(p => p.X), all.Min(p => p.Y), 0) : new XYZ(-1, -1, 0));
            XYZ max = crop?.Max ?? (all.Count > 0 ? new XYZ(all.Max(p => p.X), all.Max(p => p.Y), 0) : new XYZ(1, 1, 0));
            double across = Math.Max(max.X - min.X, 1e-9), up = Math.Max(max.Y - min.Y, 1e-9);
            int width = FitDirection == FitDirectionType.Horizontal ? PixelSize : Math.Max(1, (int)Math.Round(PixelSize * across / up));
            int height = FitDirection == FitDirectionType.Vertical ? PixelSize : Math.Max(1, (int)Math.Round(PixelSize * up / across));
            Bitmap image = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(image))
            {
                graphics.Clear(System.Drawing.Color.White);
                foreach (var shape in shapes)
                {
                    float left = (float)((shape.Points.Min(p => p.X) - min.X) / across * width), right = (float)((shape.Points.Max(p => p.X) - min.X) / across * width);
                    float top = (float)((max.Y - shape.Points.Max(p => p.Y)) / up * height), bottom = (float)((max.Y - shape.Points.Min(p => p.Y)) / up * height);
                    Color colour = (document.GetElement(new ElementId(Materials(shape.Element.get_Geometry(new Options { View = view })).Concat(shape.Element.materialIds ?? new List<long>()).DefaultIfEmpty(-1).First())) as Material)?.Color;
                    using (SolidBrush brush = new SolidBrush(colour == null ? System.Drawing.Color.FromArgb(96, 96, 96) : System.Drawing.Color.FromArgb(colour.Red, colour.Green, colour.Blue)))
                        graphics.FillRectangle(brush, left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
                }
            }
            return image;
        }

        private static IEnumerable<XYZ> Points(IEnumerable<GeometryObject> geometry)
            => (geometry ?? Enumerable.Empty<GeometryObject>()).SelectMany(g =>
                g is GeometryInstance i ? Points(i.GetInstanceGeometry()) : g is Solid s ? s.faces.SelectMany(f => f.loops.SelectMany(lp => lp.SelectMany(cv => cv.Tessellate()))) : g is Mesh m ? m.vertices
                : g is Curve c && c.IsBound ? c.Tessellate() : g is PolyLine l ? l.points : Enumerable.Empty<XYZ>());

        private static IEnumerable<long> Materials(IEnumerable<GeometryObject> geometry)
            => (geometry ?? Enumerable.Empty<GeometryObject>()).SelectMany(g =>
                g is GeometryInstance i ? Materials(i.GetInstanceGeometry()) : g is Solid s ? s.faces.Select(f => f.materialId) : g is Mesh m ? new[] { m.materialId } : Enumerable.Empty<long>())
                .Where(id => id >= 0);
    }
}
