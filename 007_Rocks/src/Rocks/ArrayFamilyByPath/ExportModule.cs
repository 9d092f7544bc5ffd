/*
 * Writes a one-page interactive PDF by hand: a poster JPEG drawn on the page and used as the face
 * of a 3D annotation whose data is copied from a ZENTANOR file, plus a rail of buttons whose link
 * annotations switch that annotation to named 3D views. Write assigns every object number up
 * front, fixed numbers 1 to 7 and then views, poster form, fonts, info and links in turn, so that
 * references between objects can be written as text before the objects exist. Objects are then
 * emitted through BeginObject, which records each byte offset in a list indexed by object number.
 * The cross-reference table and trailer are built from that list at the end. Number and
 * EscapePdfString format every value that enters the PDF text.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Camera for one 3D view: three axis vectors and an eye point, which CameraMatrix writes in
    /// that order as the twelve numbers of the view's camera-to-world matrix.
    /// </summary>
    internal sealed class ThreeDPdfCamera
    {
        /// <summary>
        /// Chooses between the perspective and orthographic branches of ProjectionDictionary.
        /// </summary>
        public bool IsPerspective;
        public double RightX;
        public double RightY;
        public double RightZ;
        public double UpX;
        public double UpY;
        public double UpZ;
        public double ForwardX;
        public double ForwardY;
        public double ForwardZ;
        public double EyeX;
        public double EyeY;
        public double EyeZ;
        /// <summary>
        /// Written as the view's orbit-centre distance (/CO).
        /// </summary>
        public double OrbitDistance;
        /// <summary>
        /// Meaning depends on IsPerspective: field of view when true, orthographic scale when
        /// false.
        /// </summary>
        public double ProjectionValue;
    }

    /// <summary>
    /// Builds the PDF as raw bytes with no PDF library; all geometry is in PDF points with the
    /// origin at the bottom-left of the page.
    /// </summary>
    internal static class InteractivePdfWriter
    {
        /// <summary>
        /// 842 by 595 points is A4 landscape.
        /// </summary>
        private const double PageWidth = 842;
        private const double PageHeight = 595;
        private const double PageMargin = 28;
        private const double NavigationGap = 8;
        private const double NavigationRailWidth = 64;
        /// <summary>
        /// 28 + 742 + 8 = 778, so the 64-point rail ends at 842, the page's right edge.
        /// </summary>
        private const double NavigationRailLeft = PageMargin + ViewportWidth + NavigationGap;
        internal const double ViewportWidth = 742;
        /// <summary>
        /// 595 - 2 * 28 = 539 points.
        /// </summary>
        internal const double ViewportHeight = PageHeight - PageMargin * 2;

        /// <summary>
        /// Fixed object numbers; Write starts numbering variable objects at 8, so that literal must
        /// stay one past the highest constant here.
        /// </summary>
        private const int CatalogObject = 1;
        private const int PagesObject = 2;
        private const int PageObject = 3;
        private const int PageContentObject = 4;
        private const int PosterObject = 5;
        private const int ThreeDAnnotationObject = 6;
        private const int ThreeDStreamObject = 7;

        /// <summary>
        /// Control runs from number assignment, through writing each object with its offset
        /// recorded, to the xref table and trailer written last. The output file is created or
        /// overwritten, and the poster file and ZENTANOR file must both exist when called.
        /// </summary>
        public static void Write(
            string outputPath,
            string zentanorPath,
            string posterJpegPath,
            string title,
            ThreeDPdfCamera camera,
            IList<ThreeDPdfNamedView> navigationViews)
        {
            // A missing or empty ZENTANOR file would leave a 3D stream with no content, so the export
            // stops here instead.
            if (!File.Exists(zentanorPath) || new FileInfo(zentanorPath).Length == 0)
            {
                throw new InvalidOperationException("The interactive ZENTANOR model was not created.");
            }

            int imageWidth;
            int imageHeight;
            // The image is opened only for its pixel size and disposed before the same file is
            // copied into the poster stream below.
            using (System.Drawing.Image image = System.Drawing.Image.FromFile(posterJpegPath))
            {
                imageWidth = image.Width;
                imageHeight = image.Height;
            }

            // Views come back with Home first and names unique regardless of case, so the
            // case-insensitive Add below cannot throw and the "Home" lookup always succeeds.
            IList<ThreeDPdfNamedView> views = BuildViewList(camera, navigationViews);
            Dictionary<string, int> viewObjectByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Example: with Home plus four navigation views, views take 8 to 12, poster form 13,
            // fonts 14 and 15, info 16, and the eight links 17 to 24.
            int nextObject = 8;
            foreach (ThreeDPdfNamedView view in views)
            {
                viewObjectByName.Add(view.Name, nextObject++);
            }

            int posterFormObject = nextObject++;
            int regularFontObject = nextObject++;
            int boldFontObject = nextObject++;
            int infoObject = nextObject++;
            // Links get numbers here because the page dictionary must list them in /Annots before
            // their objects are written.
            IList<NavigationLinkDefinition> navigationLinks = BuildNavigationLinks();
            foreach (NavigationLinkDefinition link in navigationLinks)
            {
                link.ObjectNumber = nextObject++;
            }

            // nextObject is one past the last number handed out, so this is the highest object
            // number; every number from 1 to it is written below.
            int objectCount = nextObject - 1;
            // The Home view is both the annotation's initial view (/3DV) and the 3D stream's
            // default view (/DV).
            int defaultViewObject = viewObjectByName["Home"];

            using (FileStream output = new FileStream(
                outputPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None))
            {
                // Index 0 is padding so that offsets[n] is the byte offset of object n;
                // BeginObject fills the other slots.
                List<long> offsets = new List<long>();
                offsets.Add(0);

                WriteAscii(output, "%PDF-1.7\n");
                // This second header line is written byte by byte because its bytes after the
                // first lie outside ASCII and WriteAscii would turn them into '?'.
                output.WriteByte(0x25);
                output.WriteByte(0xe2);
                output.WriteByte(0xe3);
                output.WriteByte(0xcf);
                output.WriteByte(0xd3);
                output.WriteByte((byte)'\n');

                // The catalog declares a 1.7 base with an Adobe extension level alongside the
                // Pages root.
                WriteObject(output, offsets, CatalogObject,
                    "<< /Type /Catalog /Pages " + PagesObject +
                    " 0 R /Extensions << /ADBE << /BaseVersion /1.7 /ExtensionLevel 3 >> >> >>");
                WriteObject(output, offsets, PagesObject,
                    "<< /Type /Pages /Kids [" + PageObject + " 0 R] /Count 1 >>");

                // The 3D annotation is listed first, followed by every link button in rail order.
                StringBuilder pageAnnots = new StringBuilder();
                pageAnnots.Append(ThreeDAnnotationObject).Append(" 0 R");
                foreach (NavigationLinkDefinition link in navigationLinks)
                {
                    pageAnnots.Append(' ').Append(link.ObjectNumber).Append(" 0 R");
                }

                string page =
                    "<< /Type /Page /Parent " + PagesObject + " 0 R /MediaBox [0 0 " +
                    Number(PageWidth) + " " + Number(PageHeight) + "] /Resources << /XObject << /Poster " +
                    PosterObject + " 0 R >> /Font << /F1 " + regularFontObject + " 0 R /F2 " +
                    boldFontObject + " 0 R >> >> /Contents " + PageContentObject +
                    " 0 R /Annots [" + pageAnnots +
                    "] >>";
                WriteObject(output, offsets, PageObject, page);

                // The page stream draws the poster and border under the 3D annotation's rectangle,
                // then the button rail that the link annotations sit on.
                string pageContent = BuildPageContent(imageWidth, imageHeight);
                WriteStreamObject(
                    output,
                    offsets,
                    PageContentObject,
                    Encoding.ASCII.GetBytes(pageContent),
                    string.Empty);

                // The JPEG bytes are embedded unchanged under DCTDecode, so Width and Height must
                // be the pixel size read above.
                string posterDictionary =
                    "/Type /XObject /Subtype /Image /Width " + imageWidth +
                    " /Height " + imageHeight + " /ColorSpace /DeviceRGB " +
                    "/BitsPerComponent 8 /Filter /DCTDecode";
                WriteFileStreamObject(output, offsets, PosterObject, posterJpegPath, posterDictionary);

                double viewportRight = PageMargin + ViewportWidth;
                double viewportTop = PageMargin + ViewportHeight;
                // The rectangle matches the poster area drawn on the page. /F 4 is the print flag,
                // /3DB gives the view box in form space, /TB and /NP ask for the toolbar and
                // navigation panel, and /AP points at the poster form shown while the model is not
                // active.
                string annotation =
                    "<< /Type /Annot /Subtype /3D /F 4 /Rect [" + Number(PageMargin) + " " +
                    Number(PageMargin) + " " + Number(viewportRight) + " " +
                    Number(viewportTop) + "] /Contents (" + EscapePdfString(title) +
                    ") /3DD " + ThreeDStreamObject + " 0 R /3DV " + defaultViewObject +
                    " 0 R /3DI true /3DB [0 0 " + Number(ViewportWidth) + " " +
                    Number(ViewportHeight) +
                    "] /3DA << /A /XA /DIS /I /AIS false /TB true /NP true >> /AP << /N " +
                    posterFormObject + " 0 R >> >>";
                WriteObject(output, offsets, ThreeDAnnotationObject, annotation);

                // Builds the stream's /VA list in BuildViewList order, so Home is the first entry.
                StringBuilder viewArray = new StringBuilder();
                foreach (ThreeDPdfNamedView view in views)
                {
                    if (viewArray.Length > 0)
                    {
                        viewArray.Append(' ');
                    }

                    viewArray.Append(viewObjectByName[view.Name]).Append(" 0 R");
                }

                // The ZENTANOR bytes are copied as they are; /Length comes from the file size.
                WriteFileStreamObject(
                    output,
                    offsets,
                    ThreeDStreamObject,
                    zentanorPath,
                    "/Type /3D /Subtype /ZENTANOR /VA [" + viewArray + "] /DV " +
                    defaultViewObject + " 0 R");

                // View objects are written here, out of numeric order; BeginObject stores each
                // offset by number, so the xref stays correct.
                foreach (ThreeDPdfNamedView view in views)
                {
                    WriteObject(output, offsets, viewObjectByName[view.Name], ViewDictionary(view));
                }

                // The form draws the poster at 0,0 in its own bounding box, letterboxed exactly as
                // on the page.
                string posterFormContent = BuildPosterContent(0, 0, ViewportWidth, ViewportHeight, imageWidth, imageHeight);
                string posterFormDictionary =
                    "/Type /XObject /Subtype /Form /FormType 1 /BBox [0 0 " +
                    Number(ViewportWidth) + " " + Number(ViewportHeight) +
                    "] /Resources << /XObject << /Poster " + PosterObject + " 0 R >> >>";
                WriteStreamObject(output, offsets, posterFormObject,
                    Encoding.ASCII.GetBytes(posterFormContent), posterFormDictionary);

                WriteObject(output, offsets, regularFontObject,
                    "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
                WriteObject(output, offsets, boldFontObject,
                    "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");

                // Document information dictionary, referenced from the trailer's /Info.
                string info =
                    "<< /Title (" + EscapePdfString(title) +
                    ") /Author (Northwind engineering) " +
                    "/Creator (Northwind Revit Tools) /Producer (Northwind Interactive 3D PDF Export) >>";
                WriteObject(output, offsets, infoObject, info);

                // Each link's /V names a 3D view; a view is matched by name, so each ViewName in
                // BuildNavigationLinks must match a view name produced by BuildViewList.
                foreach (NavigationLinkDefinition link in navigationLinks)
                {
                    string annotationContent =
                        "<< /Type /Annot /Subtype /Link /P " + PageObject +
                        " 0 R /F 4 /Rect [" + Number(link.Left) + " " + Number(link.Bottom) + " " +
                        Number(link.Right) + " " + Number(link.Top) +
                        "] /Border [0 0 0] /H /P /Contents (" + EscapePdfString(link.Label) + ") /A << /Type /Action /S /GoTo3DView /TA " +
                        ThreeDAnnotationObject + " 0 R /V (" + EscapePdfString(link.ViewName) +
                        ") >> >>";
                    WriteObject(output, offsets, link.ObjectNumber, annotationContent);
                }

                // Position before "xref" is the value written after startxref, which readers use
                // to find the table.
                long xrefPosition = output.Position;
                WriteAscii(output, "xref\n0 " + (objectCount + 1)
                    .ToString(CultureInfo.InvariantCulture) + "\n");
                // Entry 0 is the head of the free list with generation 65535; every entry is ten
                // digits, five digits, a flag and " \n", which makes 20 bytes.
                WriteAscii(output, "0000000000 65535 f \n");
                // Writes one in-use entry per object in numeric order, whatever order the objects
                // were written in.
                for (int objectIndex = 1; objectIndex <= objectCount; objectIndex++)
                {
                    WriteAscii(output, offsets[objectIndex]
                        .ToString("0000000000", CultureInfo.InvariantCulture) + " 00000 n \n");
                }

                // /Size counts entry 0 as well, so it is objectCount + 1.
                WriteAscii(output, "trailer\n<< /Size " +
                    (objectCount + 1).ToString(CultureInfo.InvariantCulture) +
                    " /Root " + CatalogObject + " 0 R /Info " + infoObject +
                    " 0 R >>\nstartxref\n");
                WriteAscii(output, xrefPosition.ToString(CultureInfo.InvariantCulture));
                WriteAscii(output, "\n%%EOF\n");
            }
        }

        /// <summary>
        /// Home is always first, taking homeCamera. Navigation views that are null, have no camera
        /// or have a blank name are skipped. A view whose name matches an earlier one, ignoring
        /// case, is dropped, so a navigation view named "home" never replaces the Home camera.
        /// </summary>
        private static IList<ThreeDPdfNamedView> BuildViewList(
            ThreeDPdfCamera homeCamera,
            IList<ThreeDPdfNamedView> navigationViews)
        {
            List<ThreeDPdfNamedView> views = new List<ThreeDPdfNamedView>();
            views.Add(new ThreeDPdfNamedView("Home", homeCamera));

            if (navigationViews != null)
            {
                foreach (ThreeDPdfNamedView navigationView in navigationViews)
                {
                    if (navigationView == null ||
                        navigationView.Camera == null ||
                        string.IsNullOrWhiteSpace(navigationView.Name))
                    {
                        continue;
                    }

                    // A linear search is used because the list holds only a handful of views.
                    bool alreadyAdded = false;
                    foreach (ThreeDPdfNamedView existing in views)
                    {
                        if (string.Equals(
                            existing.Name,
                            navigationView.Name,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            alreadyAdded = true;
                            break;
                        }
                    }

                    if (!alreadyAdded)
                    {
                        views.Add(navigationView);
                    }
                }
            }

            return views;
        }

        /// <summary>
        /// The name serves as both the external and internal name; the view uses a white
        /// background, solid rendering and CAD lighting, with the camera given as a matrix plus
        /// orbit distance.
        /// </summary>
        private static string ViewDictionary(ThreeDPdfNamedView view)
        {
            string matrix = CameraMatrix(view.Camera);
            return "<< /Type /3DView /XN (" + EscapePdfString(view.Name) +
                   ") /IN (" + EscapePdfString(view.Name) +
                   ") /MS /M /RM << /Type /3DRenderMode /Subtype /Solid >> " +
                   "/LS /CAD /BG << /Type /3DBG /C [1 1 1] >> " +
                   ProjectionDictionary(view.Camera) +
                   "/C2W [" + matrix + "] /CO " + Number(view.Camera.OrbitDistance) + " >>";
        }

        /// <summary>
        /// Drawing order matters: the poster goes first, then the viewport border is stroked over
        /// its edge, then the rail is drawn to the right.
        /// </summary>
        private static string BuildPageContent(int imageWidth, int imageHeight)
        {
            StringBuilder output = new StringBuilder();
            output.Append(BuildPosterContent(
                PageMargin,
                PageMargin,
                ViewportWidth,
                ViewportHeight,
                imageWidth,
                imageHeight));
            // Strokes a 0.8-point grey rectangle around the 742 by 539 viewport starting at the
            // page margin.
            output.Append("0.72 G 0.8 w ")
                .Append(Number(PageMargin)).Append(' ')
                .Append(Number(PageMargin)).Append(' ')
                .Append(Number(ViewportWidth)).Append(' ')
                .Append(Number(ViewportHeight)).Append(" re S\n");

            AppendNavigationRail(output);

            return output.ToString();
        }

        /// <summary>
        /// Fits the image inside the box keeping its aspect ratio and centres it. Example: a 742 by
        /// 539 box with a 1484 by 1000 image gives scale min(0.5, 0.539) = 0.5, a 742 by 500
        /// poster, and a bottom offset of (539 - 500) / 2 = 19.5.
        /// </summary>
        private static string BuildPosterContent(
            double left,
            double bottom,
            double width,
            double height,
            int imageWidth,
            int imageHeight)
        {
            // A zero image width or height would make this ratio infinite; Number then writes such
            // values as 0.
            double scale = Math.Min(width / imageWidth, height / imageHeight);
            double posterWidth = imageWidth * scale;
            double posterHeight = imageHeight * scale;
            double posterLeft = left + (width - posterWidth) * 0.5;
            double posterBottom = bottom + (height - posterHeight) * 0.5;

            // Fills the box white, clips to it, and scales the unit-square image space to poster
            // size with cm. The q and Q pair keeps the clip and colour from reaching later
            // drawing.
            return "q 1 1 1 rg " +
                   Number(left) + " " + Number(bottom) + " " +
                   Number(width) + " " + Number(height) + " re f " +
                   Number(left) + " " + Number(bottom) + " " +
                   Number(width) + " " + Number(height) + " re W n " +
                   Number(posterWidth) + " 0 0 " + Number(posterHeight) +
                   " " + Number(posterLeft) + " " +
                   Number(posterBottom) + " cm /Poster Do Q\n";
        }

        /// <summary>
        /// Draws button faces only; the clickable areas are separate link annotations from
        /// BuildNavigationLinks, which repeats these same numbers, so a change to one must be made
        /// to the other.
        /// </summary>
        private static void AppendNavigationRail(StringBuilder content)
        {
            const double x = NavigationRailLeft + 7;
            const double width = NavigationRailWidth - 14;
            const double height = 24;
            const double step = 31;
            // Buttons are 50 by 24 at x = 785. The first bottom is 547 and each next one is 31
            // lower, so the eighth sits at 547 - 7 * 31 = 330.
            const double firstBottom = 547;

            AppendViewButton(content, "HOME", x, firstBottom, width, height, true);
            AppendViewButton(content, "ISO", x, firstBottom - step, width, height, false);
            AppendViewButton(content, "TOP", x, firstBottom - step * 2, width, height, false);
            AppendViewButton(content, "FRONT", x, firstBottom - step * 3, width, height, false);
            AppendViewButton(content, "RIGHT", x, firstBottom - step * 4, width, height, false);
            AppendViewButton(content, "LEFT", x, firstBottom - step * 5, width, height, false);
            AppendViewButton(content, "BACK", x, firstBottom - step * 6, width, height, false);
            AppendViewButton(content, "BOTTOM", x, firstBottom - step * 7, width, height, false);
        }

        /// <summary>
        /// The primary button gets a dark fill with white text; the others get a white fill, a
        /// light grey outline and dark text. "re B" both fills and strokes the rectangle.
        /// </summary>
        private static void AppendViewButton(
            StringBuilder content,
            string label,
            double left,
            double bottom,
            double width,
            double height,
            bool primary)
        {
            content.Append(primary
                    ? "q 0.10 0.12 0.14 rg 0.10 G 0.7 w "
                    : "q 1 1 1 rg 0.82 G 0.6 w ")
                .Append(Number(left)).Append(' ')
                .Append(Number(bottom)).Append(' ')
                .Append(Number(width)).Append(' ')
                .Append(Number(height)).Append(" re B Q\n");

            AppendCenteredText(
                content,
                label,
                "F2",
                6.2,
                left,
                bottom,
                width,
                height,
                primary);
        }

        /// <summary>
        /// Shorthand for the dark-text form of the overload below.
        /// </summary>
        private static void AppendCenteredText(
            StringBuilder content,
            string text,
            string fontName,
            double fontSize,
            double left,
            double bottom,
            double width,
            double height)
        {
            AppendCenteredText(
                content,
                text,
                fontName,
                fontSize,
                left,
                bottom,
                width,
                height,
                false);
        }

        private static void AppendCenteredText(
            StringBuilder content,
            string text,
            string fontName,
            double fontSize,
            double left,
            double bottom,
            double width,
            double height,
            bool inverse)
        {
            // The width is an estimate of 0.56 em per character, not real font metrics. Example:
            // "BOTTOM" at 6.2 points is 6 * 6.2 * 0.56 = 20.832 wide, so in a 50-wide button x =
            // left + 14.584.
            double measuredWidth = text.Length * fontSize * 0.56;
            double x = left + Math.Max(2, (width - measuredWidth) * 0.5);
            // The Max above keeps text at least 2 points in from the left when the estimate is
            // wider than the box; the + 1 lifts the baseline slightly. Example: for a 24-high box
            // at 6.2 points, y = bottom + 9.9.
            double y = bottom + (height - fontSize) * 0.5 + 1;
            content.Append("BT /")
                .Append(fontName)
                .Append(' ')
                .Append(Number(fontSize))
                .Append(inverse ? " Tf 1 1 1 rg " : " Tf 0.18 0.20 0.22 rg ")
                .Append(Number(x))
                .Append(' ')
                .Append(Number(y))
                .Append(" Td (")
                .Append(EscapePdfString(text))
                .Append(") Tj ET\n");
        }

        /// <summary>
        /// Position and target of one clickable rail button; the rectangle is given as left,
        /// bottom, right and top, matching a PDF /Rect.
        /// </summary>
        private sealed class NavigationLinkDefinition
        {
            public NavigationLinkDefinition(
                string label,
                string viewName,
                double left,
                double bottom,
                double right,
                double top)
            {
                Label = label;
                ViewName = viewName;
                Left = left;
                Bottom = bottom;
                Right = right;
                Top = top;
            }

            public string Label { get; private set; }

            public string ViewName { get; private set; }

            public double Left { get; private set; }

            public double Bottom { get; private set; }

            public double Right { get; private set; }

            public double Top { get; private set; }

            /// <summary>
            /// Settable because Write assigns it after the list is built, once earlier object
            /// numbers are known.
            /// </summary>
            public int ObjectNumber { get; set; }
        }

        /// <summary>
        /// Produces eight links in the same order and positions as AppendNavigationRail's buttons.
        /// Right is 785 + 50 = 835, and each Top is its Bottom + 24. Label becomes the link's
        /// /Contents, and ViewName is the 3D view it selects.
        /// </summary>
        private static IList<NavigationLinkDefinition> BuildNavigationLinks()
        {
            double left = NavigationRailLeft + 7;
            double right = left + NavigationRailWidth - 14;
            double firstBottom = 547;
            double step = 31;
            double height = 24;
            return new List<NavigationLinkDefinition>
            {
                new NavigationLinkDefinition(
                    "Home - Revit view",
                    "Home",
                    left,
                    firstBottom,
                    right,
                    firstBottom + height),
                new NavigationLinkDefinition(
                    "Isometric view",
                    "Isometric",
                    left,
                    firstBottom - step,
                    right,
                    firstBottom - step + height),
                new NavigationLinkDefinition(
                    "Top view",
                    "Top",
                    left,
                    firstBottom - step * 2,
                    right,
                    firstBottom - step * 2 + height),
                new NavigationLinkDefinition(
                    "Front view",
                    "Front",
                    left,
                    firstBottom - step * 3,
                    right,
                    firstBottom - step * 3 + height),
                new NavigationLinkDefinition(
                    "Right view",
                    "Right",
                    left,
                    firstBottom - step * 4,
                    right,
                    firstBottom - step * 4 + height),
                new NavigationLinkDefinition(
                    "Left view",
                    "Left",
                    left,
                    firstBottom - step * 5,
                    right,
                    firstBottom - step * 5 + height),
                new NavigationLinkDefinition(
                    "Back view",
                    "Back",
                    left,
                    firstBottom - step * 6,
                    right,
                    firstBottom - step * 6 + height),
                new NavigationLinkDefinition(
                    "Bottom view",
                    "Bottom",
                    left,
                    firstBottom - step * 7,
                    right,
                    firstBottom - step * 7 + height),
            };
        }

        /// <summary>
        /// Order is the right, up and forward axes and then the eye position, as the twelve numbers
        /// of /C2W.
        /// </summary>
        private static string CameraMatrix(ThreeDPdfCamera camera)
        {
            return Number(camera.RightX) + " " +
                   Number(camera.RightY) + " " +
                   Number(camera.RightZ) + " " +
                   Number(camera.UpX) + " " +
                   Number(camera.UpY) + " " +
                   Number(camera.UpZ) + " " +
                   Number(camera.ForwardX) + " " +
                   Number(camera.ForwardY) + " " +
                   Number(camera.ForwardZ) + " " +
                   Number(camera.EyeX) + " " +
                   Number(camera.EyeY) + " " +
                   Number(camera.EyeZ);
        }

        /// <summary>
        /// Perspective uses ProjectionValue as the field of view, scaled to width; orthographic
        /// uses it as an absolute scale. Both leave near and far clipping automatic.
        /// </summary>
        internal static string ProjectionDictionary(ThreeDPdfCamera camera)
        {
            if (camera.IsPerspective)
            {
                return "/P << /Subtype /P /CS /ANF /FOV " +
                    Number(camera.ProjectionValue) + " /PS /W >> ";
            }

            return "/P << /Subtype /O /CS /ANF /OS " +
                Number(camera.ProjectionValue) + " /OB /Absolute >> ";
        }

        /// <summary>
        /// For objects with no stream; content is a complete PDF value, normally a dictionary.
        /// </summary>
        private static void WriteObject(
            Stream output,
            List<long> offsets,
            int objectNumber,
            string content)
        {
            BeginObject(output, offsets, objectNumber);
            WriteAscii(output, content);
            WriteAscii(output, "\nendobj\n");
        }

        /// <summary>
        /// dictionaryEntries are the entries without the &lt;&lt; &gt;&gt; brackets; /Length is the
        /// byte count of content.
        /// </summary>
        private static void WriteStreamObject(
            Stream output,
            List<long> offsets,
            int objectNumber,
            byte[] content,
            string dictionaryEntries)
        {
            BeginObject(output, offsets, objectNumber);
            WriteAscii(output, "<< " + dictionaryEntries + " /Length " + content.Length + " >>\nstream\n");
            output.Write(content, 0, content.Length);
            WriteAscii(output, "\nendstream\nendobj\n");
        }

        /// <summary>
        /// The length is read from the file before copying, so /Length matches the copied bytes
        /// only if the file does not change meanwhile.
        /// </summary>
        private static void WriteFileStreamObject(
            Stream output,
            List<long> offsets,
            int objectNumber,
            string sourcePath,
            string dictionaryEntries)
        {
            FileInfo source = new FileInfo(sourcePath);
            BeginObject(output, offsets, objectNumber);
            WriteAscii(output, "<< " + dictionaryEntries + " /Length " + source.Length + " >>\nstream\n");
            using (FileStream input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                input.CopyTo(output);
            }

            WriteAscii(output, "\nendstream\nendobj\n");
        }

        /// <summary>
        /// Grows the list with zeros until objectNumber is a valid index, then stores the position
        /// just before "n 0 obj", which is the offset the xref entry needs.
        /// </summary>
        private static void BeginObject(Stream output, List<long> offsets, int objectNumber)
        {
            while (offsets.Count <= objectNumber)
            {
                offsets.Add(0);
            }

            offsets[objectNumber] = output.Position;
            WriteAscii(output, objectNumber + " 0 obj\n");
        }

        /// <summary>
        /// Backslash, "(" and ")" delimit PDF literal strings, so each gets a backslash escape.
        /// Null or empty input gives an empty string.
        /// </summary>
        private static string EscapePdfString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            StringBuilder result = new StringBuilder(value.Length);
            foreach (char character in value)
            {
                if (character == '\\' || character == '(' || character == ')')
                {
                    result.Append('\\');
                }

                // Any character above '~' becomes '?', so non-ASCII text such as accented letters
                // in a title appears as '?' in the PDF.
                result.Append(character <= '~' ? character : '?');
            }

            return result.ToString();
        }

        /// <summary>
        /// Every number written into the PDF goes through here. NaN and infinities become "0", and
        /// values are rounded to at most six decimals with no trailing zeros. Example: 842 gives
        /// "842", 0.1234567 gives "0.123457".
        /// </summary>
        private static string Number(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return "0";
            }

            // The invariant culture keeps '.' as the decimal separator whatever the machine's
            // locale.
            return value.ToString("0.######", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Any character outside ASCII becomes '?' in the output bytes, which is why the binary
        /// header line is written byte by byte.
        /// </summary>
        private static void WriteAscii(Stream output, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            output.Write(bytes, 0, bytes.Length);
        }
    }
}
