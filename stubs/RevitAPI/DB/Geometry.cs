// Stand-in for Revit's geometry objects: edges, planar faces and planes, with real vector maths
// (curves: Curve.cs; solids and meshes: Solids.cs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class GeometryObject { }

    public class Edge : GeometryObject
    {
        private readonly Curve curve;
        internal Edge(Curve curve) { this.curve = curve; }
        public Curve AsCurve() => curve;
        public IList<XYZ> Tessellate() => curve.Tessellate();
    }

    public abstract class Face : GeometryObject { }

    public class PlanarFace : Face
    {
        internal PlanarFace(XYZ normal, XYZ origin) { FaceNormal = normal.Normalize(); Origin = origin; }
        /// <summary>A face bounded by one loop of corners, in order.</summary>
        internal PlanarFace(XYZ normal, List<XYZ> corners) : this(normal, corners[0]) { this.corners = corners; }
        private readonly List<XYZ> corners = new List<XYZ>();
        public XYZ FaceNormal { get; }
        public XYZ Origin { get; }
        public double Area => Newell(corners).GetLength() / 2;
        public IList<CurveLoop> GetEdgesAsCurveLoops()
            => corners.Count < 2 ? new List<CurveLoop>() : new List<CurveLoop> { new CurveLoop(corners.Select((c, i) => (Curve)Line.CreateBound(c, corners[(i + 1) % corners.Count]))) };

        /// <summary>Newell's normal of a closed polygon: twice its area, along its right-hand normal.</summary>
        internal static XYZ Newell(IList<XYZ> points)
        {
            XYZ sum = XYZ.Zero;
            for (int i = 0; i < points.Count; i++) sum += points[i].CrossProduct(points[(i + 1) % points.Count]);
            return sum;
        }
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
