// Stand-in for Revit's ElementTransformUtils: moving elements changes their stored geometry.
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
    }
}
