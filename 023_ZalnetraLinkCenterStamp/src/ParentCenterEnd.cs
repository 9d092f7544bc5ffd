/*
 * Restricts interactive Revit picking and holds placement data. One filter accepts only references
 * to elements inside a link whose document is loaded; the other accepts only point-placed detail
 * components drawn in a given view. PlacementTarget holds a key, a center point and outline
 * points.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Zalnetra.LinkCenterStamp
{
    internal sealed class LinkedTargetFilter : ISelectionFilter
    {
        public bool AllowElement(Element element)
        {
            RevitLinkInstance link = element as RevitLinkInstance;
            // A link whose document is not loaded returns null here, so it cannot be picked.
            return link != null && link.GetLinkDocument() != null;
        }

        public bool AllowReference(Reference reference, XYZ point)
        {
            // Only references into a linked document carry a valid LinkedElementId, so host-model
            // references are refused.
            return reference != null && !reference.LinkedElementId.Equals(ElementId.InvalidElementId);
        }
    }

    internal sealed class SourceFilter : ISelectionFilter
    {
        private readonly View view;

        internal SourceFilter(View activeView)
        {
            view = activeView;
        }

        public bool AllowElement(Element element)
        {
            FamilyInstance source = element as FamilyInstance;
            // The category check compares the category id and the detail component category as
            // strings. Requiring a LocationPoint excludes line-based components.
            return source != null &&
                source.Category != null &&
                source.Category.Id.ToString() == ((int)BuiltInCategory.OST_DetailComponents).ToString() &&
                source.OwnerViewId.Equals(view.Id) &&
                source.Location is LocationPoint;
        }

        public bool AllowReference(Reference reference, XYZ point)
        {
            // Sub-element references are always refused, so only whole elements pass.
            return false;
        }
    }

    internal sealed class PlacementTarget
    {
        internal string Key;
        internal XYZ Center;
        internal IList<XYZ> OutlinePoints;
    }
}
