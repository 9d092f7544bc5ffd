/*
 * Carries per-instance parameter values from a source family instance to its replacement, then
 * audits the result. BindExisting or Prepare must run first on the same object. Each one collects
 * the ids of project parameters bound per instance in the source document and records each
 * remaining custom parameter's id against its name. Prepare also creates matching instance
 * parameters, plus an identity text parameter, in the family document. Apply and the Verify
 * methods find each source parameter's counterpart on the target through Resolve, which reads
 * those two maps. Apply throws at the first problem, while verification gathers every problem into
 * the report and returns whether none occurred.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace Zalnetra.InPlaceFamilies
{
    internal sealed class InstanceDataTransfer
    {
        /// <summary>
        /// Name of the instance text parameter that Prepare adds and Apply fills with the source
        /// instance's UniqueId; verification reads it back and compares.
        /// </summary>
        const string SourceId = "ZENTANOR_Original_Element_UniqueId";
        /// <summary>
        /// Ids of project parameters bound per instance; Resolve matches these on the target by the
        /// same id rather than by name.
        /// </summary>
        readonly HashSet<long> projectFields = new HashSet<long>();
        /// <summary>
        /// Custom parameter id to name. Names stay unique across ids, so Resolve can find a
        /// counterpart by name alone.
        /// </summary>
        readonly Dictionary<long, string> familyFields = new Dictionary<long, string>();

        /// <summary>
        /// Records the name mapping without changing any document, for a family whose instance
        /// parameters already exist. At least one source is needed, since sources[0] supplies the
        /// document whose bindings are read.
        /// </summary>
        public void BindExisting(FamilyInstance[] sources)
        {
            using (var iterator = sources[0].Document.ParameterBindings.ForwardIterator())
            {
                iterator.Reset();
                while (iterator.MoveNext())
                {
                    var definition = iterator.Key as InternalDefinition;
                    if (definition != null && iterator.Current is InstanceBinding)
                        projectFields.Add(ReFamilyApi.Number(definition.Id));
                }
            }
            foreach (var item in sources)
                foreach (Parameter parameter in item.Parameters)
                {
                    // Built-in parameters (negative ids), materials and project-bound fields are
                    // matched elsewhere, so only custom family parameters are mapped here.
                    if (ReFamilyApi.Number(parameter.Id) < 0 || TypeDataTransfer.IsMaterial(parameter)
                        || projectFields.Contains(ReFamilyApi.Number(parameter.Id)))
                        continue;
                    // The same id seen again on another source just rewrites its entry. A
                    // different id whose name is already taken throws, because lookup on the
                    // target is by name.
                    if (!familyFields.ContainsKey(ReFamilyApi.Number(parameter.Id))
                        && familyFields.Values.Contains(parameter.Definition.Name))
                        throw new InvalidOperationException("Ambiguous standalone instance definition: "
                            + parameter.Definition.Name);
                    familyFields[ReFamilyApi.Number(parameter.Id)] = parameter.Definition.Name;
                }
        }

        public void Prepare(Document family, FamilyInstance[] sources)
        {
            using (var iterator = sources[0].Document.ParameterBindings.ForwardIterator())
            {
                iterator.Reset();
                while (iterator.MoveNext())
                {
                    var definition = iterator.Key as InternalDefinition;
                    if (definition != null && iterator.Current is InstanceBinding)
                        projectFields.Add(ReFamilyApi.Number(definition.Id));
                }
            }
            // The last argument true makes it an instance parameter, so each placed instance can
            // carry its own source UniqueId.
            family.FamilyManager.AddParameter(SourceId, ReFamilyApi.IdentityGroup, ReFamilyApi.TextSpec, true);
            foreach (var item in sources)
                foreach (Parameter parameter in item.Parameters)
                {
                    // Ids already in familyFields are skipped, so a parameter seen on several
                    // sources is created only once.
                    if (ReFamilyApi.Number(parameter.Id) < 0 || TypeDataTransfer.IsMaterial(parameter)
                        || projectFields.Contains(ReFamilyApi.Number(parameter.Id))
                        || familyFields.ContainsKey(ReFamilyApi.Number(parameter.Id)))
                        continue;
                    // Parameters are recreated as plain family parameters with the copied name,
                    // group and data type. Shared and read-only fields therefore throw, as does a
                    // name already used by another id.
                    if (parameter.IsShared || parameter.IsReadOnly
                        || familyFields.Values.Contains(parameter.Definition.Name))
                        throw new InvalidOperationException("Unsupported/ambiguous standalone instance definition: "
                            + parameter.Definition.Name);
                    family.FamilyManager.AddParameter(parameter.Definition.Name,
                        parameter.Definition.GetGroupTypeId(), parameter.Definition.GetDataType(), true);
                    familyFields.Add(ReFamilyApi.Number(parameter.Id), parameter.Definition.Name);
                }
        }

        public void Apply(FamilyInstance source, FamilyInstance target, FamilySymbol expectedType)
        {
            if (target.Symbol.Id != expectedType.Id)
                throw new InvalidOperationException("Incorrect destination type before instance transfer.");
            // Only throws unless the target has exactly one parameter with the identity name; Set
            // returning false also counts as failure.
            var originalId = Only(target, SourceId);
            if (originalId.IsReadOnly || !originalId.Set(source.UniqueId))
                throw new InvalidOperationException("Original instance identity could not be recorded.");
            // Length is copied first and the document regenerated before the general loop, so the
            // loop compares the remaining fields against values recomputed after the length
            // change.
            var lengthSource = source.get_Parameter(BuiltInParameter.FAMILY_LENGTH_PARAM);
            var lengthTarget = target.get_Parameter(BuiltInParameter.FAMILY_LENGTH_PARAM);
            if (lengthSource != null && lengthTarget != null && lengthSource.HasValue
                && !lengthSource.IsReadOnly && !lengthTarget.IsReadOnly
                && !TypeDataTransfer.SameValue(lengthSource, lengthTarget))
                TypeDataTransfer.AssignValue(lengthSource, lengthTarget, source.Document, target.Document);
            target.Document.Regenerate();

            foreach (Parameter parameter in source.Parameters)
            {
                // Type identity fields are skipped because the target is expected to carry the new
                // symbol; materials are left out here as in the binding steps.
                if (InstanceTransferPolicy.IsTypeIdentity(ReFamilyApi.Number(parameter.Id))
                    || TypeDataTransfer.IsMaterial(parameter)) continue;
                var destination = Resolve(parameter, target);
                // A missing counterpart is tolerated only when the source holds nothing
                // meaningful.
                if (destination == null)
                {
                    if (TypeDataTransfer.HasMeaningfulValue(parameter))
                        throw new InvalidOperationException("Instance field missing: " + parameter.Definition.Name);
                    continue;
                }
                TypeDataTransfer.CheckDefinition(parameter, destination);
                // Unset, read-only or already equal source values are not copied. Otherwise a
                // writable destination is assigned and a read-only one throws.
                if (!parameter.HasValue || parameter.IsReadOnly
                    || TypeDataTransfer.SameValue(parameter, destination)) continue;
                if (destination.IsReadOnly)
                    throw new InvalidOperationException("Destination instance field is read-only: "
                        + parameter.Definition.Name);
                TypeDataTransfer.AssignValue(parameter, destination, source.Document, target.Document);
            }
        }

        /// <summary>
        /// Without a proof, the computed host volume is compared like any other field.
        /// </summary>
        public bool Verify(FamilyInstance source, FamilyInstance target,
            FamilySymbol expectedType, AuditReport report)
        {
            return VerifyCore(source, target, expectedType, report, null);
        }

        /// <summary>
        /// Variant for nested bodies, where a proof object is mandatory and takes over the check of
        /// the read-only computed host volume.
        /// </summary>
        public bool VerifyNested(FamilyInstance source, FamilyInstance target,
            FamilySymbol expectedType, AuditReport report, NestedVolume.Proof volume)
        {
            if (volume == null)
                throw new InvalidOperationException("Nested Volume proof is required.");
            return VerifyCore(source, target, expectedType, report, volume);
        }

        private bool VerifyCore(FamilyInstance source, FamilyInstance target,
            FamilySymbol expectedType, AuditReport report, NestedVolume.Proof nestedVolume)
        {
            // Problems are collected rather than thrown, so one bad field does not hide the rest;
            // each field runs in its own try block.
            var problems = new List<string>();
            try
            {
                // Only throws when the identity parameter is missing or duplicated, and the catch
                // turns that into a recorded problem.
                if (target.Symbol.Id != expectedType.Id || Only(target, SourceId).AsString() != source.UniqueId)
                    problems.Add("New instance type mapping or original identity changed.");
            }
            catch (Exception ex) { problems.Add(ex.Message); }

            int checkedCount = 0, emptyCount = 0, mappedIdentity = 0;
            foreach (Parameter parameter in source.Parameters)
            {
                try
                {
                    // Type identity fields are counted, not compared, because they are expected to
                    // point at the new symbol.
                    if (InstanceTransferPolicy.IsTypeIdentity(ReFamilyApi.Number(parameter.Id)))
                    {
                        ++mappedIdentity;
                        continue;
                    }
                    if (TypeDataTransfer.IsMaterial(parameter)) continue;
                    var destination = Resolve(parameter, target);
                    // With a proof, a read-only computed host volume goes to the proof's Recheck
                    // and is counted as checked instead of being compared here.
                    if (nestedVolume != null
                        && ReFamilyApi.Number(parameter.Id) == (long)BuiltInParameter.HOST_VOLUME_COMPUTED
                        && parameter.IsReadOnly)
                    {
                        nestedVolume.Recheck(source, target, parameter, report);
                        ++checkedCount;
                        continue;
                    }
                    // An accepted read-only area exclusion is logged with both raw values and
                    // skipped, counting as neither checked nor empty.
                    if (InstanceTransferPolicy.IsAcceptedAreaExclusion(
                        ReFamilyApi.Number(parameter.Id), parameter.IsReadOnly))
                    {
                        report.Messages.Add("BOSS-approved computed Area exclusion | source "
                            + ReFamilyApi.Number(source.Id) + " | source raw: "
                            + Raw(parameter) + " | new raw: "
                            + (destination == null ? "<missing>" : Raw(destination)) + "; "
                            + "geometry and volume verification remain mandatory.");
                        continue;
                    }
                    // A field with no meaningful value on either side counts as empty; this is the
                    // only case where a missing destination passes.
                    if (!TypeDataTransfer.HasMeaningfulValue(parameter)
                        && (destination == null || !TypeDataTransfer.HasMeaningfulValue(destination)))
                    {
                        ++emptyCount;
                        continue;
                    }
                    if (destination == null)
                        throw new InvalidOperationException("Instance verification field missing: "
                            + parameter.Definition.Name);
                    TypeDataTransfer.CheckDefinition(parameter, destination);
                    bool equal = TypeDataTransfer.SameValue(parameter, destination);
                    // A read-only computed measure stored as a double passes on a relative
                    // tolerance of 1e-9 with no absolute floor. Example: 10 and 10.000000005
                    // differ by 5e-9, under 10 × 1e-9 = 1e-8, so they count as equal.
                    if (!equal && parameter.IsReadOnly && parameter.StorageType == StorageType.Double
                        && InstanceTransferPolicy.IsComputedMeasure(ReFamilyApi.Number(parameter.Id))
                        && parameter.HasValue && destination.HasValue && MatchPolicy.Near(
                        parameter.AsDouble(), destination.AsDouble(), 0, 1e-9))
                        equal = true;
                    if (!equal)
                        throw new InvalidOperationException("Instance value mismatch: "
                            + parameter.Definition.Name + " [" + ReFamilyApi.Number(parameter.Id) + "] | read-only source: "
                            + parameter.IsReadOnly + " | source raw: " + Raw(parameter)
                            + " | new raw: " + Raw(destination) + " | data type: "
                            + ReFamilyApi.DataType(parameter.Definition));
                    ++checkedCount;
                }
                catch (Exception ex) { problems.Add(ex.Message); }
            }
            // One summary line is written, then one line per problem; the result is PASS only when
            // the problem list is empty.
            report.Messages.Add("Instance data " + (problems.Count == 0 ? "PASS" : "NOT VERIFIED") + " | source "
                + ReFamilyApi.Number(source.Id) + " -> new instance " + ReFamilyApi.Number(target.Id)
                + " | checked values: " + checkedCount + " | empty fields: " + emptyCount
                + " | family/type identity fields mapped to new symbol: " + mappedIdentity
                + " | errors: " + problems.Count);
            foreach (var problem in problems)
                report.Messages.Add("Instance " + ReFamilyApi.Number(source.Id) + ": " + problem);
            return problems.Count == 0;
        }

        /// <summary>
        /// Formats a value for the report in invariant culture, with doubles in the round-trip "R"
        /// format so tiny differences stay visible.
        /// </summary>
        static string Raw(Parameter parameter)
        {
            if (!parameter.HasValue) return "<unset>";
            switch (parameter.StorageType)
            {
                case StorageType.Double: return parameter.AsDouble().ToString(
                    "R", CultureInfo.InvariantCulture);
                case StorageType.Integer: return parameter.AsInteger().ToString(
                    CultureInfo.InvariantCulture);
                case StorageType.String: return parameter.AsString() ?? "<null>";
                case StorageType.ElementId: return ReFamilyApi.Number(
                    parameter.AsElementId()).ToString(CultureInfo.InvariantCulture);
                default: return "<unsupported>";
            }
        }

        /// <summary>
        /// Built-in ids are found by casting back to BuiltInParameter. Project-bound ids are
        /// matched by equal id, where SingleOrDefault throws on more than one match. Custom fields
        /// are found by their recorded name through Only. Anything else yields null.
        /// </summary>
        private Parameter Resolve(Parameter source, FamilyInstance target)
        {
            if (ReFamilyApi.Number(source.Id) < 0)
                return target.get_Parameter((BuiltInParameter)ReFamilyApi.Number(source.Id));
            if (projectFields.Contains(ReFamilyApi.Number(source.Id)))
                return target.Parameters.Cast<Parameter>().SingleOrDefault(p => p.Id == source.Id);
            string name;
            return familyFields.TryGetValue(ReFamilyApi.Number(source.Id), out name)
                ? Only(target, name) : null;
        }

        /// <summary>
        /// Throws unless exactly one parameter has the name, so zero matches and duplicate names
        /// both fail.
        /// </summary>
        private static Parameter Only(FamilyInstance target, string name)
        {
            var values = target.GetParameters(name);
            if (values.Count != 1) throw new InvalidOperationException("Instance parameter missing/ambiguous: " + name);
            return values[0];
        }
    }
}
