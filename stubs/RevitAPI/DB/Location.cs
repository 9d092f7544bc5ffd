// Stand-in for Revit's Location family and BoundingBoxXYZ: points and curves with real maths.
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public abstract class Location
    {
        internal abstract BoundingBoxXYZ Bounds();
        public virtual bool Move(XYZ translation) => false;
    }

    public class LocationPoint : Location
    {
        [JsonProperty("Point")] internal XYZ point = XYZ.Zero;
        [JsonProperty("Rotation")] internal double rotation;
        public XYZ Point { get => point; set => point = value; }
        public double Rotation => rotation;
        internal override BoundingBoxXYZ Bounds() => new BoundingBoxXYZ { Min = point, Max = point };
        public override bool Move(XYZ translation) { point += translation; return true; }
    }

    public class LocationCurve : Location
    {
        [JsonProperty("Curve")] internal Curve curve;
        public Curve Curve => curve;
        internal override BoundingBoxXYZ Bounds() => curve != null && curve.IsBound ? AnnotationGeometry.Box(curve.Tessellate()) : null;
        public override bool Move(XYZ translation) { curve = curve.CreateTransformed(Transform.CreateTranslation(translation)); return true; }
    }

    public class BoundingBoxXYZ
    {
        [JsonProperty("Min")] private XYZ min = XYZ.Zero;
        [JsonProperty("Max")] private XYZ max = XYZ.Zero;
        public XYZ Min { get => min; set => min = value; }
        public XYZ Max { get => max; set => max = value; }
        public Transform Transform { get; set; } = Transform.Identity;
    }
}
