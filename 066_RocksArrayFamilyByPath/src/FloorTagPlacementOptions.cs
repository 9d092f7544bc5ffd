/*
 * Holds floor tag placement settings: a tag type, the view and floor type lists, and two flags.
 * The constructor creates both lists empty, and their setters are private, so callers fill these
 * lists rather than replace them.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

#pragma warning disable CS0618

namespace Rocks.ArrayFamilyByPath
{
    internal class FloorTagPlacementOptions
    {
        public ElementId TagTypeId { get; set; }
        public List<ElementId> ViewIds { get; private set; }
        public List<ElementId> FloorTypeIds { get; private set; }
        public bool UseZalnetraTagFamily { get; set; }
        public bool SkipExistingTags { get; set; }

        public FloorTagPlacementOptions()
        {
            this.ViewIds = new List<ElementId>();
            this.FloorTypeIds = new List<ElementId>();
        }
    }
}
