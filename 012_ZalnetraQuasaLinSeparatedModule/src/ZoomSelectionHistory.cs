using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Per document, the last non-empty selection zoomed to, by unique id, so that with nothing
    /// selected the command zooms to it again. The module host carries it across a module reload
    /// through ZentanorZoomHistoryStateAdapter, which reads History and Snapshot.LastNonEmpty.
    /// </summary>
    internal static class ZoomSelectionHistory
    {
        private static readonly Dictionary<Document, Snapshot> History = new Dictionary<Document, Snapshot>();

        private sealed class Snapshot
        {
            internal List<string> LastNonEmpty = new List<string>();
        }

        /// <summary>
        /// The selection to zoom to: the current one, which is remembered, or else the last one
        /// remembered for this document, without the elements deleted since.
        /// </summary>
        internal static ICollection<ElementId> Take(UIDocument ui)
        {
            Document document = ui.Document;
            List<ElementId> selected = ui.Selection.GetElementIds().ToList();
            if (selected.Count > 0)
            {
                History[document] = new Snapshot { LastNonEmpty = selected.Select(id => document.GetElement(id).UniqueId).ToList() };
                return selected;
            }
            Snapshot last;
            return History.TryGetValue(document, out last)
                ? last.LastNonEmpty.Select(id => document.GetElement(id)).Where(e => e != null).Select(e => e.Id).ToList()
                : new List<ElementId>();
        }
    }
}
