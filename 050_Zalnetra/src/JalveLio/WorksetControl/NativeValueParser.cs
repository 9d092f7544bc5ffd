/*
 * Converts the value and tolerance of a double predicate from project display units into internal
 * units, and rewrites the predicate in place. Non-double predicates pass through untouched. For
 * other parameters the definition comes from their ParameterElement, and for built-in parameters
 * from a sample parameter on the chosen categories. The spec identity must match the one stored on
 * the choice before any parsing happens. Every check throws InvalidOperationException, and all
 * writes to the predicate come after the last throw, so a failed call leaves the predicate as it
 * was.
 */
using System;
using System.Globalization;
using Autodesk.Revit.DB;

namespace Zalnetra.JalveLio.WorksetControl
{
    internal static class NativeValueParser
    {
        internal static void NormalizeDouble(Document doc, ParameterChoice choice, System.Collections.Generic.ICollection<int> categories, PredicateDescriptor predicate)
        {
            if (predicate.ValueKind != RuleValueKind.Double) return;
            // This guard stops a second call from converting an already converted value again.
            if (predicate.ValueIsInternal) throw new InvalidOperationException("Stored internal values cannot be reinterpreted as newly entered display values.");
            Definition definition = DefinitionFor(doc, choice, categories);
            if (definition == null) throw new InvalidOperationException("No parameter definition/sample is available to interpret project display units.");
            string specIdentity = DoubleSpec.Identity(definition);
            if (!string.Equals(specIdentity, choice.DoubleSpecIdentity, StringComparison.Ordinal)) throw new InvalidOperationException("Double parameter spec changed while interpreting the value.");
            double internalValue = Parse(doc, definition, predicate.Value);
            // Tolerance goes through the same unit conversion as the value, so both share one
            // scale.
            // A tolerance is a span, not a reading: half the gap between +t and -t drops any unit offset.
            double internalTolerance = (Parse(doc, definition, predicate.Tolerance) - Parse(doc, definition, "-" + predicate.Tolerance.Trim().TrimStart('+'))) / 2;
            if (internalTolerance < 0 || double.IsNaN(internalTolerance) || double.IsInfinity(internalTolerance)) throw new InvalidOperationException("Tolerance must be a nonnegative finite value.");
            // The round-trip format with the invariant culture lets the stored strings parse back
            // to exactly the same doubles under any culture.
            predicate.Value = internalValue.ToString("R", CultureInfo.InvariantCulture);
            predicate.Tolerance = internalTolerance.ToString("R", CultureInfo.InvariantCulture);
            predicate.ValueIsInternal = true;
            predicate.DoubleSpecIdentity = specIdentity;
            predicate.DoubleSpecBound = true;
        }
        private static Definition DefinitionFor(Document doc, ParameterChoice choice, System.Collections.Generic.ICollection<int> categories)
        {
            if (choice.IdentityKind != ParameterIdentityKind.BuiltIn) return doc.GetElement(NativeIds.FromElementValue(choice.Id)) as ParameterElement == null ? null : (doc.GetElement(NativeIds.FromElementValue(choice.Id)) as ParameterElement).GetDefinition();
            var sample = ParameterCatalog.SampleParameter(doc, NativeIds.FromElementValue(choice.Id), categories);
            return sample == null ? null : sample.Definition;
        }
        private static double Parse(Document doc, Definition definition, string text)
        {
            // Plain number parameters skip unit conversion and are read as bare numbers.
            if (definition.UnitType == UnitType.UT_Number) return ParseScalar(text);
            if (definition.UnitType == UnitType.UT_Undefined) throw new InvalidOperationException("This double parameter has no measurable project-unit type.");
            double value;
            if (!UnitFormatUtils.TryParse(doc.GetUnits(), definition.UnitType, text, out value)) throw new InvalidOperationException("Value or tolerance could not be parsed in the project's display units.");
            if (double.IsNaN(value) || double.IsInfinity(value)) throw new InvalidOperationException("Nonfinite value is invalid.");
            return value;
        }
        private static double ParseScalar(string text)
        {
            double value;
            // The current culture is tried first, with the invariant culture as a fallback, so
            // text that is valid in either form is accepted.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new InvalidOperationException("Dimensionless value/tolerance must be a number.");
            if (double.IsNaN(value) || double.IsInfinity(value)) throw new InvalidOperationException("Nonfinite scalar value is invalid.");
            return value;
        }
    }
}
