/*
 * Inspects one in-place family instance and records what it finds. It first resolves the selection
 * to the in-place original, following a UniqueId parameter when a non-in-place replacement was
 * picked. It then records the instance, its type and family, its subcomponent tree, its dependent
 * elements, and a walk of its geometry and of each confirmed subcomponent's geometry. All data
 * goes into one PartsInspectionRecord attached to the AuditReport, and the shared recorded set
 * keeps each element to a single record. Each step checks a budget first; an exceeded budget
 * throws, and Inspect catches it and marks the result partial before formatting report messages
 * and the returned summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace Zalnetra.InPlaceFamilies
{
    internal sealed class PartsInspector
    {
        private readonly Document doc;
        private readonly AuditReport report;
        /// <summary>
        /// The same object is stored in report.PartsInspection, so entries added during traversal
        /// stay in the report even when traversal aborts.
        /// </summary>
        private readonly PartsInspectionRecord result;
        /// <summary>
        /// Starts at construction; its elapsed seconds feed every budget check and the 30-second
        /// rethrow in Walk.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Ids already added to result.Elements. Record returns early for them, which also ends its
        /// recursion into types.
        /// </summary>
        private readonly HashSet<long> recorded = new HashSet<long>();
        /// <summary>
        /// Instances whose subcomponents have been expanded, so a child reached twice or through a
        /// cycle is expanded only once.
        /// </summary>
        private readonly HashSet<long> traversed = new HashSet<long>();
        private PartsInspector(Document doc, AuditReport report,
            PartsInspectionRecord result)
        { this.doc = doc; this.report = report; this.result = result; }
        /// <summary>
        /// Wrong selection count or a non-instance throws before any record exists, so these errors
        /// reach the caller instead of becoming inspection issues.
        /// </summary>
        public static string Inspect(Document doc, IList<ElementId> selected,
            AuditReport report)
        {
            if (selected.Count != 1)
                throw new InvalidOperationException("Select exactly ONE original in-place assembly, then reopen the tool and choose Inspect Parts.");
            var source = doc.GetElement(selected[0]) as FamilyInstance;
            if (source == null) throw new InvalidOperationException("Select the outer in-place assembly, not an imported object inside Edit In-Place.");
            // A non-in-place instance is treated as a replacement. Exactly one string parameter of
            // that name must exist, and doc.GetElement(string) resolves its value as a UniqueId;
            // anything else yields null and throws.
            if (!source.Symbol.Family.IsInPlace)
            {
                var link = source.GetParameters("ZENTANOR_Original_Element_UniqueId");
                FamilyInstance mapped = link.Count == 1 && link[0].StorageType == StorageType.String
                    ? doc.GetElement(link[0].AsString()) as FamilyInstance : null;
                if (mapped == null || !mapped.Symbol.Family.IsInPlace)
                    throw new InvalidOperationException("The original in-place assembly is required for source hierarchy inspection.");
                report.Messages.Add("Selected replacement " + source.Id.Number() + " mapped to its retained original " + mapped.Id.Number() + ".");
                source = mapped;
            }
            // SelectedId keeps the id actually picked, while OriginalId is the mapped original
            // when mapping happened.
            var item = new PartsInspectionRecord
            { SelectedId = selected[0].Number(), OriginalId = source.Id.Number(),
              OriginalUniqueId = source.UniqueId };
            report.PartsInspection = item;
            var inspector = new PartsInspector(doc, report, item);
            try
            {
                // Record(source) already records the type through GetTypeId, so the type call
                // usually returns at once, and Relate drops the repeated Instance type relation.
                inspector.Record(source);
                inspector.Record(source.Symbol);
                inspector.Record(source.Symbol.Family);
                inspector.Relate(source.Id, source.Symbol.Id, "Instance type", false);
                inspector.Relate(source.Symbol.Id, source.Symbol.Family.Id,
                    "Type belongs to family", false);
                inspector.Subcomponents(source, 0);
                foreach (var element in new Element[] { source, source.Symbol, source.Symbol.Family })
                    inspector.Dependencies(element);
                inspector.Geometry(source);
                // ToList materialises the child ids first because Geometry adds relations to
                // item.Relations, which would otherwise change during the enumeration.
                foreach (long id in item.Relations.Where(r => r.ConfirmedSubcomponent)
                    .Select(r => r.Child).Distinct().ToList())
                {
                    var child = doc.GetElement(ReFamilyApi.Id(id)) as FamilyInstance;
                    if (child != null) inspector.Geometry(child);
                }
            }
            catch (Exception ex) { item.Complete = false; item.Issues.Add(ex.Message); }
            report.Outcome = item.Complete
                ? "PARTS INSPECTION COMPLETE; READ ONLY; NO NESTED CONVERSION"
                : "PARTS INSPECTION PARTIAL; READ ONLY; NO NESTED CONVERSION";
            // Counting distinct children means a child confirmed under two parents counts once.
            int edges = item.Relations.Where(r => r.ConfirmedSubcomponent).Select(r => r.Child).Distinct().Count();
            int importCount = item.Elements.Count(e => e.IsImport);
            // Only nodes owned by the root instance count, and solids without a positive local
            // volume, such as face-less ones, are left out.
            int rootSolids = item.Geometry.Count(g => g.GeometryOwnerId == source.Id.Number()
                && g.Kind == "Solid" && g.LocalVolumeFt3 > 0);
            int rootInstances = item.Geometry.Count(g => g.GeometryOwnerId == source.Id.Number()
                && g.Kind == "GeometryInstance");
            string message = "Original: " + source.Id.Number() + " | " + source.Symbol.Family.Name
                + "\r\nConfirmed native subcomponents: " + edges
                + "\r\nImport records encountered: " + importCount
                + "\r\nRoot geometric solids: " + rootSolids
                + "\r\nRoot geometry-instance nodes: " + rootInstances
                + "\r\nInspection: " + (item.Complete
                    ? "Complete within accessible project data" : "Partial; see limitations");
            report.Messages.Add(message);
            report.Messages.Add("Geometry nodes, logical dependencies and generating/related IDs are NOT automatically independent physical pieces or nested family instances. No hole/fastener identity was inferred from shape.");
            report.Messages.Add("Symbol-space geometry is recorded with its accumulated transform. Root/child geometry may overlap; volumes are NOT added together as assembly weight. No family editor, explosion, transaction, deletion, view change or model save.");
            foreach (var relation in item.Relations)
                report.Messages.Add("Relation " + relation.Parent + " -> " + relation.Child
                    + " | " + relation.Evidence + " | confirmed subcomponent: "
                    + relation.ConfirmedSubcomponent);
            foreach (var element in item.Elements)
                report.Messages.Add("Element " + element.Id + " | " + element.Class + " | "
                    + element.Name + " | " + element.Category + " | in-place="
                    + element.InPlace + " | shared=" + element.Shared
                    + " | populated parameters=" + element.PopulatedParameters
                    + " | data complete=" + element.ParametersComplete);
            foreach (var geometry in item.Geometry)
                report.Messages.Add("Geometry " + geometry.Path + " | " + geometry.Kind
                    + " | symbol=" + geometry.SymbolId + " | volume ft3="
                    + (geometry.WorldVolumeFt3.HasValue ? geometry.WorldVolumeFt3.Value.ToString("R", CultureInfo.InvariantCulture) : "n/a")
                    + " | faces=" + geometry.Faces + " | faces with multiple loops="
                    + geometry.FacesWithMultipleLoops + " | generating/related IDs="
                    + string.Join(",", geometry.GeneratingOrRelatedIds.Select(id => id.ToString()).ToArray())
                    + (geometry.Issues.Count == 0 ? "" : " | " + string.Join("; ", geometry.Issues.ToArray())));
            foreach (string issue in item.Issues) report.Messages.Add("Hierarchy limitation: " + issue);
            return message;
        }
        /// <summary>
        /// Passes the current element and geometry counts, nesting depth and elapsed time to the
        /// policy; a refusal throws, and the message states that what remains is unknown, not
        /// empty.
        /// </summary>
        private void Budget(int depth)
        {
            if (!PartsInspectionPolicy.WithinBudget(result.Elements.Count,
                result.Geometry.Count, depth, clock.Elapsed.TotalSeconds))
                throw new InvalidOperationException("Parts inspection budget reached; remaining hierarchy is unknown, not empty.");
        }
        private void Record(Element element)
        {
            // Null is accepted because callers pass GetElement results directly. The id is marked
            // before any further work, so the recursive type Record below cannot re-enter it.
            if (element == null || recorded.Contains(element.Id.Number())) return;
            Budget(0);
            recorded.Add(element.Id.Number());
            var item = new PartElementRecord
            { Id = element.Id.Number(), UniqueId = element.UniqueId,
              Class = element.GetType().FullName, Name = element.Name,
              Category = element.Category == null ? "<none>" : element.Category.Name,
              TypeId = element.GetTypeId().Number() };
            result.Elements.Add(item);
            var instance = element as FamilyInstance;
            var typed = element as FamilySymbol;
            Family family = element as Family;
            // A nested instance also records the id of its parent component.
            if (instance != null) { family = instance.Symbol.Family; if (instance.SuperComponent != null) item.SuperComponentId = instance.SuperComponent.Id.Number(); }
            if (typed != null) family = typed.Family;
            if (family != null)
            {
                item.FamilyId = family.Id.Number(); item.InPlace = family.IsInPlace;
                Parameter shared = family.get_Parameter(BuiltInParameter.FAMILY_SHARED);
                // Shared stays null when the parameter is missing, has no value or is not
                // integer-stored, keeping "unknown" apart from false.
                item.Shared = shared != null && shared.HasValue && shared.StorageType == StorageType.Integer
                    ? shared.AsInteger() != 0 : (bool?)null;
            }
            var import = element as ImportInstance;
            if (import != null) { item.IsImport = true; item.Linked = import.IsLinked; }
            var parameters = ParameterInventory.ReadElement(element, "Hierarchy element");
            report.ParameterData.Add(parameters);
            // Only issues starting with "Display value:" are tolerated, so formatting problems
            // alone do not mark the data incomplete.
            item.ParametersComplete = parameters.Issues.Count == 0
                && !parameters.Parameters.Any(p => p.Issues.Any(i => !i.StartsWith("Display value:", StringComparison.Ordinal)));
            // A String parameter counts as populated only with a non-empty raw value; other
            // storage types count whenever HasValue is set.
            item.PopulatedParameters = parameters.Parameters.Count(p => p.HasValue
                && (p.Storage != "String" || !string.IsNullOrEmpty(p.RawValue)));
            if (!item.ParametersComplete)
            { result.Complete = false; result.Issues.Add("Parameter inventory incomplete for element " + item.Id); }
            var type = doc.GetElement(element.GetTypeId());
            // The id comparison keeps an element from being related to itself as its own type.
            if (type != null && type.Id != element.Id) { Record(type); Relate(element.Id, type.Id, "Instance type", false); }
        }
        /// <summary>
        /// A relation is unique per parent, child and evidence text; the first call's confirmed
        /// flag is kept. The check is a linear scan of all relations.
        /// </summary>
        private void Relate(ElementId parent, ElementId child, string evidence, bool confirmed)
        {
            if (result.Relations.Any(r => r.Parent == parent.Number()
                && r.Child == child.Number() && r.Evidence == evidence)) return;
            result.Relations.Add(new PartRelationRecord
            { Parent = parent.Number(), Child = child.Number(),
              Evidence = evidence, ConfirmedSubcomponent = confirmed });
        }
        private void Subcomponents(FamilyInstance parent, int depth)
        {
            // Depth grows by one per nesting level, so the budget can bound deep hierarchies.
            Budget(depth);
            if (!traversed.Add(parent.Id.Number())) return;
            foreach (ElementId childId in parent.GetSubComponentIds())
            {
                Budget(depth);
                Element child = doc.GetElement(childId);
                Record(child);
                var childInstance = child as FamilyInstance;
                // Confirmation is left to the policy, given both ids and the child's reported
                // super component, or null when the child is not an instance or reports none.
                bool confirmed = PartsInspectionPolicy.IsConfirmedChild(
                    parent.Id.Number(), childId.Number(),
                    childInstance != null && childInstance.SuperComponent != null
                        ? (long?)childInstance.SuperComponent.Id.Number() : null, true);
                Relate(parent.Id, childId, "GetSubComponentIds / SuperComponent", confirmed);
                // Only FamilyInstance children can have subcomponents, so only they are expanded.
                if (childInstance != null) Subcomponents(childInstance, depth + 1);
            }
        }
        private void Dependencies(Element root)
        {
            Budget(0);
            // A null filter returns every dependent element; each is recorded but related as
            // unconfirmed.
            foreach (ElementId dependent in root.GetDependentElements(null))
            {
                Budget(0);
                Record(doc.GetElement(dependent));
                Relate(root.Id, dependent, "Logical dependency; NOT proof of nesting", false);
            }
        }
        private void Geometry(FamilyInstance owner)
        {
            Budget(0);
            // Fine detail with references computed and invisible objects excluded.
            using (var options = new Options { DetailLevel = ViewDetailLevel.Fine,
                IncludeNonVisibleObjects = false, ComputeReferences = true })
            using (GeometryElement geometry = owner.get_Geometry(options))
            {
                // Missing geometry marks the inspection partial but does not throw, so remaining
                // owners are still walked.
                if (geometry == null)
                {
                    result.Complete = false;
                    result.Issues.Add("Geometry unavailable for " + owner.Id.Number());
                    return;
                }
                Walk(owner, geometry, Transform.Identity,
                    owner.Id.Number().ToString(), 0);
            }
        }
        /// <summary>
        /// Each geometry object becomes a node whose path appends a 1-based index to its parent's
        /// path. For owner 501, root objects are "501/1" and "501/2", and the first object inside a
        /// GeometryInstance at "501/2" is "501/2/1".
        /// </summary>
        private void Walk(FamilyInstance owner, GeometryElement geometry,
            Transform world, string parentPath, int depth)
        {
            Budget(depth);
            int index = 0;
            foreach (GeometryObject geometryObject in geometry)
            {
                Budget(depth);
                var node = new PartGeometryRecord
                {
                    GeometryOwnerId = owner.Id.Number(),
                    Path = parentPath + "/" + (++index),
                    ParentPath = parentPath,
                    Kind = geometryObject.GetType().Name,
                    LocalToWorld = TransformValues(world)
                };
                result.Geometry.Add(node);
                try
                {
                    // Failures here are noted on the node only; unlike the outer catch, they do
                    // not mark the inspection partial.
                    try
                    {
                        IList<ElementId> owners = owner.GetGeneratingElementIds(geometryObject);
                        foreach (ElementId id in owners)
                        {
                            node.GeneratingOrRelatedIds.Add(id.Number());
                            Record(doc.GetElement(id));
                            Relate(owner.Id, id, "Generating OR related element for " + node.Path, false);
                        }
                    }
                    catch (Exception ex) { node.Issues.Add("Generating identity unavailable: " + ex.Message); }
                    node.GraphicsStyleId = geometryObject.GraphicsStyleId.Number();
                    if (doc.GetElement(geometryObject.GraphicsStyleId) is GraphicsStyle style)
                        node.GraphicsCategory = style.GraphicsStyleCategory.Name;
                    if (geometryObject is GeometryInstance instance)
                    {
                        // The symbol is recorded and related as a reference only, since a
                        // GeometryInstance is not proof of a nested family instance.
                        ElementId symbol = instance.GetSymbolGeometryId().SymbolId;
                        node.SymbolId = symbol.Number();
                        Element symbolElement = doc.GetElement(symbol);
                        if (symbolElement == null) node.Issues.Add("Geometry symbol not exposed as an element in the current project; its metadata is unknown.");
                        Record(symbolElement);
                        Relate(owner.Id, symbol, "Geometry symbol reference; NOT an instance", false);
                        // Symbol geometry is in symbol coordinates, so the accumulated transform
                        // is composed with the instance transform before descending.
                        using (Transform next = world.Multiply(instance.Transform))
                        {
                            node.LocalToWorld = TransformValues(next);
                            using (GeometryElement child = instance.GetSymbolGeometry())
                            {
                                // Throwing sends this node to the outer catch, which marks the
                                // inspection partial under the node's path.
                                if (child == null) throw new InvalidOperationException("Symbol geometry unavailable.");
                                Walk(owner, child, next, node.Path, depth + 1);
                            }
                        }
                        // Skips the solid and mesh checks, which do not apply to an instance node.
                        continue;
                    }
                    var solid = geometryObject as Solid;
                    if (solid != null)
                    {
                        node.Faces = solid.Faces.Size;
                        node.Edges = solid.Edges.Size;
                        // Face-less solids leave volume, area, loop count and bounds unset.
                        if (node.Faces > 0)
                        {
                            node.LocalVolumeFt3 = solid.Volume;
                            // Volume scales by the absolute determinant: a uniform scale of 2
                            // gives 8, so 1 ft³ becomes 8 ft³, and mirrored transforms with
                            // negative determinants still give a positive volume.
                            node.WorldVolumeFt3 = Math.Abs(world.Determinant) * solid.Volume;
                            node.SurfaceAreaFt2 = solid.SurfaceArea;
                            node.FacesWithMultipleLoops = solid.Faces.Cast<Face>().Count(f => f.EdgeLoops.Size > 1);
                            using (BoundingBoxXYZ box = solid.GetBoundingBox())
                            {
                                // All 8 box corners go through the box's own transform and then
                                // the world transform, and their per-axis minima and maxima give a
                                // world-aligned box around the rotated one.
                                var points = new List<XYZ>();
                                foreach (double x in new double[] { box.Min.X, box.Max.X })
                                    foreach (double y in new double[] { box.Min.Y, box.Max.Y })
                                        foreach (double z in new double[] { box.Min.Z, box.Max.Z })
                                            points.Add(world.OfPoint(box.Transform.OfPoint(new XYZ(x, y, z))));
                                node.WorldBounds = new double[] {
                                    points.Min(p=>p.X), points.Min(p=>p.Y), points.Min(p=>p.Z),
                                    points.Max(p=>p.X), points.Max(p=>p.Y), points.Max(p=>p.Z)};
                            }
                        }
                    }
                    var mesh = geometryObject as Mesh;
                    if (mesh != null) node.Triangles = mesh.NumTriangles;
                }
                catch (Exception ex)
                {
                    result.Complete = false;
                    node.Issues.Add(ex.Message);
                    result.Issues.Add(node.Path + ": " + ex.Message);
                    if (clock.Elapsed.TotalSeconds > 30) throw;
                }
            }
        }
        /// <summary>
        /// Twelve values: the X, Y and Z basis vectors, then the origin.
        /// </summary>
        private static double[] TransformValues(Transform t)
        { return new double[] { t.BasisX.X, t.BasisX.Y, t.BasisX.Z,
            t.BasisY.X, t.BasisY.Y, t.BasisY.Z, t.BasisZ.X, t.BasisZ.Y, t.BasisZ.Z,
            t.Origin.X, t.Origin.Y, t.Origin.Z }; }
    }
}
