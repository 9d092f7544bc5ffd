/*
 * Creates native dimension chains in a 2D view along the projected outline of the selected
 * elements and plain group members. Execute checks the document and view, reads options from a
 * settings dialog, gathers and expands the selection, and drops members hidden in the view. For
 * each requested direction, GeometryReader flattens visible geometry into 2D edges and
 * dimensionable references. ContourPlanner picks the stations and ChainFallback places chains
 * through DimensionChainWriter, all inside one transaction group. Every step appends to a shared
 * diagnostics log, which is saved as a report and shown with the result unless the user cancelled.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;
using View = Autodesk.Revit.DB.View;

namespace Zalnetra.ContourDimensions
{
    public static class Entry
    {
        /// <summary>
        /// Tolerance in Revit internal length units. It sets the rounding grid for edge keys, the
        /// flatness test for faces and the tolerance passed to ContourPlanner and ChainFallback.
        /// </summary>
        private const double Tol = 3.280839895013123e-05;

        /// <summary>
        /// Runs the whole command. The result stays null on early returns and on user cancellation,
        /// so the finally block shows no report in those cases; any other exception becomes a "Not
        /// created." result with the stack trace in the log.
        /// </summary>
        public static void Execute(UIApplication app)
        {
            // Wraps Revit's main window handle so the settings form and the report dialog open as
            // its children.
            Owner owner = new Owner(app.MainWindowHandle);
            // Shared log that is passed to the reader and the writer and saved in full as the
            // report file.
            StringBuilder diagnostics = new StringBuilder("ZALNETRA Contour Dimensions 0.2.1\r\n");
            string result = null;
            try
            {
                UIDocument ui = app.ActiveUIDocument;
                if (ui == null || ui.Document.IsFamilyDocument) throw new InvalidOperationException("Open a Revit project view first.");
                Document doc = ui.Document;
                View view = doc.ActiveView;
                // IsModifiable is true while another transaction is open, so the command refuses
                // to start its own transaction group in that state.
                if (doc.IsReadOnly || doc.IsModifiable) throw new InvalidOperationException("Finish the current edit operation first.");
                if (!(view is ViewPlan) && view.ViewType != ViewType.Elevation && view.ViewType != ViewType.Section && view.ViewType != ViewType.Detail && view.ViewType != ViewType.DraftingView)
                    throw new InvalidOperationException("Use a plan, section, detail, drafting or elevation view. Native dimensions require a 2D view.");
                diagnostics.AppendLine("Project: " + doc.Title + " | " + doc.PathName);
                diagnostics.AppendLine("View: " + view.Name + " | " + RevitIdCompat.Value(view.Id));

                // Keeps only preselected elements that PickFilter.Supported accepts. Ids are held
                // as long values through RevitIdCompat and turned back into ElementIds on each
                // lookup.
                List<long> ids = ui.Selection.GetElementIds().Select(id => doc.GetElement(id)).Where(PickFilter.Supported).Select(e => RevitIdCompat.Value(e.Id)).ToList();
                // Offers only linear and fixed linear dimension types, sorted by name. The chosen
                // type is later fetched by id and cast to DimensionType.
                List<TypeChoice> types = new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>().Where(t => t.StyleType == DimensionStyleType.Linear || t.StyleType == DimensionStyleType.LinearFixed).OrderBy(t => t.Name).Select(t => new TypeChoice { Id = RevitIdCompat.Value(t.Id), Name = t.Name, UniqueId = t.UniqueId }).ToList();
                int direction, selectionMode, side;
                long typeId;
                bool automatic;
                double inset;
                // Cancelling the dialog returns before anything is read or changed. The offset is
                // entered in millimetres and divided by 304.8 to get internal feet, so 10 mm
                // becomes about 0.0328.
                using (SettingsForm form = new SettingsForm(ids.Count, types)) { if (form.ShowDialog(owner) != DialogResult.OK) return; direction = form.Direction; typeId = form.TypeId; selectionMode = form.SelectionMode; automatic = form.Automatic; inset = form.OffsetMillimetres / 304.8; side = form.Side; }
                // Mode 2 replaces the selection with a rectangle pick. Mode 1, or an empty
                // preselection, asks for a click pick. Any other mode keeps the preselection. Both
                // pick paths remove repeated ids with Distinct.
                if (selectionMode == 2) ids = ui.Selection.PickElementsByRectangle(new PickFilter(), "Select pieces or groups.").Select(e => RevitIdCompat.Value(e.Id)).Distinct().ToList();
                else if (selectionMode == 1 || ids.Count == 0) ids = ui.Selection.PickObjects(ObjectType.Element, new PickFilter(), "Select pieces or groups, then Finish.").Select(r => RevitIdCompat.Value(r.ElementId)).Distinct().ToList();
                // Returns silently when nothing was picked, so no report is written.
                if (ids.Count == 0) return;

                // Expand only plain Revit Groups.
                List<long> expanded = ContourPlanner.Expand(
                    ids,
                    id => doc.GetElement(RevitIdCompat.Create(id)) is Group,
                    id => ((Group)doc.GetElement(RevitIdCompat.Create(id))).GetMemberIds().Select(RevitIdCompat.Value));
                diagnostics.AppendLine("Selected: " + string.Join(",", ids));
                diagnostics.AppendLine("Expanded group members: " + string.Join(",", expanded));
                // The visibility helper is built from every non-type element collected in the
                // active view. The same instance then filters members, geometry objects and
                // references.
                ViewVisibility visibility = new ViewVisibility(doc, view, new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().ToElementIds());
                List<Element> members = new List<Element>();
                foreach (long memberId in expanded)
                {
                    Element member = doc.GetElement(RevitIdCompat.Create(memberId));
                    // Members are checked again with PickFilter.Supported, because expanding a
                    // group can bring in element kinds that the picker never offered.
                    if (!PickFilter.Supported(member)) continue;
                    string hidden;
                    if (!visibility.Visible(member, out hidden)) diagnostics.AppendLine("Skipped hidden member: " + memberId + " | " + member.GetType().Name + " | " + hidden);
                    else members.Add(member);
                }
                diagnostics.AppendLine("Visible members: " + members.Count + " / " + expanded.Count);
                // Every later projection uses the view origin as its 2D zero point. The stopwatch
                // times the work that follows the selection stage.
                XYZ viewOrigin = view.Origin, normal = view.ViewDirection; Stopwatch watch = Stopwatch.StartNew();
                // In manual mode the user picks one point, and its distance along the cross axis
                // fixes where the line goes. In automatic mode no point is picked.
                XYZ reference = automatic ? null : PickPlacement(ui, viewOrigin, normal);
                int created = 0, duplicates = 0, rejected = 0;
                // Assimilate merges the transactions committed inside the group into one undo
                // step. Any status other than Committed is reported as a rollback.
                using (TransactionGroup group = new TransactionGroup(doc, "ZENTANOR - Contour Dimensions")) { group.Start();
                    // Direction 2 runs both passes. Pass 1 measures along the view's up direction
                    // with the line offset along right, and pass 0 swaps them.
                    foreach (int d in direction == 2 ? new[] { 0, 1 } : new[] { direction }) {
                        XYZ axis = (d == 1 ? view.UpDirection : view.RightDirection).Normalize();
                        XYZ cross = (d == 1 ? view.RightDirection : view.UpDirection).Normalize();
                        // Each pass gets a new reader, so edges and references from one direction
                        // never mix with the other.
                        GeometryReader reader = new GeometryReader(doc, viewOrigin, axis, cross, diagnostics, visibility);
                        using (Options options = new Options { View = view, ComputeReferences = true, IncludeNonVisibleObjects = false })
                            foreach (Element e in members) reader.Read(e, options);
                        diagnostics.AppendLine("Direction: " + d + " | Edges: " + reader.Edges.Count + " | References: " + reader.Faces.Count);
                        // A chain needs at least one edge and two references. Otherwise the
                        // direction counts as rejected and the next one runs.
                        if (reader.Edges.Count == 0 || reader.Faces.Count < 2) { rejected++; continue; }
                        // The line offset is measured along the cross axis from the view origin.
                        // Automatic mode derives it from the edges, the chosen side and the inset;
                        // manual mode uses the picked point.
                        double lineV = automatic ? ContourPlanner.AutomaticPosition(reader.Edges, side, inset) : (reference - viewOrigin).DotProduct(cross);
                        // In manual mode the side comes from where the picked line lies relative
                        // to the edges, not from the dialog setting.
                        int mode = automatic ? side : ContourPlanner.Side(reader.Edges, lineV, Tol);
                        List<FaceCandidate> candidates = ContourPlanner.Plan(reader.Edges, reader.Faces, mode, Tol);
                        diagnostics.AppendLine("Side: " + mode + " | Retained contour stations: " + candidates.Count);
                        foreach (FaceCandidate face in candidates)
                            diagnostics.AppendLine("Reference | Element=" + face.ElementId + " | U=" + face.U.ToString("R", CultureInfo.InvariantCulture) + " | " + face.Reference);
                        // Fewer than two retained stations cannot form a chain, so this direction
                        // counts as rejected.
                        if (candidates.Count < 2) { rejected++; continue; }
                        DimensionChainWriter writer = new DimensionChainWriter(doc, view, (DimensionType)doc.GetElement(RevitIdCompat.Create(typeId)), viewOrigin, axis, cross, lineV, diagnostics);
                        // ChainFallback calls writer.TryCreate for each attempt. Its created,
                        // duplicate and rejected counts are added to the command totals.
                        ChainResult created_direction = ChainFallback.Place(candidates, reader.Faces, Tol, writer.TryCreate);
                        created += created_direction.Created;
                        duplicates += created_direction.Duplicates;
                        rejected += created_direction.Rejected;
                    }
                    if (group.Assimilate() != TransactionStatus.Committed) throw new InvalidOperationException("Revit rolled back the dimension operation.");
                }
                // A failed refresh is ignored, because the dimensions are already committed by
                // this point.
                try { ui.RefreshActiveView(); } catch { }
                result = "Created: " + created + " dimension chain(s).\r\nAlready present: " + duplicates + ". Unresolved spans/directions: " + rejected + ".\r\nGroups and model geometry unchanged.";
                diagnostics.AppendLine("Elapsed seconds: " + watch.Elapsed.TotalSeconds.ToString("F2"));
                diagnostics.AppendLine(result);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }
            catch (Exception ex) { result = "Not created.\r\n" + ex.Message; diagnostics.AppendLine(ex.ToString()); }
            finally
            {
                // A null result means the user cancelled or the command returned early, so no
                // report is saved or shown.
                if (result != null)
                {
                    try
                    {
                        string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALNETRA", "ContourDimensions", "Reports");
                        Directory.CreateDirectory(target);
                        // The file name is the local time down to milliseconds, so runs in the
                        // same second still get separate reports.
                        string report = Path.Combine(target, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".txt");
                        File.WriteAllText(report, diagnostics.ToString(), Encoding.UTF8);
                        result += "\r\n\r\nReport: " + report;
                    }
                    catch (Exception writeException) { result += "\r\nReport could not be saved: " + writeException.Message; }
                    // The dialog still opens when saving the report failed; the failure message is
                    // appended to the result.
                    ZalnetraUi.ShowReport(owner, "Contour Dimensions", "Result", result);
                }
            }
        }
        /// <summary>
        /// PickPoint needs a work plane in the view. A sketch plane through the view origin, normal
        /// to the view direction, is committed inside a group. The finally block rolls the group
        /// back after the pick, or after a cancel exception, which still propagates to Execute.
        /// </summary>
        private static XYZ PickPlacement(UIDocument ui, XYZ origin, XYZ normal)
        {
            // Establish the plane in a temporary transaction, pick the point,
            // then roll it back so the project remains unchanged.
            using (TransactionGroup guard = new TransactionGroup(ui.Document, "ZENTANOR - Temporary pick plane"))
            {
                guard.Start();
                try
                {
                    using (Transaction t = new Transaction(ui.Document, "Temporary work plane"))
                    { t.Start(); ui.ActiveView.SketchPlane = SketchPlane.Create(ui.Document, Plane.CreateByNormalAndOrigin(normal, origin)); if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Could not establish the temporary picking plane."); }
                    return ui.Selection.PickPoint(ObjectSnapTypes.None, "Pick dimension position.");
                }
                finally { guard.RollBack(); }
            }
        }
        /// <summary>
        /// Reports whether the view already has a dimension on the same line. Its curve must be
        /// parallel to the axis, its offset along the cross axis must match lineV within a small
        /// band, and its references, compared as stable strings, must equal the faces' references
        /// as a set. Dimensions that throw while being read are skipped.
        /// </summary>
        internal static bool IsDuplicate(Document doc, View view, IList<FaceCandidate> faces, XYZ axis, XYZ cross, double lineV, XYZ origin)
        {
            HashSet<string> expected = new HashSet<string>(faces.Select(f => f.Reference));
            foreach (Dimension d in new FilteredElementCollector(doc, view.Id).OfClass(typeof(Dimension)).Cast<Dimension>())
            {
                Line l = d.Curve as Line; if (l == null || Math.Abs(l.Direction.Normalize().DotProduct(axis)) < 0.99999999 || Math.Abs((l.Origin - origin).DotProduct(cross) - lineV) > 0.0016404199475065617) continue;
                try { HashSet<string> got = new HashSet<string>(d.References.Cast<Reference>().Select(r => r.ConvertToStableRepresentation(doc))); if (expected.SetEquals(got)) return true; } catch { }
            }
            return false;
        }
        /// <summary>
        /// Flattens element geometry into 2D coordinates (U along axis, V along cross). It collects
        /// unique outline edges and the references whose faces or curve ends sit at a single U
        /// station.
        /// </summary>
        private sealed class GeometryReader
        {
            readonly Document doc; readonly XYZ origin, axis, cross; readonly StringBuilder log; readonly ViewVisibility visibility; int solidCount, visiblePrimitives;
            /// <summary>
            /// edgeKeys stores both endpoints rounded to the Tol grid, so the same segment in
            /// either direction or from overlapping faces is stored once.
            /// </summary>
            internal readonly List<Edge2> Edges = new List<Edge2>(); internal readonly List<FaceCandidate> Faces = new List<FaceCandidate>(); readonly HashSet<string> edgeKeys = new HashSet<string>();
            internal GeometryReader(Document doc, XYZ origin, XYZ axis, XYZ cross, StringBuilder log, ViewVisibility visibility) { this.doc = doc; this.origin = origin; this.axis = axis; this.cross = cross; this.log = log; this.visibility = visibility; }
            internal void Read(Element element, Options options)
            {
                // Counts are saved before reading so a failure can trim this element's partial
                // output.
                int edgeCount = Edges.Count, faceCount = Faces.Count;
                try
                {
                    GeometryElement geometry = element.get_Geometry(options);
                    log.AppendLine("Read: " + RevitIdCompat.Value(element.Id) + " | " + element.GetType().Name + " | " + (element.Category == null ? "No category" : element.Category.Name) + " | " + element.Name);
                    if (geometry == null) { log.AppendLine("Skipped: no geometry returned for active view."); return; }
                    int beforeSolidCount = solidCount, beforePrimitiveCount = visiblePrimitives;
                    Visit(geometry, Transform.Identity, RevitIdCompat.Value(element.Id), 0);
                    // Counters that did not move mean the view shows nothing of this element, even
                    // though geometry was returned.
                    if (solidCount == beforeSolidCount && visiblePrimitives == beforePrimitiveCount) { log.AppendLine("Skipped: no visible geometry in active-view representation."); return; }
                    if (Faces.Count == faceCount) log.AppendLine("No native dimension references on element " + RevitIdCompat.Value(element.Id));
                    if (Edges.Count > 150000) throw new InvalidOperationException("Too much geometry for this preview. Select fewer pieces.");
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                catch (Exception ex)
                {
                    // The edge limit error is rethrown so that it stops the whole command and is
                    // not treated as one bad element.
                    if (Edges.Count > 150000) throw;
                    // Discard everything read from a partially read element.
                    Edges.RemoveRange(edgeCount, Edges.Count - edgeCount);
                    // Removed edges still had keys in edgeKeys. The set is rebuilt from the kept
                    // edges so those segments can be added again later.
                    Faces.RemoveRange(faceCount, Faces.Count - faceCount);
                    edgeKeys.Clear(); foreach (Edge2 kept in Edges) { string ka = Key(kept.A), kb = Key(kept.B); edgeKeys.Add(string.CompareOrdinal(ka, kb) < 0 ? ka + "|" + kb : kb + "|" + ka); }
                    log.AppendLine("Skipped element " + RevitIdCompat.Value(element.Id) + ": " + ex.Message);
                }
            }
            /// <summary>
            /// Drops the component along the view normal. With origin (0,0,0), axis (1,0,0) and
            /// cross (0,1,0), point (2,3,5) maps to U=2, V=3.
            /// </summary>
            Point2 Project(XYZ point) { XYZ q = point - origin; return new Point2(q.DotProduct(axis), q.DotProduct(cross)); }
            /// <summary>
            /// Rounds each coordinate to a count of Tol steps. U = 10·Tol + 0.4·Tol gives "10", so
            /// points closer than about half a step share a key.
            /// </summary>
            static string Key(Point2 p) { double qu = Math.Round(p.U / Tol); return qu.ToString("F0", CultureInfo.InvariantCulture) + ":" + Math.Round(p.V / Tol).ToString("F0", CultureInfo.InvariantCulture); }
            void Edge(Point2 a, Point2 b)
            {
                // Edges whose ends round to the same key are dropped. Ordinal ordering of the two
                // keys makes A→B and B→A identical.
                string ka = Key(a), kb = Key(b); if (ka == kb) return; string key = string.CompareOrdinal(ka, kb) < 0 ? ka + "|" + kb : kb + "|" + ka; if (edgeKeys.Add(key)) { Edges.Add(new Edge2(a, b)); if (Edges.Count > 150000) throw new InvalidOperationException("Too much geometry for this preview. Select fewer pieces."); }
            }
            void Visit(GeometryElement geometry, Transform transform, long owner, int depth)
            {
                // Nested instances recurse, and the depth limit stops runaway nesting with an
                // error instead of a stack overflow.
                if (depth > 24) throw new InvalidOperationException("Geometry nesting is too deep for this preview.");
                foreach (GeometryObject item in geometry)
                {
                    if (!visibility.GeometryVisible(item)) { log.AppendLine("Skipped hidden geometry subcategory on " + owner); continue; }
                    Mesh mesh = item as Mesh;
                    // Meshes add outline edges but no references, since a mesh triangle offers
                    // nothing to dimension to.
                    if (mesh != null) { if (item.Visibility != Visibility.Invisible) { visiblePrimitives++; for (int tr = 0; tr < mesh.NumTriangles; tr++) { MeshTriangle t = mesh.get_Triangle(tr); Point2 a = Project(transform.OfPoint(t.get_Vertex(0))), b = Project(transform.OfPoint(t.get_Vertex(1))), c = Project(transform.OfPoint(t.get_Vertex(2))); Edge(a, b); Edge(b, c); Edge(c, a); } log.AppendLine("Mesh silhouette retained without invented references: " + owner); } continue; }
                    GeometryInstance instance = item as GeometryInstance;
                    // Symbol geometry is in its own coordinates. Multiplying the transforms places
                    // nested instances correctly in model space.
                    if (instance != null) { Visit(instance.GetSymbolGeometry(), transform.Multiply(instance.Transform), owner, depth + 1); continue; }
                    Solid solid = item as Solid;
                    if (solid == null) {
                        Curve curve = item as Curve;
                        if (curve != null && curve.IsBound && item.Visibility != Visibility.Invisible) {
                            // Bound curves are tessellated into short segments for the outline.
                            // Each end point that has a reference becomes a candidate only a small
                            // band wide in V.
                            List<Point2> ccurve = curve.Tessellate().Select(p => Project(transform.OfPoint(p))).ToList();
                            for (int cpi = 1; cpi < ccurve.Count; cpi++) Edge(ccurve[cpi - 1], ccurve[cpi]);
                            for (int be = 0; be < 2; be++)
                            {
                                try { string curveReference = BindReference(curve.GetEndPointReference(be), owner); Point2 p = Project(transform.OfPoint(curve.GetEndPoint(be))); if (curveReference != null) Faces.Add(new FaceCandidate { U = p.U, MinV = p.V - 6.561679790026247e-05, MaxV = p.V + 6.561679790026247e-05, Reference = curveReference, ElementId = owner }); }
                                catch { }
                            }
                        }
                        // Any visible non-solid item counts as a primitive, which is enough for
                        // Read to treat the element as visible.
                        if (item.Visibility != Visibility.Invisible) { visiblePrimitives++; log.AppendLine("Visible primitive: " + item.GetType().Name); }
                        continue;
                    }
                    if (solid.Faces.Size == 0) continue;
                    // A solid is counted once, at its first visible face.
                    bool counted = false;
                    foreach (Face face in solid.Faces)
                    {
                        if (face.Visibility == Visibility.Invisible || !visibility.GeometryVisible(face)) continue; if (!counted) { solidCount++; counted = true; }
                        // Triangulate the visible face itself.
                        Mesh facet = face.Triangulate();
                        List<Point2> faceVertices = new List<Point2>();
                        // Triangle corners are collected to give the face's projected extent in U
                        // and V.
                        for (int tf = 0; tf < facet.NumTriangles; tf++) { MeshTriangle t = facet.get_Triangle(tf); Point2 a = Project(transform.OfPoint(t.get_Vertex(0))), b = Project(transform.OfPoint(t.get_Vertex(1))), c = Project(transform.OfPoint(t.get_Vertex(2))); Edge(a, b); Edge(b, c); Edge(c, a); faceVertices.Add(a); faceVertices.Add(b); faceVertices.Add(c); }
                        PlanarFace p = face as PlanarFace; if (p == null || p.Reference == null || faceVertices.Count == 0) continue;
                        // Only faces whose normal is parallel to the measuring axis, within 1e-8
                        // on the dot product, can act as a dimension station.
                        XYZ n = transform.OfVector(p.FaceNormal).Normalize(); if (Math.Abs(n.DotProduct(axis)) < 0.99999999) continue;
                        // The projected face must be flat in U. Corners spanning U from 1.0 to 1.0
                        // pass, while 1.0 to 1.01 is rejected as slanted or curved.
                        double minU = faceVertices.Min(v => v.U), maxU = faceVertices.Max(v => v.U); if (maxU - minU > Tol) continue;
                        string reference; try { reference = BindReference(p.Reference, owner); } catch { continue; }
                        // U comes from the transformed face origin, and the V range from the
                        // face's projected corners.
                        if (reference != null) Faces.Add(new FaceCandidate { U = Project(transform.OfPoint(p.Origin)).U, MinV = faceVertices.Min(v => v.V), MaxV = faceVertices.Max(v => v.V), Reference = reference, ElementId = owner });
                    }
                }
            }
            /// <summary>
            /// Returns the stable string for a reference that can be dimensioned in this view for
            /// the owner element, or null. A reference pointing at another element is accepted only
            /// when that element is the matching member of another group of the same group type.
            /// </summary>
            string BindReference(Reference reference, long ownerId)
            {
                if (reference == null) return null;
                Element owner = doc.GetElement(RevitIdCompat.Create(ownerId));
                string rep = reference.ConvertToStableRepresentation(doc);
                if (RevitIdCompat.Value(reference.ElementId) != ownerId)
                {
                    Element source = doc.GetElement(reference.ElementId);
                    Group ownerGroup = owner == null ? null : doc.GetElement(owner.GroupId) as Group;
                    Group sourceGroup = source == null ? null : doc.GetElement(source.GroupId) as Group;
                    // Both elements must belong to groups of the same group type and have the same
                    // element type.
                    if (ownerGroup == null || sourceGroup == null || !ownerGroup.GetTypeId().Equals(sourceGroup.GetTypeId()) || !owner.GetTypeId().Equals(source.GetTypeId())) return null;
                    IList<ElementId> ownerMembers = ownerGroup.GetMemberIds();
                    IList<ElementId> sourceMembers = sourceGroup.GetMemberIds();
                    int index = ownerMembers.IndexOf(owner.Id);
                    // The member lists must be the same length, with the source at the same index
                    // as the owner. Otherwise the two members are not treated as corresponding.
                    if (index < 0 || ownerMembers.Count != sourceMembers.Count || !sourceMembers[index].Equals(source.Id)) return null;
                    string sourcePrefix = source.UniqueId + ":";
                    if (!rep.StartsWith(sourcePrefix, StringComparison.Ordinal)) return null;
                    // The source element's UniqueId prefix is swapped for the owner's, keeping the
                    // geometry part of the string unchanged.
                    rep = owner.UniqueId + ":" + rep.Substring(sourcePrefix.Length);
                    reference = Reference.ParseFromStableRepresentation(doc, rep);
                    // The rebuilt reference must resolve on the owner to real geometry. Otherwise
                    // it is discarded.
                    if (!reference.ElementId.Equals(owner.Id) || owner.GetGeometryObjectFromReference(reference) == null) return null;
                    log.AppendLine("Rebound corresponding group member reference: " + RevitIdCompat.Value(source.Id) + " -> " + ownerId);
                }
                // The returned string is the rebound one when a group swap happened, so later
                // chains point at the owner element.
                if (!visibility.ReferenceVisible(reference)) return null; return rep;
            }
        }
    }
}
