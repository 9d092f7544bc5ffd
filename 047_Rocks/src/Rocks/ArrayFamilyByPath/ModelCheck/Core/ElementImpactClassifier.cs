using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Core
{
    /// <summary>
    /// Identifies which checked elements are model elements.
    /// Grids and true model curves are explicit exceptions because annotation heuristics must not hide them.
    /// </summary>
    internal static class ElementImpactClassifier
    {
        public static bool IsModelElement(Element element)
        {
            // A null element counts as a model element, which gives it Warning severity in
            // results.
            if (element == null)
            {
                return true;
            }

            if (element is Autodesk.Revit.DB.Grid || element is Autodesk.Revit.DB.ModelCurve)
            {
                return true;
            }

            // Detail curves are decided before the category test so their category type cannot
            // mark them as model elements.
            if (element is Autodesk.Revit.DB.DetailCurve)
            {
                return false;
            }

            try
            {
                return element.Category != null && element.Category.CategoryType == CategoryType.Model;
            }
            catch
            {
                return false;
            }
        }
    }
}
