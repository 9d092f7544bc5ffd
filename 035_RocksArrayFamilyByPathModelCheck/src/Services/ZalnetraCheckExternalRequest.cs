/*
 * Describes one action queued for the external event handler: what to do, which check run it
 * belongs to, that run's document, and the element ids to act on.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Services
{
    internal sealed class ZalnetraCheckExternalRequest
    {
        public ZalnetraCheckExternalRequest(
            ZalnetraCheckExternalAction action,
            ZalnetraCheckRun run,
            IEnumerable<ElementId> elementIds)
        {
            Action = action;
            Run = run;
            Document = run == null ? null : run.Document;
            // A null id list becomes empty and null ids are dropped. A null run leaves Document
            // null.
            ElementIds = (elementIds ?? Enumerable.Empty<ElementId>()).Where(id => id != null).ToList();
        }

        public ZalnetraCheckExternalAction Action { get; private set; }
        public ZalnetraCheckRun Run { get; private set; }
        public Document Document { get; private set; }
        public IList<ElementId> ElementIds { get; private set; }
    }
}
