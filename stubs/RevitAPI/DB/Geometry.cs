// Stand-in for Revit's geometry objects: edges, faces with their edge loops, solids, polylines,
// instances of a type's geometry, planes and sketch planes (work planes, elements kept by normal and
// origin), with real vector maths (curves: Curve.cs). An element keeps its geometry in the model file
// ("Geometry": solids of planar faces, loose curves, polylines); a solid keeps only its planar faces,
// each with its loops of curves in order; its faces and edges are numbered for references, and a
// planar face projects points into its UV and tells what lies inside its loops. A face's mesh has the points of its loops as vertices (the
// stand-in does not split faces into triangles).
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
        /// <summary>The view whose geometry is asked for (null: the model's).</summary>
        public View View { get; set; }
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
        internal readonly GeometryElement symbol;
        internal GeometryInstance(GeometryElement symbol, Transform transform) { this.symbol = symbol; Transform = transform; }
        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() => symbol;
        /// <summary>The type's geometry placed in the model: solids of planar faces, curves and nested instances moved by the transform.</summary>
        public GeometryElement GetInstanceGeometry() => new GeometryElement(symbol.Select(g => Placed(g, Transform)));
        private static GeometryObject Placed(GeometryObject g, Transform t)
        {
            if (g is Solid solid) return new Solid { faces = solid.faces.OfType<PlanarFace>().Select(f => (Face)new PlanarFace(t.OfVector(f.FaceNormal), t.OfPoint(f.Origin)) { loops = f.loops.Select(l => l.Select(c => c.CreateTransformed(t)).ToList()).ToList() }).ToList() };
            if (g is Curve curve) return curve.CreateTransformed(t);
            if (g is GeometryInstance nested) return new GeometryInstance(nested.symbol, t.Multiply(nested.Transform));
            return g;
        }
    }

    public class Edge : GeometryObject
    {
        private readonly Curve curve;
        internal Edge(Curve curve) { this.curve = curve; }
        /// <summary>The element's edge number index, when the edge came with its element's references.</summary>
        internal Reference reference;
        public Reference Reference => reference;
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
        /// <summary>The element's face number, and the number of its first edge, when it came with its element's references (Referenced).</summary>
        internal Reference reference;
        internal int firstEdge;
        public Reference Reference => reference;
        public EdgeArrayArray EdgeLoops
        {
            get
            {
                int next = firstEdge;
                return new EdgeArrayArray(loops.Select(l => new EdgeArray(l.Select(c => new Edge(c) { reference = reference == null ? null : new Reference(reference.ElementId, next++, "LINEAR") }).ToList())));
            }
        }
        public IList<CurveLoop> GetEdgesAsCurveLoops() => loops.Select(l => new CurveLoop(l)).ToList();

        /// <summary>
        /// Gives the faces and edges of an element's solids its references: faces numbered in order
        /// from 0, edges numbered on from 0 through the faces' loops (the numbers its references name).
        /// </summary>
        internal static List<GeometryObject> Referenced(ElementId owner, List<GeometryObject> geometry)
        {
            int face = 0, edge = 0;
            foreach (Face f in geometry.OfType<Solid>().SelectMany(s => s.faces))
            {
                f.reference = new Reference(owner, face++, "SURFACE");
                f.firstEdge = edge;
                edge += f.loops.Sum(l => l.Count);
            }
            return geometry;
        }

        /// <summary>The face or edge a reference made by Referenced names (null: none).</summary>
        internal static GeometryObject Find(List<GeometryObject> geometry, Reference reference)
        {
            List<Face> faces = geometry.OfType<Solid>().SelectMany(s => s.faces).ToList();
            if (reference.kind == "SURFACE") return reference.index >= 0 && reference.index < faces.Count ? faces[reference.index] : null;
            if (reference.kind != "LINEAR") return null;
            return faces.SelectMany(f => f.EdgeLoops.Cast<EdgeArray>().SelectMany(l => l.Cast<Edge>())).FirstOrDefault(e => e.reference.index == reference.index);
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
        public void Dispose() { }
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
        /// <summary>The face's U direction: level on a wall-like face (Z × normal), else the X axis laid in the plane.</summary>
        public XYZ XVector => Math.Abs(FaceNormal.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(FaceNormal).Normalize() : FaceNormal.CrossProduct(XYZ.BasisX).CrossProduct(FaceNormal).Normalize();
        public XYZ YVector => FaceNormal.CrossProduct(XVector);

        /// <summary>The point dropped onto the face's plane: its UV, the point there and how far it was.</summary>
        public IntersectionResult Project(XYZ point)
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
    }

    public class IntersectionResult
    {
        internal IntersectionResult(UV uv, XYZ point, double distance) { UVPoint = uv; XYZPoint = point; Distance = distance; }
        public UV UVPoint { get; }
        public XYZ XYZPoint { get; }
        public double Distance { get; }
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
