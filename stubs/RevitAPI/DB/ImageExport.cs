// Stand-in for Revit's image export (Document.ExportImage): Revit's renderer is not here, so each
// view is written as a white image of the asked size (its long edge PixelSize, in a 4:3 frame) labelled
// with the view's type and name, named "FilePath - ViewType - Name" with the extension of the file type
// asked for (JPEG types: .jpg, else .png).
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
    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }
    public enum ZoomFitType { FitToPage, Zoom }
    public enum FitDirectionType { Horizontal, Vertical }

    public class ImageExportOptions : IDisposable
    {
        private List<ElementId> views = new List<ElementId>();
        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; } = "";
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; } = 512;
        public ImageResolution ImageResolution { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) { views = viewsAndSheets.ToList(); }
        public void Dispose() { }

        internal void Write(Document document)
        {
            List<View> list = ExportRange == ExportRange.SetOfViews ? views.Select(id => document.GetElement(id) as View).ToList() : new List<View> { document.ActiveView };
            if (list.Count == 0 || list.Any(v => v == null)) throw new Autodesk.Revit.Exceptions.ArgumentException("The views to export must be views of this document.");
            bool jpeg = HLRandWFViewsFileType == ImageFileType.JPEGLossless || HLRandWFViewsFileType == ImageFileType.JPEGMedium || HLRandWFViewsFileType == ImageFileType.JPEGSmallest;
            foreach (View view in list)
            {
                int longEdge = Math.Max(16, PixelSize), shortEdge = (int)Math.Round(longEdge * 3.0 / 4);
                string name = new string((view.ViewType + " - " + view.Name).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
                using (Bitmap bitmap = FitDirection == FitDirectionType.Horizontal ? new Bitmap(longEdge, shortEdge) : new Bitmap(shortEdge, longEdge))
                using (Graphics g = Graphics.FromImage(bitmap))
                using (Font font = new Font(FontFamily.GenericSansSerif, Math.Max(6, bitmap.Height / 20)))
                {
                    g.Clear(System.Drawing.Color.White);
                    g.DrawRectangle(Pens.Black, 0, 0, bitmap.Width - 1, bitmap.Height - 1);
                    g.DrawString(view.ViewType + ": " + view.Name, font, Brushes.Black, 4, 4);
                    bitmap.Save(FilePath + " - " + name + (jpeg ? ".jpg" : ".png"), jpeg ? ImageFormat.Jpeg : ImageFormat.Png);
                }
            }
        }
    }
}
