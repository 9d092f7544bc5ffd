/*
 * Finds members excluded from Revit group instances by comparing each selected group, and every
 * group nested in it, with a complete reference copy of the same group type's members. Scan walks
 * the groups breadth-first and reads each target's local frame and member shapes. It caches one
 * reference per group type and owner view, either from an existing instance or from a temporary
 * copy that is rolled back, and passes both member lists to ExclusionMatcher. Unmatched reference
 * members become ExcludedItem records with projected world bounds and reference property rows.
 * Views, ValidateItem and Navigate later use those records to list views that can show a location
 * and to zoom one of them to it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace Zalnetra.GroupExclusions
{
    internal static class RevitService
    {
        internal static Point3 Point(XYZ p) { return new Point3(p.X, p.Y, p.Z); }
        internal static XYZ Vector(Point3 p) { return new XYZ(p.X, p.Y, p.Z); }
        /// <summary>
        /// Null and InvalidElementId both give an empty string, so Scan and Navigate can test
        /// OwnerViewId with string.IsNullOrEmpty to tell view-owned groups from model groups.
        /// </summary>
        internal static string Id(ElementId id) { return id != null && !id.Equals(ElementId.InvalidElementId) ? id.ToString() : ""; }
        /// <summary>
        /// Text that does not parse as an invariant-culture integer, null included, gives
        /// InvalidElementId, so a later GetElement lookup finds nothing rather than throwing here.
        /// </summary>
        internal static ElementId ParseId(string text)
        {
            long value;
            return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? new ElementId(value) : ElementId.InvalidElementId;
        }
        internal static List<Group> Groups(Document doc, IEnumerable<ElementId> ids)
        {
            // Ids that resolve to nothing or to a non-group element are dropped, and duplicate ids
            // keep only their first occurrence in input order.
            return ids.Select(doc.GetElement).OfType<Group>().GroupBy(g => Id(g.Id)).Select(g => g.First()).ToList();
        }
        internal static ScanReport Scan(Document doc, IList<Group> selected, Action<string> progress)
        {
            var report = new ScanReport();
            var defs = new Dictionary<string, ReferenceSnapshot>();
            // The seen set stops a group from being examined twice, for example when both a parent
            // group and its nested group were selected.
            var queue = new Queue<Group>(selected);
            var seen = new HashSet<string>();
            while (queue.Count > 0)
            {
                Group target = queue.Dequeue();
                if (!seen.Add(Id(target.Id))) continue;
                // Reports the number about to be examined, because the counter is incremented on
                // the next line.
                progress("Inspecting " + (report.Examined + 1).ToString(CultureInfo.InvariantCulture));
                report.Examined++;
                string name = "Selection " + report.Examined.ToString(CultureInfo.InvariantCulture);
                // A failure inside one group becomes an issue labelled "Selection N" and the loop
                // goes on. Regeneration and rollback failures are rethrown and end the whole scan.
                try
                {
                    var before = target.GetMemberIds().Select(Id).OrderBy(s => s, StringComparer.Ordinal).ToArray();
                    // Nested groups are queued to be examined later as their own selections. Their
                    // members are still in this group's member list.
                    foreach (Group nested in target.GetMemberIds().Select(doc.GetElement).OfType<Group>()) queue.Enqueue(nested);
                    Frame frame = ReadFrame(target);
                    List<Member> actual = ReadMembers(target, frame, false);
                    // Groups with the same type id and owner view id share one cached reference,
                    // so a detail group type used in two views gets two references.
                    string key = Id(target.GetTypeId()) + ":" + Id(target.OwnerViewId);
                    ReferenceSnapshot def;
                    if (!defs.TryGetValue(key, out def)) { def = ReadDefinition(doc, target); defs.Add(key, def); }
                    if (!before.SequenceEqual(target.GetMemberIds().Select(Id).OrderBy(s => s, StringComparer.Ordinal))) throw new InvalidOperationException("Original membership changed unexpectedly. Analysis stopped.");
                    var location = target.Location as LocationPoint;
                    // The rotation passed to the matcher is the target's rotation minus the
                    // reference's. A target without a LocationPoint counts as 0.
                    MatchResult match = ExclusionMatcher.Compare(def.Members, actual, (location == null ? 0.0 : location.Rotation) - def.Rotation);
                    // When the match is ambiguous or fails, its reason is recorded and this group
                    // yields no items.
                    if (!match.Resolved) { report.Issues.Add(name + ": " + match.Reason); continue; }
                    // Missing holds indexes into def.Members for reference members that no
                    // surviving member matched.
                    foreach (int memberIndex in match.Missing)
                    {
                        Member source = def.Members[memberIndex];
                        // The key joins the group's UniqueId with the reference index, so each
                        // excluded member of each group is distinct. ElementId and Level start as
                        // placeholders, and Level is replaced below when a level is found.
                        var item = new ExcludedItem { Key = target.UniqueId + ":" + memberIndex.ToString(CultureInfo.InvariantCulture), Name = source.Name, Category = source.Category, Family = source.Family, Type = source.Type, ElementId = "Unavailable", Level = "Unavailable", Status = "Excluded - matched", SourceGroupId = Id(target.Id), SourceGroupUniqueId = target.UniqueId, OwnerViewId = Id(target.OwnerViewId) };
                        // Reference-local box corners are moved by the matched placement and then
                        // into world space with this target's frame. The shape points are the
                        // fallback when the reference member had no bounding box.
                        item.WorldBounds = source.Bounds.Select(match.Placement.Apply).Select(frame.World).ToList();
                        if (item.WorldBounds.Count == 0) item.WorldBounds = source.Shape.Select(match.Placement.Apply).Select(frame.World).ToList();
                        item.Details.Add(new ValueRow("Identity", "Name", source.Name));
                        item.Details.Add(new ValueRow("Identity", "Category", source.Category));
                        item.Details.Add(new ValueRow("Identity", "Family", source.Family));
                        item.Details.Add(new ValueRow("Identity", "Type", source.Type));
                        item.Details.Add(new ValueRow("Identity", "Original element ID", "Unavailable after exclusion"));
                        item.Details.Add(new ValueRow("Identity", "Original unique ID", "Unavailable after exclusion"));
                        item.Details.Add(new ValueRow("Evidence", "Detection", "Missing from a complete reference after matching every surviving member"));
                        item.Details.Add(new ValueRow("Evidence", "Property source", def.Source));
                        item.Details.Add(new ValueRow("Evidence", "Instance-specific values", "Reference values only; original excluded values are not recoverable"));
                        item.Details.Add(new ValueRow("Evidence", "Location", item.WorldBounds.Count == 0 ? "Unavailable" : "Projected from matched definition; no element restored"));
                        if (item.WorldBounds.Count > 0)
                        {
                            // Center is the mean of the projected points. For example, eight box
                            // corners are summed and scaled by 1/8.
                            Point3 center = item.WorldBounds.Aggregate(new Point3(), (a, b) => a.Plus(b)).Times(1.0 / item.WorldBounds.Count);
                            item.Details.Add(new ValueRow("Position", "Internal X / Y / Z (ft)", center.ToString()));
                            // The level whose elevation is closest to the center's Z wins. Because
                            // OrderBy is stable, a tie goes to the first level the collector
                            // returns.
                            Level level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => Math.Abs(l.Elevation - center.Z)).FirstOrDefault();
                            if (level != null) { item.Level = level.Name + " (nearest)"; item.Details.Add(new ValueRow("Position", "Nearest level (inferred)", level.Name)); }
                        }
                        item.Details.AddRange(source.Values);
                        report.Items.Add(item);
                    }
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                catch (ReferenceRollbackException) { throw; }
                catch (Exception ex) { report.Issues.Add(name + ": " + ex.Message); }
            }
            return report;
        }
        // The official definition is only a complete standard when used by a
        // Revit instance.  A detail group must have one; model groups use the
        // same opaque definition locally inside this one transaction.
        private static ReferenceSnapshot ReadDefinition(Document doc, Group target)
        {
            // The code treats an instance whose name equals its type name as complete. Among
            // those, the one with the most member ids becomes the reference, and this may be the
            // target itself.
            Group parent = target.GroupType.Groups.Cast<Group>().Where(g => g.Name == g.GroupType.Name && g.Name != null).OrderByDescending(g => g.GetMemberIds().Count).FirstOrDefault();
            // The reference rotation is stored so Scan can compare it with each target's rotation.
            // The cast expects the instance to have a point location.
            if (parent != null) return new ReferenceSnapshot { Members = ReadMembers(parent, ReadFrame(parent), true), Rotation = ((LocationPoint)parent.Location).Rotation, Source = "Complete existing instance; values are reference values" };
            // A detail group never falls back to a temporary placement, so a missing reference is
            // reported as an error.
            if (target.ViewSpecific) throw new InvalidOperationException("No complete detail-group reference exists. This selection is incomplete, not an empty result.");
            // IsModifiable is true while a transaction is already open. Starting this temporary
            // transaction needs an editable document with none open.
            if (doc.IsReadOnly || doc.IsModifiable) throw new InvalidOperationException("No complete reference is available while the document is read-only or being edited.");
            ReferenceSnapshot result = null;
            using (Transaction t = new Transaction(doc, "ZENTANOR Group Exclusions - temporary reference"))
            {
                if (t.Start() != TransactionStatus.Started) throw new InvalidOperationException("Cannot start the temporary reference.");
                // Failure messages raised by the temporary placement are cleared along with the
                // rollback.
                var options = t.GetFailureHandlingOptions().SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(options);
                try
                {
                    LocationPoint location = target.Location as LocationPoint;
                    if (location == null) throw new InvalidOperationException("Reference origin is unavailable.");
                    // The copy is placed at the target's origin with the type's default
                    // orientation. Regenerate brings its members and name up to date before they
                    // are read.
                    Group copy = doc.Create.PlaceGroup(location.Point, target.GroupType);
                    doc.Regenerate();
                    if (copy.Name != copy.GroupType.Name) throw new InvalidOperationException("Revit could not place a complete temporary reference.");
                    result = new ReferenceSnapshot { Members = ReadMembers(copy, ReadFrame(copy), true), Rotation = ((LocationPoint)copy.Location).Rotation, Source = "Group definition; temporary reference rolled back" };
                }
                finally
                {
                    // The copy is rolled back whether reading succeeded or threw. If the status is
                    // not RolledBack, ReferenceRollbackException replaces any exception from the
                    // try block, and Scan rethrows it.
                    if (t.GetStatus() == TransactionStatus.Started) t.RollBack();
                    if (t.GetStatus() != TransactionStatus.RolledBack) throw new ReferenceRollbackException();
                }
            }
            return result;
        }
        // A group coordinate is local to its owner view.
        private static Frame ReadFrame(Group group)
        {
            // The origin is the group's location point. The axes come from the owner view's right,
            // up and view directions, so detail coordinates are view-relative. Model groups keep
            // Frame's default axes.
            LocationPoint location = group.Location as LocationPoint;
            if (location == null) throw new InvalidOperationException("Group origin is unavailable.");
            var result = new Frame { Origin = Point(location.Point) };
            View view = group.Document.GetElement(group.OwnerViewId) as View;
            if (view != null) { result.X = Point(view.RightDirection); result.Y = Point(view.UpDirection); result.Z = Point(view.ViewDirection); }
            return result;
        }
        /// <summary>
        /// Builds one Member per resolvable member id, with its shape and bounds in the given
        /// frame. Parameter, material and host rows are read only when details is true, which is
        /// how references are read.
        /// </summary>
        private static List<Member> ReadMembers(Group group, Frame frame, bool details)
        {
            var result = new List<Member>();
            foreach (ElementId id in group.GetMemberIds())
            {
                Element element = group.Document.GetElement(id);
                if (element == null) continue;
                ElementType type = group.Document.GetElement(element.GetTypeId()) as ElementType;
                // Two members share a Key only when their runtime class, type id and category id
                // all match.
                var member = new Member { ElementId = Id(element.Id), UniqueId = element.UniqueId, Name = element.Name ?? "(unnamed)", Category = element.Category == null ? "(internal)" : element.Category.Name, Family = type == null ? "" : type.FamilyName, Type = type == null ? "" : type.Name, Key = element.GetType().FullName + "|" + Id(element.GetTypeId()) + "|" + (element.Category == null ? "" : Id(element.Category.Id)) };
                LocationPoint point = element.Location as LocationPoint;
                LocationCurve curve = element.Location as LocationCurve;
                if (curve != null && curve.Curve != null && curve.Curve.IsBound)
                {
                    // A bound curve is sampled at five normalized parameters: 0, 0.25, 0.5, 0.75
                    // and 1.
                    for (int i = 0; i <= 4; i++) member.Shape.Add(frame.Local(Point(curve.Curve.Evaluate(i / 4.0, true))));
                }
                else if (point != null)
                {
                    member.Shape.Add(frame.Local(Point(point.Point)));
                    var instance = element as FamilyInstance;
                    if (instance != null)
                    {
                        Transform transform = instance.GetTransform();
                        // The location offset by each basis vector records the family instance's
                        // orientation as well as its position.
                        member.Shape.Add(frame.Local(Point(point.Point.Add(transform.BasisX))));
                        member.Shape.Add(frame.Local(Point(point.Point.Add(transform.BasisY))));
                        member.Shape.Add(frame.Local(Point(point.Point.Add(transform.BasisZ))));
                    }
                }
                else
                {
                    using (Options options = new Options { IncludeNonVisibleObjects = false, DetailLevel = ViewDetailLevel.Coarse })
                    {
                        GeometryElement geometry = element.get_Geometry(options);
                        if (geometry != null) CollectVertices(geometry, Transform.Identity, frame, member.Shape);
                    }
                    // Vertices that are equal to 7 decimal places collapse before the 512 limit is
                    // checked, so repeated edge endpoints do not count against it.
                    member.Shape = Unique(member.Shape);
                    if (member.Shape.Count > 512) throw new InvalidOperationException("A member has too much geometry for unambiguous matching (more than 512 vertices).");
                }
                BoundingBoxXYZ suppliedBox = element.get_BoundingBox(null);
                // A view-specific element with no model bounding box is retried in its owner view.
                if (suppliedBox == null && element.ViewSpecific) suppliedBox = element.get_BoundingBox(group.Document.GetElement(element.OwnerViewId) as View);
                // Each box adds its eight corners, converted to frame-local points.
                if (suppliedBox != null) foreach (XYZ corner in Corners(suppliedBox)) member.Bounds.Add(frame.Local(Point(corner)));
                if (details)
                {
                    ReadParameters(element, "Reference instance", member.Values);
                    if (type != null) ReadParameters(type, "Type", member.Values);
                    // Some elements throw when asked for materials. Their material rows are
                    // skipped, but the member is still recorded.
                    try { foreach (ElementId mid in element.GetMaterialIds(false)) { var material = group.Document.GetElement(mid) as Material; if (material != null) member.Values.Add(new ValueRow("Materials", "Material", material.Name)); } }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
                    var fi = element as FamilyInstance;
                    if (fi != null && fi.Host != null) member.Values.Add(new ValueRow("Reference instance", "Host", fi.Host.Name + " (reference, not original)"));
                }
                result.Add(member);
            }
            return result;
        }
        /// <summary>
        /// Points are keyed by coordinates rounded to 7 decimals, and the first point in each group
        /// is kept. For example, X values of 1.00000001 and 1.00000004 both round to 1 and merge.
        /// </summary>
        private static List<Point3> Unique(List<Point3> points) { return points.GroupBy(p => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", Math.Round(p.X, 7), Math.Round(p.Y, 7), Math.Round(p.Z, 7))).Select(g => g.First()).ToList(); }
        /// <summary>
        /// Recurses into geometry instances and composes their transforms, so symbol geometry lands
        /// in model space before conversion to frame-local points. The 20000 limit counts raw
        /// points before deduplication.
        /// </summary>
        private static void CollectVertices(GeometryElement geometry, Transform transform, Frame frame, List<Point3> points)
        {
            foreach (GeometryObject obj in geometry)
            {
                var instance = obj as GeometryInstance;
                if (instance != null) { CollectVertices(instance.GetSymbolGeometry(), transform.Multiply(instance.Transform), frame, points); continue; }
                var solid = obj as Solid;
                if (solid != null) foreach (object edgeObject in solid.Edges) { Edge edge = (Edge)edgeObject; foreach (XYZ p in edge.Tessellate()) points.Add(frame.Local(Point(transform.OfPoint(p)))); }
                var curve = obj as Curve;
                if (curve != null && curve.IsBound) foreach (XYZ p in curve.Tessellate()) points.Add(frame.Local(Point(transform.OfPoint(p))));
                var mesh = obj as Mesh;
                if (mesh != null) foreach (XYZ p in mesh.Vertices) points.Add(frame.Local(Point(transform.OfPoint(p))));
                if (points.Count > 20000) throw new InvalidOperationException("A member's geometry exceeds the analysis limit.");
            }
        }
        /// <summary>
        /// Yields the eight corners through box.Transform, so a rotated box gives its true
        /// model-space corners.
        /// </summary>
        internal static IEnumerable<XYZ> Corners(BoundingBoxXYZ box) { foreach (double x in new double[] { box.Min.X, box.Max.X }) foreach (double y in new double[] { box.Min.Y, box.Max.Y }) foreach (double z in new double[] { box.Min.Z, box.Max.Z }) yield return box.Transform.OfPoint(new XYZ(x, y, z)); }
        /// <summary>
        /// Adds one row per parameter. ElementId values show the referenced element's name, and
        /// strings are shown raw. Other types use the formatted value, falling back to an invariant
        /// integer or a G17 double. A parameter that throws becomes a row naming the exception
        /// type.
        /// </summary>
        private static void ReadParameters(Element element, string section, List<ValueRow> values)
        {
            foreach (Parameter parameter in element.Parameters)
            {
                try
                {
                    string value = "(not set)";
                    if (parameter.HasValue)
                    {
                        // An ElementId is a Revit reference, not a user value.
                        if (parameter.StorageType == StorageType.ElementId) { Element referenced = element.Document.GetElement(parameter.AsElementId()); value = referenced == null ? "(unavailable reference)" : referenced.Name; }
                        else if (parameter.StorageType == StorageType.String) value = parameter.AsString() ?? "";
                        else value = parameter.AsValueString() ?? (parameter.StorageType == StorageType.Integer ? parameter.AsInteger().ToString(CultureInfo.InvariantCulture) : parameter.AsDouble().ToString("G17", CultureInfo.InvariantCulture));
                    }
                    string label = parameter.Definition == null ? "Parameter" : parameter.Definition.Name;
                    values.Add(new ValueRow(section, label, value));
                }
                catch (Exception ex) { values.Add(new ValueRow(section, "Unreadable parameter", ex.GetType().Name)); }
            }
        }
        internal static List<ViewChoice> Views(Document doc, ExcludedItem item)
        {
            ValidateItem(doc, item);
            // An item from a view-owned group can only be shown in that view. If the view no
            // longer exists, the list is empty.
            if (!string.IsNullOrEmpty(item.OwnerViewId))
            {
                View owner = doc.GetElement(ParseId(item.OwnerViewId)) as View;
                return owner == null ? new List<ViewChoice>() : new List<ViewChoice> { new ViewChoice { Id = Id(owner.Id), Name = owner.Name } };
            }
            // Model items list every eligible view whose crop, section box and view range overlap
            // the bounds, sorted by name ignoring case.
            return new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => Eligible(v) && Covers(v, item.WorldBounds)).OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase).Select(v => new ViewChoice { Id = Id(v.Id), Name = v.Name + " | " + v.ViewType.ToString() }).ToList();
        }
        /// <summary>
        /// Templates are excluded. Non-3D views must be a plan, section, elevation, detail or
        /// drafting view, and 3D views must be orthographic.
        /// </summary>
        internal static bool Eligible(View view) { if (view == null || view.IsTemplate) return false; var view3D = view as View3D; if (view3D == null) return view is ViewPlan || view.ViewType == ViewType.Section || view.ViewType == ViewType.Elevation || view.ViewType == ViewType.Detail || view.ViewType == ViewType.DraftingView; return !view3D.IsPerspective; }
        private static bool Covers(View view, IList<Point3> bounds)
        {
            // Drafting views and items without bounds never count as covering.
            if (bounds.Count == 0 || view.ViewType == ViewType.DraftingView) return false;
            try
            {
                // A non-3D view is tested against its crop box only when cropping is active, and a
                // 3D view against its section box only when one is active. Otherwise the box test
                // is skipped.
                var view3d = view as View3D; BoundingBoxXYZ crop = view3d == null ? (view.CropBoxActive ? view.CropBox : null) : (view3d.IsSectionBoxActive ? view3d.GetSectionBox() : null);
                if (crop != null)
                {
                    var local = bounds.Select(p => crop.Transform.Inverse.OfPoint(Vector(p))).ToList();
                    // Bounds are rejected only when every point lies outside on the same side. For
                    // example, with a crop X range of 0 to 10 and points at X 12 to 14, the
                    // minimum of 12 exceeds 10.
                    if (local.Max(p => p.X) < crop.Min.X || local.Min(p => p.X) > crop.Max.X || local.Max(p => p.Y) < crop.Min.Y || local.Min(p => p.Y) > crop.Max.Y) return false;
                    // Plans skip the crop depth test because their vertical reach is checked
                    // against the view range below.
                    if (!(view is ViewPlan) && (local.Max(p => p.Z) < crop.Min.Z || local.Min(p => p.Z) > crop.Max.Z)) return false;
                }
                var plan = view as ViewPlan;
                if (plan != null) using (PlanViewRange range = plan.GetViewRange())
                    {
                        // A Revit view range is measured from the level plus its offset.
                        double bottom = Elevation(view.Document, range, PlanViewPlane.ViewDepthPlane, double.NegativeInfinity);
                        double top = Elevation(view.Document, range, PlanViewPlane.CutPlane, double.PositiveInfinity);
                        // Orders the two planes so the overlap test works whichever one is higher.
                        if (top < bottom) { double swap = top; top = bottom; bottom = swap; }
                        // Uses world Z directly, so the bounds must overlap the band between view
                        // depth and cut plane.
                        if (bounds.Max(p => p.Z) < bottom || bounds.Min(p => p.Z) > top) return false;
                    }
                return true;
            }
            catch { return false; }
        }
        private static double Elevation(Document doc, PlanViewRange range, PlanViewPlane plane, double fallback)
        {
            Level level = doc.GetElement(range.GetLevelId(plane)) as Level;
            // For example, a level at 10 ft with an offset of -4 gives 6 ft. A plane with no level
            // falls back to infinity, leaving that side unbounded.
            return level == null ? fallback : level.Elevation + range.GetOffset(plane);
        }
        internal static void ValidateItem(Document doc, ExcludedItem item)
        {
            Group source = doc.GetElement(ParseId(item.SourceGroupId)) as Group;
            // The item is stale if its group is gone, or if the id now belongs to an element with
            // a different UniqueId.
            if (source == null || source.UniqueId != item.SourceGroupUniqueId) throw new InvalidOperationException("This report is stale. Refresh the selection.");
        }
        internal static void Navigate(UIDocument ui, ExcludedItem item, string viewId)
        {
            ValidateItem(ui.Document, item);
            if (item.WorldBounds.Count == 0) throw new InvalidOperationException("This member has no recoverable location.");
            // An empty viewId means the active view.
            View view = string.IsNullOrEmpty(viewId) ? ui.ActiveView : ui.Document.GetElement(ParseId(viewId)) as View;
            if (!Eligible(view)) throw new InvalidOperationException("Choose a plan, section, elevation or orthographic 3D view.");
            if (!string.IsNullOrEmpty(item.OwnerViewId) && Id(view.Id) != item.OwnerViewId) throw new InvalidOperationException("This detail belongs to its owner view. Choose that view.");
            if (string.IsNullOrEmpty(item.OwnerViewId) && !Covers(view, item.WorldBounds)) throw new InvalidOperationException("This view does not cover the location. Choose a view from the list.");
            // The active view is switched only when it differs, and the open UIView is then looked
            // up for zooming.
            if (!view.Id.Equals(ui.ActiveView.Id)) ui.ActiveView = view;
            UIView uiView = ui.GetOpenUIViews().FirstOrDefault(v => v.ViewId.Equals(view.Id));
            if (uiView == null) throw new InvalidOperationException("Revit did not open the requested view.");
            // Bounds are measured along the view's right and up directions, relative to the first
            // bound point.
            XYZ right = view.RightDirection, up = view.UpDirection, origin = Vector(item.WorldBounds[0]);
            var local = item.WorldBounds.Select(p => Vector(p).Subtract(origin)).ToList();
            double minR = local.Min(p => p.DotProduct(right)), maxR = local.Max(p => p.DotProduct(right)), minU = local.Min(p => p.DotProduct(up)), maxU = local.Max(p => p.DotProduct(up));
            // Keep a small context around this member's extent.
            double pad = Math.Max(1.0, Math.Max(maxR - minR, maxU - minU) * 0.18);
            uiView.ZoomAndCenterRectangle(origin.Add(right.Multiply(minR - pad)).Add(up.Multiply(minU - pad)), origin.Add(right.Multiply(maxR + pad)).Add(up.Multiply(maxU + pad)));
        }
    }
}
