/*
 * Builds a one-page landscape PDF that embeds a ZENTANOR model as an interactive 3D annotation,
 * with a JPEG poster and a rail of buttons that jump between named camera views. Write first
 * reserves object numbers: fixed numbers 1 to 7, then view objects, the poster form, fonts, info
 * and link annotations from 8 upward. It then streams each object, recording every object's byte
 * offset through BeginObject. It finishes with a cross-reference table built from those offsets.
 * The drawn buttons (AppendNavigationRail) and the clickable link rectangles
 * (BuildNavigationLinks) are computed separately from the same coordinates, so the two must be
 * changed together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Camera for one 3D view. Right, Up, Forward and Eye are written in that order as the twelve
    /// numbers of the view's /C2W matrix. ProjectionValue is the field of view when IsPerspective
    /// is true, and the orthographic scale otherwise.
    /// </summary>
    internal sealed class ThreeDPdfCamera
    {
        public bool IsPerspective;
        public double RightX, RightY, RightZ;
        public double UpX, UpY, UpZ;
        public double ForwardX, ForwardY, ForwardZ;
        public double EyeX, EyeY, EyeZ;
        public double OrbitDistance;
        public double ProjectionValue;
    }

    internal static class InteractivePdfWriter
    {
        /// <summary>
        /// Landscape A4 page in PDF points. The 3D viewport spans x 28 to 770 and y 28 to 567,
        /// leaving the strip from x 785 to 835 for the button rail.
        /// </summary>
        private const double PageWidth = 842.0, PageHeight = 595.0, PageMargin = 28.0;
        private const double NavigationGap = 8.0, NavigationRailWidth = 64.0, NavigationRailLeft = 778.0;
        internal const double ViewportWidth = 742.0, ViewportHeight = 539.0;

        /// <summary>
        /// Fixed object numbers for the objects whose count never varies. Numbers assigned at run
        /// time start at 8, directly after these.
        /// </summary>
        private const int CatalogObject = 1, PagesObject = 2, PageObject = 3, PageContentObject = 4;
        private const int PosterObject = 5, ThreeDAnnotationObject = 6, ThreeDStreamObject = 7;
        /// <summary>
        /// One clickable rectangle on the rail, in page coordinates. ViewName must match a view's
        /// /XN name for the GoTo3DView action to find it. ObjectNumber is assigned in Write before
        /// any object is written.
        /// </summary>
        private sealed class NavigationLinkDefinition
        {
            public NavigationLinkDefinition(string label, string viewName, double left,
                double bottom, double right, double top)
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
            public int ObjectNumber { get; set; }
        }

        /// <summary>
        /// Fails before creating the output when the model file is missing or empty. The poster is
        /// opened only to read its pixel size; its bytes are copied later unchanged.
        /// </summary>
        public static void Write(string outputPath, string zentanorPath, string posterJpegPath,
            string title, ThreeDPdfCamera camera, IList<ThreeDPdfNamedView> navigationViews)
        {
            if (!File.Exists(zentanorPath) || new FileInfo(zentanorPath).Length == 0)
                throw new InvalidOperationException("The interactive ZENTANOR model was not created.");

            int imageWidth, imageHeight;
            using (System.Drawing.Image image = System.Drawing.Image.FromFile(posterJpegPath))
            {
                imageWidth = image.Width;
                imageHeight = image.Height;
            }

            IList<ThreeDPdfNamedView> views = BuildViewList(camera, navigationViews);
            Dictionary<string, int> objectNumbers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // View objects take consecutive numbers from 8 in list order, then the poster form,
            // two fonts, info, and one number per link. For example, three views take 8 to 10, the
            // form 11, the fonts 12 and 13, info 14, and the eight links 15 to 22, so lastObject
            // is 22.
            int nextObject = 8;
            foreach (ThreeDPdfNamedView view in views)
                objectNumbers.Add(view.Name, nextObject++);
            int posterFormObject = nextObject++, fontObject = nextObject++;
            int boldFontObject = nextObject++, infoObject = nextObject++;
            IList<NavigationLinkDefinition> navigationLinks = BuildNavigationLinks();
            foreach (NavigationLinkDefinition navigationLink in navigationLinks)
                navigationLink.ObjectNumber = nextObject++;
            // The "Home" lookup cannot fail because BuildViewList always puts Home first. The
            // dictionary is case-insensitive, which matches the duplicate check in BuildViewList,
            // so Add above never meets a clashing name.
            int lastObject = nextObject - 1, defaultViewObject = objectNumbers["Home"];

            using (FileStream stream = new FileStream(outputPath, FileMode.Create,
                FileAccess.Write, FileShare.None))
            {
                // Index 0 stands for the free object 0, so offsets[n] is the byte position of
                // object n.
                List<long> offsets = new List<long> { 0 };
                WriteAscii(stream, "%PDF-1.7\n");
                // Second header line: a PDF comment of bytes above 127, the usual marker that the
                // file holds binary data.
                stream.WriteByte(0x25); stream.WriteByte(0xE2); stream.WriteByte(0xE3);
                stream.WriteByte(0xCF); stream.WriteByte(0xD3); stream.WriteByte(0x0A);
                WriteObject(stream, offsets, CatalogObject, "<< /Type /Catalog /Pages " + PagesObject +
                    " 0 R /Extensions << /ADBE << /BaseVersion /1.7 /ExtensionLevel 3 >> >> >>");
                WriteObject(stream, offsets, PagesObject, "<< /Type /Pages /Kids [" + PageObject +
                    " 0 R] /Count 1 >>");
                // The 3D annotation comes first in /Annots, followed by the links in rail order.
                StringBuilder annotationRefs = new StringBuilder();
                annotationRefs.Append(ThreeDAnnotationObject).Append(" 0 R");
                foreach (NavigationLinkDefinition navigationLink in navigationLinks)
                    annotationRefs.Append(' ').Append(navigationLink.ObjectNumber).Append(" 0 R");
                string pageObject = "<< /Type /Page /Parent " + PagesObject +
                    " 0 R /MediaBox [0 0 " + Number(PageWidth) + " " + Number(PageHeight) +
                    "] /Resources << /XObject << /Poster " + PosterObject +
                    " 0 R >> /Font << /F1 " + fontObject + " 0 R /F2 " + boldFontObject +
                    " 0 R >> >> /Contents " + PageContentObject + " 0 R /Annots [" +
                    annotationRefs + "] >>";
                WriteObject(stream, offsets, PageObject, pageObject);

                // The page content is pure ASCII operators, so its byte count equals its character
                // count for /Length.
                string pageContent = BuildPageContent(imageWidth, imageHeight);
                WriteStreamObject(stream, offsets, PageContentObject,
                    Encoding.ASCII.GetBytes(pageContent), string.Empty);
                // The JPEG is passed through as a DCTDecode image, so its width and height must
                // match the pixel size read above.
                string posterDictionary = "/Type /XObject /Subtype /Image /Width " + imageWidth +
                    " /Height " + imageHeight + " /ColorSpace /DeviceRGB " +
                    "/BitsPerComponent 8 /Filter /DCTDecode";
                WriteFileStreamObject(stream, offsets, PosterObject, posterJpegPath,
                    posterDictionary);

                double annotationWidth = ViewportWidth;
                // The annotation rectangle covers the viewport at the page margin, and /3DB gives
                // the same size in annotation space. /3DV selects Home as the default view. /AP /N
                // shows the poster form until the 3D content is activated; /3DA also turns on the
                // viewer's toolbar and navigation panel.
                string annotation = "<< /Type /Annot /Subtype /3D /F 4 /Rect [" + Number(PageMargin) +
                    " " + Number(PageMargin) + " " + Number(PageMargin + annotationWidth) + " " +
                    Number(PageMargin + ViewportHeight) + "] /Contents (" + EscapePdfString(title) +
                    ") /3DD " + ThreeDStreamObject + " 0 R /3DV " + defaultViewObject +
                    " 0 R /3DI true /3DB [0 0 " + Number(ViewportWidth) + " " + Number(ViewportHeight) +
                    "] /3DA << /A /XA /DIS /I /AIS false /TB true /NP true >> /AP << /N " +
                    posterFormObject + " 0 R >> >>";
                WriteObject(stream, offsets, ThreeDAnnotationObject, annotation);

                StringBuilder viewRefs = new StringBuilder();
                foreach (ThreeDPdfNamedView view in views)
                {
                    if (viewRefs.Length > 0) viewRefs.Append(' ');
                    viewRefs.Append(objectNumbers[view.Name]).Append(" 0 R");
                }

                // /VA lists every view in BuildViewList order, and /DV repeats Home, whose object
                // is always the first in that list.
                WriteFileStreamObject(stream, offsets, ThreeDStreamObject, zentanorPath,
                    "/Type /3D /Subtype /ZENTANOR /VA [" + viewRefs + "] /DV " + defaultViewObject + " 0 R");

                foreach (ThreeDPdfNamedView view in views)
                    WriteObject(stream, offsets, objectNumbers[view.Name], ViewDictionary(view));

                // The form draws the poster at its own origin because its /BBox starts at 0,0. The
                // page content draws the same poster offset by the margin.
                string posterFormContent = BuildPosterContent(0, 0, ViewportWidth, ViewportHeight,
                    imageWidth, imageHeight);
                string posterFormDictionary = "/Type /XObject /Subtype /Form /FormType 1 " +
                    "/BBox [0 0 " + Number(ViewportWidth) + " " + Number(ViewportHeight) +
                    "] /Resources << /XObject << /Poster " + PosterObject + " 0 R >> >>";
                WriteStreamObject(stream, offsets, posterFormObject,
                    Encoding.ASCII.GetBytes(posterFormContent), posterFormDictionary);

                WriteObject(stream, offsets, fontObject,
                    "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
                WriteObject(stream, offsets, boldFontObject,
                    "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");

                // Only the title is escaped; the other info entries are fixed literals.
                string info = "<< /Title (" + EscapePdfString(title) + ") /Author (Northwind Studio) " +
                    "/Creator (Northwind Revit Tools) /Producer (Northwind Interactive 3D PDF Export) >>";
                WriteObject(stream, offsets, infoObject, info);
                foreach (NavigationLinkDefinition navigationLink in navigationLinks)
                {
                    // The link has no border and uses push highlighting; the visible button comes
                    // from the page content beneath it. The action targets the 3D annotation by
                    // reference and the view by name.
                    string linkAnnotation = "<< /Type /Annot /Subtype /Link /P " + PageObject +
                        " 0 R /F 4 /Rect [" + Number(navigationLink.Left) + " " +
                        Number(navigationLink.Bottom) + " " + Number(navigationLink.Right) + " " +
                        Number(navigationLink.Top) + "] /Border [0 0 0] /H /P /Contents (" +
                        EscapePdfString(navigationLink.Label) + ") /A << /Type /Action /S /GoTo3DView /TA " +
                        ThreeDAnnotationObject + " 0 R /V (" +
                        EscapePdfString(navigationLink.ViewName) + ") >> >>";
                    WriteObject(stream, offsets, navigationLink.ObjectNumber, linkAnnotation);
                }

                // startxref must give the byte offset of the "xref" keyword itself, so it is
                // captured before that keyword is written.
                long startXref = stream.Position;
                WriteAscii(stream, "xref\n0 " + (lastObject + 1).ToString(CultureInfo.InvariantCulture) + "\n");
                // Each entry is exactly 20 bytes: a 10-digit offset, a 5-digit generation, a type
                // letter, a space and a newline. Object 0 is the head of the free list with
                // generation 65535.
                WriteAscii(stream, "0000000000 65535 f \n");
                for (int objectNumber = 1; objectNumber <= lastObject; objectNumber++)
                    WriteAscii(stream, offsets[objectNumber].ToString("0000000000", CultureInfo.InvariantCulture) + " 00000 n \n");
                WriteAscii(stream, "trailer\n<< /Size " + (lastObject + 1).ToString(CultureInfo.InvariantCulture) +
                    " /Root " + CatalogObject + " 0 R /Info " + infoObject + " 0 R >>\nstartxref\n");
                WriteAscii(stream, startXref.ToString(CultureInfo.InvariantCulture));
                WriteAscii(stream, "\n%%EOF\n");
            }
        }

        /// <summary>
        /// Home always comes first. Navigation views are kept only when they have a view, a camera
        /// and a non-blank name. Names are compared without regard to case, and the first
        /// occurrence wins, so a navigation view named "home" is dropped in favour of the Home
        /// camera.
        /// </summary>
        private static IList<ThreeDPdfNamedView> BuildViewList(ThreeDPdfCamera homeCamera,
            IList<ThreeDPdfNamedView> navigationViews)
        {
            List<ThreeDPdfNamedView> views = new List<ThreeDPdfNamedView>();
            views.Add(new ThreeDPdfNamedView("Home", homeCamera));
            if (navigationViews != null)
            {
                foreach (ThreeDPdfNamedView view in navigationViews)
                {
                    if (view == null || view.Camera == null || string.IsNullOrWhiteSpace(view.Name))
                        continue;
                    bool duplicate = false;
                    foreach (ThreeDPdfNamedView existing in views)
                    {
                        if (string.Equals(existing.Name, view.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            duplicate = true;
                            break;
                        }
                    }
                    if (!duplicate) views.Add(view);
                }
            }
            return views;
        }

        /// <summary>
        /// Uses the same name for the external (/XN) and internal (/IN) view names. /MS /M means
        /// the camera comes from the /C2W matrix. The view also sets solid rendering, CAD lighting
        /// and a white background. /CO passes the camera's orbit distance.
        /// </summary>
        private static string ViewDictionary(ThreeDPdfNamedView view)
        {
            return "<< /Type /3DView /XN (" + EscapePdfString(view.Name) + ") /IN (" +
                EscapePdfString(view.Name) + ") /MS /M /RM << /Type /3DRenderMode /Subtype /Solid >> " +
                "/LS /CAD /BG << /Type /3DBG /C [1 1 1] >> " + ProjectionDictionary(view.Camera) +
                "/C2W [" + CameraMatrix(view.Camera) + "] /CO " + Number(view.Camera.OrbitDistance) + " >>";
        }

        /// <summary>
        /// Order matters: the poster is painted first, then the gray 0.8-point border over its
        /// edge, then the rail to the right of the viewport.
        /// </summary>
        private static string BuildPageContent(int imageWidth, int imageHeight)
        {
            StringBuilder content = new StringBuilder();
            content.Append(BuildPosterContent(PageMargin, PageMargin, ViewportWidth, ViewportHeight,
                imageWidth, imageHeight));
            content.Append("0.72 G 0.8 w ").Append(Number(PageMargin)).Append(' ')
                .Append(Number(PageMargin)).Append(' ').Append(Number(ViewportWidth))
                .Append(' ').Append(Number(ViewportHeight)).Append(" re S\n");
            AppendNavigationRail(content);

            return content.ToString();
        }

        /// <summary>
        /// Scales the image to fit inside the box while keeping its aspect ratio, and centres it.
        /// For example, a 1600 by 900 image in 742 by 539 gives scale min(0.46375, 0.5989) =
        /// 0.46375. That makes the stamp 742 by 417.375, with its bottom raised by (539 - 417.375)
        /// / 2 = 60.8125. The box is filled white and used as a clip. The cm maps the image's unit
        /// square onto the stamp. q and Q keep the colour, clip and matrix from leaking into later
        /// drawing.
        /// </summary>
        private static string BuildPosterContent(double left, double bottom, double width,
            double height, int imageWidth, int imageHeight)
        {
            double imageScale = Math.Min(width / (double)imageWidth, height / (double)imageHeight);
            double stampWidth = imageWidth * imageScale;
            double stampHeight = imageHeight * imageScale;
            double stampLeft = left + (width - stampWidth) * 0.5;
            double stampBottom = bottom + (height - stampHeight) * 0.5;

            return "q 1 1 1 rg " + Number(left) + " " + Number(bottom) + " " + Number(width) + " " +
                Number(height) + " re f " + Number(left) + " " + Number(bottom) + " " + Number(width) +
                " " + Number(height) + " re W n " + Number(stampWidth) + " 0 0 " + Number(stampHeight) +
                " " + Number(stampLeft) + " " + Number(stampBottom) + " cm /Poster Do Q\n";
        }

        /// <summary>
        /// Eight 24-point buttons on a 31-point pitch, leaving 7-point gaps, from y 330 (BOTTOM) up
        /// to y 547 (HOME), whose top edge is at 571. These rectangles must equal those in
        /// BuildNavigationLinks, where right = 785 + 50.
        /// </summary>
        private static void AppendNavigationRail(StringBuilder content)
        {
            const double left = 785.0, width = 50.0;
            const double bottom = 330.0, buttonHeight = 24.0, spacing = 31.0;
            AppendViewButton(content, "HOME", left, bottom + spacing * 7.0, width, buttonHeight, true);
            AppendViewButton(content, "ISO", left, bottom + spacing * 6.0, width, buttonHeight, false);
            AppendViewButton(content, "TOP", left, bottom + spacing * 5.0, width, buttonHeight, false);
            AppendViewButton(content, "FRONT", left, bottom + spacing * 4.0, width, buttonHeight, false);
            AppendViewButton(content, "RIGHT", left, bottom + spacing * 3.0, width, buttonHeight, false);
            AppendViewButton(content, "LEFT", left, bottom + spacing * 2.0, width, buttonHeight, false);
            AppendViewButton(content, "BACK", left, bottom + spacing, width, buttonHeight, false);
            AppendViewButton(content, "BOTTOM", left, bottom, width, buttonHeight, false);
        }

        /// <summary>
        /// The primary button is filled dark with white text; the others are white with a light
        /// gray outline. "re B" fills and strokes in one step. Labels use F2, the bold font.
        /// </summary>
        private static void AppendViewButton(StringBuilder content, string label, double left,
            double bottom, double width, double height, bool primary)
        {
            content.Append(primary ? "q 0.10 0.12 0.14 rg 0.10 G 0.7 w " :
                "q 1 1 1 rg 0.82 G 0.6 w ")
                .Append(Number(left)).Append(' ').Append(Number(bottom)).Append(' ')
                .Append(Number(width)).Append(' ').Append(Number(height))
                .Append(" re B Q\n");
            AppendCenteredText(content, label, "F2", 6.2, left, bottom,
                width, height, primary);
        }

        private static void AppendCenteredText(StringBuilder content, string text,
            string fontName, double fontSize, double left, double bottom, double width, double height)
        {
            AppendCenteredText(content, text, fontName, fontSize, left, bottom, width, height, false);
        }

        /// <summary>
        /// Width is estimated at 0.56 of the font size per character, not measured. For "BOTTOM"
        /// that is 6 × 6.2 × 0.56 = 20.832, so the text starts 14.584 in from the left edge; the
        /// 2-point minimum inset keeps long labels inside. The baseline sits at the vertical centre
        /// plus 1, which is 9.9 above the bottom for a 24-point button at size 6.2.
        /// </summary>
        private static void AppendCenteredText(StringBuilder content, string text,
            string fontName, double fontSize, double left, double bottom, double width,
            double height, bool inverse)
        {
            double approximateWidth = text.Length * fontSize * 0.56;
            double textLeft = left + Math.Max(2.0, (width - approximateWidth) * 0.5);
            double textBottom = bottom + (height - fontSize) * 0.5 + 1.0;
            content.Append("BT /").Append(fontName).Append(' ').Append(Number(fontSize))
                .Append(inverse ? " Tf 1 1 1 rg " : " Tf 0.18 0.20 0.22 rg ")
                .Append(Number(textLeft)).Append(' ').Append(Number(textBottom))
                .Append(" Td (").Append(EscapePdfString(text)).Append(") Tj ET\n");
        }

        /// <summary>
        /// The view names here are the targets of the GoTo3DView actions. They must equal the names
        /// of views passed to Write for the links to reach them; "Home" is always present.
        /// </summary>
        private static IList<NavigationLinkDefinition> BuildNavigationLinks()
        {
            const double left = 785.0, bottom = 330.0;
            const double right = 835.0;
            const double spacing = 31.0;
            List<NavigationLinkDefinition> links = new List<NavigationLinkDefinition>();
            links.Add(new NavigationLinkDefinition("Home - Revit view", "Home",
                left, bottom + spacing * 7.0, right, bottom + spacing * 7.0 + 24.0));
            links.Add(new NavigationLinkDefinition("Isometric view", "Isometric",
                left, bottom + spacing * 6.0, right, bottom + spacing * 6.0 + 24.0));
            links.Add(new NavigationLinkDefinition("Top view", "Top",
                left, bottom + spacing * 5.0, right, bottom + spacing * 5.0 + 24.0));
            links.Add(new NavigationLinkDefinition("Front view", "Front",
                left, bottom + spacing * 4.0, right, bottom + spacing * 4.0 + 24.0));
            links.Add(new NavigationLinkDefinition("Right view", "Right",
                left, bottom + spacing * 3.0, right, bottom + spacing * 3.0 + 24.0));
            links.Add(new NavigationLinkDefinition("Left view", "Left",
                left, bottom + spacing * 2.0, right, bottom + spacing * 2.0 + 24.0));
            links.Add(new NavigationLinkDefinition("Back view", "Back",
                left, bottom + spacing, right, bottom + spacing + 24.0));
            links.Add(new NavigationLinkDefinition("Bottom view", "Bottom",
                left, bottom, right, bottom + 24.0));
            return links;
        }

        /// <summary>
        /// Writes the rows in the order Right, Up, Forward, Eye.
        /// </summary>
        private static string CameraMatrix(ThreeDPdfCamera camera)
        {
            return Number(camera.RightX) + " " + Number(camera.RightY) + " " + Number(camera.RightZ) + " " +
                Number(camera.UpX) + " " + Number(camera.UpY) + " " + Number(camera.UpZ) + " " +
                Number(camera.ForwardX) + " " + Number(camera.ForwardY) + " " + Number(camera.ForwardZ) + " " +
                Number(camera.EyeX) + " " + Number(camera.EyeY) + " " + Number(camera.EyeZ);
        }

        /// <summary>
        /// /CS /ANF is the same for both projections. Perspective writes ProjectionValue as /FOV,
        /// scaled to the width (/PS /W); orthographic writes it as an absolute /OS scale.
        /// </summary>
        internal static string ProjectionDictionary(ThreeDPdfCamera camera)
        {
            if (camera.IsPerspective)
                return "/P << /Subtype /P /CS /ANF /FOV " + Number(camera.ProjectionValue) + " /PS /W >> ";
            return "/P << /Subtype /O /CS /ANF /OS " + Number(camera.ProjectionValue) + " /OB /Absolute >> ";
        }

        private static void WriteObject(Stream output, List<long> offsets,
            int objectNumber, string content)
        {
            // BeginObject records the offset before the header is written, because the xref entry
            // must point at "N 0 obj".
            BeginObject(output, offsets, objectNumber);
            WriteAscii(output, content);
            WriteAscii(output, "\nendobj\n");
        }

        private static void WriteStreamObject(Stream output, List<long> offsets,
            int objectNumber, byte[] content, string dictionaryEntries)
        {
            BeginObject(output, offsets, objectNumber);
            // /Length counts only the content bytes; the newline before endstream is written after
            // them and is not included. With empty dictionaryEntries the header is just the length
            // entry.
            WriteAscii(output, "<< " + dictionaryEntries + " /Length " + content.Length + " >>\nstream\n");
            output.Write(content, 0, content.Length);
            WriteAscii(output, "\nendstream\nendobj\n");
        }

        private static void WriteFileStreamObject(Stream output, List<long> offsets,
            int objectNumber, string sourcePath, string dictionaryEntries)
        {
            // Length is taken from the file size before copying, so the file must not change
            // between this call and the copy.
            FileInfo source = new FileInfo(sourcePath);
            BeginObject(output, offsets, objectNumber);
            WriteAscii(output, "<< " + dictionaryEntries + " /Length " + source.Length + " >>\nstream\n");
            using (FileStream input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                input.CopyTo(output);
            WriteAscii(output, "\nendstream\nendobj\n");
        }

        private static void BeginObject(Stream output, List<long> offsets, int objectNumber)
        {
            // Pads with zeros so objects can be written in any numeric order. Every number up to
            // lastObject must still be written, or its xref entry points at offset 0.
            while (offsets.Count <= objectNumber)
                offsets.Add(0);
            offsets[objectNumber] = output.Position;
            WriteAscii(output, objectNumber + " 0 obj\n");
        }

        /// <summary>
        /// Backslash and both parentheses are escaped for a literal string. Any character above 126
        /// becomes '?', and control characters pass through. Null or empty input gives an empty
        /// string.
        /// </summary>
        private static string EscapePdfString(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            StringBuilder builder = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c == '\\' || c == '(' || c == ')') builder.Append('\\');
                builder.Append(c <= 126 ? c : '?');
            }
            return builder.ToString();
        }

        /// <summary>
        /// Invariant culture gives a '.' decimal separator with up to six decimals and no exponent,
        /// as PDF numbers require: 28 becomes "28" and 0.1234567 becomes "0.123457". NaN and
        /// infinity are written as 0.
        /// </summary>
        private static string Number(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return "0";
            return value.ToString("0.######", CultureInfo.InvariantCulture);
        }

        private static void WriteAscii(Stream output, string text)
        {
            // ASCII encoding turns any non-ASCII character into '?', one byte per character, so
            // stream positions stay in step with the text written.
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            output.Write(bytes, 0, bytes.Length);
        }
    }
}
