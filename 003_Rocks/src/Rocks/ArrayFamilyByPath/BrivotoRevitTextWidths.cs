/*
 * Maps exported glyph names to the Width Factor of the host-project annotation type that drew
 * them. Capture reads glyph owners from a DWFx package through RevitDwfxGlyphMap.ReadOwners.
 * CaptureMapped then resolves each owner's element id, label and optional GUID against the host
 * document and the loaded linked documents that ReadDocuments gathers. A width is recorded only
 * when an owner matches exactly one Dimension or TextNote and that match is in the host;
 * linked-only, ambiguous and unmatched owners are counted in the diagnostic. Type widths are
 * cached per type id, and inconsistent evidence or unusable type data throws instead of being
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    // Reads the type-level Width Factor of host dimensions and text notes
    // whose identities have first been corroborated against the private DWFx
    // object ownership.
    internal static class BrivotoRevitTextWidths
    {
        /// <summary>
        /// Overload for callers that don't need the diagnostic; it discards the summary that the
        /// three-argument form builds.
        /// </summary>
        internal static Dictionary<string, double> Capture(
            Document document, string packagePath)
        {
            string unused;
            return Capture(document, packagePath, out unused);
        }

        internal static Dictionary<string, double> Capture(
            Document document, string packagePath, out string diagnostic)
        {
            string ownershipDiagnostic;
            Dictionary<string, Zalnetra.PdfPro.RevitDwfxGlyphOwner> owners =
                Zalnetra.PdfPro.RevitDwfxGlyphMap.ReadOwners(
                    packagePath, out ownershipDiagnostic);
            Dictionary<string, double> widths = CaptureMapped(
                document, owners, out diagnostic);
            // The reader's note about unmapped pages or glyphs is put in front of the capture
            // summary, so both reach the caller in one string; when the reader reports nothing,
            // only the summary remains.
            if (ownershipDiagnostic != null)
                diagnostic = ownershipDiagnostic + " " + diagnostic;
            return widths;
        }

        /// <summary>
        /// Returns glyph name to Width Factor for glyphs whose owner resolves to exactly one host
        /// annotation. Soft problems (no owners, links that can't be walked, a failed identity
        /// check) return an empty map with the reason in diagnostic. Inconsistent ownership
        /// evidence or unusable type data throws InvalidDataException instead.
        /// </summary>
        internal static Dictionary<string, double> CaptureMapped(
            Document document,
            IDictionary<string, Zalnetra.PdfPro.RevitDwfxGlyphOwner> owners,
            out string diagnostic)
        {
            diagnostic = null;
            // Null, invalid or family documents and a null owner map are rejected outright rather
            // than producing an empty result.
            if (document == null || !document.IsValidObject
                || document.IsFamilyDocument || owners == null)
                throw new InvalidOperationException(
                    "The originating project/text ownership is unavailable.");

            Dictionary<string, double> widths =
                new Dictionary<string, double>(StringComparer.Ordinal);
            if (owners.Count == 0)
            {
                diagnostic = "Text width capture: no mapped annotation owners.";
                return widths;
            }

            List<Document> documents;
            // A failure while walking links ends the capture with an empty map: with a partial
            // document list, an element that also exists in a link would look like a single host
            // match instead of an ambiguous one.
            try { documents = ReadDocuments(document); }
            catch (Exception ex)
            {
                diagnostic = "Text width capture skipped: loaded-link identity graph "
                    + "could not be inspected (" + ex.GetType().Name + ").";
                return widths;
            }
            // Resolutions are cached per identity key, so glyphs that share an owner, such as
            // several runs of one text note, are checked against the documents only once.
            Dictionary<string, Resolution> unique =
                new Dictionary<string, Resolution>(StringComparer.Ordinal);
            // Width Factors are cached by the integer type id, so a type shared by many
            // annotations has its parameter read and validated once.
            Dictionary<int, double> typeWidths = new Dictionary<int, double>();
            int unresolved = 0;
            int linkedOnly = 0;
            int ambiguous = 0;
            foreach (KeyValuePair<string, Zalnetra.PdfPro.RevitDwfxGlyphOwner> pair in owners)
            {
                Zalnetra.PdfPro.RevitDwfxGlyphOwner owner = pair.Value;
                // The map key must equal the owner's own glyph name, the id must be positive and
                // the label must be present; any mismatch means the evidence is inconsistent, and
                // the whole capture throws.
                if (owner == null
                    || pair.Key != owner.GlyphName
                    || owner.ElementId <= 0
                    || string.IsNullOrWhiteSpace(owner.ObjectLabel))
                    throw new InvalidDataException(
                        "Invalid exported text ownership evidence.");

                // The identity key joins element id, object label and exported GUID with newlines,
                // and a null GUID concatenates as empty; for example id 123 with label 'Linear
                // Dimension Style [123]' and no GUID gives "123\nLinear Dimension Style [123]\n".
                string key = owner.ElementId.ToString(CultureInfo.InvariantCulture)
                    + "\n" + owner.ObjectLabel + "\n" + owner.ExportedGuid;
                Resolution resolution;
                if (!unique.TryGetValue(key, out resolution))
                {
                    // Any exception from an identity check throws away the widths gathered so far
                    // and returns a new empty map with the reason.
                    try { resolution = Resolve(documents, owner); }
                    catch (Exception ex)
                    {
                        diagnostic = "Text width capture skipped: an owner identity "
                            + "could not be checked across loaded documents ("
                            + ex.GetType().Name + ").";
                        return new Dictionary<string, double>(StringComparer.Ordinal);
                    }
                    unique.Add(key, resolution);
                }

                // A count above one means the same id, name and GUID matched in several loaded
                // documents, so the glyph is left out rather than guessed.
                if (resolution.Count > 1) { ambiguous++; continue; }
                // A count of one with no host means the only match was in a linked document; a
                // count of zero means nothing matched or the label had no family name.
                if (resolution.Host == null)
                {
                    if (resolution.Count == 1) linkedOnly++;
                    else unresolved++;
                    continue;
                }
                Element host = resolution.Host;
                ElementId typeId = host.GetTypeId();
                // A resolved host annotation without a type is treated as corrupt data and throws,
                // unlike unresolved identities, which are only counted.
                if (typeId == null || typeId == ElementId.InvalidElementId)
                    throw new InvalidDataException(
                        "An identified host annotation has no usable type.");
                double width;
                if (!typeWidths.TryGetValue(typeId.IntegerValue, out width))
                {
                    // Read the type-level Width Factor parameter.
                    Element type = document.GetElement(typeId);
                    // The type must be the matching kind for its host: a Dimension needs a
                    // DimensionType and a TextNote needs a TextNoteType.
                    if (type == null || !type.IsValidObject
                        || (host is Dimension && !(type is DimensionType))
                        || (host is TextNote && !(type is TextNoteType)))
                        throw new InvalidDataException(
                            "An identified host annotation type is unavailable "
                            + "or incompatible.");
                    Parameter parameter = type.get_Parameter(
                        BuiltInParameter.TEXT_WIDTH_SCALE);
                    if (parameter == null || !parameter.HasValue
                        || parameter.StorageType != StorageType.Double)
                        throw new InvalidDataException(
                            "An identified host annotation type has no exact numeric "
                            + "Width Factor.");
                    width = parameter.AsDouble();
                    // The width must be finite and positive; a stored 0.8 is kept, while 0, a
                    // negative value or NaN throws.
                    if (double.IsNaN(width) || double.IsInfinity(width) || width <= 0)
                        throw new InvalidDataException(
                            "An identified host annotation type has an invalid Width Factor.");
                    typeWidths.Add(typeId.IntegerValue, width);
                }
                // Keys come straight from the owner dictionary, so each is added once and Add
                // cannot meet a duplicate.
                widths.Add(pair.Key, width);
            }
            // The four counts are independent; for example 40 widths, 2 unresolved, 1 linked-only
            // and 0 ambiguous identities each appear in their own clause.
            diagnostic = "Text width capture: "
                + widths.Count.ToString(CultureInfo.InvariantCulture)
                + " host annotation glyphs; "
                + unresolved.ToString(CultureInfo.InvariantCulture)
                + " unresolved/unsupported identities; "
                + linkedOnly.ToString(CultureInfo.InvariantCulture)
                + " linked-only identities; "
                + ambiguous.ToString(CultureInfo.InvariantCulture)
                + " ambiguous identities left unchanged.";
            return widths;
        }

        /// <summary>
        /// Result of checking one owner identity: Count is the number of loaded documents with a
        /// matching element, and Host is set only when the host document, at index 0, matched.
        /// </summary>
        private sealed class Resolution { internal Element Host; internal int Count; }

        // Collects the host project and its loaded linked projects, compared
        // by Revit's own identity equality.
        private static List<Document> ReadDocuments(Document host)
        {
            // Breadth-first walk in which the list doubles as the queue, so documents added from
            // one document's links are scanned later for their own links.
            List<Document> documents = new List<Document> { host };
            // Counts link instances across all scanned documents together, not per document; the
            // 10001st instance throws.
            int bounded = 0;
            for (int index = 0; index < documents.Count; index++)
            {
                Document source = documents[index];
                if (!source.IsValidObject)
                    throw new InvalidOperationException(
                        "A loaded document became invalid.");
                FilteredElementCollector links =
                    new FilteredElementCollector(source)
                        .OfClass(typeof(RevitLinkInstance));
                // The collector is disposed even when a bound check throws in the middle of the
                // enumeration.
                try
                {
                    foreach (Element element in links)
                    {
                        if (++bounded > 10000)
                            throw new InvalidOperationException(
                                "The loaded-link graph exceeds capture bounds.");
                        Document linked = ((RevitLinkInstance)element).GetLinkDocument();
                        // A link with no loaded document is skipped rather than treated as an
                        // error.
                        if (linked == null) continue;
                        if (!linked.IsValidObject || linked.IsFamilyDocument)
                            throw new InvalidOperationException(
                                "A linked project cannot be inspected.");
                        bool duplicate = false;
                        // Deduplication uses Document.Equals, so a model reached through several
                        // link instances, or a link back to an already-listed document, is scanned
                        // only once and the walk ends.
                        foreach (Document known in documents)
                            if (known.Equals(linked)) { duplicate = true; break; }
                        if (!duplicate)
                        {
                            // At most 128 distinct documents, host included, are kept; a 129th
                            // throws.
                            if (documents.Count == 128)
                                throw new InvalidOperationException(
                                    "Too many distinct loaded documents.");
                            documents.Add(linked);
                        }
                    }
                }
                finally { if (links != null) links.Dispose(); }
            }
            return documents;
        }

        /// <summary>
        /// Counts the loaded documents that hold a Dimension or TextNote with the owner's element
        /// id whose instance name, type name or type family name equals the label text before its
        /// last '['. When the owner has an exported GUID, the element's UniqueId must also begin
        /// with that GUID followed by '-'.
        /// </summary>
        private static Resolution Resolve(
            List<Document> documents, Zalnetra.PdfPro.RevitDwfxGlyphOwner owner)
        {
            Resolution result = new Resolution();
            // For a label like 'Linear Dimension Style [456]' the name part is 'Linear Dimension
            // Style'; a label without '[' or with nothing before it gives an empty name, and the
            // owner resolves with a count of zero.
            int separator = owner.ObjectLabel.LastIndexOf('[');
            string familyName = separator < 0
                ? "" : owner.ObjectLabel.Substring(0, separator).TrimEnd();
            if (familyName.Length == 0) return result;

            for (int loadedIndex = 0; loadedIndex < documents.Count; loadedIndex++)
            {
                Document loaded = documents[loadedIndex];
                if (!loaded.IsValidObject)
                    throw new InvalidOperationException(
                        "A loaded document became invalid.");
                // The same integer id is looked up in each document on its own, so an unrelated
                // element in a link can carry that id; the name and GUID checks are what tell them
                // apart.
                Element element = loaded.GetElement(new ElementId(owner.ElementId));
                if (element == null || !element.IsValidObject
                    || (!(element is Dimension) && !(element is TextNote))) continue;
                ElementType type = loaded.GetElement(element.GetTypeId()) as ElementType;
                if (type == null || !type.IsValidObject
                    || (!string.Equals(familyName, element.Name, StringComparison.Ordinal)
                        && !string.Equals(familyName, type.Name, StringComparison.Ordinal)
                        && !string.Equals(familyName, type.FamilyName, StringComparison.Ordinal)))
                    continue;
                // Require the exact exported Element GUID when present.
                if (owner.ExportedGuid != null
                    && (element.UniqueId == null
                        || !element.UniqueId.StartsWith(
                            owner.ExportedGuid + "-", StringComparison.OrdinalIgnoreCase)))
                    continue;
                // Every matching document adds to Count, but only index 0, the host passed to
                // ReadDocuments, sets Host.
                result.Count++;
                if (loadedIndex == 0) result.Host = element;
            }
            return result;
        }
    }
}
