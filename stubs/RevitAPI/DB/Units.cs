// Stand-in for Revit's units, both API generations: ForgeTypeId with SpecTypeId/UnitTypeId (2021+)
// and the older ParameterType/DisplayUnitType enums, with LabelUtils and UnitUtils converting for real
// between the internal units (feet, square feet, cubic feet, radians) and the display units below.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static class SpecTypeId
    {
        public static ForgeTypeId Length => new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Area => new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Volume => new ForgeTypeId("autodesk.spec.aec:volume-2.0.0");
        public static ForgeTypeId Angle => new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");
        public static ForgeTypeId Number => new ForgeTypeId("autodesk.spec.aec:number-2.0.0");
        public static class Int { public static ForgeTypeId Integer => new ForgeTypeId("autodesk.spec:spec.int64-2.0.0"); }
        public static class Boolean { public static ForgeTypeId YesNo => new ForgeTypeId("autodesk.spec:spec.bool-1.0.0"); }
        public static class String
        {
            public static ForgeTypeId Text => new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
            public static ForgeTypeId MultilineText => new ForgeTypeId("autodesk.spec.string:multilineText-1.0.0");
        }
        public static class Reference { public static ForgeTypeId Material => new ForgeTypeId("autodesk.spec.reference:material-1.0.0"); }
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId IdentityData => new ForgeTypeId("autodesk.parameter.group:identityData-1.0.0");
        public static ForgeTypeId Geometry => new ForgeTypeId("autodesk.parameter.group:geometry-1.0.0");
        public static ForgeTypeId Materials => new ForgeTypeId("autodesk.parameter.group:materials-1.0.0");
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId General => new ForgeTypeId("autodesk.unit.unit:general-1.0.1");
        public static ForgeTypeId Millimeters => new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId Centimeters => new ForgeTypeId("autodesk.unit.unit:centimeters-1.0.1");
        public static ForgeTypeId Meters => new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId Feet => new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Inches => new ForgeTypeId("autodesk.unit.unit:inches-1.0.1");
        public static ForgeTypeId SquareMeters => new ForgeTypeId("autodesk.unit.unit:squareMeters-1.0.1");
        public static ForgeTypeId SquareFeet => new ForgeTypeId("autodesk.unit.unit:squareFeet-1.0.1");
        public static ForgeTypeId CubicMeters => new ForgeTypeId("autodesk.unit.unit:cubicMeters-1.0.1");
        public static ForgeTypeId CubicFeet => new ForgeTypeId("autodesk.unit.unit:cubicFeet-1.0.1");
        public static ForgeTypeId Degrees => new ForgeTypeId("autodesk.unit.unit:degrees-1.0.1");
        public static ForgeTypeId Radians => new ForgeTypeId("autodesk.unit.unit:radians-1.0.1");
    }

    public enum ParameterType { Invalid, Text, Integer, Number, Length, Area, Volume, Angle, YesNo }

    /// <summary>
    /// Revit's DisplayUnitType has many more members than the twelve listed here.
    /// </summary>
    public enum DisplayUnitType
    {
        DUT_GENERAL = 0, DUT_METERS, DUT_CENTIMETERS, DUT_MILLIMETERS, DUT_DECIMAL_FEET, DUT_DECIMAL_INCHES,
        DUT_SQUARE_FEET, DUT_SQUARE_METERS, DUT_CUBIC_FEET, DUT_CUBIC_METERS, DUT_DECIMAL_DEGREES, DUT_RADIANS,
    }

    public static class LabelUtils
    {
        /// <summary>
        /// A unit outside the twelve entries of UnitTable throws ArgumentException in this stub,
        /// whereas Revit returns a label for any of its units.
        /// </summary>
        public static string GetLabelForUnit(ForgeTypeId unitTypeId) => UnitTable.Find(unitTypeId?.TypeId).Label;
        public static string GetLabelFor(DisplayUnitType displayUnitType) => UnitTable.Find(displayUnitType).Label;
        /// <summary>The stand-in keeps no labels of built-in parameters (their names are the model file's, per element).</summary>
        public static string GetLabelFor(BuiltInParameter builtInParameter) => throw new Autodesk.Revit.Exceptions.ArgumentException("No label is known for " + builtInParameter + ".");
    }

    public static class UnitUtils
    {
        /// <summary>
        /// Only the twelve units listed in UnitTable convert here, each by a fixed factor; any
        /// other unit throws ArgumentException in this stub, whereas Revit converts the many units
        /// it defines. For example, 2 ft to millimeters gives 2 × 304.8 = 609.6.
        /// </summary>
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * UnitTable.Find(unitTypeId?.TypeId).PerInternal;
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / UnitTable.Find(unitTypeId?.TypeId).PerInternal;
        public static double ConvertFromInternalUnits(double value, DisplayUnitType displayUnitType) => value * UnitTable.Find(displayUnitType).PerInternal;
        public static double ConvertToInternalUnits(double value, DisplayUnitType displayUnitType) => value / UnitTable.Find(displayUnitType).PerInternal;
        /// <summary>Specs measured in units (length, area, volume, angle, number).</summary>
        public static bool IsMeasurableSpec(ForgeTypeId specTypeId) => UnitTable.DefaultUnit(specTypeId?.TypeId) != null;
    }

    /// <summary>The display units known here: how many of each make one internal unit.</summary>
    internal static class UnitTable
    {
        internal sealed class Unit
        {
            internal string TypeId, Label; internal DisplayUnitType Old; internal double PerInternal;
        }

        private static readonly List<Unit> units = new List<Unit>
        {
            new Unit { TypeId = UnitTypeId.General.TypeId, Label = "General", Old = DisplayUnitType.DUT_GENERAL, PerInternal = 1 },
            new Unit { TypeId = UnitTypeId.Millimeters.TypeId, Label = "Millimeters", Old = DisplayUnitType.DUT_MILLIMETERS, PerInternal = 304.8 },
            new Unit { TypeId = UnitTypeId.Centimeters.TypeId, Label = "Centimeters", Old = DisplayUnitType.DUT_CENTIMETERS, PerInternal = 30.48 },
            new Unit { TypeId = UnitTypeId.Meters.TypeId, Label = "Meters", Old = DisplayUnitType.DUT_METERS, PerInternal = 0.3048 },
            new Unit { TypeId = UnitTypeId.Feet.TypeId, Label = "Feet", Old = DisplayUnitType.DUT_DECIMAL_FEET, PerInternal = 1 },
            new Unit { TypeId = UnitTypeId.Inches.TypeId, Label = "Inches", Old = DisplayUnitType.DUT_DECIMAL_INCHES, PerInternal = 12 },
            new Unit { TypeId = UnitTypeId.SquareMeters.TypeId, Label = "Square meters", Old = DisplayUnitType.DUT_SQUARE_METERS, PerInternal = 0.3048 * 0.3048 },
            new Unit { TypeId = UnitTypeId.SquareFeet.TypeId, Label = "Square feet", Old = DisplayUnitType.DUT_SQUARE_FEET, PerInternal = 1 },
            new Unit { TypeId = UnitTypeId.CubicMeters.TypeId, Label = "Cubic meters", Old = DisplayUnitType.DUT_CUBIC_METERS, PerInternal = 0.3048 * 0.3048 * 0.3048 },
            new Unit { TypeId = UnitTypeId.CubicFeet.TypeId, Label = "Cubic feet", Old = DisplayUnitType.DUT_CUBIC_FEET, PerInternal = 1 },
            new Unit { TypeId = UnitTypeId.Degrees.TypeId, Label = "Degrees", Old = DisplayUnitType.DUT_DECIMAL_DEGREES, PerInternal = 180 / Math.PI },
            new Unit { TypeId = UnitTypeId.Radians.TypeId, Label = "Radians", Old = DisplayUnitType.DUT_RADIANS, PerInternal = 1 },
        };

        internal static Unit Find(string typeId)
            => units.FirstOrDefault(u => u.TypeId == typeId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("\"" + typeId + "\" is not a valid unit.");
        internal static Unit Find(DisplayUnitType old)
            => units.FirstOrDefault(u => u.Old == old) ?? throw new Autodesk.Revit.Exceptions.ArgumentException(old + " is not a valid display unit.");

        /// <summary>The project's display unit for a spec (metric); null for specs that have no unit.</summary>
        internal static string DefaultUnit(string spec)
        {
            if (spec == SpecTypeId.Length.TypeId) return UnitTypeId.Millimeters.TypeId;
            if (spec == SpecTypeId.Area.TypeId) return UnitTypeId.SquareMeters.TypeId;
            if (spec == SpecTypeId.Volume.TypeId) return UnitTypeId.CubicMeters.TypeId;
            if (spec == SpecTypeId.Angle.TypeId) return UnitTypeId.Degrees.TypeId;
            if (spec == SpecTypeId.Number.TypeId) return UnitTypeId.General.TypeId;
            return null;
        }

        internal static ParameterType OldType(string spec)
        {
            if (spec == SpecTypeId.Length.TypeId) return ParameterType.Length;
            if (spec == SpecTypeId.Area.TypeId) return ParameterType.Area;
            if (spec == SpecTypeId.Volume.TypeId) return ParameterType.Volume;
            if (spec == SpecTypeId.Angle.TypeId) return ParameterType.Angle;
            if (spec == SpecTypeId.Number.TypeId) return ParameterType.Number;
            if (spec == SpecTypeId.Int.Integer.TypeId) return ParameterType.Integer;
            if (spec == SpecTypeId.Boolean.YesNo.TypeId) return ParameterType.YesNo;
            if (spec == SpecTypeId.String.Text.TypeId) return ParameterType.Text;
            return ParameterType.Invalid;
        }
    }
}
