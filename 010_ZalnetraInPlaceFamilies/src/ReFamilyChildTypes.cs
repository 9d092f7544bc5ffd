/*
 * Manages nested child family types inside a family document. Associate ties a nested instance's
 * type selector to a new type parameter named SelectorPrefix plus a slot number. Resolve finds or
 * creates a type in the seed's family that carries one imported CAD type's data. Select later
 * moves a parent type's prefixed selector from a prior child type to a next one. Select only finds
 * a selector whose value is the prior type's id, as Associate sets it.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace Zalnetra.InPlaceFamilies
{
    internal static class ReFamilyChildTypes
    {
        internal const string SelectorPrefix = "ZENTANOR_ReFamily_PartType_";

        /// <summary>
        /// Takes the first of three built-in parameters that stores an ElementId, currently holds
        /// the child's type id and can be associated. If none qualifies, it throws before any
        /// parameter is added. The new parameter is a type parameter (last argument false) of the
        /// child's category.
        /// </summary>
        internal static void Associate(Document family, FamilyInstance child, int slot)
        {
            var manager = family.FamilyManager;
            var selector = new[]
            {
                BuiltInParameter.ELEM_TYPE_PARAM,
                BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM,
                BuiltInParameter.SYMBOL_ID_PARAM
            }.Select(child.get_Parameter).FirstOrDefault(p => p != null && p.StorageType == StorageType.ElementId &&
                p.AsElementId() == child.Symbol.Id && manager.CanElementParameterBeAssociated(p));
            if (selector == null) throw new InvalidOperationException("Nested type selector is unavailable for this category. Use Independent parts; no category or information was changed.");
            var id = manager.AddParameter(SelectorPrefix + slot, ReFamilyApi.IdentityGroup, child.Category, false);
            // Gives the new parameter the child's current type before associating, so the
            // association starts from the type the child already uses.
            manager.Set(id, child.Symbol.Id);
            manager.AssociateElementParameterToFamilyParameter(selector, id);
            // Reads the association back and compares ids, so an association that did not hold
            // fails here.
            var association = manager.GetAssociatedFamilyParameter(selector);
            if (association == null || association.Id != id.Id) throw new InvalidOperationException("Nested type selector association was not retained.");
        }

        /// <summary>Reuses one parent-owned type with the exact imported-part data; duplicates only on a preserving mismatch.</summary>
        internal static FamilySymbol Resolve(CADLinkType source, FamilySymbol seed, AuditReport report)
        {
            // With no CAD source there is nothing to match, so the seed type itself is used.
            if (source == null) return seed;
            foreach (var id in seed.Family.GetFamilySymbolIds()) {
                var candidate = (FamilySymbol)seed.Document.GetElement(id);
                // Reuses the first existing type that Transfer (passed false) accepts. Only
                // InvalidOperationException moves on to the next candidate; any other exception
                // propagates.
                try { NestedImportData.Transfer(source, candidate, false, report); return candidate; }
                catch (InvalidOperationException) { }
            }
            // The suffix is the first six hex digits of a new GUID, for example "Wall_3f9a1c", so
            // repeated duplicates of one source get distinct names.
            var created = (FamilySymbol)seed.Duplicate(source.Name + "_" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Text(created, "ZENTANOR_Nested_Import_Type", source.Name);
            var parent = source.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM);
            Text(created, "ZENTANOR_Nested_Import_Family", parent == null ? "" : parent.AsString());
            Text(created, "ZENTANOR_Nested_Import_UniqueId", source.UniqueId);
            // Only built-in (negative id) source parameters that are not materials, have no
            // meaningful value and are not the two excluded ids reach the check. If the
            // duplicate's matching parameter has a value, it must be overwritten with the source
            // string, or "" when null, or this throws.
            foreach (Parameter value in source.Parameters) {
                if (ReFamilyApi.Number(value.Id) >= 0 || TypeDataTransfer.IsMaterial(value) || TypeDataTransfer.HasMeaningfulValue(value) ||
                    ReFamilyApi.Number(value.Id) == -1002002 || ReFamilyApi.Number(value.Id) == -1002001) continue;
                var target = created.get_Parameter((BuiltInParameter)(int)ReFamilyApi.Number(value.Id));
                if (target != null && TypeDataTransfer.HasMeaningfulValue(target)) {
                    if (value.StorageType == StorageType.String && !target.IsReadOnly && target.Set(value.AsString() ?? "")) continue;
                    throw new InvalidOperationException("An empty imported-type field cannot be preserved: " + value.Definition.Name);
                }
            }
            // The full transfer (passed true) runs only after provenance and empty fields are
            // written.
            NestedImportData.Transfer(source, created, true, report);
            return created;
        }

        /// <summary>
        /// Needs exactly one writable string parameter with that name. Null is treated as "", and
        /// an equal value is left unwritten.
        /// </summary>
        private static void Text(FamilySymbol symbol, string name, string value)
        {
            var matches = symbol.GetParameters(name);
            if (matches.Count != 1 || matches[0].StorageType != StorageType.String || matches[0].IsReadOnly)
                throw new InvalidOperationException("New imported type provenance field unavailable: " + name);
            if (matches[0].AsString() != (value ?? "") && !matches[0].Set(value ?? "")) throw new InvalidOperationException("Could not assign new imported type provenance: " + name);
        }

        internal static void Select(FamilySymbol parent, FamilySymbol prior, FamilySymbol next)
        {
            // Same type, so there is nothing to switch.
            if (prior.Id == next.Id) return;
            // Write-only target uses the parent's associated selector; prior/next import data is never read as a match signature.
            var selectors = parent.Parameters.Cast<Parameter>().Where(p => p.Definition.Name.StartsWith(SelectorPrefix, StringComparison.Ordinal) &&
                p.StorageType == StorageType.ElementId && p.AsElementId() == prior.Id).ToList();
            // Exactly one prefixed selector must hold the prior id. The value is read back after
            // setting, so a silently ignored write also throws.
            if (selectors.Count != 1 || selectors[0].IsReadOnly || !selectors[0].Set(next.Id) || selectors[0].AsElementId() != next.Id)
                throw new InvalidOperationException("New parent type could not select its imported-part information type.");
        }
    }
}
