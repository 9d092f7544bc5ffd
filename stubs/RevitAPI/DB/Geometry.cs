// Stand-in for Revit's geometry objects: edges, faces with their edge loops, solids, polylines,
// meshes, instances of a type's geometry, planes and sketch planes (work planes, elements kept by
// normal and origin), with real vector maths (curves: Curve.cs). An element keeps its geometry in the
// model file ("Geometry": solids of planar faces, loose curves, polylines, meshes); a solid keeps only
// its planar faces, each with its loops of curves in order. A mesh keeps three vertices a triangle; a
// face's mesh is a fan of triangles over its outer loop. With references computed, an element's faces
// are referenced by number across its solids ("uid:N:SURFACE") and its curves' ends by curve
// ("uid:N:END", N = 2 x curve + end); a face's edges by their number among the element's edges
// ("uid:N:LINEAR"). A planar face projects points into its UV and tells what lies inside its loops. A
// solid's centroid, area and box come from its faces; an instance's geometry is its type's moved by its
// transform.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public abstract class GeometryObject
    {
        /// <summary>The graphics style (a subcategory) drawing it, and whether it shows; unset: none, visible.</summary>
        [JsonProperty("GraphicsStyleId")] internal long? graphicsStyleId;
        [JsonProperty("Visibility")] internal Visibility? visibility;
        public ElementId GraphicsStyleId => new ElementId(graphicsStyleId ?? -1);
        public Visibility Visibility => visibility ?? Visibility.Visible;
    }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public class Options : IDisposable
    {
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public bool IncludeNonVisibleObjects { get; set; }
        public View View { get; set; }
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
        private readonly long symbolId;
        internal GeometryInstance(GeometryElement symbol, Transform transform, long symbolId = -1) { this.symbol = symbol; Transform = transform; this.symbolId = symbolId; }
        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() => symbol;
        public SymbolGeometryId GetSymbolGeometryId() => new SymbolGeometryId(new ElementId(symbolId));
        /// <summary>The type's geometry placed in the model: solids, curves and nested instances moved by the transform.</summary>
        public GeometryElement GetInstanceGeometry() => new GeometryElement(symbol.Select(o => Place(o, Transform)));
        internal static GeometryObject Place(GeometryObject o, Transform t)
        {
            switch (o)
            {
                case Solid s: return SolidUtils.CreateTransformed(s, t);
                case Curve c: return c.CreateTransformed(t);
                case GeometryInstance i: return new GeometryInstance(i.symbol, t.Multiply(i.Transform), i.symbolId);
                case PolyLine p: return new PolyLine { points = p.points.Select(t.OfPoint).ToList() };
                default: return o;
            }
        }
    }

    /// <summary>Names the type whose geometry an instance shows.</summary>
    public class SymbolGeometryId
    {
        internal SymbolGeometryId(ElementId symbolId) { SymbolId = symbolId; }
        public ElementId SymbolId { get; }
    }

    public class Edge : GeometryObject
    {
        private readonly Curve curve;
        internal Edge(Curve curve) { this.curve = curve; }
        /// <summary>Set when the edge is read from a face with references computed.</summary>
        public Reference Reference { get; internal set; }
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
        [JsonProperty("MaterialId", DefaultValueHandling = DefaultValueHandling.Ignore), System.ComponentModel.DefaultValue(-1L)] internal long materialId = -1;
        public ElementId MaterialElementId => new ElementId(materialId);
        /// <summary>The same face moved by a rigid transform.</summary>
        internal abstract Face Transformed(Transform t);
        /// <summary>Set when the face is read from an element with references computed (its edges then too).</summary>
        public Reference Reference { get; internal set; }
        /// <summary>The point dropped onto the face (the stand-in projects onto planar faces only: null otherwise).</summary>
        public virtual IntersectionResult Project(XYZ point) => null;
        /// <summary>The outward normal at a point of the face (planar faces: their normal).</summary>
        public XYZ ComputeNormal(UV point)
            => this is PlanarFace planar ? planar.FaceNormal : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The stand-in computes normals of planar faces only.");
        /// <summary>The element's edges (Solid.Edges across its solids) when references are computed; an edge's number is its place there.</summary>
        internal List<Edge> elementEdges;
        public EdgeArrayArray EdgeLoops => new EdgeArrayArray(loops.Select(l => new EdgeArray(l.Select(c => new Edge(c) { Reference = EdgeReference(c) }).ToList())));
        private Reference EdgeReference(Curve c)
        {
            int number = elementEdges == null ? -1 : elementEdges.FindIndex(e => e.AsCurve() == c || c.IsBound && e.AsCurve().IsBound && e.AsCurve().GetEndPoint(0).IsAlmostEqualTo(c.GetEndPoint(1)) && e.AsCurve().GetEndPoint(1).IsAlmostEqualTo(c.GetEndPoint(0)));
            return number < 0 ? null : new Reference(Reference.ElementId, number, "LINEAR");
        }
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
        /// <summary>A fan of triangles over its outer (largest) loop.</summary>
        public Mesh Triangulate()
        {
            List<XYZ> ring = loops.Select(l => l.SelectMany(c => c.Tessellate()).Aggregate(new List<XYZ>(), (r, q) => { if (r.Count == 0 || !r[r.Count - 1].IsAlmostEqualTo(q)) r.Add(q); return r; }))
                .OrderByDescending(r => Enumerable.Range(0, r.Count).Aggregate(XYZ.Zero, (sum, i) => sum + r[i].CrossProduct(r[(i + 1) % r.Count])).GetLength()).FirstOrDefault() ?? new List<XYZ>();
            if (ring.Count > 1 && ring[0].IsAlmostEqualTo(ring[ring.Count - 1])) ring.RemoveAt(ring.Count - 1);
            Mesh mesh = new Mesh();
            for (int i = 1; i + 1 < ring.Count; i++) mesh.vertices.AddRange(new[] { ring[0], ring[i], ring[i + 1] });
            return mesh;
        }
    }

    public enum Visibility { Visible, Invisible }

    /// <summary>Triangles, three vertices each (the model file's "Vertices" in that order).</summary>
    public class Mesh : GeometryObject, IDisposable
    {
        [JsonProperty("Vertices")] internal List<XYZ> vertices = new List<XYZ>();
        [JsonProperty("MaterialId")] internal long materialId = -1;
        public ElementId MaterialElementId => new ElementId(materialId);
        /// <summary>Each vertex once.</summary>
        public IList<XYZ> Vertices => vertices.Distinct(new PointComparer()).ToList();
        public int NumTriangles => vertices.Count / 3;
        public MeshTriangle get_Triangle(int index)
        {
            List<XYZ> corners = vertices.Skip(index * 3).Take(3).ToList();
            IList<XYZ> distinct = Vertices;
            return new MeshTriangle(corners) { indices = corners.Select(c => (uint)Enumerable.Range(0, distinct.Count).First(i => distinct[i].IsAlmostEqualTo(c))).ToArray() };
        }
        public void Dispose() { }

        private sealed class PointComparer : IEqualityComparer<XYZ>
        {
            public bool Equals(XYZ a, XYZ b) => a.IsAlmostEqualTo(b);
            public int GetHashCode(XYZ p) => 0;
        }
    }

    public class MeshTriangle
    {
        private readonly List<XYZ> vertices;
        internal MeshTriangle(List<XYZ> vertices) { this.vertices = vertices; }
        public XYZ get_Vertex(int index) => vertices[index];
        /// <summary>The corner's place in the mesh's Vertices.</summary>
        internal uint[] indices;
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
        public IList<CurveLoop> GetEdgesAsCurveLoops() => loops.Select(l => new CurveLoop(l)).ToList();
        /// <summary>The face's U direction: level on a wall-like face (Z × normal), else the X axis laid in the plane.</summary>
        public XYZ XVector => Math.Abs(FaceNormal.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(FaceNormal).Normalize() : FaceNormal.CrossProduct(XYZ.BasisX).CrossProduct(FaceNormal).Normalize();
        public XYZ YVector => FaceNormal.CrossProduct(XVector);

        /// <summary>The point dropped onto the face's plane: its UV, the point there and how far it was.</summary>
        public override IntersectionResult Project(XYZ point)
        {
            XYZ offset = point - origin;
            double distance = offset.DotProduct(FaceNormal);
            return new IntersectionResult(new UV(offset.DotProduct(XVector), offset.DotProduct(YVector)), point - FaceNormal * distance, Math.Abs(distance));
        }

        /// <summary>Inside by the loops' parity (a point in the outer loop and in no hole); on a loop counts as inside.</summary>
        public bool IsInside(UV point)
        {
            bool inside = false;
            foreach (List<Curve> loop in loops)
            {
                List<UV> ring = loop.SelectMany(c => c.Tessellate()).Select(p => new UV((p - origin).DotProduct(XVector), (p - origin).DotProduct(YVector))).ToList();
                for (int i = 0; i < ring.Count; i++)
                {
                    UV a = ring[i], b = ring[(i + 1) % ring.Count];
                    double cross = (b.U - a.U) * (point.V - a.V) - (b.V - a.V) * (point.U - a.U);
                    double along = (point.U - a.U) * (b.U - a.U) + (point.V - a.V) * (b.V - a.V), length = (b.U - a.U) * (b.U - a.U) + (b.V - a.V) * (b.V - a.V);
                    if (length < 1e-18) continue;
                    if (Math.Abs(cross) <= 1e-9 * Math.Max(1, Math.Sqrt(length)) && along >= -1e-9 && along <= length + 1e-9) return true;
                    if ((a.V > point.V) != (b.V > point.V) && point.U < a.U + (point.V - a.V) * (b.U - a.U) / (b.V - a.V)) inside = !inside;
                }
            }
            return inside;
        }

        internal override Face Transformed(Transform t)
            => new PlanarFace(t.OfVector(normal), t.OfPoint(origin)) { loops = loops.Select(l => l.Select(c => c.CreateTransformed(t)).ToList()).ToList(), materialId = materialId };
    }

    public class IntersectionResult
    {
        internal IntersectionResult(UV uv, XYZ point, double distance) { UVPoint = uv; XYZPoint = point; Distance = distance; }
        public UV UVPoint { get; }
        public XYZ XYZPoint { get; }
        public double Distance { get; }
        /// <summary>A curve's raw parameter at the point (projections and intersections).</summary>
        public double Parameter { get; internal set; }
    }

    /// <summary>A face on a circular cylinder: its axis through Origin and two radius vectors.</summary>
    public class CylindricalFace : Face
    {
        [JsonProperty("Origin")] private XYZ origin = XYZ.Zero;
        [JsonProperty("Axis")] private XYZ axis = XYZ.BasisZ;
        [JsonProperty("Radius")] private XYZ[] radius = { XYZ.BasisX, XYZ.BasisY };
        public XYZ Origin => origin;
        public XYZ Axis => axis;
        public XYZ get_Radius(int index) => radius[index];
        internal override Face Transformed(Transform t)
            => new CylindricalFace { origin = t.OfPoint(origin), axis = t.OfVector(axis), radius = radius.Select(t.OfVector).ToArray(), loops = loops.Select(l => l.Select(c => c.CreateTransformed(t)).ToList()).ToList(), materialId = materialId };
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
        /// <summary>Set on a vertical prism (PlanRegions.cs): its volume, containment and Boolean operations are computed from its plan curves.</summary>
        internal PlanPrism plan;
        public FaceArray Faces => new FaceArray(faces);
        public void Dispose() { }
        public double SurfaceArea => faces.Sum(f => f.Area);
        public BoundingBoxXYZ GetBoundingBox()
        {
            List<XYZ> p = faces.SelectMany(f => f.loops).SelectMany(l => l).SelectMany(c => c.Tessellate()).ToList();
            if (p.Count == 0) return new BoundingBoxXYZ();
            return new BoundingBoxXYZ { Min = new XYZ(p.Min(q => q.X), p.Min(q => q.Y), p.Min(q => q.Z)), Max = new XYZ(p.Max(q => q.X), p.Max(q => q.Y), p.Max(q => q.Z)) };
        }
        /// <summary>
        /// By the divergence theorem on the planar faces: the integral of x over the body is half the
        /// faces' integrals of x² times the normal's x; each loop is fanned into triangles, the largest
        /// loop counted outward and the others as holes.
        /// </summary>
        public XYZ ComputeCentroid()
        {
            double volume = Volume;
            if (Math.Abs(volume) < 1e-15) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The solid has no volume.");
            double[] sum = new double[3];
            foreach (PlanarFace f in faces.OfType<PlanarFace>())
            {
                XYZ n = f.FaceNormal;
                var rings = f.loops.Select(l => l.SelectMany(c => c.Tessellate()).ToList()).Select(ring =>
                {
                    double area = 0; double[] squares = new double[3];
                    for (int i = 1; i + 1 < ring.Count; i++)
                    {
                        XYZ a = ring[0], b = ring[i], c = ring[i + 1];
                        double t = (b - a).CrossProduct(c - a).DotProduct(n) / 2;
                        area += t;
                        for (int k = 0; k < 3; k++)
                        {
                            double x = Axis(a, k), y = Axis(b, k), z = Axis(c, k);
                            squares[k] += t / 6 * (x * x + y * y + z * z + x * y + y * z + z * x);
                        }
                    }
                    return new { Area = area, Squares = squares.Select(q => q * Math.Sign(area)).ToArray() };
                }).OrderByDescending(r => Math.Abs(r.Area)).ToList();
                for (int r = 0; r < rings.Count; r++)
                    for (int k = 0; k < 3; k++) sum[k] += (r == 0 ? 1 : -1) * rings[r].Squares[k] * Axis(n, k) / 2;
            }
            return new XYZ(sum[0] / volume, sum[1] / volume, sum[2] / volume);
        }
        private static double Axis(XYZ p, int k) => k == 0 ? p.X : k == 1 ? p.Y : p.Z;
        /// <summary>The parts of a bound line inside the solid (convex, of planar faces with outward normals).</summary>
        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
        {
            if (plan != null && curve is Line vertical && vertical.IsBound && vertical.Direction.IsAlmostEqualTo(XYZ.BasisZ))
            {
                // A vertical line through a prism: inside over the prism's height where its plan holds the point.
                double low = Math.Max(vertical.GetEndPoint(0).Z, plan.baseZ), high = Math.Min(vertical.GetEndPoint(1).Z, plan.baseZ + plan.height);
                XYZ at = vertical.Origin;
                return new SolidCurveIntersection(high - low > 1e-9 && plan.Contains(new XYZ(at.X, at.Y, plan.baseZ)) ? new List<Curve> { Line.CreateBound(new XYZ(at.X, at.Y, low), new XYZ(at.X, at.Y, high)) } : new List<Curve>());
            }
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
        /// <summary>Stand-in only: a model file may give an axis-aligned box by two corners (six faces).</summary>
        [JsonProperty("Box")] private XYZ[] Box
        {
            get => null;
            set
            {
                XYZ a = value[0], b = value[1];
                Func<XYZ, XYZ[], Face> face = (normal, c) => new PlanarFace(normal, c[0]) { loops = { Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(c[i], c[(i + 1) % 4])).ToList() } };
                faces = new List<Face>
                {
                    face(XYZ.BasisX * -1, new[] { new XYZ(a.X, a.Y, a.Z), new XYZ(a.X, a.Y, b.Z), new XYZ(a.X, b.Y, b.Z), new XYZ(a.X, b.Y, a.Z) }),
                    face(XYZ.BasisX, new[] { new XYZ(b.X, a.Y, a.Z), new XYZ(b.X, b.Y, a.Z), new XYZ(b.X, b.Y, b.Z), new XYZ(b.X, a.Y, b.Z) }),
                    face(XYZ.BasisY * -1, new[] { new XYZ(a.X, a.Y, a.Z), new XYZ(b.X, a.Y, a.Z), new XYZ(b.X, a.Y, b.Z), new XYZ(a.X, a.Y, b.Z) }),
                    face(XYZ.BasisY, new[] { new XYZ(a.X, b.Y, a.Z), new XYZ(a.X, b.Y, b.Z), new XYZ(b.X, b.Y, b.Z), new XYZ(b.X, b.Y, a.Z) }),
                    face(XYZ.BasisZ * -1, new[] { new XYZ(a.X, a.Y, a.Z), new XYZ(a.X, b.Y, a.Z), new XYZ(b.X, b.Y, a.Z), new XYZ(b.X, a.Y, a.Z) }),
                    face(XYZ.BasisZ, new[] { new XYZ(a.X, a.Y, b.Z), new XYZ(b.X, a.Y, b.Z), new XYZ(b.X, b.Y, b.Z), new XYZ(a.X, b.Y, b.Z) }),
                };
            }
        }

        /// <summary>
        /// From the planar faces (divergence theorem): each face adds a third of its origin's height
        /// along its normal times its area, holes taken off the largest loop.
        /// </summary>
        public double Volume => plan != null ? plan.Volume : faces.OfType<PlanarFace>().Sum(f =>
        {
            List<double> areas = f.loops.Select(l => Math.Abs(Area(l.SelectMany(c => c.Tessellate()).ToList(), f.FaceNormal))).OrderByDescending(a => a).ToList();
            return areas.Count == 0 ? 0 : f.Origin.DotProduct(f.FaceNormal) * (2 * areas[0] - areas.Sum()) / 3;
        });

        /// <summary>The corners of the box around the solid's faces.</summary>
        internal XYZ[] Extent()
        {
            List<XYZ> p = faces.SelectMany(f => f.loops.SelectMany(l => l.SelectMany(c => c.Tessellate()))).ToList();
            return new[] { new XYZ(p.Min(q => q.X), p.Min(q => q.Y), p.Min(q => q.Z)), new XYZ(p.Max(q => q.X), p.Max(q => q.Y), p.Max(q => q.Z)) };
        }

        /// <summary>The common part of two boxes; true when they meet (touching included).</summary>
        internal static bool Overlap(XYZ[] a, XYZ[] b, out XYZ min, out XYZ max)
        {
            min = new XYZ(Math.Max(a[0].X, b[0].X), Math.Max(a[0].Y, b[0].Y), Math.Max(a[0].Z, b[0].Z));
            max = new XYZ(Math.Min(a[1].X, b[1].X), Math.Min(a[1].Y, b[1].Y), Math.Min(a[1].Z, b[1].Z));
            const double gap = 1e-9;
            return min.X <= max.X + gap && min.Y <= max.Y + gap && min.Z <= max.Z + gap;
        }

        /// <summary>A box solid (six planar faces, as a model file's "Box").</summary>
        internal static Solid CreateBox(XYZ min, XYZ max)
        {
            Solid box = new Solid();
            box.Box = new[] { min, max };
            return box;
        }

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
