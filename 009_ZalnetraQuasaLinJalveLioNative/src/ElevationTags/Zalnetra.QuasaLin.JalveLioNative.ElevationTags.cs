/*
 * Turns the model geometry of a Revit view into a binary file of projected triangles, runs a local
 * analysis executable over a job directory and reads back its JSON result. ElevationCoverage
 * gathers the ids of hosts already tagged in the view. ExportGeometry and ExportRooms feed each
 * element or room through one ElevationGeometryWriter. That writer skips hidden categories, clips
 * solids to the projection's depth range and appends one owner-stamped record per triangle,
 * keeping a running count and polling a shared cancellation callback. Run checks the executable's
 * SHA-256 hash before starting it and checks the returned version afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rocks.ArrayFamilyByPath;
using View = Autodesk.Revit.DB.View;

namespace Zalnetra.QuasaLin.JalveLioNative.ElevationTags
{
    /// <summary>
    /// Reads the room tags and element tags owned by a view and reports which local elements they
    /// already point at. A room tag whose host id is unavailable, or a tag whose host list cannot
    /// be read, aborts with an exception instead of being skipped.
    /// </summary>
    internal static class ElevationCoverage
    {
        internal static HashSet<long> Collect(Document document, View view)
        {
            HashSet<long> result = new HashSet<long>();
            // OwnedByView limits the scan to elements that belong to this view only, and
            // WhereElementIsNotElementType leaves out type definitions.
            foreach (Element element in new FilteredElementCollector(document).OwnedByView(view.Id).WhereElementIsNotElementType())
            {
                RoomTag roomTag = element as RoomTag;
                if (roomTag != null)
                {
                    // Tags that point into a linked model or whose room is gone are left out, so
                    // they neither count as coverage nor reach the identity check below.
                    if (roomTag.IsTaggingLink || roomTag.IsOrphaned)
                        continue;
                    long id = ElevationRooms.LocalTagRoomId(roomTag);
                    // A non-positive id is treated as unresolved and throws, so a tagged room is
                    // not silently reported as untagged.
                    if (id <= 0)
                        throw new InvalidOperationException("Existing Room Tag host identity is unavailable. No new tags created.");
                    // Several tags on the same room collapse into one entry because the result is
                    // a set.
                    result.Add(id);
                    continue;
                }
                IndependentTag independentTag = element as IndependentTag;
                // Unlike room tags, element tags contribute only positive ids and drop the rest
                // without error; a failure to read the host list still throws from LocalIds.
                if (independentTag != null)
                    foreach (long id in LocalIds(independentTag))
                        if (id > 0) result.Add(id);
            }
            return result;
        }

        /// <summary>
        /// Returns the local host ids of an element tag by reflection, so it works whether the
        /// loaded API type exposes the multi-host GetTaggedLocalElementIds method or only the
        /// single TaggedLocalElementId property.
        /// </summary>
        internal static List<long> LocalIds(IndependentTag tag)
        {
            List<long> result = new List<long>();
            try
            {
                // Type.EmptyTypes asks for the parameterless overload only; a null getter sends
                // the lookup to the property path below.
                var getter = tag.GetType().GetMethod("GetTaggedLocalElementIds", Type.EmptyTypes);
                if (getter != null)
                {
                    // The returned collection is consumed through the non-generic IEnumerable, so
                    // no particular collection type is assumed.
                    System.Collections.IEnumerable ids = getter.Invoke(tag, null) as System.Collections.IEnumerable;
                    if (ids == null) throw new InvalidOperationException("Tag host list unavailable.");
                    foreach (object raw in ids)
                    {
                        ElementId id = raw as ElementId;
                        // Every item must be an ElementId; one item of another type fails the
                        // whole lookup instead of being skipped.
                        if (id == null) throw new InvalidOperationException("Tag host identity has an unexpected type.");
                        result.Add(ElevationRevit.Id(id));
                    }
                    return result;
                }
                // Fallback for a single tagged element; if neither member exists the tag cannot be
                // resolved at all.
                var property = tag.GetType().GetProperty("TaggedLocalElementId");
                if (property == null) throw new InvalidOperationException("Tag host API unavailable.");
                ElementId single = property.GetValue(tag, null) as ElementId;
                if (single == null) throw new InvalidOperationException("Tag host identity unavailable.");
                result.Add(ElevationRevit.Id(single));
                return result;
            }
            catch (Exception ex)
            {
                // Every failure above, including the explicit throws and any reflection error, is
                // rewrapped here with the original kept as the inner exception, so callers see one
                // exception type and message.
                throw new InvalidOperationException("Could not establish existing tag coverage. No new tags created.", ex);
            }
        }
    }

    /// <summary>
    /// Streams triangles of model geometry to a BinaryWriter in projection coordinates. Each
    /// triangle becomes one record: the owner id as a long followed by three vertices of three
    /// doubles, 80 bytes in all (8 + 9 × 8). Count is the running number of records and is shared
    /// by every Walk, WalkSolid and Mesh call on one instance.
    /// </summary>
    internal sealed class ElevationGeometryWriter
    {
        /// <summary>
        /// Cap on triangles written by one instance; the 1,000,001st triangle throws, after its
        /// record has already been written.
        /// </summary>
        private const int MaximumTriangles = 1000000;
        private readonly Document document;
        private readonly View view;
        private readonly ElevationProjection projection;
        private readonly BinaryWriter writer;
        private readonly Func<bool> cancelled;
        /// <summary>
        /// Left writable because callers compare it before and after each element to see whether
        /// anything was written, and ExportRooms resets it after a failed room.
        /// </summary>
        internal int Count;
        /// <summary>
        /// Cache from graphics style id to whether that style's category is hidden in the view, so
        /// each style is looked up only once per writer.
        /// </summary>
        private readonly Dictionary<long, bool> hidden = new Dictionary<long, bool>();
        internal ElevationGeometryWriter(Document document, View view, ElevationProjection projection, BinaryWriter writer, Func<bool> cancelled)
        { this.document = document; this.view = view; this.projection = projection; this.writer = writer; this.cancelled = cancelled; }

        /// <summary>
        /// Returns true only when the object's graphics style resolves to a category hidden in this
        /// view; a negative style id, a missing style or any exception during the lookup counts as
        /// visible.
        /// </summary>
        private bool Hidden(GeometryObject geometry)
        {
            try
            {
                ElementId id = geometry.GraphicsStyleId;
                long key = ElevationRevit.Id(id);
                // A negative id is treated as having no style, so that geometry is always kept.
                if (key < 0)
                    return false;
                bool value;
                if (!hidden.TryGetValue(key, out value))
                {
                    GraphicsStyle style = document.GetElement(id) as GraphicsStyle;
                    // An element that is not a GraphicsStyle yields false, and the result is
                    // cached whether it is true or false.
                    value = style != null && view.GetCategoryHidden(style.GraphicsStyleCategory.Id);
                    hidden[key] = value;
                }
                return value;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Returns the part of a solid that lies between projection depths ZMin and ZMax, or null
        /// when it has no faces or lies wholly outside. The test uses the projected corners of the
        /// solid's bounding box with a 1e-7 tolerance. Cutting planes are built in the solid's own
        /// coordinates through the inverse transform, because the solid itself is still
        /// untransformed. Example: depths 2 to 8 with ZMin 0 and ZMax 5 are cut only at 5; depths 6
        /// to 9 return null.
        /// </summary>
        private Solid InDepth(Solid solid, Transform transform)
        {
            // A solid with no faces has nothing to mesh and is dropped before its bounding box is
            // used.
            if (solid.Faces.Size == 0) return null;
            List<Point3> points = projection.BoxPoints(solid.GetBoundingBox(), transform);
            double minimumDepth = double.PositiveInfinity, maximumDepth = double.NegativeInfinity;
            foreach (Point3 point in points) { minimumDepth = Math.Min(minimumDepth, point.Z); maximumDepth = Math.Max(maximumDepth, point.Z); }
            if (maximumDepth < projection.ZMin - 1e-7 ||
                minimumDepth > projection.ZMax + 1e-7) return null;
            Transform toLocal = transform.Inverse;
            // Only a solid that actually straddles ZMax is cut; one lying wholly within the limits
            // skips the boolean operation.
            if (maximumDepth > projection.ZMax + 1e-7 && minimumDepth < projection.ZMax - 1e-7)
            {
                // CutWithHalfSpace keeps the side the plane normal points toward; the normal is
                // reversed here and not at ZMin, so the two cuts keep opposite sides of their
                // planes.
                XYZ normal = toLocal.OfVector(projection.Normal.Negate()).Normalize();
                XYZ origin = toLocal.OfPoint(projection.Unproject(0, 0, projection.ZMax));
                solid = BooleanOperationsUtils.CutWithHalfSpace(solid, Plane.CreateByNormalAndOrigin(normal, origin));
            }
            // The solid != null check guards the second cut against a null result from the first.
            if (solid != null && minimumDepth < projection.ZMin - 1e-7 && maximumDepth > projection.ZMin + 1e-7)
            {
                XYZ normal = toLocal.OfVector(projection.Normal).Normalize();
                XYZ origin = toLocal.OfPoint(projection.Unproject(0, 0, projection.ZMin));
                solid = BooleanOperationsUtils.CutWithHalfSpace(solid, Plane.CreateByNormalAndOrigin(normal, origin));
            }
            return solid;
        }

        /// <summary>
        /// Writes one record per mesh triangle. Vertices are transformed and projected once up
        /// front, and the triangles then index into that list.
        /// </summary>
        private void Mesh(global::Autodesk.Revit.DB.Mesh mesh, Transform transform, long owner)
        {
            if (mesh == null) return;
            List<Point3> points = new List<Point3>();
            foreach (XYZ point in mesh.Vertices) points.Add(projection.Project(transform.OfPoint(point)));
            for (int index = 0; index < mesh.NumTriangles; index++)
            {
                MeshTriangle triangle = mesh.get_Triangle(index);
                // Triangle indices are unsigned; the checked cast throws on a value beyond int
                // range instead of wrapping to a negative index.
                Point3 first = points[checked((int)triangle.get_Index(0))],
                       second = points[checked((int)triangle.get_Index(1))],
                       third = points[checked((int)triangle.get_Index(2))];
                // Record layout is owner, then X, Y, Z of each vertex in turn; a reader of the
                // file depends on this exact order and on BinaryWriter's little-endian encoding.
                writer.Write(owner);
                foreach (Point3 vertex in new[] { first, second, third })
                {
                    writer.Write(vertex.X); writer.Write(vertex.Y); writer.Write(vertex.Z);
                }
                Count++;
                if (Count > MaximumTriangles) throw new InvalidOperationException("The view exceeds one million triangles. Reduce the crop first.");
                // Cancellation is polled only when the count reaches a multiple of 10,000, such as
                // 10000 or 20000, so a small mesh can finish without any check.
                if (Count % 10000 == 0 && cancelled != null && cancelled()) throw new OperationCanceledException();
            }
        }

        /// <summary>
        /// Recursively walks a geometry tree, composing instance transforms so nested geometry is
        /// written in model coordinates. Hidden objects are skipped, including everything inside a
        /// hidden instance; curves, points and other objects that are neither solids nor meshes
        /// write nothing.
        /// </summary>
        internal void Walk(GeometryElement geometry, Transform transform, long owner, int depth)
        {
            if (geometry == null) return;
            // Depth starts at 0 from the callers, so up to 20 levels of nested instances are
            // walked and the 21st throws.
            if (depth > 20) throw new InvalidOperationException("Geometry nesting exceeds the safe limit.");
            foreach (GeometryObject item in geometry)
            {
                if (Hidden(item)) continue;
                // transform.Multiply(instance.Transform) applies the instance's own placement
                // first, then the accumulated parent transform.
                if (item is GeometryInstance instance)
                    Walk(instance.GetSymbolGeometry(), transform.Multiply(instance.Transform), owner, depth + 1);
                else if (item is Solid solid)
                {
                    Solid clipped = InDepth(solid, transform);
                    // Each face of the clipped solid is triangulated separately and meshed with
                    // the same transform that InDepth used.
                    if (clipped != null) foreach (Face face in clipped.Faces) Mesh(face.Triangulate(), transform, owner);
                }
                else if (item is global::Autodesk.Revit.DB.Mesh revitMesh)
                    Mesh(revitMesh, transform, owner);
            }
        }
        /// <summary>
        /// Same clipping and meshing as the solid branch of Walk, for a single solid outside any
        /// GeometryElement and without the hidden-category check.
        /// </summary>
        internal void WalkSolid(Solid solid, Transform transform, long owner)
        {
            Solid clipped = InDepth(solid, transform);
            if (clipped == null) return;
            foreach (Face face in clipped.Faces) Mesh(face.Triangulate(), transform, owner);
        }
    }

    internal static class ElevationEngine
    {
        /// <summary>
        /// Must equal the version field that the analysis executable writes into result.json; Run
        /// rejects any other value.
        /// </summary>
        internal const string Version = "0.1.9";
        /// <summary>
        /// Writes triangles for all given elements to a new or overwritten file and returns the
        /// total count. Each element's triangles are stamped with remap[id] when present, otherwise
        /// with its own id, so several elements can share one owner. An element failure aborts the
        /// whole export.
        /// </summary>
        internal static int ExportGeometry(Document document, View view, ElevationProjection projection, IEnumerable<Element> elements, Dictionary<long, long> remap, string path, Func<bool> cancelled, List<ElevationNote> notes)
        {
            using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (BinaryWriter writer = new BinaryWriter(file))
            {
                // View-based options return geometry as shown in this view; references are not
                // computed and non-visible objects are excluded.
                Options options = new Options { View = view, ComputeReferences = false, IncludeNonVisibleObjects = false };
                using (options)
                {
                    ElevationGeometryWriter geometry = new ElevationGeometryWriter(document, view, projection, writer, cancelled);
                    foreach (Element element in elements)
                    {
                        if (cancelled != null && cancelled()) throw new OperationCanceledException();
                        // The count before the element lets the code tell afterwards whether it
                        // produced any triangles.
                        int before = geometry.Count;
                        long id = ElevationRevit.Id(element.Id), owner;
                        if (!remap.TryGetValue(id, out owner)) owner = id;
                        try
                        {
                            geometry.Walk(element.get_Geometry(options), Transform.Identity, owner, 0);
                            // A wall that yielded nothing with the view options is read again with
                            // only the view's detail level and no view, still passing through the
                            // same clipping and hidden-category checks.
                            if (geometry.Count == before && element is Wall)
                            {
                                using (Options fallback = new Options
                                       { DetailLevel = view.DetailLevel, IncludeNonVisibleObjects = false })
                                    geometry.Walk(element.get_Geometry(fallback), Transform.Identity, owner, 0);
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            // Cancellation passes through unchanged; every other error becomes a
                            // message naming the element id, keeping only the inner exception's
                            // message.
                            throw new InvalidOperationException("Geometry of element " + id + " could not be analyzed: " + ex.Message + ". No tags created.");
                        }
                        // A family instance that still wrote no triangles is recorded as a note
                        // rather than an error, and the export continues.
                        if (geometry.Count == before && element is FamilyInstance)
                            notes.Add(new ElevationNote { Id = id, Reason = "No model faces; 2D/symbolic-only representation is not an occlusion mask." });
                    }
                    return geometry.Count;
                }
            }
        }
        /// <summary>
        /// Writes each room's solid to a file that must not already exist, since CreateNew throws
        /// otherwise. Rooms are processed in ascending id order, so the same input gives the same
        /// file. A room whose geometry fails is cut back out of the file and listed in notes, and
        /// the remaining rooms still export.
        /// </summary>
        internal static int ExportRooms(Document document, View view, ElevationProjection projection, Dictionary<long, ElevationRoomContext> rooms, string path, Func<bool> cancelled, List<ElevationNote> notes)
        {
            using (FileStream file = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
            using (BinaryWriter writer = new BinaryWriter(file))
            {
                ElevationGeometryWriter geometry = new ElevationGeometryWriter(document, view, projection, writer, cancelled);
                List<long> keys = new List<long>(rooms.Keys); keys.Sort();
                foreach (long id in keys)
                {
                    if (cancelled != null && cancelled()) throw new OperationCanceledException();
                    // Saving the file position and count here lets a failed room be undone
                    // exactly.
                    long segmentStart = file.Position; int segmentCount = geometry.Count;
                    try { geometry.WalkSolid(rooms[id].Solid, Transform.Identity, id); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // Truncating to the saved position removes this room's partial records,
                        // and restoring Count keeps it equal to the records left in the file.
                        // Example: a room failing after 37 triangles shrinks the file by 37 × 80
                        // bytes and Count by 37.
                        file.SetLength(segmentStart); file.Position = segmentStart; geometry.Count = segmentCount;
                        notes.Add(new ElevationNote { Id = id, Reason = "Room geometry: " + ex.Message });
                    }
                }
                return geometry.Count;
            }
        }
        /// <summary>
        /// Verifies, runs and reads the analysis executable for one job directory. Its SHA-256 must
        /// match expectedSha256; it is started with the job directory as both its single argument
        /// and its working directory, and it must exit with code 0 within 180 seconds. On success
        /// result.json is parsed and its version checked against Version.
        /// </summary>
        internal static JObject Run(string executable, string expectedSha256, string jobDirectory, Func<bool> cancelled)
        {
            if (!File.Exists(executable)) throw new InvalidOperationException("The local analysis engine is missing.");
            using (FileStream stream = File.OpenRead(executable))
            using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
            {
                // The hash is rendered as lowercase hex without dashes; the comparison ignores
                // case anyway, so an uppercase expected hash also matches.
                string actual = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("The local analysis engine failed integrity verification.");
            }
            // Quoting the path keeps a directory containing spaces as one argument;
            // UseShellExecute is false, which CreateNoWindow needs in order to take effect.
            ProcessStartInfo start = new ProcessStartInfo
            {
                FileName = executable, Arguments = "\"" + jobDirectory + "\"", UseShellExecute = false,
                CreateNoWindow = true, WorkingDirectory = jobDirectory
            };
            global::System.Diagnostics.Process process =
                new global::System.Diagnostics.Process { StartInfo = start };
            // Decides who disposes the process: before a successful start it is disposed here,
            // afterwards it is handed to ElevationRuntimeLifecycle.
            bool runtimeOwnsProcess = false;
            try
            {
                if (!process.Start()) throw new InvalidOperationException("The analysis engine did not start.");
                runtimeOwnsProcess = true;
                ElevationRuntimeLifecycle.EngineStarted(process);
                global::System.Diagnostics.Stopwatch timer = global::System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    // Polls in 150 ms steps so cancellation and the 180 second limit are noticed
                    // while waiting.
                    while (!process.WaitForExit(150))
                    {
                        if (cancelled != null && cancelled()) throw new OperationCanceledException();
                        if (timer.Elapsed.TotalSeconds > 180)
                            throw new TimeoutException("Analysis timed out after 180 seconds. Reduce the crop.");
                    }
                    if (process.ExitCode != 0)
                    {
                        string error = Path.Combine(jobDirectory, "error.txt");
                        // After a non-zero exit, the text of error.txt in the job directory
                        // becomes the message when that file exists.
                        throw new InvalidOperationException(File.Exists(error) ? File.ReadAllText(error) : "Local analysis failed.");
                    }
                }
                catch
                {
                    // Any failure while waiting, including cancellation and timeout, kills a
                    // still-running process before the exception continues; after a non-zero exit
                    // the process has already ended and is not killed.
                    if (!process.HasExited) process.Kill();
                    throw;
                }
            }
            finally
            {
                if (runtimeOwnsProcess) ElevationRuntimeLifecycle.ReleaseEngineProcess(process);
                else process.Dispose();
            }
            // Reached only after the executable exited with code 0.
            string resultPath = Path.Combine(jobDirectory, "result.json");
            if (!File.Exists(resultPath)) throw new InvalidOperationException("The engine returned no readable result.");
            JObject result = JObject.Parse(File.ReadAllText(resultPath));
            // A missing version field also throws, because its null string never equals Version.
            if ((string)result["version"] != Version) throw new InvalidOperationException("Analysis engine version does not match the tool.");
            return result;
        }
    }

    /// <summary>
    /// Checkbox that draws its own 16-pixel square centred in the control and responds only to
    /// clicks on that square. AutoCheck is off, so toggling happens in this class: with
    /// GlyphClicked set, the callback receives whether Shift was held and the control leaves
    /// Checked unchanged; without it, Checked flips.
    /// </summary>
    internal sealed class ElevationGlyphCheckBox : CheckBox
    {
        /// <summary>
        /// Set on a left-button press inside the glyph, so a release counts only when the press
        /// also started there.
        /// </summary>
        private bool pressed;
        internal Action<bool> GlyphClicked;
        internal ElevationGlyphCheckBox() { AutoCheck = false; Text = ""; DoubleBuffered = true; }
        /// <summary>
        /// Centred by integer division; for example a 24 × 20 client area places the square at (4,
        /// 2).
        /// </summary>
        internal Rectangle Glyph { get { return new Rectangle((ClientSize.Width - 16) / 2, (ClientSize.Height - 16) / 2, 16, 16); } }
        protected override void OnPaint(PaintEventArgs e)
        {
            // The whole control is painted here, so the background is cleared first.
            e.Graphics.Clear(BackColor);
            using (Pen pen = new Pen(Enabled ? ZalnetraUi.TextPrimary : ZalnetraUi.TextSecondary))
            {
                Rectangle glyph = Glyph;
                e.Graphics.DrawRectangle(pen, glyph);
                if (Checked)
                {
                    // Two strokes form the tick: down-right from the left middle of the square,
                    // then up toward its top right.
                    e.Graphics.DrawLine(pen, glyph.Left + 3, glyph.Top + 8, glyph.Left + 7, glyph.Top + 12);
                    e.Graphics.DrawLine(pen, glyph.Left + 7, glyph.Top + 12, glyph.Right - 2, glyph.Top + 3);
                }
            }
        }
        protected override void OnMouseDown(MouseEventArgs e)
        { pressed = Enabled && e.Button == MouseButtons.Left && Glyph.Contains(e.Location); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            // A click needs the press and the release both inside the glyph with the left button;
            // moving off the square before release cancels it.
            bool activate = pressed && Enabled && e.Button == MouseButtons.Left && Glyph.Contains(e.Location);
            pressed = false; base.OnMouseUp(e);
            if (activate)
            {
                // The Shift state is read at release time from Control.ModifierKeys.
                if (GlyphClicked != null) GlyphClicked((Control.ModifierKeys & Keys.Shift) != 0);
                else Checked = !Checked;
            }
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space && Enabled)
            {
                if (GlyphClicked != null) GlyphClicked(e.Shift);
                else Checked = !Checked;
                // Marks the key as handled and suppresses KeyPress so the base checkbox does not
                // also react to the space bar.
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            base.OnKeyDown(e);
        }
        /// <summary>
        /// Repaints whenever Checked changes, including changes made by the GlyphClicked callback.
        /// </summary>
        protected override void OnCheckedChanged(EventArgs e) { base.OnCheckedChanged(e); Invalidate(); }
    }

    internal struct Point2 { internal readonly double X, Y; internal Point2(double x, double y) { X = x; Y = y; } }
    /// <summary>
    /// Bounds are stored as left, bottom, right, top, the same order the constructor takes them in.
    /// </summary>
    internal struct Rect2 { internal readonly double Left, Bottom, Right, Top; internal Rect2(double left, double bottom, double right, double top) { Left = left; Bottom = bottom; Right = right; Top = top; } }
}
