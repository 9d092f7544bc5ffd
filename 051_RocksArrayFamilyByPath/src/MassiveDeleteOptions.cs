using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// What one run deletes: the scope, whether pinned elements count, the ticked entries' keys and
    /// the categories of the ticked placed-content entries.
    /// </summary>
    internal sealed class MassiveDeleteOptions
    {
        public MassiveDeleteScope Scope { get; set; }

        public bool IncludePinnedElements { get; set; }

        /// <summary>
        /// False until a user has chosen; the window then starts from the catalog defaults.
        /// </summary>
        public bool HasExplicitSelection { get; set; }

        public List<string> SelectionKeys { get; } = new List<string>();

        public List<ElementId> CategoryIds { get; } = new List<ElementId>();
    }
}
