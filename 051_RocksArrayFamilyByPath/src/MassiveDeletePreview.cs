using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// What a run with the same options would delete, counted before anything is deleted.
    /// </summary>
    internal sealed class MassiveDeletePreview
    {
        /// <summary>
        /// Placed elements and cleanup definitions, each once.
        /// </summary>
        public List<ElementId> ElementIds { get; } = new List<ElementId>();

        public int TotalCount
        {
            get { return ElementIds.Count; }
        }

        public int CleanupCount { get; set; }

        /// <summary>
        /// Elements Revit deletes along with the cleanup definitions, found by a rolled-back deletion.
        /// </summary>
        public int CleanupDependentCount { get; set; }

        public string CleanupReport { get; set; } = string.Empty;
    }
}
