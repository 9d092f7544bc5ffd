/*
 * Turns a workset rule's categories and predicate tree into a native Revit parameter filter, and
 * reports a problem as an error reason on the result rather than as an exception.
 * NativeValueParser converts a double value and tolerance typed in project display units into
 * internal units and marks the predicate as internal. Compile rejects any double predicate that
 * lacks that mark. Compile checks the categories against the project and the filterable set, and
 * matches each predicate leaf against catalog parameters visible across those categories. It then
 * builds the filter over the parameters those categories have in common.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace Zalnetra.JalveLio.WorksetControl
{
    /// <summary>
    /// One catalog entry for a parameter: how it is identified, what it stores and, for doubles,
    /// which spec it had when it was listed.
    /// </summary>
    internal sealed class ParameterChoice
    {
        /// <summary>
        /// Converted with NativeIds.FromElementValue in DefinitionFor, both for a ParameterElement
        /// lookup and for a built-in sample.
        /// </summary>
        internal long Id;
        internal string Display;
        internal ParameterIdentityKind IdentityKind;
        internal string BuiltInName;
        internal string SharedGuid;
        internal string ProjectUniqueId;
        internal string ProjectName;
        internal RuleValueKind ValueKind;
        internal ReferenceValueDomain ReferenceDomain;
        internal int[] ReferenceCategoryIds;
        internal bool HasSample;
        internal string SpecLabel;
        /// <summary>
        /// Compared ordinally in NormalizeDouble with the spec identity of the current definition,
        /// so a spec that changed since listing stops normalization.
        /// </summary>
        internal string DoubleSpecIdentity;
        /// <summary>
        /// Any code that formats a choice as text gets its display label.
        /// </summary>
        public override string ToString() { return Display; }
    }

    internal static class NativeValueParser
    {
        /// <summary>
        /// Non-double predicates pass through untouched. An already internal predicate throws, so a
        /// stored value is never converted a second time. The definition and spec check come before
        /// parsing, because Parse needs the definition's data type.
        /// </summary>
        internal static void NormalizeDouble(Document doc, ParameterChoice choice,
            ICollection<int> categories, PredicateDescriptor predicate)
        {
            if (predicate.ValueKind != RuleValueKind.Double) return;
            if (predicate.ValueIsInternal) throw new InvalidOperationException(
                "Stored internal values cannot be reinterpreted as newly entered display values.");
            var definition = DefinitionFor(doc, choice, categories);
            if (definition == null) throw new InvalidOperationException(
                "No parameter definition/sample is available to interpret project display units.");
            var identity = DoubleSpec.Identity(definition);
            if (!string.Equals(identity, choice.DoubleSpecIdentity, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "Double parameter spec changed while interpreting the value.");
            double value = Parse(doc, definition, predicate.Value);
            // The tolerance is parsed in the same display units as the value, so "5 mm" and a
            // tolerance of "1 mm" end up in the same internal scale.
            // A tolerance is a span, not a reading: half the gap between +t and -t drops any unit offset.
            double reading = Parse(doc, definition, predicate.Tolerance);
            // For a linear unit with offset k and scale s, +t parses to t·s+k and -t parses to
            // -t·s+k, so half the difference is t·s. With length in feet, "1 mm" gives (1/304.8 -
            // (-1/304.8)) / 2 = 1/304.8. A leading '+' is stripped so "+1" does not become "-+1".
            double tolerance = (reading - Parse(doc, definition, "-" + predicate.Tolerance.Trim().TrimStart('+'))) / 2;
            if (tolerance < 0 || double.IsNaN(tolerance) || double.IsInfinity(tolerance))
                throw new InvalidOperationException(
                    "Tolerance must be a nonnegative finite value.");
            // The round-trip "R" format with the invariant culture lets the stored text parse back
            // to the same double whatever the current culture is.
            predicate.Value = value.ToString("R", CultureInfo.InvariantCulture);
            predicate.Tolerance = tolerance.ToString("R", CultureInfo.InvariantCulture);
            // Setting this flag is what lets Compile accept the double predicate, and it makes any
            // later call here throw at the internal check.
            predicate.ValueIsInternal = true;
            predicate.DoubleSpecIdentity = identity;
            predicate.DoubleSpecBound = true;
        }

        /// <summary>
        /// Non-built-in identities resolve through their ParameterElement. Built-in ones have no
        /// such element, so a sample parameter found among the categories supplies the definition.
        /// Either path returns null when nothing is found.
        /// </summary>
        private static Definition DefinitionFor(Document doc, ParameterChoice choice,
            ICollection<int> categories)
        {
            if (choice.IdentityKind != ParameterIdentityKind.BuiltIn)
            {
                var parameterElement = doc.GetElement(NativeIds.FromElementValue(choice.Id)) as ParameterElement;
                return parameterElement?.GetDefinition();
            }
            var parameter = ParameterCatalog.SampleParameter(doc, NativeIds.FromElementValue(choice.Id), categories);
            return parameter?.Definition;
        }

        /// <summary>
        /// The dimensionless Number spec is parsed as a plain number. Any other spec must be
        /// measurable and is parsed with the project's Units, which yields internal units. A parse
        /// failure or a nonfinite result throws.
        /// </summary>
        private static double Parse(Document doc, Definition definition, string text)
        {
            double value;
            var spec = definition.GetDataType();
            if (spec.Equals(SpecTypeId.Number)) return ParseScalar(text);
            if (!UnitUtils.IsMeasurableSpec(spec)) throw new InvalidOperationException(
                "This double parameter has no measurable project-unit specification.");
            if (!UnitFormatUtils.TryParse(doc.GetUnits(), spec, text, out value))
                throw new InvalidOperationException(
                    "Value or tolerance could not be parsed in the project's display units.");
            if (double.IsNaN(value) || double.IsInfinity(value)) throw new InvalidOperationException(
                "Nonfinite value is invalid.");
            return value;
        }

        private static double ParseScalar(string text)
        {
            double value;
            // The current culture is tried first, then the invariant one. NumberStyles.Float
            // allows no group separators, so under a comma-decimal culture "1.5" fails the first
            // try and parses as 1.5 on the second.
            if (!double.TryParse(text, System.Globalization.NumberStyles.Float,
                CultureInfo.CurrentCulture, out value) &&
                !double.TryParse(text, System.Globalization.NumberStyles.Float,
                    CultureInfo.InvariantCulture, out value))
                throw new InvalidOperationException(
                    "Dimensionless value/tolerance must be a number.");
            if (double.IsNaN(value) || double.IsInfinity(value)) throw new InvalidOperationException(
                "Nonfinite scalar value is invalid.");
            return value;
        }
    }

    internal static class NativeRules
    {
        /// <summary>
        /// Failures inside the try block, including exceptions from the helpers, come back as Error
        /// on the same CompiledRule. The caller must check Error, not only Filter.
        /// </summary>
        internal static CompiledRule Compile(Document doc, WorksetRule rule)
        {
            // A null category list becomes an empty set, which fails at once. Duplicate ids
            // collapse.
            var compiled = new CompiledRule { Descriptor = rule, Categories = new HashSet<int>(rule.CategoryIds ?? new int[0]) };
            if (compiled.Categories.Count == 0) return Fail(compiled, "No categories are selected.");
            var available = new HashSet<int>(doc.Settings.Categories.Cast<Category>()
                .Where(category => category != null).Select(category => NativeIds.CategoryValue(category.Id)));
            if (compiled.Categories.Any(id => !available.Contains(id)))
                return Fail(compiled, "A selected category is absent from the current project.");

            FilterNode root = rule.FilterRoot;
            // With no tree, a flat Predicates array becomes one group of leaves joined by
            // rule.Join.
            if (root == null && rule.Predicates != null && rule.Predicates.Length > 0)
                root = new FilterNode { Kind = FilterNodeKind.Group, Join = rule.Join,
                    Children = rule.Predicates.Select(p => new FilterNode {
                        Kind = FilterNodeKind.Predicate, Predicate = p }).ToArray() };
            // A rule with categories and no predicates compiles with neither an Error nor a
            // Filter.
            if (root == null) return compiled;
            try
            {
                var filterable = new HashSet<int>(ParameterFilterUtilities.GetAllFilterableCategories()
                    .Select(NativeIds.CategoryValue));
                if (compiled.Categories.Any(id => !filterable.Contains(id)))
                    return Fail(compiled, "A selected category does not support native parameter filters in this Revit target.");
                var categoryIds = new HashSet<ElementId>(compiled.Categories.Select(NativeIds.FromCategoryValue));
                // Only these ids are handed to NativeFilterCompiler. The catalog view from
                // ParameterCatalog.Common is used to verify storage and value domains.
                var common = new HashSet<ElementId>(ParameterFilterUtilities.GetFilterableParametersInCommon(doc, categoryIds));
                var visible = ParameterCatalog.Common(doc, compiled.Categories);
                // The checks run in order, and the first predicate that fails any of them ends the
                // compile with that reason.
                foreach (var predicate in Predicates(root))
                {
                    if (predicate.IdentityKind != ParameterIdentityKind.BuiltIn && !predicate.ParameterBound)
                        return Fail(compiled, "Imported parameter needs explicit destination-project rebinding.");
                    if (predicate.ValueKind == RuleValueKind.ElementId && !predicate.ElementValueBound)
                        return Fail(compiled, "Imported ElementId value needs an explicit named destination-project choice.");
                    var selected = visible.FirstOrDefault(c => ParameterCatalog.Matches(c, predicate));
                    if (selected == null) return Fail(compiled, "Parameter has no verifiable instance/type storage sample across selected categories.");
                    if (selected.ValueKind != predicate.ValueKind)
                        return Fail(compiled, "Rule value kind does not match actual native parameter storage.");
                    // Validate may throw; the catch below turns its message into the rule's Error.
                    DoubleSpec.Validate(selected, predicate);
                    if (predicate.ValueKind == RuleValueKind.Double && !predicate.ValueIsInternal)
                        return Fail(compiled, "Double value/tolerance needs explicit normalization or freshly entered internal units.");
                    if (!ParameterCatalog.OperatorAllowed(selected, predicate.Operator))
                        return Fail(compiled, "Operator is not meaningful for this native parameter value domain.");
                    if (selected.ValueKind == RuleValueKind.ElementId &&
                        selected.ReferenceDomain == ReferenceValueDomain.Unsupported)
                        return Fail(compiled, "ElementId referent domain is unknown or a native sentinel; no arbitrary element value is accepted.");
                    // The referenced element is looked up in this document, and ValidValue decides
                    // whether it fits the parameter's reference domain for these categories.
                    if (selected.ValueKind == RuleValueKind.ElementId && predicate.ElementValueBound)
                    {
                        var referenced = doc.GetElement(NativeIds.FromElementValue(predicate.ElementValueId));
                        if (!ReferenceValueCatalog.ValidValue(selected, referenced, compiled.Categories))
                            return Fail(compiled, "Selected ElementId value is outside the native parameter reference domain.");
                    }
                }
                // The filter is built only after every predicate has passed. Revit then confirms
                // that the finished tree is acceptable for the category set.
                compiled.Filter = NativeFilterCompiler.Compile(doc, root, common);
                if (!ParameterFilterElement.ElementFilterIsAcceptableForParameterFilterElement(
                    doc, categoryIds, compiled.Filter)) return Fail(compiled,
                    "Native filter tree is not acceptable for the selected categories in this Revit target.");
                return compiled;
            }
            catch (Exception ex) { return Fail(compiled, ex.Message); }
        }

        /// <summary>
        /// Clearing Filter keeps a tree built before a later failure from being used alongside an
        /// Error.
        /// </summary>
        private static CompiledRule Fail(CompiledRule rule, string reason)
        { rule.Error = reason; rule.Filter = null; return rule; }

        /// <summary>
        /// Yields leaves lazily, depth-first and in child order. A group whose Children is null
        /// yields nothing.
        /// </summary>
        private static IEnumerable<PredicateDescriptor> Predicates(FilterNode node)
        {
            if (node.Kind == FilterNodeKind.Predicate) yield return node.Predicate;
            else foreach (var child in node.Children ?? new FilterNode[0])
                foreach (var predicate in Predicates(child)) yield return predicate;
        }
    }
}
