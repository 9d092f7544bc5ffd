/*
 * Restricts interactive Revit selection to whole Group elements and refuses every sub-element
 * reference.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Zalnetra.GroupExclusions
{
    internal sealed class GroupFilter : ISelectionFilter
    {
        // Only Group instances are allowed.
        public bool AllowElement(Element element) { return element is Group; }
        /// <summary>
        /// Returning false blocks picking faces, edges or points.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ point) { return false; }
    }
}
