// Stand-in for Revit's geometry objects: curves (bound lines), edges, planar faces and planes,
// with real vector maths.
using System;

namespace Autodesk.Revit.DB
{
    public abstract class GeometryObject { }

    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
    }

    public class Line : Curve
    {
        private readonly XYZ start, end;
        private Line(XYZ start, XYZ end) { this.start = start; this.end = end; }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1.IsAlmostEqualTo(endpoint2)) throw new Autodesk.Revit.Exceptions.ArgumentException("The points are too close.");
            return new Line(endpoint1, endpoint2);
        }
        public XYZ Origin => start;
        public XYZ Direction => (end - start).Normalize();
        public override XYZ GetEndPoint(int index) => index == 0 ? start : index == 1 ? end : throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index");
    }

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
}
