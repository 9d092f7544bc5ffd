// Stand-in for Revit's room boundaries (rooms: Rooms.cs): each boundary segment is a curve with the
// element that bounds it (-1: none, a gap in the bounding).
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public class BoundarySegment
    {
        [JsonProperty("ElementId")] internal long elementId = -1;
        [JsonProperty("Curve")] internal Curve curve;
        public ElementId ElementId => new ElementId(elementId);
        public ElementId LinkElementId => ElementId.InvalidElementId;
        public Curve GetCurve() => curve.Clone();
    }
}
