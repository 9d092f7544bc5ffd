/*
 * Collects exactly two Smart Insulation runs from the active view. The current selection is used
 * when it already holds two acceptable runs; otherwise the user picks two.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>Accepts drawing or model-family runs as a complete pair.</summary>
    internal static class SmartInsulationJoinSelection
    {
        public static ICollection<ElementId> Resolve(UIDocument uiDocument)
        {
            // An invalid excluded id excludes nothing, so this filter only checks that each
            // preselected element is an acceptable run.
            RunFilter filter = new RunFilter(uiDocument.ActiveView.Id, ElementId.InvalidElementId);
            List<ElementId> preselected = uiDocument.Selection.GetElementIds().ToList();
            if (preselected.Count == 2 && preselected.All(id => filter.AllowElement(
                uiDocument.Document.GetElement(id))))
                return preselected;
            Reference first = uiDocument.Selection.PickObject(ObjectType.Element, filter,
                "Pick the first Smart Insulation run. Esc cancels.");
            // The second pick excludes the first element, so the same run cannot be chosen twice.
            Reference second = uiDocument.Selection.PickObject(ObjectType.Element,
                new RunFilter(uiDocument.ActiveView.Id, first.ElementId),
                "Pick the second Smart Insulation run. Esc cancels.");
            return new List<ElementId> { first.ElementId, second.ElementId };
        }
        private sealed class RunFilter : ISelectionFilter
        {
            private readonly ElementId viewId, excludedId;
            public RunFilter(ElementId viewId, ElementId excludedId)
            {
                this.viewId = viewId; this.excludedId = excludedId;
            }
            public bool AllowElement(Element element)
            {
                // Accepts an ungrouped filled region, detail curve or symbolic curve whose drawing
                // view, from its owner view or stored stamp, is the active view and which carries
                // at least one stored type id.
                return element != null && (element is FilledRegion || element is DetailCurve ||
                    element is SymbolicCurve) && element.Id != excludedId &&
                    SmartInsulationFamilyContext.DrawingView(element) != null &&
                    SmartInsulationFamilyContext.DrawingView(element).Id == viewId &&
                    element.GroupId == ElementId.InvalidElementId &&
                    SmartInsulationStorage.GetStoredTypeIds(element).Count > 0;
            }
            /// <summary>
            /// Every sub-element reference is refused.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ point) { return false; }
        }
    }
}
