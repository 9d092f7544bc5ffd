/*
 * Keeps insulation run metadata in Revit extensible storage on each generated curve or filled
 * region. One entity holds the run id, mode, type id, serialized path, continuous flag and two
 * anchor points taken from the element's own geometry. A separate recipe entity holds the
 * serialized recipe and its type ids. Stamp and StampRecipe write these, and TryRead reads them
 * back, falling back to an older run schema. By default TryRead also moves the stored path and
 * recipe points by however the element's anchor segment has since been moved or rotated. The
 * lookup methods find run elements by run id or by type id, optionally limited to one view.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Holds one run as read by TryRead. Legacy is true when the older schema was used, and Recipe
    /// stays null when the element has no recipe entity.
    /// </summary>
    internal sealed class SmartInsulationRunRecord
    {
        public string RunId { get; set; }
        public string TypeId { get; set; }
        public SmartInsulationMode Mode { get; set; }
        public bool ContinuousPath { get; set; }
        public IList<XYZ> Path { get; set; }
        public bool Legacy { get; set; }
        public SmartInsulationRecipe Recipe { get; set; }
    }

    /// <summary>
    /// Stores the authoritative display-plane path in Revit's own project data.
    /// Generated curves/regions remain ordinary, editable-by-user geometry; a
    /// deliberately broken edit is rejected on later automatic updates.
    /// </summary>
    internal static class SmartInsulationStorage
    {
        /// <summary>
        /// These identify the current run schema, the older run schema read as a fallback, and the
        /// recipe schema.
        /// </summary>
        private static readonly Guid SchemaId = new Guid("49ed9acd-9b2f-4639-a7ee-2747e875a5ec");
        private static readonly Guid LegacySchemaId = new Guid("3332ef9c-46af-4f64-a610-7c87b4152cb5");
        private static readonly Guid RecipeSchemaId = new Guid("8f636b3f-e638-4011-8f50-7f6518c52203");

        /// <summary>
        /// Registers the recipe schema on first use. SetEntity replaces any earlier recipe entity
        /// on the element. The type ids are newline-joined so that GetStoredTypeIds can split them
        /// back.
        /// </summary>
        public static void StampRecipe(Element element, SmartInsulationRecipe recipe)
        {
            Schema schema = Schema.Lookup(RecipeSchemaId);
            if (schema == null)
            {
                SchemaBuilder builder = new SchemaBuilder(RecipeSchemaId);
                builder.SetSchemaName("ZENTANORSmartInsulationRecipeV1");
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.AddSimpleField("Recipe", typeof(string));
                builder.AddSimpleField("TypeIds", typeof(string));
                schema = builder.Finish();
            }
            Entity entity = new Entity(schema);
            entity.Set("Recipe", SmartInsulationRecipeCodec.Serialize(recipe));
            entity.Set("TypeIds", string.Join("\n", recipe.TypeIds));
            element.SetEntity(entity);
        }

        /// <summary>
        /// The anchors are read from the element's geometry at stamping time, so the element must
        /// already have its curve or boundary. A null TypeId is stored as an empty string.
        /// </summary>
        public static void Stamp(Element element, string runId, SmartInsulationSettings settings,
            IList<XYZ> worldPath, bool continuousPath)
        {
            Schema schema = GetSchema();
            Entity entity = new Entity(schema);
            entity.Set<string>(schema.GetField("RunId"), runId);
            entity.Set<string>(schema.GetField("Kind"), settings.Mode.ToString());
            entity.Set<string>(schema.GetField("TypeId"), settings.TypeId ?? string.Empty);
            entity.Set<string>(schema.GetField("Path"), SerializePath(worldPath));
            entity.Set<int>(schema.GetField("Continuous"), continuousPath ? 1 : 0);
            entity.Set<string>(schema.GetField("Anchors"), SerializePath(GetAnchors(element)));
            element.SetEntity(entity);
        }

        /// <summary>
        /// This overload always follows placement, so the returned path reflects where the element
        /// now sits.
        /// </summary>
        public static bool TryRead(Element element, out SmartInsulationRunRecord record)
        {
            return TryRead(element, true, out record);
        }

        public static bool TryRead(Element element, bool followPlacement, out SmartInsulationRunRecord record)
        {
            record = null;
            if (element == null) return false;
            Schema schema = Schema.Lookup(SchemaId);
            // The current schema is preferred. The legacy schema is used when the current one is
            // not registered or the element has no valid entity of it.
            bool isLegacy = schema == null || !element.GetEntity(schema).IsValid();
            if (isLegacy) schema = Schema.Lookup(LegacySchemaId);
            if (schema == null) return false;
            Entity entity = element.GetEntity(schema);
            if (!entity.IsValid()) return false;
            SmartInsulationMode mode;
            // An unrecognised Kind value makes the read fail rather than guessing a mode.
            if (!Enum.TryParse(entity.Get<string>(schema.GetField("Kind")), out mode)) return false;
            IList<XYZ> path = DeserializePath(entity.Get<string>(schema.GetField("Path")));
            // A path with fewer than two points, including an empty or unparsable one, counts as
            // no record.
            if (path.Count < 2) return false;
            IList<XYZ> storedDisplayPath = path;
            // Only current-schema records are moved to follow placement. Legacy paths are returned
            // as stored.
            if (!isLegacy && followPlacement)
                path = FollowPlacement(element,
                    path, DeserializePath(entity.Get<string>(schema.GetField("Anchors"))));
            record = new SmartInsulationRunRecord
            {
                RunId = entity.Get<string>(schema.GetField("RunId")),
                TypeId = entity.Get<string>(schema.GetField("TypeId")),
                Mode = mode,
                ContinuousPath = entity.Get<int>(schema.GetField("Continuous")) == 1,
                Path = path,
                Legacy = isLegacy
            };
            // Recipe points are plane coordinates in a frame based at the stored path start. They
            // are converted to world points with that frame, moved with the same anchors as the
            // path, then projected with a frame at the moved path start.
            Schema recipeSchema = Schema.Lookup(RecipeSchemaId);
            if (recipeSchema != null && element.GetEntity(recipeSchema).IsValid())
            {
                record.Recipe = SmartInsulationRecipeCodec.Deserialize(element.GetEntity(recipeSchema).Get<string>("Recipe"));
                if (followPlacement && !isLegacy)
                {
                    View view = SmartInsulationFamilyContext.DrawingView(element);
                    if (view == null) throw new InvalidOperationException("The insulation drawing view is unavailable.");
                    SmartInsulationViewFrame storedFrame = SmartInsulationFamilyContext.Frame(view, storedDisplayPath[0]);
                    SmartInsulationViewFrame storedRecipeFrame = SmartInsulationFamilyContext.Frame(view, path[0]);
                    IList<XYZ> anchors = DeserializePath(entity.Get<string>(schema.GetField("Anchors")));
                    var followed = record.Recipe.Parts.SelectMany(part => part.Path)
                        .Select(storedFrame.ToWorld).ToList();
                    List<InsulationPoint2> points = FollowPlacement(element, followed, anchors)
                        .Select(storedRecipeFrame.ToPlane).ToList();
                    // The flat point list is cut back into parts by each part's original count.
                    // For example, parts with 3 and 2 points take points 0–2 and 3–4.
                    int offset = 0;
                    foreach (InsulationRecipePart part in record.Recipe.Parts)
                    {
                        int count = part.Path.Count;
                        part.Path = points.GetRange(offset, count);
                        offset += count;
                    }
                }
            }
            return true;
        }

        public static IList<ElementId> FindRunElements(Document document, string runId)
        {
            if (string.IsNullOrEmpty(runId)) return new List<ElementId>();
            List<ElementId> result = new List<ElementId>();
            foreach (Element element in GetRunElements(document))
            {
                // The first schema with a valid entity decides each element, so an element
                // carrying both schemas is matched on the current schema only.
                foreach (Guid schemaId in new[] { SchemaId, LegacySchemaId })
                {
                    Schema schema = Schema.Lookup(schemaId);
                    if (schema == null) continue;
                    Entity entity = element.GetEntity(schema);
                    if (!entity.IsValid()) continue;
                    if (entity.Get<string>("RunId") == runId) result.Add(element.Id);
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns every element that carries either run schema entity, in any view.
        /// </summary>
        public static IList<Element> GetRunElements(Document document)
        {
            return new FilteredElementCollector(document)
                .WherePasses(new LogicalOrFilter(new ExtensibleStorageFilter(SchemaId),
                    new ExtensibleStorageFilter(LegacySchemaId))).ToElements();
        }

        public static string GetStoredTypeId(Element element)
        {
            if (element == null) return null;
            // The current schema is checked before the legacy one, mirroring TryRead.
            foreach (Guid schemaId in new[] { SchemaId, LegacySchemaId })
            {
                Schema schema = Schema.Lookup(schemaId);
                if (schema == null) continue;
                Entity entity = element.GetEntity(schema);
                if (entity.IsValid()) return entity.Get<string>("TypeId");
            }
            return null;
        }

        public static IList<ElementId> FindTypeElements(Document document, string typeId, ElementId ownerViewId)
        {
            if (string.IsNullOrEmpty(typeId)) return new List<ElementId>();
            FilteredElementCollector collector = new FilteredElementCollector(document)
                .WherePasses(new LogicalOrFilter(new ExtensibleStorageFilter(SchemaId),
                    new ExtensibleStorageFilter(LegacySchemaId)));
            // Outside model families, the search is limited to elements owned by the view. In a
            // model family, the drawing view is compared per element instead. A null or invalid
            // view id means no view restriction.
            if (ownerViewId != null && ownerViewId != ElementId.InvalidElementId &&
                !SmartInsulationFamilyContext.IsModelFamily(document)) collector.OwnedByView(ownerViewId);
            return collector.Where(element => GetStoredTypeIds(element).Contains(typeId) &&
                    (ownerViewId == null || ownerViewId == ElementId.InvalidElementId ||
                     !SmartInsulationFamilyContext.IsModelFamily(document) ||
                     (SmartInsulationFamilyContext.DrawingView(element) != null &&
                      SmartInsulationFamilyContext.DrawingView(element).Id == ownerViewId)))
                .Select(element => element.Id).ToList();
        }

        /// <summary>
        /// Recipe type ids take precedence, with empty entries from the split dropped. Otherwise
        /// the single stored type id is used, or an empty list when none exists.
        /// </summary>
        public static IList<string> GetStoredTypeIds(Element element)
        {
            Schema schema = Schema.Lookup(RecipeSchemaId);
            if (element != null && schema != null && element.GetEntity(schema).IsValid())
            {
                string[] ids = element.GetEntity(schema).Get<string>("TypeIds").Split('\n');
                return ids.Where(id => id.Length > 0).ToList();
            }
            string storedType = GetStoredTypeId(element);
            return storedType == null ? new List<string>() : new List<string> { storedType };
        }

        /// <summary>
        /// Anchors are the curve's two endpoints, or the endpoints of a region's first boundary
        /// curve. Boundaries are retried once after a regeneration when the document is modifiable.
        /// Any other element type throws.
        /// </summary>
        private static IList<XYZ> GetAnchors(Element element)
        {
            CurveElement curve = element as CurveElement;
            if (curve != null) return new List<XYZ>
            {
                curve.GeometryCurve.GetEndPoint(0), curve.GeometryCurve.GetEndPoint(1)
            };
            FilledRegion region = element as FilledRegion;
            if (region != null)
            {
                Curve first = region.GetBoundaries().SelectMany(loop => loop).FirstOrDefault();
                if (first == null && element.Document.IsModifiable)
                {
                    element.Document.Regenerate();
                    first = region.GetBoundaries().SelectMany(loop => loop).FirstOrDefault();
                }
                if (first == null) throw new InvalidOperationException("Revit did not provide the insulation region boundaries. The conversion was not completed; input paths were preserved.");
                return new List<XYZ> { first.GetEndPoint(0), first.GetEndPoint(1) };
            }
            throw new InvalidOperationException("Unsupported insulation element.");
        }

        /// <summary>
        /// Rebuilds each point in the element's current anchor frame. A point is split into
        /// components along the old axis, along normal × old axis, and along the normal, measured
        /// from old anchor 0. It is then rebuilt from new anchor 0 with the new axes. Example: old
        /// anchors (0,0,0)-(2,0,0), new anchors (5,0,0)-(5,2,0) and normal (0,0,1) map point
        /// (1,1,0) to (4,1,0).
        /// </summary>
        private static IList<XYZ> FollowPlacement(Element element,
            IList<XYZ> path, IList<XYZ> oldAnchors)
        {
            IList<XYZ> current = GetAnchors(element);
            if (oldAnchors.Count != 2)
                throw new InvalidOperationException("This chain has no valid placement anchors.");
            XYZ oldAxis = oldAnchors[1] - oldAnchors[0];
            XYZ newAxis = current[1] - current[0];
            // A change in anchor distance above 0.00001 means the boundary itself was edited,
            // which a rigid move or rotation cannot explain.
            if (Math.Abs(oldAxis.GetLength() - newAxis.GetLength()) > 0.00001)
                throw new InvalidOperationException("A generated boundary was edited manually. Redraw that chain before updating its type.");
            View view = SmartInsulationFamilyContext.DrawingView(element);
            if (view == null)
                throw new InvalidOperationException("The insulation drawing view is unavailable.");
            XYZ normal = view.ViewDirection.Normalize();
            oldAxis = oldAxis.Normalize(); newAxis = newAxis.Normalize();
            XYZ oldY = normal.CrossProduct(oldAxis), newY = normal.CrossProduct(newAxis);
            return path.Select(point => current[0] + newAxis * (point - oldAnchors[0]).DotProduct(oldAxis)
                + newY * (point - oldAnchors[0]).DotProduct(oldY)
                + normal * (point - oldAnchors[0]).DotProduct(normal)).ToList();
        }

        /// <summary>
        /// Builds the run schema only when lookup fails. The field names here must match the ones
        /// read in TryRead and the lookup methods.
        /// </summary>
        private static Schema GetSchema()
        {
            Schema schema = Schema.Lookup(SchemaId);
            if (schema != null) return schema;
            SchemaBuilder builder = new SchemaBuilder(SchemaId);
            builder.SetSchemaName("ZENTANORSmartInsulationChainV2");
            builder.SetVendorId("PRCS");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField("RunId", typeof(string));
            builder.AddSimpleField("Kind", typeof(string));
            builder.AddSimpleField("TypeId", typeof(string));
            builder.AddSimpleField("Path", typeof(string));
            builder.AddSimpleField("Continuous", typeof(int));
            builder.AddSimpleField("Anchors", typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// Writes points as "x,y,z" separated by ';' using invariant round-trip formatting. For
        /// example, (1,2.5,0) becomes "1,2.5,0". A null list gives an empty string.
        /// </summary>
        private static string SerializePath(IList<XYZ> points)
        {
            StringBuilder builder = new StringBuilder();
            if (points == null) return string.Empty;
            foreach (XYZ point in points)
            {
                if (builder.Length > 0) builder.Append(';');
                builder.Append(point.X.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                    .Append(point.Y.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                    .Append(point.Z.ToString("R", CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Entries that do not hold exactly three invariant-culture numbers are skipped silently,
        /// so damaged text yields a shorter list rather than an exception.
        /// </summary>
        private static IList<XYZ> DeserializePath(string text)
        {
            List<XYZ> points = new List<XYZ>();
            if (string.IsNullOrWhiteSpace(text)) return points;
            foreach (string raw in text.Split(';'))
            {
                string[] parts = raw.Split(',');
                double x, y, z;
                if (parts.Length == 3 &&
                    double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
                    double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) &&
                    double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                    points.Add(new XYZ(x, y, z));
            }
            return points;
        }
    }
}
