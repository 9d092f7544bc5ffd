/*
 * Finds or makes the family type that carries a CAD link type's imported data, and points a parent
 * type's selector at it. Resolve first offers each existing type of the seed's family to
 * NestedImportData.Transfer in its false mode, and reuses the first one that does not throw
 * InvalidOperationException. Only when every type is refused does it duplicate the seed, write
 * provenance fields through Text, blank the fields that are empty on the source, and run the
 * transfer in its true mode. Select then moves the parent's single selector from the prior type to
 * the returned one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Zalnetra.InPlaceFamilies
{
    internal static class ReFamilyChildTypes
    {
        /// <summary>
        /// Select only looks at ElementId parameters whose names begin with this prefix, compared
        /// ordinally.
        /// </summary>
        internal const string SelectorPrefix = "ZENTANOR_ReFamily_PartType_";
        internal static FamilySymbol Resolve(CADLinkType source, FamilySymbol seed, AuditReport report)
        {
            // With no source there is nothing to match, so the seed is returned unchanged.
            if (source == null) return seed;
            foreach (ElementId material in seed.Family.GetFamilySymbolIds())
            {
                FamilySymbol existing = (FamilySymbol)seed.Document.GetElement(material);
                try { NestedImportData.Transfer(source, existing, false, report); return existing; }
                catch (InvalidOperationException) { }
            }
            // The name takes the first six hex digits of a fresh GUID, for example "Anchor"
            // becomes "Anchor_3f9a1c", so repeated sources get distinct names.
            FamilySymbol type = (FamilySymbol)seed.Duplicate(source.Name + "_" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Text(type, "ZENTANOR_Nested_Import_Type", source.Name);
            Parameter family = source.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM);
            Text(type, "ZENTANOR_Nested_Import_Family", family == null ? "" : family.AsString());
            Text(type, "ZENTANOR_Nested_Import_UniqueId", source.UniqueId);
            foreach (Parameter value in source.Parameters)
            {
                // A parameter passes this filter only if it is built-in (negative id), is not a
                // material, has no meaningful value on the source, and is not one of the two
                // excluded ids. The loop then copies that emptiness onto the duplicate.
                if (ReFamilyApi.Number(value.Id) >= 0 || TypeDataTransfer.IsMaterial(value) || TypeDataTransfer.HasMeaningfulValue(value) || ReFamilyApi.Number(value.Id) == -1002002 || ReFamilyApi.Number(value.Id) == -1002001) continue;
                Parameter target = type.get_Parameter((BuiltInParameter)ReFamilyApi.Number(value.Id));
                // A field that is already empty on the duplicate needs no change.
                if (target == null || !TypeDataTransfer.HasMeaningfulValue(target)) continue;
                // A writable string field is blanked with the source's string, with null read as
                // empty. Any other field that is still filled stops the resolve.
                if (value.StorageType == StorageType.String && !target.IsReadOnly && target.Set(value.AsString() ?? "")) continue;
                throw new InvalidOperationException("An empty imported-type field cannot be preserved: " + value.Definition.Name);
            }
            NestedImportData.Transfer(source, type, true, report);
            return type;
        }
        private static void Text(FamilySymbol symbol, string name, string value)
        {
            // Requires exactly one writable string parameter with this name. A null value counts
            // as empty, and an equal value is not set again.
            IList<Parameter> values = symbol.GetParameters(name);
            if (values.Count != 1 || values[0].StorageType != StorageType.String || values[0].IsReadOnly)
                throw new InvalidOperationException("New imported type provenance field unavailable: " + name);
            if (values[0].AsString() == (value ?? ""))
                return;
            if (!values[0].Set(value ?? "")) throw new InvalidOperationException("Could not assign new imported type provenance: " + name);
        }
        internal static void Select(FamilySymbol parent, FamilySymbol prior, FamilySymbol next)
        {
            if (prior.Id == next.Id) return;
            List<Parameter> selectors = parent.Parameters.Cast<Parameter>().Where(p => p.Definition.Name.StartsWith(SelectorPrefix, StringComparison.Ordinal) && p.StorageType == StorageType.ElementId && p.AsElementId() == prior.Id).ToList();
            // The call throws if there are zero or several matching selectors, if the selector is
            // read-only, or if the set does not read back as next.
            if (selectors.Count != 1 || selectors[0].IsReadOnly || !selectors[0].Set(next.Id) || selectors[0].AsElementId() != next.Id)
                throw new InvalidOperationException("New parent type could not select its imported-part information type.");
        }
        private sealed class ChildScope
        {
            public FamilyInstance child;
            public FamilyManager manager;
            internal Parameter ParameterOf(BuiltInParameter id)
            {
                return child.get_Parameter(id);
            }
            internal bool SelectsChildType(Parameter p)
            {
                // True only for an ElementId parameter that currently holds the child's type id
                // and that the family manager can associate.
                return p != null && p.StorageType == StorageType.ElementId && p.AsElementId() == child.Symbol.Id && manager.CanElementParameterBeAssociated(p);
            }
        }
    }
}
