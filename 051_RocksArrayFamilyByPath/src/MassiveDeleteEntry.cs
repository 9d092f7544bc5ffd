using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// One line of the window: a category of placed elements (model or not), or a cleanup set of
    /// unused definitions, with the elements it stands for in the entire model.
    /// </summary>
    internal sealed class MassiveDeleteEntry
    {
        /// <summary>
        /// Stable across models ("model:OST_Walls", "cleanup:types:OST_Walls"), so exported
        /// selections apply to another project.
        /// </summary>
        public string Key { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// The tree's parent node; empty puts the entry at the top level.
        /// </summary>
        public string Group { get; set; } = string.Empty;

        public bool IsModel { get; set; }

        public bool IsCleanup { get; set; }

        /// <summary>
        /// The category of placed elements; invalid for cleanup entries, which are chosen by key.
        /// </summary>
        public ElementId CategoryId { get; set; } = ElementId.InvalidElementId;

        public List<ElementId> ElementIds { get; } = new List<ElementId>();

        public bool Checked { get; set; }

        public string DisplayName
        {
            get { return Name + " (" + ElementIds.Count + ")"; }
        }
    }
}
