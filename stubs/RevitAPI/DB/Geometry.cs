// Stand-in for Revit's geometry objects: edges, planar faces and planes, with real vector maths
// (curves: Curve.cs); the geometry element types that reading an element's geometry names.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public abstract class GeometryObject { }

    public class Edge : GeometryObject
    {
        private readonly Curve curve;
        internal Edge(Curve curve) { this.curve = curve; }
        public Curve AsCurve() => curve;
    }

    public abstract class Face : GeometryObject
    {
        public virtual double Area => 0;
        /// <summary>The face as triangles (a planar face given by its origin only: one vertex).</summary>
        public virtual Mesh Triangulate() => new Mesh(new XYZ[0]);
    }

    /// <summary>What Element.get_Geometry gives: the stand-in keeps no solid geometry, so elements give none (null).</summary>
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>, IDisposable
    {
        private readonly List<GeometryObject> items = new List<GeometryObject>();
        public IEnumerator<GeometryObject> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
        public void Dispose() { }
    }

    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement symbol = new GeometryElement();
        public Transform Transform { get; } = Transform.Identity;
        public GeometryElement GetSymbolGeometry() => symbol;
    }

    public class Solid : GeometryObject
    {
        private readonly List<Face> faces = new List<Face>();
        public double Volume => 0;
        public IEnumerable<Face> Faces => faces;
    }

    public class Mesh : GeometryObject, IDisposable
    {
        internal Mesh(IList<XYZ> vertices) { Vertices = vertices; }
        public IList<XYZ> Vertices { get; }
        public void Dispose() { }
    }

    public class Point : GeometryObject
    {
        internal Point(XYZ coord) { Coord = coord; }
        public XYZ Coord { get; }
    }

    public enum ViewDetailLevel { Coarse, Medium, Fine }

    public class Options : IDisposable
    {
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public void Dispose() { }
    }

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
