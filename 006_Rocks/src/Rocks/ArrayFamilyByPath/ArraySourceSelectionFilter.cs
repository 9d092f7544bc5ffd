/*
 * A Revit pick filter that accepts any non-null element except element types, and refuses every
 * reference, so only whole elements can be picked.
 */
namespace Rocks.ArrayFamilyByPath
{
    internal class ArraySourceSelectionFilter : Autodesk.Revit.UI.Selection.ISelectionFilter
    {
        public bool AllowElement(Autodesk.Revit.DB.Element element)
        {
            return element != null && !(element is Autodesk.Revit.DB.ElementType);
        }

        public bool AllowReference(Autodesk.Revit.DB.Reference reference, Autodesk.Revit.DB.XYZ position)
        {
            return false;
        }
    }
}
