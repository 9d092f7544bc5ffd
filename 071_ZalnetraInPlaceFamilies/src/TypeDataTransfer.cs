/*
 * Copies type parameter values from source family types onto recreated types and audits the
 * result. BindExisting or Prepare first records which parameter ids are project-bound type fields
 * and maps the other non-built-in, non-material ids to names; Prepare also creates those names and
 * two provenance text fields in the family document. Apply writes provenance and values through
 * Resolve and AssignValue, then calls Verify, which re-resolves each field and fails on any
 * missing or differing value. Both collections are shared instance state, so Apply and Verify can
 * resolve non-built-in fields only through ids this same instance has scanned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Zalnetra.InPlaceFamilies
{
    /// <summary>
    ///     Moves type data from the actual source family type to the
    ///     recreated new type.
    /// </summary>
    internal sealed class TypeDataTransfer
    {
        /// <summary>
        /// Names of the two text type parameters that Prepare adds and Apply fills with the source
        /// family and type names; Verify requires each to exist exactly once on the target.
        /// </summary>
        private const string SourceFamily = "ZENTANOR_Original_Family_Name";
        private const string SourceType = "ZENTANOR_Original_Type_Name";

        /// <summary>
        /// Id numbers of definitions bound as type parameters in the source project; Resolve finds
        /// these on the target by ElementId, not by name. Both scan methods fill it, and as a set,
        /// a repeated scan adds nothing.
        /// </summary>
        private readonly HashSet<long> projectFields = new HashSet<long>();
        /// <summary>
        /// Maps each remaining non-built-in parameter id to its name so that Resolve can find it on
        /// the target by name; names must stay unique across ids.
        /// </summary>
        private readonly Dictionary<long, string> familyFields = new Dictionary<long, string>();

        /// <summary>
        ///     Scans one or more source types. All sources must resolve to one
        ///     project/type mapping.
        /// </summary>
        public void BindExisting(FamilySymbol[] sources)
        {
            // Family fields may not collide by name across the sources.
            using (var bindings = sources[0].Document.ParameterBindings.ForwardIterator())
            {
                // Reset then MoveNext walks every binding; only internal definitions bound as type
                // parameters are recorded, and instance bindings are ignored.
                bindings.Reset();
                while (bindings.MoveNext())
                {
                    var definition = bindings.Key as InternalDefinition;
                    if (definition != null && bindings.Current is TypeBinding)
                    {
                        projectFields.Add(ReFamilyApi.Number(definition.Id));
                    }
                }
            }

            foreach (var source in sources)
            {
                foreach (Parameter parameter in source.Parameters)
                {
                    long id = ReFamilyApi.Number(parameter.Id);
                    // Negative ids are built-in parameters, which Resolve finds by enum, and
                    // material fields are excluded throughout, so neither enters familyFields.
                    if (id >= 0 && !IsMaterial(parameter) && !projectFields.Contains(id))
                    {
                        // An id already seen on another source type only rewrites its name, but a
                        // new id reusing a taken name throws, because Only could not tell them
                        // apart. Example: ids 501 and 502 both named "Width" make the second
                        // throw.
                        if (!familyFields.ContainsKey(id) &&
                            familyFields.Values.Contains(parameter.Definition.Name))
                        {
                            throw new InvalidOperationException(
                                "Ambiguous standalone type definition: " +
                                parameter.Definition.Name);
                        }

                        familyFields[id] = parameter.Definition.Name;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike BindExisting, also creates the mapped fields in the family document; ids already
        /// in familyFields, for example from an earlier BindExisting call, are skipped, so no
        /// family parameter is created for them here.
        /// </summary>
        public void Prepare(Document family, FamilySymbol[] sources, AuditReport report)
        {
            // Project-bound type fields are reused by identity in their host.
            using (var bindings = sources[0].Document.ParameterBindings.ForwardIterator())
            {
                bindings.Reset();
                while (bindings.MoveNext())
                {
                    var definition = bindings.Key as InternalDefinition;
                    if (definition != null && bindings.Current is TypeBinding)
                    {
                        projectFields.Add(ReFamilyApi.Number(definition.Id));
                    }
                }
            }

            // Both provenance fields are created as type text parameters, the false argument
            // marking them as type rather than instance parameters, so SetProvenance can find them
            // on the recreated type.
            foreach (var reserved in new[] { SourceFamily, SourceType })
            {
                family.FamilyManager.AddParameter(
                    reserved, ReFamilyApi.IdentityGroup, ReFamilyApi.TextSpec, false);
            }

            foreach (var source in sources)
            {
                foreach (Parameter parameter in source.Parameters)
                {
                    long id = ReFamilyApi.Number(parameter.Id);
                    if (id >= 0 && !IsMaterial(parameter) &&
                        !projectFields.Contains(id) &&
                        !familyFields.ContainsKey(id))
                    {
                        // Shared and read-only definitions cannot be cloned here.
                        if (parameter.IsShared || parameter.IsReadOnly)
                        {
                            throw new InvalidOperationException(
                                "Standalone shared/read-only type definition needs a " +
                                "supported mapping: " + parameter.Definition.Name);
                        }

                        // A new id whose name is already mapped would make the name lookup in
                        // Resolve ambiguous.
                        if (familyFields.Values.Contains(parameter.Definition.Name))
                        {
                            throw new InvalidOperationException(
                                "Ambiguous custom type parameter name: " +
                                parameter.Definition.Name);
                        }

                        // The new parameter copies the source name, group and data type, so
                        // CheckDefinition can later match the data type.
                        family.FamilyManager.AddParameter(
                            parameter.Definition.Name, parameter.Definition.GetGroupTypeId(),
                            parameter.Definition.GetDataType(), false);
                        // Add rather than the indexer, since the condition above proved the id
                        // absent.
                        familyFields.Add(id, parameter.Definition.Name);
                    }
                }
            }

            report.Messages.Add(
                "Type definitions prepared. Existing project-bound type fields are " +
                "reused by identity; standalone supported definitions are created in " +
                "the temporary family.");
        }

        public void Apply(FamilySymbol source, FamilySymbol target, AuditReport report)
        {
            // Provenance is written before any field, so a missing or read-only provenance field
            // stops the run before values change.
            SetProvenance(target, SourceFamily, source.Family.Name);
            SetProvenance(target, SourceType, source.Name);

            foreach (Parameter sourceParameter in source.Parameters)
            {
                // Material fields and the two ids listed in IsRenamedIdentity are neither copied
                // here nor verified.
                if (IsMaterial(sourceParameter) || IsRenamedIdentity(sourceParameter))
                {
                    continue;
                }

                var targetParameter = Resolve(sourceParameter, target);
                if (targetParameter == null)
                {
                    // An empty source field is not user data. A populated
                    // field must resolve.
                    if (HasMeaningfulValue(sourceParameter))
                    {
                        throw new InvalidOperationException(
                            "Type field missing after load: " + sourceParameter.Definition.Name);
                    }

                    continue;
                }

                // Runs before any write, so a differing storage type, data type or shared GUID
                // stops the run even when the values already match.
                CheckDefinition(sourceParameter, targetParameter);
                // Copy writable source values that differ from the destination.
                if (sourceParameter.HasValue && !sourceParameter.IsReadOnly &&
                    !SameValue(sourceParameter, targetParameter))
                {
                    // A read-only destination fails only when a write is actually needed; equal
                    // values pass untouched.
                    if (targetParameter.IsReadOnly)
                    {
                        throw new InvalidOperationException(
                            "Destination type field is read-only: " +
                            sourceParameter.Definition.Name);
                    }

                    AssignValue(
                        sourceParameter, targetParameter,
                        source.Document, target.Document);
                }
            }

            // Verify re-reads every field after all writes, so a Set that reported success but
            // stored something else is still caught.
            Verify(source, target, report);
        }

        /// <summary>
        ///     Audits the target type against its source and reports the result.
        /// </summary>
        public void Verify(FamilySymbol source, FamilySymbol target, AuditReport report)
        {
            // Only throws first if a provenance field is missing or duplicated; then both stored
            // strings must equal the source family and type names.
            if (Only(target, SourceFamily).AsString() != source.Family.Name ||
                Only(target, SourceType).AsString() != source.Name)
            {
                throw new InvalidOperationException(
                    "Original family/type names were not retained.");
            }

            // Renamed identity fields are skipped without being counted, so the three counts need
            // not sum to the source parameter count.
            int verified = 0;
            int empty = 0;
            int materialExcluded = 0;
            foreach (Parameter sourceParameter in source.Parameters)
            {
                if (IsMaterial(sourceParameter))
                {
                    materialExcluded++;
                    continue;
                }

                if (IsRenamedIdentity(sourceParameter))
                {
                    continue;
                }

                // Resolve may itself throw, through Only for a duplicated name or SingleOrDefault
                // for a duplicated id.
                var targetParameter = Resolve(sourceParameter, target);

                // Example: source text "" and target text "" count as empty; source "" with target
                // "A" falls through and fails in SameValue as a mismatch.
                if (!HasMeaningfulValue(sourceParameter))
                {
                    // Only a side with an actual value must have a resolved,
                    // compatible counterpart.
                    if (targetParameter == null || !HasMeaningfulValue(targetParameter))
                    {
                        empty++;
                        continue;
                    }
                }

                if (targetParameter == null)
                {
                    throw new InvalidOperationException(
                        "Type data verification missing: " +
                        sourceParameter.Definition.Name);
                }

                CheckDefinition(sourceParameter, targetParameter);
                if (!SameValue(sourceParameter, targetParameter))
                {
                    throw new InvalidOperationException(
                        "Type data verification mismatch: " +
                        sourceParameter.Definition.Name);
                }

                verified++;
            }

            report.Messages.Add(
                "Type data PASS | source " + ReFamilyApi.Number(source.Id) +
                " -> new type " + ReFamilyApi.Number(target.Id) +
                " | name: " + target.Name +
                " | checked values: " + verified +
                " | empty fields: " + empty +
                " | excluded material fields: " + materialExcluded +
                " | original family/type names retained as type parameters.");
        }

        /// <summary>
        /// Picks one of three lookups by id: built-in enum, project ElementId identity, or mapped
        /// family name.
        /// </summary>
        private Parameter Resolve(Parameter source, FamilySymbol target)
        {
            long id = ReFamilyApi.Number(source.Id);
            if (id < 0)
            {
                // A negative id is the built-in parameter's enum value, cast straight back.
                return target.get_Parameter((BuiltInParameter)id);
            }

            if (projectFields.Contains(id))
            {
                // SingleOrDefault returns null when no target parameter has the id and throws if
                // several do.
                return target.Parameters.Cast<Parameter>()
                    .SingleOrDefault(p => p.Id == source.Id);
            }

            string name;
            // Unmapped ids yield null, which Apply tolerates only for a source field without a
            // meaningful value.
            return familyFields.TryGetValue(id, out name)
                ? Only(target, name)
                : null;
        }

        private static Parameter Only(FamilySymbol symbol, string name)
        {
            // Exactly one match is required; zero or several matches throw rather than picking
            // one.
            var found = symbol.GetParameters(name);
            if (found.Count != 1)
            {
                throw new InvalidOperationException("Missing/ambiguous type parameter: " + name);
            }

            return found[0];
        }

        private static void SetProvenance(FamilySymbol symbol, string name, string value)
        {
            var parameter = Only(symbol, name);
            // The value is read back after Set, so a Set that returns true but stores something
            // else still throws.
            if (parameter.IsReadOnly || !parameter.Set(value) ||
                parameter.AsString() != value)
            {
                throw new InvalidOperationException(
                    "Could not preserve original identity: " + name);
            }
        }

        internal static void AssignValue(
            Parameter sourceParameter, Parameter targetParameter,
            Document sourceDocument, Document targetDocument)
        {
            bool assigned;
            switch (sourceParameter.StorageType)
            {
                case StorageType.String:
                    // A null source string is written as an empty string.
                    assigned = targetParameter.Set(sourceParameter.AsString() ?? "");
                    break;
                case StorageType.Integer:
                    assigned = targetParameter.Set(sourceParameter.AsInteger());
                    break;
                case StorageType.Double:
                    // No unit conversion: source and target internal values
                    // must denote the same Revit data type and numeric value.
                    assigned = targetParameter.Set(sourceParameter.AsDouble());
                    break;
                case StorageType.ElementId:
                    // No remapping across documents or id spaces; unsupported
                    // references remain an error instead of silent loss.
                    if (!Equals(sourceDocument, targetDocument))
                    {
                        throw new InvalidOperationException(
                            "Cross-document parameter references are unsupported.");
                    }

                    assigned = targetParameter.Set(sourceParameter.AsElementId());
                    break;
                // Covers StorageType.None and any other storage kind, which cannot be copied.
                default:
                    throw new InvalidOperationException(
                        "Unsupported parameter value: " +
                        sourceParameter.Definition.Name);
            }

            // A failed Set is accepted when the target already holds an equal value, so redundant
            // writes do not fail.
            if (!assigned && !SameValue(sourceParameter, targetParameter))
            {
                throw new InvalidOperationException(
                    "Parameter value assignment failed: " +
                    sourceParameter.Definition.Name);
            }
        }

        internal static void CheckDefinition(Parameter source, Parameter target)
        {
            // The GUID is compared only for shared parameters, since the shared flags must already
            // be equal.
            if (source.StorageType != target.StorageType ||
                source.Definition.GetDataType() != target.Definition.GetDataType() ||
                source.IsShared != target.IsShared ||
                (source.IsShared && source.GUID != target.GUID))
            {
                throw new InvalidOperationException(
                    "Type definition differs: " + source.Definition.Name);
            }
        }

        internal static bool IsMaterial(Parameter parameter)
        {
            // Compares against ReFamilyApi.MaterialSpec; every caller skips or counts such fields
            // instead of copying them.
            return parameter.Definition.GetDataType() == ReFamilyApi.MaterialSpec;
        }

        private static bool IsRenamedIdentity(Parameter parameter)
        {
            // Matches exactly two built-in ids; Apply and Verify skip these instead of copying or
            // checking them.
            return ReFamilyApi.Number(parameter.Id) == -1002002L ||
                ReFamilyApi.Number(parameter.Id) == -1002001L;
        }

        internal static bool HasMeaningfulValue(Parameter parameter)
        {
            // Example: an integer 0 with HasValue set counts as meaningful, while a string "" or
            // null does not.
            return parameter.HasValue &&
                (parameter.StorageType != StorageType.String ||
                 !string.IsNullOrEmpty(parameter.AsString()));
        }

        internal static bool SameValue(Parameter a, Parameter b)
        {
            // The storage type is taken from a alone; Apply and Verify run CheckDefinition first,
            // so both sides share it.
            if (!a.HasValue || !b.HasValue)
            {
                // A default on one side and absence on the other is equivalent
                // for an empty source field at this boundary.
                return !HasMeaningfulValue(a) && !HasMeaningfulValue(b);
            }

            switch (a.StorageType)
            {
                case StorageType.String:
                    // Null and empty strings compare equal.
                    return (a.AsString() ?? "") == (b.AsString() ?? "");
                case StorageType.Integer:
                    return a.AsInteger() == b.AsInteger();
                case StorageType.Double:
                    // No tolerance or unit conversion: a value must compare
                    // equal in its own API and internal double domain.
                    return a.AsDouble().Equals(b.AsDouble());
                case StorageType.ElementId:
                    // ElementIds compare by value, which only means the same element within one
                    // document.
                    return a.AsElementId() == b.AsElementId();
                default:
                    return false;
            }
        }
    }
}
