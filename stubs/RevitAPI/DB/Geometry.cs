// Stand-in for Revit's geometry objects: edges, planar faces, planes and sketch planes (work planes,
// elements kept by normal and origin), with real vector maths (curves: Curve.cs).
using System;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public abstract class GeometryObject { }

    public class Edge : GeometryObject
    {
        private readonly Curve curve;
        internal Edge(Curve curve) { this.curve = curve; }
        public Curve AsCurve() => curve;
    }

    public abstract class Face : GeometryObject { }

    public class PlanarFace : Face
    {
        internal PlanarFace(XYZ normal, XYZ origin) { FaceNormal = normal.Normalize(); Origin = origin; }
        public XYZ FaceNormal { get; }
        public XYZ Origin { get; }
    }

    public class Plane
    {
        private Plane(XYZ normal, XYZ origin) { Normal = normal.Normalize(); Origin = origin; }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            if (normal.IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentException("The normal is zero.");
            return new Plane(normal, origin);
        }
        public XYZ Normal { get; }
        public XYZ Origin { get; }
    }

    public class SketchPlane : Element
    {
        [JsonProperty("Normal")] internal XYZ normal = XYZ.BasisZ;
        [JsonProperty("Origin")] internal XYZ origin = XYZ.Zero;
        public Plane GetPlane() => Plane.CreateByNormalAndOrigin(normal, origin);
        public static SketchPlane Create(Document document, Plane plane)
        {
            document.EnsureModifiable();
            return document.AddElement(new SketchPlane { name = "Work plane", normal = plane.Normal, origin = plane.Origin });
        }
    }
}
