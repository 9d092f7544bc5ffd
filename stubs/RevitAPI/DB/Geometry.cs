// Stand-in for Revit's geometry objects: edges, faces with their edge loops, solids, polylines,
// instances of a type's geometry, planes and sketch planes (work planes, elements kept by normal and
// origin), with real vector maths (curves: Curve.cs). An element keeps its geometry in the model file
// ("Geometry": solids of planar faces, loose curves, polylines); a solid keeps only its planar faces,
// each with its loops of curves in order (a model file may give a box solid as "Box": [min, max]). A face's mesh has the points of its loops as vertices (the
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
        /// <summary>The type's geometry placed by the transform (solids, curves and nested instances).</summary>
        public GeometryElement GetInstanceGeometry() => new GeometryElement(symbol.Select(g => Solid.Transformed(g, Transform)));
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
        /// <summary>A box given in a model file ("Box": [min, max]) becomes its six faces when read.</summary>
        [JsonProperty("Box")] private XYZ[] box;
        public FaceArray Faces => new FaceArray(faces);

        [System.Runtime.Serialization.OnDeserialized]
        private void OnRead(System.Runtime.Serialization.StreamingContext context)
        {
            if (box != null) faces = CreateBox(box[0], box[1]).faces;
            box = null;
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

        /// <summary>The corners of the box around the solid's faces.</summary>
        internal XYZ[] Box()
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

        /// <summary>A box solid: six planar faces, each a loop of four lines.</summary>
        internal static Solid CreateBox(XYZ min, XYZ max)
        {
            Solid box = new Solid();
            for (int axis = 0; axis < 3; axis++)
                foreach (int side in new[] { 0, 1 })
                {
                    XYZ normal = Axis(axis) * (side == 0 ? -1 : 1);
                    XYZ[] ring = Enumerable.Range(0, 4).Select(k => Corner(min, max, axis, side, k)).ToArray();
                    PlanarFace face = new PlanarFace(normal, ring[0]);
                    face.loops.Add(Enumerable.Range(0, 4).Select(k => (Curve)Line.CreateBound(ring[k], ring[(k + 1) % 4])).ToList());
                    box.faces.Add(face);
                }
            return box;
        }

        private static XYZ Axis(int axis) => axis == 0 ? XYZ.BasisX : axis == 1 ? XYZ.BasisY : XYZ.BasisZ;

        /// <summary>Corner k, in order round the face, of the box's face across the axis on its min (0) or max (1) side.</summary>
        private static XYZ Corner(XYZ min, XYZ max, int axis, int side, int k)
        {
            double[] lo = { min.X, min.Y, min.Z }, hi = { max.X, max.Y, max.Z }, p = new double[3];
            int u = (axis + 1) % 3, v = (axis + 2) % 3;
            p[axis] = side == 0 ? lo[axis] : hi[axis];
            p[u] = k == 1 || k == 2 ? hi[u] : lo[u];
            p[v] = k >= 2 ? hi[v] : lo[v];
            return new XYZ(p[0], p[1], p[2]);
        }

        /// <summary>A geometry object moved by a transform (other kinds than solids, curves and instances stay as they are).</summary>
        internal static GeometryObject Transformed(GeometryObject g, Transform t)
        {
            switch (g)
            {
                case Solid s:
                    Solid moved = new Solid();
                    foreach (PlanarFace f in s.faces.OfType<PlanarFace>())
                    {
                        PlanarFace face = new PlanarFace(t.OfVector(f.FaceNormal), t.OfPoint(f.Origin));
                        face.loops = f.loops.Select(l => l.Select(c => c.CreateTransformed(t)).ToList()).ToList();
                        moved.faces.Add(face);
                    }
                    return moved;
                case Curve c: return c.CreateTransformed(t);
                case GeometryInstance i: return new GeometryInstance(i.GetSymbolGeometry(), t.Multiply(i.Transform));
                default: return g;
            }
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
