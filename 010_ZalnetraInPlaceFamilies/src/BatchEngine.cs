/*
 * Converts in-place family instances in a Revit project into loadable-family replacements through
 * separate stages. Inspect reads every in-place instance, groups instances with matching geometry
 * and builds a BatchRun without touching the model. Create builds or reuses one family per group
 * and places replacements, one transaction group per group. Review re-verifies each
 * original/replacement pair, and DeletePassed removes originals only after explicit confirmation
 * and a fresh per-item check. Each stage clones the run, changes the clone and saves it with
 * BatchStore inside the same transaction as the model change, so a rolled-back step leaves the
 * stored state consistent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Zalnetra.InPlaceFamilies
{
    internal static class BatchEngine
    {
        /// <summary>
        /// IsOwned recognises replacements by this ordinal name prefix. Create builds new family
        /// names as prefix + "Batch_" + first 8 characters of run.Id + "_" + group number.
        /// </summary>
        internal const string FamilyPrefix = "ZENTANOR_InPlace_";

        /// <summary>
        /// Runs no transaction. Items are visited in ascending element number order, and an item
        /// that fails any check is recorded as "Skipped" with the exception message instead of
        /// ending the run.
        /// </summary>
        public static BatchRun Inspect(Document doc, AuditReport report, Action<string> progress)
        {
            var all = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
            var inPlace = all.Where(x => x.Symbol.Family.IsInPlace).OrderBy(x => ReFamilyApi.Number(x.Id)).ToList();
            // Maps an original's UniqueId to the owned replacements whose provenance parameter
            // names it, so a repeated inspection finds replacements made by an earlier run.
            // Instances without a single string provenance value are left out.
            Dictionary<string, List<FamilyInstance>> existing = all.Where(IsOwned)
                .Select(x => new { Target = x, Source = Provenance(x) }).Where(x => !string.IsNullOrEmpty(x.Source))
                .GroupBy(x => x.Source).ToDictionary(g => g.Key, g => g.Select(x => x.Target).ToList());
            var run = new BatchRun();
            // Holds the first shape of each geometry group, and a group number is its index + 1.
            // Shapes here are owned by this list and disposed in the outer finally.
            var representatives = new List<Shape>();
            var clock = Stopwatch.StartNew();
            try
            {
                foreach (var source in inPlace)
                {
                    var item = new BatchItem { Source = source.UniqueId, SourceId = ReFamilyApi.Number(source.Id), SourceType = source.Symbol.UniqueId };
                    run.Items.Add(item);
                    progress("Inspecting " + run.Items.Count + " / " + inPlace.Count);
                    Shape shape = null;
                    try
                    {
                        // run.Items.Count already includes the current item, so with 250 in-place
                        // instances items 201 to 250 are still listed but marked Skipped. The
                        // elapsed-time limit works the same way for every item after 120 seconds.
                        if (run.Items.Count > 200 || clock.Elapsed.TotalSeconds > 120)
                            throw new InvalidOperationException("Inspection limit reached; this original was not inspected or changed.");
                        RequireSource(source);
                        ParameterInventory.Capture(source, report);
                        Profile(source, report);
                        List<FamilyInstance> extras;
                        // Exactly one earlier replacement is reused and the item becomes
                        // "Existing". Two or more skip the item so that no further duplicate is
                        // created.
                        if (existing.TryGetValue(source.UniqueId, out extras))
                        {
                            if (extras.Count != 1) throw new InvalidOperationException("Multiple existing replacements; resolve before retrying. No duplicate created.");
                            item.Target = extras[0].UniqueId; item.TargetType = extras[0].Symbol.UniqueId; item.Reused = true;
                        }
                        shape = Inspector.Read(doc, source, report);
                        RequireShape(shape, true);
                        foreach (var r in representatives)
                        {
                            // A cheap pre-filter runs before the costly match: category, part
                            // count and volume (per MatchPolicy.Near with the given tolerances)
                            // must agree.
                            if (r.Audit.CategoryId != shape.Audit.CategoryId || r.Parts.Count != shape.Parts.Count || !MatchPolicy.Near(r.Audit.Volume, shape.Audit.Volume, 0, 1e-9)) continue;
                            // GeometryMatch.Find signals a mismatch by throwing
                            // InvalidOperationException. The first representative it accepts fixes
                            // the group, and the loop stops there.
                            try { GeometryMatch.Find(r, shape, report); item.Group = representatives.IndexOf(r) + 1; break; }
                            catch (InvalidOperationException mismatch)
                            {
                                report.Messages.Add("Grouping not proven: " + ReFamilyApi.Number(r.Source.Id) + " / " + ReFamilyApi.Number(source.Id) + ": " + mismatch.Message);
                                // An ordinary mismatch only means the shapes differ, so the next
                                // representative is tried. Messages about budget, self-control or
                                // an unavailable frame mean the comparison itself could not
                                // finish, so the item is skipped.
                                if (mismatch.Message.Contains("budget") || mismatch.Message.Contains("self-control") || mismatch.Message.Contains("frame unavailable"))
                                    throw new InvalidOperationException("Grouping incomplete; original retained. " + mismatch.Message);
                            }
                        }
                        // When no representative matched, the shape must first compare equal to
                        // itself. It then starts a new group, and it is set to null so the finally
                        // block does not dispose a shape the list now owns.
                        if (item.Group == 0)
                        {
                            var self = new MatchDiagnostics { Name = "Group self-control " + ReFamilyApi.Number(source.Id) };
                            report.MatchChecks.Add(self);
                            if (!GeometryMatch.Equivalent(shape.Parts, shape.Parts, Transform.Identity, self)) throw new InvalidOperationException("Geometry self-control failed.");
                            representatives.Add(shape); shape = null; item.Group = representatives.Count;
                        }
                        item.Status = item.Reused ? "Existing" : "Ready";
                    }
                    catch (Exception ex) { item.Status = "Skipped"; item.Detail = ex.Message; }
                    finally { if (shape != null) shape.Dispose(); }
                }
            }
            finally { foreach (var r in representatives) r.Dispose(); }
            // Inspect only reads the model, whatever the item statuses are.
            report.Outcome = "BATCH INSPECTED; NO MODEL CHANGES";
            report.Messages.Add(Summary(run));
            return run;
        }

        /// <summary>
        /// Accepts "Creating" as well as "Inspected", so an interrupted creation, or RetryMissing,
        /// can run again. The stage is persisted before any group starts.
        /// </summary>
        public static BatchRun Create(Document doc, BatchRun run, string template, AuditReport report, Action<string> progress)
        {
            RequireWritable(doc);
            if (run.Stage != "Inspected" && run.Stage != "Creating") throw new InvalidOperationException("Inspect before creation.");
            run = BatchStore.Clone(run); run.Stage = "Creating"; Persist(doc, run);
            // Only groups that still have a Ready or Existing item are processed, in ascending
            // group number.
            var groups = run.Items.Where(i => i.Group > 0 && (i.Status == "Ready" || i.Status == "Existing")).Select(i => i.Group).Distinct().OrderBy(x => x).ToArray();
            int n = 0;
            foreach (var groupId in groups)
            {
                progress("Creating group " + (++n) + " / " + groups.Length);
                // CreateGroup changes only this clone, and the run adopts it only on success. On
                // failure the group's transaction group has been rolled back, so the group's items
                // are marked Failed on the unchanged run and that state is persisted separately.
                var scratch = BatchStore.Clone(run);
                try { CreateGroup(doc, scratch, groupId, template, report); run = scratch; }
                catch (Exception ex)
                {
                    // A CRITICAL message means a rollback was not confirmed, so the model state is
                    // unknown and the whole batch stops.
                    if (ex.Message.StartsWith("CRITICAL:", StringComparison.Ordinal)) throw;
                    report.Messages.Add("Group " + groupId + " creation failed: " + ex);
                    foreach (var item in run.Items.Where(i => i.Group == groupId && (i.Status == "Ready" || i.Status == "Existing")))
                    { item.Status = "Failed"; item.Detail = "Creation rolled back: " + ex.Message; }
                    Persist(doc, run);
                }
            }
            // The stage becomes "Created" even when some groups failed. Those items carry "Failed"
            // with their reason.
            run.Stage = "Created"; Persist(doc, run);
            report.Outcome = "BATCH CREATED; REVIEW REQUIRED; ALL ORIGINALS KEPT";
            report.Messages.Add(Summary(run));
            return run;
        }

        /// <summary>
        /// Also picks up group members that already have a recorded Target whatever their status,
        /// so their replacements keep their mapping.
        /// </summary>
        private static void CreateGroup(Document doc, BatchRun run, int groupId, string template, AuditReport report)
        {
            var items = run.Items.Where(i => i.Group == groupId && (i.Status == "Ready" || i.Status == "Existing" || !string.IsNullOrEmpty(i.Target))).ToList();
            if (items.Count == 0) return;
            // Owned replacements are collected again at creation time, because the model may have
            // changed since inspection.
            var existing = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(IsOwned).ToList();
            foreach (var item in items)
            {
                // Replacements are reconciled by provenance. More than one aborts the group, a
                // mismatch with the recorded Target aborts it, and an unrecorded single match is
                // adopted as Reused.
                var found = existing.Where(t => Provenance(t) == item.Source).ToList();
                if (found.Count > 1) throw new InvalidOperationException("Multiple replacements now exist for " + item.SourceId);
                if (found.Count == 1)
                {
                    if (!string.IsNullOrEmpty(item.Target) && item.Target != found[0].UniqueId) throw new InvalidOperationException("Recorded replacement identity changed.");
                    if (string.IsNullOrEmpty(item.Target)) { item.Target = found[0].UniqueId; item.TargetType = found[0].Symbol.UniqueId; item.Reused = true; }
                }
            }
            // GetSource re-checks each original's existence, numeric id and type against what
            // inspection recorded.
            var sources = items.Select(i => GetSource(doc, i)).ToArray();
            var shapes = new List<Shape>(); var transforms = new List<Transform>();
            var typeData = new TypeDataTransfer(); var instanceData = new InstanceDataTransfer();
            Document familyDoc = null;
            // Every change for this group, including the family load and the saved run, is either
            // assimilated into one undo step or rolled back in the finally block.
            using (var group = new TransactionGroup(doc, "InPlace Families - create group " + groupId))
            {
                if (group.Start() != TransactionStatus.Started) throw new InvalidOperationException("Cannot start group.");
                try
                {
                    // shapes[0] is the reference. transforms[i] is the transform
                    // GeometryMatch.Find returns between it and member i, which throws if the
                    // member no longer matches, and member 0 uses identity.
                    for (int i = 0; i < sources.Length; i++)
                    {
                        var shape = Inspector.Read(doc, sources[i], report); shapes.Add(shape); RequireShape(shape, true);
                        if (shape.Audit.CategoryId != shapes[0].Audit.CategoryId) throw new InvalidOperationException("Category changed after inspection.");
                        transforms.Add(i == 0 ? Transform.Identity : GeometryMatch.Find(shapes[0], shape, report));
                    }
                    var existingItems = items.Where(i => !string.IsNullOrEmpty(i.Target)).ToList();
                    // A new family is built only when no member of the group has a replacement
                    // yet. Otherwise the existing family is reused so that no second family
                    // appears for the same geometry.
                    bool createdFamily = existingItems.Count == 0;
                    Family family; Transform translation;
                    if (createdFamily)
                    {
                        familyDoc = doc.Application.NewFamilyDocument(template);
                        if (familyDoc == null) throw new InvalidOperationException("Family template could not be opened.");
                        // The solids are shifted by -origin so the family's origin sits at the
                        // first shape's center. translation moves it back to project coordinates
                        // when placing.
                        var origin = shapes[0].Center(); translation = Transform.CreateTranslation(origin);
                        using (var tx = new Transaction(familyDoc, "Create grouped family"))
                        {
                            var failures = new BatchFailures(report, "group " + groupId + " family creation");
                            tx.Start(); failures.Attach(tx);
                            familyDoc.OwnerFamily.FamilyCategory = Category.GetCategory(familyDoc, sources[0].Category.Id);
                            if (familyDoc.OwnerFamily.FamilyCategory.Id != sources[0].Category.Id) throw new InvalidOperationException("Family category changed.");
                            // A current family type must exist before type data can be prepared.
                            if (familyDoc.FamilyManager.CurrentType == null) familyDoc.FamilyManager.NewType("Source");
                            typeData.Prepare(familyDoc, sources.Select(s => s.Symbol).ToArray(), report);
                            instanceData.Prepare(familyDoc, sources);
                            foreach (var part in shapes[0].Parts)
                            using (var moved = SolidUtils.CreateTransformed(part.Solid, Transform.CreateTranslation(-origin))) FreeFormElement.Create(familyDoc, moved);
                            Commit(tx, failures);
                        }
                        // The loaded family must be loadable, not in-place, and keep the original
                        // category.
                        family = familyDoc.LoadFamily(doc);
                        if (family == null || family.IsInPlace || family.FamilyCategory.Id != sources[0].Category.Id) throw new InvalidOperationException("Loaded family/category mismatch.");
                    }
                    else
                    {
                        foreach (var item in existingItems) VerifyPair(doc, item, report);
                        // Every existing replacement must use the same family, because one group
                        // maps to one family.
                        var first = GetTarget(doc, existingItems[0]); family = first.Symbol.Family;
                        if (existingItems.Any(i => GetTarget(doc, i).Symbol.Family.Id != family.Id)) throw new InvalidOperationException("This geometry group already uses several families. No duplicates created.");
                        // Takes the recorded replacement's world transform and removes that
                        // member's group transform, so transforms[i] * translation places any
                        // member. If the existing item is index 0, transforms[0] is identity and
                        // translation is simply first.GetTransform().
                        int i0 = items.IndexOf(existingItems[0]); translation = transforms[i0].Inverse.Multiply(first.GetTransform());
                        typeData.BindExisting(sources.Select(s => s.Symbol).ToArray()); instanceData.BindExisting(sources);
                    }
                    using (var tx = new Transaction(doc, "Place grouped instances and record mappings"))
                    {
                        var failures = new BatchFailures(report, "group " + groupId + " instance placement"); tx.Start(); failures.Attach(tx);
                        // Only a newly created family is renamed. A reused family keeps its name.
                        if (createdFamily) family.Name = FamilyPrefix + "Batch_" + run.Id.Substring(0, 8) + "_" + groupId;
                        // Type names compare case-insensitively, so new names never collide with
                        // existing types even in case alone.
                        var newTypeNames = new HashSet<string>(family.GetFamilySymbolIds().Select(id => ((FamilySymbol)doc.GetElement(id)).Name), StringComparer.OrdinalIgnoreCase);
                        // The new family's first loaded type is renamed for the first needed type
                        // instead of being duplicated, so no unused default type remains.
                        var typeCreatedInThisTransaction = createdFamily;
                        var byProfile = new Dictionary<string, FamilySymbol>(StringComparer.Ordinal);
                        // Keys are the JSON type profiles. Originals whose type values match share
                        // one replacement type, and profiles of existing replacements are seeded
                        // first so that they are reused.
                        foreach (var item in existingItems) { var s = GetSource(doc, item); byProfile[Profile(s, report)] = GetTarget(doc, item).Symbol; }
                        var firstSymbol = (FamilySymbol)doc.GetElement(family.GetFamilySymbolIds().First());
                        for (int i = 0; i < items.Count; i++)
                        {
                            // Members that already have a replacement are not placed again. Only
                            // their status moves on.
                            var item = items[i]; if (!string.IsNullOrEmpty(item.Target)) { if (item.Status == "Ready" || item.Status == "Existing") item.Status = "Created"; continue; }
                            var source = sources[i]; string profile = Profile(source, report); FamilySymbol symbol;
                            if (!byProfile.TryGetValue(profile, out symbol))
                            {
                                // Name example: if "Panel" is taken the loop tries "Panel_2", then
                                // "Panel_3", because n starts at 1 and is pre-incremented.
                                string name = source.Symbol.Name; int n = 1; while (newTypeNames.Contains(name)) name = source.Symbol.Name + "_" + (++n);
                                if (typeCreatedInThisTransaction) { symbol = firstSymbol; symbol.Name = name; typeCreatedInThisTransaction = false; }
                                else symbol = (FamilySymbol)firstSymbol.Duplicate(name);
                                newTypeNames.Add(name);
                                typeData.Apply(source.Symbol, symbol, report); byProfile.Add(profile, symbol); run.TypesCreated++;
                            }
                            else typeData.Verify(source.Symbol, symbol, report);
                            // An inactive type is activated before NewFamilyInstance uses it.
                            if (!symbol.IsActive) symbol.Activate();
                            // The instance is created at the placement origin, and Trial.Rotate is
                            // then given the full placement to set its orientation.
                            doc.Regenerate(); Transform placement = transforms[i].Multiply(translation);
                            var created = doc.Create.NewFamilyInstance(placement.Origin, symbol, StructuralType.NonStructural);
                            Trial.Rotate(doc, created.Id, placement.Origin, placement);
                            // Regeneration between applying and verifying makes the checks read
                            // updated values. Workset and the presence of a design option must
                            // match the original.
                            instanceData.Apply(source, created, symbol); doc.Regenerate();
                            if (!instanceData.Verify(source, created, symbol, report)) throw new InvalidOperationException("Instance information transfer failed for " + item.SourceId);
                            typeData.Verify(source.Symbol, created.Symbol, report);
                            if (source.WorksetId != created.WorksetId || ((source.DesignOption == null) != (created.DesignOption == null))) throw new InvalidOperationException("Workset/design option was not preserved.");
                            item.Target = created.UniqueId; item.TargetType = created.Symbol.UniqueId; item.Status = "Created";
                            item.Detail = "Information transferred; final geometry review pending.";
                        }
                        // A reused family is counted once per run by UniqueId, however many groups
                        // use it.
                        if (createdFamily) run.FamiliesCreated++; else if (!run.ReusedFamilies.Contains(family.UniqueId)) run.ReusedFamilies.Add(family.UniqueId);
                        // The run is saved inside the same transaction, so the mappings commit or
                        // roll back together with the placed instances.
                        BatchStore.Save(doc, run); Commit(tx, failures);
                    }
                    if (group.Assimilate() != TransactionStatus.Committed) throw new InvalidOperationException("Group retention failed.");
                }
                finally
                {
                    // The group is still Started only if something threw before Assimilate. An
                    // unconfirmed rollback raises CRITICAL, which Create rethrows, and the family
                    // document is closed without saving in every case.
                    try { if (group.GetStatus() == TransactionStatus.Started && group.RollBack() != TransactionStatus.RolledBack) throw new InvalidOperationException("CRITICAL: group rollback not confirmed."); }
                    finally { foreach (var s in shapes) s.Dispose(); if (familyDoc != null && familyDoc.IsValidObject) { try { familyDoc.Close(false); } catch (Exception ex) { report.Messages.Add("Family document close issue: " + ex.Message); } } }
                }
            }
        }

        /// <summary>
        /// Member checks run outside a transaction. Only the review view update and the "Reviewed"
        /// stage are written, in one transaction.
        /// </summary>
        public static BatchRun Review(Document doc, BatchRun run, AuditReport report, Action<string> progress)
        {
            RequireWritable(doc);
            if (!BatchPolicy.CanReview(run.Stage)) throw new InvalidOperationException("Create before review.");
            run = BatchStore.Clone(run); int n = 0;
            foreach (var item in run.Items)
            {
                progress("Checking " + (++n) + " / " + run.Items.Count);
                if (item.Status == "Deleted") continue;
                // An item without a replacement cannot pass. An existing failure reason is kept
                // and only filled in when empty.
                if (string.IsNullOrEmpty(item.Target)) { item.Status = "Failed"; if (string.IsNullOrEmpty(item.Detail)) item.Detail = "Creation produced no replacement; original retained."; continue; }
                try { VerifyPair(doc, item, report); item.Status = "Passed"; item.Detail = "Shape, position, volume, category and information verified."; }
                catch (Exception ex) { item.Status = "Failed"; item.Detail = ex.Message; }
            }
            using (var tx = new Transaction(doc, "InPlace Families - review results"))
            {
                tx.Start(); Trial.GuardFailures(tx);
                BatchReviewView.Update(doc, run, "Both");
                run.Stage = "Reviewed"; BatchStore.Save(doc, run); Commit(tx);
            }
            report.Outcome = "BATCH REVIEW COMPLETE; ORIGINALS KEPT; NO FILE SAVE";
            report.Messages.Add(Summary(run));
            return run;
        }

        /// <summary>
        /// Throws on the first failed check. Geometry is compared in world coordinates with an
        /// identity transform, so the replacement must match the original's position as well as its
        /// shape and size.
        /// </summary>
        public static void VerifyPair(Document doc, BatchItem item, AuditReport report)
        {
            var source = GetSource(doc, item); var target = GetTarget(doc, item);
            if (target.Symbol.UniqueId != item.TargetType || source.Symbol.UniqueId != item.SourceType) throw new InvalidOperationException("Source or destination type changed; inspect again.");
            if (source.Category.Id != target.Category.Id || source.WorksetId != target.WorksetId || target.DesignOption != null) throw new InvalidOperationException("Category, workset or design option mismatch.");
            // Fresh transfer objects are bound to this one original so the checks do not depend on
            // the state left by creation.
            var typeData = new TypeDataTransfer(); typeData.BindExisting(new[] { source.Symbol });
            var instanceData = new InstanceDataTransfer(); instanceData.BindExisting(new[] { source });
            typeData.Verify(source.Symbol, target.Symbol, report);
            if (!instanceData.Verify(source, target, target.Symbol, report)) throw new InvalidOperationException("Instance information did not pass verification.");
            using (var one = Inspector.Read(doc, source, report))
            using (var two = Inspector.Read(doc, target, report))
            {
                // The replacement is not in-place, so RequireShape(two, false) ignores only that
                // issue.
                RequireShape(one, true); RequireShape(two, false);
                var diag = new MatchDiagnostics { Name = "Batch world geometry " + item.SourceId };
                report.MatchChecks.Add(diag);
                if (!GeometryMatch.Equivalent(one.Parts, two.Parts, Transform.Identity, diag)) throw new InvalidOperationException("World shape, size or position did not pass verification.");
            }
        }

        /// <summary>
        /// Each original is deleted in its own transaction after re-verification. One blocked or
        /// failed deletion leaves that original and does not stop the others.
        /// </summary>
        public static BatchRun DeletePassed(Document doc, BatchRun run, bool explicitlyConfirmed, AuditReport report, Action<string> progress)
        {
            RequireWritable(doc);
            if (!explicitlyConfirmed || !BatchPolicy.CanRequestDeletion(run.Stage, run.Items.Count(i => i.Status == "Passed")))
                throw new InvalidOperationException("Separate approval after review is required.");
            run = BatchStore.Clone(run);
            // Source ids are copied first because run is replaced inside the loop. Single requires
            // each original to appear once in the run.
            foreach (var sourceUid in run.Items.Where(i => i.Status == "Passed").Select(i => i.Source).ToList())
            {
                var item = run.Items.Single(i => i.Source == sourceUid);
                progress("Rechecking original " + item.SourceId + " before deletion");
                var scratch = BatchStore.Clone(run);
                // The status change is made on the scratch copy, so the run is updated only after
                // the deletion commits.
                var current = scratch.Items.Single(i => i.Source == item.Source);
                try
                {
                    using (var tx = new Transaction(doc, "InPlace Families - delete verified original " + item.SourceId))
                    {
                        tx.Start(); Trial.GuardFailures(tx);
                        try
                        {
                            // The pair is checked before the dependency probe and again after it,
                            // and source and target are fetched again before deleting.
                            VerifyPair(doc, item, report);
                            var source = GetSource(doc, item); var target = GetTarget(doc, item);
                            var impact = DeletionImpact.Probe(doc, source, report);
                            if (!BatchPolicy.CanDelete(explicitlyConfirmed, true, true, IsOwned(GetTarget(doc, item)), impact.Elements.Select(e => e.Id), item.SourceId))
                                throw new DeletionBlockedException("Verified replacement retained; deletion blocked by " + (impact.Elements.Count - 1) + " additional elements. See dependency details in the report.");
                            VerifyPair(doc, item, report);
                            source = GetSource(doc, item); target = GetTarget(doc, item);
                            // The replacement's information and shape are captured before
                            // deletion, so any side effect of the delete on the replacement can be
                            // detected.
                            string beforeTargetInfo = TargetInformation(target);
                            Shape beforeTargetShape = Inspector.Read(doc, target, report);
                            try
                            {
                            var deleted = doc.Delete(source.Id);
                            // doc.Delete returns every element it removed. The policy is checked
                            // again against that real set, and a mismatch throws inside the
                            // transaction, which the finally block rolls back.
                            if (!BatchPolicy.CanDelete(explicitlyConfirmed, true, true, IsOwned(target), deleted.Select(id => ReFamilyApi.Number(id)), item.SourceId))
                                throw new InvalidOperationException("Deletion affects dependent elements; original and dependencies retained.");
                            doc.Regenerate();
                            target = GetTarget(doc, item);
                            // After deletion the original must be gone, and the replacement must
                            // keep its type and unchanged information.
                            if (doc.GetElement(item.Source) != null || target.Symbol.UniqueId != item.TargetType || beforeTargetInfo != TargetInformation(target))
                                throw new InvalidOperationException("Deletion changed replacement identity or information.");
                            using (var afterShape = Inspector.Read(doc, target, report))
                            {
                                RequireShape(afterShape, false);
                                if (!GeometryMatch.Equivalent(beforeTargetShape.Parts, afterShape.Parts, Transform.Identity, null))
                                    throw new InvalidOperationException("Deletion changed replacement geometry.");
                            }
                            }
                            finally { if (beforeTargetShape != null) beforeTargetShape.Dispose(); }
                            current.Status = "Deleted"; current.Detail = "Verified original deleted; replacement retained.";
                            // The Deleted status is saved in the same transaction as the deletion.
                            BatchStore.Save(doc, scratch); Commit(tx);
                        }
                        finally { if (tx.GetStatus() == TransactionStatus.Started && tx.RollBack() != TransactionStatus.RolledBack) throw new InvalidOperationException("CRITICAL: deletion rollback not confirmed."); }
                    }
                    run = scratch;
                }
                catch (Exception ex)
                {
                    // Other failures are recorded on the last committed run and persisted in a
                    // separate transaction, after the deletion transaction has been rolled back.
                    if (ex.Message.StartsWith("CRITICAL:", StringComparison.Ordinal)) throw;
                    item.Status = ex is DeletionBlockedException ? "Delete blocked" : "Failed";
                    item.Detail = "Original retained: " + ex.Message;
                    report.Messages.Add(item.SourceId + ": " + item.Detail);
                    Persist(doc, run);
                }
            }
            // The review view and the "Cleaned" stage are written last, for retained and deleted
            // items alike.
            using (var tx = new Transaction(doc, "InPlace Families - retain remaining review"))
            {
                tx.Start(); Trial.GuardFailures(tx);
                BatchReviewView.Update(doc, run, "Both");
                run.Stage = "Cleaned"; BatchStore.Save(doc, run); Commit(tx);
            }
            report.Outcome = run.Items.Any(i => i.Status == "Delete blocked") ? "CLEANUP BLOCKED BY DEPENDENCIES; VERIFIED REPLACEMENTS AND ORIGINALS KEPT; NO FILE SAVE" : "APPROVED ORIGINAL CLEANUP COMPLETE; FAILED ORIGINALS KEPT; NO FILE SAVE";
            report.Messages.Add(Summary(run));
            return run;
        }

        /// <summary>
        /// A replacement counts as owned only when its family is loadable and its name has the
        /// ordinal prefix. A null instance is never owned.
        /// </summary>
        internal static bool IsOwned(FamilyInstance target)
        { return target != null && !target.Symbol.Family.IsInPlace && target.Symbol.Family.Name.StartsWith(FamilyPrefix, StringComparison.Ordinal); }
        /// <summary>
        /// Returns null unless exactly one parameter with this name exists and it stores a string.
        /// With two such parameters the instance matches no original.
        /// </summary>
        private static string Provenance(FamilyInstance target)
        { var ps = target.GetParameters("ZENTANOR_Original_Element_UniqueId"); return ps.Count != 1 || ps[0].StorageType != StorageType.String ? null : ps[0].AsString(); }
        /// <summary>
        /// Fails when the recorded replacement is missing, not owned or points at another original,
        /// and also when it has since become pinned, grouped, hosted or nested.
        /// </summary>
        private static FamilyInstance GetTarget(Document doc, BatchItem item)
        {
            var t = string.IsNullOrEmpty(item.Target) ? null : doc.GetElement(item.Target) as FamilyInstance;
            if (!IsOwned(t) || Provenance(t) != item.Source) throw new InvalidOperationException("Owned replacement missing or identity changed.");
            if (t.GroupId != ElementId.InvalidElementId || t.Host != null || t.SuperComponent != null || t.Pinned) throw new InvalidOperationException("Replacement is now pinned, grouped, hosted or nested.");
            return t;
        }
        /// <summary>
        /// Besides RequireSource, the numeric id and type must still equal the values recorded at
        /// inspection.
        /// </summary>
        private static FamilyInstance GetSource(Document doc, BatchItem item)
        {
            var s = doc.GetElement(item.Source) as FamilyInstance; RequireSource(s);
            if (ReFamilyApi.Number(s.Id) != item.SourceId) throw new InvalidOperationException("Original numeric identity changed.");
            if (s.Symbol.UniqueId != item.SourceType) throw new InvalidOperationException("Original type changed since inspection.");
            return s;
        }
        /// <summary>
        /// Originals that are pinned, grouped, hosted, nested or in a design option are rejected
        /// both at inspection and before each later use.
        /// </summary>
        private static void RequireSource(FamilyInstance source)
        {
            if (source == null || !source.Symbol.Family.IsInPlace) throw new InvalidOperationException("Original in-place element is missing.");
            if (source.Pinned || source.GroupId != ElementId.InvalidElementId || source.Host != null || source.SuperComponent != null || source.DesignOption != null)
                throw new InvalidOperationException("Pinned/grouped/hosted/nested/design-option originals are retained for manual handling.");
        }
        /// <summary>
        /// For a replacement only the "Not an in-place family." issue is tolerated. Any other
        /// issue, no parts, meshes or other geometry blocks the shape.
        /// </summary>
        private static void RequireShape(Shape shape, bool original)
        {
            var blocking = shape.Audit.Issues.Where(s => original || s != "Not an in-place family.").ToList();
            if (shape.Parts.Count == 0 || shape.Audit.Meshes != 0 || shape.Audit.Other != 0 || blocking.Count != 0)
                throw new InvalidOperationException("Unsupported geometry: " + string.Join("; ", blocking.ToArray()));
        }
        /// <summary>
        /// Single requires exactly one type-scope entry. Issues other than display-value ones make
        /// the profile unusable, and material-typed parameters are left out, so two types differing
        /// only in materials give the same profile.
        /// </summary>
        internal static string Profile(FamilyInstance source, AuditReport report)
        {
            var snap = new AuditReport(source.Document); ParameterInventory.Capture(source, snap);
            var data = snap.ParameterData.Single(p => p.Scope == "Type");
            if (data.Issues.Count != 0 || data.Parameters.Any(p => p.Issues.Any(e => !e.StartsWith("Display value:", StringComparison.Ordinal)))) throw new InvalidOperationException("Type information could not be read completely.");
            var comparable = data.Parameters.Where(p => p.DataType != ReFamilyApi.MaterialTypeName).OrderBy(p => p.Id)
                .Select(p => new { p.Id, p.Name, p.Storage, p.DataType, p.SharedGuid, p.HasValue, p.RawValue }).ToArray();
            // The JSON string includes family name, type name and the sorted parameter values, so
            // equal strings mean equal comparable type data.
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new { data.Family, data.Name, Parameters = comparable });
        }
        /// <summary>
        /// Captures every parameter scope sorted by scope and parameter id, so two snapshots of an
        /// unchanged replacement serialise to identical strings.
        /// </summary>
        private static string TargetInformation(FamilyInstance target)
        {
            var snap = new AuditReport(target.Document); ParameterInventory.Capture(target, snap);
            if (snap.ParameterData.Any(d => d.Issues.Count > 0 || d.Parameters.Any(p => p.Issues.Any(e => !e.StartsWith("Display value:", StringComparison.Ordinal)))))
                throw new InvalidOperationException("Replacement information snapshot incomplete.");
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(snap.ParameterData.OrderBy(d => d.Scope, StringComparer.Ordinal).Select(d => new { d.UniqueId, d.TypeId, d.Name, Parameters = d.Parameters.OrderBy(p => p.Id).Select(p => new { p.Id, p.DataType, p.SharedGuid, p.HasValue, p.RawValue }).ToArray() }).ToArray());
        }
        /// <summary>
        /// IsModifiable means a transaction is already open. These stages start their own
        /// transactions and groups, so both that case and a read-only document are refused.
        /// </summary>
        private static void RequireWritable(Document doc) { if (doc.IsReadOnly || doc.IsModifiable) throw new InvalidOperationException("A writable project with no open transaction is required."); }
        /// <summary>
        /// BatchRetryPlan.MarkMissing returns how many items it made eligible. Setting the stage to
        /// "Creating" lets Create's stage check pass.
        /// </summary>
        public static BatchRun RetryMissing(Document doc, BatchRun run, string template, AuditReport report, Action<string> progress)
        {
            var clone = BatchStore.Clone(run);
            int eligible = BatchRetryPlan.MarkMissing(clone);
            if (eligible == 0) throw new InvalidOperationException("No failed creation is eligible for retry.");
            clone.Stage = "Creating";
            report.Messages.Add("Retry scope: " + eligible + " originals without replacements. Existing mapped results are preserved.");
            return Create(doc, clone, template, report, progress);
        }
        /// <summary>
        /// Any non-committed status throws and includes the failure text collected by BatchFailures
        /// when one was attached.
        /// </summary>
        internal static void Commit(Transaction tx, BatchFailures failures = null)
        {
            var status = tx.Commit();
            if (status != TransactionStatus.Committed) throw new InvalidOperationException("Transaction did not commit (" + status + "). " + (failures == null || string.IsNullOrEmpty(failures.Description) ? "No native failure description was supplied." : failures.Description));
        }
        /// <summary>
        /// Writes the run in its own short transaction. It is called only where no other
        /// transaction is open, such as after a group has rolled back.
        /// </summary>
        internal static void Persist(Document doc, BatchRun run)
        { using (var tx = new Transaction(doc, "InPlace Families - record stage")) { tx.Start(); Trial.GuardFailures(tx); BatchStore.Save(doc, run); Commit(tx); } }
        /// <summary>
        /// "Passed" also counts "Delete blocked" items, because those passed review and only their
        /// deletion was blocked.
        /// </summary>
        public static string Summary(BatchRun run)
        {
            return "Stage: " + run.Stage + " | In-place: " + run.Items.Count + " | Groups: " + run.Items.Where(i => i.Group > 0).Select(i => i.Group).Distinct().Count()
                + "\r\nFamilies created: " + run.FamiliesCreated + " | Families reused: " + run.ReusedFamilies.Count + " | Types created: " + run.TypesCreated
                + "\r\nNew instances: " + run.Items.Count(i => !i.Reused && !string.IsNullOrEmpty(i.Target))
                + " | Existing reused: " + run.Items.Count(i => i.Reused) + "\r\nPassed: " + run.Items.Count(i => i.Status == "Passed" || i.Status == "Delete blocked")
                + " | Failed / skipped: " + run.Items.Count(i => i.Status == "Failed" || i.Status == "Skipped") + " | Delete blocked: " + run.Items.Count(i => i.Status == "Delete blocked")
                + " | Deleted: " + run.Items.Count(i => i.Status == "Deleted");
        }
    }
}
