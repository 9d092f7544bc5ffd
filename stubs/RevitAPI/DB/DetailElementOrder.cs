// Stand-in for Revit's DetailElementOrderUtils: the drawing order of a view's detail elements, kept
// as each element's place in the view's list ("DrawOrder", front last).
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static class DetailElementOrderUtils
    {
        /// <summary>Elements drawn in the view that belong to it (detail and annotation elements).</summary>
        public static bool IsDetailElement(Document document, View view, ElementId elementId)
            => document.GetElement(elementId) is Element e && e.ownerViewId == view.Id.Value && !(e is View);

        public static void BringToFront(Document document, View view, ElementId elementId) => Place(document, view, elementId, true);
        public static void SendToBack(Document document, View view, ElementId elementId) => Place(document, view, elementId, false);

        private static void Place(Document document, View view, ElementId elementId, bool front)
        {
            if (!IsDetailElement(document, view, elementId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not a detail element of the view.");
            document.EnsureModifiable();
            view.drawOrder.Remove(elementId.Value);
            if (front) view.drawOrder.Add(elementId.Value); else view.drawOrder.Insert(0, elementId.Value);
        }
    }
}
