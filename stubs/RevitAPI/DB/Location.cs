// Stand-in for Revit's Location family and BoundingBoxXYZ: points and curves with real maths.
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit's Location also has Rotate, which takes an axis and an angle; this stub lacks it and
    /// turns elements only through the internal TransformBy.
    /// </summary>
    public abstract class Location
    {
        internal abstract BoundingBoxXYZ Bounds();
        public virtual bool Move(XYZ translation) => false;
        /// <summary>Moves the place by a rigid transform (copies, rotations).</summary>
        internal abstract void TransformBy(Transform transform);
    }

    public class LocationPoint : Location
    {
        [JsonProperty("Point")] internal XYZ point = XYZ.Zero;
        [JsonProperty("Rotation")] internal double rotation;
        public XYZ Point { get => point; set => point = value; }
        public double Rotation => rotation;
        internal override BoundingBoxXYZ Bounds() => new BoundingBoxXYZ { Min = point, Max = point };
        public override bool Move(XYZ translation) { point += translation; return true; }
        /// <summary>The rotation follows the facing direction, +Y turned by the rotation: (-sin r, cos r, 0).</summary>
        internal override void TransformBy(Transform transform)
        {
            XYZ facing = transform.OfVector(new XYZ(-System.Math.Sin(rotation), System.Math.Cos(rotation), 0));
            point = transform.OfPoint(point);
            rotation = System.Math.Atan2(-facing.X, facing.Y);
        }
    }

    public class LocationCurve : Location
    {
        [JsonProperty("Curve")] internal Curve curve;
        public Curve Curve => curve;
        internal override BoundingBoxXYZ Bounds() => curve != null && curve.IsBound ? AnnotationGeometry.Box(curve.Tessellate()) : null;
        public override bool Move(XYZ translation) { curve = curve.CreateTransformed(Transform.CreateTranslation(translation)); return true; }
        internal override void TransformBy(Transform transform) => curve = curve.CreateTransformed(transform);
    }

    /// <summary>
    /// Revit's BoundingBoxXYZ also keeps Enabled and per-bound enabled flags; this stub keeps only
    /// Min, Max and Transform.
    /// </summary>
    public class BoundingBoxXYZ : System.IDisposable
    {
        [JsonProperty("Min")] private XYZ min = XYZ.Zero;
        [JsonProperty("Max")] private XYZ max = XYZ.Zero;
        public XYZ Min { get => min; set => min = value; }
        public XYZ Max { get => max; set => max = value; }
        public Transform Transform { get; set; } = Transform.Identity;
        public void Dispose() { }
    }
}
