/*
 * Draws insulation into a Revit view as either a filled region (waterproofing) or a spline line
 * (thermal), then colours it and records what was drawn on the element. RenderRecipe handles
 * multi-part recipes; RenderChain handles one type along a world path, and it hands off to
 * RenderRecipe when the document is a model family. Both turn planner output from view-plane
 * points into world points and closed loops or splines. Both get their filled-region type or line
 * style from helpers that find or create them, matched first by a type id kept in extensible
 * storage. StampType and HasTypeId share that storage schema.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// All members are static and keep no state between calls, so each render looks up types and
    /// styles in the document again; callers must supply the open transaction that the element
    /// creation and renames require.
    /// </summary>
    internal static class SmartInsulationRenderer
    {
        /// <summary>
        /// Identifies the extensible-storage schema that StampType creates and HasTypeId reads,
        /// holding a single string field TypeId; changing it would orphan ids already stamped on
        /// types and styles.
        /// </summary>
        private static readonly System.Guid TypeSchemaId =
            new System.Guid("31ea61ae-354d-4d39-b8ca-2307e573f20b");

        public static Element RenderRecipe(Document document, View view, SmartInsulationRecipe recipe,
            SmartInsulationTypeLibrary library, string runId, XYZ pointOnPlane = null)
        {
            var frame = SmartInsulationFamilyContext.Frame(view, pointOnPlane);
            var profile = new SmartInsulationRecipeProfile(recipe, library, 0.0032808398950131233);
            var displayBase = profile.DisplayType;
            // With one type the profile's own definition is used; with several, a synthetic
            // "mixed" definition copies its mode, width, density and colour, and is named from the
            // RGB part only, e.g. ColorArgb 0xFF336699 masks to 0x336699 and prints "336699".
            var displayType = recipe.TypeIds.Count() == 1
                ? displayBase
                : new SmartInsulationTypeDefinition("zentanor-si-mixed-" + displayBase.Mode + "-" + displayBase.ColorArgb,
                    "Mixed " + displayBase.Mode + " " +
                    (displayBase.ColorArgb & 0xffffff).ToString("X6"),
                    displayBase.Mode, displayBase.WidthMillimeters,
                    displayBase.DensityPerMeter, displayBase.ColorArgb);
            Element element;
            if (displayBase.Mode == SmartInsulationMode.Waterproofing)
            {
                var plan = SmartInsulationRecipePlanner.Waterproof(profile, 0.000984251968503937);
                var loops = new List<CurveLoop>();
                foreach (var source in plan.Loops)
                {
                    var points = new List<XYZ>();
                    foreach (var point in source.Points)
                    {
                        var world = frame.ToWorld(point);
                        // Points closer than Revit's short-curve tolerance to the previous kept
                        // point are dropped, so no zero-length line reaches CurveLoop.
                        if (points.Count == 0 || points.Last().DistanceTo(world)
                            > document.Application.ShortCurveTolerance) points.Add(world);
                    }
                    // Trailing points that land on the first point are removed because the loop is
                    // closed by the modulo wrap below; keeping them would make a degenerate
                    // closing edge.
                    while (points.Count > 2 && points[0].DistanceTo(points.Last())
                        <= document.Application.ShortCurveTolerance) points.RemoveAt(points.Count - 1);
                    if (points.Count < 3) throw new InvalidOperationException(
                        "A recipe boundary is below Revit's geometry tolerance.");
                    var loop = new CurveLoop();
                    // Edge i joins point i to point i+1, and the last edge wraps to point 0, so
                    // three points give three edges and a closed triangle.
                    for (int i = 0; i < points.Count; i++) loop.Append(Line.CreateBound(
                        points[i], points[(i + 1) % points.Count]));
                    loops.Add(loop);
                }
                var type = GetWaterproofType(document, displayType);
                element = SmartInsulationWaterDiagnostic.Create(document, view, type.Id, frame, loops);
            }
            else
            {
                // The direct thermal planner is used only when there is a single type and every
                // part is staggered with round corners and automatic or no entry corners; any
                // other mix goes through the recipe planner.
                var simpleOrientedHull = recipe.TypeIds.Count() == 1
                    && recipe.Parts.All(p => p.Options.Location == InsulationLocation.Stagger
                        && p.Options.Corner == InsulationCorner.Round
                        && (p.EntryOptions == null || p.EntryOptions.Corner == InsulationCorner.Automatic));
                var thermal = simpleOrientedHull
                    ? SmartInsulationThermalPlanner.Create(recipe.Path, displayType.ToSettings().WidthFeet,
                        displayType.ToSettings().RepeatsPerFoot)
                    : SmartInsulationRecipePlanner.Thermal(profile);
                var points = thermal.Select(frame.ToWorld).ToList();
                // The planned points are fitted with a non-periodic Hermite spline and converted
                // to a NURBS curve, so the curve runs through every planned point.
                var spline = HermiteSpline.Create(points, false);
                var curve = NurbSpline.CreateCurve(spline);
                CurveElement detail;
                // In model families the curve becomes symbolic on a plane through the frame
                // origin; otherwise it is a detail curve made through FamilyCreate or Create
                // depending on the document kind.
                if (SmartInsulationFamilyContext.IsModelFamily(document))
                    detail = document.FamilyCreate.NewSymbolicCurve(curve,
                        SmartInsulationFamilyContext.CreatePlane(document, view,
                            frame.ToWorld(new InsulationPoint2(0, 0))));
                else
                    detail = document.IsFamilyDocument
                        ? document.FamilyCreate.NewDetailCurve(view, curve)
                        : document.Create.NewDetailCurve(view, curve);
                if (detail == null)
                {
                    throw new InvalidOperationException(
                        "Revit did not create the complete thermal recipe curve.");
                }
                detail.LineStyle = GetThermalStyle(document, displayType);
                element = detail;
            }
            SmartInsulationFamilyContext.StampView(element, view);
            var overrides = SmartInsulationFamilyContext.Overrides(view, element.Id);
            // The override colour comes from displayBase; the mixed definition copies that colour,
            // so it matches the line style or fill colour either way.
            overrides.SetProjectionLineWeight(1); overrides.SetProjectionLineColor(ToColor(displayBase.ColorArgb));
            SmartInsulationFamilyContext.SetOverrides(view, element.Id, overrides);
            // When no runId is given, a fresh GUID in "N" format (32 hex digits, no hyphens)
            // groups this element on its own; the stored path is the recipe path in world
            // coordinates.
            SmartInsulationStorage.Stamp(element, runId ?? System.Guid.NewGuid().ToString("N"),
                displayBase.ToSettings(), recipe.Path.Select(frame.ToWorld).ToList(), true);
            SmartInsulationStorage.StampRecipe(element, recipe);
            return element;
        }

        public static Element RenderChain(Document document, View view, IList<XYZ> worldPath,
            SmartInsulationTypeDefinition definition, string runId)
        {
            // Model families take the recipe route so the symbolic-curve and view-stamping steps
            // apply; worldPath must hold at least one point, since its first point anchors the
            // frame.
            if (SmartInsulationFamilyContext.IsModelFamily(document))
            {
                var modelFrame = SmartInsulationFamilyContext.Frame(view, worldPath[0]);
                var modelRecipe = new SmartInsulationRecipe();
                // The single definition becomes a one-part recipe whose path is projected onto the
                // plane through the first point, with that definition as the library's only and
                // default type.
                modelRecipe.Parts.Add(new InsulationRecipePart {
                    TypeId = definition.Id,
                    Path = worldPath.Select(modelFrame.ToPlane).ToList() });
                return RenderRecipe(document, view, modelRecipe, new SmartInsulationTypeLibrary(
                    new[] { definition }, definition.Id), runId, worldPath[0]);
            }
            var settings = definition.ToSettings();
            // Outside model families the frame is built without an anchor point.
            var frame = new SmartInsulationViewFrame(view, null);
            var path = worldPath.Select(frame.ToPlane).ToList();
            Element element;
            if (settings.Mode == SmartInsulationMode.Waterproofing)
            {
                var plan = WaterproofRibbonPlanner.Create(path, settings.WidthFeet,
                    settings.RepeatsPerFoot, 0.5, true);
                var loops = new List<CurveLoop>();
                foreach (var source in plan.Loops)
                {
                    var points = new List<XYZ>();
                    foreach (var point in source.Points)
                    {
                        var world = frame.ToWorld(point);
                        // Same cleanup as in RenderRecipe: near-duplicate neighbours are dropped,
                        // closing duplicates trimmed, and fewer than three points is an error.
                        if (points.Count == 0 || world.DistanceTo(points[points.Count - 1])
                            > document.Application.ShortCurveTolerance) points.Add(world);
                    }
                    while (points.Count > 2 && points[0].DistanceTo(points[points.Count - 1])
                        <= document.Application.ShortCurveTolerance) points.RemoveAt(points.Count - 1);
                    if (points.Count < 3) throw new InvalidOperationException(
                        "The selected width or dash length is below Revit's geometry tolerance.");
                    var loop = new CurveLoop();
                    for (int i = 0; i < points.Count; i++)
                    {
                        var start = points[i];
                        var end = points[(i + 1) % points.Count];
                        // Each edge, including the wrapping one, is checked again so that a
                        // too-short edge gives a message about width and density instead of a
                        // Revit failure.
                        if (start.DistanceTo(end)
                            <= document.Application.ShortCurveTolerance) throw new InvalidOperationException(
                            "A ribbon boundary is smaller than Revit's curve tolerance. Increase width or reduce density.");
                        loop.Append(Line.CreateBound(start, end));
                    }
                    loops.Add(loop);
                }
                var type = GetWaterproofType(document, definition);
                // Here a plain filled region is created in the view, while RenderRecipe creates
                // its region through the water diagnostic helper.
                element = FilledRegion.Create(document, type.Id, view.Id, loops);
            }
            else
            {
                var thermal = SmartInsulationThermalPlanner.Create(path,
                    settings.WidthFeet, settings.RepeatsPerFoot);
                var points = thermal.Select(frame.ToWorld).ToList();
                var spline = HermiteSpline.Create(points, false);
                var curve = NurbSpline.CreateCurve(spline);
                var detail = document.IsFamilyDocument
                    ? document.FamilyCreate.NewDetailCurve(view, curve)
                    : document.Create.NewDetailCurve(view, curve);
                if (detail == null) throw new InvalidOperationException(
                    "Revit could not create the custom thermal spline in this view.");
                detail.LineStyle = GetThermalStyle(document, definition);
                element = detail;
            }
            var overrides = SmartInsulationFamilyContext.Overrides(view, element.Id);
            overrides.SetProjectionLineColor(ToColor(definition.ColorArgb));
            overrides.SetProjectionLineWeight(1);
            SmartInsulationFamilyContext.SetOverrides(view, element.Id, overrides);
            // Unlike RenderRecipe, no view stamp or recipe is stored, and the caller's world path
            // is stored as given.
            SmartInsulationStorage.Stamp(element, runId ?? System.Guid.NewGuid().ToString("N"),
                settings, worldPath, true); return element;
        }

        /// <summary>
        /// Every filled-region type stamped with the definition's id is renamed, so duplicates
        /// sharing an id all get the same name.
        /// </summary>
        public static void SynchronizeTypeName(Document document, SmartInsulationTypeDefinition definition)
        {
            foreach (FilledRegionType type in new FilteredElementCollector(document)
                .OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>())
            {
                if (HasTypeId(type, definition.Id)) type.Name = TypeName(definition);
            }
        }

        private static string TypeName(SmartInsulationTypeDefinition definition)
        {
            return "ZENTANOR SI - " + definition.Name;
        }

        private static FilledRegionType GetWaterproofType(Document document,
            SmartInsulationTypeDefinition definition)
        {
            var types = new FilteredElementCollector(document).OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>().ToList();
            // Lookup order: a type stamped with the id, then a type named "ZENTANOR Smart
            // Insulation - " plus the id; both of these are then renamed, restyled and stamped
            // below.
            var result = types.FirstOrDefault(item => HasTypeId(item, definition.Id)) ??
                types.FirstOrDefault(item => item.Name == "ZENTANOR Smart Insulation - " + definition.Id);
            if (result == null)
            {
                // A type that only matches the display name, ignoring case, is returned as it is,
                // without restyling, stamping or comment update.
                var named = types.FirstOrDefault(item =>
                    item.Name.Equals(TypeName(definition), StringComparison.OrdinalIgnoreCase));
                if (named != null) return named;
            }
            if (result == null)
            {
                if (types.Count == 0) throw new InvalidOperationException(
                    "This document needs a Filled Region type before drawing waterproof insulation.");
                // With no match, the first filled-region type in the document is duplicated under
                // the display name; an empty document throws instead.
                result = types[0].Duplicate(TypeName(definition)) as FilledRegionType;
            }
            result.Name = TypeName(definition);
            var solid = new FilteredElementCollector(document).OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>().FirstOrDefault(item => item.GetFillPattern().IsSolidFill);
            if (solid == null) throw new InvalidOperationException("No solid fill pattern is available.");
            // Masking is switched on only in family documents; the background pattern is cleared
            // so the solid foreground fill in the definition's colour is the only fill.
            result.IsMasking = document.IsFamilyDocument;
            result.ForegroundPatternId = solid.Id;
            result.ForegroundPatternColor = ToColor(definition.ColorArgb);
            result.BackgroundPatternId = ElementId.InvalidElementId;
            StampType(result, definition.Id);
            // The id is also written into the type comments when that parameter exists and is
            // writable, which makes it visible in the properties.
            var comments = result.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS);
            if (comments != null && !comments.IsReadOnly)
                comments.Set("ZENTANOR Smart Insulation Type ID: " + definition.Id);
            return result;
        }

        private static GraphicsStyle GetThermalStyle(Document document,
            SmartInsulationTypeDefinition definition)
        {
            // Model families put the subcategory under the family's own category; other documents
            // use the Lines category.
            var category = SmartInsulationFamilyContext.IsModelFamily(document)
                ? document.OwnerFamily.FamilyCategory
                : document.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
            Category subcategory = null;
            foreach (Category item in category.SubCategories)
            {
                // A subcategory is matched by the type id stamped on its projection graphics
                // style; if none matches, a name match returns that style without updating its
                // colour, weight or stamp.
                if (HasTypeId(item.GetGraphicsStyle(GraphicsStyleType.Projection), definition.Id))
                {
                    subcategory = item; break;
                }
            }
            if (subcategory == null)
            {
                foreach (Category item in category.SubCategories)
                {
                    if (item.Name.Equals(TypeName(definition), StringComparison.OrdinalIgnoreCase))
                        return item.GetGraphicsStyle(GraphicsStyleType.Projection);
                }
            }
            if (subcategory == null)
                subcategory = document.Settings.Categories.NewSubcategory(category, TypeName(definition));
            subcategory.LineColor = ToColor(definition.ColorArgb);
            subcategory.SetLineWeight(1, GraphicsStyleType.Projection);
            var style = subcategory.GetGraphicsStyle(GraphicsStyleType.Projection);
            StampType(style, definition.Id); return style;
        }

        private static Color ToColor(int argb)
        {
            // Alpha is discarded and red, green and blue are taken from bits 16–23, 8–15 and 0–7,
            // e.g. 0xFF336699 gives (51, 102, 153).
            return new Color((byte)((argb >> 16) & 255), (byte)((argb >> 8) & 255), (byte)(argb & 255));
        }

        private static bool HasTypeId(Element element, string typeId)
        {
            var schema = Schema.Lookup(TypeSchemaId);
            // Before any type has been stamped the schema is not registered, so every element
            // reads as unmatched.
            if (schema == null || element == null) return false;
            var entity = element.GetEntity(schema);
            // GetEntity yields an invalid entity when the element carries no data for the schema,
            // which the IsValid check turns into false.
            return entity.IsValid() && entity.Get<string>("TypeId") == typeId;
        }

        private static void StampType(Element element, string typeId)
        {
            var schema = Schema.Lookup(TypeSchemaId);
            // The schema is built on first use with public read and write access and one string
            // field, and is then reused by later lookups.
            if (schema == null)
            {
                var builder = new SchemaBuilder(TypeSchemaId);
                builder.SetSchemaName("ZENTANORSmartInsulationTypeIdentity");
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.AddSimpleField("TypeId", typeof(string)); schema = builder.Finish();
            }
            // SetEntity replaces any earlier entity of this schema on the element, so re-stamping
            // overwrites the id.
            var entity = new Entity(schema); entity.Set("TypeId", typeId); element.SetEntity(entity);
        }
    }
}
