/*
 * Thin wrappers over Revit unit and element id calls that convert internal lengths to millimetres
 * and element ids to and from 64-bit values.
 */
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Core
{
    internal static class RevitApiCompat
    {
        public static double ToMillimeters(double internalLength)
        {
            return UnitUtils.ConvertFromInternalUnits(internalLength, UnitTypeId.Millimeters);
        }

        public static long GetElementIdValue(ElementId elementId)
        {
            // A null id maps to the invalid id's value.
            return elementId == null ? ElementId.InvalidElementId.Value : elementId.Value;
        }

        public static ElementId CreateElementId(long value)
        {
            return new ElementId(value);
        }
    }
}
