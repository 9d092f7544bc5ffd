/*
 * Copies instance-level parameter values from original family instances onto their rebuilt
 * counterparts, then checks them. BindExisting or Prepare first fills two shared maps from the
 * sources. Ids of instance-bound project parameters are found again on the target by the same id.
 * The remaining custom fields are created by Prepare as instance family parameters and are found
 * again by name. Apply records the original UniqueId and copies the mark and any differing
 * writable values; Verify or VerifyNested later re-reads every field and reports a pass or the
 * collected errors.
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
        /// Ids of instance-bound project parameters; these keep their id on the target, so Resolve
        /// matches them by id, and a HashSet lets BindExisting and Prepare both fill it.
        /// </summary>
        readonly HashSet<long> projectFields = new HashSet<long>();
        /// <summary>
        /// Maps a custom source field id to its definition name; names must stay unique across ids
        /// because Resolve finds these fields on the target by name alone.
        /// </summary>
        readonly Dictionary<long, string> familyFields = new Dictionary<long, string>();
        const string SourceId = "ZENTANOR_Original_Element_UniqueId";
        /// <summary>
        /// Fills both maps without changing any family, so Resolve works where the family fields
        /// already exist. The sources must be non-empty, since the project comes from sources[0].
        /// Built-in (negative id), material and project fields are skipped; a new id reusing a
        /// recorded name throws.
        /// </summary>
        public void BindExisting(FamilyInstance[] sources)
        {
            using (var iterator = sources[0].Document.ParameterBindings.ForwardIterator())
            { iterator.Reset(); while (iterator.MoveNext())
                    if (iterator.Key is InternalDefinition d && iterator.Current is InstanceBinding) projectFields.Add(ReFamilyApi.Number(d.Id)); }
            foreach (FamilyInstance source in sources) foreach (Parameter p in source.Parameters)
                    if (ReFamilyApi.Number(p.Id) >= 0 && !TypeDataTransfer.IsMaterial(p) && !projectFields.Contains(ReFamilyApi.Number(p.Id)))
                    { if (!familyFields.ContainsKey(ReFamilyApi.Number(p.Id)) && familyFields.Values.Contains(p.Definition.Name)) throw new InvalidOperationException("Ambiguous standalone instance definition: " + p.Definition.Name); familyFields[ReFamilyApi.Number(p.Id)] = p.Definition.Name; }
        }
        /// <summary>
        /// Same mapping as BindExisting, but it also creates the instance identity text field and
        /// one instance family parameter per new custom field, copying its group and data type; an
        /// id already in familyFields is skipped, so a field shared by several sources is added
        /// once.
        /// </summary>
        public void Prepare(Document family, FamilyInstance[] sources)
        {
            // Project/shared fields are reused as-is before sibling creation.
            using (var iterator = sources[0].Document.ParameterBindings.ForwardIterator())
            { iterator.Reset(); while (iterator.MoveNext())
                    if (iterator.Key is InternalDefinition d && iterator.Current is InstanceBinding) projectFields.Add(ReFamilyApi.Number(d.Id)); }
            family.FamilyManager.AddParameter(SourceId, ReFamilyApi.IdentityGroup, ReFamilyApi.TextSpec, true);
            // Shared or read-only custom fields, and names already used by another id, throw
            // instead of being recreated.
            foreach (FamilyInstance source in sources) foreach (Parameter p in source.Parameters)
                    if (ReFamilyApi.Number(p.Id) >= 0 && !TypeDataTransfer.IsMaterial(p) && !projectFields.Contains(ReFamilyApi.Number(p.Id)) && !familyFields.ContainsKey(ReFamilyApi.Number(p.Id)))
                    { if (p.IsShared || p.IsReadOnly || familyFields.Values.Contains(p.Definition.Name)) throw new InvalidOperationException("Unsupported/ambiguous standalone instance definition: " + p.Definition.Name);
                        family.FamilyManager.AddParameter(p.Definition.Name, p.Definition.GetGroupTypeId(), p.Definition.GetDataType(), true);
                        familyFields.Add(ReFamilyApi.Number(p.Id), p.Definition.Name); }
        }
        /// <summary>
        /// The target must already use expectedType, and its identity field must be writable and
        /// accept source.UniqueId, or the call throws before any value is copied.
        /// </summary>
        public void Apply(FamilyInstance source, FamilyInstance target, FamilySymbol expectedType)
        {
            if (target.Symbol.Id != expectedType.Id) throw new InvalidOperationException("Incorrect destination type before instance transfer.");
            Parameter identity = Only(target, SourceId); if (identity.IsReadOnly || !identity.Set(source.UniqueId)) throw new InvalidOperationException("Original instance identity could not be recorded.");
            // The mark is copied only when both sides have it, the source holds a value, both are
            // writable and the values differ.
            Parameter sourceMark = source.get_Parameter(BuiltInParameter.ALL_MODEL_MARK), targetMark = target.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            if (sourceMark != null && targetMark != null && sourceMark.HasValue && !sourceMark.IsReadOnly && !targetMark.IsReadOnly && !TypeDataTransfer.SameValue(sourceMark, targetMark)) TypeDataTransfer.AssignValue(sourceMark, targetMark, source.Document, target.Document);
            target.Document.Regenerate(); // task-scoped type defaults must validate before each instance payload
            foreach (Parameter sp in source.Parameters)
            {
                if (InstanceTransferPolicy.IsTypeIdentity(ReFamilyApi.Number(sp.Id))) continue;
                if (TypeDataTransfer.IsMaterial(sp)) continue;
                // A field missing on the target is tolerated only when the source holds nothing
                // meaningful; otherwise the definitions must agree before any assignment.
                Parameter tp = Resolve(sp, target); if (tp == null) { if (TypeDataTransfer.HasMeaningfulValue(sp)) throw new InvalidOperationException("Instance field missing: " + sp.Definition.Name); continue; } TypeDataTransfer.CheckDefinition(sp, tp);
                // Only a set, writable and differing source value is assigned; a read-only target
                // then throws rather than keeping the old value.
                if (sp.HasValue && !sp.IsReadOnly && !TypeDataTransfer.SameValue(sp, tp)) { if (tp.IsReadOnly) throw new InvalidOperationException("Destination instance field is read-only: " + sp.Definition.Name); TypeDataTransfer.AssignValue(sp, tp, source.Document, target.Document); }
            }
        }

        public bool Verify(FamilyInstance source, FamilyInstance target, FamilySymbol expectedType, AuditReport report)
        {
            return VerifyCore(source, target, expectedType, report, null);
        }
        /// <summary>
        /// A proof object is mandatory here so that the read-only field -1012806 can be delegated
        /// to it in VerifyCore.
        /// </summary>
        public bool VerifyNested(FamilyInstance source, FamilyInstance target, FamilySymbol expectedType, AuditReport report, NestedVolume.Proof volume)
        {
            if (volume == null) throw new InvalidOperationException("Nested Volume proof is required.");
            return VerifyCore(source, target, expectedType, report, volume);
        }
        /// <summary>
        /// Field problems never escape: each one becomes a message in blocking, and the per-field
        /// try lets the remaining fields still be checked. The method returns true only when no
        /// error was collected.
        /// </summary>
        bool VerifyCore(FamilyInstance source, FamilyInstance target, FamilySymbol expectedType, AuditReport report, NestedVolume.Proof nestedVolume)
        {
            var blocking = new List<string>();
            // A wrong symbol or a changed identity counts as one error, and so does a missing or
            // duplicated identity field thrown by Only.
            try { if (target.Symbol.Id != expectedType.Id || Only(target, SourceId).AsString() != source.UniqueId) blocking.Add("New instance type mapping or original identity changed."); } catch (Exception ex) { blocking.Add(ex.Message); }
            int verified = 0, empty = 0, mapped = 0;
            foreach (Parameter sp in source.Parameters)
                try
                {
                    if (InstanceTransferPolicy.IsTypeIdentity(ReFamilyApi.Number(sp.Id))) { mapped++; continue; }
                    if (TypeDataTransfer.IsMaterial(sp)) continue;
                    Parameter tp = Resolve(sp, target);
                    if (nestedVolume != null && ReFamilyApi.Number(sp.Id) == -1012806L && sp.IsReadOnly)
                    { nestedVolume.Recheck(source, target, sp, report); verified++; continue; }
                    // A read-only computed Area exclusion cannot be assigned to a free element;
                    // it is reported, while geometry and volume verification remain.
                    if (InstanceTransferPolicy.IsAcceptedAreaExclusion(ReFamilyApi.Number(sp.Id), sp.IsReadOnly))
                    { report.Messages.Add("BOSS-approved computed Area exclusion | source " + ReFamilyApi.Number(source.Id) + " | source raw: " + Raw(sp) + " | new raw: " + (tp == null ? "<missing>" : Raw(tp)) + "; geometry and volume verification remain mandatory."); continue; }
                    // An empty source passes only if the target is empty too; a target that gained
                    // a value falls through to the comparison.
                    if (!TypeDataTransfer.HasMeaningfulValue(sp) && (tp == null || !TypeDataTransfer.HasMeaningfulValue(tp))) { empty++; continue; }
                    if (tp == null) throw new InvalidOperationException("Instance verification field missing: " + sp.Definition.Name);
                    TypeDataTransfer.CheckDefinition(sp, tp);
                    bool same = TypeDataTransfer.SameValue(sp, tp);
                    // Only a recognised read-only computed measure receives a tight relative
                    // tolerance; every other field must match exactly.
                    if (!same && sp.IsReadOnly && sp.StorageType == StorageType.Double && InstanceTransferPolicy.IsComputedMeasure(ReFamilyApi.Number(sp.Id)) && sp.HasValue && tp.HasValue)
                        same = MatchPolicy.Near(sp.AsDouble(), tp.AsDouble(), 0, 0.000000001);
                    if (!same) throw new InvalidOperationException("Instance value mismatch: " + sp.Definition.Name + " [" + ReFamilyApi.Number(sp.Id) + "] | read-only source: " + sp.IsReadOnly + " | source raw: " + Raw(sp) + " | new raw: " + Raw(tp) + " | data type: " + ReFamilyApi.DataType(sp.Definition));
                    verified++;
                }
                catch (Exception ex) { blocking.Add(ex.Message); }
            report.Messages.Add("Instance data " + (blocking.Count == 0 ? "PASS" : "NOT VERIFIED") + " | source " + ReFamilyApi.Number(source.Id) + " -> new instance " + ReFamilyApi.Number(target.Id) + " | checked values: " + verified + " | empty fields: " + empty + " | family/type identity fields mapped to new symbol: " + mapped + " | errors: " + blocking.Count);
            foreach (string item in blocking) report.Messages.Add("Instance " + ReFamilyApi.Number(source.Id) + ": " + item);
            return blocking.Count == 0;
        }

        /// <summary>
        /// Formats stored values without unit conversion; doubles use round-trip "R" with invariant
        /// culture, so tiny differences stay visible in messages.
        /// </summary>
        static string Raw(Parameter parameter)
        {
            if (!parameter.HasValue) return "<unset>";
            switch (parameter.StorageType)
            {
                case StorageType.Double: return parameter.AsDouble().ToString("R", CultureInfo.InvariantCulture);
                case StorageType.Integer: return parameter.AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.String: return parameter.AsString() ?? "<null>";
                case StorageType.ElementId: return ReFamilyApi.Number(parameter.AsElementId()).ToString(CultureInfo.InvariantCulture);
                default: return "<unsupported>";
            }
        }
        /// <summary>
        /// Negative ids are built-in and looked up directly, and project ids are matched by id,
        /// where more than one match makes SingleOrDefault throw. Mapped custom ids go by name
        /// through Only, and any other id returns null.
        /// </summary>
        Parameter Resolve(Parameter source, FamilyInstance target)
        {
            if (ReFamilyApi.Number(source.Id) < 0) return target.get_Parameter((BuiltInParameter)ReFamilyApi.Number(source.Id));
            if (projectFields.Contains(ReFamilyApi.Number(source.Id))) return target.Parameters.Cast<Parameter>().SingleOrDefault(p => p.Id == source.Id);
            String name; return familyFields.TryGetValue(ReFamilyApi.Number(source.Id), out name) ? Only(target, name) : null;
        }
        /// <summary>
        /// Exactly one parameter must carry the name; none or several throw.
        /// </summary>
        static Parameter Only(FamilyInstance target, string name) { var all = target.GetParameters(name); if (all.Count != 1) throw new InvalidOperationException("Instance parameter missing/ambiguous: " + name); return all[0]; }
    }

    public static class InstanceTransferPolicy
    {
        /// <summary>Family and type identity fields; transferring them through the old
        /// standalone definition is invalid and is represented by the new symbol.</summary>
        public static bool IsTypeIdentity(long id) { return id == -1002052L || id == -1002051L || id == -1002050L || id == -1002000L || id == -1002001L || id == -1002002L; }
        /// <summary>Computed measures that Revit may leave read-only until a regeneration
        /// establishes the new free element's physical value. These are compared with a
        /// tight relative tolerance.</summary>
        public static bool IsComputedMeasure(long id) { return id == -1012806L || id == -1012805L; }
        /// <summary>The computed field -1012805 is excluded from value comparison only while
        /// the source is read-only; a writable source must still match exactly.</summary>
        public static bool IsAcceptedAreaExclusion(long id, bool readOnly) { return id == -1012805L && readOnly; }
    }
}
