// Stand-in for Revit's ElementTransformUtils: moving, rotating and copying elements changes their
// stored geometry; a copy is a new element with the same data (see ModelFile.Clone). A copy into
// another document takes the elements it refers to along (types, families, levels, materials,
// phases, hosts): one of the same kind and name there is used (the duplicate type names handler
// may refuse that for types), else it is copied too.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            Element e = document.GetElement(elementToMove);
            if (e == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
            document.EnsureModifiable();
            e.MoveBy(translation);
        }

        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle) => RotateElements(document, new[] { elementToRotate }, axis, angle);

        public static void RotateElements(Document document, ICollection<ElementId> elementsToRotate, Line axis, double angle)
        {
            List<Element> elements = Existing(document, elementsToRotate);
            Transform turn = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            foreach (Element e in elements) e.TransformBy(turn);
        }

        public static ICollection<ElementId> CopyElement(Document document, ElementId elementToCopy, XYZ translation)
        {
            List<Element> copies = Copies(document, Existing(document, new[] { elementToCopy }));
            foreach (Element e in copies) e.MoveBy(translation);
            return copies.Select(e => e.Id).ToList();
        }

        /// <summary>Copies view-specific elements into another view of the same document.</summary>
        public static ICollection<ElementId> CopyElements(View sourceView, ICollection<ElementId> elementsToCopy, View destinationView, Transform additionalTransform, CopyPasteOptions options)
        {
            if (sourceView.Document != destinationView.Document) throw new Autodesk.Revit.Exceptions.ArgumentException("The views are in different documents.");
            List<Element> copies = Copies(destinationView.Document, Existing(sourceView.Document, elementsToCopy));
            foreach (Element e in copies)
            {
                // Here elements that are not view-specific are copied as well and keep no owner
                // view, and those owned by another view are moved to the destination view; Revit's
                // view-to-view copy takes only elements owned by the source view and throws for
                // any others.
                if (e.ownerViewId >= 0) e.ownerViewId = destinationView.id;
                e.TransformBy(additionalTransform ?? Transform.Identity);
            }
            return copies.Select(e => e.Id).ToList();
        }

        /// <summary>Copies elements of one document into another (or the same), moved by the transform; returns every element made.</summary>
        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy, Document destinationDocument, Transform transform, CopyPasteOptions options)
        {
            List<Element> sources = elementsToCopy.Select(sourceDocument.GetElement).ToList();
            if (sources.Any(e => e == null)) throw new Autodesk.Revit.Exceptions.ArgumentException("An element is not in the source document.");
            destinationDocument.EnsureModifiable();
            if (sourceDocument == destinationDocument)
            {
                List<Element> same = Copies(destinationDocument, sources);
                foreach (Element e in same) e.TransformBy(transform);
                return same.Select(e => e.Id).ToList();
            }
            Dictionary<long, long> map = new Dictionary<long, long>();
            List<Element> made = new List<Element>();
            Func<long, long> refer = null;
            refer = id =>
            {
                long mapped;
                if (id <= 0) return id;
                if (map.TryGetValue(id, out mapped)) return mapped;
                Element source = sourceDocument.GetElement(new ElementId(id));
                if (source == null) return -1;
                Element same = source.NameScope == null ? null : destinationDocument.elements.FirstOrDefault(e => e.NameScope == source.NameScope && e.name == source.name);
                // This stub calls the handler once for each incoming type whose name is already
                // taken, passing just that one destination type id; Revit calls it once per copy
                // with all such types together.
                if (same != null && (!(same is ElementType) || options?.handler == null
                    || options.handler.OnDuplicateTypeNamesFound(new DuplicateTypeNamesHandlerArgs(destinationDocument, same.Id)) == DuplicateTypeAction.UseDestinationTypes))
                    return map[id] = same.id;
                if (same != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The duplicate type names handler aborted the copy.");
                Element copy = Copies(destinationDocument, new[] { source })[0];
                map[id] = copy.id;
                made.Add(copy);
                copy.Remap(refer);
                return copy.id;
            };
            // The elements asked for are always copied; what they refer to may be found there.
            List<Element> roots = Copies(destinationDocument, sources);
            for (int i = 0; i < roots.Count; i++) map[sources[i].id] = roots[i].id;
            made.AddRange(roots);
            foreach (Element e in roots) e.Remap(refer);
            foreach (Element e in made) e.TransformBy(transform);
            return made.Select(e => e.Id).ToList();
        }

        private static List<Element> Existing(Document document, IEnumerable<ElementId> ids)
        {
            List<Element> elements = ids.Select(document.GetElement).ToList();
            if (elements.Any(e => e == null)) throw new Autodesk.Revit.Exceptions.ArgumentException("An element is not in the document.");
            document.EnsureModifiable();
            return elements;
        }

        private static List<Element> Copies(Document target, IEnumerable<Element> elements)
        {
            List<Element> copies = new List<Element>();
            foreach (Element e in elements)
            {
                Element copy = ModelFile.Clone(e);
                copy.id = 0;
                copy.uniqueId = null;
                copies.Add(target.AddElement(copy));
            }
            return copies;
        }
    }

    public class CopyPasteOptions : System.IDisposable
    {
        internal IDuplicateTypeNamesHandler handler;
        public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) { this.handler = handler; }
        public void Dispose() { }
    }

    public enum DuplicateTypeAction { Abort, UseDestinationTypes }

    public interface IDuplicateTypeNamesHandler
    {
        DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args);
    }

    public class DuplicateTypeNamesHandlerArgs
    {
        private readonly ICollection<ElementId> typeIds;
        internal DuplicateTypeNamesHandlerArgs(Document document, params ElementId[] typeIds) { Document = document; this.typeIds = typeIds; }
        /// <summary>The document whose types have the names of the incoming ones.</summary>
        public Document Document { get; }
        public ICollection<ElementId> GetTypeIds() => typeIds;
    }
}
