/*
 * Streams meshes one at a time into a binary scene file, so the whole model never has to be held
 * in memory. The constructor writes a header whose mesh count is a placeholder, and Complete goes
 * back and fills in the real count. Each WriteMesh call also adds to a running triangle total and
 * widens an axis-aligned box around every vertex written. CreateBoundsScene can therefore return a
 * small scene of just the box corners. The expected order is construct, WriteMesh as often as
 * needed, then Complete or Dispose. The per-mesh record layout is the same as
 * ThreeDPdfSceneWriter.Write uses.
 */
using System;
using System.IO;
using System.Text;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class ThreeDPdfSceneStreamWriter : IDisposable
    {
        /// <summary>
        /// These are the same 12 ASCII bytes that ThreeDPdfSceneWriter writes, so both writers
        /// start files with an identical header.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("BRIVOTO3D001");
        private FileStream stream;
        private BinaryWriter writer;
        /// <summary>
        /// This is a uint to match the four-byte count field in the header.
        /// </summary>
        private uint meshCount;
        private long triangleCount;
        /// <summary>
        /// The six minimum and maximum fields hold nothing meaningful until the first vertex sets
        /// this flag.
        /// </summary>
        private bool hasBounds;
        private double minimumX;
        private double minimumY;
        private double minimumZ;
        private double maximumX;
        private double maximumY;
        private double maximumZ;
        private bool completed;

        public ThreeDPdfSceneStreamWriter(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentNullException("path");
            }

            // FileMode.Create truncates an existing file. FileShare.Read still lets other readers
            // open the file while it is being streamed.
            stream = new FileStream(
                path,
                FileMode.Create,
                FileAccess.ReadWrite,
                FileShare.Read,
                1024 * 1024);
            writer = new BinaryWriter(stream, Encoding.UTF8);
            writer.Write(Magic);
            // This is a placeholder for the mesh count at byte offset 12, which Complete
            // overwrites.
            writer.Write((uint)0);
        }

        /// <summary>
        /// Counts only the meshes actually written, because null or empty meshes return before the
        /// increment.
        /// </summary>
        public long MeshCount { get { return meshCount; } }
        public long TriangleCount { get { return triangleCount; } }

        public void WriteMesh(ThreeDPdfMesh mesh)
        {
            if (completed)
            {
                throw new InvalidOperationException("The scene stream is already complete.");
            }

            // A skipped mesh writes no bytes and is not counted, so the header count always
            // matches the number of records in the file.
            if (mesh == null
                || mesh.Vertices.Count == 0
                || mesh.Triangles.Count == 0)
            {
                return;
            }

            // The header count is a uint, so once it reaches uint.MaxValue another increment would
            // wrap to 0.
            if (meshCount == uint.MaxValue)
            {
                throw new InvalidOperationException("The scene format cannot represent additional geometry groups.");
            }

            byte[] name = Encoding.UTF8.GetBytes(mesh.Name ?? "Revit element");
            writer.Write(unchecked((uint)name.Length));
            writer.Write(name);
            writer.Write(mesh.Red);
            writer.Write(mesh.Green);
            writer.Write(mesh.Blue);
            writer.Write(mesh.Alpha);
            writer.Write(unchecked((uint)mesh.Vertices.Count));
            writer.Write(unchecked((uint)mesh.Triangles.Count));
            // Each vertex is written as X, Y, Z and then folded into the running bounds.
            foreach (ThreeDPdfVertex vertex in mesh.Vertices)
            {
                writer.Write(vertex.X);
                writer.Write(vertex.Y);
                writer.Write(vertex.Z);
                Include(vertex);
            }

            foreach (ThreeDPdfTriangle triangle in mesh.Triangles)
            {
                writer.Write(unchecked((uint)triangle.First));
                writer.Write(unchecked((uint)triangle.Second));
                writer.Write(unchecked((uint)triangle.Third));
            }

            meshCount++;
            // This is a long, so the total can go past int.MaxValue even though each mesh's count
            // fits in an int.
            triangleCount += mesh.Triangles.Count;
        }

        public void Complete()
        {
            if (completed)
            {
                // Repeat calls do nothing, which lets Dispose call Complete without checking
                // first.
                return;
            }

            writer.Flush();
            // Magic.Length is 12, so the seek lands on the placeholder written by the constructor.
            // Flushing first pushes buffered mesh bytes out before the position moves.
            stream.Position = Magic.Length;
            writer.Write(meshCount);
            writer.Flush();
            // The flag is set before the writer is released, so a later WriteMesh throws instead
            // of using a disposed writer.
            completed = true;
            writer.Dispose();
            writer = null;
            stream = null;
        }

        /// <summary>
        /// Reads only the counters and bounds, so it works before or after Complete. TriangleCount
        /// reports the streamed total, not the triangles in the returned scene.
        /// </summary>
        public ThreeDPdfScene CreateBoundsScene()
        {
            ThreeDPdfScene scene = new ThreeDPdfScene();
            scene.TriangleCount = triangleCount;
            if (!hasBounds)
            {
                return scene;
            }

            // The box mesh has eight corners and no triangles. In a corner's index, bit 0 chooses
            // maximum X, bit 1 maximum Y and bit 2 maximum Z. For example, index 5 (binary 101) is
            // (maxX, minY, maxZ).
            ThreeDPdfMesh bounds = new ThreeDPdfMesh("Exported model bounds", 0.72, 0.72, 0.72, 1.0);
            bounds.Vertices.Add(new ThreeDPdfVertex(minimumX, minimumY, minimumZ));
            bounds.Vertices.Add(new ThreeDPdfVertex(maximumX, minimumY, minimumZ));
            bounds.Vertices.Add(new ThreeDPdfVertex(minimumX, maximumY, minimumZ));
            bounds.Vertices.Add(new ThreeDPdfVertex(maximumX, maximumY, minimumZ));
            bounds.Vertices.Add(new ThreeDPdfVertex(minimumX, minimumY, maximumZ));
            bounds.Vertices.Add(new ThreeDPdfVertex(maximumX, minimumY, maximumZ));
            bounds.Vertices.Add(new ThreeDPdfVertex(minimumX, maximumY, maximumZ));
            bounds.Vertices.Add(new ThreeDPdfVertex(maximumX, maximumY, maximumZ));
            scene.Meshes.Add(bounds);
            return scene;
        }

        public void Dispose()
        {
            // Finishing the header here means a using block still leaves a complete file. If that
            // fails, the handles are released and the exception is swallowed.
            if (!completed)
            {
                try
                {
                    Complete();
                }
                catch
                {
                    // Disposing the BinaryWriter also closes its stream, so the stream is disposed
                    // on its own only when the writer is already gone.
                    if (writer != null)
                    {
                        writer.Dispose();
                    }
                    else if (stream != null)
                    {
                        stream.Dispose();
                    }
                    writer = null;
                    stream = null;
                }
            }
        }

        private void Include(ThreeDPdfVertex vertex)
        {
            // The first vertex seeds both corners. For example, (1,5,2) and then (3,0,2) gives
            // minimum (1,0,2) and maximum (3,5,2).
            if (!hasBounds)
            {
                minimumX = maximumX = vertex.X;
                minimumY = maximumY = vertex.Y;
                minimumZ = maximumZ = vertex.Z;
                hasBounds = true;
                return;
            }

            minimumX = Math.Min(minimumX, vertex.X);
            minimumY = Math.Min(minimumY, vertex.Y);
            minimumZ = Math.Min(minimumZ, vertex.Z);
            maximumX = Math.Max(maximumX, vertex.X);
            maximumY = Math.Max(maximumY, vertex.Y);
            maximumZ = Math.Max(maximumZ, vertex.Z);
        }
    }
}
