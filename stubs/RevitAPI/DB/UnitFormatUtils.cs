// Stand-in for Revit's UnitFormatUtils: values are written and read in the project's display unit
// for their spec (Units), rounded to its accuracy, as plain numbers without a unit symbol.
using System;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public static class UnitFormatUtils
    {
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing)
            => FormatIn(value, units.GetFormatOptions(specTypeId).GetUnitTypeId().TypeId);

        public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, out double value)
        {
            value = 0;
            string unit = UnitTable.DefaultUnit(specTypeId?.TypeId);
            double shown;
            if (unit == null || !double.TryParse((stringToParse ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out shown)) return false;
            value = UnitUtils.ConvertToInternalUnits(shown, new ForgeTypeId(unit));
            return true;
        }

        internal static string FormatIn(double internalValue, string unitTypeId)
        {
            double accuracy = new FormatOptions(new ForgeTypeId(unitTypeId)).Accuracy;
            double shown = Math.Round(UnitUtils.ConvertFromInternalUnits(internalValue, new ForgeTypeId(unitTypeId)) / accuracy) * accuracy;
            return shown.ToString(accuracy >= 1 ? "0" : "0.##", CultureInfo.InvariantCulture);
        }
    }
}
