// Stand-in for Revit's element geometry: what get_Geometry returns for an element whose model file
// gives it "Geometry" (boxes as solids, meshes, curves and instances). A box solid has six planar
// faces; with references computed, the element's faces are numbered in order across its solids
// ("uid:N:SURFACE") and its curve ends by curve ("uid:N:END", N = 2 x curve + end).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public enum Visibility { Visible, Invisible }

    public class Options : IDisposable
    {
        public View View { get; set; }
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public void Dispose() { }
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> items;
        internal GeometryElement(IEnumerable<GeometryObject> items) { this.items = items.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>A family's geometry placed with a translation.</summary>
    public class GeometryInstance : GeometryObject
    {
        [JsonProperty("Origin")] internal XYZ origin = XYZ.Zero;
        [JsonProperty("Geometry")] internal List<GeometryObject> symbol = new List<GeometryObject>();
        public Transform Transform { get { Transform t = Transform.Identity; t.Origin = origin; return t; } }
        public GeometryElement GetSymbolGeometry() => new GeometryElement(symbol);
    }

    /// <summary>An axis-aligned box.</summary>
    public class Solid : GeometryObject
    {
        [JsonProperty("Min")] internal XYZ min = XYZ.Zero;
        [JsonProperty("Max")] internal XYZ max = XYZ.Zero;
        internal Element owner;
        internal int firstFace;

        public FaceArray Faces
        {
            get
            {
                XYZ a = min, b = max;
                Func<double, double, double, XYZ> p = (x, y, z) => new XYZ(x, y, z);
                List<PlanarFace> faces = new List<PlanarFace>
                {
                    Face(XYZ.BasisX * -1, p(a.X, a.Y, a.Z), p(a.X, b.Y, a.Z), p(a.X, b.Y, b.Z), p(a.X, a.Y, b.Z)),
                    Face(XYZ.BasisX, p(b.X, a.Y, a.Z), p(b.X, a.Y, b.Z), p(b.X, b.Y, b.Z), p(b.X, b.Y, a.Z)),
                    Face(XYZ.BasisY * -1, p(a.X, a.Y, a.Z), p(a.X, a.Y, b.Z), p(b.X, a.Y, b.Z), p(b.X, a.Y, a.Z)),
                    Face(XYZ.BasisY, p(a.X, b.Y, a.Z), p(b.X, b.Y, a.Z), p(b.X, b.Y, b.Z), p(a.X, b.Y, b.Z)),
                    Face(XYZ.BasisZ * -1, p(a.X, a.Y, a.Z), p(b.X, a.Y, a.Z), p(b.X, b.Y, a.Z), p(a.X, b.Y, a.Z)),
                    Face(XYZ.BasisZ, p(a.X, a.Y, b.Z), p(a.X, b.Y, b.Z), p(b.X, b.Y, b.Z), p(b.X, a.Y, b.Z)),
                };
                // A flat box (no volume) has no faces.
                if (a.X >= b.X || a.Y >= b.Y || a.Z >= b.Z) faces.Clear();
                for (int i = 0; i < faces.Count; i++)
                {
                    faces[i].graphicsStyleId = graphicsStyleId;
                    if (owner != null) faces[i].Reference = new Reference(owner.Id, firstFace + i, "SURFACE");
                }
                return new FaceArray(faces);
            }
        }

        private static PlanarFace Face(XYZ normal, params XYZ[] corners) => new PlanarFace(normal, corners[0]) { corners = corners.ToList() };
    }

    public class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> items;
        internal FaceArray(IEnumerable<Face> items) { this.items = items.ToList(); }
        public int Size => items.Count;
        public IEnumerator<Face> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>Triangles, three vertices each.</summary>
    public class Mesh : GeometryObject
    {
        [JsonProperty("Vertices")] internal List<XYZ> vertices = new List<XYZ>();
        public int NumTriangles => vertices.Count / 3;
        public MeshTriangle get_Triangle(int index) => new MeshTriangle(vertices.Skip(index * 3).Take(3).ToList());
    }

    public class MeshTriangle
    {
        private readonly List<XYZ> vertices;
        internal MeshTriangle(List<XYZ> vertices) { this.vertices = vertices; }
        public XYZ get_Vertex(int index) => vertices[index];
    }
}
