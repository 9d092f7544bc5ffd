/*
 * Makes a copy of an XPS package and repairs each fixed page part in that copy, leaving the source
 * file unchanged. For every part whose content type contains "fixedpage", the page XML is read and
 * its Glyphs offsets are trimmed. Tabs in whitespace-only glyph text are turned into spaces, and
 * linked resource dictionaries are inlined recursively before the page is saved back. Expand,
 * Resolve and RebaseAssetUris work together so that inlined content keeps asset paths valid
 * relative to the page. The return value counts only the Glyphs elements whose Indices were
 * rewritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Zalnetra.PdfPro
{
    /// <summary>
    /// Inlines linked WPF XPS resource dictionaries into the fixed page parts of a copy of the package consumed by PdfSharp.
    /// Only package-internal part URIs are accepted, the nesting depth is bounded, and the source package remains untouched.
    /// </summary>
    internal static class PdfXpsResourceResolver
    {
        internal static int Prepare(string source, string destination)
        {
            int repaired = 0;

            // With overwrite false the copy throws if the destination already exists; only the
            // copy is opened for writing.
            File.Copy(source, destination, false);
            using (Package package = Package.Open(destination, FileMode.Open, FileAccess.ReadWrite))
            {
                // The parts are materialized with ToList before the loop, because the loop
                // rewrites part streams while it runs.
                foreach (PackagePart fixedPage in package.GetParts()
                    .Where(part => part.ContentType.IndexOf("fixedpage", StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList())
                {
                    XDocument document = Read(fixedPage);

                    repaired += NormalizeRevitGlyphOffsets(document.Root);
                    foreach (XElement glyphs in document.Descendants(document.Root.Name.Namespace + "Glyphs"))
                    {
                        XAttribute glyphText = glyphs.Attribute("UnicodeString");
                        // This only changes text that is all whitespace, contains a tab and has no
                        // Indices; each tab becomes one space, so "\t \t" becomes three spaces.
                        if (glyphText != null && glyphs.Attribute("Indices") == null
                            && glyphText.Value.IndexOf('\t') >= 0
                            && glyphText.Value.All(char.IsWhiteSpace))
                        {
                            glyphText.Value = glyphText.Value.Replace('\t', ' ');
                        }
                    }

                    // Each page starts with an empty cycle set and depth 0.
                    Expand(package, document.Root, fixedPage.Uri, new HashSet<string>(StringComparer.Ordinal), 0);

                    // FileMode.Create truncates the part stream before the edited XML is written.
                    using (Stream output = fixedPage.GetStream(FileMode.Create, FileAccess.Write))
                    {
                        document.Save(output);
                    }
                }
            }
            return repaired;
        }

        /// <summary>
        /// Rewrites Indices only when it has exactly one more entry than the text has characters,
        /// its first entry is empty, and every later entry is ",,offset" with a finite number; the
        /// last entry is then dropped.
        /// </summary>
        internal static int NormalizeRevitGlyphOffsets(XElement page)
        {
            int repaired = 0;
            foreach (XElement glyphs in page.DescendantsAndSelf(page.Name.Namespace + "Glyphs"))
            {
                string text = (string)glyphs.Attribute("UnicodeString");
                XAttribute indices = glyphs.Attribute("Indices");
                // Surrogate pairs are skipped because one UTF-16 char per entry would no longer
                // match one glyph.
                if (indices == null || string.IsNullOrEmpty(text) || text.Any(char.IsSurrogate))
                    continue;

                string[] tokens = indices.Value.Split(';');
                if (tokens.Length != text.Length + 1 || tokens[0].Length != 0)
                    continue;

                bool valid = true;
                for (int index = 1; index < tokens.Length; index++)
                {
                    string[] parts = tokens[index].Split(',');
                    double offset;
                    if (parts.Length != 3 || parts[0].Length != 0 || parts[1].Length != 0
                        || !double.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out offset)
                        || double.IsNaN(offset) || double.IsInfinity(offset))
                    {
                        valid = false;
                        break;
                    }
                }

                if (!valid)
                    continue;

                // For text "AB" and Indices ";,,10;,,20", the three tokens become the two tokens
                // "" and ",,10", which join to ";,,10". For text "A", the result is empty and the
                // attribute is removed.
                indices.Value = string.Join(";", tokens.Take(text.Length));
                if (indices.Value.Length == 0)
                    indices.Remove();

                repaired++;
            }
            return repaired;
        }

        /// <summary>
        /// Depth counts only dictionary nesting; walking sibling and child elements keeps the same
        /// depth, and nesting beyond 32 throws.
        /// </summary>
        private static void Expand(Package package, XElement element, Uri partUri, HashSet<string> active, int depth)
        {
            if (depth > 32)
            {
                throw new InvalidDataException("The XPS resource dictionary chain is too deep.");
            }

            XAttribute source = element.Name.LocalName == "ResourceDictionary" ? element.Attribute("Source") : null;
            if (source != null)
            {
                Uri child = Resolve(partUri, source.Value);
                // The active set holds only the URIs on the current reference chain, so a
                // dictionary linked twice side by side is allowed and only a true cycle throws.
                if (!active.Add(child.ToString()))
                {
                    throw new InvalidDataException("The XPS resource dictionary contains a cycle.");
                }

                try
                {
                    if (!package.PartExists(child))
                        throw new InvalidDataException("The XPS resource dictionary is missing: " + child);
                    PackagePart part = package.GetPart(child);
                    if (part.ContentType.IndexOf("resourcedictionary", StringComparison.OrdinalIgnoreCase) < 0)
                        throw new InvalidDataException("The XPS resource reference does not identify a dictionary.");
                    var resources = Read(part).Root;
                    if (resources == null || resources.Name.LocalName != "ResourceDictionary")
                        throw new InvalidDataException("The XPS resource dictionary has an invalid root.");
                    // Nested references inside the linked dictionary are resolved against that
                    // dictionary's own part, not against the page.
                    Expand(package, resources, child, active, depth + 1);
                    RebaseAssetUris(resources, child);
                    // The dictionary's attributes replace the linking element's attributes, which
                    // removes Source, and its content is moved inline.
                    element.ReplaceAttributes(resources.Attributes());
                    element.ReplaceNodes(resources.Nodes());
                }
                finally
                {
                    // Removed in finally so the chain set stays correct after an exception.
                    active.Remove(child.ToString());
                }
            }
            else
            {
                foreach (XElement child in element.Elements().ToList())
                {
                    Expand(package, child, partUri, active, depth);
                }
            }
        }

        private static void RebaseAssetUris(XElement dictionary, Uri origin)
        {
            // Only FontUri and ImageSource are rebased. StaticResource references are kept, any
            // other brace expression throws, and plain paths become absolute: "Fonts/a.odttf" from
            // /Resources/Dict.xaml becomes /Resources/Fonts/a.odttf.
            foreach (var attribute in dictionary.DescendantsAndSelf().Attributes().Where(a =>
                    a.Name.LocalName == "FontUri" || a.Name.LocalName == "ImageSource"))
            {
                if (attribute.Value.StartsWith("{StaticResource ", StringComparison.Ordinal))
                    continue;
                if (attribute.Value.StartsWith("{", StringComparison.Ordinal))
                    throw new NotSupportedException("The linked XPS dictionary uses an unsupported image resource expression.");
                attribute.Value = Resolve(origin, attribute.Value).ToString();
            }
        }

        internal static Uri Resolve(Uri origin, string value)
        {
            // Rejects blank values and any value with a colon, backslash, leading "//", fragment
            // or query, so only relative package paths reach ResolvePartUri.
            if (string.IsNullOrWhiteSpace(value) || value.IndexOf(':') >= 0 || value.IndexOf('\\') >= 0
                || value.StartsWith("//", StringComparison.Ordinal) || value.IndexOf('#') >= 0 || value.IndexOf('?') >= 0)
            {
                throw new InvalidDataException("Only internal XPS package resource paths are allowed.");
            }

            return PackUriHelper.ResolvePartUri(origin, new Uri(value, UriKind.Relative));
        }

        /// <summary>
        /// DTDs are prohibited, no external resolver is used, and a document is limited to 64
        /// &lt;&lt; 20 (67,108,864) characters.
        /// </summary>
        internal static XDocument Read(PackagePart part)
        {
            using (Stream stream = part.GetStream(FileMode.Open, FileAccess.Read))
            using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 64L << 20
            }))
            {
                return XDocument.Load(reader);
            }
        }
    }
}
