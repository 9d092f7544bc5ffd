// Stand-in for Revit's rooms: a room is bounded by its "Boundary" loops where the model file gives them
// (Sketches.cs, Architecture/Rooms.cs), else it is the box between its "Min" and "Max" corners (Revit bounds
// a room by walls; the box stands for that boundary), with its name, number, area and phase as parameters;
// room tag types; the geometry calculator giving a room's solid (room tags: Document.Create.NewRoomTag).
using System;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        [JsonProperty("Min")] internal XYZ min = XYZ.Zero;
        [JsonProperty("Max")] internal XYZ max = XYZ.Zero;

        public override double Area => boundary != null ? base.Area : Math.Max(0, max.X - min.X) * Math.Max(0, max.Y - min.Y);
        public bool IsPointInRoom(XYZ point)
            => point.X >= min.X && point.X <= max.X && point.Y >= min.Y && point.Y <= max.Y && point.Z >= min.Z && point.Z <= max.Z;
        public override BoundingBoxXYZ get_BoundingBox(View view) => boundary != null ? base.get_BoundingBox(view) : new BoundingBoxXYZ { Min = min, Max = max };
        internal override void MoveBy(XYZ delta) { base.MoveBy(delta); min += delta; max += delta; }
    }

    public class RoomTagType : FamilySymbol { }
}

namespace Autodesk.Revit.DB
{
    public enum SpatialElementBoundaryLocation { Finish, Center, CoreBoundary, CoreCenter }

    public class SpatialElementBoundaryOptions : IDisposable
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;
        public bool StoreFreeBoundaryFaces { get; set; }
        public void Dispose() { }
    }

    public class SpatialElementGeometryCalculator : IDisposable
    {
        public SpatialElementGeometryCalculator(Document document, SpatialElementBoundaryOptions options) { }
        public SpatialElementGeometryResults CalculateSpatialElementGeometry(SpatialElement spatialElement)
        {
            Autodesk.Revit.DB.Architecture.Room room = spatialElement as Autodesk.Revit.DB.Architecture.Room;
            if (room == null || room.Area <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The spatial element is not enclosed.");
            return new SpatialElementGeometryResults(SolidUtils.Box(room.min, room.max));
        }
        public void Dispose() { }
    }

    public class SpatialElementGeometryResults : IDisposable
    {
        private readonly Solid solid;
        internal SpatialElementGeometryResults(Solid solid) { this.solid = solid; }
        public Solid GetGeometry() => solid;
        public void Dispose() { }
    }

    public class LinkElementId
    {
        public LinkElementId(ElementId hostElementId) { HostElementId = hostElementId; }
        public ElementId HostElementId { get; }
    }
}
