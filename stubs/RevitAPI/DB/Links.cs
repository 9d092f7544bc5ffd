// Stand-in for Revit's links and imports: Revit and CAD link types, link instances and imports. A
// link instance keeps the linked model (none: unloaded), placed at its origin turned about Z.
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public class RevitLinkType : ElementType { }
    public class CADLinkType : ElementType { }
    public class RevitLinkInstance : Element
    {
        [JsonProperty("LinkDocument")] internal Document linkDocument;
        [JsonProperty("Origin")] internal XYZ origin = XYZ.Zero;
        [JsonProperty("Rotation")] internal double rotation;

        public Document GetLinkDocument() { linkDocument?.Reindex(); return linkDocument; }
        public Transform GetTotalTransform()
        {
            Transform t = Transform.Identity;
            t.Origin = origin;
            t.BasisX = new XYZ(System.Math.Cos(rotation), System.Math.Sin(rotation), 0);
            t.BasisY = new XYZ(-System.Math.Sin(rotation), System.Math.Cos(rotation), 0);
            return t;
        }
    }
    public class ImportInstance : Element { }
}
