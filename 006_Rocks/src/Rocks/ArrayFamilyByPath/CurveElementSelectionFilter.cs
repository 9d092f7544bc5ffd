/*
 * A Revit pick filter that accepts only curve elements; a null element fails the type test, and
 * every sub-element reference is refused.
 */
namespace Rocks.ArrayFamilyByPath
{
    internal class CurveElementSelectionFilter : Autodesk.Revit.UI.Selection.ISelectionFilter
    {
        public bool AllowElement(Autodesk.Revit.DB.Element element)
        {
            return element is Autodesk.Revit.DB.CurveElement;
        }

        public bool AllowReference(Autodesk.Revit.DB.Reference reference, Autodesk.Revit.DB.XYZ position)
        {
            return false;
        }
    }
}
