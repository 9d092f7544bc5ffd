/*
 * Reads a Revit document into the choices offered for sheet preparation: non-template sheets,
 * title-block types, text note types, linear dimension types, viewport types, and one bundle per
 * opening output with its existing plan, elevation and section views. Viewport types are gathered
 * from several sources into one dictionary keyed by element id value, so each type is listed once.
 * Opening outputs are expanded, deduplicated, and matched to the newest existing view of each
 * kind. Every list is sorted case-insensitively under the current culture before return, and
 * SheetPreparationSettingsStore.NormalizeForCatalog checks saved choices against these lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    internal sealed class SheetPreparationCatalog
    {
        /// <summary>
        /// TitleBlockTypeUniqueId on each entry is null when the sheet has no title block instance.
        /// </summary>
        internal readonly List<SheetOption> Sheets = new List<SheetOption>();
        internal readonly List<ElementTypeOption> TitleBlocks = new List<ElementTypeOption>();
        internal readonly List<ElementTypeOption> TextTypes = new List<ElementTypeOption>();
        internal readonly List<ElementTypeOption> DimensionTypes = new List<ElementTypeOption>();
        internal readonly List<ElementTypeOption> ViewportTypes = new List<ElementTypeOption>();
        internal readonly List<SheetOpeningBundle> Bundles = new List<SheetOpeningBundle>();

        internal static SheetPreparationCatalog Read(
            Autodesk.Revit.DB.Document document,
            PortableProjectSettings viewSettings)
        {
            var result = new SheetPreparationCatalog();
            // IsTemplate filters out template sheets, so only real sheets can be chosen.
            foreach (var sheet in new Autodesk.Revit.DB.FilteredElementCollector(document)
                .OfClass(typeof(Autodesk.Revit.DB.ViewSheet))
                .Cast<Autodesk.Revit.DB.ViewSheet>()
                .Where(item => !item.IsTemplate))
            {
                // Scoping the collector to sheet.Id returns only elements owned by that sheet; if
                // several title blocks sit on it, only the first found is recorded, and ?.Symbol
                // yields null when there is none.
                var titleBlock = new Autodesk.Revit.DB.FilteredElementCollector(document, sheet.Id)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsNotElementType()
                    .Cast<Autodesk.Revit.DB.FamilyInstance>()
                    .FirstOrDefault()?.Symbol;
                result.Sheets.Add(new SheetOption
                {
                    Id = sheet.Id,
                    UniqueId = sheet.UniqueId,
                    Number = sheet.SheetNumber,
                    Name = sheet.Name,
                    TitleBlockTypeUniqueId = titleBlock?.UniqueId
                });
            }
            foreach (Autodesk.Revit.DB.FamilySymbol symbol in new Autodesk.Revit.DB.FilteredElementCollector(document)
                .OfClass(typeof(Autodesk.Revit.DB.FamilySymbol)))
            {
                // Family symbols are matched by comparing the category id value with the
                // title-block category as a long; symbols without a category are skipped.
                if (symbol.Category == null || symbol.Category.Id.ValueCompat() !=
                    (long)Autodesk.Revit.DB.BuiltInCategory.OST_TitleBlocks)
                {
                    continue;
                }
                result.TitleBlocks.Add(new ElementTypeOption
                {
                    Id = symbol.Id,
                    UniqueId = symbol.UniqueId,
                    Name = symbol.Family.Name + " | " + symbol.Name
                });
            }
            foreach (Autodesk.Revit.DB.TextNoteType item in new Autodesk.Revit.DB.FilteredElementCollector(document)
                .OfClass(typeof(Autodesk.Revit.DB.TextNoteType)).Cast<Autodesk.Revit.DB.TextNoteType>())
            {
                result.TextTypes.Add(new ElementTypeOption
                {
                    Id = item.Id,
                    UniqueId = item.UniqueId,
                    Name = item.Name
                });
            }
            foreach (Autodesk.Revit.DB.DimensionType item in new Autodesk.Revit.DB.FilteredElementCollector(document)
                .OfClass(typeof(Autodesk.Revit.DB.DimensionType)).Cast<Autodesk.Revit.DB.DimensionType>())
            {
                // Only linear dimension styles are offered; every other style type is skipped.
                if (item.StyleType == Autodesk.Revit.DB.DimensionStyleType.Linear)
                {
                    result.DimensionTypes.Add(new ElementTypeOption
                    {
                        Id = item.Id,
                        UniqueId = item.UniqueId,
                        Name = item.Name
                    });
                }
            }
            // Keying by id value collapses duplicates: a type found by the category pass, the
            // all-types pass, the default lookup and a placed viewport is still listed once,
            // because later writes overwrite the same key.
            var viewportTypes = new Dictionary<long, Autodesk.Revit.DB.ElementType>();
            foreach (Autodesk.Revit.DB.Element element in new Autodesk.Revit.DB.FilteredElementCollector(document)
                .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Viewports)
                .WhereElementIsElementType())
            {
                var type = element as Autodesk.Revit.DB.ElementType;
                if (type != null)
                {
                    viewportTypes[type.Id.ValueCompat()] = type;
                }
            }
            // This second pass checks the category of every element type in the document instead
            // of relying on the category filter alone.
            foreach (Autodesk.Revit.DB.ElementType type in new Autodesk.Revit.DB.FilteredElementCollector(document)
                .WhereElementIsElementType().Cast<Autodesk.Revit.DB.ElementType>())
            {
                if (type.Category != null &&
                    type.Category.Id.ValueCompat() == (long)Autodesk.Revit.DB.BuiltInCategory.OST_Viewports)
                {
                    viewportTypes[type.Id.ValueCompat()] = type;
                }
            }
            // Adds the document's default viewport type even when no viewport uses it; the as-cast
            // gives null if the id resolves to nothing.
            var defaultViewport = document.GetElement(
                document.GetDefaultElementTypeId(Autodesk.Revit.DB.ElementTypeGroup.ViewportType))
                as Autodesk.Revit.DB.ElementType;
            if (defaultViewport != null)
            {
                viewportTypes[defaultViewport.Id.ValueCompat()] = defaultViewport;
            }
            foreach (Autodesk.Revit.DB.Viewport viewport in new Autodesk.Revit.DB.FilteredElementCollector(document)
                .OfClass(typeof(Autodesk.Revit.DB.Viewport)).Cast<Autodesk.Revit.DB.Viewport>())
            {
                // Every type the placed viewport may switch to is offered, plus its current type
                // below.
                foreach (Autodesk.Revit.DB.ElementId id in viewport.GetValidTypes())
                {
                    var type = document.GetElement(id) as Autodesk.Revit.DB.ElementType;
                    if (type != null)
                    {
                        viewportTypes[RevitElementId.ValueCompat(id)] = type;
                    }
                }
                var current = document.GetElement(viewport.GetTypeId()) as Autodesk.Revit.DB.ElementType;
                if (current != null)
                {
                    viewportTypes[current.Id.ValueCompat()] = current;
                }
            }
            // Dictionary order is not relied on; ViewportTypes is sorted by name at the end.
            foreach (Autodesk.Revit.DB.ElementType type in viewportTypes.Values)
            {
                result.ViewportTypes.Add(new ElementTypeOption
                {
                    Id = type.Id,
                    UniqueId = type.UniqueId,
                    Name = type.Name
                });
            }

            string usageError;
            var openings = RevitViewCatalog.CollectUsedTypes(
                document,
                OpeningScope.Doors | OpeningScope.Windows | OpeningScope.CurtainWallDoors |
                OpeningScope.CurtainWallWindows,
                out usageError);
            // An opening with a non-empty CategoryOutputs list is replaced by those outputs;
            // otherwise the opening itself is used, so a type with two outputs contributes two
            // entries.
            var outputs = openings.SelectMany(item => item.CategoryOutputs != null &&
                item.CategoryOutputs.Count > 0 ? item.CategoryOutputs : new List<SelectedOpeningType> { item });
            // Entries sharing source UniqueId and view category are reduced to the first one.
            foreach (var opening in outputs.GroupBy(item => item.SourceUniqueId + "|" + item.ViewCategory)
                .Select(group => group.First()))
            {
                // Only "Interior" starts the lookup on the interior side; any other setting,
                // including "Both" or null, starts with "Exterior".
                string elevationSide = viewSettings.ElevationSide == "Interior"
                    ? "Interior"
                    : "Exterior";
                var plan = Latest(RevitViewCreationService.Existing(
                    document, opening, RequestedViewKind.Plan, elevationSide));
                var elevation = Latest(RevitViewCreationService.Existing(
                    document, opening, RequestedViewKind.Elevation, elevationSide));
                // With "Both", a missing exterior elevation falls back to the interior one; the
                // switched side is then also used for the section lookup and stored in the bundle,
                // e.g. no exterior elevation but an interior one gives a bundle with ElevationSide
                // "Interior".
                if (elevation == null && viewSettings.ElevationSide == "Both")
                {
                    elevationSide = "Interior";
                    elevation = Latest(RevitViewCreationService.Existing(
                        document, opening, RequestedViewKind.Elevation, elevationSide));
                }
                var section = Latest(RevitViewCreationService.Existing(
                    document, opening, RequestedViewKind.Section, elevationSide));
                // An opening with none of the three views produces no bundle.
                if (plan != null || elevation != null || section != null)
                {
                    result.Bundles.Add(new SheetOpeningBundle
                    {
                        Opening = opening,
                        Plan = plan,
                        Elevation = elevation,
                        Section = section,
                        ElevationSide = elevationSide
                    });
                }
            }
            result.Sheets.Sort((a, b) => string.Compare(
                a.Number, b.Number, StringComparison.CurrentCultureIgnoreCase));
            result.TitleBlocks.Sort((a, b) => string.Compare(
                a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            result.TextTypes.Sort((a, b) => string.Compare(
                a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            result.DimensionTypes.Sort((a, b) => string.Compare(
                a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            result.ViewportTypes.Sort((a, b) => string.Compare(
                a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            result.Bundles.Sort((a, b) => string.Compare(
                a.ToString(), b.ToString(), StringComparison.CurrentCultureIgnoreCase));
            return result;
        }

        /// <summary>
        /// Picks the view with the largest element id value, or null when the sequence is empty.
        /// </summary>
        private static Autodesk.Revit.DB.View Latest(IEnumerable<Autodesk.Revit.DB.View> views)
        {
            return views.OrderByDescending(item => item.Id.ValueCompat()).FirstOrDefault();
        }
    }
}
