/*
 * Builds a nested copy of one specific in-place family instance in a Revit project and keeps it
 * only after it proves equal to the original. Create is the entry point. It reads the source
 * bodies twice, then builds a parent family document. It adds one shared child family per distinct
 * body, deduplicating by translation, loads the parent into the project and places it at the
 * source's center. Verify, a parameter snapshot and a fresh geometry read must then all pass.
 * Every project change runs in one TransactionGroup, which is merged into one undo step on success
 * and rolled back otherwise. CreateChild, LoadNewFamily and the path helpers are called only from
 * this flow.
 */
namespace Zalnetra.InPlaceFamilies;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

static class NestedSample {
    /// <summary>
    /// Resolves the selection to the one accepted source instance or throws. Create calls it again
    /// with the source's own id, so the same checks still hold just before any change is made.
    /// </summary>
    public static FamilyInstance SelectedSource(Document doc, IList<ElementId> selected) {
        if (selected.Count != 1) throw new InvalidOperationException("Select the inspected sample assembly, then reopen the tool.");
        var instance = doc.GetElement(selected[0]) as FamilyInstance;
        if (instance != null && !instance.Symbol.Family.IsInPlace) {
            var original = instance.GetParameters("ZENTANOR_Original_Element_UniqueId");
            instance = original.Count == 1 ? doc.GetElement(original[0].AsString()) as FamilyInstance : null;
        }
        // Only this one hard-coded in-place instance is accepted. A non-in-place selection is
        // first mapped back to it through its ZENTANOR_Original_Element_UniqueId value, which must
        // appear exactly once.
        if (instance == null || instance.UniqueId != "c71787a5-bdd1-4746-8c8a-8bae011fd92d-0018538b" || !instance.Symbol.Family.IsInPlace) throw new InvalidOperationException("This experiment is limited to the inspected original 1594251 (Bolt assembly 7).");
        // These states are refused outright, so the copy never has to reproduce a host, group,
        // parent component or design option.
        if (instance.Pinned || instance.Host != null || instance.SuperComponent != null || instance.GroupId != ElementId.InvalidElementId || instance.DesignOption != null) throw new InvalidOperationException("The sample is pinned, hosted, grouped, nested or in a design option; it was not changed.");
        return instance;
    }
    /// <summary>
    /// Returns the UniqueId of the review view on success. On any failure the outcome is recorded,
    /// the exception is rethrown, and the finally block rolls back the group if it is still
    /// running.
    /// </summary>
    public static string Create(Document doc, FamilyInstance source, string template, bool confirmed, AuditReport report, Action<string> progress) {
        // IsModifiable must be false because the group and its transactions cannot start while
        // another transaction is already open on the document.
        if (!confirmed || doc.IsReadOnly || doc.IsModifiable || doc.IsFamilyDocument) throw new InvalidOperationException("Confirmed creation in an idle writable project is required.");
        SelectedSource(doc, new[] { source.Id }); RejectExisting(doc);
        PartsInspector.Inspect(doc, new[] { source.Id }, report);
        string snapshot = Snapshot(source);
        var parts = NestedSourceGeometry.Read(source);
        Document parentDoc = null;
        // Ten hex characters of a new GUID make the parent, child and review names distinct
        // between runs.
        string token = Guid.NewGuid().ToString("N").Substring(0, 10);
        var typeData = new TypeDataTransfer(); var instanceData = new InstanceDataTransfer();
        using (var group = new TransactionGroup(doc, "InPlace Families - shared nested sample")) {
            try {
                // The policy gets the part count, the number of imported parts, whether the parts
                // inspection completed and whether the source already has subcomponents. The group
                // has not started yet, so a refusal here leaves nothing to roll back.
                if (!NestedSamplePolicy.Approved(source.UniqueId, parts.Count, parts.Count(p => p.ImportType != null), report.PartsInspection.Complete, source.GetSubComponentIds().Count != 0)) throw new InvalidOperationException("The inspected five-body sample structure changed or could not be read completely.");
                // Single throws unless exactly one part carries an import type, so this also
                // enforces that count.
                var importPart = parts.Single(p => p.ImportType != null); if (importPart.ImportType.UniqueId != "c71787a5-bdd1-4746-8c8a-8bae011fd92d-001853ae") throw new InvalidOperationException("The imported-body type identity changed.");
                using (var original = Inspector.Read(doc, source, report)) {
                    // NestedSourceGeometry and Inspector read the same source separately. Their
                    // bodies must agree under the identity transform before anything is built.
                    if (original.Audit.Issues.Count != 0 || !GeometryMatch.Equivalent(original.Parts, parts.Select(p => p.Body).ToList(), Transform.Identity, null)) throw new InvalidOperationException("Independent source geometry readers disagree; no sample created.");
                    foreach (var p in parts) if (!GeometryMatch.Equivalent(new[] { p.Body }, new[] { p.Body }, Transform.Identity, null)) throw new InvalidOperationException("Part self-control failed: " + p.Path);
                    // The group starts only after all read-only checks, so earlier failures never
                    // touch the project.
                    if (group.Start() != TransactionStatus.Started) throw new InvalidOperationException("Cannot start nested sample group.");
                    // The parent family document is separate from the project and is not covered
                    // by the group. The finally block closes it without saving.
                    parentDoc = doc.Application.NewFamilyDocument(template); if (parentDoc == null) throw new InvalidOperationException("Parent family template unavailable.");
                    string parentName = "ZENTANOR_Nested_Sample_" + ReFamilyApi.Number(source.Id) + "_" + token;
                    // The definition key written here is read back by LoadNewFamily to confirm
                    // that the family loaded into the project is this parent. The type, instance
                    // and volume fields are prepared now so that Apply can fill them after
                    // loading.
                    Tx(parentDoc, report, "Prepare nested parent", () => {
                        SetCategory(parentDoc, source.Category.Id);
                        if (parentDoc.FamilyManager.CurrentType == null) parentDoc.FamilyManager.NewType("Source");
                        NestedImportData.AddText(parentDoc, "ZENTANOR_Nested_Definition_Key", parentName);
                        typeData.Prepare(parentDoc, new[] { source.Symbol }, report);
                        instanceData.Prepare(parentDoc, new[] { source });
                        NestedVolume.Prepare(parentDoc, original.Parts.Sum(p => p.Volume), report);
                    });
                    // children and symbols stay index-aligned: symbols[i] is the family built from
                    // children[i].Body. center is where the parent will be placed in the project.
                    var center = original.Center(); var children = new List<NestedSourcePart>(); var symbols = new List<FamilySymbol>();
                    foreach (var part in parts) {
                        progress("Creating shared part " + (parts.IndexOf(part) + 1) + " / " + parts.Count);
                        int existing = -1; XYZ move = XYZ.Zero;
                        // Only non-imported bodies are deduplicated. A candidate is reused when it
                        // matches the new part after being shifted by the centroid difference. For
                        // example, a child at (0,0,0) and a part at (2,0,0) give d=(2,0,0), and
                        // identical shapes then reuse child i.
                        for (int i = 0; i < children.Count; i++) {
                            if (part.ImportType == null && children[i].ImportType == null) {
                                var d = part.Body.Centroid - children[i].Body.Centroid;
                                using (var t = Transform.CreateTranslation(d)) {
                                    if (GeometryMatch.Equivalent(new[] { children[i].Body }, new[] { part.Body }, t, null)) { existing = i; move = d; break; }
                                }
                            }
                        }
                        // A new body gets its own child family. The index symbols.Count+1 gives
                        // 1-based name suffixes, and existing then points at the new entry.
                        if (existing < 0) { children.Add(part); symbols.Add(CreateChild(parentDoc, source, part, template, token, symbols.Count + 1, report)); existing = symbols.Count - 1; }
                        // The reused centroid plus move equals this part's own centroid, so the
                        // origin is the part centroid relative to center. For a centroid (5,3,0)
                        // and center (4,3,0) the origin is (1,0,0), which fits a child body
                        // modeled around its own centroid.
                        var symbol = symbols[existing]; var childOrigin = children[existing].Body.Centroid + move - center; ElementId childId = null;
                        // The symbol is activated and the document regenerated before placement.
                        // The instance is fetched again by id after regeneration before its source
                        // path is written.
                        Tx(parentDoc, report, "Place nested part", () => {
                            if (!symbol.IsActive) symbol.Activate();
                            parentDoc.Regenerate();
                            var child = parentDoc.FamilyCreate.NewFamilyInstance(childOrigin, symbol, StructuralType.NonStructural);
                            childId = child.Id;
                            parentDoc.Regenerate();
                            var nestedChild = (FamilyInstance)parentDoc.GetElement(childId);
                            SetPath(nestedChild, part.Path, report);
                        });
                        // This reads the path again outside the transaction, which confirms that
                        // the value survived the commit.
                        RequirePath((FamilyInstance)parentDoc.GetElement(childId), part.Path, report, "after placement commit");
                        report.Messages.Add("Part " + part.Path + " -> shared family " + symbol.Family.Name + (part.ImportType == null ? " | assembly category inherited; no independent source identity/data inferred." : " | imported-body category and type information retained."));
                    }
                    progress("Loading and checking the nested sample.");
                    // The parent is not required to be Shared, only newly loaded, correctly named
                    // by its key and in the source category.
                    var loaded = LoadNewFamily(parentDoc, doc, parentName, source.Category.Id, false, report);
                    FamilyInstance target = null;
                    Tx(doc, report, "Place nested sample and transfer information", () => {
                        // Single requires the loaded parent to expose exactly one type. That type
                        // takes the source type's name and data before the instance exists.
                        var symbol = (FamilySymbol)doc.GetElement(loaded.GetFamilySymbolIds().Single()); symbol.Name = source.Symbol.Name;
                        typeData.Apply(source.Symbol, symbol, report); symbol.Activate(); doc.Regenerate();
                        // Placing the parent at center puts each child back at its original world
                        // position, because the children's origins were measured from center.
                        target = doc.Create.NewFamilyInstance(center, symbol, StructuralType.NonStructural);
                        instanceData.Apply(source, target, symbol); doc.Regenerate();
                        // Each nested child must map back to a source part through its path value.
                        // Import data is copied onto the child type only for the part it came
                        // from.
                        foreach (var childInstance in Children(doc, target)) { report.Messages.Add(PathEvidence(childInstance, "after parent project load")); NestedSourcePart provenance = parts.SingleOrDefault(p => p.Path == Path(childInstance)); if (provenance == null) throw new InvalidOperationException("Unexpected child provenance after load."); NestedImportData.Transfer(provenance.ImportType, childInstance.Symbol, true, report); }
                    });
                    bool proof = Verify(doc, source, target, original, parts, typeData, instanceData, report);
                    // The source must be unchanged in two ways: its serialized parameter snapshot
                    // is identical, and a fresh geometry read has no issues and matches the first
                    // read.
                    bool unchanged = snapshot == Snapshot(source); using (var finalRead = Inspector.Read(doc, source, report)) unchanged = unchanged && finalRead.Audit.Issues.Count == 0 && GeometryMatch.Equivalent(original.Parts, finalRead.Parts, Transform.Identity, null);
                    // This exception reaches the catch block, and then the finally block rolls
                    // back the whole group, including the loaded families.
                    if (!proof || !unchanged) throw new InvalidOperationException("Nested sample proof failed. Original and earlier results retained; sample rolled back.");
                    View3D review = null;
                    // The schedule field check and review view run in their own transaction, only
                    // after the proof has passed.
                    Tx(doc, report, "Create nested sample review", () => { NestedVolume.VerifyScheduleField(doc, target, report); review = NestedSampleView.Create(doc, source, target, Children(doc, target), token); });
                    if (!NestedSamplePolicy.CanRetain(confirmed, proof, proof, proof, unchanged, review != null, false)) throw new InvalidOperationException("Nested sample retention gate failed.");
                    // Assimilate merges every transaction in the group into one undo step. After
                    // that the group is no longer Started, so the finally block does not roll it
                    // back.
                    if (group.Assimilate() != TransactionStatus.Committed) throw new InvalidOperationException("Nested sample retention did not commit.");
                    report.ReviewRetained = true; report.ReviewViewId = ReFamilyApi.Number(review.Id); report.Outcome = "NESTED SAMPLE PASSED AND RETAINED; ORIGINALS AND FLAT REPLACEMENTS KEPT";
                    report.Messages.Add("New parent " + ReFamilyApi.Number(target.Id) + " | shared child instances " + parts.Count + " | distinct child families " + children.Count + ". Child-only geometry is compared once against the source; parent volume is NOT added to child volumes. No physical weight/union-volume inference.");
                    report.Messages.Add("No batch-state update, deletion, source edit, RVT save or synchronization.");
                    return review.UniqueId;
                }
            } catch (Exception ex) { report.Outcome = "NESTED SAMPLE NOT RETAINED"; report.Messages.Add(ex.ToString()); throw; }
            finally {
                // The nested try/finally blocks make the parent document close and the parts
                // dispose even when the rollback throws.
                try { if (group.GetStatus() == TransactionStatus.Started) {
                    if (group.RollBack() != TransactionStatus.RolledBack) throw new InvalidOperationException("CRITICAL: Nested sample rollback could not be confirmed.");
                    report.Rollback = "PASS";
                } } finally { try { if (parentDoc != null) parentDoc.Close(false); } finally { foreach (var p in parts) p.Dispose(); } }
            }
        }
    }

    /// <summary>
    /// Builds one child family document from the same template and loads it into the parent
    /// document. The child document is closed without saving whether or not the build succeeds.
    /// </summary>
    internal static FamilySymbol CreateChild(Document parent, FamilyInstance source, NestedSourcePart part, string template, string token, int index, AuditReport report) {
        Document child = ((Element)source).Document.Application.NewFamilyDocument(template);
        if (child == null) throw new InvalidOperationException("Child family template unavailable.");
        try {
            string name = "ZENTANOR_Nested_Part_" + token + "_" + index;
            Tx(child, report, "Build shared child", () => {
                // An imported body keeps its import type's category. Any other body takes the
                // source assembly's category, which Verify checks again after loading.
                SetCategory(child, part.ImportType == null ? source.Category.Id : part.ImportType.Category.Id);
                Parameter shared = ((Element)child.OwnerFamily).get_Parameter(BuiltInParameter.FAMILY_SHARED);
                // The value is read back after Set, and both a false return and a different stored
                // value count as failure.
                if (shared == null || shared.IsReadOnly || !shared.Set(1) || shared.AsInteger() != 1) throw new InvalidOperationException("Child Shared flag could not be enabled.");
                if (child.FamilyManager.CurrentType == null) child.FamilyManager.NewType("Part");
                NestedImportData.AddText(child, "ZENTANOR_Nested_Definition_Key", name);
                // The final true makes the path an instance parameter, so each placed child can
                // carry its own source path.
                FamilyParameter path = child.FamilyManager.AddParameter("ZENTANOR_Nested_Source_Path", ReFamilyApi.IdentityGroup, ReFamilyApi.TextSpec, true); child.FamilyManager.Set(path, part.Path);
                NestedImportData.Prepare(child, part.ImportType);
                // The solid is moved so that its centroid lies at the family origin, which matches
                // the centroid-relative placement in Create.
                using (Transform toLocal = Transform.CreateTranslation(-part.Body.Centroid))
                using (Autodesk.Revit.DB.Solid local = SolidUtils.CreateTransformed(part.Body.Solid, toLocal))
                    FreeFormElement.Create(child, local);
            });
            // A child must load as a Shared family, so it stays a separate element in the project
            // once the parent is loaded.
            var loaded = LoadNewFamily(child, parent, name, child.OwnerFamily.FamilyCategory.Id, true, report);
            return (FamilySymbol)parent.GetElement(loaded.GetFamilySymbolIds().Single());
        } finally { child.Close(false); }
    }

    /// <summary>
    /// Throws on any structural, category or geometry mismatch. The boolean returned is only the
    /// instance-data result.
    /// </summary>
    static bool Verify(Document doc, FamilyInstance source, FamilyInstance target, Shape original, List<NestedSourcePart> parts, TypeDataTransfer typeData, InstanceDataTransfer instanceData, AuditReport report) {
        var children = Children(doc, target);
        // Source part paths and child paths must form a complete one-to-one mapping, so no part is
        // dropped or placed twice.
        if (!NestedSamplePolicy.CompleteMapping(parts.Select(p => p.Path), children.Select(Path))) throw new InvalidOperationException("Shared child count or one-to-one path mapping differs.");
        // The finally block disposes every child shape read here, including shapes read before a
        // failure.
        var childGeometry = new List<Shape>();
        try {
            foreach (var child in children) {
                // Each child must be a direct subcomponent of the new parent, in a Shared family
                // and without subcomponents of its own.
                if (child.SuperComponent == null || child.SuperComponent.Id != target.Id || !Shared(child.Symbol.Family) || child.GetSubComponentIds().Count != 0) throw new InvalidOperationException("Child is not a direct shared leaf of the new parent.");
                var part = parts.Single(p => p.Path == Path(child));
                ElementId expectedCategory = part.ImportType == null ? source.Category.Id : part.ImportType.Category.Id;
                if (child.Category.Id != expectedCategory) throw new InvalidOperationException("Nested child category mismatch.");
                var childShape = Inspector.Read(doc, child, report); childGeometry.Add(childShape);
                // Only these two issue texts, about a child being non-in-place and nested, are
                // tolerated. Any other issue fails the child.
                if (childShape.Audit.Issues.Any(x => x != "Not an in-place family." && x != "Hosted or nested source: trial unsupported.")) throw new InvalidOperationException("Unsupported child geometry: " + part.Path);
                var match = new MatchDiagnostics { Name = "Nested child world-space proof " + part.Path }; report.MatchChecks.Add(match);
                // The comparison is made in world space with no transform, so shape, position and
                // volume must all agree with the source part.
                if (!GeometryMatch.Equivalent(new[] { part.Body }, childShape.Parts, Transform.Identity, match)) throw new InvalidOperationException("Nested child shape/position/volume mismatch: " + part.Path);
                NestedImportData.Transfer(part.ImportType, child.Symbol, false, report);
                report.Messages.Add("Shared child PASS | source path " + part.Path + " -> child " + ReFamilyApi.Number(child.Id) + " | parent " + ReFamilyApi.Number(target.Id));
            }
            // All child bodies together must match the original parts as a multiset. A shared
            // family reused for several parts counts once per instance.
            if (!GeometryMatch.Equivalent(original.Parts, childGeometry.SelectMany(s => s.Parts).ToList(), Transform.Identity, null)) throw new InvalidOperationException("Child-only assembly geometry/volume multiset differs from original.");
            typeData.Verify(source.Symbol, target.Symbol, report);
            // The original total volume is compared with the sum over child bodies only, so parent
            // geometry adds nothing here.
            var volume = NestedVolume.Validate(source, target, original.Parts.Sum(p => p.Volume), childGeometry.SelectMany(s => s.Parts).Sum(p => p.Volume), report);
            bool instance = instanceData.VerifyNested(source, target, target.Symbol, report, volume);
            ParameterInventory.Capture(target, report);
            // The parent must share the source's category and workset and must sit outside any
            // design option.
            if (source.Category.Id != target.Category.Id || source.WorksetId != target.WorksetId || target.DesignOption != null) throw new InvalidOperationException("Parent category/workset/design option mismatch.");
            return instance;
        } finally { foreach (var g in childGeometry) g.Dispose(); }
    }
    /// <summary>
    /// Keeps the order of GetSubComponentIds and throws if any subcomponent is not a family
    /// instance.
    /// </summary>
    internal static List<FamilyInstance> Children(Document doc, FamilyInstance parent) {
        var values = parent.GetSubComponentIds().Select(id => doc.GetElement(id) as FamilyInstance).ToList();
        if (values.Any(x => x == null)) throw new InvalidOperationException("Unexpected non-family subcomponent.");
        return values;
    }
    /// <summary>
    /// Returns true only for a present integer value of exactly 1. A missing, empty or non-integer
    /// flag counts as not shared.
    /// </summary>
    internal static bool Shared(Family family) { var p = ((Element)family).get_Parameter(BuiltInParameter.FAMILY_SHARED); return p != null && p.HasValue && p.StorageType == StorageType.Integer && p.AsInteger() == 1; }
    /// <summary>
    /// Unlike Shared, returns null when the flag cannot be read. Logs and the load policy can then
    /// tell an unknown state from false.
    /// </summary>
    static bool? SharedState(Family family) { var p = ((Element)family).get_Parameter(BuiltInParameter.FAMILY_SHARED); return p != null && p.HasValue && p.StorageType == StorageType.Integer ? p.AsInteger() == 1 : (bool?)null; }
    /// <summary>
    /// Loads a freshly built family and names it only if it is new to the destination. The checks
    /// are its key, category, in-place flag and, when requested, the Shared flag, and evidence is
    /// logged at each step.
    /// </summary>
    internal static Family LoadNewFamily(Document definition, Document destination, string expectedName, ElementId category, bool requiresShared, AuditReport report) {
        // UniqueIds recorded before the load reveal whether LoadFamily merged into a family that
        // was already there.
        var preExisting = new HashSet<string>(new FilteredElementCollector(destination).OfClass(typeof(Family)).Cast<Family>().Select(f => ((Element)f).UniqueId));
        report.Messages.Add("Family load start | expected name=" + expectedName + " | definition title=" + definition.Title + " | definition owner name=" + ((Element)definition.OwnerFamily).Name + " | source Shared=" + SharedState(definition.OwnerFamily));
        Family loaded = definition.LoadFamily(destination); if (loaded == null) throw new InvalidOperationException("Family load returned no family: " + expectedName);
        bool existed = preExisting.Contains(((Element)loaded).UniqueId); bool? lifecycle = SharedState(loaded); ISet<ElementId> symbols = loaded.GetFamilySymbolIds();
        // The key is read only when the family has exactly one type and exactly one text key
        // field. Otherwise it stays null and is logged as missing or ambiguous.
        string key = null; if (symbols.Count == 1) { var p = ((Document)destination).GetElement(symbols.Single()).GetParameters("ZENTANOR_Nested_Definition_Key"); if (p.Count == 1 && p[0].StorageType == StorageType.String) key = p[0].AsString(); }
        bool categoryOk = loaded.FamilyCategory != null && loaded.FamilyCategory.Id == category;
        string evidence = "expected=" + expectedName + " | actual=" + ((Element)loaded).Name + " | id=" + ReFamilyApi.Number(((Element)loaded).Id) + " | pre-existing=" + existed + " | key=" + (key ?? "<missing/ambiguous>") + " | types=" + symbols.Count + " | category match=" + categoryOk + " | requires Shared=" + requiresShared + " | loaded Shared=" + (lifecycle.HasValue ? lifecycle.Value.ToString() : "<unavailable>") + " | in-place=" + loaded.IsInPlace;
        report.Messages.Add("Family load evidence | " + evidence);
        if (!NestedSamplePolicy.CanNameLoaded(true, existed, expectedName, key, categoryOk, requiresShared, lifecycle) || loaded.IsInPlace) throw new InvalidOperationException("Loaded family ownership/category/Shared check failed: " + evidence);
        // The pre-existence check is repeated inside the transaction so that an existing family is
        // never renamed.
        Tx(destination, report, "Name newly loaded nested family", () => { if (preExisting.Contains(((Element)loaded).UniqueId)) throw new InvalidOperationException("Pre-existing family cannot be renamed by this sample."); ((Element)loaded).Name = expectedName; });
        // The name and Shared flag are read back after the rename transaction commits.
        if (((Element)loaded).Name != expectedName || (requiresShared && !Shared(loaded))) throw new InvalidOperationException("New family post-name verification failed: " + expectedName);
        report.Messages.Add("New family identity verified | " + expectedName + " | " + ((Element)loaded).UniqueId);
        return loaded;
    }
    /// <summary>
    /// Returns null when the path field is absent, duplicated or not text, so a missing path never
    /// equals an expected path.
    /// </summary>
    static string Path(FamilyInstance instance) { var p = instance.GetParameters("ZENTANOR_Nested_Source_Path"); return p.Count == 1 && p[0].StorageType == StorageType.String ? p[0].AsString() : null; }
    /// <summary>
    /// Must run inside an open transaction of the parent family document. It first sets the child's
    /// path field directly. If the value still differs, it drives the field from a new parent
    /// parameter through an association.
    /// </summary>
    static void SetPath(FamilyInstance instance, string path, AuditReport report) {
        var document = instance.Document;
        if (!document.IsFamilyDocument || !document.IsModifiable || string.IsNullOrEmpty(path)) throw new InvalidOperationException("Source-path assignment requires the new parent family transaction.");
        report.Messages.Add(PathEvidence(instance, "before assignment") + " | expected=" + path);
        var direct = instance.GetParameters("ZENTANOR_Nested_Source_Path");
        if (direct.Count != 1 || direct[0].StorageType != StorageType.String) throw new InvalidOperationException("Child source-path field missing, ambiguous or not text. " + PathEvidence(instance, "field check"));
        // After a direct Set the document is regenerated and the instance fetched again, so the
        // check below reads the current value.
        if (Path(instance) != path && !direct[0].IsReadOnly) { bool directResult = direct[0].Set(path); report.Messages.Add("Child source-path Set returned " + directResult + " | child=" + ReFamilyApi.Number(instance.Id)); document.Regenerate(); instance = (FamilyInstance)document.GetElement(instance.Id); }
        if (Path(instance) != path) {
            direct = instance.GetParameters("ZENTANOR_Nested_Source_Path");
            if (direct.Count != 1 || direct[0].StorageType != StorageType.String) throw new InvalidOperationException("Child source-path definition changed during assignment.");
            Parameter p = direct[0]; FamilyManager manager = document.FamilyManager;
            // The association route needs a field that is not already associated and that the
            // family manager can associate.
            if (manager.GetAssociatedFamilyParameter(p) != null || !manager.CanElementParameterBeAssociated(p)) throw new InvalidOperationException("Child source path cannot be assigned or associated. " + PathEvidence(instance, "association check"));
            // The control parameter name includes the child's id, so each placed child gets its
            // own control. The final false makes it a type parameter of the parent.
            FamilyParameter fp = manager.AddParameter("ZENTANOR_Nested_Path_Control_" + ReFamilyApi.Number(instance.Id), ReFamilyApi.IdentityGroup, ReFamilyApi.TextSpec, false); manager.Set(fp, path); manager.AssociateElementParameterToFamilyParameter(p, fp); document.Regenerate(); instance = (FamilyInstance)document.GetElement(instance.Id);
            // The association is confirmed by identity, not just by value.
            var derived = instance.GetParameters("ZENTANOR_Nested_Source_Path"); var associated = derived.Count == 1 ? manager.GetAssociatedFamilyParameter(derived[0]) : null;
            if (associated == null || associated.Id != fp.Id) throw new InvalidOperationException("Child source-path association identity could not be verified.");
            report.Messages.Add("Child source-path association verified | child=" + ReFamilyApi.Number(instance.Id) + " | control=" + ReFamilyApi.Number(fp.Id));
        }
        RequirePath(instance, path, report, "after assignment and regeneration");
    }
    /// <summary>
    /// The evidence is logged before the check, so a failed read-back still leaves a trace of every
    /// matching field.
    /// </summary>
    static void RequirePath(FamilyInstance instance, string expected, AuditReport report, string stage) {
        var values = instance.GetParameters("ZENTANOR_Nested_Source_Path");
        bool text = values.Count == 1 && values[0].StorageType == StorageType.String;
        string evidence = PathEvidence(instance, stage) + " | expected=" + expected; report.Messages.Add(evidence);
        if (!NestedSamplePolicy.PathMatches(values.Count, text, expected, Path(instance))) throw new InvalidOperationException("Child source-path read-back failed. " + evidence);
    }
    /// <summary>
    /// Lists every field with the path name, with its storage, read-only state and value, so that
    /// duplicate or non-text fields show up in logs.
    /// </summary>
    static string PathEvidence(FamilyInstance instance, string stage) {
        var values = instance.GetParameters("ZENTANOR_Nested_Source_Path"); string text = "Child source-path evidence [" + stage + "] | child=" + ReFamilyApi.Number(instance.Id) + " | fields=" + values.Count;
        foreach (Parameter p in values) text += " | id=" + ReFamilyApi.Number(p.Id) + " | storage=" + p.StorageType + " | read-only=" + p.IsReadOnly + " | has-value=" + p.HasValue + " | value=" + (p.StorageType == StorageType.String ? p.AsString() ?? "<null>" : "<not text>");
        return text;
    }
    /// <summary>
    /// Reading the category back catches an assignment that did not take effect.
    /// </summary>
    internal static void SetCategory(Document family, ElementId category) { family.OwnerFamily.FamilyCategory = Category.GetCategory(family, category); if (family.OwnerFamily.FamilyCategory.Id != category) throw new InvalidOperationException("Family category assignment failed."); }
    /// <summary>
    /// Any family whose name starts with the sample prefix blocks a new run. The match is ordinal
    /// and so case-sensitive.
    /// </summary>
    static void RejectExisting(Document doc) { if (new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().Any(f => f.Name.StartsWith("ZENTANOR_Nested_Sample_", StringComparison.Ordinal))) throw new InvalidOperationException("A retained nested sample already exists. No duplicate created; inspect that sample first."); }
    /// <summary>
    /// Issues starting with "Display value:" are tolerated, and any other issue makes the snapshot
    /// incomplete. The JSON limit of 16 MiB is 16,777,216 characters, and Create compares the two
    /// serialized strings before and after.
    /// </summary>
    internal static string Snapshot(FamilyInstance source) { var records = new[] { ParameterInventory.ReadElement(source, "Nested original instance"), ParameterInventory.ReadElement(source.Symbol, "Nested original type") }; if (records.Any(r => r.Issues.Count != 0 || r.Parameters.Any(p => p.Issues.Any(i => !i.StartsWith("Display value:", StringComparison.Ordinal))))) throw new InvalidOperationException("Original information snapshot is incomplete."); return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }.Serialize(records); }
    /// <summary>
    /// Each call runs in its own transaction with a failure handler attached. If the action throws,
    /// Commit is skipped and disposing the started transaction rolls it back.
    /// </summary>
    internal static void Tx(Document doc, AuditReport report, string title, Action action) { using (Transaction tx = new Transaction(doc, title)) { if (tx.Start() != TransactionStatus.Started) throw new InvalidOperationException("Transaction could not start: " + title); BatchFailures failures = new BatchFailures(report, title); failures.Attach(tx); action(); BatchEngine.Commit(tx, failures); } }
}
