/*
 * Creates a read-only shared instance volume parameter in a family document, and later checks on a
 * placed parent instance that the recorded value agrees with the source's native volume and the
 * measured geometry. Prepare points the application's shared-parameter file at a fresh temporary
 * file, defines the parameter under a fixed GUID, adds it to the family and sets the value, then
 * restores the setting and deletes the file. ValidateCore checks the scope, reads the native and
 * recorded values, stores a NestedVolumeRecord on the report and throws unless
 * NestedVolumePolicy.Matches accepts them. VerifyScheduleField needs that verified record and
 * tests schedulability inside a rolled-back subtransaction. The returned Proof keeps the element,
 * type and geometry values so Recheck can rerun the same checks.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace Zalnetra.InPlaceFamilies
{
    /// <summary>
    /// Approved non-physical mapping: verified child-only conversion volume to
    /// the new parent only. The flattened source keeps its native readonly value;
    /// no project parameter, GetAggregateParameterValues, union, materials, mass,
    /// or live quantity updating is implied.
    /// </summary>
    internal static class NestedVolume
    {
        /// <summary>
        /// The caller must have a transaction open on a family document, because IsModifiable is
        /// required. The volume is written with FamilyManager.Set exactly as given, so it must
        /// already be in Revit internal units.
        /// </summary>
        public static void Prepare(Document family, double volume, AuditReport report)
        {
            // Positive rejects NaN, infinity, zero, negatives and anything at or below 1e-15.
            if (!family.IsFamilyDocument || !family.IsModifiable ||
                !NestedVolumePolicy.Positive(volume))
                throw new InvalidOperationException("A positive volume and new family transaction are required.");

            Autodesk.Revit.ApplicationServices.Application app = family.Application;
            // The current setting is kept so that the finally block can put it back even if
            // defining the parameter throws.
            string original = app.SharedParametersFilename;
            // A new GUID in the name gives every call its own file in the workspace's temporary
            // directory.
            string temp = Path.Combine(ReFamilyWorkspace.DirectoryFor("temporary"),
                "ZENTANOR_NestedVolume_" + Guid.NewGuid().ToString("N") + ".txt");
            // CreateNew throws if the path already exists, so an existing file is never reused.
            // The empty using block leaves a zero-length file and releases the handle before Revit
            // opens it.
            using (FileStream exclusive = new FileStream(temp, FileMode.CreateNew, FileAccess.Write)) { }
            try
            {
                // Every step from here on sits inside the try, so the original setting is restored
                // whatever fails.
                app.SharedParametersFilename = temp;
                DefinitionFile file = app.OpenSharedParameterFile();
                if (file == null) throw new InvalidOperationException(
                    "Temporary shared volume definition file could not be opened.");
                DefinitionGroup group = file.Groups.Create("ZALNETRA Nested Sample");
                using (var options = new ExternalDefinitionCreationOptions(
                    NestedVolumePolicy.Name, ReFamilyApi.VolumeSpec))
                {
                    // The fixed GUID is how Read and the schedule probe later find this exact
                    // parameter, whatever its name.
                    options.GUID = NestedVolumePolicy.ParameterGuid;
                    options.Visible = true;
                    // Read rejects a user-modifiable parameter, so changing this flag would make
                    // every later validation fail.
                    options.UserModifiable = false;
                    options.Description =
                        "Verified child-only assembly volume at conversion. Recheck after geometry edits. " +
                        "Do not add this parent quantity to child quantities.";
                    // The cast, GUID and data-type checks make sure the definition that was
                    // created is the one requested before it reaches the family.
                    var definition = group.Definitions.Create(options) as ExternalDefinition;
                    if (definition == null || definition.GUID != NestedVolumePolicy.ParameterGuid ||
                        definition.GetDataType() != ReFamilyApi.VolumeSpec)
                        throw new InvalidOperationException("Shared volume definition identity mismatch.");
                    // As an instance parameter, the value is read later from the placed
                    // FamilyInstance by Read.
                    FamilyParameter parameter = family.FamilyManager.AddParameter(
                        definition, ReFamilyApi.GeometryGroup, isInstance: true);
                    family.FamilyManager.Set(parameter, volume);
                }
            }
            finally
            {
                // The readback check turns an unrestored setting into an exception, and that
                // exception replaces any exception thrown in the try.
                app.SharedParametersFilename = original;
                if (app.SharedParametersFilename != original)
                    throw new InvalidOperationException("CRITICAL: Shared parameter file setting was not restored.");
                // Only IO and access failures while deleting are downgraded to report messages,
                // because the setting is already restored. Other exceptions still propagate.
                try { File.Delete(temp); }
                catch (IOException ex) { report.Messages.Add("Temporary definition cleanup deferred: " + ex.Message); }
                catch (UnauthorizedAccessException ex) { report.Messages.Add("Temporary definition cleanup deferred: " + ex.Message); }
            }

            // This is reached only when the whole try block finished without throwing.
            report.Messages.Add("Shared assembly Volume definition prepared; original shared-parameter-file setting restored. No project parameter bindings changed.");
        }

        /// <summary>
        /// Sample mode: accepts only one fixed source element and exactly five subcomponents.
        /// </summary>
        public static Proof Validate(
            FamilyInstance source, FamilyInstance target,
            double originalGeometry, double childGeometry, AuditReport report)
        {
            return ValidateCore(source, target, originalGeometry, childGeometry, report, false);
        }

        /// <summary>
        /// Batch mode replaces the fixed source, name and child-count checks with provenance,
        /// ownership and a range of 1 to 64 children.
        /// </summary>
        internal static Proof ValidateReFamily(
            FamilyInstance source, FamilyInstance target,
            double originalGeometry, double childGeometry, AuditReport report)
        {
            return ValidateCore(source, target, originalGeometry, childGeometry, report, true);
        }

        /// <summary>
        /// The scope evidence is written to the report before any throw, so a failed run still
        /// leaves its reasons behind. The checks run in this order: scope, then the source's native
        /// volume, then the parent's parameters, then the value match.
        /// </summary>
        private static Proof ValidateCore(
            FamilyInstance source, FamilyInstance target,
            double originalGeometry, double childGeometry, AuditReport report, bool reFamily)
        {
            bool expectedSource = source.UniqueId == "c71787a5-bdd1-4746-8c8a-8bae011fd92d-0018538b";

            bool ownedName = target.Symbol.Family.Name
                .StartsWith("ZENTANOR_Nested_Sample_", StringComparison.Ordinal);
            bool topLevel = target.SuperComponent == null;
            bool sameCategory = target.Category != null && source.Category != null
                && target.Category.Id == source.Category.Id;
            Document sourceDocument = source.Document;
            Document targetDocument = target.Document;
            bool sameDocument = NestedVolumePolicy.SameDocument(sourceDocument, targetDocument);
            int childCount = target.GetSubComponentIds().Count;
            // In sample mode exactly 5 children pass. In batch mode 0 or 65 fail and 1 through 64
            // pass.
            bool exactScope = childCount == 5;
            if (reFamily)
            {
                // The source must be an in-place family, and the provenance recorded on the target
                // must name this source's UniqueId.
                expectedSource = source.Symbol.Family.IsInPlace &&
                    ReFamilyEngine.Provenance(target) == source.UniqueId;
                ownedName = ReFamilyEngine.IsOwned(target);
                exactScope = childCount > 0 && childCount <= 64;
            }
            // The same string goes into both the report and the exception. ReferenceEquals is
            // logged next to SameDocument because two wrapper objects can differ while still
            // counting as the same document.
            string scope = "source=" + source.UniqueId + " | expected source=" + expectedSource +
                " | parent=" + target.UniqueId + " | owned name=" + ownedName + " | top-level=" + topLevel +
                " | category match=" + sameCategory + " | same-document=" + sameDocument +
                " | same managed reference=" + object.ReferenceEquals(sourceDocument, targetDocument) +
                " | children=" + childCount;
            report.Messages.Add("Nested Volume scope evidence | " + scope);
            if (!expectedSource || !ownedName || !topLevel || !sameCategory ||
                !sameDocument || !exactScope)
                throw new InvalidOperationException("Nested volume sample scope check failed: " + scope);

            // The source's native volume must exist, be read-only, hold a value and be a double of
            // volume spec. Without it there is nothing to compare against.
            Parameter sourceNative = source.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED);
            if (sourceNative == null || !sourceNative.IsReadOnly || !sourceNative.HasValue ||
                sourceNative.StorageType != StorageType.Double ||
                sourceNative.Definition.GetDataType() != ReFamilyApi.VolumeSpec)
                throw new InvalidOperationException("Original native Volume is unavailable or has an unexpected definition.");

            // Read throws when the shared parameter is missing or altered, so recorded is never
            // null below.
            Parameter recorded = Read(target);
            // The parent's native volume may be missing or unset, which is allowed and gives null.
            // If it is present, it must still be a read-only double of volume spec.
            Parameter native = target.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED);
            if (native != null && (!native.IsReadOnly || native.StorageType != StorageType.Double ||
                native.Definition.GetDataType() != ReFamilyApi.VolumeSpec))
                throw new InvalidOperationException("Parent native Volume has an unexpected definition.");
            double? nativeValue = native != null && native.HasValue ?
                (double?)native.AsDouble() : null;
            var record = new NestedVolumeRecord
            {
                Source = source.UniqueId,
                Target = target.UniqueId,
                SourceNativeFt3 = sourceNative.AsDouble(),
                SourceGeometryFt3 = originalGeometry,
                ChildrenGeometryFt3 = childGeometry,
                RecordedFt3 = recorded.AsDouble(),
                ParentNativeFt3 = nativeValue
            };
            // The record is attached before the verdict is set, so a failing comparison still
            // leaves every value on the report.
            report.NestedVolume = record;
            // The source native value, source geometry, children geometry and recorded value are
            // compared pairwise in a chain. A parent native value is compared only when it is set.
            record.GeometryAndValuesVerified = NestedVolumePolicy.Matches(
                record.SourceNativeFt3, originalGeometry, childGeometry, record.RecordedFt3, nativeValue);
            report.Messages.Add("Nested Volume " + (record.GeometryAndValuesVerified ? "PASS" : "NOT VERIFIED") +
                " | source native ft3=" + Raw(record.SourceNativeFt3) +
                " | source geometry ft3=" + Raw(originalGeometry) +
                " | children-only ft3=" + Raw(childGeometry) +
                " | recorded ft3=" + Raw(record.RecordedFt3) +
                " | parent native=" + (nativeValue == null ? "<unset>" : Raw(nativeValue.Value)) +
                " | parameter=" + NestedVolumePolicy.Name);
            // The PASS or NOT VERIFIED line is logged first, and a mismatch then aborts with an
            // exception.
            if (!record.GeometryAndValuesVerified)
                throw new InvalidOperationException("Nested assembly volume differs from source or verified children.");
            // The type's UniqueId is captured too, so Recheck refuses the proof if the instance's
            // type has changed.
            return new Proof(source.UniqueId, target.UniqueId, target.Symbol.UniqueId,
                originalGeometry, childGeometry, reFamily);
        }

        /// <summary>
        /// There must be exactly one parameter carrying the policy name, and it must be the same
        /// element as the GUID lookup. A second parameter with the same name therefore fails the
        /// check. The parameter must also be shared, a double of volume spec, hold a value and not
        /// be user-modifiable.
        /// </summary>
        private static Parameter Read(FamilyInstance target)
        {
            Parameter p = target.get_Parameter(NestedVolumePolicy.ParameterGuid);
            var named = target.GetParameters(NestedVolumePolicy.Name);
            if (p == null || named.Count != 1 || named[0].Id != p.Id || !p.IsShared ||
                p.GUID != NestedVolumePolicy.ParameterGuid || p.StorageType != StorageType.Double ||
                p.Definition.GetDataType() != ReFamilyApi.VolumeSpec || !p.HasValue || p.UserModifiable)
                throw new InvalidOperationException("Verified assembly volume shared definition/value is missing or changed.");
            return p;
        }

        /// <summary>
        /// Temporarily uses Autodesk's supported schedule-field discovery API,
        /// then rolls the probe back. Canonical element data remain non-volatile.
        /// </summary>
        public static void VerifyScheduleField(Document doc, FamilyInstance parent, AuditReport report)
        {
            // Validation must already have passed for this same parent in this report. A
            // transaction must be open, because the subtransaction below needs one.
            if (!doc.IsModifiable || report.NestedVolume == null ||
                !report.NestedVolume.GeometryAndValuesVerified ||
                report.NestedVolume.Target != parent.UniqueId)
                throw new InvalidOperationException("Schedule probe requires the verified new parent.");
            Parameter volume = Read(parent);
            bool exposed;
            // The schedule exists only to ask which fields are schedulable. Rolling it back keeps
            // it out of the document.
            using (SubTransaction probe = new SubTransaction(doc))
            {
                if (probe.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Could not start schedule field probe.");
                try
                {
                    ViewSchedule schedule = ViewSchedule.CreateSchedule(doc, parent.Category.Id);
                    doc.Regenerate();
                    var fields = schedule.Definition.GetSchedulableFields();
                    // Fields are matched by the ElementId of the shared parameter that Read
                    // returned, not by its name.
                    exposed = fields.Any(f => f.ParameterId == volume.Id);
                }
                finally
                {
                    // The rollback in the finally block also runs when creating the schedule
                    // throws. ScheduleProbeRolledBack becomes true only after the rollback
                    // succeeds, and a failed rollback throws instead.
                    if (probe.RollBack() != TransactionStatus.RolledBack)
                        throw new InvalidOperationException("CRITICAL: Schedule probe rollback failed.");
                    report.NestedVolume.ScheduleProbeRolledBack = true;
                }
            }
            // exposed is always assigned here, because control reaches this line only if the try
            // block completed.
            report.NestedVolume.ScheduleFieldVerified = exposed;
            if (!exposed)
                throw new InvalidOperationException(
                    "Verified assembly Volume is not exposed as a schedulable field for the parent category.");
            report.Messages.Add("Verified assembly Volume schedule-field PASS; temporary schedule rolled back. " +
                report.NestedVolume.Basis);
        }

        /// <summary>
        /// The "R" round-trip format with the invariant culture writes values that parse back to
        /// the same double and always use '.' as the decimal separator.
        /// </summary>
        private static string Raw(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Binds a successful validation to one source, target and type and to the geometry values
        /// measured at that time.
        /// </summary>
        internal sealed class Proof
        {
            private readonly string sourceId;
            private readonly string targetId;
            private readonly string typeId;
            private readonly double originalGeometry;
            private readonly double childGeometry;
            private readonly bool reFamily;

            internal Proof(string source, string target, string type,
                double original, double children, bool batch)
            {
                this.sourceId = source;
                this.targetId = target;
                this.typeId = type;
                this.originalGeometry = original;
                this.childGeometry = children;
                this.reFamily = batch;
            }

            /// <summary>
            /// The parameter's id must equal the same number as NativeVolumeId and the parameter
            /// must be read-only. The full ValidateCore then runs again in the stored mode,
            /// re-reading the current native and recorded values.
            /// </summary>
            public void Recheck(
                FamilyInstance source, FamilyInstance target,
                Parameter parameter, AuditReport report)
            {
                if (source.UniqueId != sourceId || target.UniqueId != targetId ||
                    target.Symbol.UniqueId != typeId ||
                    ReFamilyApi.Number(parameter.Id) != -1012806 || !parameter.IsReadOnly)
                    throw new InvalidOperationException("Nested Volume proof cannot be used for another element/type/parameter.");
                NestedVolume.ValidateCore(source, target, originalGeometry,
                    childGeometry, report, reFamily);
                report.Messages.Add("BOSS-approved nested-parent-only Volume mapping accepted. Native parent Volume left unchanged; flat conversion Volume checks remain strict.");
            }
        }
    }

    /// <summary>
    /// Pure acceptance rule for parent Volume = one verified child-only sum,
    /// never parent native value + child sum. Flat child conversion remains
    /// HOST_VOLUME_COMPUTED; this parameter is read-only schedulable evidence.
    /// </summary>
    internal static class NestedVolumePolicy
    {
        public const long NativeVolumeId = -1012806;
        /// <summary>
        /// Read requires exactly one parameter with this name on the parent.
        /// </summary>
        public const string Name = "ZENTANOR_Verified_Assembly_Volume";
        public static readonly Guid ParameterGuid =
            new Guid("f3801b5c-071f-4c8d-8eaa-7302901948c2");

        public static bool SameDocument(object source, object target)
        {
            // Document has no stable reliable interface/COM identity on every
            // Revit build. Wrapper instances can differ while naming the same
            // bounded transaction document; legacy structural values are enough.
            return source != null && target != null &&
                (object.ReferenceEquals(source, target) || source.Equals(target));
        }

        /// <summary>
        /// For example, 0 and 1e-16 give false, while 1e-14 gives true.
        /// </summary>
        public static bool Positive(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value > 1e-15;
        }

        /// <summary>
        /// Each value must be positive and near the next one in the chain. For example, source
        /// native 2.5, geometry 2.5, children 2.5 and recorded 2.5 pass when the parent native
        /// value is null. If the parent native value is set, it must also be positive and near the
        /// recorded value.
        /// </summary>
        public static bool Matches(
            double sourceNative, double sourceGeometry, double children,
            double recorded, double? parentNative)
        {
            return Positive(sourceNative) && Positive(sourceGeometry) && Positive(children) &&
                Positive(recorded) &&
                MatchPolicy.Near(sourceNative, sourceGeometry, 0, 1e-9) &&
                MatchPolicy.Near(sourceGeometry, children, 0, 1e-9) &&
                MatchPolicy.Near(children, recorded, 0, 1e-9) &&
                (parentNative == null || (Positive(parentNative.Value) &&
                    MatchPolicy.Near(recorded, parentNative.Value, 0, 1e-9)));
        }
    }

    /// <summary>
    /// Holds the values as read, in Revit's internal volume units (cubic feet), for the audit
    /// report. Callers can set the verification flags only after their checks complete.
    /// </summary>
    public sealed class NestedVolumeRecord
    {
        public string Source;
        public string Target;
        public double SourceNativeFt3;
        public double SourceGeometryFt3;
        public double ChildrenGeometryFt3;
        public double RecordedFt3;
        public double? ParentNativeFt3;
        /// <summary>
        /// Set by ValidateCore before it throws on a mismatch, so the flag can be false on a record
        /// that stays on the report.
        /// </summary>
        public bool GeometryAndValuesVerified;
        public bool ScheduleFieldVerified;
        /// <summary>
        /// Set only after the schedule probe has been rolled back successfully.
        /// </summary>
        public bool ScheduleProbeRolledBack;
        public string ParameterName = NestedVolumePolicy.Name;
        public string ParameterGuid = NestedVolumePolicy.ParameterGuid.ToString("D");
        /// <summary>
        /// Copied into the schedule-field success message.
        /// </summary>
        public string Basis =
            "Verified conversion-time child-only solid sum, not a live quantity updater or a physical union/weight calculation. " +
            "Do not add parent and children together.";
    }
}
