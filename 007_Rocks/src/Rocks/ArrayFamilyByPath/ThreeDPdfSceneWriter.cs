/*
 * Holds mesh and scene data and writes a finished scene to disk in one pass. The mesh count goes
 * straight into the header instead of being patched later. The per-mesh layout is a name length
 * and UTF-8 name, four colour doubles, vertex and triangle counts, the vertices, then three index
 * uints per triangle. This matches ThreeDPdfSceneStreamWriter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// The lists start empty and cannot be replaced, but callers fill them with Add, as
    /// CreateBoundsScene does.
    /// </summary>
    internal sealed class ThreeDPdfMesh
    {
        public ThreeDPdfMesh(string name, double red, double green, double blue, double alpha)
        {
            Name = name;
            Red = red;
            Green = green;
            Blue = blue;
            Alpha = alpha;
            Vertices = new List<ThreeDPdfVertex>();
            Triangles = new List<ThreeDPdfTriangle>();
        }

        public string Name { get; private set; }
        public double Red { get; private set; }
        public double Green { get; private set; }
        public double Blue { get; private set; }
        public double Alpha { get; private set; }
        public List<ThreeDPdfVertex> Vertices { get; private set; }
        public List<ThreeDPdfTriangle> Triangles { get; private set; }
    }

    /// <summary>
    /// TriangleCount is carried in memory only; Write never puts it in the file.
    /// </summary>
    internal sealed class ThreeDPdfScene
    {
        public ThreeDPdfScene()
        {
            Meshes = new List<ThreeDPdfMesh>();
        }

        public List<ThreeDPdfMesh> Meshes { get; private set; }
        public long TriangleCount { get; set; }
    }

    internal static class ThreeDPdfSceneWriter
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("BRIVOTO3D001");

        public static void Write(string path, ThreeDPdfScene scene)
        {
            using (FileStream stream = new FileStream(
                path,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None))
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(Magic);
                // The count covers every mesh in the list, including empty ones, which are written
                // with zero vertex and triangle counts. The stream writer skips such meshes
                // instead.
                writer.Write(unchecked((uint)scene.Meshes.Count));
                foreach (ThreeDPdfMesh mesh in scene.Meshes)
                {
                    // A null name becomes the same default text the stream writer uses.
                    byte[] name = Encoding.UTF8.GetBytes(mesh.Name ?? "Revit element");
                    writer.Write(unchecked((uint)name.Length));
                    writer.Write(name);
                    writer.Write(mesh.Red);
                    writer.Write(mesh.Green);
                    writer.Write(mesh.Blue);
                    writer.Write(mesh.Alpha);
                    writer.Write(unchecked((uint)mesh.Vertices.Count));
                    writer.Write(unchecked((uint)mesh.Triangles.Count));
                    foreach (ThreeDPdfVertex vertex in mesh.Vertices)
                    {
                        writer.Write(vertex.X);
                        writer.Write(vertex.Y);
                        writer.Write(vertex.Z);
                    }

                    foreach (ThreeDPdfTriangle triangle in mesh.Triangles)
                    {
                        writer.Write(unchecked((uint)triangle.First));
                        writer.Write(unchecked((uint)triangle.Second));
                        writer.Write(unchecked((uint)triangle.Third));
                    }
                }
            }
        }
    }
}
