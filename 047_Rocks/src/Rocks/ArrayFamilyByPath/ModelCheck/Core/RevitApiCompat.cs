using System;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Core
{
    internal static class RevitApiCompat
    {
        public static double ToMillimeters(double internalLength)
        {
            return UnitUtils.ConvertFromInternalUnits(internalLength, DisplayUnitType.DUT_MILLIMETERS);
        }

        /// <summary>
        /// A null id maps to -1, the same sentinel used for engine failure rows.
        /// </summary>
        public static long GetElementIdValue(ElementId elementId)
        {
            if (elementId == null)
            {
                return -1L;
            }

            return elementId.IntegerValue;
        }

        /// <summary>
        /// Bounded conversion back to the ElementId type supported by the referenced assembly. Callers
        /// must pass only a finite negative sentinel or a value returned by GetElementIdValue.
        /// </summary>
        public static ElementId CreateElementId(long value)
        {
            // Values outside the int range are rejected rather than truncated, since ElementId
            // here takes an int.
            if (value < int.MinValue || value > int.MaxValue)
            {
                throw new ArgumentOutOfRangeException("value");
            }

            return new ElementId((int)value);
        }
    }
}
