/*
 * Builds the list of parameters that can drive native filter rules across a set of categories, and
 * records for each one how its values should be compared. Common first rejects categories that
 * only allow category rules, then asks Revit for the filterable parameters the categories share.
 * In a first pass it turns each parameter id into a choice that is built-in, shared or
 * project-based. In a second pass it reads that parameter on sample elements from every category
 * to settle its value kind, its unit identity for doubles and its reference domain for element
 * ids. Choices without a usable, consistent sample are dropped before the list is sorted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Zalnetra.JalveLio.WorksetControl {
    internal static partial class ParameterCatalog {
        internal static IList<ParameterChoice> Common(Document doc, ICollection<int> categoryValues) {
            var results = new List<ParameterChoice>();
            // Null or empty input returns an empty list rather than asking Revit about zero
            // categories.
            if (categoryValues == null || categoryValues.Count == 0) return results;
            var filterable = new HashSet<int>(
                ParameterFilterUtilities.GetAllFilterableCategories().Select(NativeIds.CategoryValue));
            // One category outside the filterable set fails the whole call instead of being
            // skipped.
            if (categoryValues.Any(id => !filterable.Contains(id)))
                throw new InvalidOperationException("One or more categories allow category-only rules but not native parameter filters.");
            var categories = new HashSet<ElementId>(categoryValues.Select(NativeIds.FromCategoryValue));
            var ids = ParameterFilterUtilities.GetFilterableParametersInCommon(doc, categories);
            var choices = new List<ParameterChoice>();
            // Samples are gathered once up front and reused for every parameter in the second
            // pass.
            var nominatedElements = categoryValues
                .SelectMany(category => Samples(doc, category)).ToList();
            foreach (var id in ids) {
                long value = NativeIds.ElementValue(id);
                // A negative id is a built-in parameter; the checked cast refuses values that do
                // not fit in an int instead of wrapping them.
                if (value < 0) {
                    var builtin = (BuiltInParameter)checked((int)value);
                    // Ids with no named enum member are skipped, because they have no name to
                    // store or show.
                    if (!Enum.IsDefined(typeof(BuiltInParameter), builtin)) continue;
                    string label;
                    // If Revit gives no label, the enum name is used, so a display string always
                    // exists.
                    try { label = LabelUtils.GetLabelFor(builtin); } catch { label = builtin.ToString(); }
                    choices.Add(new ParameterChoice {
                        Id = value,
                        IdentityKind = ParameterIdentityKind.BuiltIn,
                        BuiltInName = builtin.ToString(),
                        Display = label + "  [built-in: " + builtin + "]"
                    });
                    continue;
                }
                // Ids that do not resolve to a ParameterElement are dropped, since there is no
                // name or unique id to record for them.
                var element = doc.GetElement(id) as ParameterElement;
                if (element == null) continue;
                var shared = element as SharedParameterElement;
                choices.Add(new ParameterChoice {
                    Id = value,
                    ProjectUniqueId = element.UniqueId,
                    ProjectName = element.Name,
                    SharedGuid = shared == null ? null : shared.GuidValue.ToString(),
                    IdentityKind = shared == null ? ParameterIdentityKind.ProjectParameter : ParameterIdentityKind.SharedGuid,
                    Display = element.Name + (shared == null
                        ? "  [project: " + element.UniqueId + "]"
                        : "  [shared: " + shared.GuidValue + "]")
                });
            }
            // Second pass: every kept choice must show up on at least one sample element, and all
            // sampled copies must use one storage type.
            foreach (var choice in choices) {
                var elementId = NativeIds.FromElementValue(choice.Id);
                var samples = nominatedElements.Select(element => ParameterFor(element, elementId))
                    .Where(parameter => parameter != null).ToList();
                if (samples.Count == 0) continue;
                RuleValueKind kind;
                try {
                    kind = ToKind(samples[0].StorageType);
                    // Mixed storage types drop the choice. An unsupported storage type makes
                    // ToKind throw, and that drops it too.
                    if (samples.Any(p => ToKind(p.StorageType) != kind)) continue;
                } catch (InvalidOperationException) { continue; }
                choice.ValueKind = kind;
                choice.HasSample = true;
                choice.SpecLabel = samples[0].Definition == null ? null : samples[0].Definition.Name;
                if (kind == RuleValueKind.Double) {
                    try {
                        // All nominated categories must agree on one
                        // dimension identity. Never sample the first category alone.
                        var identities = samples.Select(p => DoubleSpec.Identity(p.Definition))
                            .Distinct(StringComparer.Ordinal).ToArray();
                        // For example, if one category reports length and another reports area for
                        // the same parameter, two identities remain and the choice is hidden.
                        if (identities.Length != 1) { choice.HasSample = false; continue; }
                        // For shared and project parameters, the definition held by the parameter
                        // element must also match the sampled identity.
                        if (choice.IdentityKind != ParameterIdentityKind.BuiltIn) {
                            var defining = doc.GetElement(elementId)
                                as ParameterElement;
                            if (!string.Equals(identities[0],
                                DoubleSpec.Identity(defining.GetDefinition()), StringComparison.Ordinal)) {
                                choice.HasSample = false; continue;
                            }
                        }
                        choice.DoubleSpecIdentity = identities[0];
                    } catch (InvalidOperationException) { choice.HasSample = false; continue; }
                }
                if (kind == RuleValueKind.ElementId) {
                    // Only values that are set and resolve to an element help decide the domain.
                    var references = samples.Select(p => p.AsElementId())
                        .Where(x => x != null && x != ElementId.InvalidElementId)
                        .Select(doc.GetElement).Where(e => e != null).ToList();
                    // The checks run in order Material, Level, ElementType. One Level and one
                    // Material together give Unsupported, and so do samples that are all unset.
                    choice.ReferenceDomain = references.Count == 0 ? ReferenceValueDomain.Unsupported :
                        references.All(e => e is Material) ? ReferenceValueDomain.Material :
                        references.All(e => e is Level) ? ReferenceValueDomain.Level :
                        references.All(e => e is ElementType) ? ReferenceValueDomain.ElementType :
                        ReferenceValueDomain.Unsupported;
                    // Category ids are kept only for the ElementType domain, with duplicates
                    // removed. Every other domain gets an empty array.
                    choice.ReferenceCategoryIds = choice.ReferenceDomain == ReferenceValueDomain.ElementType
                        ? references.Where(e => e.Category != null).Select(e => NativeIds.CategoryValue(e.Category.Id))
                                   .Distinct().ToArray()
                        : new int[0];
                }
            }
            // Only choices that passed sampling are returned, sorted case-insensitively by display
            // text in the current culture.
            return choices.Where(c => c.HasSample)
                .OrderBy(c => c.Display, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        // At most eight instance samples and eight types per category:
        // metadata lookup must stay constant on real host projects.
        private static IEnumerable<Element> Samples(Document doc, int category) {
            // This is a lazy iterator, so when a caller stops enumerating early, the using blocks
            // still dispose whichever collector is open.
            var id = NativeIds.FromCategoryValue(category);
            using (var collector = new FilteredElementCollector(doc).OfCategoryId(id).WhereElementIsNotElementType()) {
                foreach (var element in collector.Take(8)) yield return element;
            }
            using (var collector = new FilteredElementCollector(doc).OfCategoryId(id).WhereElementIsElementType()) {
                foreach (var element in collector.Take(8)) yield return element;
            }
        }

        /// <summary>
        /// Four storage types map one-to-one. Any other throws InvalidOperationException, which
        /// Common catches in order to drop the parameter.
        /// </summary>
        private static RuleValueKind ToKind(StorageType storage) {
            if (storage == StorageType.String) return RuleValueKind.String;
            if (storage == StorageType.Integer) return RuleValueKind.Integer;
            if (storage == StorageType.Double) return RuleValueKind.Double;
            if (storage == StorageType.ElementId) return RuleValueKind.ElementId;
            throw new InvalidOperationException("Parameter storage type is not supported by native filters.");
        }
    }
}
