/*
 * Scans selected model groups and any groups nested in them for members that were excluded from a
 * group instance. Each group's surviving members are compared with a complete reference of the
 * same group type, and every unmatched reference member becomes an ExcludedItem. Its location is
 * projected from the reference, and its details are copied from the reference. References are
 * cached per type and owner view within one scan; when no complete instance exists, a temporary
 * copy is placed and always rolled back. The remaining methods serve the report afterwards: they
 * check that an item is still current, list the views that can show it, and zoom an open view to
 * its bounds.
 */
using System.Linq;

namespace Zalnetra.GroupExclusions
{
    internal static class RevitService
    {
        internal static Point3 Point(Autodesk.Revit.DB.XYZ p) { return new Point3(p.X, p.Y, p.Z); }
        internal static Autodesk.Revit.DB.XYZ Vector(Point3 p) { return new Autodesk.Revit.DB.XYZ(p.X, p.Y, p.Z); }
        /// <summary>
        /// Returns "" for both null and InvalidElementId, so callers can test any missing id with
        /// string.IsNullOrEmpty.
        /// </summary>
        internal static string Id(Autodesk.Revit.DB.ElementId id) { return id != null && !id.Equals(Autodesk.Revit.DB.ElementId.InvalidElementId) ? id.ToString() : ""; }
        /// <summary>
        /// Reverses Id: text that is not an integer gives InvalidElementId. So does an integer
        /// outside the int range, such as "4294967296", because the ElementId is built from an int.
        /// </summary>
        internal static Autodesk.Revit.DB.ElementId ParseId(string text)
        {
            long value;
            if (!long.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value)) return Autodesk.Revit.DB.ElementId.InvalidElementId;
            return value >= int.MinValue && value <= int.MaxValue ? new Autodesk.Revit.DB.ElementId((int)value) : Autodesk.Revit.DB.ElementId.InvalidElementId;
        }
        /// <summary>
        /// Keeps only ids that resolve to groups, and drops repeats by id string while keeping the
        /// first occurrence in input order.
        /// </summary>
        internal static System.Collections.Generic.List<Autodesk.Revit.DB.Group> Groups(
            Autodesk.Revit.DB.Document doc, System.Collections.Generic.IEnumerable<Autodesk.Revit.DB.ElementId> ids)
        { return ids.Select(doc.GetElement).OfType<Autodesk.Revit.DB.Group>().GroupBy(g => Id(g.Id)).Select(g => g.First()).ToList(); }

        /// <summary>
        /// Walks the groups breadth-first and records each failure as an issue against its
        /// "Selection n" label, so one bad group does not stop the scan. A regeneration failure or
        /// a failed rollback still aborts the whole scan.
        /// </summary>
        internal static ScanReport Scan(Autodesk.Revit.DB.Document doc, System.Collections.Generic.IList<Autodesk.Revit.DB.Group> selected, System.Action<string> progress)
        {
            var report = new ScanReport();
            // Cache of reference snapshots keyed by group type id and owner view id. Detail groups
            // of one type in different views therefore get separate references.
            var definitions = new System.Collections.Generic.Dictionary<string, ReferenceSnapshot>();
            var queue = new System.Collections.Generic.Queue<Autodesk.Revit.DB.Group>(selected);
            var seen = new System.Collections.Generic.HashSet<string>();
            while (queue.Count > 0)
            {
                var g = queue.Dequeue();
                // A group reached twice, whether selected and also nested or nested in two
                // parents, is examined once.
                if (!seen.Add(Id(g.Id))) continue;
                // Shows the same number the label gets after the increment: the third group shows
                // "Inspecting 3" and "Selection 3".
                progress("Inspecting " + (report.Examined + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
                report.Examined++;
                string label = "Selection " + report.Examined.ToString(System.Globalization.CultureInfo.InvariantCulture);
                try
                {
                    // Membership is captured before ReadDefinition, which may place and roll back
                    // a temporary group. This makes it possible to detect that the rollback left
                    // this group changed.
                    var before = g.GetMemberIds().Select(Id).OrderBy(s => s, System.StringComparer.Ordinal).ToArray();
                    // Nested groups are queued before any step that can throw, so children are
                    // still scanned when this group fails.
                    foreach (var child in g.GetMemberIds().Select(doc.GetElement).OfType<Autodesk.Revit.DB.Group>()) queue.Enqueue(child);
                    var frame = ReadFrame(g);
                    var current = ReadMembers(g, frame, false);
                    string key = Id(g.GetTypeId()) + ":" + Id(g.OwnerViewId);
                    ReferenceSnapshot reference;
                    if (!definitions.TryGetValue(key, out reference)) { reference = ReadDefinition(doc, g); definitions.Add(key, reference); }
                    if (!before.SequenceEqual(g.GetMemberIds().Select(Id).OrderBy(s => s, System.StringComparer.Ordinal)))
                        throw new System.InvalidOperationException("Original membership changed unexpectedly. Analysis stopped.");
                    var loc = g.Location as Autodesk.Revit.DB.LocationPoint;
                    // The rotation passed is the instance rotation minus the reference rotation;
                    // an instance without a point location counts as rotation 0.
                    var result = ExclusionMatcher.Compare(reference.Members, current, (loc == null ? 0 : loc.Rotation) - reference.Rotation);
                    // An unresolved match yields no items for this group, only an issue with the
                    // matcher's reason.
                    if (!result.Resolved) { report.Issues.Add(label + ": " + result.Reason); continue; }
                    foreach (int index in result.Missing)
                    {
                        var source = reference.Members[index];
                        var item = new ExcludedItem
                        {
                            Key = g.UniqueId + ":" + index.ToString(System.Globalization.CultureInfo.InvariantCulture), Name = source.Name,
                            Category = source.Category, Family = source.Family, Type = source.Type,
                            ElementId = "Unavailable", Level = "Unavailable", Status = "Excluded - matched",
                            SourceGroupId = Id(g.Id), SourceGroupUniqueId = g.UniqueId, OwnerViewId = Id(g.OwnerViewId)
                        };
                        // Bounding-box corners are preferred for the location; the member's shape
                        // points are used only when it had no bounding box. Both are placed with
                        // the match result, then passed through frame.World.
                        item.WorldBounds = source.Bounds.Select(result.Placement.Apply).Select(frame.World).ToList();
                        if (item.WorldBounds.Count == 0) item.WorldBounds = source.Shape.Select(result.Placement.Apply).Select(frame.World).ToList();
                        item.Details.Add(new ValueRow("Identity", "Name", source.Name));
                        item.Details.Add(new ValueRow("Identity", "Category", source.Category));
                        item.Details.Add(new ValueRow("Identity", "Family", source.Family));
                        item.Details.Add(new ValueRow("Identity", "Type", source.Type));
                        item.Details.Add(new ValueRow("Identity", "Original element ID", "Unavailable after exclusion")); item.Details.Add(new ValueRow("Identity", "Original unique ID", "Unavailable after exclusion"));
                        item.Details.Add(new ValueRow("Evidence", "Detection", "Missing from a complete reference after matching every surviving member"));
                        item.Details.Add(new ValueRow("Evidence", "Property source", reference.Source));
                        item.Details.Add(new ValueRow("Evidence", "Instance-specific values", "Reference values only; original excluded values are not recoverable"));
                        item.Details.Add(new ValueRow("Evidence", "Location", item.WorldBounds.Count == 0 ? "Unavailable" : "Projected from matched definition; no element restored"));
                        if (item.WorldBounds.Count > 0)
                        {
                            // Center is the plain average of the projected points, for example the
                            // middle of the 8 box corners.
                            var center = item.WorldBounds.Aggregate(new Point3(0, 0, 0), (a, p) => a.Plus(p)).Times(1.0 / item.WorldBounds.Count);
                            item.Details.Add(new ValueRow("Position", "Internal X / Y / Z (ft)", center.ToString()));
                            // The nearest level is chosen by absolute elevation difference from
                            // the center Z. A center at 12 ft picks a level at 10 ft over one at
                            // 20 ft.
                            var level = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Level)).Cast<Autodesk.Revit.DB.Level>().OrderBy(l => System.Math.Abs(l.Elevation - center.Z)).FirstOrDefault();
                            if (level != null) { item.Level = level.Name + " (nearest)"; item.Details.Add(new ValueRow("Position", "Nearest level (inferred)", level.Name)); }
                        }
                        item.Details.AddRange(source.Values);
                        report.Items.Add(item);
                    }
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                catch (ReferenceRollbackException) { throw; }
                catch (System.Exception e) { report.Issues.Add(label + ": " + e.Message); }
            }
            return report;
        }

        /// <summary>
        /// First looks for an existing instance of the same type whose name equals the type name,
        /// preferring the one with the most members. Only when none exists does it place a
        /// temporary copy at the target's origin.
        /// </summary>
        private static ReferenceSnapshot ReadDefinition(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Group target)
        {
            var complete = target.GroupType.Groups.Cast<Autodesk.Revit.DB.Group>()
                .Where(g => g.Name == g.GroupType.Name && g.Name != null)
                .OrderByDescending(g => g.GetMemberIds().Count()).FirstOrDefault();
            if (complete != null)
                return new ReferenceSnapshot
                {
                    Members = ReadMembers(complete, ReadFrame(complete), true),
                    Rotation = ((Autodesk.Revit.DB.LocationPoint)complete.Location).Rotation,
                    Source = "Complete existing instance; values are reference values"
                };
            // Detail groups cannot use the temporary placement path, so the selection is reported
            // as incomplete instead.
            if (target.ViewSpecific)
                throw new System.InvalidOperationException("No complete detail-group reference exists. This selection is incomplete, not an empty result.");
            // Opening a transaction needs a document that is writable and not already inside a
            // transaction.
            if (doc.IsReadOnly || doc.IsModifiable)
                throw new System.InvalidOperationException("No complete reference is available while the document is read-only or being edited.");
            ReferenceSnapshot result = null;
            using (var t = new Autodesk.Revit.DB.Transaction(doc, "ZENTANOR Group Exclusions - temporary reference"))
            {
                if (t.Start() != Autodesk.Revit.DB.TransactionStatus.Started) throw new System.InvalidOperationException("Cannot start the temporary reference.");
                // Failures raised by the temporary placement are cleared when the transaction is
                // rolled back.
                t.SetFailureHandlingOptions(t.GetFailureHandlingOptions().SetClearAfterRollback(true));
                try
                {
                    var origin = target.Location as Autodesk.Revit.DB.LocationPoint;
                    if (origin == null) throw new System.InvalidOperationException("Reference origin is unavailable.");
                    var copy = doc.Create.PlaceGroup(origin.Point, target.GroupType);
                    doc.Regenerate();
                    // The copy is only trusted as complete when its name matches its type name,
                    // the same test used for existing instances.
                    if (copy.Name != copy.GroupType.Name) throw new System.InvalidOperationException("Revit could not place a complete temporary reference.");
                    result = new ReferenceSnapshot { Members = ReadMembers(copy, ReadFrame(copy), true), Rotation = ((Autodesk.Revit.DB.LocationPoint)copy.Location).Rotation, Source = "Group definition; temporary reference rolled back" };
                }
                finally { if (t.GetStatus() == Autodesk.Revit.DB.TransactionStatus.Started) t.RollBack(); if (t.GetStatus() != Autodesk.Revit.DB.TransactionStatus.RolledBack) throw new ReferenceRollbackException(); }
            }
            return result;
        }

        /// <summary>
        /// The origin comes from the group's point location. Axes come from the owner view's right,
        /// up and view directions only for view-specific groups; model groups keep the Frame
        /// defaults.
        /// </summary>
        private static Frame ReadFrame(Autodesk.Revit.DB.Group group)
        {
            var point = group.Location as Autodesk.Revit.DB.LocationPoint;
            if (point == null) throw new System.InvalidOperationException("Group origin is unavailable.");
            var frame = new Frame { Origin = Point(point.Point) };
            var owner = group.Document.GetElement(group.OwnerViewId) as Autodesk.Revit.DB.View;
            if (owner != null) { frame.X = Point(owner.RightDirection); frame.Y = Point(owner.UpDirection); frame.Z = Point(owner.ViewDirection); }
            return frame;
        }

        /// <summary>
        /// The details flag is set only for reference snapshots; parameters and materials are read
        /// for reference members and never for the group being examined.
        /// </summary>
        private static System.Collections.Generic.List<Member> ReadMembers(Autodesk.Revit.DB.Group group, Frame frame, bool details)
        {
            var result = new System.Collections.Generic.List<Member>();
            foreach (var memberId in group.GetMemberIds())
            {
                var e = group.Document.GetElement(memberId);
                // Member ids that no longer resolve are skipped, so the list can be shorter than
                // GetMemberIds.
                if (e == null) continue;
                var type = group.Document.GetElement(e.GetTypeId()) as Autodesk.Revit.DB.ElementType;
                var m = new Member
                {
                    ElementId = Id(e.Id), UniqueId = e.UniqueId, Name = e.Name ?? "(unnamed)",
                    Category = e.Category == null ? "(internal)" : e.Category.Name,
                    Family = type == null ? "" : type.FamilyName,
                    Type = type == null ? "" : type.Name,
                    Key = e.GetType().FullName + "|" + Id(e.GetTypeId()) + "|" + (e.Category == null ? "" : Id(e.Category.Id))
                };
                var point = e.Location as Autodesk.Revit.DB.LocationPoint;
                var curve = e.Location as Autodesk.Revit.DB.LocationCurve;
                // Bound curves are sampled at normalized parameters 0, 0.25, 0.5, 0.75 and 1,
                // giving five points.
                if (curve != null && curve.Curve != null && curve.Curve.IsBound)
                    for (int i = 0; i <= 4; i++) m.Shape.Add(frame.Local(Point(curve.Curve.Evaluate(i / 4.0, true))));
                else if (point != null)
                {
                    m.Shape.Add(frame.Local(Point(point.Point)));
                    var fi = e as Autodesk.Revit.DB.FamilyInstance;
                    if (fi != null)
                    {
                        var t = fi.GetTransform();
                        // Adding the basis vectors to the location point records the instance's
                        // orientation as well as its position.
                        m.Shape.Add(frame.Local(Point(point.Point.Add(t.BasisX))));
                        m.Shape.Add(frame.Local(Point(point.Point.Add(t.BasisY))));
                        m.Shape.Add(frame.Local(Point(point.Point.Add(t.BasisZ))));
                    }
                }
                else
                {
                    using (var options = new Autodesk.Revit.DB.Options { IncludeNonVisibleObjects = false, DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Fine })
                    {
                        var geometry = e.get_Geometry(options);
                        if (geometry != null) CollectVertices(geometry, Autodesk.Revit.DB.Transform.Identity, frame, m.Shape);
                    }
                    // Vertices are deduplicated before the 512 limit is applied, so shared edge
                    // endpoints do not count twice.
                    m.Shape = Unique(m.Shape);
                    if (m.Shape.Count > 512) throw new System.InvalidOperationException("A member has too much geometry for unambiguous matching (more than 512 vertices).");
                }
                {
                    Autodesk.Revit.DB.BoundingBoxXYZ box = e.get_BoundingBox(null);
                    // View-specific elements may have no model bounding box, so the owner view's
                    // box is tried next.
                    if (box == null && e.ViewSpecific) box = e.get_BoundingBox(group.Document.GetElement(e.OwnerViewId) as Autodesk.Revit.DB.View);
                    if (box != null)
                        foreach (var corner in Corners(box)) m.Bounds.Add(frame.Local(Point(corner)));
                }
                if (details)
                {
                    ReadParameters(e, "Reference instance", m.Values);
                    if (type != null) ReadParameters(type, "Type", m.Values);
                    // Material lookup failures with Revit's InvalidOperationException are ignored,
                    // and only the material rows are lost.
                    try { foreach (var mid in e.GetMaterialIds(false)) { var material = group.Document.GetElement(mid) as Autodesk.Revit.DB.Material; if (material != null) m.Values.Add(new ValueRow("Materials", "Material", material.Name)); } } catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
                    var fi = e as Autodesk.Revit.DB.FamilyInstance;
                    if (fi != null && fi.Host != null) m.Values.Add(new ValueRow("Reference instance", "Host", fi.Host.Name + " (reference, not original)"));
                }
                result.Add(m);
            }
            return result;
        }

        /// <summary>
        /// Points equal after rounding to 7 decimals collapse to the first seen; 1.00000001 and 1.0
        /// both key as "1".
        /// </summary>
        private static System.Collections.Generic.List<Point3> Unique(System.Collections.Generic.List<Point3> points)
        { return points.GroupBy(p => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2}", System.Math.Round(p.X, 7), System.Math.Round(p.Y, 7), System.Math.Round(p.Z, 7))).Select(g => g.First()).ToList(); }

        /// <summary>
        /// Recurses into geometry instances, combining the parent transform with each instance
        /// transform. Solid edges and bound curves are tessellated, and mesh vertices are taken
        /// as-is.
        /// </summary>
        private static void CollectVertices(Autodesk.Revit.DB.GeometryElement geometry, Autodesk.Revit.DB.Transform transform, Frame frame, System.Collections.Generic.List<Point3> points)
        {
            foreach (var obj in geometry)
            {
                var instance = obj as Autodesk.Revit.DB.GeometryInstance;
                if (instance != null) { CollectVertices(instance.GetSymbolGeometry(), transform.Multiply(instance.Transform), frame, points); continue; }
                var solid = obj as Autodesk.Revit.DB.Solid;
                if (solid != null) foreach (Autodesk.Revit.DB.Edge edge in solid.Edges) foreach (var p in edge.Tessellate()) points.Add(frame.Local(Point(transform.OfPoint(p))));
                var curve = obj as Autodesk.Revit.DB.Curve;
                if (curve != null && curve.IsBound) foreach (var p in curve.Tessellate()) points.Add(frame.Local(Point(transform.OfPoint(p))));
                var mesh = obj as Autodesk.Revit.DB.Mesh;
                if (mesh != null) foreach (var p in mesh.Vertices) points.Add(frame.Local(Point(transform.OfPoint(p))));
                // The limit is checked after each geometry object, so the list can exceed 20000
                // points before this throws.
                if (points.Count > 20000) throw new System.InvalidOperationException("A member's geometry exceeds the analysis limit.");
            }
        }

        /// <summary>
        /// Yields the 8 corners in the box's own coordinates, each mapped through the box transform
        /// into model space.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<Autodesk.Revit.DB.XYZ> Corners(Autodesk.Revit.DB.BoundingBoxXYZ box)
        {
            var xs = new[] { box.Min.X, box.Max.X }; var ys = new[] { box.Min.Y, box.Max.Y }; var zs = new[] { box.Min.Z, box.Max.Z };
            foreach (var x in xs) foreach (var y in ys) foreach (var z in zs)
                yield return box.Transform.OfPoint(new Autodesk.Revit.DB.XYZ(x, y, z));
        }

        private static void ReadParameters(Autodesk.Revit.DB.Element element, string section, System.Collections.Generic.List<ValueRow> values)
        {
            foreach (Autodesk.Revit.DB.Parameter p in element.Parameters)
            {
                // Each parameter has its own try, so one unreadable parameter becomes an
                // "Unreadable parameter" row and the rest are still read.
                try
                {
                    string value = "(not set)";
                    if (p.HasValue)
                    {
                        if (p.StorageType == Autodesk.Revit.DB.StorageType.ElementId)
                        {
                            // ElementId values show the referenced element's name instead of the
                            // raw id.
                            var e = element.Document.GetElement(p.AsElementId()); value = e == null ? "(unavailable reference)" : e.Name;
                        }
                        else if (p.StorageType == Autodesk.Revit.DB.StorageType.String) value = p.AsString() ?? "";
                        else value = p.AsValueString() ?? (p.StorageType == Autodesk.Revit.DB.StorageType.Integer ? p.AsInteger().ToString(System.Globalization.CultureInfo.InvariantCulture) : p.AsDouble().ToString("G17", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    string name = p.Definition == null ? "Parameter" : p.Definition.Name;
                    values.Add(new ValueRow(section, name, value));
                }
                catch (System.Exception e) { values.Add(new ValueRow(section, "Unreadable parameter", e.GetType().Name)); }
            }
        }

        /// <summary>
        /// A detail item can only be shown in its owner view, so that view, or nothing if it is
        /// gone, is the only choice. Model items list every eligible view that covers their bounds.
        /// </summary>
        internal static System.Collections.Generic.List<ViewChoice> Views(Autodesk.Revit.DB.Document doc, ExcludedItem item)
        {
            ValidateItem(doc, item);
            if (!string.IsNullOrEmpty(item.OwnerViewId))
            {
                var owner = doc.GetElement(ParseId(item.OwnerViewId)) as Autodesk.Revit.DB.View;
                return owner == null ? new System.Collections.Generic.List<ViewChoice>() : new System.Collections.Generic.List<ViewChoice> { new ViewChoice { Id = Id(owner.Id), Name = owner.Name } };
            }
            return new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>()
                .Where(v => Eligible(v) && Covers(v, item.WorldBounds)).OrderBy(v => v.Name, System.StringComparer.CurrentCultureIgnoreCase)
                .Select(v => new ViewChoice { Id = Id(v.Id), Name = v.Name + " | " + v.ViewType.ToString() }).ToList();
        }

        /// <summary>
        /// Templates and perspective 3D views are rejected. Other views qualify only as plans,
        /// sections, elevations, detail or drafting views.
        /// </summary>
        internal static bool Eligible(Autodesk.Revit.DB.View view)
        {
            if (view == null || view.IsTemplate) return false;
            var v3 = view as Autodesk.Revit.DB.View3D;
            return v3 == null
                ? view is Autodesk.Revit.DB.ViewPlan || view.ViewType == Autodesk.Revit.DB.ViewType.Section || view.ViewType == Autodesk.Revit.DB.ViewType.Elevation || view.ViewType == Autodesk.Revit.DB.ViewType.Detail || view.ViewType == Autodesk.Revit.DB.ViewType.DraftingView
                : !v3.IsPerspective;
        }

        private static bool Covers(Autodesk.Revit.DB.View view, System.Collections.Generic.IList<Point3> bounds)
        {
            // Drafting views never cover model locations, and an item without bounds cannot be
            // placed in any view.
            if (bounds.Count == 0 || view.ViewType == Autodesk.Revit.DB.ViewType.DraftingView) return false;
            try
            {
                // 3D views use the active section box; other views use the crop box only when
                // cropping is active, otherwise there is no crop test.
                Autodesk.Revit.DB.BoundingBoxXYZ crop = (view as Autodesk.Revit.DB.View3D) is Autodesk.Revit.DB.View3D v3 ? (v3.IsSectionBoxActive ? v3.GetSectionBox() : null) : (view.CropBoxActive ? view.CropBox : null);
                if (crop != null)
                {
                    // Points are moved into the crop box's coordinates so the test below compares
                    // axis-aligned ranges.
                    var points = bounds.Select(p => crop.Transform.Inverse.OfPoint(Vector(p))).ToList();
                    if (points.Max(p => p.X) < crop.Min.X || points.Min(p => p.X) > crop.Max.X || points.Max(p => p.Y) < crop.Min.Y || points.Min(p => p.Y) > crop.Max.Y) return false;
                    // Plan depth is checked against the view range below instead of the crop box
                    // Z.
                    if (!(view is Autodesk.Revit.DB.ViewPlan) && (points.Max(p => p.Z) < crop.Min.Z || points.Min(p => p.Z) > crop.Max.Z)) return false;
                }
                if (view is Autodesk.Revit.DB.ViewPlan plan)
                {
                    using (var r = plan.GetViewRange())
                    {
                        // The view depth plane gives the bottom and the cut plane gives the top. A
                        // plane without a level becomes unbounded on that side.
                        double bottom = Elevation(view.Document, r, Autodesk.Revit.DB.PlanViewPlane.ViewDepthPlane, double.NegativeInfinity);
                        double top = Elevation(view.Document, r, Autodesk.Revit.DB.PlanViewPlane.CutPlane, double.PositiveInfinity);
                        // Swapping keeps the overlap test valid if the depth plane lies above the
                        // cut plane.
                        if (top < bottom) { double temp = top; top = bottom; bottom = temp; }
                        if (bounds.Max(p => p.Z) < bottom || bounds.Min(p => p.Z) > top) return false;
                    }
                }
                return true;
            }
            catch { return false; }
        }

        private static double Elevation(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.PlanViewRange range, Autodesk.Revit.DB.PlanViewPlane plane, double fallback)
        { var level = doc.GetElement(range.GetLevelId(plane)) as Autodesk.Revit.DB.Level; return level == null ? fallback : level.Elevation + range.GetOffset(plane); }

        /// <summary>
        /// The item is stale when its group id no longer resolves to a group, or resolves to one
        /// with a different unique id.
        /// </summary>
        internal static void ValidateItem(Autodesk.Revit.DB.Document doc, ExcludedItem item)
        {
            var source = doc.GetElement(ParseId(item.SourceGroupId)) as Autodesk.Revit.DB.Group;
            if (source == null || source.UniqueId != item.SourceGroupUniqueId) throw new System.InvalidOperationException("This report is stale. Refresh the selection.");
        }

        internal static void Navigate(Autodesk.Revit.UI.UIDocument ui, ExcludedItem item, string viewId)
        {
            ValidateItem(ui.Document, item);
            if (item.WorldBounds.Count == 0) throw new System.InvalidOperationException("This member has no recoverable location.");
            var view = string.IsNullOrEmpty(viewId) ? ui.ActiveView : ui.Document.GetElement(ParseId(viewId)) as Autodesk.Revit.DB.View;
            if (!Eligible(view)) throw new System.InvalidOperationException("Choose a plan, section, elevation or orthographic 3D view.");
            // A detail item may only be shown in its owner view; model items must instead be
            // covered by the chosen view.
            if (!string.IsNullOrEmpty(item.OwnerViewId) && Id(view.Id) != item.OwnerViewId) throw new System.InvalidOperationException("This detail belongs to its owner view. Choose that view.");
            if (string.IsNullOrEmpty(item.OwnerViewId) && !Covers(view, item.WorldBounds)) throw new System.InvalidOperationException("This view does not cover the location. Choose a view from the list.");
            // The active view is switched only when needed; the open UI view is then looked up,
            // because zooming works on a UIView.
            if (!view.Id.Equals(ui.ActiveView.Id)) ui.ActiveView = view;
            var open = ui.GetOpenUIViews().FirstOrDefault(v => v.ViewId.Equals(view.Id));
            if (open == null)
                throw new System.InvalidOperationException("Revit did not open the requested view.");
            var right = view.RightDirection;
            var up = view.UpDirection;
            var origin = Vector(item.WorldBounds[0]);
            // Bounds are taken relative to the first point and projected onto the view's right and
            // up axes, giving a 2D extent in the view plane.
            var local = item.WorldBounds.Select(p => Vector(p).Subtract(origin)).ToList();
            double minX = local.Min(p => p.DotProduct(right)), maxX = local.Max(p => p.DotProduct(right));
            double minY = local.Min(p => p.DotProduct(up)), maxY = local.Max(p => p.DotProduct(up));
            // The margin is 18% of the larger extent but at least 1 ft. Extents of 10 by 4 give
            // 1.8, and extents of 2 by 1 give 0.36, which is raised to 1.
            double margin = System.Math.Max(1.0, System.Math.Max(maxX - minX, maxY - minY) * 0.18);
            open.ZoomAndCenterRectangle(origin.Add(right.Multiply(minX - margin)).Add(up.Multiply(minY - margin)), origin.Add(right.Multiply(maxX + margin)).Add(up.Multiply(maxY + margin)));
        }
    }
}
