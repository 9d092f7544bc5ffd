/*
 * Ties stored double-valued rule values to the unit type of the parameter they were entered
 * against. Identity turns a definition's unit type into a key. Validate refuses a double predicate
 * unless that key was recorded and still equals the chosen parameter's key.
 */
using System;
using Autodesk.Revit.DB;

namespace Zalnetra.JalveLio.WorksetControl
{
    internal static class DoubleSpec
    {
        /// <summary>
        /// Produces "unit-type:" plus the enum name, so UT_Length gives "unit-type:UT_Length". A
        /// missing definition or an undefined unit type throws instead of producing a key.
        /// </summary>
        internal static string Identity(Definition definition)
        {
            if (definition == null)
            {
                throw new InvalidOperationException(
                    "Double parameter definition is unavailable.");
            }
            if (definition.UnitType == UnitType.UT_Undefined)
            {
                throw new InvalidOperationException(
                    "Double parameter unit type is unavailable.");
            }
            return "unit-type:" + definition.UnitType.ToString();
        }
        internal static void Validate(
            ParameterChoice choice,
            PredicateDescriptor predicate)
        {
            // Only double predicates carry a spec key, so every other value kind passes unchecked.
            if (predicate.ValueKind != RuleValueKind.Double)
            {
                return;
            }
            if (!predicate.DoubleSpecBound ||
                string.IsNullOrWhiteSpace(predicate.DoubleSpecIdentity))
            {
                throw new InvalidOperationException(
                    "Double value/tolerance needs explicit re-entry against its native spec.");
            }
            // The comparison is ordinal, so keys must match exactly, case included. A missing
            // choice also counts as a changed spec.
            if (choice == null ||
                string.IsNullOrWhiteSpace(choice.DoubleSpecIdentity) ||
                !string.Equals(
                    choice.DoubleSpecIdentity,
                    predicate.DoubleSpecIdentity,
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "Double parameter spec changed; re-enter value and tolerance explicitly.");
            }
        }
    }
}
