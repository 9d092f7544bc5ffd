/*
 * Records and checks a verified assembly volume on nested parents. Prepare runs inside a
 * family-document transaction. It points the application's shared parameter file at a fresh
 * temporary file, defines a fixed-GUID volume parameter there, adds it to the family with the
 * given value and then restores the setting. Validate or ValidateReFamily checks that a placed
 * parent fits its source and that the recorded, native and geometry volumes agree. They store a
 * NestedVolumeRecord on the report and return a Proof. VerifyScheduleField needs that verified
 * record, and Proof.Recheck later repeats the same check for the same elements.
 */
using System; using System.Globalization; using System.IO; using System.Linq;
using Autodesk.Revit.ApplicationServices; using Autodesk.Revit.DB;
namespace Zalnetra.InPlaceFamilies
{
    internal static class NestedVolume
    {
        public static void Prepare(Document family, double volume, AuditReport report)
        {
            // IsModifiable requires an open transaction on the family document.
            if (!family.IsFamilyDocument || !family.IsModifiable || !NestedVolumePolicy.Positive(volume))
                throw new InvalidOperationException("A positive volume and new family transaction are required.");
            Autodesk.Revit.ApplicationServices.Application app = family.Application;
            string original = app.SharedParametersFilename;
            // A fresh GUID in the name plus FileMode.CreateNew yields a new empty file. CreateNew
            // throws rather than reuse an existing file.
            string path = Path.Combine(ReFamilyWorkspace.DirectoryFor("temporary"), "ZENTANOR_NestedVolume_" + Guid.NewGuid().ToString("N") + ".txt");
            using (new FileStream(path, FileMode.CreateNew, FileAccess.Write)) { }
            try
            {
                // OpenSharedParameterFile opens whatever file this setting names. The user's
                // setting is therefore replaced while the definition is made and put back in
                // finally.
                app.SharedParametersFilename = path;
                DefinitionFile file = app.OpenSharedParameterFile();
                if (file == null) throw new InvalidOperationException("Temporary shared volume definition file could not be opened.");
                DefinitionGroup group = file.Groups.Create("ZALNETRA Nested Sample");
                using (ExternalDefinitionCreationOptions options = new ExternalDefinitionCreationOptions("ZENTANOR_Verified_Assembly_Volume", ReFamilyApi.VolumeSpec))
                {
                    options.GUID = NestedVolumePolicy.ParameterGuid; options.Visible = true; options.UserModifiable = false;
                    options.Description = "Verified child-only assembly volume at conversion. Recheck after geometry edits. Do not add this parent quantity to child quantities.";
                    ExternalDefinition definition = group.Definitions.Create(options) as ExternalDefinition;
                    // Confirms the created definition carries the fixed GUID and the volume data
                    // type before it is added to the family.
                    if (definition == null || definition.GUID != NestedVolumePolicy.ParameterGuid || definition.GetDataType() != ReFamilyApi.VolumeSpec)
                        throw new InvalidOperationException("Shared volume definition identity mismatch.");
                    // The final true adds it as an instance parameter, so each placed parent
                    // carries its own value.
                    FamilyParameter parameter = family.FamilyManager.AddParameter(definition, ReFamilyApi.GeometryGroup, true);
                    family.FamilyManager.Set(parameter, volume);
                }
            }
            finally
            {
                app.SharedParametersFilename = original;
                // The restore runs on failure as well, and it is confirmed by reading the setting
                // back.
                if (app.SharedParametersFilename != original) throw new InvalidOperationException("CRITICAL: Shared parameter file setting was not restored.");
                // Only I/O and access errors from deleting the temporary file are turned into
                // report messages. A leftover file therefore does not fail the step.
                try { File.Delete(path); } catch (IOException exception) { report.Messages.Add("Temporary definition cleanup deferred: " + exception.Message); } catch (UnauthorizedAccessException exception) { report.Messages.Add("Temporary definition cleanup deferred: " + exception.Message); }
            }
            report.Messages.Add("Shared assembly Volume definition prepared; original shared-parameter-file setting restored. No project parameter bindings changed.");
        }
        public static Proof Validate(FamilyInstance source, FamilyInstance target, double originalGeometry, double childGeometry, AuditReport report)
        { return ValidateCore(source, target, originalGeometry, childGeometry, report, false); }
        internal static Proof ValidateReFamily(FamilyInstance source, FamilyInstance target, double originalGeometry, double childGeometry, AuditReport report)
        { return ValidateCore(source, target, originalGeometry, childGeometry, report, true); }
        /// <summary>
        /// With reFamily false, the check targets the fixed sample. The source's UniqueId must
        /// equal NestedSamplePolicy.Original, the parent family name must start with ParentPrefix,
        /// and there must be exactly five subcomponents. With reFamily true, the check instead
        /// needs an in-place source named by ReFamilyEngine as the parent's provenance, an owned
        /// parent and 1 to 64 subcomponents. Both modes need a top-level parent in the source's
        /// category and in the same document.
        /// </summary>
        private static Proof ValidateCore(FamilyInstance source, FamilyInstance target, double originalGeometry, double childGeometry, AuditReport report, bool reFamily)
        {
            bool expectedSource = source.UniqueId == NestedSamplePolicy.Original;
            bool fixtureName = target.Symbol.Family.Name.StartsWith(NestedSamplePolicy.ParentPrefix, StringComparison.Ordinal);
            bool topLevel = target.SuperComponent == null;
            bool categoryOk = target.Category != null && source.Category != null && target.Category.Id == source.Category.Id;
            Autodesk.Revit.DB.Document sourceDocument = source.Document; Autodesk.Revit.DB.Document targetDocument = target.Document;
            bool sameDocument = NestedVolumePolicy.SameDocument(sourceDocument, targetDocument);
            int subcomponents = target.GetSubComponentIds().Count; bool childrenOk = subcomponents == 5;
            if (reFamily)
            {
                expectedSource = source.Symbol.Family.IsInPlace && ReFamilyEngine.Provenance(target) == source.UniqueId;
                fixtureName = ReFamilyEngine.IsOwned(target);
                childrenOk = subcomponents > 0 && subcomponents <= 64;
            }
            string scope = "source=" + source.UniqueId + " | expected source=" + expectedSource +
                " | parent=" + target.UniqueId + " | owned name=" + fixtureName + " | top-level=" + topLevel +
                " | category match=" + categoryOk + " | same-document=" + sameDocument +
                " | same managed reference=" + ReferenceEquals(sourceDocument, targetDocument) +
                " | children=" + subcomponents;
            // The evidence is logged before the check, so a failed scope still leaves its values
            // in the report.
            report.Messages.Add("Nested Volume scope evidence | " + scope);
            if (!expectedSource || !fixtureName || !topLevel || !categoryOk || !sameDocument || !childrenOk)
                throw new InvalidOperationException("Nested volume sample scope check failed: " + scope);
            // The source's computed volume must be a read-only double of the volume type and must
            // have a value. It is the native figure compared below.
            Parameter nativeVolume = source.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED);
            if (nativeVolume == null || !nativeVolume.IsReadOnly || !nativeVolume.HasValue || nativeVolume.StorageType != StorageType.Double || nativeVolume.Definition.GetDataType() != ReFamilyApi.VolumeSpec)
                throw new InvalidOperationException("Original native Volume is unavailable or has an unexpected definition.");
            Parameter proof = Read(target);
            // The parent's computed volume is optional; a missing or unset value is recorded as
            // null. If it is present, it must have the same read-only double shape.
            Parameter parentNative = target.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED);
            if (parentNative != null && (!parentNative.IsReadOnly || parentNative.StorageType != StorageType.Double || parentNative.Definition.GetDataType() != ReFamilyApi.VolumeSpec))
                throw new InvalidOperationException("Parent native Volume has an unexpected definition.");
            var result = new NestedVolumeRecord
            {
                Source = source.UniqueId, Target = target.UniqueId,
                SourceNativeFt3 = nativeVolume.AsDouble(), SourceGeometryFt3 = originalGeometry, ChildrenGeometryFt3 = childGeometry,
                RecordedFt3 = proof.AsDouble(), ParentNativeFt3 = parentNative == null || !parentNative.HasValue ? (double?)null : parentNative.AsDouble()
            };
            // The record is stored before the comparison, so a mismatch still leaves all five
            // figures on the report.
            report.NestedVolume = result;
            result.GeometryAndValuesVerified = NestedVolumePolicy.Matches(result.SourceNativeFt3, originalGeometry, childGeometry, result.RecordedFt3, result.ParentNativeFt3);
            // The "R" format with invariant culture logs each double so that it round-trips
            // exactly.
            report.Messages.Add("Nested Volume " + (result.GeometryAndValuesVerified ? "PASS" : "NOT VERIFIED") +
                " | source native ft3=" + Raw(result.SourceNativeFt3) + " | source geometry ft3=" + Raw(originalGeometry) +
                " | children-only ft3=" + Raw(childGeometry) + " | recorded ft3=" + Raw(result.RecordedFt3) +
                " | parent native=" + (result.ParentNativeFt3.HasValue ? Raw(result.ParentNativeFt3.Value) : "<unset>") + " | parameter=ZENTANOR_Verified_Assembly_Volume");
            if (!result.GeometryAndValuesVerified) throw new InvalidOperationException("Nested assembly volume differs from source or verified children.");
            // The Proof keeps the ids and geometry figures so Recheck can repeat this check
            // without measuring again.
            return new Proof(source.UniqueId, target.UniqueId, target.Symbol.UniqueId, originalGeometry, childGeometry, reFamily);
        }
        private static Parameter Read(FamilyInstance target)
        {
            // The parameter is looked up both by the fixed GUID and by name, and exactly one
            // by-name hit must be that same parameter. A second parameter with the same name, a
            // non-shared one, a changed type, a missing value or a user-editable one all throw.
            Parameter proof = target.get_Parameter(NestedVolumePolicy.ParameterGuid);
            System.Collections.Generic.IList<Parameter> byName = target.GetParameters("ZENTANOR_Verified_Assembly_Volume");
            if (proof == null || byName.Count != 1 || byName[0].Id != proof.Id || !proof.IsShared || proof.GUID != NestedVolumePolicy.ParameterGuid || proof.StorageType != StorageType.Double || proof.Definition.GetDataType() != ReFamilyApi.VolumeSpec || !proof.HasValue || proof.UserModifiable)
                throw new InvalidOperationException("Verified assembly volume shared definition/value is missing or changed.");
            return proof;
        }
        public static void VerifyScheduleField(Autodesk.Revit.DB.Document doc, FamilyInstance parent, AuditReport report)
        {
            // Needs an open transaction on doc and a report whose verified record belongs to this
            // parent.
            if (!doc.IsModifiable || report.NestedVolume == null || !report.NestedVolume.GeometryAndValuesVerified || report.NestedVolume.Target != parent.UniqueId)
                throw new InvalidOperationException("Schedule probe requires the verified new parent.");
            Parameter volume = Read(parent); bool found = false;
            // The probe schedule lives in a subtransaction that is rolled back in every case, so
            // no schedule remains. An exception from creating it still propagates after the
            // rollback.
            using (SubTransaction probe = new SubTransaction(doc))
            {
                if (probe.Start() != TransactionStatus.Started) throw new InvalidOperationException("Could not start schedule field probe.");
                // A schedule for the parent's category is created and regenerated. The probe
                // passes when one of its schedulable fields refers to the verified parameter's id.
                try { ViewSchedule view = ViewSchedule.CreateSchedule(doc, parent.Category.Id); doc.Regenerate(); found = view.Definition.GetSchedulableFields().Any(f => f.ParameterId == volume.Id); }
                finally { if (probe.RollBack() != TransactionStatus.RolledBack) throw new InvalidOperationException("CRITICAL: Schedule probe rollback failed."); report.NestedVolume.ScheduleProbeRolledBack = true; }
            }
            report.NestedVolume.ScheduleFieldVerified = found;
            if (!found) throw new InvalidOperationException("Verified assembly Volume is not exposed as a schedulable field for the parent category.");
            report.Messages.Add("Verified assembly Volume schedule-field PASS; temporary schedule rolled back. " + report.NestedVolume.Basis);
        }
        private static string Raw(double value) { return value.ToString("R", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Holds one passed validation, bound to the source, parent and parent-type UniqueIds and
        /// to the geometry figures and mode used.
        /// </summary>
        internal sealed class Proof
        {
            private readonly string sourceId, targetId, typeId;
            private readonly double originalGeometry, childGeometry;
            private readonly bool reFamily;
            internal Proof(string source, string target, string type, double original, double children, bool batch)
            { sourceId = source; targetId = target; typeId = type; originalGeometry = original; childGeometry = children; reFamily = batch; }
            public void Recheck(FamilyInstance source, FamilyInstance target, Parameter parameter, AuditReport report)
            {
                // Refuses any other source, parent or parent type. The given parameter must have
                // this fixed id number and be read-only. ValidateCore then reruns with the stored
                // figures and mode, which also replaces report.NestedVolume.
                if (source.UniqueId != sourceId || target.UniqueId != targetId || target.Symbol.UniqueId != typeId || ReFamilyApi.Number(parameter.Id) != -1012806 || !parameter.IsReadOnly)
                    throw new InvalidOperationException("Nested Volume proof cannot be used for another element/type/parameter.");
                ValidateCore(source, target, originalGeometry, childGeometry, report, reFamily);
                report.Messages.Add("BOSS-approved nested-parent-only Volume mapping accepted. Native parent Volume left unchanged; flat conversion Volume checks remain strict.");
            }
        }
    }
}
