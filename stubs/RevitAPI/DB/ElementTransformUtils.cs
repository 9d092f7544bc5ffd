// Stand-in for Revit's ElementTransformUtils: moving, rotating and copying elements changes their
// stored geometry; a copy is a new element with the same data (see ModelFile.Clone).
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
                if (e.ownerViewId >= 0) e.ownerViewId = destinationView.id;
                e.TransformBy(additionalTransform ?? Transform.Identity);
            }
            return copies.Select(e => e.Id).ToList();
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
        public void Dispose() { }
    }
}
