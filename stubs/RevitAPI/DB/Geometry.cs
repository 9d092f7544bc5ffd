// Stand-in for Revit's geometry objects: edges, faces with their edge loops, solids, polylines,
// instances of a type's geometry and planes, with real vector maths (curves: Curve.cs). An element
// keeps its geometry in the model file ("Geometry": solids of planar faces, loose curves, polylines);
// a solid keeps only its planar faces, each with its loops of curves in order; a mesh its vertices.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public abstract class GeometryObject { }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public class Options : IDisposable
    {
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public bool IncludeNonVisibleObjects { get; set; }
        public bool ComputeReferences { get; set; }
        public void Dispose() { }
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> items;
        internal GeometryElement(IEnumerable<GeometryObject> items) { this.items = items.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A type's geometry placed by an instance's transform.</summary>
    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement symbol;
        internal GeometryInstance(GeometryElement symbol, Transform transform) { this.symbol = symbol; Transform = transform; }
        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() => symbol;
    }

    public class Edge : GeometryObject
    {
        private readonly Curve curve;
        internal Edge(Curve curve) { this.curve = curve; }
        public Curve AsCurve() => curve;
        public IList<XYZ> Tessellate() => curve.Tessellate();
        /// <summary>The loops keep their curves head to tail, in the face's direction.</summary>
        public Curve AsCurveFollowingFace(Face faceForDir) => curve;
    }

    public class EdgeArray : IEnumerable
    {
        private readonly List<Edge> edges;
        internal EdgeArray(IEnumerable<Edge> edges) { this.edges = edges.ToList(); }
        public int Size => edges.Count;
        public IEnumerator GetEnumerator() => edges.GetEnumerator();
    }

    public class EdgeArrayArray : IEnumerable
    {
        private readonly List<EdgeArray> loops;
        internal EdgeArrayArray(IEnumerable<EdgeArray> loops) { this.loops = loops.ToList(); }
        public int Size => loops.Count;
        public IEnumerator GetEnumerator() => loops.GetEnumerator();
    }

    public abstract class Face : GeometryObject
    {
        [JsonProperty("Loops")] internal List<List<Curve>> loops = new List<List<Curve>>();
        public EdgeArrayArray EdgeLoops => new EdgeArrayArray(loops.Select(l => new EdgeArray(l.Select(c => new Edge(c)))));
    }

    public class PlanarFace : Face
    {
        [JsonProperty("Normal")] private XYZ normal = XYZ.BasisZ;
        [JsonProperty("Origin")] private XYZ origin = XYZ.Zero;
        [JsonConstructor] private PlanarFace() { }
        internal PlanarFace(XYZ normal, XYZ origin) { this.normal = normal.Normalize(); this.origin = origin; }
        public XYZ FaceNormal => normal.Normalize();
        public XYZ Origin => origin;
        /// <summary>The largest loop's area less the holes'.</summary>
        public double Area { get { List<double> areas = loops.Select(l => Math.Abs(Solid.Area(l.SelectMany(c => c.Tessellate()).ToList(), FaceNormal))).OrderByDescending(a => a).ToList(); return areas.Count == 0 ? 0 : 2 * areas[0] - areas.Sum(); } }
        public IList<CurveLoop> GetEdgesAsCurveLoops() => loops.Select(l => new CurveLoop(l)).ToList();
    }

    public class FaceArray : IEnumerable
    {
        private readonly List<Face> faces;
        internal FaceArray(IEnumerable<Face> faces) { this.faces = faces.ToList(); }
        public int Size => faces.Count;
        public IEnumerator GetEnumerator() => faces.GetEnumerator();
    }

    public class Solid : GeometryObject
    {
        [JsonProperty("Faces")] internal List<Face> faces = new List<Face>();
        public FaceArray Faces => new FaceArray(faces);
        /// <summary>Each edge of the faces' loops once (an edge two faces share is listed with the first).</summary>
        public EdgeArray Edges
        {
            get
            {
                List<Curve> edges = new List<Curve>();
                foreach (Curve c in faces.SelectMany(f => f.loops).SelectMany(l => l))
                    if (!edges.Any(e => c.IsBound && e.IsBound && e.GetEndPoint(0).IsAlmostEqualTo(c.GetEndPoint(1)) && e.GetEndPoint(1).IsAlmostEqualTo(c.GetEndPoint(0)))) edges.Add(c);
                return new EdgeArray(edges.Select(c => new Edge(c)));
            }
        }
        internal IEnumerable<XYZ> Points() => faces.SelectMany(f => f.loops).SelectMany(l => l).SelectMany(c => c.Tessellate());

        /// <summary>
        /// From the planar faces (divergence theorem): each face adds a third of its origin's height
        /// along its normal times its area, holes taken off the largest loop.
        /// </summary>
        public double Volume => faces.OfType<PlanarFace>().Sum(f =>
        {
            List<double> areas = f.loops.Select(l => Math.Abs(Area(l.SelectMany(c => c.Tessellate()).ToList(), f.FaceNormal))).OrderByDescending(a => a).ToList();
            return areas.Count == 0 ? 0 : f.Origin.DotProduct(f.FaceNormal) * (2 * areas[0] - areas.Sum()) / 3;
        });

        internal static double Area(IList<XYZ> ring, XYZ normal)
        {
            XYZ sum = XYZ.Zero;
            for (int i = 0; i < ring.Count; i++) sum += ring[i].CrossProduct(ring[(i + 1) % ring.Count]);
            return sum.DotProduct(normal) / 2;
        }
    }

    public class Mesh : GeometryObject
    {
        [JsonProperty("Vertices")] internal List<XYZ> vertices = new List<XYZ>();
        public IList<XYZ> Vertices => vertices;
    }

    public class PolyLine : GeometryObject
    {
        [JsonProperty("Points")] internal List<XYZ> points = new List<XYZ>();
        public IList<XYZ> GetCoordinates() => points.ToList();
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
