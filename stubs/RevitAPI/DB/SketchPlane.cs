// Stand-in for Revit's SketchPlane: a work plane kept in the document (a view's SketchPlane is
// where points are picked).
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public class SketchPlane : Element
    {
        [JsonProperty("Normal")] internal XYZ normal = XYZ.BasisZ;
        [JsonProperty("Origin")] internal XYZ origin = XYZ.Zero;

        public static SketchPlane Create(Document document, Plane plane)
        {
            document.EnsureModifiable();
            return document.AddElement(new SketchPlane { name = "Work Plane", normal = plane.Normal, origin = plane.Origin });
        }
    }
}
