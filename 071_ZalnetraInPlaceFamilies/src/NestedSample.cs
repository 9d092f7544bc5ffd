/*
 * Builds one trial nested family from a single in-place assembly in a Revit project. Each source
 * body becomes a shared child family, and bodies that are translated copies of an earlier body
 * reuse its child family. The children are placed in a new parent family, which is loaded back
 * into the project and placed at the source's center. All project changes run inside one
 * transaction group, which Create keeps only after the new instance, its children and the
 * unchanged original pass every check; otherwise the finally block rolls it back. Tx wraps each
 * step, and LoadNewFamily and the path helpers write evidence into the AuditReport before
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Zalnetra.InPlaceFamilies
{
    internal static class NestedSample
    {
        /// <summary>
        /// Resolves the selection to the one accepted in-place source instance. When the selected
        /// instance is not in-place, its original-id text parameter is read as a UniqueId and
        /// followed back to the original. Zero or several such parameters give null, which the
        /// identity check then rejects. The method throws instead of returning null, so callers can
        /// use the result directly.
        /// </summary>
        public static FamilyInstance SelectedSource(Document doc, IList<ElementId> selected)
        {
            // Exactly one id is required; an empty or multi-element selection throws before any
            // lookup.
            if (selected.Count != 1)
                throw new InvalidOperationException("Select the inspected sample assembly, then reopen the tool.");
            FamilyInstance source = doc.GetElement(selected[0]) as FamilyInstance;
            if (source != null && !source.Symbol.Family.IsInPlace)
            {
                IList<Parameter> origin = source.GetParameters("ZENTANOR_Original_Element_UniqueId");
                source = origin.Count == 1 ? doc.GetElement(origin[0].AsString()) as FamilyInstance : null;
            }
            // The UniqueId comparison pins the tool to one specific element, so any other in-place
            // instance is rejected here.
            if (source == null || source.UniqueId != "c71787a5-bdd1-4746-8c8a-8bae011fd92d-0018538b" || !source.Symbol.Family.IsInPlace)
                throw new InvalidOperationException("This experiment is limited to the inspected original 1594251 (Bolt assembly 7).");
            // Instances that are pinned, hosted, nested, grouped or in a design option are
            // refused, so later steps never have to handle those relationships.
            if (source.Pinned || source.Host != null || source.SuperComponent != null ||
                source.GroupId != ElementId.InvalidElementId || source.DesignOption != null)
                throw new InvalidOperationException("The sample is pinned, hosted, grouped, nested or in a design option; it was not changed.");
            return source;
        }

        /// <summary>
        /// Runs the whole build and proof and returns the UniqueId of the retained review view.
        /// Every step before group.Start only reads: it revalidates the source, refuses a second
        /// sample, inspects parts, snapshots the original's data and reads its bodies. Any
        /// exception records the outcome and message in the report and is rethrown. The finally
        /// block still rolls back the group, closes the parent family document and disposes the
        /// parts.
        /// </summary>
        public static string Create(
            Document doc, FamilyInstance source, string template, bool confirmed, AuditReport report, Action<string> progress)
        {
            // IsModifiable being true would mean a transaction is already open; requiring it false
            // lets the group below start and own every change.
            if (!confirmed || doc.IsReadOnly || doc.IsModifiable || doc.IsFamilyDocument)
                throw new InvalidOperationException("Confirmed creation in an idle writable project is required.");
            // Rerunning the selection check on the passed instance revalidates it even when the
            // caller obtained it some other way.
            SelectedSource(doc, new[] { source.Id });
            RejectExisting(doc);
            PartsInspector.Inspect(doc, new[] { source.Id }, report);
            // This serialized snapshot is compared again after the build to prove the original's
            // instance and type data did not change.
            string before = Snapshot(source);
            List<NestedSourcePart> parts = NestedSourceGeometry.Read(source);
            Document parentDoc = null;
            // The first 10 hex characters of a new GUID form a short token that keeps this run's
            // parent and child family names apart.
            string token = Guid.NewGuid().ToString("N").Substring(0, 10);
            TypeDataTransfer typeData = new TypeDataTransfer();
            InstanceDataTransfer instanceData = new InstanceDataTransfer();
            using (TransactionGroup group = new TransactionGroup(doc, "InPlace Families - shared nested sample"))
            {
                try
                {
                    // The policy receives the part count, the imported-body count, whether
                    // inspection was complete and whether the source has subcomponents, and
                    // decides whether the structure is still the inspected one.
                    if (!NestedSamplePolicy.Approved(source.UniqueId, parts.Count, parts.Count(p => p.ImportType != null),
                        report.PartsInspection.Complete, source.GetSubComponentIds().Count != 0))
                        throw new InvalidOperationException("The inspected five-body sample structure changed or could not be read completely.");
                    // Single throws unless exactly one part carries an import type, so this line
                    // also enforces a single imported body.
                    if (parts.Single(p => p.ImportType != null).ImportType.UniqueId != "c71787a5-bdd1-4746-8c8a-8bae011fd92d-001853ae")
                        throw new InvalidOperationException("The imported-body type identity changed.");
                    // Two separate readers, Inspector and NestedSourceGeometry, must agree on the
                    // geometry before anything is created.
                    using (Shape original = Inspector.Read(doc, source, report))
                    {
                        if (original.Audit.Issues.Count != 0 ||
                            !GeometryMatch.Equivalent(original.Parts, parts.Select(p => p.Body).ToList(), Transform.Identity, null))
                            throw new InvalidOperationException("Independent source geometry readers disagree; no sample created.");
                        // Each body is also matched against itself, so a body the matcher cannot
                        // handle fails here instead of during reuse detection.
                        foreach (NestedSourcePart part in parts)
                            if (!GeometryMatch.Equivalent(new[] { part.Body }, new[] { part.Body }, Transform.Identity, null))
                                throw new InvalidOperationException("Part self-control failed: " + part.Path);
                        // The group starts only after all read-only checks, so a failed check
                        // leaves no group to roll back.
                        if (group.Start() != TransactionStatus.Started) throw new InvalidOperationException("Cannot start nested sample group.");
                        // The parent is built in a separate family document from the same
                        // template; the finally block closes it without saving.
                        parentDoc = doc.Application.NewFamilyDocument(template);
                        if (parentDoc == null) throw new InvalidOperationException("Parent family template unavailable.");
                        string parentName = "ZENTANOR_Nested_Sample_" + ReFamilyApi.Number(source.Id) + "_" + token;
                        // Parent preparation runs as its own family-document transaction. It takes
                        // the source's category and ensures a type exists, since a fresh template
                        // may have none. It sets the key text to the parent name so LoadNewFamily
                        // can recognize this family, and prepares type, instance and volume data
                        // for transfer.
                        Tx(parentDoc, report, "Prepare nested parent", delegate
                        {
                            SetCategory(parentDoc, source.Category.Id);
                            if (parentDoc.FamilyManager.CurrentType == null)
                                parentDoc.FamilyManager.NewType("Source");
                            NestedImportData.AddText(parentDoc, "ZENTANOR_Nested_Definition_Key", parentName);
                            typeData.Prepare(parentDoc, new[] { source.Symbol }, report);
                            instanceData.Prepare(parentDoc, new[] { source });
                            NestedVolume.Prepare(parentDoc, original.Parts.Sum(p => p.Volume), report);
                        });
                        // Child positions are measured relative to this center, and the parent is
                        // later placed at the same point in the project, which restores world
                        // positions.
                        XYZ center = original.Center();
                        List<NestedSourcePart> bodies = new List<NestedSourcePart>();
                        List<FamilySymbol> symbols = new List<FamilySymbol>();
                        // For each part, an earlier non-imported body that equals it after a
                        // translation has its child family reused; otherwise a new child family is
                        // created.
                        foreach (NestedSourcePart part in parts)
                        {
                            progress("Creating shared part " + (parts.IndexOf(part) + 1) + " / " + parts.Count);
                            int matched = -1; XYZ delta = XYZ.Zero;
                            for (int i = 0; i < bodies.Count; i++)
                            {
                                // Only non-imported bodies can be reused, so an imported body
                                // always gets its own child family.
                                if (part.ImportType == null && bodies[i].ImportType == null)
                                {
                                    // Example: a centroid of (5,0,0) against an earlier (2,0,0)
                                    // gives a delta of (3,0,0), and the earlier body moved by that
                                    // delta is compared with this one.
                                    XYZ candidateDelta = part.Body.Centroid - bodies[i].Body.Centroid;
                                    using (Transform translation = Transform.CreateTranslation(candidateDelta))
                                        if (GeometryMatch.Equivalent(new[] { bodies[i].Body }, new[] { part.Body }, translation, null)) { matched = i; delta = candidateDelta; break; }
                                }
                            }
                            // With no match, the part becomes a new canonical body. bodies and
                            // symbols grow together and stay index-aligned, so matched selects
                            // both.
                            if (matched < 0)
                            {
                                bodies.Add(part);
                                symbols.Add(CreateChild(parentDoc, source, part, template, token, symbols.Count + 1, report));
                                matched = symbols.Count - 1;
                            }
                            // Example: canonical centroid (2,0,0), delta (3,0,0) and center
                            // (1,0,0) place this child at (4,0,0), which is its own source
                            // centroid minus the center.
                            FamilySymbol symbol = symbols[matched];
                            // The canonical body is added at origin; each reused family preserves its child centroid.
                            XYZ position = bodies[matched].Body.Centroid + delta - center;
                            ElementId childId = null;
                            // Activating a type requires a regeneration before placement. SetPath
                            // runs inside this same transaction because it needs the family
                            // document to be modifiable.
                            Tx(parentDoc, report, "Place nested part", delegate
                            {
                                if (!symbol.IsActive) symbol.Activate();
                                parentDoc.Regenerate();
                                FamilyInstance child = parentDoc.FamilyCreate.NewFamilyInstance(position, symbol, StructuralType.NonStructural);
                                childId = child.Id;
                                parentDoc.Regenerate();
                                SetPath((FamilyInstance)parentDoc.GetElement(childId), part.Path, report);
                            });
                            // The path is read again after commit because the transaction's
                            // failure handling runs at commit and could have changed the instance.
                            RequirePath((FamilyInstance)parentDoc.GetElement(childId), part.Path, report, "after placement commit");
                            report.Messages.Add("Part " + part.Path + " -> shared family " + symbol.Family.Name +
                                (part.ImportType == null ? " | assembly category inherited; no independent source identity/data inferred."
                                : " | imported-body category and type information retained."));
                        }
                        progress("Loading and checking the nested sample.");
                        // requiresShared is false here because only the children must be shared,
                        // not the parent.
                        Family loaded = LoadNewFamily(
                            parentDoc, doc, parentName, source.Category.Id, false, report);
                        FamilyInstance target = null;
                        // In the project, the single loaded type is renamed after the source type
                        // and given its type data. The instance is placed at the center and given
                        // instance data. Each loaded child is then traced back to its source part
                        // by path, and imported-body type data is transferred to it.
                        Tx(doc, report, "Place nested sample and transfer information", delegate
                        {
                            FamilySymbol symbol = (FamilySymbol)doc.GetElement(loaded.GetFamilySymbolIds().Single());
                            symbol.Name = source.Symbol.Name;
                            typeData.Apply(source.Symbol, symbol, report);
                            symbol.Activate();
                            doc.Regenerate();
                            target = doc.Create.NewFamilyInstance(center, symbol, StructuralType.NonStructural);
                            instanceData.Apply(source, target, symbol);
                            doc.Regenerate();
                            foreach (FamilyInstance child in Children(doc, target))
                            {
                                report.Messages.Add(PathEvidence(child, "after parent project load"));
                                // SingleOrDefault throws if two source parts share a path; a
                                // missing or unknown path yields null and is rejected below.
                                NestedSourcePart matchingSource = parts.SingleOrDefault(p => p.Path == Path(child));
                                if (matchingSource == null)
                                    throw new InvalidOperationException("Unexpected child provenance after load.");
                                NestedImportData.Transfer(matchingSource.ImportType, child.Symbol, true, report);
                            }
                        });
                        // Verify proves the new instance, while restored and geometryOk prove the
                        // original came through unchanged.
                        bool proofOk = Verify(doc, source, target, original, parts, typeData, instanceData, report);
                        bool restored = before == Snapshot(source);
                        bool geometryOk;
                        using (Shape after = Inspector.Read(doc, source, report))
                            geometryOk = after.Audit.Issues.Count == 0 &&
                                GeometryMatch.Equivalent(original.Parts, after.Parts, Transform.Identity, null);
                        if (!proofOk || !restored || !geometryOk)
                            throw new InvalidOperationException("Nested sample proof failed. Original and earlier results retained; sample rolled back.");
                        // The review view is created only after the proof passes, so a failed
                        // proof never produces one.
                        View3D review = null;
                        Tx(doc, report, "Create nested sample review", delegate
                        {
                            NestedVolume.VerifyScheduleField(doc, target, report);
                            review = NestedSampleView.Create(doc, source, target, Children(doc, target), token);
                        });
                        // Retention requires confirmation, a passing proof, an unchanged original
                        // and an existing review view.
                        if (!NestedSamplePolicy.CanRetain(confirmed, proofOk, proofOk, proofOk, restored, review != null, false))
                            throw new InvalidOperationException("Nested sample retention gate failed.");
                        // Assimilate merges the group's transactions into one undo step. The
                        // group's status is then no longer Started, so the finally block does not
                        // roll it back.
                        if (group.Assimilate() != TransactionStatus.Committed) throw new InvalidOperationException("Nested sample retention did not commit.");
                        report.ReviewRetained = true; report.ReviewViewId = ReFamilyApi.Number(review.Id);
                        report.Outcome = "NESTED SAMPLE PASSED AND RETAINED; ORIGINALS AND FLAT REPLACEMENTS KEPT";
                        report.Messages.Add("New parent " + ReFamilyApi.Number(target.Id) + " | shared child instances " +
                            parts.Count + " | distinct child families " + bodies.Count + ". Child-only geometry is compared once against the source; parent volume is NOT added to child volumes. No physical weight/union-volume inference.");
                        report.Messages.Add("No batch-state update, deletion, source edit, RVT save or synchronization.");
                        return review.UniqueId;
                    }
                }
                catch (Exception ex)
                {
                    // The outcome is recorded before rethrowing; the rollback itself happens in
                    // the finally block.
                    report.Outcome = "NESTED SAMPLE NOT RETAINED";
                    report.Messages.Add(ex.ToString());
                    throw;
                }
                finally
                {
                    try
                    {
                        // A status that is still Started means the group was neither assimilated
                        // nor rolled back, which happens when an exception follows group.Start.
                        if (group.GetStatus() == TransactionStatus.Started)
                        {
                            if (group.RollBack() != TransactionStatus.RolledBack)
                                throw new InvalidOperationException("CRITICAL: Nested sample rollback could not be confirmed.");
                            report.Rollback = "PASS";
                        }
                    }
                    finally
                    {
                        // The nested finally blocks close the parent document and dispose the
                        // parts even if confirming the rollback throws.
                        try { if (parentDoc != null) parentDoc.Close(false); }
                        finally
                        {
                            foreach (NestedSourcePart part in parts) part.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one child family document from the template. The child takes its category from
        /// the imported type or the source, has the Shared flag enabled and holds the key text and
        /// an instance path parameter. The body is recreated as a free-form element moved so its
        /// centroid sits at the child origin. The child is loaded into the parent with Shared
        /// required, its single type is returned, and the child document is always closed unsaved.
        /// </summary>
        internal static FamilySymbol CreateChild(
            Document parent, FamilyInstance source, NestedSourcePart part,
            string template, string token, int index, AuditReport report)
        {
            Document child = source.Document.Application.NewFamilyDocument(template);
            if (child == null) throw new InvalidOperationException("Child family template unavailable.");
            try
            {
                // index is 1-based, taken from symbols.Count + 1 in Create, so names run _1, _2
                // and so on for each distinct family.
                string name = "ZENTANOR_Nested_Part_" + token + "_" + index;
                Tx(child, report, "Build shared child", delegate
                {
                    SetCategory(child, part.ImportType == null ? source.Category.Id : part.ImportType.Category.Id);
                    Parameter shared = child.OwnerFamily.get_Parameter(BuiltInParameter.FAMILY_SHARED);
                    // A true result from Set is not enough; the value is also read back as 1.
                    if (shared == null || shared.IsReadOnly || !shared.Set(1) || shared.AsInteger() != 1)
                        throw new InvalidOperationException("Child Shared flag could not be enabled.");
                    if (child.FamilyManager.CurrentType == null) child.FamilyManager.NewType("Part");
                    NestedImportData.AddText(child, "ZENTANOR_Nested_Definition_Key", name);
                    // Path is an instance parameter: 1:1 children can share one type.
                    FamilyParameter association = child.FamilyManager.AddParameter(
                        "ZENTANOR_Nested_Source_Path", ReFamilyApi.IdentityGroup, ReFamilyApi.TextSpec, true);
                    // This value is only the family's own setting; SetPath writes each placed
                    // instance's path in the parent.
                    child.FamilyManager.Set(association, part.Path);
                    NestedImportData.Prepare(child, part.ImportType);
                    // Each child has its own local origin at its body centroid.
                    using (Transform move = Transform.CreateTranslation(-part.Body.Centroid))
                    using (Solid local = SolidUtils.CreateTransformed(part.Body.Solid, move))
                        FreeFormElement.Create(child, local);
                });
                // Loading requires a Shared result and the child's own category, and its name
                // comes from the key set above.
                Family loaded = LoadNewFamily(
                    child, parent, name, child.OwnerFamily.FamilyCategory.Id, true, report);
                return (FamilySymbol)parent.GetElement(loaded.GetFamilySymbolIds().Single());
            }
            finally { child.Close(false); }
        }

        /// <summary>
        /// Checks every nested child of the new parent and then the parent as a whole, throwing on
        /// any mismatch and returning only the instance-data result. Child shapes are read from the
        /// project and disposed in the finally block.
        /// </summary>
        private static bool Verify(
            Document doc, FamilyInstance source, FamilyInstance target, Shape original,
            List<NestedSourcePart> parts, TypeDataTransfer typeData, InstanceDataTransfer instanceData, AuditReport report)
        {
            List<FamilyInstance> children = Children(doc, target);
            // The paths of the source parts and the paths of the children must map one-to-one.
            if (!NestedSamplePolicy.CompleteMapping(parts.Select(p => p.Path), children.Select(Path)))
                throw new InvalidOperationException("Shared child count or one-to-one path mapping differs.");
            List<Shape> childShapes = new List<Shape>();
            try
            {
                foreach (FamilyInstance child in children)
                {
                    // Each child must be a direct, shared leaf of the new parent.
                    if (child.SuperComponent == null || child.SuperComponent.Id != target.Id ||
                        !Shared(child.Symbol.Family) || child.GetSubComponentIds().Count != 0)
                        throw new InvalidOperationException("Child is not a direct shared leaf of the new parent.");
                    NestedSourcePart sourcePart = parts.Single(p => p.Path == Path(child));
                    ElementId expectedCategory = sourcePart.ImportType == null
                        ? source.Category.Id
                        : sourcePart.ImportType.Category.Id;
                    if (child.Category.Id != expectedCategory)
                        throw new InvalidOperationException("Nested child category mismatch.");
                    Shape childShape = Inspector.Read(doc, child, report); childShapes.Add(childShape);
                    // Children are neither in-place nor top-level, so the reader's two matching
                    // issues are expected and ignored; any other issue fails.
                    if (childShape.Audit.Issues.Any(x => x != "Not an in-place family." && x != "Hosted or nested source: trial unsupported."))
                        throw new InvalidOperationException("Unsupported child geometry: " + sourcePart.Path);
                    MatchDiagnostics part = new MatchDiagnostics { Name = "Nested child world-space proof " + sourcePart.Path };
                    report.MatchChecks.Add(part);
                    // Each child is compared in world space with the identity transform, so a
                    // wrong position fails as surely as a wrong shape.
                    if (!GeometryMatch.Equivalent(new[] { sourcePart.Body }, childShape.Parts, Transform.Identity, part))
                        throw new InvalidOperationException("Nested child shape/position/volume mismatch: " + sourcePart.Path);
                    NestedImportData.Transfer(sourcePart.ImportType, child.Symbol, false, report);
                    report.Messages.Add("Shared child PASS | source path " + sourcePart.Path + " -> child " + ReFamilyApi.Number(child.Id) + " | parent " + ReFamilyApi.Number(target.Id));
                }
                // The children's bodies together must then match the original's parts as a
                // multiset, which catches a missing or duplicated body.
                if (!GeometryMatch.Equivalent(original.Parts, childShapes.SelectMany(s => s.Parts).ToList(), Transform.Identity, null))
                    throw new InvalidOperationException("Child-only assembly geometry/volume multiset differs from original.");
                typeData.Verify(source.Symbol, target.Symbol, report);
                // The volume proof compares the original's volume sum with the children's sum; the
                // parent's own geometry is not added.
                NestedVolume.Proof volume = NestedVolume.Validate(
                    source, target, original.Parts.Sum(p => p.Volume), childShapes.SelectMany(s => s.Parts).Sum(p => p.Volume), report);
                bool instanceDataOk = instanceData.VerifyNested(source, target, target.Symbol, report, volume);
                ParameterInventory.Capture(target, report);
                // The parent must keep the source's category and workset and must not be in a
                // design option.
                if (source.Category.Id != target.Category.Id || source.WorksetId != target.WorksetId || target.DesignOption != null)
                    throw new InvalidOperationException("Parent category/workset/design option mismatch.");
                return instanceDataOk;
            }
            finally { foreach (Shape childShape in childShapes) childShape.Dispose(); }
        }

        /// <summary>
        /// Resolves the direct subcomponents. A subcomponent that is not a FamilyInstance throws
        /// instead of being skipped, so counts stay comparable.
        /// </summary>
        internal static List<FamilyInstance> Children(Document doc, FamilyInstance parent)
        {
            List<FamilyInstance> children = parent.GetSubComponentIds().Select(id => doc.GetElement(id) as FamilyInstance).ToList();
            if (children.Any(x => x == null)) throw new InvalidOperationException("Unexpected non-family subcomponent.");
            return children;
        }

        internal static bool Shared(Family family)
        {
            return SharedState(family) == true;
        }

        /// <summary>
        /// Returns null when the Shared flag is missing, has no value or is not an integer; Shared
        /// treats null as false.
        /// </summary>
        private static bool? SharedState(Family family)
        {
            Parameter p = family.get_Parameter(BuiltInParameter.FAMILY_SHARED);
            if (p == null || !p.HasValue || p.StorageType != StorageType.Integer) return null;
            return p.AsInteger() == 1;
        }

        /// <summary>
        /// Loads a definition document into the destination and proves the loaded family is new
        /// there. Family UniqueIds collected before the load reveal an existing family being
        /// reused. The policy then judges the key on the single type, the category and the Shared
        /// state, and any in-place result is refused. Only then is the family renamed in its own
        /// transaction, after which its name and Shared state are checked again.
        /// </summary>
        internal static Family LoadNewFamily(
            Document definition, Document destination, string expectedName,
            ElementId category, bool requiresShared, AuditReport report)
        {
            HashSet<string> before = new HashSet<string>(new FilteredElementCollector(destination)
                .OfClass(typeof(Family)).Cast<Family>().Select(f => f.UniqueId));
            report.Messages.Add("Family load start | expected name=" + expectedName + " | definition title=" +
                definition.Title + " | definition owner name=" + definition.OwnerFamily.Name +
                " | source Shared=" + SharedState(definition.OwnerFamily));
            Family loaded = definition.LoadFamily(destination);
            if (loaded == null) throw new InvalidOperationException("Family load returned no family: " + expectedName);
            bool preExisting = before.Contains(loaded.UniqueId);
            bool? loadedShared = SharedState(loaded);
            ISet<ElementId> symbolIds = loaded.GetFamilySymbolIds();
            string loadedKey = null;
            // The key is read only when there is exactly one type; otherwise it stays null and is
            // reported as missing or ambiguous.
            if (symbolIds.Count == 1)
            {
                IList<Parameter> keys = destination.GetElement(symbolIds.Single()).GetParameters("ZENTANOR_Nested_Definition_Key");
                if (keys.Count == 1 && keys[0].StorageType == StorageType.String)
                    loadedKey = keys[0].AsString();
            }
            bool categoryMatches = loaded.FamilyCategory != null && loaded.FamilyCategory.Id == category;
            string evidence = "expected=" + expectedName + " | actual=" + loaded.Name + " | id=" + ReFamilyApi.Number(loaded.Id) +
                " | pre-existing=" + preExisting + " | key=" + (loadedKey ?? "<missing/ambiguous>") +
                " | types=" + symbolIds.Count + " | category match=" + categoryMatches +
                " | requires Shared=" + requiresShared + " | loaded Shared=" + (loadedShared.HasValue ? loadedShared.Value.ToString() : "<unavailable>") +
                " | in-place=" + loaded.IsInPlace;
            report.Messages.Add("Family load evidence | " + evidence);
            if (!NestedSamplePolicy.CanNameLoaded(true, preExisting, expectedName, loadedKey,
                    categoryMatches, requiresShared, loadedShared) || loaded.IsInPlace)
                throw new InvalidOperationException("Loaded family ownership/category/Shared check failed: " + evidence);
            Tx(destination, report, "Name newly loaded nested family", delegate
            {
                // The pre-existing check is repeated inside the transaction, so a family that was
                // already present is never renamed.
                if (before.Contains(loaded.UniqueId)) throw new InvalidOperationException("Pre-existing family cannot be renamed by this sample.");
                loaded.Name = expectedName;
            });
            if (loaded.Name != expectedName || (requiresShared && !Shared(loaded)))
                throw new InvalidOperationException("New family post-name verification failed: " + expectedName);
            report.Messages.Add("New family identity verified | " + expectedName + " | " + loaded.UniqueId);
            return loaded;
        }

        /// <summary>
        /// Returns null when the path parameter is missing, duplicated or not text, and callers
        /// treat null as having no path.
        /// </summary>
        private static string Path(FamilyInstance instance)
        {
            IList<Parameter> parameters = instance.GetParameters("ZENTANOR_Nested_Source_Path");
            if (parameters.Count != 1 || parameters[0].StorageType != StorageType.String) return null;
            return parameters[0].AsString();
        }

        /// <summary>
        /// Writes the source path onto a placed child inside the open parent-family transaction. A
        /// direct Set is tried first. If the value still differs, the child's parameter is
        /// associated with a new parent family parameter that holds the path, and the association
        /// is verified. The method ends by reading the path back through RequirePath.
        /// </summary>
        private static void SetPath(FamilyInstance instance, string path, AuditReport report)
        {
            Document doc = instance.Document;
            if (!doc.IsFamilyDocument || !doc.IsModifiable || string.IsNullOrEmpty(path))
                throw new InvalidOperationException("Source-path assignment requires the new parent family transaction.");
            report.Messages.Add(PathEvidence(instance, "before assignment") + " | expected=" + path);
            IList<Parameter> parameters = instance.GetParameters("ZENTANOR_Nested_Source_Path");
            if (parameters.Count != 1 || parameters[0].StorageType != StorageType.String)
                throw new InvalidOperationException("Child source-path field missing, ambiguous or not text. " + PathEvidence(instance, "field check"));
            if (Path(instance) != path && !parameters[0].IsReadOnly)
            {
                bool set = parameters[0].Set(path);
                report.Messages.Add("Child source-path Set returned " + set + " | child=" + ReFamilyApi.Number(instance.Id));
                doc.Regenerate();
                // The instance is fetched again after regeneration so that later reads see the
                // current element.
                instance = (FamilyInstance)doc.GetElement(instance.Id);
            }
            if (Path(instance) != path)
            {
                parameters = instance.GetParameters("ZENTANOR_Nested_Source_Path");
                if (parameters.Count != 1 || parameters[0].StorageType != StorageType.String)
                    throw new InvalidOperationException("Child source-path definition changed during assignment.");
                Parameter parameter = parameters[0]; FamilyManager manager = doc.FamilyManager;
                // A parameter that is already associated or cannot be associated leaves no way to
                // control the path, so the method throws.
                if (manager.GetAssociatedFamilyParameter(parameter) != null || !manager.CanElementParameterBeAssociated(parameter))
                    throw new InvalidOperationException("Child source path cannot be assigned or associated. " + PathEvidence(instance, "association check"));
                // The control parameter is a type parameter (the last argument is false) named
                // with the child's id, so each child gets its own control.
                FamilyParameter association = manager.AddParameter(
                    "ZENTANOR_Nested_Path_Control_" + ReFamilyApi.Number(instance.Id), ReFamilyApi.IdentityGroup,
                    ReFamilyApi.TextSpec, false);
                manager.Set(association, path);
                manager.AssociateElementParameterToFamilyParameter(parameter, association);
                doc.Regenerate();
                instance = (FamilyInstance)doc.GetElement(instance.Id);
                IList<Parameter> associated = instance.GetParameters("ZENTANOR_Nested_Source_Path");
                FamilyParameter controller = associated.Count == 1 ? manager.GetAssociatedFamilyParameter(associated[0]) : null;
                if (controller == null || controller.Id != association.Id)
                    throw new InvalidOperationException("Child source-path association identity could not be verified.");
                report.Messages.Add("Child source-path association verified | child=" + ReFamilyApi.Number(instance.Id) + " | control=" + ReFamilyApi.Number(association.Id));
            }
            RequirePath(instance, path, report, "after assignment and regeneration");
        }

        /// <summary>
        /// Logs the current evidence and then lets the policy decide from the field count, the text
        /// check, the expected path and the value read.
        /// </summary>
        private static void RequirePath(FamilyInstance instance, string expected, AuditReport report, string stage)
        {
            IList<Parameter> parameters = instance.GetParameters("ZENTANOR_Nested_Source_Path");
            bool textField = parameters.Count == 1 && parameters[0].StorageType == StorageType.String;
            string evidence = PathEvidence(instance, stage) + " | expected=" + expected;
            report.Messages.Add(evidence);
            if (!NestedSamplePolicy.PathMatches(parameters.Count, textField, expected, Path(instance)))
                throw new InvalidOperationException("Child source-path read-back failed. " + evidence);
        }

        /// <summary>
        /// Builds a diagnostic string for every parameter with the path name; only text parameters
        /// have their value read.
        /// </summary>
        private static string PathEvidence(FamilyInstance instance, string stage)
        {
            IList<Parameter> parameters = instance.GetParameters("ZENTANOR_Nested_Source_Path");
            string evidence = "Child source-path evidence [" + stage + "] | child=" + ReFamilyApi.Number(instance.Id) +
                " | fields=" + parameters.Count;
            foreach (Parameter parameter in parameters)
                evidence += " | id=" + ReFamilyApi.Number(parameter.Id) + " | storage=" + parameter.StorageType +
                    " | read-only=" + parameter.IsReadOnly + " | has-value=" + parameter.HasValue + " | value=" +
                    (parameter.StorageType == StorageType.String ? (parameter.AsString() ?? "<null>") : "<not text>");
            return evidence;
        }

        /// <summary>
        /// The category is read back because the assignment alone does not prove it took effect.
        /// </summary>
        internal static void SetCategory(Document family, ElementId category)
        {
            family.OwnerFamily.FamilyCategory = Category.GetCategory(family, category);
            if (family.OwnerFamily.FamilyCategory.Id != category)
                throw new InvalidOperationException("Family category assignment failed.");
        }

        /// <summary>
        /// Any family whose name starts with the parent prefix blocks creation; the ordinal
        /// comparison is case-sensitive.
        /// </summary>
        private static void RejectExisting(Document doc)
        {
            if (new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .Any(f => f.Name.StartsWith("ZENTANOR_Nested_Sample_", StringComparison.Ordinal)))
                throw new InvalidOperationException("A retained nested sample already exists. No duplicate created; inspect that sample first.");
        }

        /// <summary>
        /// Reads the instance and type parameter records and serializes them to JSON for a plain
        /// string comparison. Issues beginning with "Display value:" are tolerated, and any other
        /// issue throws. The 16777216 limit allows JSON of up to 16 MiB.
        /// </summary>
        internal static string Snapshot(FamilyInstance source)
        {
            ElementDataRecord[] records = new[] {
                ParameterInventory.ReadElement(source, "Nested original instance"),
                ParameterInventory.ReadElement(source.Symbol, "Nested original type") };
            if (records.Any(r => r.Issues.Count != 0 || r.Parameters.Any(p => p.Issues.Any(i => !i.StartsWith("Display value:", StringComparison.Ordinal)))))
                throw new InvalidOperationException("Original information snapshot is incomplete.");
            return new ReFamilyJson { MaxJsonLength = 16777216 }.Serialize(records);
        }

        /// <summary>
        /// Starts a transaction, attaches BatchFailures so failures are recorded in the report
        /// under the title, runs the action and commits through BatchEngine. If the action throws,
        /// the commit is skipped, and disposing the started transaction rolls it back.
        /// </summary>
        internal static void Tx(Document doc, AuditReport report, string title, Action action)
        {
            using (Transaction tx = new Transaction(doc, title))
            {
                if (tx.Start() != TransactionStatus.Started) throw new InvalidOperationException("Transaction could not start: " + title);
                BatchFailures failures = new BatchFailures(report, title);
                failures.Attach(tx);
                action();
                BatchEngine.Commit(tx, failures);
            }
        }
    }
}
