/*
 * Decides which Revit elements a find-and-replace tool may list by name, and labels each one with
 * a group and category for display. Describe is the central path: it rejects elements it will not
 * handle, picks labels and a rename target through type-specific branches, and builds a FindRow.
 * For elements that no branch claims, it looks up a fixed table keyed by type name. CategoryOf and
 * CategoryGroup supply category-based labels for families and types. NamedOwners walks from an
 * element to its type and family, and CanRenameElement reuses Describe to decide whether the plain
 * element-name target applies.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.ApplicationServices;

namespace Zalnetra.JalveLio.GlobalFindReplace
{
    internal static class FindApi
    {
        /// <summary>
        /// Keys are the element's runtime type name with the "Autodesk.Revit.DB." prefix removed,
        /// so nested namespaces stay in the key, as in "Mechanical.Zone". Each value is a pair:
        /// group first, then category. Ordinal comparison means keys must match case exactly, and
        /// two keys share the "View Filters" category.
        /// </summary>
        private static readonly Dictionary<string, string[]> names = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            {"Level", new[] {"Datums & References", "Levels"}},
            {"Grid", new[] {"Datums & References", "Grids"}},
            {"ReferencePlane", new[] {"Datums & References", "Reference Planes"}},
            {"Material", new[] {"Materials & Graphics", "Materials"}},
            {"AppearanceAssetElement", new[] {"Materials & Graphics", "Appearance Assets"}},
            {"PropertySetElement", new[] {"Materials & Graphics", "Physical / Thermal Assets"}},
            {"ColorFillScheme", new[] {"Materials & Graphics", "Color Schemes"}},
            {"Phase", new[] {"Project Organization", "Phases"}},
            {"PhaseFilter", new[] {"Project Organization", "Phase Filters"}},
            {"DesignOption", new[] {"Project Organization", "Design Options"}},
            {"AreaScheme", new[] {"Project Organization", "Area Schemes"}},
            {"ProjectLocation", new[] {"Project Organization", "Named Positions"}},
            {"ParameterFilterElement", new[] {"Views & Sheets", "View Filters"}},
            {"SelectionFilterElement", new[] {"Views & Sheets", "View Filters"}},
            {"SheetCollection", new[] {"Views & Sheets", "Sheet Collections"}},
            {"ExportDWGSettings", new[] {"Print & Export", "DWG / DXF Export Setups"}},
            {"ExportDGNSettings", new[] {"Print & Export", "DGN Export Setups"}},
            {"ExportPDFSettings", new[] {"Print & Export", "PDF Export Setups"}},
            {"Mechanical.Zone", new[] {"Systems & Engineering Definitions", "HVAC Zones"}},
            {"Mechanical.MechanicalSystem", new[] {"Systems & Engineering Definitions", "Duct Systems"}},
            {"Plumbing.PipingSystem", new[] {"Systems & Engineering Definitions", "Piping Systems"}},
            {"Structure.LoadCase", new[] {"Systems & Engineering Definitions", "Load Cases"}},
            {"Structure.LoadCombination", new[] {"Systems & Engineering Definitions", "Load Combinations"}},
            {"Electrical.ElectricalLoadClassification", new[] {"Systems & Engineering Definitions", "Load Classifications"}},
        };

        /// <summary>
        /// Widens the id's int IntegerValue to long, so the conversion cannot lose digits.
        /// </summary>
        internal static long Number(ElementId id)
        {
            return id.IntegerValue;
        }

        /// <summary>
        /// The checked cast throws OverflowException when the value falls outside the int range,
        /// for example 3000000000, instead of wrapping to a wrong id.
        /// </summary>
        internal static ElementId Id(long id)
        {
            return new ElementId(checked((int)id));
        }

        /// <summary>
        /// A Family always reports its FamilyCategory. A FamilySymbol falls back to its family's
        /// category only when its own Category is null. Every other element returns Category as is,
        /// and that may be null.
        /// </summary>
        internal static Category CategoryOf(Element element)
        {
            Family family = element as Family;
            if (family != null)
            {
                return family.FamilyCategory;
            }

            FamilySymbol symbol = element as FamilySymbol;
            Category category = element.Category;
            return category == null && symbol != null && symbol.Family != null ? symbol.Family.FamilyCategory : category;
        }

        /// <summary>
        /// Compares the category's id number with the enum's numeric value. A null category always
        /// gives false.
        /// </summary>
        internal static bool CategoryIs(Category category, BuiltInCategory value)
        {
            return category != null && Number(category.Id) == (long)value;
        }

        /// <summary>
        /// The explicit category lists are checked before the CategoryType fallbacks, so they take
        /// priority. A category outside these lists that is neither Annotation nor Model gives
        /// null, and Describe then drops the element.
        /// </summary>
        internal static string CategoryGroup(Category category)
        {
            if (category == null)
            {
                return null;
            }

            if (CategoryIs(category, BuiltInCategory.OST_Levels)
                || CategoryIs(category, BuiltInCategory.OST_Grids)
                || CategoryIs(category, BuiltInCategory.OST_CLines)
                || CategoryIs(category, BuiltInCategory.OST_VolumeOfInterest))
            {
                return "Datums & References";
            }

            if (CategoryIs(category, BuiltInCategory.OST_Viewports)
                || CategoryIs(category, BuiltInCategory.OST_Views)
                || CategoryIs(category, BuiltInCategory.OST_Sheets))
            {
                return "Views & Sheets";
            }

            if (CategoryIs(category, BuiltInCategory.OST_IOSModelGroups)
                || CategoryIs(category, BuiltInCategory.OST_IOSDetailGroups)
                || CategoryIs(category, BuiltInCategory.OST_DesignOptions))
            {
                return "Project Organization";
            }

            if (CategoryIs(category, BuiltInCategory.OST_DuctSystem)
                || CategoryIs(category, BuiltInCategory.OST_PipingSystem))
            {
                return "Systems & Engineering Definitions";
            }

            if (CategoryIs(category, BuiltInCategory.OST_DetailComponents)
                || CategoryIs(category, BuiltInCategory.OST_TitleBlocks))
            {
                return "Annotations & Details";
            }

            if (category.CategoryType == CategoryType.Annotation)
            {
                return "Annotations & Details";
            }

            return category.CategoryType == CategoryType.Model ? "Model Elements" : null;
        }

        internal static FindRow Describe(Element element)
        {
            // Rejects null or deleted elements, elements in read-only documents and elements whose
            // id is zero or negative.
            if (element == null || !element.IsValidObject || element.Document.IsReadOnly || Number(element.Id) <= 0)
            {
                return null;
            }

            // These element kinds are never listed, whatever their category.
            if (element is FamilyInstance || element is RevitLinkInstance || element is ParameterElement || element is GraphicsStyle || element is ImportInstance)
            {
                return null;
            }

            Category category = CategoryOf(element);
            var group = (string)null;
            var cat = (string)null;
            // These are defaults that the branches below override. The target stays ElementName
            // unless a branch picks a dedicated one.
            var nameKind = "Element name";
            var target = FindTarget.ElementName;
            Family family = element as Family;
            ElementType type = element as ElementType;
            View view = element as View;
            if (family != null)
            {
                // Inside a family document, the family being edited is skipped. Other families
                // loaded into it are still listed.
                if (element.Document.IsFamilyDocument
                    && element.Document.OwnerFamily != null
                    && Number(element.Document.OwnerFamily.Id) == Number(family.Id))
                {
                    return null;
                }

                group = CategoryGroup(category);
                cat = category == null ? null : category.Name;
                nameKind = "Family name";
            }
            else if (type != null)
            {
                if (!type.CanBeRenamed || type is RevitLinkType || type is CADLinkType)
                {
                    return null;
                }

                nameKind = "Type name";
                group = CategoryGroup(category);
                cat = category == null ? null : category.Name;
                // These are separate ifs rather than else-ifs, so a later match overwrites an
                // earlier one. A type that matches none keeps its category-derived labels, which
                // may be null and cause the check before the row is built to drop it.
                if (type is ViewFamilyType)
                {
                    group = "Views & Sheets";
                    cat = "View Types";
                }
                if (type is BrowserOrganization)
                {
                    group = "Views & Sheets";
                    cat = "Browser Organization";
                }
                if (type is DimensionType)
                {
                    group = "Annotations & Details";
                    cat = "Dimensions";
                }
                if (type is TextNoteType)
                {
                    group = "Annotations & Details";
                    cat = "Text Notes";
                }
                if (type is FilledRegionType)
                {
                    group = "Annotations & Details";
                    cat = "Filled Regions";
                }
            }
            else if (view != null)
            {
                ViewSchedule schedule = view as ViewSchedule;
                if (schedule != null && schedule.IsTitleblockRevisionSchedule)
                {
                    return null;
                }

                // Legends have no dedicated view class among those tested, so they are recognised
                // by the ViewType enum name instead.
                var viewType = view.ViewType.ToString();
                if (!(view is ViewPlan) && !(view is ViewSection) && !(view is View3D) && !(view is ViewDrafting) && !(view is ViewSheet) && !(view is ViewSchedule) && viewType != "Legend")
                {
                    return null;
                }

                group = "Views & Sheets";
                // Labels are chosen in priority order: template, then sheet, then schedule, then
                // legend, then ordinary view. A view template is therefore always labelled "View
                // Templates", whatever kind of view it is.
                cat = view.IsTemplate ? "View Templates" : view is ViewSheet ? "Sheets" : schedule != null ? "Schedules" : viewType == "Legend" ? "Legends" : "Views";
            }
            else if (CategoryIs(category, BuiltInCategory.OST_VolumeOfInterest))
            {
                Parameter parameter = element.get_Parameter(BuiltInParameter.VOLUME_OF_INTEREST_NAME);
                // A scope box is listed only when its name parameter is a writable string whose
                // value equals element.Name. If any of these conditions fails, the element is
                // dropped.
                if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.String || parameter.AsString() != element.Name)
                {
                    return null;
                }

                group = "Datums & References";
                cat = "Scope Boxes";
                target = FindTarget.ScopeBoxName;
            }
            else if (CategoryIs(category, BuiltInCategory.OST_DesignOptionSets))
            {
                group = "Project Organization";
                cat = "Design Option Sets";
            }
            else if (element is FillPatternElement)
            {
                // The using block disposes the FillPattern returned by GetFillPattern. Solid
                // fills, and patterns that come back null, are excluded.
                using (FillPattern pattern = ((FillPatternElement)element).GetFillPattern())
                {
                    if (pattern == null || pattern.IsSolidFill)
                    {
                        return null;
                    }
                }
                group = "Materials & Graphics";
                cat = "Fill Patterns";
                target = FindTarget.FillPatternName;
            }
            else if (element is LinePatternElement)
            {
                group = "Materials & Graphics";
                cat = "Line Patterns";
                target = FindTarget.LinePatternName;
            }
            else if (element is PrintSetting)
            {
                group = "Print & Export";
                cat = "Print Settings";
                target = FindTarget.PrintSettingName;
            }
            else if (element is ViewSheetSet)
            {
                group = "Print & Export";
                cat = "View / Sheet Sets";
                target = FindTarget.PrintSetName;
            }
            else if (element is DirectShape)
            {
                group = "Model Elements";
                cat = category == null ? "Direct Shapes" : category.Name;
                target = FindTarget.DirectShapeName;
            }
            else if (element is Autodesk.Revit.DB.Analysis.AnalysisDisplayStyle)
            {
                group = "Materials & Graphics";
                cat = "Analysis Display Styles";
                target = FindTarget.AnalysisStyleName;
            }
            else
            {
                // Example lookup: a runtime type of Autodesk.Revit.DB.Mechanical.Zone yields the
                // key "Mechanical.Zone", which maps to "Systems & Engineering Definitions" / "HVAC
                // Zones". Types outside that namespace, or missing from the table, are dropped.
                var full = element.GetType().FullName;
                var row = (string[])null;
                if (!full.StartsWith("Autodesk.Revit.DB.", StringComparison.Ordinal) || !names.TryGetValue(full.Substring("Autodesk.Revit.DB.".Length), out row))
                {
                    return null;
                }

                group = row[0];
                cat = row[1];
            }

            // This is a final guard for every branch. Any element left without both a group and a
            // category produces no row.
            if (string.IsNullOrEmpty(group) || string.IsNullOrEmpty(cat))
            {
                return null;
            }

            // The key combines "name:" with the UniqueId, so it stays stable for the element.
            // Location repeats NameKind, and Owner starts as the element's own name.
            var result = new FindRow
            {
                Key = "name:" + element.UniqueId,
                Group = group,
                Category = cat,
                NameKind = nameKind,
                Location = nameKind,
                Owner = element.Name,
                Old = element.Name,
                ElementId = Number(element.Id),
                UniqueId = element.UniqueId,
                Target = target,
                Editable = true
            };

            // For family types, Owner becomes the family's name. Other element types use their
            // FamilyName property, which replaces the element name set above.
            FamilySymbol ownerSymbol = element as FamilySymbol;
            if (ownerSymbol != null && ownerSymbol.Family != null)
            {
                result.Owner = ownerSymbol.Family.Name;
            }
            else if (type != null)
            {
                result.Owner = type.FamilyName;
            }

            return result;
        }

        /// <summary>
        /// Lazily yields the element first. If it is not a type, the method then yields its type
        /// when that can be found. Finally, when the type (or the element itself, if it is a
        /// FamilySymbol) is a family symbol, it yields the owning family. A null element yields
        /// nothing.
        /// </summary>
        internal static IEnumerable<Element> NamedOwners(Element element)
        {
            if (element == null)
            {
                yield break;
            }

            yield return element;
            Element type = element as ElementType;
            if (type == null)
            {
                var typeId = element.GetTypeId();
                // Ids of zero or below, including the invalid id, are not looked up, so elements
                // without a type yield only themselves.
                if (typeId != null && Number(typeId) > 0)
                {
                    type = element.Document.GetElement(typeId);
                }

                if (type != null)
                {
                    yield return type;
                }
            }

            var symbol = type as FamilySymbol;
            if (symbol != null && symbol.Family != null)
            {
                yield return symbol.Family;
            }
        }

        /// <summary>
        /// Returns true only for elements that Describe accepts and assigns the generic ElementName
        /// target. Scope boxes, patterns, print settings, direct shapes and analysis styles
        /// therefore return false.
        /// </summary>
        internal static bool CanRenameElement(Element element)
        {
            FindRow row = Describe(element);
            return row != null && row.Target == FindTarget.ElementName;
        }
    }

}
