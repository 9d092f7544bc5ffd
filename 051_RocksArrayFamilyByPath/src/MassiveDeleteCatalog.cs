/*
 * Builds the list of entries the Massive Delete window shows, and sets their tick states. Build
 * groups placed elements by category, then adds cleanup entries for element types that no element
 * uses and for view templates and filters that no view uses, and sums the cleanup counts into a
 * status line. IsPlacedContent is the shared test for placed content, and the preview uses it
 * again when it collects elements for a scope. ApplyDefaults and ApplySelection only set Checked
 * on entries Build produced, matching them by Key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Lists what the model holds to delete: placed elements by category (only categories with
    /// elements), and optional cleanup of unused types (verified purge) and of unused view
    /// templates and filters (review required).
    /// </summary>
    internal static class MassiveDeleteCatalog
    {
        /// <summary>
        /// Parent node names for cleanup entries; placed-content entries keep an empty Group and so
        /// appear at the top level.
        /// </summary>
        internal const string PurgeGroup = "Unused types";
        internal const string ReviewGroup = "Review required";

        /// <summary>
        /// Project information, coordinates, sketches, materials and detail groups are never
        /// component entries.
        /// </summary>
        private static readonly HashSet<BuiltInCategory> Excluded = new HashSet<BuiltInCategory>
        {
            BuiltInCategory.OST_ProjectInformation, BuiltInCategory.OST_ProjectBasePoint, BuiltInCategory.OST_SharedBasePoint,
            BuiltInCategory.OST_SketchLines, BuiltInCategory.OST_Materials, BuiltInCategory.OST_IOSDetailGroups,
            BuiltInCategory.OST_Views, BuiltInCategory.OST_Sheets
        };

        /// <summary>
        /// Overload for callers that need the entries but not the status text, which is discarded.
        /// </summary>
        internal static List<MassiveDeleteEntry> Build(Document doc)
        {
            string status;
            return Build(doc, out status);
        }

        internal static List<MassiveDeleteEntry> Build(Document doc, out string status)
        {
            List<MassiveDeleteEntry> entries = new List<MassiveDeleteEntry>();
            // Grouping by the category id as a long gives one entry per category, and each group
            // holds at least one element, so First below always finds one.
            foreach (IGrouping<long, Element> placed in new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .Where(IsPlacedContent).GroupBy(delegate(Element element) { return MassiveDeleteCommand.GetElementIdValue(element.Category.Id); }))
            {
                Category category = placed.First().Category;
                bool model = category.CategoryType == CategoryType.Model;
                // The key prefix separates model and annotation categories; for example, a wall
                // category gives "model:OST_Walls".
                MassiveDeleteEntry entry = new MassiveDeleteEntry { Key = (model ? "model:" : "annotation:") + KeyOf(category), Name = category.Name, IsModel = model, CategoryId = category.Id };
                entry.ElementIds.AddRange(placed.Select(delegate(Element element) { return element.Id; }));
                entries.Add(entry);
            }

            // A type is unused when no element names it; the document's default types stay.
            HashSet<long> used = new HashSet<long>(new FilteredElementCollector(doc).Select(delegate(Element element) { return MassiveDeleteCommand.GetElementIdValue(element.GetTypeId()); }));
            // Each type group's default type is marked used, so the document's defaults are never
            // offered for purge even when nothing uses them.
            foreach (ElementTypeGroup group in Enum.GetValues(typeof(ElementTypeGroup)))
                used.Add(MassiveDeleteCommand.GetElementIdValue(doc.GetDefaultElementTypeId(group)));
            int purge = 0;
            // Types without a category are skipped, since both the grouping and the entry name
            // need one.
            foreach (IGrouping<long, Element> unused in new FilteredElementCollector(doc).OfClass(typeof(ElementType))
                .Where(delegate(Element type) { return type.Category != null && !used.Contains(MassiveDeleteCommand.GetElementIdValue(type.Id)); })
                .GroupBy(delegate(Element type) { return MassiveDeleteCommand.GetElementIdValue(type.Category.Id); }))
            {
                Category category = unused.First().Category;
                // purge adds up element counts, not entry counts; GroupBy yields only non-empty
                // groups, so each call here adds at least one.
                purge += AddCleanup(entries, "cleanup:types:" + KeyOf(category), category.Name, PurgeGroup, unused);
            }

            // Templates no view uses and filters no view or template applies need a person's review.
            List<View> views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().ToList();
            // A view without a template contributes the invalid id, which no template's id equals.
            HashSet<long> appliedTemplates = new HashSet<long>(views.Select(delegate(View view) { return MassiveDeleteCommand.GetElementIdValue(view.ViewTemplateId); }));
            // Filters are gathered from every view, templates included, so a filter applied only
            // through a template still counts as applied.
            HashSet<long> appliedFilters = new HashSet<long>(views.SelectMany(delegate(View view) { return view.GetFilters(); }).Select(MassiveDeleteCommand.GetElementIdValue));
            int review = AddCleanup(entries, "cleanup:view-templates", "View templates", ReviewGroup,
                views.Where(delegate(View view) { return view.IsTemplate && !appliedTemplates.Contains(MassiveDeleteCommand.GetElementIdValue(view.Id)); }));
            // Parameter filters and selection filters are both candidates, combined in one
            // class-or filter.
            review += AddCleanup(entries, "cleanup:view-filters", "View filters", ReviewGroup,
                new FilteredElementCollector(doc).WherePasses(new LogicalOrFilter(new ElementClassFilter(typeof(ParameterFilterElement)), new ElementClassFilter(typeof(SelectionFilterElement))))
                    .Where(delegate(Element filter) { return !appliedFilters.Contains(MassiveDeleteCommand.GetElementIdValue(filter.Id)); }));

            // Example: 3 unused types and 2 definitions to review give "Cleanup candidates: 3
            // unused type(s); 2 definition(s) to review."
            status = purge + review == 0 ? "Nothing to clean up." : "Cleanup candidates: " + purge + " unused type(s); " + review + " definition(s) to review.";
            return entries;
        }

        /// <summary>
        /// Placed content: elements that are not definitions, views or group members, in a category
        /// that is not excluded.
        /// </summary>
        internal static bool IsPlacedContent(Element element)
        {
            // A GroupId other than the invalid id means the element belongs to a group, so group
            // members are left out; the null and category checks run before the category is read.
            return element != null && !(element is ElementType) && !(element is View) && !(element is Family) && element.Category != null
                && !Excluded.Contains(element.Category.BuiltInCategory) && element.GroupId == ElementId.InvalidElementId;
        }

        internal static void ApplyDefaults(IEnumerable<MassiveDeleteEntry> entries)
        {
            // Placed contents are ticked; cleanup never is.
            foreach (MassiveDeleteEntry entry in entries)
                entry.Checked = !entry.IsCleanup;
        }

        /// <summary>
        /// Ticks exactly the entries named; returns how many keys name nothing in this model.
        /// </summary>
        internal static int ApplySelection(IEnumerable<MassiveDeleteEntry> entries, IEnumerable<string> keys)
        {
            // Duplicate keys collapse in the set, and comparison is ordinal, so letter case
            // matters.
            HashSet<string> wanted = new HashSet<string>(keys, StringComparer.Ordinal);
            HashSet<string> found = new HashSet<string>(StringComparer.Ordinal);
            foreach (MassiveDeleteEntry entry in entries)
            {
                entry.Checked = wanted.Contains(entry.Key);
                if (entry.Checked) found.Add(entry.Key);
            }
            // Example: keys "model:OST_Walls" and "model:OST_Doors" on a model with walls but no
            // doors leave the door key unmatched and return 1; entries sharing a key count once.
            return wanted.Count - found.Count;
        }

        private static int AddCleanup(List<MassiveDeleteEntry> entries, string key, string name, string group, IEnumerable<Element> elements)
        {
            // Cleanup entries keep CategoryId invalid and are identified only by the key.
            MassiveDeleteEntry entry = new MassiveDeleteEntry { Key = key, Name = name, Group = group, IsCleanup = true };
            entry.ElementIds.AddRange(elements.Select(delegate(Element element) { return element.Id; }));
            // An empty set is not listed but still returns zero, so callers can add the result
            // straight into their totals.
            if (entry.ElementIds.Count > 0) entries.Add(entry);
            return entry.ElementIds.Count;
        }

        private static string KeyOf(Category category)
        {
            // Built-in categories use their enum name, which is the same in every project; other
            // categories fall back to their display name.
            return category.BuiltInCategory != BuiltInCategory.INVALID ? category.BuiltInCategory.ToString() : category.Name;
        }
    }
}
