/*
 * Builds the pickable values for a parameter whose value is an ElementId. Options gathers
 * candidate elements by the choice's reference domain: element types in the listed categories, all
 * materials, or all levels. It keeps only those that pass ValidValue, removes duplicate ids, sorts
 * by name and wraps each as a ReferenceOption. ValidValue can also be called alone to check one
 * element against a choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Zalnetra.JalveLio.WorksetControl
{
    internal static class ReferenceValueCatalog
    {
        internal static IList<ReferenceOption> Options(Document doc, ParameterChoice choice, ICollection<int> categories)
        {
            // Throws instead of returning an empty list, so callers must offer this picker only
            // for ElementId choices with a Material, Level or ElementType domain.
            if (choice == null || choice.ValueKind != RuleValueKind.ElementId || choice.ReferenceDomain == ReferenceValueDomain.Unsupported || choice.ReferenceDomain == ReferenceValueDomain.None)
                throw new InvalidOperationException("Native ElementId referent is unknown or a sentinel; no arbitrary instance can be chosen.");
            List<Element> candidates = new List<Element>();
            if (choice.ReferenceDomain == ReferenceValueDomain.ElementType)
            {
                // A null category list collects nothing. One collector runs per category id, so a
                // category listed twice yields duplicate elements, and the GroupBy below removes
                // them.
                foreach (int category in choice.ReferenceCategoryIds ?? new int[0])
                    using (FilteredElementCollector collector = new FilteredElementCollector(doc).OfCategoryId(NativeIds.FromCategoryValue(category)).WhereElementIsElementType())
                        candidates.AddRange(collector.ToElements());
            }
            else if (choice.ReferenceDomain == ReferenceValueDomain.Material)
                using (FilteredElementCollector collector = new FilteredElementCollector(doc).OfClass(typeof(Material)))
                    candidates.AddRange(collector.ToElements());
            else if (choice.ReferenceDomain == ReferenceValueDomain.Level)
                using (FilteredElementCollector collector = new FilteredElementCollector(doc).OfClass(typeof(Level)))
                    candidates.AddRange(collector.ToElements());
            // Example: a level named "Level 1" with id 311 becomes Id 311 and Display "Level 1
            // [311]". Names are sorted case-insensitively in the current culture.
            return candidates.Where(e => ValidValue(choice, e, categories)).GroupBy(e => NativeIds.ElementValue(e.Id)).Select(g => g.First()).OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).Select(e => new ReferenceOption { Id = NativeIds.ElementValue(e.Id), UniqueId = e.UniqueId, Display = e.Name + "  [" + NativeIds.ElementValue(e.Id) + "]" }).ToList();
        }
        internal static bool ValidValue(ParameterChoice choice, Element element, ICollection<int> categories)
        {
            // Ids of zero or below are rejected, so invalid and negative ids are never offered.
            if (choice == null || element == null || NativeIds.ElementValue(element.Id) <= 0) return false;
            if (choice.ReferenceDomain == ReferenceValueDomain.Material) return element is Material;
            if (choice.ReferenceDomain == ReferenceValueDomain.Level) return element is Level;
            // An element type counts only if it has a category whose value is in
            // ReferenceCategoryIds; a null list rejects every type.
            return choice.ReferenceDomain == ReferenceValueDomain.ElementType && element is ElementType && element.Category != null && choice.ReferenceCategoryIds != null && choice.ReferenceCategoryIds.Contains(NativeIds.CategoryValue(element.Category.Id));
        }
    }
}
