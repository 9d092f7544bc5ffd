/*
 * Wraps Revit element ids and ForgeTypeId identifiers so the rest of the code converts ids to and
 * from long and reads parameter group and spec type ids in one place.
 */
using System;
using Autodesk.Revit.DB;

namespace Zalnetra.InPlaceFamilies
{
    internal static class ReFamilyApi
    {
        /// <summary>
        /// Uses the 64-bit ElementId.Value; Id below builds an ElementId from the same number.
        /// </summary>
        internal static long Number(this ElementId id) { return id.Value; }
        internal static ElementId Id(long value) { return new ElementId(value); }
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
}
