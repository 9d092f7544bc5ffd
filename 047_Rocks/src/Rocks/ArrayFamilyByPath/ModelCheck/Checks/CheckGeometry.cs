using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Checks
{
    /// <summary>
    /// Reads the geometry the checks measure: an element's bound curve (location curve, curve
    /// element or grid line) and its control points (the curve's ends, or the location point).
    /// </summary>
    internal static class CheckGeometry
    {
        public static Curve GetCurve(Element element)
        {
            Curve curve = null;
            LocationCurve locationCurve = element.Location as LocationCurve;
            if (locationCurve != null)
                curve = locationCurve.Curve;
            else if (element is CurveElement)
                curve = ((CurveElement)element).GeometryCurve;
            else if (element is Grid)
                curve = ((Grid)element).Curve;

            // Unbound curves have no ends and no length to measure.
            return curve != null && curve.IsBound ? curve : null;
        }

        public static IList<XYZ> GetControlPoints(Element element)
        {
            var points = new List<XYZ>();
            Curve curve = GetCurve(element);
            if (curve != null)
            {
                points.Add(curve.GetEndPoint(0));
                points.Add(curve.GetEndPoint(1));
            }
            else if (element.Location is LocationPoint)
            {
                points.Add(((LocationPoint)element.Location).Point);
            }

            return points;
        }
    }
}
