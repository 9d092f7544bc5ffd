/*
 * Builds a read-only inventory of one in-place family instance's hierarchy into a
 * PartsInspectionRecord attached to the report, then writes a summary and one message per
 * relation, element, geometry node and issue. Inspect drives the order: it records the instance,
 * type and family, expands subcomponents recursively, adds logical dependents of those three
 * roots, and walks the geometry of the root and of every confirmed child. The recorded and
 * traversed sets keep elements and subcomponent expansion from repeating. Budget consults
 * PartsInspectionPolicy with the running element and geometry counts, depth and elapsed time, and
 * throws to stop the walk; Inspect catches that and marks the result partial.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Zalnetra.InPlaceFamilies
{
    internal sealed class PartsInspector
    {
        private readonly Document doc;
        private readonly AuditReport report;
        private readonly PartsInspectionRecord result;
        /// <summary>
        /// Started at construction; its elapsed seconds feed Budget and the 30-second rethrow in
        /// Walk.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Ids already given an element record; checked first in Record so each element is recorded
        /// once and the type recursion cannot loop.
        /// </summary>
        private readonly HashSet<long> recorded = new HashSet<long>();
        /// <summary>
        /// Instances whose subcomponents were already expanded, so a cycle in SuperComponent links
        /// cannot recurse forever.
        /// </summary>
        private readonly HashSet<long> traversed = new HashSet<long>();

        private PartsInspector(Document doc, AuditReport report, PartsInspectionRecord result)
        {
            this.doc = doc;
            this.report = report;
            this.result = result;
        }

        /// <summary>
        /// Requires exactly one selected id. A non-in-place selection is accepted only when its
        /// ZENTANOR_Original_Element_UniqueId parameter resolves to an in-place family instance, which
        /// is then inspected instead. Errors during the walk mark the result partial rather than
        /// propagating.
        /// </summary>
        public static string Inspect(Document doc, IList<ElementId> selected, AuditReport report)
        {
            if (selected.Count != 1)
                throw new InvalidOperationException("Select exactly ONE original in-place assembly, then reopen the tool and choose Inspect Parts.");
            FamilyInstance source = doc.GetElement(selected[0]) as FamilyInstance;
            if (source == null)
                throw new InvalidOperationException("Select the outer in-place assembly, not an imported object inside Edit In-Place.");
            if (!source.Symbol.Family.IsInPlace)
            {
                // The mapping is used only when exactly one such parameter exists with string
                // storage; its value is resolved as a unique id through GetElement(string).
                IList<Parameter> original = source.GetParameters("ZENTANOR_Original_Element_UniqueId");
                FamilyInstance imported = original.Count == 1 && original[0].StorageType == StorageType.String
                    ? doc.GetElement(original[0].AsString()) as FamilyInstance
                    : null;
                if (imported == null || !imported.Symbol.Family.IsInPlace)
                    throw new InvalidOperationException("The original in-place assembly is required for source hierarchy inspection.");
                report.Messages.Add("Selected replacement " + source.Id.Number() + " mapped to its retained original " + imported.Id.Number() + ".");
                source = imported;
            }
            // SelectedId keeps what the user picked, while OriginalId and OriginalUniqueId name
            // the in-place instance actually inspected, which differ after the mapping above.
            var result = new PartsInspectionRecord { SelectedId = selected[0].Number(), OriginalId = source.Id.Number(), OriginalUniqueId = source.UniqueId };
            // Attached before the walk, so whatever is gathered before an exception still reaches
            // the report.
            report.PartsInspection = result;
            var inspector = new PartsInspector(doc, report, result);
            try
            {
                // Record also records each element's type, so calls for elements already recorded
                // return at the recorded check.
                inspector.Record(source);
                inspector.Record(source.Symbol);
                inspector.Record(source.Symbol.Family);
                // Relate ignores a repeat of the same parent, child and evidence, so this does not
                // duplicate the relation Record already added.
                inspector.Relate(source.Id, source.Symbol.Id, "Instance type", false);
                inspector.Relate(source.Symbol.Id, source.Symbol.Family.Id, "Type belongs to family", false);
                inspector.Subcomponents(source, 0);
                foreach (Element root in new Element[] { source, source.Symbol, source.Symbol.Family })
                    inspector.Dependencies(root);
                inspector.Geometry(source);
                // ToList snapshots the confirmed children first, because Geometry adds relations
                // while the loop runs; only children that are FamilyInstances are walked.
                foreach (var child in result.Relations.Where(r => r.ConfirmedSubcomponent).Select(r => r.Child).Distinct().ToList())
                    if (doc.GetElement(ReFamilyApi.Id(child)) is FamilyInstance childInstance)
                        inspector.Geometry(childInstance);
            }
            catch (Exception ex)
            {
                // Any exception, including the budget stop, skips the remaining steps but keeps
                // what was already recorded.
                result.Complete = false;
                result.Issues.Add(ex.Message);
            }
            report.Outcome = result.Complete ? "PARTS INSPECTION COMPLETE; READ ONLY; NO NESTED CONVERSION" : "PARTS INSPECTION PARTIAL; READ ONLY; NO NESTED CONVERSION";
            string display =
                "Original: " + source.Id.Number() + " | " + source.Symbol.Family.Name +
                "\r\nConfirmed native subcomponents: " + result.Relations.Where(r => r.ConfirmedSubcomponent).Select(r => r.Child).Distinct().Count() +
                "\r\nImport records encountered: " + result.Elements.Count(e => e.IsImport) +
                "\r\nRoot geometric solids: " + result.Geometry.Count(g => g.GeometryOwnerId == source.Id.Number() && g.Kind == "Solid" && g.LocalVolumeFt3 > 0) +
                "\r\nRoot geometry-instance nodes: " + result.Geometry.Count(g => g.GeometryOwnerId == source.Id.Number() && g.Kind == "GeometryInstance") +
                "\r\nInspection: " + (result.Complete ? "Complete within accessible project data" : "Partial; see limitations");
            report.Messages.Add(display);
            report.Messages.Add("Geometry nodes, logical dependencies and generating/related IDs are NOT automatically independent physical pieces or nested family instances. No hole/fastener identity was inferred from shape.");
            report.Messages.Add("Symbol-space geometry is recorded with its accumulated transform. Root/child geometry may overlap; volumes are NOT added together as assembly weight. No family editor, explosion, transaction, deletion, view change or model save.");
            foreach (PartRelationRecord r in result.Relations)
                report.Messages.Add("Relation " + r.Parent + " -> " + r.Child + " | " + r.Evidence + " | confirmed subcomponent: " + r.ConfirmedSubcomponent);
            foreach (PartElementRecord e in result.Elements)
                report.Messages.Add("Element " + e.Id + " | " + e.Class + " | " + e.Name + " | " + e.Category + " | in-place=" + e.InPlace + " | shared=" + e.Shared + " | populated parameters=" + e.PopulatedParameters + " | data complete=" + e.ParametersComplete);
            // Volume uses the round-trip "R" format with invariant culture, and prints n/a where
            // no world volume was computed.
            foreach (PartGeometryRecord g in result.Geometry)
                report.Messages.Add("Geometry " + g.Path + " | " + g.Kind + " | symbol=" + g.SymbolId + " | volume ft3=" + (g.WorldVolumeFt3 == null ? "n/a" : g.WorldVolumeFt3.Value.ToString("R", CultureInfo.InvariantCulture)) + " | faces=" + g.Faces + " | faces with multiple loops=" + g.FacesWithMultipleLoops + " | generating/related IDs=" + string.Join(",", g.GeneratingOrRelatedIds.Select(i => i.ToString()).ToArray()) + (g.Issues.Count == 0 ? "" : " | " + string.Join("; ", g.Issues.ToArray())));
            foreach (string issue in result.Issues)
                report.Messages.Add("Hierarchy limitation: " + issue);
            return display;
        }

        /// <summary>
        /// Throwing here is the only way the walk stops early; Inspect turns the exception into a
        /// partial result.
        /// </summary>
        private void Budget(int depth)
        {
            if (!PartsInspectionPolicy.WithinBudget(result.Elements.Count, result.Geometry.Count, depth, clock.Elapsed.TotalSeconds))
                throw new InvalidOperationException("Parts inspection budget reached; remaining hierarchy is unknown, not empty.");
        }

        private void Record(Element element)
        {
            // Null is ignored, since GetElement returns null for ids without an element in this
            // document.
            if (element == null || recorded.Contains(element.Id.Number()))
                return;
            Budget(0);
            // Marked before the type is recorded below, so a type whose type id leads back here
            // returns immediately.
            recorded.Add(element.Id.Number());
            var record = new PartElementRecord
            {
                Id = element.Id.Number(), UniqueId = element.UniqueId, Class = element.GetType().FullName, Name = element.Name,
                Category = element.Category == null ? "<none>" : element.Category.Name, TypeId = element.GetTypeId().Number()
            };
            result.Elements.Add(record);
            FamilyInstance instance = element as FamilyInstance;
            Family family = element as Family;
            // The owning family comes from the instance's symbol, from a symbol, or from the
            // element itself when it is a Family.
            if (instance != null)
            {
                family = instance.Symbol.Family;
                if (instance.SuperComponent != null)
                    record.SuperComponentId = instance.SuperComponent.Id.Number();
            }
            FamilySymbol symbol = element as FamilySymbol;
            if (symbol != null)
                family = symbol.Family;
            if (family != null)
            {
                record.FamilyId = family.Id.Number();
                record.InPlace = family.IsInPlace;
                Parameter shared = family.get_Parameter(BuiltInParameter.FAMILY_SHARED);
                // Shared stays null when the parameter is missing, has no value or is not integer
                // storage; otherwise any nonzero integer means true.
                record.Shared = shared != null && shared.HasValue && shared.StorageType == StorageType.Integer ? (bool?)(shared.AsInteger() != 0) : null;
            }
            ImportInstance import = element as ImportInstance;
            if (import != null)
            {
                record.IsImport = true;
                record.Linked = import.IsLinked;
            }
            ElementDataRecord parameterData = ParameterInventory.ReadElement(element, "Hierarchy element");
            report.ParameterData.Add(parameterData);
            // Complete means no element-level issues and no parameter issue other than those
            // starting with "Display value:", which are tolerated.
            record.ParametersComplete = parameterData.Issues.Count == 0 && !parameterData.Parameters.Any(p => p.Issues.Any(i => !i.StartsWith("Display value:", StringComparison.Ordinal)));
            // A string parameter counts as populated only when its raw value is non-empty; other
            // storage types need only HasValue.
            record.PopulatedParameters = parameterData.Parameters.Count(p => p.HasValue && (p.Storage != "String" || !string.IsNullOrEmpty(p.RawValue)));
            if (!record.ParametersComplete)
            {
                result.Complete = false;
                result.Issues.Add("Parameter inventory incomplete for element " + record.Id);
            }
            Element type = doc.GetElement(element.GetTypeId());
            // The id comparison skips an element that reports itself as its own type.
            if (type != null && type.Id != element.Id)
            {
                Record(type);
                Relate(element.Id, type.Id, "Instance type", false);
            }
        }

        private void Relate(ElementId parent, ElementId child, string evidence, bool confirmed)
        {
            // Linear scan over all relations; the same pair may still appear again under a
            // different evidence text.
            if (result.Relations.Any(r => r.Parent == parent.Number() && r.Child == child.Number() && r.Evidence == evidence))
                return;
            result.Relations.Add(new PartRelationRecord { Parent = parent.Number(), Child = child.Number(), Evidence = evidence, ConfirmedSubcomponent = confirmed });
        }

        private void Subcomponents(FamilyInstance parent, int depth)
        {
            Budget(depth);
            // HashSet.Add returns false for an instance already expanded, ending that branch.
            if (!traversed.Add(parent.Id.Number()))
                return;
            foreach (ElementId childId in parent.GetSubComponentIds())
            {
                Budget(depth);
                Element child = doc.GetElement(childId);
                Record(child);
                FamilyInstance childInstance = child as FamilyInstance;
                // The child's SuperComponent id is null when the child is not a FamilyInstance or
                // has no super component; PartsInspectionPolicy decides confirmation from both ids
                // and this value.
                long? super = childInstance != null && childInstance.SuperComponent != null ? (long?)childInstance.SuperComponent.Id.Number() : null;
                bool confirmed = PartsInspectionPolicy.IsConfirmedChild(parent.Id.Number(), childId.Number(), super, true);
                Relate(parent.Id, childId, "GetSubComponentIds / SuperComponent", confirmed);
                // Depth grows by one per nesting level so Budget can apply the policy's depth
                // limit.
                if (childInstance != null)
                    Subcomponents(childInstance, depth + 1);
            }
        }

        private void Dependencies(Element root)
        {
            Budget(0);
            // A null filter asks for every dependent element; each one is recorded and related but
            // never marked as a confirmed subcomponent.
            foreach (ElementId id in root.GetDependentElements(null))
            {
                Budget(0);
                Record(doc.GetElement(id));
                Relate(root.Id, id, "Logical dependency; NOT proof of nesting", false);
            }
        }

        private void Geometry(FamilyInstance owner)
        {
            Budget(0);
            using (Options options = new Options { DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false, ComputeReferences = true })
            using (GeometryElement geometry = owner.get_Geometry(options))
            {
                if (geometry == null)
                {
                    result.Complete = false;
                    result.Issues.Add("Geometry unavailable for " + owner.Id.Number());
                    return;
                }
                // The root path is the owner's id, and the identity transform leaves the first
                // level in the coordinates get_Geometry returns.
                Walk(owner, geometry, Transform.Identity, owner.Id.Number().ToString(CultureInfo.InvariantCulture), 0);
            }
        }

        private void Walk(FamilyInstance owner, GeometryElement geometry, Transform world, string parentPath, int depth)
        {
            Budget(depth);
            // Siblings are numbered from 1, so a path like 123/2/1 is the first object inside the
            // second top-level object of owner 123.
            int sibling = 0;
            foreach (GeometryObject obj in geometry)
            {
                Budget(depth);
                PartGeometryRecord item = new PartGeometryRecord
                {
                    GeometryOwnerId = owner.Id.Number(), Path = parentPath + "/" + (++sibling).ToString(CultureInfo.InvariantCulture),
                    ParentPath = parentPath, Kind = obj.GetType().Name, LocalToWorld = TransformValues(world)
                };
                result.Geometry.Add(item);
                try
                {
                    try
                    {
                        // A failure here is noted on this item only, so the style, symbol and
                        // solid data below are still read.
                        foreach (ElementId id in owner.GetGeneratingElementIds(obj))
                        {
                            item.GeneratingOrRelatedIds.Add(id.Number());
                            Record(doc.GetElement(id));
                            Relate(owner.Id, id, "Generating OR related element for " + item.Path, false);
                        }
                    }
                    catch (Exception ex) { item.Issues.Add("Generating identity unavailable: " + ex.Message); }
                    item.GraphicsStyleId = obj.GraphicsStyleId.Number();
                    if (doc.GetElement(obj.GraphicsStyleId) is GraphicsStyle style)
                        item.GraphicsCategory = style.GraphicsStyleCategory.Name;
                    if (obj is GeometryInstance geometryInstance)
                    {
                        ElementId symbolId = geometryInstance.GetSymbolGeometryId().SymbolId;
                        item.SymbolId = symbolId.Number();
                        Element symbol = doc.GetElement(symbolId);
                        if (symbol == null)
                            item.Issues.Add("Geometry symbol not exposed as an element in the current project; its metadata is unknown.");
                        // A null symbol passes through Record without effect, leaving only the
                        // issue above.
                        Record(symbol);
                        Relate(owner.Id, symbolId, "Geometry symbol reference; NOT an instance", false);
                        // The instance transform is composed onto the accumulated one, so nested
                        // symbol geometry carries every enclosing transform; LocalToWorld is
                        // overwritten with this product.
                        using (Transform childWorld = world.Multiply(geometryInstance.Transform))
                        {
                            item.LocalToWorld = TransformValues(childWorld);
                            using (GeometryElement symbolGeometry = geometryInstance.GetSymbolGeometry())
                            {
                                if (symbolGeometry == null)
                                    throw new InvalidOperationException("Symbol geometry unavailable.");
                                Walk(owner, symbolGeometry, childWorld, item.Path, depth + 1);
                            }
                        }
                    }
                    else if (obj is Solid solid)
                    {
                        item.Faces = solid.Faces.Size;
                        item.Edges = solid.Edges.Size;
                        // Solids with no faces get no volume, area or bounds.
                        if (item.Faces > 0)
                        {
                            item.LocalVolumeFt3 = solid.Volume;
                            // The determinant is the volume scale of the accumulated transform: a
                            // uniform scale of 2 gives 8, so 1.5 ft3 becomes 12 ft3; Abs keeps
                            // mirrored transforms, whose determinant is negative, from giving
                            // negative volume.
                            item.WorldVolumeFt3 = Math.Abs(world.Determinant) * solid.Volume;
                            item.SurfaceAreaFt2 = solid.SurfaceArea;
                            item.FacesWithMultipleLoops = solid.Faces.Cast<Face>().Count(f => f.EdgeLoops.Size > 1);
                            using (BoundingBoxXYZ box = solid.GetBoundingBox())
                            {
                                var pts = new List<XYZ>();
                                // All eight box corners pass through the box's own transform and
                                // then the accumulated one, and the world-space min and max of
                                // those points form an axis-aligned box stored as minX, minY,
                                // minZ, maxX, maxY, maxZ.
                                foreach (double x in new[] { box.Min.X, box.Max.X }) foreach (double y in new[] { box.Min.Y, box.Max.Y }) foreach (double z in new[] { box.Min.Z, box.Max.Z })
                                    pts.Add(world.OfPoint(box.Transform.OfPoint(new XYZ(x, y, z))));
                                item.WorldBounds = new[] { pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z), pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z) };
                            }
                        }
                    }
                    else if (obj is Mesh mesh)
                        item.Triangles = mesh.NumTriangles;
                }
                catch (Exception ex)
                {
                    result.Complete = false;
                    item.Issues.Add(ex.Message);
                    result.Issues.Add(item.Path + ": " + ex.Message);
                    // Up to 30 seconds an error only marks this item and the walk continues with
                    // the next sibling; after that it is rethrown to end the inspection.
                    if (clock.Elapsed.TotalSeconds > 30) throw;
                }
            }
        }

        private static double[] TransformValues(Transform t)
        {
            // Twelve values: BasisX, BasisY, BasisZ and Origin, each as X, Y, Z.
            return new double[] { t.BasisX.X, t.BasisX.Y, t.BasisX.Z, t.BasisY.X, t.BasisY.Y, t.BasisY.Z, t.BasisZ.X, t.BasisZ.Y, t.BasisZ.Z, t.Origin.X, t.Origin.Y, t.Origin.Z };
        }
    }
}
