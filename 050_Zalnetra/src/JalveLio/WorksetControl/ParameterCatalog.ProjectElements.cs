/*
 * Holds the per-element helpers that connect a parameter choice to live elements and to saved rule
 * predicates. They resolve a parameter id on sample elements, match a choice against a stored
 * predicate by its identity kind, and limit which operators a choice's value kind can use.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Zalnetra.JalveLio.WorksetControl {
    internal static partial class ParameterCatalog {
        internal static Parameter SampleParameter(Document doc, ElementId id, ICollection<int> categories) {
            // Categories are tried in the order given, and the first element that carries the
            // parameter wins. Null means no sample in any category has it.
            foreach (var category in categories) foreach (var element in Samples(doc, category)) {
                var candidate = ParameterFor(element, id); if (candidate != null) return candidate;
            }
            return null;
        }
        internal static Parameter ParameterFor(Element element, ElementId id) {
            // Negative ids go through the built-in lookup; other ids are found by scanning the
            // element's parameters for an equal Id.
            return NativeIds.ElementValue(id) < 0
                ? element.get_Parameter((BuiltInParameter)NativeIds.CategoryValue(id))
                : System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Cast<Parameter>(element.Parameters),
                    p => p.Id != null && p.Id.Equals(id));
        }
        internal static bool Matches(ParameterChoice choice, PredicateDescriptor predicate) {
            // The identity kinds must agree first, so a project parameter never matches a shared
            // predicate even when the names look alike.
            if (choice.IdentityKind != predicate.IdentityKind) return false;
            return (choice.IdentityKind == ParameterIdentityKind.BuiltIn && choice.BuiltInName == predicate.BuiltInParameter) ||
                   (choice.IdentityKind == ParameterIdentityKind.SharedGuid && string.Equals(
                       choice.SharedGuid, predicate.SharedParameterGuid, StringComparison.OrdinalIgnoreCase)) ||
                   (choice.IdentityKind == ParameterIdentityKind.ProjectParameter &&
                        choice.ProjectUniqueId == predicate.ProjectParameterUniqueId);
        }

        internal static bool OperatorAllowed(ParameterChoice choice, RuleOperator operation) {
            // A choice with no value kind puts no limit on operators.
            if (choice.ValueKind == RuleValueKind.None) return true;
            // References other than levels allow only equality and inequality. Levels, like
            // numbers and strings, also allow ordering.
            if (choice.ValueKind == RuleValueKind.ElementId && choice.ReferenceDomain != ReferenceValueDomain.Level) {
                return operation == RuleOperator.Equals || operation == RuleOperator.NotEquals;
            }
            // Any operator outside these six is refused.
            return operation == RuleOperator.Equals || operation == RuleOperator.NotEquals ||
                   operation == RuleOperator.Greater || operation == RuleOperator.GreaterOrEqual ||
                   operation == RuleOperator.Less || operation == RuleOperator.LessOrEqual;
        }
    }
}
