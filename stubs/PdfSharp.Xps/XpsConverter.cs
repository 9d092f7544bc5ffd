// Stand-in for PdfSharp.Xps.XpsConverter (not served here), written from its one caller: each
// FixedPage of the chosen FixedDocument becomes a PDF page of the page's size (1/96 inch units to
// points), with its Path elements drawn (solid fills and strokes, the abbreviated path syntax,
// Canvas and RenderTransform matrices). Glyphs and image brushes are not drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace PdfSharp.Xps
{
    public static class XpsConverter
    {
        private const string Representation = "http://schemas.microsoft.com/xps/2005/06/fixedrepresentation";

        public static void Convert(string xpsFilename, string pdfFilename, int docIndex, bool createComparisonDocument)
        {
            using (Package package = Package.Open(xpsFilename, FileMode.Open, FileAccess.Read))
            using (PdfDocument output = new PdfDocument())
            {
                PackageRelationship root = package.GetRelationshipsByType(Representation).First();
                PackagePart sequence = package.GetPart(PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), root.TargetUri));
                XElement reference = Load(sequence).Elements().ElementAt(docIndex);
                PackagePart document = package.GetPart(PackUriHelper.ResolvePartUri(sequence.Uri, new Uri((string)reference.Attribute("Source"), UriKind.Relative)));
                foreach (XElement content in Load(document).Elements().Where(e => e.Name.LocalName == "PageContent"))
                {
                    PackagePart pagePart = package.GetPart(PackUriHelper.ResolvePartUri(document.Uri, new Uri((string)content.Attribute("Source"), UriKind.Relative)));
                    XElement page = Load(pagePart);
                    PdfPage pdfPage = output.AddPage();
                    pdfPage.Width = XUnit.FromPoint(Number(page, "Width") * .75);
                    pdfPage.Height = XUnit.FromPoint(Number(page, "Height") * .75);
                    using (XGraphics graphics = XGraphics.FromPdfPage(pdfPage))
                    {
                        graphics.ScaleTransform(.75);
                        Draw(graphics, page);
                    }
                }
                output.Save(pdfFilename);
            }
        }

        private static XElement Load(PackagePart part)
        {
            using (Stream stream = part.GetStream(FileMode.Open, FileAccess.Read)) return XDocument.Load(stream).Root;
        }

        private static double Number(XElement element, string name)
        {
            return double.Parse((string)element.Attribute(name), CultureInfo.InvariantCulture);
        }

        private static void Draw(XGraphics graphics, XElement container)
        {
            foreach (XElement element in container.Elements())
            {
                XGraphicsState state = graphics.Save();
                string transform = (string)element.Attribute("RenderTransform");
                if (!string.IsNullOrEmpty(transform) && !transform.StartsWith("{", StringComparison.Ordinal))
                {
                    double[] m = transform.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    graphics.MultiplyTransform(new XMatrix(m[0], m[1], m[2], m[3], m[4], m[5]));
                }
                if (element.Name.LocalName == "Canvas") Draw(graphics, element);
                else if (element.Name.LocalName == "Path" && element.Attribute("Data") != null)
                {
                    XGraphicsPath path = Geometry((string)element.Attribute("Data"));
                    XColor? fill = Color((string)element.Attribute("Fill")), stroke = Color((string)element.Attribute("Stroke"));
                    double thickness = element.Attribute("StrokeThickness") == null ? 1 : Number(element, "StrokeThickness");
                    if (fill.HasValue && stroke.HasValue) graphics.DrawPath(new XPen(stroke.Value, thickness), new XSolidBrush(fill.Value), path);
                    else if (fill.HasValue) graphics.DrawPath(new XSolidBrush(fill.Value), path);
                    else if (stroke.HasValue) graphics.DrawPath(new XPen(stroke.Value, thickness), path);
                }
                graphics.Restore(state);
            }
        }

        private static XColor? Color(string value)
        {
            if (string.IsNullOrEmpty(value) || value[0] != '#') return null;
            uint argb = uint.Parse(value.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (value.Length == 7) argb |= 0xFF000000;
            return XColor.FromArgb((int)argb);
        }

        /// <summary>The abbreviated geometry syntax: F, M, L, H, V, C, Q, Z, absolute and relative.</summary>
        private static XGraphicsPath Geometry(string data)
        {
            XGraphicsPath path = new XGraphicsPath();
            List<string> tokens = Regex.Matches(data, @"[A-Za-z]|[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?").Cast<Match>().Select(m => m.Value).ToList();
            XPoint current = new XPoint(), start = new XPoint();
            char command = 'M';
            int i = 0;
            Func<double> next = () => double.Parse(tokens[i++], CultureInfo.InvariantCulture);
            Func<bool, XPoint> point = relative => { double x = next(), y = next(); return relative ? new XPoint(current.X + x, current.Y + y) : new XPoint(x, y); };
            while (i < tokens.Count)
            {
                if (char.IsLetter(tokens[i][0])) command = tokens[i++][0];
                bool relative = char.IsLower(command);
                switch (char.ToUpperInvariant(command))
                {
                    case 'F': path.FillMode = next() == 1 ? XFillMode.Winding : XFillMode.Alternate; break;
                    case 'M': path.StartFigure(); current = start = point(relative); command = relative ? 'l' : 'L'; break;
                    case 'L': { XPoint to = point(relative); path.AddLine(current, to); current = to; break; }
                    case 'H': { double x = next(); XPoint to = new XPoint(relative ? current.X + x : x, current.Y); path.AddLine(current, to); current = to; break; }
                    case 'V': { double y = next(); XPoint to = new XPoint(current.X, relative ? current.Y + y : y); path.AddLine(current, to); current = to; break; }
                    case 'C': { XPoint a = point(relative), b = point(relative), to = point(relative); path.AddBezier(current, a, b, to); current = to; break; }
                    case 'Q': { XPoint c = point(relative), to = point(relative); path.AddBezier(current, new XPoint(current.X + 2.0 / 3 * (c.X - current.X), current.Y + 2.0 / 3 * (c.Y - current.Y)), new XPoint(to.X + 2.0 / 3 * (c.X - to.X), to.Y + 2.0 / 3 * (c.Y - to.Y)), to); current = to; break; }
                    case 'Z': path.CloseFigure(); current = start; break;
                    default: throw new NotSupportedException("Unsupported XPS path command: " + command);
                }
            }
            return path;
        }
    }
}
