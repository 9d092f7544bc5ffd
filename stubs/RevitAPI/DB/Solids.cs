// Stand-in for Revit's solid geometry: a solid is a prism, a planar polygon ("Profile") swept along a
// vector ("Extrusion"), whose planar faces (outward normals), straight edges, areas and volume are
// worked out for real; a mesh keeps its vertices. An element's "Geometry" lists them in model
// coordinates and get_Geometry hands them out in a GeometryElement.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public enum ViewDetailLevel { Coarse, Fine }

    public class Options : IDisposable
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
        public void Dispose() { }
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> objects;
        internal GeometryElement(IEnumerable<GeometryObject> objects) { this.objects = objects.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => objects.GetEnumerator();
    }

    /// <summary>A symbol's geometry placed by a transform (the stand-in's elements keep model coordinates and hand out none).</summary>
    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement symbol;
        internal GeometryInstance(GeometryElement symbol, Transform transform) { this.symbol = symbol; Transform = transform; }
        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() => symbol;
    }

    public class Solid : GeometryObject
    {
        [JsonProperty("Profile")] internal List<XYZ> profile = new List<XYZ>();
        [JsonProperty("Extrusion")] internal XYZ extrusion = XYZ.BasisZ;

        public FaceArray Faces => new FaceArray(PlanarFaces());
        public EdgeArray Edges => new EdgeArray(Enumerable.Range(0, profile.Count).SelectMany(i => new[]
        {
            Line.CreateBound(profile[i], profile[(i + 1) % profile.Count]),
            Line.CreateBound(profile[i] + extrusion, profile[(i + 1) % profile.Count] + extrusion),
            Line.CreateBound(profile[i], profile[i] + extrusion),
        }).Select(c => new Edge(c)));
        /// <summary>The profile's area times the height of the sweep across it.</summary>
        public double Volume => Math.Abs(PlanarFace.Newell(profile).DotProduct(extrusion)) / 2;

        /// <summary>The bottom (the profile), the top and one side per profile edge, each facing out.</summary>
        internal List<PlanarFace> PlanarFaces()
        {
            List<PlanarFace> faces = new List<PlanarFace>();
            if (profile.Count < 3) return faces;
            XYZ normal = PlanarFace.Newell(profile);
            double side = normal.DotProduct(extrusion) >= 0 ? 1 : -1;
            faces.Add(new PlanarFace(normal * -side, Enumerable.Reverse(profile).ToList()));
            faces.Add(new PlanarFace(normal * side, profile.Select(p => p + extrusion).ToList()));
            for (int i = 0; i < profile.Count; i++)
            {
                XYZ a = profile[i], b = profile[(i + 1) % profile.Count];
                faces.Add(new PlanarFace((b - a).CrossProduct(extrusion) * side, new List<XYZ> { a, b, b + extrusion, a + extrusion }));
            }
            return faces;
        }
        internal IEnumerable<XYZ> Points() => profile.Concat(profile.Select(p => p + extrusion));
    }

    public class Mesh : GeometryObject
    {
        [JsonProperty("Vertices")] internal List<XYZ> vertices = new List<XYZ>();
        public IList<XYZ> Vertices => vertices;
    }

    public class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> items;
        internal FaceArray(IEnumerable<Face> items) { this.items = items.ToList(); }
        public int Size => items.Count;
        public IEnumerator<Face> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class EdgeArray : IEnumerable<Edge>
    {
        private readonly List<Edge> items;
        internal EdgeArray(IEnumerable<Edge> items) { this.items = items.ToList(); }
        public IEnumerator<Edge> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
