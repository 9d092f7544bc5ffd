/*
 * Thin helpers over the Revit API: element ids convert to and from long, and the identity,
 * geometry and materials groups and the text, material and volume specs are exposed as ForgeTypeId
 * values or their TypeId strings; a category option pairs a numeric id with a display name.
 */
using System;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Zalnetra.InPlaceFamilies
{
    internal static class ReFamilyApi
    {
        internal static long Number(this ElementId id) { return id.IntegerValue; }
        /// <summary>
        /// The checked cast throws OverflowException for a value outside the 32-bit int range
        /// instead of wrapping to a different id.
        /// </summary>
        internal static ElementId Id(long value) { return new ElementId(checked((int)value)); }
        internal static ForgeTypeId IdentityGroup { get { return GroupTypeId.IdentityData; } }
        internal static ForgeTypeId GeometryGroup { get { return GroupTypeId.Geometry; } }
        internal static ForgeTypeId MaterialsGroup { get { return GroupTypeId.Materials; } }
        internal static ForgeTypeId TextSpec { get { return SpecTypeId.String.Text; } }
        internal static ForgeTypeId MaterialSpec { get { return SpecTypeId.Reference.Material; } }
        internal static ForgeTypeId VolumeSpec { get { return SpecTypeId.Volume; } }
        internal static string DataType(Definition definition) { return definition.GetDataType().TypeId; }
        internal static string ParameterGroup(Definition definition) { return definition.GetGroupTypeId().TypeId; }
        internal static string MaterialTypeName { get { return SpecTypeId.Reference.Material.TypeId; } }
    }

    internal sealed class ReFamilyCategoryOption
    {
        internal long Id;
        internal string Name;
        /// <summary>
        /// Returning Name lets list and combo controls show the category name directly.
        /// </summary>
        public override string ToString() { return Name; }
    }
}
