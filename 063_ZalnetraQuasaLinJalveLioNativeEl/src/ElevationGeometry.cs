/*
 * Writes model and room geometry to binary triangle files, then runs a separate analysis
 * executable on the job folder and reads back its JSON result. ElevationGeometryWriter walks
 * geometry recursively and skips objects whose graphics-style category is hidden in the view. It
 * clips solids to the projection's depth range [ZMin, ZMax], triangulates their faces, and writes
 * each triangle as an owner id followed by three projected points. ExportGeometry and ExportRooms
 * each create a new file and pass elements or room solids through one writer, whose Count totals
 * triangles for the whole file. Run checks the executable's SHA-256 and waits for it with
 * cancellation and a 180-second limit. It then requires a result.json whose version equals
 * Version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace Zalnetra.QuasaLin.JalveLioNative.ElevationTags {
    internal sealed class ElevationGeometryWriter {
        /// <summary>
        /// Per-file triangle cap. Mesh throws once Count goes past it.
        /// </summary>
        private const int MaximumTriangles = 1000000;
        private readonly Document document;
        private readonly View view;
        private readonly ElevationProjection projection;
        private readonly BinaryWriter writer;
        private readonly Func<bool> cancelled;
        /// <summary>
        /// Caches the hidden state for each graphics-style id, so each style's category is resolved
        /// once per writer.
        /// </summary>
        private readonly Dictionary<long, bool> hidden = new Dictionary<long, bool>();
        /// <summary>
        /// Running triangle count for the file. ExportRooms sets it back after a room fails, so it
        /// must stay writable.
        /// </summary>
        internal int Count;

        internal ElevationGeometryWriter(Document document, View view,
            ElevationProjection projection, BinaryWriter writer, Func<bool> cancelled) {
            this.document = document;
            this.view = view;
            this.projection = projection;
            this.writer = writer;
            this.cancelled = cancelled;
        }

        /// <summary>
        /// An object counts as hidden only when its graphics style resolves to a GraphicsStyle
        /// whose category is hidden in the view. Negative style ids, non-style elements and any
        /// exception all count as visible, so doubtful geometry is kept.
        /// </summary>
        private bool Hidden(GeometryObject geometry) {
            try {
                ElementId id = geometry.GraphicsStyleId;
                long key = ElevationRevit.Id(id);
                if (key < 0) return false;
                bool value;
                if (!hidden.TryGetValue(key, out value)) {
                    var style = document.GetElement(id) as GraphicsStyle;
                    value = style != null && view.GetCategoryHidden(style.GraphicsStyleCategory.Id);
                    hidden[key] = value;
                }
                return value;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Finds the solid's depth range from its bounding-box corners projected through transform.
        /// It returns null for a faceless solid or one wholly outside the slab, with a 1e-7
        /// tolerance. A solid wholly inside is returned unchanged. Otherwise half-space cuts trim
        /// the parts beyond ZMax and below ZMin. Example: depth 2..8 against a slab 0..5 runs only
        /// the ZMax cut, because solidMin 2 is not below ZMin.
        /// </summary>
        private Solid InDepth(Solid solid, Transform transform) {
            if (solid.Faces.Size == 0) return null;
            List<Point3> points = projection.BoxPoints(solid.GetBoundingBox(), transform);
            double solidMin = double.PositiveInfinity, solidMax = double.NegativeInfinity;
            foreach (Point3 point in points) {
                solidMin = Math.Min(solidMin, point.Z);
                solidMax = Math.Max(solidMax, point.Z);
            }
            if (solidMax < projection.ZMin - 1e-7 || solidMin > projection.ZMax + 1e-7) return null;
            // The solid is still in local coordinates, so both cutting planes are mapped back
            // through the inverse transform before use.
            Transform inverse = transform.Inverse;
            if (solidMax > projection.ZMax + 1e-7 && solidMin < projection.ZMax - 1e-7) {
                // The ZMax cut uses the negated normal and the ZMin cut the plain normal, so the
                // two cuts keep opposite sides.
                XYZ normal = inverse.OfVector(projection.Normal.Negate()).Normalize();
                XYZ origin = inverse.OfPoint(projection.Unproject(0, 0, projection.ZMax));
                solid = BooleanOperationsUtils.CutWithHalfSpace(solid,
                    Plane.CreateByNormalAndOrigin(normal, origin));
            }
            // The null check covers a first cut that returns no solid.
            if (solid != null && solidMin < projection.ZMin - 1e-7 &&
                solidMax > projection.ZMin + 1e-7) {
                XYZ normal = inverse.OfVector(projection.Normal).Normalize();
                XYZ origin = inverse.OfPoint(projection.Unproject(0, 0, projection.ZMin));
                solid = BooleanOperationsUtils.CutWithHalfSpace(solid,
                    Plane.CreateByNormalAndOrigin(normal, origin));
            }
            return solid;
        }

        /// <summary>
        /// Projects each vertex once, then looks up each triangle's three corners by index. A
        /// checked cast throws if a vertex index does not fit in an int.
        /// </summary>
        private void Mesh(Mesh mesh, Transform transform, long owner) {
            if (mesh == null) return;
            var vertices = new List<Point3>();
            foreach (XYZ value in mesh.Vertices) vertices.Add(projection.Project(transform.OfPoint(value)));
            for (int i = 0; i < mesh.NumTriangles; i++) {
                MeshTriangle triangle = mesh.get_Triangle(i);
                Point3 a = vertices[checked((int)triangle.get_Index(0))];
                Point3 b = vertices[checked((int)triangle.get_Index(1))];
                Point3 c = vertices[checked((int)triangle.get_Index(2))];
                // Record layout is the owner id, then X, Y and Z for corners a, b and c in that
                // order.
                writer.Write(owner);
                foreach (Point3 point in new[] { a, b, c }) {
                    writer.Write(point.X); writer.Write(point.Y); writer.Write(point.Z);
                }
                Count++;
                // Count is incremented before the test, so the triangle that crosses the cap has
                // already been written when this throws.
                if (Count > MaximumTriangles) throw new InvalidOperationException(
                    "The view exceeds one million triangles. Reduce the crop first.");
                // The cancel callback is polled only every 10,000 triangles.
                if (Count % 10000 == 0 && cancelled != null && cancelled()) throw new OperationCanceledException();
            }
        }

        /// <summary>
        /// Composes each instance transform onto the current one
        /// (transform.Multiply(instance.Transform)), so nested symbol geometry lands in model
        /// coordinates. Nesting deeper than 20 levels throws. The hidden test also applies to
        /// instances, which skips their whole contents. Solids are clipped and triangulated and
        /// meshes are written as is. Any other geometry type is ignored.
        /// </summary>
        internal void Walk(GeometryElement geometry, Transform transform, long owner, int depth) {
            if (geometry == null) return;
            if (depth > 20) throw new InvalidOperationException("Geometry nesting exceeds the safe limit.");
            foreach (GeometryObject item in geometry) {
                if (Hidden(item)) continue;
                if (item is GeometryInstance instance) {
                    Walk(instance.GetSymbolGeometry(), transform.Multiply(instance.Transform),
                        owner, depth + 1);
                    continue;
                }
                var solid = item as Solid;
                if (solid != null) {
                    Solid clipped = InDepth(solid, transform);
                    if (clipped != null) foreach (Face face in clipped.Faces)
                        Mesh(face.Triangulate(), transform, owner);
                    continue;
                }
                var direct = item as Mesh;
                if (direct != null) Mesh(direct, transform, owner);
            }
        }

        /// <summary>
        /// Handles a single solid directly, with no hidden-category test, clipped and triangulated
        /// like solids found by Walk.
        /// </summary>
        internal void WalkSolid(Solid solid, Transform transform, long owner) {
            Solid clipped = InDepth(solid, transform);
            if (clipped == null) return;
            foreach (Face face in clipped.Faces)
                Mesh(face.Triangulate(), transform, owner);
        }
    }

    internal static class ElevationEngine {
        /// <summary>
        /// Must equal the "version" field of result.json, or Run rejects the result.
        /// </summary>
        internal const string Version = "0.1.9";

        /// <summary>
        /// Writes every element's triangles under an owner id. The owner is taken from remap when
        /// the source id is a key there, otherwise the element's own id. Any non-cancel failure on
        /// one element aborts the whole export. Returns the total triangle count.
        /// </summary>
        internal static int ExportGeometry(Document document, View view,
            ElevationProjection projection, IEnumerable<Element> elements,
            Dictionary<long, long> remap, string path, Func<bool> cancelled,
            List<ElevationNote> notes) {
            // FileMode.CreateNew throws if the file already exists, so an earlier export is never
            // overwritten.
            using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
            using (var writer = new BinaryWriter(file)) {
                var options = new Options { View = view, ComputeReferences = false,
                    IncludeNonVisibleObjects = false };
                try {
                    var builder = new ElevationGeometryWriter(document, view,
                        projection, writer, cancelled);
                    foreach (Element element in elements) {
                        if (cancelled != null && cancelled()) throw new OperationCanceledException();
                        int before = builder.Count;
                        long sourceId = ElevationRevit.Id(element.Id);
                        long output;
                        if (!remap.TryGetValue(sourceId, out output)) output = sourceId;
                        try {
                            builder.Walk(element.get_Geometry(options),
                                Transform.Identity, output, 0);
                            // A wall that produced no triangles under the view-bound options is
                            // walked again with options that carry only the view's detail level,
                            // not the view.
                            if (builder.Count == before && element is Wall) {
                                var detail = new Options { DetailLevel = view.DetailLevel,
                                    IncludeNonVisibleObjects = false };
                                try {
                                    builder.Walk(element.get_Geometry(detail),
                                        Transform.Identity, output, 0);
                                } finally { detail.Dispose(); }
                            }
                        } catch (OperationCanceledException) {
                            throw;
                        } catch (Exception e) {
                            throw new InvalidOperationException("Geometry of element " +
                                sourceId + " could not be analyzed: " + e.Message +
                                ". No tags created.");
                        }
                        // A family instance that still has no triangles after the walk gets a note
                        // but does not fail the export.
                        if (builder.Count == before && element is FamilyInstance)
                            notes.Add(new ElevationNote { Id = sourceId,
                                Reason = "No model faces; 2D/symbolic-only representation is not an occlusion mask." });
                    }
                    return builder.Count;
                } finally { options.Dispose(); }
            }
        }

        /// <summary>
        /// Walks rooms in ascending id order, so the same room set always gives the same file. A
        /// room that fails is rolled back: the file is cut back to its length before that room and
        /// Count is restored, so the file never holds a partial room. A note records the error and
        /// the loop goes on. Cancellation still stops the whole export.
        /// </summary>
        internal static int ExportRooms(Document document, View view,
            ElevationProjection projection, Dictionary<long, ElevationRoomContext> rooms,
            string path, Func<bool> cancelled, List<ElevationNote> notes) {
            using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
            using (var writer = new BinaryWriter(file)) {
                var builder = new ElevationGeometryWriter(document, view,
                    projection, writer, cancelled);
                var ids = new List<long>(rooms.Keys);
                ids.Sort();
                foreach (long id in ids) {
                    if (cancelled != null && cancelled()) throw new OperationCanceledException();
                    long position = file.Position;
                    int before = builder.Count;
                    try {
                        builder.WalkSolid(rooms[id].Solid, Transform.Identity, id);
                    } catch (OperationCanceledException) {
                        throw;
                    } catch (Exception e) {
                        file.SetLength(position);
                        file.Position = position;
                        builder.Count = before;
                        notes.Add(new ElevationNote { Id = id, Reason = "Room geometry: " + e.Message });
                    }
                }
                return builder.Count;
            }
        }

        internal static JObject Run(string executable, string expectedSha256,
            string jobDirectory, Func<bool> cancelled) {
            if (!File.Exists(executable))
                throw new InvalidOperationException("The local analysis engine is missing.");
            using (FileStream stream = File.OpenRead(executable))
            using (SHA256 sha = SHA256.Create()) {
                // The hash becomes lowercase hex without dashes. The comparison ignores case
                // anyway, so an uppercase expected hash also matches.
                string hash = BitConverter.ToString(sha.ComputeHash(stream))
                    .Replace("-", "").ToLowerInvariant();
                if (!string.Equals(hash, expectedSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        "The local analysis engine failed integrity verification.");
            }
            var info = new ProcessStartInfo { FileName = executable,
                Arguments = "\"" + jobDirectory + "\"", UseShellExecute = false,
                CreateNoWindow = true, WorkingDirectory = jobDirectory };
            using (var process = new Process { StartInfo = info }) {
                bool transferred = false;
                try {
                    if (!process.Start())
                        throw new InvalidOperationException("The analysis engine did not start.");
                    // Once the process has started it is handed to ElevationRuntimeLifecycle
                    // instead of being disposed here. A process that never started is disposed in
                    // the finally block.
                    transferred = true;
                    ElevationRuntimeLifecycle.EngineStarted(process);
                    var watch = Stopwatch.StartNew();
                    try {
                        // Polls every 150 ms so that cancellation and the 180-second limit are
                        // checked while the engine runs.
                        while (!process.WaitForExit(150)) {
                            if (cancelled != null && cancelled()) throw new OperationCanceledException();
                            if (watch.Elapsed.TotalSeconds > 180)
                                throw new TimeoutException("Analysis timed out after 180 seconds. Reduce the crop.");
                        }
                        if (process.ExitCode != 0) {
                            // A nonzero exit uses the engine's error.txt, when present, as the
                            // exception message.
                            string marker = Path.Combine(jobDirectory, "error.txt");
                            throw new InvalidOperationException(File.Exists(marker)
                                ? File.ReadAllText(marker) : "Local analysis failed.");
                        }
                    } catch {
                        // Any failure while waiting, including cancel, timeout or a nonzero exit,
                        // kills the engine if it is still running before the exception goes on.
                        if (!process.HasExited) process.Kill();
                        throw;
                    }
                } finally {
                    if (transferred) ElevationRuntimeLifecycle.ReleaseEngineProcess(process);
                    else process.Dispose();
                }
                string result = Path.Combine(jobDirectory, "result.json");
                if (!File.Exists(result))
                    throw new InvalidOperationException("The engine returned no readable result.");
                var json = JObject.Parse(File.ReadAllText(result));
                // A missing or non-string version also fails this check, because the cast gives
                // null.
                if ((string)json["version"] != Version)
                    throw new InvalidOperationException("Analysis engine version does not match the tool.");
                return json;
            }
        }
    }
}
