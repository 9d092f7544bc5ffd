// Stand-in for Revit's view marks (sections, callouts and elevations, category Viewers, owned by the
// view that shows them) and ReferenceableViewUtils: a reference mark names the view it refers to.
using System;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    /// <summary>Stand-in only: a reference mark (a plain mark is an Element of category OST_Viewers).</summary>
    public class ReferenceViewer : Element
    {
        [JsonProperty("ReferencedViewId")] internal long referencedViewId = -1;
    }

    public static class ReferenceableViewUtils
    {
        public static ElementId GetReferencedViewId(Document document, ElementId referenceViewerId)
        {
            ReferenceViewer viewer = document.GetElement(referenceViewerId) as ReferenceViewer;
            if (viewer == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not a reference view mark.");
            return new ElementId(viewer.referencedViewId);
        }
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// An elevation marker (category Viewers): a point in plan with up to four elevations, index 0
    /// looking along +X from the marker, each next one turned 90° anticlockwise; rotating the marker
    /// turns its elevations.
    /// </summary>
    public class ElevationMarker : Element
    {
        [JsonProperty("Point")] internal XYZ point = XYZ.Zero;
        [JsonProperty("Scale")] internal int scale = 100;
        /// <summary>The elevation at each index (-1: none).</summary>
        [JsonProperty("ViewIds")] internal long[] viewIds = { -1, -1, -1, -1 };

        public static ElevationMarker CreateElevationMarker(Document document, ElementId viewFamilyTypeId, XYZ origin, int initialViewScale)
        {
            document.EnsureModifiable();
            if ((document.GetElement(viewFamilyTypeId) as ViewFamilyType)?.ViewFamily != ViewFamily.Elevation) throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not an elevation view family type.");
            return document.AddElement(new ElevationMarker { point = origin, scale = initialViewScale, typeId = viewFamilyTypeId.Value, category = BuiltInCategory.OST_Viewers, location = new LocationPoint { point = origin } });
        }

        /// <summary>The elevation at the index, shown in the plan: looking along the index's direction from the marker, its crop 20 ft wide.</summary>
        public ViewSection CreateElevation(Document document, ElementId viewPlanId, int index)
        {
            if (!(document.GetElement(viewPlanId) is ViewPlan plan) || plan.IsTemplate) throw new Autodesk.Revit.Exceptions.ArgumentException("viewPlanId is not a plan view.");
            if (index < 0 || index > 3 || viewIds[index] >= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The index is taken or out of range.");
            XYZ p = (location as LocationPoint)?.point ?? point;
            double angle = ((location as LocationPoint)?.rotation ?? 0) + index * Math.PI / 2;
            XYZ look = new XYZ(Math.Cos(angle), Math.Sin(angle), 0);
            ViewSection view = View.New(document, GetTypeId(), ViewFamily.Elevation, ViewType.Elevation, new ViewSection
            {
                origin = p, rightDirection = XYZ.BasisZ.CrossProduct(look * -1), upDirection = XYZ.BasisZ, viewDirection = look * -1, scale = scale,
                cropBox = new BoundingBoxXYZ { Min = new XYZ(-10, -10, -10), Max = new XYZ(10, 10, 0) }, cropBoxActive = true,
            });
            viewIds[index] = view.id;
            return view;
        }

        /// <summary>Turning the marker turns its elevations about the same axis.</summary>
        internal override void TransformBy(Transform transform)
        {
            base.TransformBy(transform);
            foreach (long viewId in viewIds)
                if (document.GetElement(new ElementId(viewId)) is View view)
                {
                    view.origin = transform.OfPoint(view.origin); view.rightDirection = transform.OfVector(view.rightDirection);
                    view.upDirection = transform.OfVector(view.upDirection); view.viewDirection = transform.OfVector(view.ViewDirection);
                }
        }
    }
}
