/*
 * Checks a workset rule against the open Revit document and turns it into a native parameter
 * filter. It returns a CompiledRule whose Error is set on the first failed check. Checks run in
 * this order: categories, then filterable categories, then each predicate in the filter tree, then
 * the finished filter. A rule with categories but no predicates compiles with no filter and no
 * error. Any exception thrown inside the filter stage becomes the rule's error instead of escaping
 * to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Zalnetra.JalveLio.WorksetControl
{
    internal static class NativeRules
    {
        internal static CompiledRule Compile(Document doc, WorksetRule rule)
        {
            // A null CategoryIds becomes an empty set, so it fails on the next line, and duplicate
            // ids collapse to one.
            var compiled = new CompiledRule { Descriptor = rule, Categories = new HashSet<int>(rule.CategoryIds ?? new int[0]) };
            if (compiled.Categories.Count == 0) return Fail(compiled, "No categories are selected.");
            // Category ids in the project are converted to the same integer form as the rule's
            // ids, so the two can be compared directly; null entries are skipped.
            var available = new HashSet<int>(doc.Settings.Categories.Cast<Category>().Where(category => category != null).Select(category => NativeIds.CategoryValue(category.Id)));
            if (compiled.Categories.Any(id => !available.Contains(id))) return Fail(compiled, "A selected category is absent from the current project.");
            var root = rule.FilterRoot;
            // A rule that has only a flat predicate array and no tree is wrapped in one group node
            // that joins its predicates with the rule's Join.
            if (root == null && rule.Predicates != null && rule.Predicates.Length > 0)
                root = new FilterNode { Kind = FilterNodeKind.Group, Join = rule.Join, Children = rule.Predicates.Select(p => new FilterNode { Kind = FilterNodeKind.Predicate, Predicate = p }).ToArray() };
            // When there are no predicates, the result has neither Filter nor Error, so it still
            // holds its category set.
            if (root == null) return compiled;
            try
            {
                var filterable = new HashSet<int>(ParameterFilterUtilities.GetAllFilterableCategories().Select(NativeIds.CategoryValue));
                if (compiled.Categories.Any(id => !filterable.Contains(id)))
                    return Fail(compiled, "A selected category does not support native parameter filters in this Revit target.");
                var categoryIds = new HashSet<ElementId>(compiled.Categories.Select(NativeIds.FromCategoryValue));
                var parameters = new HashSet<ElementId>(ParameterFilterUtilities.GetFilterableParametersInCommon(doc, categoryIds));
                var available2 = ParameterCatalog.Common(doc, compiled.Categories);
                // Predicates are checked depth first, and the first one that fails decides the
                // error message; later predicates are not looked at.
                foreach (var predicate in Predicates(root))
                {
                    if (predicate.IdentityKind != ParameterIdentityKind.BuiltIn && !predicate.ParameterBound)
                        return Fail(compiled, "Imported parameter needs explicit destination-project rebinding.");
                    if (predicate.ValueKind == RuleValueKind.ElementId && !predicate.ElementValueBound)
                        return Fail(compiled, "Imported ElementId value needs an explicit named destination-project choice.");
                    // The first common parameter that matches the predicate is used; there must be
                    // one for the predicate to be checked.
                    var choice = available2.FirstOrDefault(c => ParameterCatalog.Matches(c, predicate));
                    if (choice == null) return Fail(compiled, "Parameter has no verifiable instance/type storage sample across selected categories.");
                    if (choice.ValueKind != predicate.ValueKind) return Fail(compiled, "Rule value kind does not match actual native parameter storage.");
                    DoubleSpec.Validate(choice, predicate);
                    // Double values must already be in internal units, which
                    // NativeValueParser.NormalizeDouble marks by setting ValueIsInternal.
                    if (predicate.ValueKind == RuleValueKind.Double && !predicate.ValueIsInternal)
                        return Fail(compiled, "Double value/tolerance needs explicit normalization or freshly entered internal units.");
                    if (!ParameterCatalog.OperatorAllowed(choice, predicate.Operator)) return Fail(compiled, "Operator is not meaningful for this native parameter value domain.");
                    if (choice.ValueKind == RuleValueKind.ElementId && choice.ReferenceDomain == ReferenceValueDomain.Unsupported) return Fail(compiled, "ElementId referent domain is unknown or a native sentinel; no arbitrary element value is accepted.");
                    // An ElementId value is looked up in this document and checked against the
                    // parameter's reference domain and the rule's categories.
                    if (choice.ValueKind == RuleValueKind.ElementId && predicate.ElementValueBound)
                    {
                        var selectedElement = doc.GetElement(NativeIds.FromElementValue(predicate.ElementValueId));
                        if (!ReferenceValueCatalog.ValidValue(choice, selectedElement, compiled.Categories)) return Fail(compiled, "Selected ElementId value is outside the native parameter reference domain.");
                    }
                }
                // The filter is built only after every predicate has passed, and it is built from
                // the set of parameters all selected categories share.
                compiled.Filter = NativeFilterCompiler.Compile(doc, root, parameters);
                if (!ParameterFilterElement.ElementFilterIsAcceptableForParameterFilterElement(doc, categoryIds, compiled.Filter))
                    return Fail(compiled, "Native filter tree is not acceptable for the selected categories in this Revit target.");
                return compiled;
            }
            catch (Exception ex) { return Fail(compiled, ex.Message); }
        }
        /// <summary>
        /// Fail changes and returns the same instance and clears Filter, so a failed rule never
        /// carries a filter that was only partly built.
        /// </summary>
        private static CompiledRule Fail(CompiledRule rule, string reason) { rule.Error = reason; rule.Filter = null; return rule; }
        /// <summary>
        /// Walks the tree lazily and depth first. A predicate node yields only its own predicate, a
        /// group with null Children yields nothing, and nested groups are flattened in the order
        /// their children appear.
        /// </summary>
        private static IEnumerable<PredicateDescriptor> Predicates(FilterNode node)
        {
            if (node.Kind == FilterNodeKind.Predicate) { yield return node.Predicate; yield break; }
            foreach (var child in node.Children ?? new FilterNode[0])
                foreach (var predicate in Predicates(child)) yield return predicate;
        }
    }
}
