/*
 * Turns the options' reference mode into a point in Revit internal coordinates. PickPoint gives
 * the picked point, ProjectBasePoint gives the Project Base Point position, and any other mode
 * gives the internal origin. A missing picked point falls back to the origin. A missing base
 * point, or missing coordinate parameters on it, throws InvalidOperationException.
 */
using System;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Core
{
    internal static class ReferencePointResolver
    {
        public static XYZ Resolve(Document document, CheckOptions options)
        {
            if (options.ReferenceMode == CoordinateReferenceMode.PickPoint)
            {
                return options.PickedReferencePoint ?? XYZ.Zero;
            }

            if (options.ReferenceMode == CoordinateReferenceMode.ProjectBasePoint)
            {
                return ResolveProjectBasePoint(document);
            }

            return XYZ.Zero;
        }

        private static XYZ ResolveProjectBasePoint(Document document)
        {
            Element basePoint = new FilteredElementCollector(document)
                .OfCategory(BuiltInCategory.OST_ProjectBasePoint)
                .WhereElementIsNotElementType()
                .FirstElement();
            if (basePoint == null)
            {
                throw new InvalidOperationException("The Project Base Point could not be found in this document.");
            }

            Parameter eastWest = basePoint.get_Parameter(BuiltInParameter.BASEPOINT_EASTWEST_PARAM);
            Parameter northSouth = basePoint.get_Parameter(BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM);
            Parameter elevation = basePoint.get_Parameter(BuiltInParameter.BASEPOINT_ELEVATION_PARAM);
            // The three parameters are only checked for presence; the returned value comes from
            // BasePoint.Position, not from the parameter values.
            if (eastWest == null || northSouth == null || elevation == null)
            {
                throw new InvalidOperationException("The Project Base Point coordinates are unavailable.");
            }

            // The position is in Revit internal coordinates, matching the coordinates it is
            // compared with.
            return ((BasePoint)basePoint).Position;
        }
    }
}
