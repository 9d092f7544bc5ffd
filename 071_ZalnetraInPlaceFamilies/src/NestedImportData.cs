/*
 * Preserves the provenance of an imported CAD link type in the family symbol made from it. Prepare
 * runs against the family document: it stores the source type's name, family name and UniqueId as
 * three type-level text parameters, then rejects sources with meaningful custom data. Transfer
 * runs later against the resulting symbol. It checks the category and those three stored texts,
 * then copies or checks built-in values and reports how many matched. Both return at once for a
 * null source.
 */
using System;
using Autodesk.Revit.DB;

namespace Zalnetra.InPlaceFamilies
{
    internal static class NestedImportData
    {
        /// <summary>
        /// Names of the three provenance parameters that Prepare writes and Transfer checks through
        /// CheckText.
        /// </summary>
        const string OriginalType = "ZENTANOR_Nested_Import_Type";
        const string OriginalFamily = "ZENTANOR_Nested_Import_Family";
        const string OriginalId = "ZENTANOR_Nested_Import_UniqueId";

        public static void Prepare(Document family, CADLinkType source)
        {
            if (source == null) return;
            AddText(family, OriginalType, source.Name);
            var originalFamily = source.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM);
            AddText(family, OriginalFamily, originalFamily == null ? "" : originalFamily.AsString());
            AddText(family, OriginalId, source.UniqueId);
            // Only built-in (negative) ids have a mapping, so a non-material parameter with a
            // meaningful value and a non-negative id throws.
            foreach (Parameter parameter in source.Parameters)
                if (TypeDataTransfer.HasMeaningfulValue(parameter) && !TypeDataTransfer.IsMaterial(parameter)
                    && ReFamilyApi.Number(parameter.Id) >= 0)
                    throw new InvalidOperationException("Custom imported-type data requires a supported mapping: "
                        + parameter.Definition.Name);
        }

        /// <summary>
        /// The last argument false adds a type parameter. A null value becomes an empty string,
        /// matching how CheckText treats a null expected value.
        /// </summary>
        public static void AddText(Document family, string name, string value)
        {
            var parameter = family.FamilyManager.AddParameter(name,
                ReFamilyApi.IdentityGroup, ReFamilyApi.TextSpec, false);
            family.FamilyManager.Set(parameter, value ?? "");
        }

        public static void Transfer(CADLinkType source, FamilySymbol target, bool apply, AuditReport report)
        {
            if (source == null) return;
            if (source.Category.Id != target.Category.Id)
                throw new InvalidOperationException("Imported-body category was not retained.");
            CheckText(target, OriginalType, source.Name);
            var originalFamily = source.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM);
            CheckText(target, OriginalFamily, originalFamily == null ? "" : originalFamily.AsString());
            CheckText(target, OriginalId, source.UniqueId);
            int copied = 0;
            foreach (Parameter parameter in source.Parameters)
            {
                // Materials, empty values and the family and type name fields are skipped; the
                // provenance texts already cover the names.
                if (TypeDataTransfer.IsMaterial(parameter) || !TypeDataTransfer.HasMeaningfulValue(parameter)
                    || ReFamilyApi.Number(parameter.Id) == (long)BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM
                    || ReFamilyApi.Number(parameter.Id) == (long)BuiltInParameter.SYMBOL_NAME_PARAM) continue;
                if (ReFamilyApi.Number(parameter.Id) >= 0)
                    throw new InvalidOperationException("Unsupported imported-type custom field.");
                var destination = target.get_Parameter((BuiltInParameter)ReFamilyApi.Number(parameter.Id));
                if (destination == null)
                    throw new InvalidOperationException("Imported-body field missing: " + parameter.Definition.Name);
                TypeDataTransfer.CheckDefinition(parameter, destination);
                // With apply false nothing is assigned, so the comparison below fails on any
                // difference. With apply true, only writable, differing source values are copied,
                // and a read-only destination throws.
                if (apply && !parameter.IsReadOnly && !TypeDataTransfer.SameValue(parameter, destination))
                {
                    if (destination.IsReadOnly)
                        throw new InvalidOperationException("Imported-body field cannot be assigned: "
                            + parameter.Definition.Name);
                    TypeDataTransfer.AssignValue(parameter, destination,
                        source.Document, target.Document);
                }
                // Every remaining value must match after the optional copy before it is counted.
                if (!TypeDataTransfer.SameValue(parameter, destination))
                    throw new InvalidOperationException("Imported-body information differs: "
                        + parameter.Definition.Name);
                ++copied;
            }
            report.Messages.Add("Imported-body type information PASS | source " + ReFamilyApi.Number(source.Id)
                + " -> " + ReFamilyApi.Number(target.Id) + " | values " + copied
                + "; original import identity preserved separately. No assembly data copied to geometric parts.");
        }

        /// <summary>
        /// Passes only when exactly one parameter has the name and its text equals the expected
        /// value, with null treated as empty.
        /// </summary>
        static void CheckText(FamilySymbol symbol, string name, string expected)
        {
            var values = symbol.GetParameters(name);
            if (values.Count != 1 || values[0].AsString() != (expected ?? ""))
                throw new InvalidOperationException("Imported-body provenance mismatch: " + name);
        }
    }
}
