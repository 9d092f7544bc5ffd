// Stand-in for Revit's meshes (triangles, three vertices each; a face's triangulation) and the
// visibility of geometry objects.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public enum Visibility { Visible, Invisible }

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
