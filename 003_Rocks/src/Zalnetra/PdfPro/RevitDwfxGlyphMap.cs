/*
 * Builds a map from XPS glyph names in a DWFx package to the Revit element that emitted each
 * glyph. ReadOwners opens the package read-only, collects the Glyphs names on each fixed page,
 * then looks in that page's folder for exactly one W2X graphics document and one
 * PageObjectDefinition document. ReadObjects turns the object definition into node number to
 * object label and GUID, and ReadTextOwners walks the W2X children in order, giving each Text
 * reference the object node most recently set by a RenditionSync. Structural conflicts throw
 * InvalidDataException, while pages without metadata and glyphs without a text record are only
 * counted in the diagnostic.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Text.RegularExpressions;
using System.Xml;

namespace Zalnetra.PdfPro
{
    // Reads Revit's private DWFx 3D-DWF text-owner state.
    internal static class RevitDwfxGlyphMap
    {
        /// <summary>
        /// When more than 4096 parts are present, the read throws before any page is parsed.
        /// </summary>
        private const int MaximumParts = 4096;
        /// <summary>
        /// A shared cap on glyph names, object nodes per page and text references per page.
        /// </summary>
        private const int MaximumGlyphs = 100000;
        /// <summary>
        /// FixedPage and Glyphs elements must be in exactly this namespace to be recognized.
        /// </summary>
        private const string XpsNamespace = "http://schemas.microsoft.com/xps/2005/06";

        /// <summary>
        /// Reduces ReadOwners to glyph name to element id, dropping the label and GUID; any
        /// diagnostic is discarded.
        /// </summary>
        internal static Dictionary<string, int> Read(string packagePath)
        {
            Dictionary<string, int> result =
                new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, RevitDwfxGlyphOwner> pair in ReadOwners(packagePath))
                result.Add(pair.Key, pair.Value.ElementId);
            return result;
        }

        internal static Dictionary<string, RevitDwfxGlyphOwner> ReadOwners(string packagePath)
        {
            string unused;
            return ReadOwners(packagePath, out unused);
        }

        internal static Dictionary<string, RevitDwfxGlyphOwner> ReadOwners(
            string packagePath, out string diagnostic)
        {
            diagnostic = null;
            if (string.IsNullOrWhiteSpace(packagePath))
                throw new ArgumentException(
                    "A private DWFx source is required.", "packagePath");

            Dictionary<string, RevitDwfxGlyphOwner> owners =
                new Dictionary<string, RevitDwfxGlyphOwner>(StringComparer.Ordinal);
            // Glyph names must be unique across all pages, not only within one, because the result
            // is keyed by name alone.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            int unowned = 0, unownedGlyphs = 0;
            using (Package package = Package.Open(
                packagePath, FileMode.Open, FileAccess.Read))
            {
                // Parts are copied into a list because the metadata search for each page scans
                // every part again.
                List<PackagePart> parts = new List<PackagePart>();
                foreach (PackagePart part in package.GetParts())
                {
                    if (parts.Count == MaximumParts)
                        throw Invalid("Too many DWFx parts.");
                    parts.Add(part);
                }

                HashSet<string> owned = new HashSet<string>(StringComparer.Ordinal);
                int pages = 0;
                foreach (PackagePart pagePart in parts)
                {
                    // Any part whose content type contains 'fixedpage', in any case, counts as a
                    // page.
                    if (pagePart.ContentType.IndexOf(
                        "fixedpage", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    pages++;
                    string folder = Folder(pagePart);
                    XmlDocument page = ReadXml(pagePart);
                    if (page.DocumentElement == null
                        || page.DocumentElement.LocalName != "FixedPage"
                        || page.DocumentElement.NamespaceURI != XpsNamespace)
                        throw Invalid("Invalid private DWFx page root.");
                    XmlNodeList glyphs = page.GetElementsByTagName(
                        "Glyphs", XpsNamespace);
                    // Pages without Glyphs are skipped before claiming their folder, so several
                    // text-free pages may share one folder.
                    if (glyphs.Count == 0) continue;
                    foreach (XmlNode node in glyphs)
                    {
                        string name = Required((XmlElement)node, "Name", 256);
                        if (seen.Count == MaximumGlyphs || !seen.Add(name))
                            throw Invalid("Duplicate or excessive DWFx glyph identifiers.");
                    }
                    // Each page that has text claims its folder; a second such page in the same
                    // folder would make the metadata there ambiguous, so it throws.
                    if (!owned.Add(folder))
                        throw Invalid("Ambiguous textual DWFx pages share one metadata section.");

                    XmlDocument extension = null, objects = null;
                    foreach (PackagePart part in parts)
                    {
                        // Metadata is any .xml part in exactly the page's folder; parts in
                        // subfolders give a different Folder() string and are ignored.
                        if (Folder(part) != folder
                            || !part.Uri.ToString().EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                            continue;
                        XmlDocument document = ReadXml(part);
                        if (document.DocumentElement == null)
                            throw Invalid("Empty DWFx metadata.");
                        // Parts are classified by root element name; an .xml part whose root is
                        // neither name is read and then ignored.
                        if (document.DocumentElement.Name == "W2X")
                        {
                            if (extension != null) throw Invalid("Duplicate DWFx graphics metadata.");
                            extension = document;
                        }
                        if (document.DocumentElement.Name == "PageObjectDefinition")
                        {
                            if (objects != null) throw Invalid("Duplicate DWFx object metadata.");
                            objects = document;
                        }
                    }
                    // If either document is missing, the whole page stays unmapped: the page and
                    // all its glyphs are counted, and none are added.
                    if (extension == null || objects == null)
                    {
                        unowned++;
                        unownedGlyphs += glyphs.Count;
                        continue;
                    }
                    Dictionary<int, ObjectOwner> page_objects = ReadObjects(objects);
                    Dictionary<string, RevitDwfxGlyphOwner> glyph_owners =
                        ReadTextOwners(extension, page_objects);
                    foreach (XmlNode node in glyphs)
                    {
                        XmlElement glyph = (XmlElement)node;
                        string name = Required(glyph, "Name", 256);
                        RevitDwfxGlyphOwner owner;
                        // A glyph with no matching Text record is counted as unowned and left out.
                        if (!glyph_owners.TryGetValue(name, out owner))
                        {
                            unownedGlyphs++;
                            continue;
                        }
                        // Id 0 marks text emitted while no object node was current; such glyphs
                        // are dropped silently, neither added nor counted.
                        if (owner.ElementId != 0) owners.Add(name, owner);
                    }
                }
                // A package with no fixed page is rejected even when it has other parts.
                if (pages == 0) throw Invalid("Private DWFx has no fixed page.");
            }
            // For example, one page without metadata holding 12 glyphs, plus 3 unmatched glyphs on
            // other pages, reports 1 textual page and 15 glyphs.
            if (unowned != 0 || unownedGlyphs != 0)
                diagnostic = "Text ownership metadata unavailable for " + unowned.ToString(
                    CultureInfo.InvariantCulture) + " textual pages / " +
                    unownedGlyphs.ToString(CultureInfo.InvariantCulture) +
                    " glyphs; those runs remain unchanged.";
            return owners;
        }

        /// <summary>
        /// The object label of an instance and its corroborated GUID; Guid is null when the
        /// instance lacks a Guid/Id property pair.
        /// </summary>
        private sealed class ObjectOwner { internal string Label; internal string Guid; }

        /// <summary>
        /// Maps each node number listed by an Instance to that instance's object label and GUID.
        /// Object ids must be unique, instance ids must be unique, each instance must name a
        /// declared object, and no node may belong to two instances.
        /// </summary>
        private static Dictionary<int, ObjectOwner> ReadObjects(XmlDocument document)
        {
            XmlElement root = document.DocumentElement;
            XmlElement objects = SingleChild(root, "Objects");
            XmlElement instances = SingleChild(root, "Instances");
            HashSet<string> objectIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (XmlElement child in Children(objects))
            {
                if (child.Name != "Object")
                    throw Invalid("Unexpected DWFx object record.");
                if (!objectIds.Add(Required(child, "id", 1024)))
                    throw Invalid("Duplicate DWFx object definition.");
            }
            HashSet<string> instanceIds = new HashSet<string>(StringComparer.Ordinal);
            Dictionary<int, ObjectOwner> owners = new Dictionary<int, ObjectOwner>();
            foreach (XmlElement child in Children(instances))
            {
                if (child.Name != "Instance" || !instanceIds.Add(Required(child, "id", 256)))
                    throw Invalid("Invalid or duplicate DWFx object instance.");
                string label = Required(child, "object", 1024);
                if (!objectIds.Contains(label))
                    throw Invalid("DWFx instance references an unknown object.");
                // The nodes list is split on spaces, commas, tabs and newlines, so '3, 7 9' gives
                // nodes 3, 7 and 9, each of which must be a positive integer; trimming first stops
                // surrounding whitespace from producing an empty entry.
                string text = Required(child, "nodes", 65536).Trim();
                string[] values = Regex.Split(text, "[ ,\\t\\r\\n]+");
                foreach (string value in values)
                {
                    int node = Number(value, false);
                    if (owners.ContainsKey(node))
                        throw Invalid("Ambiguous duplicate DWFx object-node ownership.");
                    // The GUID is read again for every node of the instance, with the same result
                    // each time.
                    owners.Add(node, new ObjectOwner {
                        Label = label, Guid = ReadOwnerGuid(child, label)
                    });
                    if (owners.Count > MaximumGlyphs)
                        throw Invalid("Too many DWFx object nodes.");
                }
            }
            return owners;
        }

        // Each text reference belongs to the object node that was current when
        // it was emitted. Disagreeing identity is rejected.
        private static Dictionary<string, RevitDwfxGlyphOwner> ReadTextOwners(
            XmlDocument extension, Dictionary<int, ObjectOwner> owners)
        {
            Dictionary<string, RevitDwfxGlyphOwner> result =
                new Dictionary<string, RevitDwfxGlyphOwner>(StringComparer.Ordinal);
            // Holds the node set by the latest RenditionSync, where 0 means no owner; it stays in
            // effect for every later Text until another RenditionSync changes it.
            int current = 0;
            foreach (XmlElement child in Children(extension.DocumentElement))
            {
                if (child.Name == "RenditionSync")
                {
                    // One RenditionSync may carry at most one Object_Node; children with other
                    // names are ignored.
                    bool seen = false;
                    foreach (XmlElement state in Children(child))
                    {
                        if (state.Name != "Object_Node") continue;
                        if (seen) throw Invalid("Duplicate object-node state in one DWFx rendition.");
                        seen = true;
                        // Zero is allowed here and clears the current owner; a nonzero number must
                        // exist in the object map, and an optional Name attribute must equal that
                        // instance's object label.
                        current = Number(Required(state, "Number", 10), true);
                        if (current != 0)
                        {
                            ObjectOwner owner;
                            if (!owners.TryGetValue(current, out owner))
                                throw Invalid("DWFx object node has no object-definition instance.");
                            if (state.HasAttribute("Name")
                                && state.GetAttribute("Name") != owner.Label)
                                throw Invalid("DWFx object-node identities conflict.");
                        }
                    }
                }
                else if (child.Name == "Text")
                {
                    string name = Required(child, "refName", 256);
                    // A refName seen twice on the page, or a count reaching MaximumGlyphs, throws.
                    if (result.ContainsKey(name) || result.Count == MaximumGlyphs)
                        throw Invalid("Duplicate or excessive DWFx text references.");
                    if (current == 0)
                    {
                        // Text with no current node is recorded with id 0, an empty label and no
                        // GUID, so ReadOwners can tell it apart from a missing record.
                        result.Add(name, new RevitDwfxGlyphOwner(name, 0, "", null));
                    }
                    else
                    {
                        string label = owners[current].Label;
                        // The element id is the label's trailing bracketed positive number, e.g.
                        // 'Text Notes [2481]' gives 2481; a label without one throws.
                        Match match = Regex.Match(label, "\\[([1-9][0-9]*)\\]$",
                            RegexOptions.CultureInvariant);
                        if (!match.Success)
                            throw Invalid("DWFx object lacks an exact Revit element identifier.");
                        result.Add(name, new RevitDwfxGlyphOwner(
                            name, Number(match.Groups[1].Value, false), label,
                            owners[current].Guid));
                    }
                }
                else if (child.Name == "Object_Node")
                {
                    // An Object_Node directly under the root, outside a RenditionSync, is
                    // rejected; other child names are ignored.
                    throw Invalid("Unsupported DWFx object-node state placement.");
                }
            }
            return result;
        }

        /// <summary>
        /// Reads Property elements under Properties whose category equals the object label, taking
        /// those named Guid and Id. If either is absent the result is null. When both are present,
        /// Id must equal the label's bracketed number and Guid must parse in the hyphenated 'D'
        /// form, or the read throws. The GUID is returned in lowercase 'D' form.
        /// </summary>
        private static string ReadOwnerGuid(XmlElement instance, string label)
        {
            string guid = null, id = null;
            foreach (XmlElement properties in Children(instance))
            {
                if (properties.Name != "Properties") continue;
                foreach (XmlElement property in Children(properties))
                {
                    if (property.Name != "Property"
                        || property.GetAttribute("category") != label)
                        continue;
                    string name = property.GetAttribute("name");
                    if (name == "Guid") { if (guid != null) throw Invalid("Duplicate exported owner GUID."); guid = property.GetAttribute("value"); }
                    if (name == "Id") { if (id != null) throw Invalid("Duplicate exported owner ID property."); id = property.GetAttribute("value"); }
                }
            }
            if (guid == null || id == null) return null;
            Match objectId = Regex.Match(
                label, "\\[([1-9][0-9]*)\\]$", RegexOptions.CultureInvariant);
            Guid parsed;
            if (!objectId.Success
                || Number(id, false) != Number(objectId.Groups[1].Value, false)
                || !Guid.TryParseExact(guid, "D", out parsed))
                throw Invalid("Exported owner GUID/ID properties do not corroborate the object.");
            return parsed.ToString("D");
        }

        private static XmlDocument ReadXml(PackagePart part)
        {
            // DTDs are prohibited and external resolution is turned off, and each part is capped
            // at 67108864 (64 × 1024 × 1024) characters.
            XmlDocument document = new XmlDocument { XmlResolver = null };
            using (Stream stream = part.GetStream(FileMode.Open, FileAccess.Read))
            using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 67108864
            }))
                document.Load(reader);
            return document;
        }

        /// <summary>
        /// Returns the part URI up to and including its last '/', e.g. '/Documents/1/Pages/1.fpage'
        /// gives '/Documents/1/Pages/'.
        /// </summary>
        private static string Folder(PackagePart part)
        {
            string uri = part.Uri.ToString();
            return uri.Substring(0, uri.LastIndexOf('/') + 1);
        }

        /// <summary>
        /// Yields only element children, skipping text, whitespace and comment nodes.
        /// </summary>
        private static IEnumerable<XmlElement> Children(XmlElement parent)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                XmlElement element = node as XmlElement;
                if (element != null) yield return element;
            }
        }

        /// <summary>
        /// Exactly one child with the name must exist; none or several throws.
        /// </summary>
        private static XmlElement SingleChild(XmlElement parent, string name)
        {
            XmlElement result = null;
            foreach (XmlElement child in Children(parent))
            {
                if (child.Name != name) continue;
                if (result != null) throw Invalid("Duplicate DWFx metadata container.");
                result = child;
            }
            if (result == null) throw Invalid("Missing DWFx metadata container.");
            return result;
        }

        /// <summary>
        /// An absent attribute reads as an empty string, so missing, blank or over-length values
        /// all throw.
        /// </summary>
        private static string Required(XmlElement element, string attribute, int maximum)
        {
            string value = element.GetAttribute(attribute);
            if (string.IsNullOrWhiteSpace(value) || value.Length > maximum)
                throw Invalid("Missing or oversized DWFx metadata field: " + attribute);
            return value;
        }

        /// <summary>
        /// Accepts digits only, with no sign or spaces; values beyond int range fail TryParse and
        /// throw. With allowZero false, '0' throws, while '007' parses to 7.
        /// </summary>
        private static int Number(string value, bool allowZero)
        {
            int result;
            if (!Regex.IsMatch(value, "^[0-9]+$", RegexOptions.CultureInvariant)
                || !int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out result)
                || result < (allowZero ? 0 : 1))
                throw Invalid("Invalid or out-of-range DWFx/Revit identifier.");
            return result;
        }

        /// <summary>
        /// Returns the exception instead of throwing it, so callers write throw Invalid(...) and
        /// the compiler sees the branch end.
        /// </summary>
        private static InvalidDataException Invalid(string message)
        {
            return new InvalidDataException(message);
        }
    }
}
