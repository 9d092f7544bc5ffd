// Stand-in for Revit's geometry objects: edges, faces with their edge loops, solids, polylines,
// instances of a type's geometry, planes and sketch planes (work planes, elements kept by normal and
// origin), with real vector maths (curves: Curve.cs). An element keeps its geometry in the model file
// ("Geometry": solids of planar faces, loose curves, polylines); a solid keeps only its planar faces,
// each with its loops of curves in order. A face's mesh has the points of its loops as vertices (the
// stand-in does not split faces into triangles).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public abstract class GeometryObject
    {
        /// <summary>The stand-in's geometry has no graphics style of its own.</summary>
        public ElementId GraphicsStyleId => ElementId.InvalidElementId;
    }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public class Options : IDisposable
    {
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public View View { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public bool ComputeReferences { get; set; }
        public void Dispose() { }
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>, IDisposable
    {
        private readonly List<GeometryObject> items;
        internal GeometryElement(IEnumerable<GeometryObject> items) { this.items = items.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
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
        /// <summary>The largest loop's area less the holes' (each loop by the cross products of its points).</summary>
        public double Area
        {
            get
            {
                List<double> areas = loops.Select(l => l.SelectMany(c => c.Tessellate()).ToList()).Select(ring =>
                {
                    XYZ sum = XYZ.Zero;
                    for (int i = 0; i < ring.Count; i++) sum += ring[i].CrossProduct(ring[(i + 1) % ring.Count]);
                    return sum.GetLength() / 2;
                }).OrderByDescending(a => a).ToList();
                return areas.Count == 0 ? 0 : 2 * areas[0] - areas.Sum();
            }
        }
        public Mesh Triangulate() => new Mesh(loops.SelectMany(l => l.SelectMany(c => c.Tessellate())).Distinct(new PointComparer()).ToList());

        private sealed class PointComparer : IEqualityComparer<XYZ>
        {
            public bool Equals(XYZ a, XYZ b) => a.IsAlmostEqualTo(b);
            public int GetHashCode(XYZ p) => 0;
        }
    }

    public class Mesh : GeometryObject, IDisposable
    {
        internal Mesh(IList<XYZ> vertices) { Vertices = vertices; }
        public IList<XYZ> Vertices { get; }
        /// <summary>A planar face's corners as a fan from the first (the stand-in's faces are convex).</summary>
        public int NumTriangles => Math.Max(0, Vertices.Count - 2);
        public MeshTriangle get_Triangle(int index) => new MeshTriangle(0, (uint)index + 1, (uint)index + 2);
        public void Dispose() { }
    }

    public class MeshTriangle
    {
        private readonly uint[] indices;
        internal MeshTriangle(params uint[] indices) { this.indices = indices; }
        public uint get_Index(int index) => indices[index];
    }

    public class Point : GeometryObject
    {
        [JsonProperty("Coord")] internal XYZ coord = XYZ.Zero;
        public XYZ Coord => coord;
    }

    public class PlanarFace : Face
    {
        [JsonProperty("Normal")] private XYZ normal = XYZ.BasisZ;
        [JsonProperty("Origin")] private XYZ origin = XYZ.Zero;
        [JsonConstructor] private PlanarFace() { }
        internal PlanarFace(XYZ normal, XYZ origin) { this.normal = normal.Normalize(); this.origin = origin; }
        public XYZ FaceNormal => normal.Normalize();
        public XYZ Origin => origin;
    }

    public class FaceArray : IEnumerable
    {
        private readonly List<Face> faces;
        internal FaceArray(IEnumerable<Face> faces) { this.faces = faces.ToList(); }
        public int Size => faces.Count;
        public IEnumerator GetEnumerator() => faces.GetEnumerator();
    }

    public class Solid : GeometryObject, IDisposable
    {
        [JsonProperty("Faces")] internal List<Face> faces = new List<Face>();
        public FaceArray Faces => new FaceArray(faces);
        public void Dispose() { }

        internal IEnumerable<XYZ> Corners => faces.SelectMany(f => f.loops.SelectMany(l => l.SelectMany(c => c.Tessellate())));
        public BoundingBoxXYZ GetBoundingBox()
        {
            List<XYZ> points = Corners.ToList();
            return new BoundingBoxXYZ { Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)), Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)) };
        }
        /// <summary>The mean of the distinct corners (the centre of a box).</summary>
        public XYZ ComputeCentroid()
        {
            List<XYZ> points = new List<XYZ>();
            foreach (XYZ p in Corners) if (!points.Any(q => q.IsAlmostEqualTo(p))) points.Add(p);
            return points.Aggregate(XYZ.Zero, (sum, p) => sum + p) / points.Count;
        }
        /// <summary>The parts of a bound line inside the solid (convex, of planar faces with outward normals).</summary>
        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
        {
            XYZ start = curve.GetEndPoint(0), direction = curve.GetEndPoint(1) - start;
            double enter = 0, leave = 1;
            foreach (PlanarFace face in faces.OfType<PlanarFace>())
            {
                double along = face.FaceNormal.DotProduct(direction), outside = face.FaceNormal.DotProduct(start - face.Origin);
                if (Math.Abs(along) < 1e-12) { if (outside > 1e-9) enter = leave = 0; continue; }
                double t = -outside / along;
                if (along < 0) enter = Math.Max(enter, t); else leave = Math.Min(leave, t);
            }
            List<Curve> inside = new List<Curve>();
            if (leave - enter > 1e-9) inside.Add(Line.CreateBound(start + direction * enter, start + direction * leave));
            return new SolidCurveIntersection(inside);
        }

        /// <summary>
        /// From the planar faces (divergence theorem): each face adds a third of its origin's height
        /// along its normal times its area, holes taken off the largest loop.
        /// </summary>
        public double Volume => faces.OfType<PlanarFace>().Sum(f =>
        {
            List<double> areas = f.loops.Select(l => Math.Abs(Area(l.SelectMany(c => c.Tessellate()).ToList(), f.FaceNormal))).OrderByDescending(a => a).ToList();
            return areas.Count == 0 ? 0 : f.Origin.DotProduct(f.FaceNormal) * (2 * areas[0] - areas.Sum()) / 3;
        });

        private static double Area(IList<XYZ> ring, XYZ normal)
        {
            XYZ sum = XYZ.Zero;
            for (int i = 0; i < ring.Count; i++) sum += ring[i].CrossProduct(ring[(i + 1) % ring.Count]);
            return sum.DotProduct(normal) / 2;
        }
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
