/*
 * Keeps the most recent floor-layer and tag-placement options for the running process in two
 * static properties, and makes copies of them. The state codec reads these properties on export
 * and replaces both of them on import. Clone gives callers their own object, with their own id
 * lists, so changes made to a copy do not alter the stored options.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    internal static class ZalnetraSessionSettings
    {
        public static FloorLayersOptions LastFloorLayersOptions { get; set; }
        public static FloorTagPlacementOptions LastFloorTagPlacementOptions { get; set; }

        /// <summary>
        /// Null in, null out. Otherwise the copy is made field by field, so any property added to
        /// FloorLayersOptions must be added here too and, if it should persist, to the codec.
        /// </summary>
        public static FloorLayersOptions Clone(FloorLayersOptions options)
        {
            if (options == null)
                return null;

            return new FloorLayersOptions
            {
                ParameterSource = options.ParameterSource,
                ParameterName = options.ParameterName,
                TargetParameterGuid = options.TargetParameterGuid,
                TargetParameterIsInstance = options.TargetParameterIsInstance,
                MaterialInfoParameter1 = options.MaterialInfoParameter1,
                MaterialInfoParameter2 = options.MaterialInfoParameter2,
                Separator = options.Separator,
                IncludeThickness = options.IncludeThickness,
                ThicknessPlacement = options.ThicknessPlacement,
                DecimalPlaces = options.DecimalPlaces,
                UnitFactor = options.UnitFactor,
                UnitLabel = options.UnitLabel,
                AddTagsInViews = options.AddTagsInViews,
                UseFileUnits = options.UseFileUnits,
                LengthUnitId = options.LengthUnitId,
                IncludeUnitLabel = options.IncludeUnitLabel
            };
        }

        /// <summary>
        /// The ids are added to the new object's own lists, so adding to one copy's ViewIds leaves
        /// the other's unchanged. A null list on the source gives an empty list.
        /// </summary>
        public static FloorTagPlacementOptions Clone(FloorTagPlacementOptions options)
        {
            if (options == null)
                return null;

            FloorTagPlacementOptions copy = new FloorTagPlacementOptions
            {
                TagTypeId = options.TagTypeId,
                UseZalnetraTagFamily = options.UseZalnetraTagFamily,
                SkipExistingTags = options.SkipExistingTags
            };
            copy.ViewIds.AddRange(options.ViewIds ?? new List<ElementId>());
            copy.FloorTypeIds.AddRange(options.FloorTypeIds ?? new List<ElementId>());
            return copy;
        }
    }
}
