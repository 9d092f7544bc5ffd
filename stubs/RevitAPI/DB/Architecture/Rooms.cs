// Stand-in for Revit's rooms and their boundaries: a room is a spatial element (Sketches.cs); each
// boundary segment is a curve with the element that bounds it (-1: none, a gap in the bounding).
using Newtonsoft.Json;

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement { }
}

namespace Autodesk.Revit.DB
{
    public enum SpatialElementBoundaryLocation { Finish, Center, CoreBoundary, CoreCenter }

    public class SpatialElementBoundaryOptions : System.IDisposable
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;
        public void Dispose() { }
    }

    public class BoundarySegment
    {
        [JsonProperty("ElementId")] internal long elementId = -1;
        [JsonProperty("Curve")] internal Curve curve;
        public ElementId ElementId => new ElementId(elementId);
        public ElementId LinkElementId => ElementId.InvalidElementId;
        public Curve GetCurve() => curve.Clone();
    }
}
