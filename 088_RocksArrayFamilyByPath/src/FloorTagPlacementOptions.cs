/*
 * Holds the floor-tag placement inputs: a tag type, lists of view and floor type ids, and two
 * flags. The constructor creates both lists and only their getters are public, so callers fill
 * them in place.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>Floor Layers placement model. Inputs are snapshotted before a Revit transaction.</summary>
    class FloorTagPlacementOptions
    {
        public FloorTagPlacementOptions()
        {
            ViewIds = new List<ElementId>();
            FloorTypeIds = new List<ElementId>();
        }

        public ElementId TagTypeId { get; set; }
        public List<ElementId> ViewIds { get; private set; }
        public List<ElementId> FloorTypeIds { get; private set; }
        public bool UseZalnetraTagFamily { get; set; }
        public bool SkipExistingTags { get; set; }
    }
}
