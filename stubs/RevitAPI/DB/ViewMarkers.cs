// Stand-in for Revit's view marks (sections, callouts and elevations, category Viewers, owned by the
// view that shows them) and ReferenceableViewUtils: a reference mark names the view it refers to.
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    /// <summary>Stand-in only: a reference mark (a plain mark is an Element of category OST_Viewers).</summary>
    public class ReferenceViewer : Element
    {
        [JsonProperty("ReferencedViewId")] internal long referencedViewId = -1;
    }

    public static class ReferenceableViewUtils
    {
        public static ElementId GetReferencedViewId(Document document, ElementId referenceViewerId)
        {
            ReferenceViewer viewer = document.GetElement(referenceViewerId) as ReferenceViewer;
            if (viewer == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not a reference view mark.");
            return new ElementId(viewer.referencedViewId);
        }
    }
}
