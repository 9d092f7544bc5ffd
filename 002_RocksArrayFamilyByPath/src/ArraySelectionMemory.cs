using System.Collections.Generic;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// The source and path picks remembered for one document, by UniqueId, so they still resolve
    /// after the window is closed and opened again.
    /// </summary>
    internal sealed class ArraySelectionMemory
    {
        public string SourceUniqueId { get; set; }
        public List<string> PathUniqueIds { get; } = new List<string>();
    }
}
