/*
 * Decides whether an element enters a model check. It rejects nulls, uncategorized elements,
 * types, views, viewports and schedule instances, and keeps only model-category elements, curve
 * elements and grids. It then applies the options' detail-line and element-kind filters. Without
 * options, only the geometry test applies.
 */
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Core
{
    internal static class ElementCandidateFilter
    {
        public static bool ShouldCheck(Element element)
        {
            return ShouldCheck(element, null);
        }

        public static bool ShouldCheck(Element element, CheckOptions options)
        {
            if (element == null || element.Category == null || element is Autodesk.Revit.DB.ElementType)
            {
                return false;
            }

            // Views, viewports and schedule instances are not geometry and must stay out.
            if (element is Autodesk.Revit.DB.View || element is Autodesk.Revit.DB.Viewport || element is Autodesk.Revit.DB.ScheduleSheetInstance)
            {
                return false;
            }

            // Curve elements and grids pass even outside model categories, so detail curves reach
            // the option filters below.
            bool isGeometry = element.Category.CategoryType == CategoryType.Model
                || element is Autodesk.Revit.DB.CurveElement
                || element is Autodesk.Revit.DB.Grid;
            if (!isGeometry)
            {
                return false;
            }

            if (options == null)
            {
                return true;
            }

            if (!options.IncludeDetailLines && element is Autodesk.Revit.DB.DetailCurve)
            {
                return false;
            }

            bool isModelElement = ElementImpactClassifier.IsModelElement(element);
            if (options.ElementKind == ModelCheckElementKind.ModelOnly && !isModelElement)
            {
                return false;
            }

            // For All, every remaining element passes; NonModelOnly keeps only non-model elements.
            return options.ElementKind != ModelCheckElementKind.NonModelOnly || !isModelElement;
        }
    }
}
