// Stand-in for Revit's links and imports: Revit and CAD link types, link instances (each keeps the
// linked model, "LinkDocument", placed by moving it to "Origin") and imports.
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public class RevitLinkType : ElementType { }
    public class CADLinkType : ElementType { }
    public class RevitLinkInstance : Element
    {
        [JsonProperty("LinkDocument")] internal Document linkDocument;
        [JsonProperty("Origin")] internal XYZ origin = XYZ.Zero;
        /// <summary>Null when the link is not loaded.</summary>
        public Document GetLinkDocument() => linkDocument?.Indexed();
        public Transform GetTotalTransform() => Transform.CreateTranslation(origin);
    }
    public class ImportInstance : Element { }
}
