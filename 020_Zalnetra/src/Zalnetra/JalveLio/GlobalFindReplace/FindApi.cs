/*
 * Turns Revit elements into FindRow entries for a name find-and-replace, or rejects them. Describe
 * drops elements it cannot rename, then picks a group label, a category label and a FindTarget by
 * element kind. It falls back to CategoryOf and CategoryGroup for families and types, and to the
 * names table for other element classes. NamedOwners walks from an element to its type and that
 * type's family. CanRenameElement reuses Describe to decide whether plain element-name renaming
 * applies. The only shared state is the read-only names table.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Electrical;

namespace Zalnetra.JalveLio.GlobalFindReplace
{
    /// <summary>
    /// All members are stateless static helpers, apart from the names table, which is filled once
    /// and only read.
    /// </summary>
    internal static class FindApi
    {
        /// <summary>
        /// These are enum values made from raw numbers rather than named members. They are used
        /// only through CategoryIs and get_Parameter, which compare or look up by the number
        /// itself.
        /// </summary>
        private const BuiltInCategory ProjectOrganizationCategory = (BuiltInCategory)(-2000267);
        private const BuiltInCategory DesignOptionSetsCategory = (BuiltInCategory)(-2006112);
        private const BuiltInParameter ScopeBoxNameParameter = (BuiltInParameter)(-1012205);

        /// <summary>
        /// The key is an element's runtime type name with the 18-character "Autodesk.Revit.DB."
        /// prefix removed, matched with case-sensitive ordinal comparison. The value holds the
        /// group at index 0 and the category label at index 1. For example, a Level gives the full
        /// name "Autodesk.Revit.DB.Level", which becomes "Level" and is shown under Datums &amp;
        /// References as Levels. Two filter classes share the View Filters label.
        /// </summary>
        private static readonly Dictionary<string, string[]> names = new Dictionary<string, string[]>(StringComparer.Ordinal) {
            { "Level", new[] { "Datums & References", "Levels" } },
            { "Grid", new[] { "Datums & References", "Grids" } },
            { "ReferencePlane", new[] { "Datums & References", "Reference Planes" } },
            { "Material", new[] { "Materials & Graphics", "Materials" } },
            { "AppearanceAssetElement", new[] { "Materials & Graphics", "Appearance Assets" } },
            { "PropertySetElement", new[] { "Materials & Graphics", "Physical / Thermal Assets" } },
            { "ColorFillScheme", new[] { "Materials & Graphics", "Color Schemes" } },
            { "Phase", new[] { "Project Organization", "Phases" } },
            { "PhaseFilter", new[] { "Project Organization", "Phase Filters" } },
            { "DesignOption", new[] { "Project Organization", "Design Options" } },
            { "AreaScheme", new[] { "Project Organization", "Area Schemes" } },
            { "ProjectLocation", new[] { "Project Organization", "Named Positions" } },
            { "ParameterFilterElement", new[] { "Views & Sheets", "View Filters" } },
            { "SelectionFilterElement", new[] { "Views & Sheets", "View Filters" } },
            { "SheetCollection", new[] { "Views & Sheets", "Sheet Collections" } },
            { "ExportDWGSettings", new[] { "Print & Export", "DWG / DXF Export Setups" } },
            { "ExportDGNSettings", new[] { "Print & Export", "DGN Export Setups" } },
            { "ExportPDFSettings", new[] { "Print & Export", "PDF Export Setups" } },
            { "Mechanical.Zone", new[] { "Systems & Engineering Definitions", "HVAC Zones" } },
            { "Mechanical.MechanicalSystem", new[] { "Systems & Engineering Definitions", "Duct Systems" } },
            { "Plumbing.PipingSystem", new[] { "Systems & Engineering Definitions", "Piping Systems" } },
            { "Structure.LoadCase", new[] { "Systems & Engineering Definitions", "Load Cases" } },
            { "Structure.LoadCombination", new[] { "Systems & Engineering Definitions", "Load Combinations" } },
            { "Electrical.ElectricalLoadClassification", new[] { "Systems & Engineering Definitions", "Load Classifications" } }
        };

        /// <summary>
        /// Reduces ids to plain longs, so all id tests here are numeric comparisons.
        /// </summary>
        internal static long Number(ElementId id) { return id.Value; }
        internal static ElementId Id(long id) { return new ElementId(id); }

        /// <summary>
        /// A Family reports the category it defines. Other elements use their own category, and a
        /// FamilySymbol without one falls back to its family's category. Anything else without a
        /// category yields null.
        /// </summary>
        internal static Category CategoryOf(Element element)
        {
            Family family = element as Family;
            if (family != null) return family.FamilyCategory;
            FamilySymbol symbol = element as FamilySymbol;
            return element.Category ?? (symbol != null && symbol.Family != null ? symbol.Family.FamilyCategory : null);
        }

        internal static bool CategoryIs(Category category, BuiltInCategory value)
        {
            // A null category never matches, so callers can pass CategoryOf results without
            // checking them first.
            return category != null && Number(category.Id) == (long)value;
        }

        /// <summary>
        /// The explicit category checks run before the CategoryType fallbacks, so, for example,
        /// title blocks land in Annotations &amp; Details whatever their category type. Any type
        /// other than Annotation or Model returns null, which makes Describe reject families and
        /// types in that category.
        /// </summary>
        internal static string CategoryGroup(Category category)
        {
            if (category == null) return null;
            if (CategoryIs(category, BuiltInCategory.OST_Grids) || CategoryIs(category, BuiltInCategory.OST_Levels) || CategoryIs(category, BuiltInCategory.OST_CLines) || CategoryIs(category, BuiltInCategory.OST_VolumeOfInterest)) return "Datums & References";
            if (CategoryIs(category, BuiltInCategory.OST_Viewports) || CategoryIs(category, BuiltInCategory.OST_Views) || CategoryIs(category, BuiltInCategory.OST_Sheets)) return "Views & Sheets";
            if (CategoryIs(category, BuiltInCategory.OST_IOSModelGroups) || CategoryIs(category, BuiltInCategory.OST_IOSDetailGroups) || CategoryIs(category, ProjectOrganizationCategory)) return "Project Organization";
            if (CategoryIs(category, BuiltInCategory.OST_DuctSystem) || CategoryIs(category, BuiltInCategory.OST_PipingSystem)) return "Systems & Engineering Definitions";
            if (CategoryIs(category, BuiltInCategory.OST_DetailComponents) || CategoryIs(category, BuiltInCategory.OST_TitleBlocks)) return "Annotations & Details";
            if (category.CategoryType == CategoryType.Annotation) return "Annotations & Details";
            if (category.CategoryType == CategoryType.Model) return "Model Elements";
            return null;
        }

        internal static FindRow Describe(Element element)
        {
            // Rejects invalid elements, elements of read-only documents and ids of zero or below,
            // which covers the invalid id and negative built-in ids.
            if (element == null || !element.IsValidObject || element.Document.IsReadOnly || Number(element.Id) <= 0) return null;
            if (element is FamilyInstance || element is RevitLinkInstance || element is ParameterElement || element is GraphicsStyle || element is ImportInstance) return null;
            Category category = CategoryOf(element);
            string group = null;
            string categoryName = null;
            string kind = "Element name";
            // These defaults apply unless a branch below picks a specialized target.
            // CanRenameElement relies on the ElementName default.
            FindTarget target = FindTarget.ElementName;
            Family family = element as Family;
            ElementType type = element as ElementType;
            View view = element as View;

            if (family != null)
            {
                // In a family document, the family that owns the document is skipped; only other
                // families loaded into it are listed.
                if (element.Document.IsFamilyDocument && element.Document.OwnerFamily != null && Number(element.Document.OwnerFamily.Id) == Number(family.Id)) return null;
                group = CategoryGroup(category);
                categoryName = category == null ? null : category.Name;
                kind = "Family name";
            }
            else if (type != null)
            {
                // Later assignments in this branch override the category-derived labels for
                // particular type classes, so view types, browser organizations and annotation
                // types get fixed labels even when CategoryGroup returned null.
                if (!type.CanBeRenamed || type is RevitLinkType || type is CADLinkType) return null;
                kind = "Type name";
                group = CategoryGroup(category);
                categoryName = category == null ? null : category.Name;
                if (type is ViewFamilyType) { group = "Views & Sheets"; categoryName = "View Types"; }
                if (type is BrowserOrganization) { group = "Views & Sheets"; categoryName = "Browser Organization"; }
                if (type is DimensionType) { group = "Annotations & Details"; categoryName = "Dimensions"; }
                if (type is TextNoteType) { group = "Annotations & Details"; categoryName = "Text Notes"; }
                if (type is FilledRegionType) { group = "Annotations & Details"; categoryName = "Filled Regions"; }
            }
            else if (view != null)
            {
                ViewSchedule schedule = view as ViewSchedule;
                if (schedule != null && schedule.IsTitleblockRevisionSchedule) return null;
                string viewType = view.ViewType.ToString();
                // Legends are recognized by the ViewType text, since there is no dedicated class
                // check for them here. Every other view kind, such as elevations made from other
                // classes, is rejected.
                if (!(view is ViewPlan || view is ViewSection || view is View3D || view is ViewDrafting || view is ViewSheet || view is ViewSchedule || viewType == "Legend")) return null;
                group = "Views & Sheets";
                // Template is tested first, so a plan template is labelled View Templates, not
                // Views.
                categoryName = view.IsTemplate ? "View Templates" : view is ViewSheet ? "Sheets" : schedule != null ? "Schedules" : viewType == "Legend" ? "Legends" : "Views";
            }
            else if (CategoryIs(category, BuiltInCategory.OST_VolumeOfInterest))
            {
                Parameter host = element.get_Parameter(ScopeBoxNameParameter);
                // A scope box is listed only when its name parameter is writable text equal to the
                // element's name, so edits can go through that parameter under the ScopeBoxName
                // target.
                if (host == null || host.IsReadOnly || host.StorageType != StorageType.String || host.AsString() != element.Name) return null;
                group = "Datums & References";
                categoryName = "Scope Boxes";
                target = FindTarget.ScopeBoxName;
            }
            else if (CategoryIs(category, DesignOptionSetsCategory))
            {
                group = "Project Organization";
                categoryName = "Design Option Sets";
            }
            else if (element is FillPatternElement)
            {
                // The pattern object is disposed at once. Solid fills, or patterns that cannot be
                // read, are excluded.
                using (FillPattern pattern = ((FillPatternElement)element).GetFillPattern()) if (pattern == null || pattern.IsSolidFill) return null;
                group = "Materials & Graphics";
                categoryName = "Fill Patterns";
                target = FindTarget.FillPatternName;
            }
            else if (element is LinePatternElement)
            {
                group = "Materials & Graphics";
                categoryName = "Line Patterns";
                target = FindTarget.LinePatternName;
            }
            else if (element is PrintSetting)
            {
                group = "Print & Export";
                categoryName = "Print Settings";
                target = FindTarget.PrintSettingName;
            }
            else if (element is ViewSheetSet)
            {
                group = "Print & Export";
                categoryName = "View / Sheet Sets";
                target = FindTarget.PrintSetName;
            }
            else if (element is DirectShape)
            {
                group = "Model Elements";
                categoryName = category == null ? "Direct Shapes" : category.Name;
                target = FindTarget.DirectShapeName;
            }
            else if (element is AnalysisDisplayStyle)
            {
                group = "Materials & Graphics";
                categoryName = "Analysis Display Styles";
                target = FindTarget.AnalysisStyleName;
            }
            else
            {
                string fullName = element.GetType().FullName;
                string[] definition;
                // Any element whose class lives outside that namespace, or is missing from the
                // table, is rejected here.
                if (!fullName.StartsWith("Autodesk.Revit.DB.", StringComparison.Ordinal) || !names.TryGetValue(fullName.Substring(18), out definition)) return null;
                group = definition[0];
                categoryName = definition[1];
            }
            // Catches families and types whose category was null or had no group, as well as table
            // entries with empty labels.
            if (string.IsNullOrEmpty(group) || string.IsNullOrEmpty(categoryName)) return null;

            // The key is built from UniqueId, so a row keeps the same key for the same element
            // between collections. Location repeats the name kind, and Owner starts as the
            // element's own name.
            FindRow row = new FindRow {
                Key = "name:" + element.UniqueId,
                Group = group,
                Category = categoryName,
                NameKind = kind,
                Location = kind,
                Owner = element.Name,
                Old = element.Name,
                ElementId = Number(element.Id),
                UniqueId = element.UniqueId,
                Target = target,
                Editable = true
            };
            // FamilySymbol is also an ElementType, so it is tested first and shows its family's
            // name. Other types show their FamilyName text.
            FamilySymbol symbol = element as FamilySymbol;
            if (symbol != null && symbol.Family != null) row.Owner = symbol.Family.Name;
            else if (type != null) row.Owner = type.FamilyName;
            return row;
        }

        /// <summary>
        /// A lazy sequence: first the element itself, then, if it is not a type, the type found
        /// through GetTypeId (skipped for non-positive ids or a missing element). Last comes the
        /// family, if that type or the element is a FamilySymbol. For example, a family instance
        /// yields the instance, its symbol and its family, while a symbol yields itself and its
        /// family without repeating itself.
        /// </summary>
        internal static IEnumerable<Element> NamedOwners(Element element)
        {
            if (element == null) yield break;
            yield return element;
            Element owner = element as ElementType;
            if (owner == null)
            {
                ElementId typeId = element.GetTypeId();
                if (typeId != null && Number(typeId) > 0)
                    owner = element.Document.GetElement(typeId);
                if (owner != null) yield return owner;
            }
            FamilySymbol symbol = owner as FamilySymbol;
            if (symbol != null && symbol.Family != null) yield return symbol.Family;
        }

        /// <summary>
        /// Returns false for rows that Describe accepts but routes to a specialized target, such as
        /// scope boxes, fill patterns or print settings, as well as for rejected elements.
        /// </summary>
        internal static bool CanRenameElement(Element element)
        {
            FindRow row = Describe(element);
            return row != null && row.Target == FindTarget.ElementName;
        }
    }
}
