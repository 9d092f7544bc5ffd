/*
 * Chooses the origin that coordinate checks measure from, based on the reference mode in the
 * options. Pick-point mode returns the picked point. Project-base-point mode reads the document's
 * Project Base Point. Any other mode uses the internal origin (0,0,0).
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
                // In pick-point mode with no point picked yet, this returns the origin rather than
                // null.
                return options.PickedReferencePoint ?? XYZ.Zero;
            }

            if (options.ReferenceMode == CoordinateReferenceMode.ProjectBasePoint)
            {
                return ResolveProjectBasePoint(document);
            }

            return XYZ.Zero;
        }

        /// <summary>
        /// Takes the first non-type element in the Project Base Point category and throws if there
        /// is none.
        /// </summary>
        private static XYZ ResolveProjectBasePoint(Document document)
        {
            var basePoint = new FilteredElementCollector(document)
                .OfCategory(BuiltInCategory.OST_ProjectBasePoint)
                .WhereElementIsNotElementType()
                .FirstElement();
            if (basePoint == null)
            {
                throw new InvalidOperationException("The Project Base Point could not be found in this document.");
            }

            var projectBasePoint = basePoint as BasePoint;
            if (projectBasePoint != null)
            {
                return projectBasePoint.Position;
            }

            // If the element is not a BasePoint, the position is rebuilt from its east-west,
            // north-south and elevation parameters as X, Y and Z. A missing parameter throws.
            var east = basePoint.get_Parameter(BuiltInParameter.BASEPOINT_EASTWEST_PARAM);
            var north = basePoint.get_Parameter(BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM);
            var elevation = basePoint.get_Parameter(BuiltInParameter.BASEPOINT_ELEVATION_PARAM);
            if (east == null || north == null || elevation == null)
            {
                throw new InvalidOperationException("The Project Base Point coordinates are unavailable.");
            }

            return new XYZ(east.AsDouble(), north.AsDouble(), elevation.AsDouble());
        }
    }
}
