/*
 * Replaces in-place family instances with loadable families in four stages: inspect, create,
 * review, and delete originals after approval. All progress is kept in a BatchRun that each stage
 * takes and returns, and every stage except Inspect works on a clone of it. Inspect groups
 * originals whose geometry GeometryMatch can prove equivalent, so each group shares one family and
 * only needs one type per distinct type profile. Create, Review and DeletePassed each change the
 * model inside transactions that also save the run through BatchStore, so the model and the saved
 * record commit or roll back together. Exceptions whose message starts with "CRITICAL:" are
 * rethrown, while any other failure only marks the affected items and leaves their originals in
 * place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Newtonsoft.Json;
using RevitApp = Autodesk.Revit.ApplicationServices.Application;

namespace Zalnetra.InPlaceFamilies
{
    /// <summary>
    /// Holds no state of its own; the BatchRun passed in and returned by each public method carries
    /// everything between calls.
    /// </summary>
    internal static class BatchEngine
    {
        /// <summary>
        /// IsOwned recognises replacements by this prefix, and grouped family names built in
        /// CreateGroup begin with it, so those families count as owned.
        /// </summary>
        internal const string FamilyPrefix = "ZENTANOR_InPlace_";

        /// <summary>
        /// Makes no model changes and opens no transaction, and returns a new run with one item per
        /// in-place instance, including items that were skipped.
        /// </summary>
        public static BatchRun Inspect(Document doc, AuditReport report, Action<string> progress)
        {
            // Every family instance is collected once, and both the originals and any earlier
            // replacements are taken from this list.
            var all = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
            // Ordering by numeric id fixes the item order, so the same model gives the same group
            // leaders and group numbers on every run.
            var sources = all.Where(x => x.Symbol.Family.IsInPlace).OrderBy(x => ReFamilyApi.Number(x.Id)).ToList();
            // Maps each original's UniqueId to the owned replacements that point back to it,
            // keeping them as a list so duplicates can be detected; replacements without
            // provenance are dropped.
            var existing = all.Where(IsOwned).Select(x => new { Target = x, Source = Provenance(x) })
                .Where(x => !string.IsNullOrEmpty(x.Source)).GroupBy(x => x.Source).ToDictionary(g => g.Key, g => g.Select(x => x.Target).ToList());
            var run = new BatchRun();
            // Holds the first shape of each group, and a group number is its leader's index plus
            // one; leaders stay undisposed until the outer finally.
            List<Shape> groupLeaders = new List<Shape>();
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                foreach (var source in sources)
                {
                    var item = new BatchItem { Source = source.UniqueId, SourceId = ReFamilyApi.Number(source.Id), SourceType = source.Symbol.UniqueId };
                    run.Items.Add(item);
                    progress("Inspecting " + run.Items.Count + " / " + sources.Count);
                    Shape shape = null;
                    try
                    {
                        // The item is added before this check, so from the 201st item on, or after
                        // 120 seconds, each remaining original is still listed but marked Skipped.
                        if (run.Items.Count > 200 || watch.Elapsed.TotalSeconds > 120) throw new InvalidOperationException("Inspection limit reached; this original was not inspected or changed.");
                        RequireSource(source);
                        // Both calls serve as checks here: Profile throws when type information
                        // cannot be read completely, and its result is discarded.
                        ParameterInventory.Capture(source, report);
                        Profile(source, report);
                        List<FamilyInstance> owners;
                        // An original that already has exactly one owned replacement is marked
                        // Reused, so Create will not build a second one.
                        if (existing.TryGetValue(source.UniqueId, out owners))
                        {
                            if (owners.Count != 1) throw new InvalidOperationException("Multiple existing replacements; resolve before retrying. No duplicate created.");
                            item.Target = owners[0].UniqueId; item.TargetType = owners[0].Symbol.UniqueId; item.Reused = true;
                        }
                        // Any shape that is not kept as a group leader is disposed in the finally
                        // for this item.
                        shape = Inspector.Read(doc, source, report);
                        RequireShape(shape, true);
                        foreach (Shape leader in groupLeaders)
                        {
                            // Cheap filter first: a leader is only tried when it has the same
                            // category, the same part count, and a volume that passes
                            // MatchPolicy.Near with these arguments.
                            if (leader.Audit.CategoryId != shape.Audit.CategoryId || leader.Parts.Count != shape.Parts.Count || !MatchPolicy.Near(leader.Audit.Volume, shape.Audit.Volume, 0, 1e-9)) continue;
                            // Find throws when it cannot prove a match, and the loop then tries
                            // the next leader. Failures mentioning budget, self-control or frame
                            // availability mean grouping was left undecided, so the item is
                            // skipped instead. Example: the first source becomes group 1, a
                            // matching second source joins group 1, and a different third source
                            // starts group 2.
                            try { GeometryMatch.Find(leader, shape, report); item.Group = groupLeaders.IndexOf(leader) + 1; break; }
                            catch (InvalidOperationException cannot) { var failedCandidate = item.SourceId; report.Messages.Add("Grouping not proven: " + ReFamilyApi.Number(leader.Source.Id) + " / " + failedCandidate + ": " + cannot.Message); if (cannot.Message.Contains("budget") || cannot.Message.Contains("self-control") || cannot.Message.Contains("frame unavailable")) throw new InvalidOperationException("Grouping incomplete; original retained. " + cannot.Message); }
                        }
                        // No leader matched, so the shape must first match itself under the
                        // identity transform before it becomes a new leader. Setting it to null
                        // keeps the finally from disposing it.
                        if (item.Group == 0)
                        {
                            var self = new MatchDiagnostics { Name = "Group self-control " + ReFamilyApi.Number(source.Id) }; report.MatchChecks.Add(self);
                            if (!GeometryMatch.Equivalent(shape.Parts, shape.Parts, Transform.Identity, self)) throw new InvalidOperationException("Geometry self-control failed.");
                            groupLeaders.Add(shape); shape = null; item.Group = groupLeaders.Count;
                        }
                        // Only items reaching this line are eligible for creation; all others
                        // carry the exception message in Detail.
                        item.Status = item.Reused ? "Existing" : "Ready";
                    }
                    catch (Exception ex) { item.Status = "Skipped"; item.Detail = ex.Message; }
                    finally { if (shape != null) shape.Dispose(); }
                }
            }
            finally { foreach (Shape leader in groupLeaders) leader.Dispose(); }
            // The outcome text records that inspection left the model untouched.
            report.Outcome = "BATCH INSPECTED; NO MODEL CHANGES";
            report.Messages.Add(Summary(run));
            return run;
        }

        /// <summary>
        /// A stage of "Creating" is also accepted so an interrupted run or a retry can resume. The
        /// stage is persisted before any group is built, so the saved record shows the run started
        /// even if it stops partway.
        /// </summary>
        public static BatchRun Create(Document doc, BatchRun run, string template, AuditReport report, Action<string> progress)
        {
            RequireWritable(doc);
            if (run.Stage != "Inspected" && run.Stage != "Creating") throw new InvalidOperationException("Inspect before creation.");
            run = BatchStore.Clone(run);
            run.Stage = "Creating"; Persist(doc, run);
            // Only groups that still have at least one Ready or Existing item are built, in
            // ascending group number.
            var groups = run.Items.Where(i => i.Group > 0 && (i.Status == "Ready" || i.Status == "Existing")).Select(i => i.Group).Distinct().OrderBy(x => x).ToArray();
            int done = 0;
            foreach (int groupId in groups)
            {
                progress("Creating group " + (++done) + " / " + groups.Length);
                // Each group is built on a clone, and the clone replaces run only on success, so a
                // failed group's partial mappings are discarded.
                var trial = BatchStore.Clone(run);
                try { CreateGroup(doc, trial, groupId, template, report); run = trial; }
                catch (Exception ex)
                {
                    // An unconfirmed rollback means the model state is unknown, so the whole batch
                    // stops instead of marking the group failed.
                    if (ex.Message.StartsWith("CRITICAL:", StringComparison.Ordinal)) throw;
                    report.Messages.Add("Group " + groupId + " creation failed: " + ex.ToString());
                    // The failure is written to run rather than the discarded trial, and saved in
                    // its own transaction because the group's transaction group has already
                    // closed.
                    foreach (var item in run.Items.Where(i => i.Group == groupId && (i.Status == "Ready" || i.Status == "Existing"))) { item.Status = "Failed"; item.Detail = "Creation rolled back: " + ex.Message; }
                    Persist(doc, run);
                }
            }
            // The stage becomes Created even when some groups failed; those items stay Failed and
            // RetryMissing can pick them up.
            run.Stage = "Created"; Persist(doc, run);
            report.Outcome = "BATCH CREATED; REVIEW REQUIRED; ALL ORIGINALS KEPT";
            report.Messages.Add(Summary(run));
            return run;
        }
        /// <summary>
        /// Builds or extends one family for a group and places one instance per original without a
        /// replacement. Every model change happens inside a single transaction group.
        /// </summary>
        private static void CreateGroup(Document doc, BatchRun run, int groupId, string template, AuditReport report)
        {
            // Items that already have a Target are included whatever their status, so their
            // existing families and positions anchor the group.
            var batch = run.Items.Where(i => i.Group == groupId && (i.Status == "Ready" || i.Status == "Existing" || !string.IsNullOrEmpty(i.Target))).ToList();
            if (batch.Count == 0) return;
            // Owned replacements are collected again because the model may have changed since
            // inspection. Replacements that now exist are adopted, and a different or duplicate
            // replacement aborts the group.
            var currentOwnedAll = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(IsOwned).ToList();
            foreach (var item in batch)
            {
                var owners = currentOwnedAll.Where(t => Provenance(t) == item.Source).ToList();
                if (owners.Count > 1) throw new InvalidOperationException("Multiple replacements now exist for " + item.SourceId);
                if (owners.Count == 1)
                {
                    if (!string.IsNullOrEmpty(item.Target) && item.Target != owners[0].UniqueId) throw new InvalidOperationException("Recorded replacement identity changed.");
                    if (string.IsNullOrEmpty(item.Target)) { item.Target = owners[0].UniqueId; item.TargetType = owners[0].Symbol.UniqueId; item.Reused = true; }
                }
            }
            // GetSource checks each original's identity and type against what inspection recorded;
            // sources, shapes and offsets all follow the index order of batch.
            var sources = batch.Select(i => GetSource(doc, i)).ToArray();
            var shapes = new List<Shape>();
            var offsets = new List<Transform>();
            var typeTransfer = new TypeDataTransfer();
            var instanceTransfer = new InstanceDataTransfer();
            Document familyDoc = null;
            // Any exception before Assimilate leaves the group Started, and the finally then rolls
            // back every transaction made inside it.
            using (TransactionGroup group = new TransactionGroup(doc, "InPlace Families - create group " + groupId))
            {
                if (group.Start() != TransactionStatus.Started) throw new InvalidOperationException("Cannot start group.");
                try
                {
                    Family family;
                    Transform existingCompensation;
                    foreach (var source in sources)
                    {
                        var shape = Inspector.Read(doc, source, report); shapes.Add(shape); RequireShape(shape, true);
                        if (shape.Audit.CategoryId != shapes[0].Audit.CategoryId) throw new InvalidOperationException("Category changed after inspection.");
                        // The first shape defines the group frame, and each later offset is the
                        // transform GeometryMatch finds from that first shape to the current one.
                        offsets.Add(shapes.Count == 1 ? Transform.Identity : GeometryMatch.Find(shapes[0], shape, report));
                    }
                    var existing = batch.Where(i => !string.IsNullOrEmpty(i.Target)).ToList();
                    // A new family is made only when no member has a replacement yet; otherwise
                    // the family of the existing replacements is reused.
                    bool mustCreateFamily = existing.Count == 0;
                    if (mustCreateFamily)
                    {
                        familyDoc = doc.Application.NewFamilyDocument(template);
                        if (familyDoc == null) throw new InvalidOperationException("Family template could not be opened.");
                        // Geometry is moved by the negative of the first shape's centre and
                        // placement adds it back. Example: for a centre of (10,5,0), solids shift
                        // by (-10,-5,0) and the first instance is placed with translation
                        // (10,5,0).
                        XYZ originPoint = shapes[0].Center();
                        existingCompensation = Transform.CreateTranslation(originPoint);
                        using (Transaction tx = new Transaction(familyDoc, "Create grouped family"))
                        {
                            BatchFailures failures = new BatchFailures(report, "group " + groupId + " family creation");
                            tx.Start(); failures.Attach(tx);
                            // The category is copied from the first original and then read back,
                            // because an assignment that did not take would produce a family in
                            // the wrong category.
                            familyDoc.OwnerFamily.FamilyCategory = Category.GetCategory(familyDoc, sources[0].Category.Id);
                            if (familyDoc.OwnerFamily.FamilyCategory.Id != sources[0].Category.Id) throw new InvalidOperationException("Family category changed.");
                            // The family needs a current type so that the loaded family has at
                            // least one symbol to rename or duplicate.
                            if (familyDoc.FamilyManager.CurrentType == null) familyDoc.FamilyManager.NewType("Source");
                            // The transfer objects prepare the family document for every source
                            // type and instance before the solids are created and the transaction
                            // commits.
                            typeTransfer.Prepare(familyDoc, sources.Select(s => s.Symbol).ToArray(), report);
                            instanceTransfer.Prepare(familyDoc, sources);
                            foreach (Part part in shapes[0].Parts)
                                using (Solid solid = SolidUtils.CreateTransformed(part.Solid, Transform.CreateTranslation(-originPoint))) FreeFormElement.Create(familyDoc, solid);
                            Commit(tx, failures);
                        }
                        // The loaded family must be loadable rather than in-place and must keep
                        // the originals' category.
                        family = familyDoc.LoadFamily(doc);
                        if (family == null || family.IsInPlace || family.FamilyCategory.Id != sources[0].Category.Id) throw new InvalidOperationException("Loaded family/category mismatch.");
                    }
                    else
                    {
                        // Every existing pair is fully re-verified before its position or family
                        // is trusted as the anchor.
                        foreach (var item in existing) VerifyPair(doc, item, report);
                        var anchor = GetTarget(doc, existing[0]); family = anchor.Symbol.Family;
                        if (existing.Any(i => GetTarget(doc, i).Symbol.Family.Id != family.Id)) throw new InvalidOperationException("This geometry group already uses several families. No duplicates created.");
                        int anchorIndex = batch.IndexOf(existing[0]);
                        // Chosen so that applying the anchor's own offset reproduces the anchor
                        // instance's transform: its offset multiplied by this compensation gives
                        // the anchor transform. Every other member is then placed relative to the
                        // anchor in the same frame.
                        existingCompensation = offsets[anchorIndex].Inverse.Multiply(anchor.GetTransform());
                        typeTransfer.BindExisting(sources.Select(s => s.Symbol).ToArray());
                        instanceTransfer.BindExisting(sources);
                    }
                    using (Transaction place = new Transaction(doc, "Place grouped instances and record mappings"))
                    {
                        BatchFailures placeFailures = new BatchFailures(report, "group " + groupId + " instance placement"); place.Start(); placeFailures.Attach(place);
                        // The name combines the first eight characters of the run id with the
                        // group number and starts with FamilyPrefix, so IsOwned accepts its
                        // instances.
                        if (mustCreateFamily) family.Name = "ZENTANOR_InPlace_Batch_" + run.Id.Substring(0, 8) + "_" + groupId;
                        // One family type per distinct type profile; it is seeded with existing
                        // replacements so originals that share a profile reuse their type.
                        var symbolByProfile = new Dictionary<string, FamilySymbol>(StringComparer.Ordinal);
                        foreach (var item in existing)
                        {
                            FamilyInstance sample = GetSource(doc, item);
                            symbolByProfile[Profile(sample, report)] = GetTarget(doc, item).Symbol;
                        }
                        var firstType = (FamilySymbol)doc.GetElement(family.GetFamilySymbolIds().First());
                        // In a new family, the single initial type is renamed for the first
                        // profile instead of being duplicated. Name collisions are checked
                        // case-insensitively against every type of the family.
                        bool useFirst = mustCreateFamily; var usedTypeNames = new HashSet<string>(family.GetFamilySymbolIds().Select(id => ((FamilySymbol)doc.GetElement(id)).Name), StringComparer.OrdinalIgnoreCase);
                        for (int index = 0; index < batch.Count; index++)
                        {
                            var item = batch[index];
                            // Originals that already have a replacement are not placed again;
                            // Ready or Existing becomes Created and any other status is left as it
                            // is.
                            if (!string.IsNullOrEmpty(item.Target))
                            {
                                if (item.Status == "Ready" || item.Status == "Existing") item.Status = "Created";
                                continue;
                            }
                            var source = sources[index];
                            var profile = Profile(source, report);
                            FamilySymbol type;
                            if (!symbolByProfile.TryGetValue(profile, out type))
                            {
                                string typeName = source.Symbol.Name; int suffix = 1;
                                while (usedTypeNames.Contains(typeName)) typeName = source.Symbol.Name + "_" + (++suffix);
                                if (useFirst) { type = firstType; type.Name = typeName; useFirst = false; }
                                else type = (FamilySymbol)firstType.Duplicate(typeName);
                                usedTypeNames.Add(typeName); typeTransfer.Apply(source.Symbol, type, report); symbolByProfile.Add(profile, type); run.TypesCreated++;
                            }
                            else typeTransfer.Verify(source.Symbol, type, report);
                            // An inactive symbol cannot be placed, so it is activated, and the
                            // model is regenerated before placement.
                            if (!type.IsActive) type.Activate();
                            doc.Regenerate();
                            // The instance's offset applied after the compensation gives its world
                            // transform; for the first member of a new family that is just the
                            // translation to the shape's centre.
                            Transform target = offsets[index].Multiply(existingCompensation);
                            // The instance is created at the transform's origin, and Trial.Rotate
                            // then receives the full transform for that point.
                            FamilyInstance created = doc.Create.NewFamilyInstance(target.Origin, type, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                            Trial.Rotate(doc, created.Id, target.Origin, target);
                            instanceTransfer.Apply(source, created, type);
                            doc.Regenerate();
                            // Instance data, type data, workset and presence of a design option
                            // are all checked before the mapping is recorded; any mismatch rolls
                            // back the whole group.
                            if (!instanceTransfer.Verify(source, created, type, report)) throw new InvalidOperationException("Instance information transfer failed for " + item.SourceId);
                            typeTransfer.Verify(source.Symbol, created.Symbol, report);
                            if (source.WorksetId != created.WorksetId || ((source.DesignOption == null) != (created.DesignOption == null))) throw new InvalidOperationException("Workset/design option was not preserved.");
                            item.Target = created.UniqueId; item.TargetType = created.Symbol.UniqueId; item.Status = "Created"; item.Detail = "Information transferred; final geometry review pending.";
                        }
                        if (mustCreateFamily) run.FamiliesCreated++;
                        else if (!run.ReusedFamilies.Contains(family.UniqueId)) run.ReusedFamilies.Add(family.UniqueId);
                        // The run is saved inside the placement transaction so the recorded
                        // mappings commit only with the instances they describe.
                        BatchStore.Save(doc, run); Commit(place, placeFailures);
                    }
                    // Assimilate merges the group's transactions into one undo step, and only a
                    // confirmed commit counts as success.
                    if (group.Assimilate() != TransactionStatus.Committed) throw new InvalidOperationException("Group retention failed.");
                }
                finally
                {
                    // Rollback runs only when the group is still open after an error. Shapes are
                    // always disposed, and the family document is closed without saving even when
                    // rollback fails.
                    try { if (group.GetStatus() == TransactionStatus.Started && group.RollBack() != TransactionStatus.RolledBack) throw new InvalidOperationException("CRITICAL: group rollback not confirmed."); }
                    finally { foreach (Shape shape in shapes) shape.Dispose(); if (familyDoc != null && familyDoc.IsValidObject) { try { familyDoc.Close(false); } catch (Exception ex) { report.Messages.Add("Family document close issue: " + ex.Message); } } }
                }
            }
        }

        /// <summary>
        /// Verification reads the model only; all results are then written in one transaction along
        /// with the review view update and the Reviewed stage.
        /// </summary>
        public static BatchRun Review(Document doc, BatchRun run, AuditReport report, Action<string> progress)
        {
            RequireWritable(doc); if (!BatchPolicy.CanReview(run.Stage)) throw new InvalidOperationException("Create before review.");
            run = BatchStore.Clone(run); int done = 0;
            foreach (var item in run.Items)
            {
                progress("Checking " + (++done) + " / " + run.Items.Count);
                if (item.Status == "Deleted") continue;
                // An item with no replacement cannot pass; any detail already recorded, such as a
                // creation failure, is kept.
                if (string.IsNullOrEmpty(item.Target)) { item.Status = "Failed"; if (string.IsNullOrEmpty(item.Detail)) item.Detail = "Creation produced no replacement; original retained."; continue; }
                try { VerifyPair(doc, item, report); item.Status = "Passed"; item.Detail = "Shape, position, volume, category and information verified."; }
                catch (Exception ex) { item.Status = "Failed"; item.Detail = ex.Message; }
            }
            using (Transaction tx = new Transaction(doc, "InPlace Families - review results"))
            {
                tx.Start(); Trial.GuardFailures(tx); BatchReviewView.Update(doc, run, "Both"); run.Stage = "Reviewed"; BatchStore.Save(doc, run); Commit(tx);
            }
            report.Outcome = "BATCH REVIEW COMPLETE; ORIGINALS KEPT; NO FILE SAVE"; report.Messages.Add(Summary(run)); return run;
        }
        /// <summary>
        /// Throws on the first failed check. The replacement must keep the recorded types and match
        /// category and workset, have no design option, and carry the same type and instance
        /// information. Its world geometry must equal the original's under the identity transform,
        /// meaning it sits in the same place.
        /// </summary>
        public static void VerifyPair(Document doc,BatchItem item,AuditReport report)
        {
            FamilyInstance source=GetSource(doc,item);
            FamilyInstance target=GetTarget(doc,item);
            if (target.Symbol.UniqueId!=item.TargetType || source.Symbol.UniqueId!=item.SourceType) throw new InvalidOperationException("Source or destination type changed; inspect again.");
            if (source.Category.Id!=target.Category.Id || source.WorksetId!=target.WorksetId || target.DesignOption!=null) throw new InvalidOperationException("Category, workset or design option mismatch.");
            // Fresh transfer objects bound only to this original, so the check does not depend on
            // state from creation.
            var typeCheck=new TypeDataTransfer(); typeCheck.BindExisting(new[] { source.Symbol });
            var instanceCheck=new InstanceDataTransfer(); instanceCheck.BindExisting(new[] { source });
            typeCheck.Verify(source.Symbol,target.Symbol,report);
            if (!instanceCheck.Verify(source,target,target.Symbol,report)) throw new InvalidOperationException("Instance information did not pass verification.");
            using (Shape sourceShape=Inspector.Read(doc,source,report))
            using (Shape targetShape=Inspector.Read(doc,target,report))
            {
                // The original must meet the full original rules, while the replacement is allowed
                // to report that it is not an in-place family.
                RequireShape(sourceShape,true); RequireShape(targetShape,false);
                var check=new MatchDiagnostics { Name="Batch world geometry "+item.SourceId }; report.MatchChecks.Add(check);
                if (!GeometryMatch.Equivalent(sourceShape.Parts,targetShape.Parts,Transform.Identity,check)) throw new InvalidOperationException("World shape, size or position did not pass verification.");
            }
        }


        /// <summary>
        /// Needs explicit confirmation plus BatchPolicy approval for the stage and the count of
        /// Passed items. Each original is deleted in its own transaction, so one failure never
        /// undoes another deletion.
        /// </summary>
        public static BatchRun DeletePassed(Document doc, BatchRun run, bool explicitlyConfirmed, AuditReport report, Action<string> progress)
        {
            RequireWritable(doc);
            if (!explicitlyConfirmed || !BatchPolicy.CanRequestDeletion(run.Stage, run.Items.Count(i => i.Status == "Passed"))) throw new InvalidOperationException("Separate approval after review is required.");
            run = BatchStore.Clone(run);
            // The list is copied first because run is reassigned in the loop; each item is then
            // looked up in the current run by its source UniqueId.
            foreach (string sourceUid in run.Items.Where(i => i.Status == "Passed").Select(i => i.Source).ToList())
            {
                BatchItem item = run.Items.Single(i => i.Source == sourceUid);
                progress("Rechecking original " + item.SourceId + " before deletion");
                // The Deleted status goes onto a trial copy, which becomes the run only if its
                // transaction commits.
                var trial = BatchStore.Clone(run); var trialItem = trial.Items.Single(i => i.Source == item.Source);
                try
                {
                    using (Transaction tx = new Transaction(doc, "InPlace Families - delete verified original " + item.SourceId))
                    {
                        tx.Start(); Trial.GuardFailures(tx);
                        try
                        {
                            // The pair is verified, the deletion impact is probed, and the pair is
                            // verified again, so deletion only proceeds on the state seen
                            // immediately before it.
                            VerifyPair(doc, item, report);
                            FamilyInstance source = GetSource(doc, item);
                            FamilyInstance target = GetTarget(doc, item);
                            DeletionImpactRecord impact=DeletionImpact.Probe(doc, source, report);
                            // A DeletionBlockedException gives the item the status "Delete
                            // blocked" rather than "Failed", keeping the verified replacement.
                            if (!BatchPolicy.CanDelete(explicitlyConfirmed, true, true, IsOwned(GetTarget(doc, item)), impact.Elements.Select(e => e.Id), item.SourceId)) throw new DeletionBlockedException("Verified replacement retained; deletion blocked by "+(impact.Elements.Count-1)+" additional elements. See dependency details in the report.");
                            VerifyPair(doc, item, report);
                            source = GetSource(doc, item); target = GetTarget(doc, item);
                            string before = TargetInformation(target);
                            using (Shape targetBefore = Inspector.Read(doc, target, report))
                            {
                                // Snapshots of the replacement's information and geometry taken
                                // just before deletion are compared with the state afterwards.
                                var deleted = doc.Delete(source.Id);
                                // The ids actually deleted, including any dependents, go through
                                // the same policy check as the probe.
                                if (!BatchPolicy.CanDelete(explicitlyConfirmed, true, true, IsOwned(target), deleted.Select(id => ReFamilyApi.Number(id)), item.SourceId)) throw new InvalidOperationException("Deletion affects dependent elements; original and dependencies retained.");
                                doc.Regenerate(); target = GetTarget(doc, item);
                                // After deletion the original must be gone, and the replacement
                                // must keep its recorded type and an identical information
                                // snapshot.
                                if (doc.GetElement(item.Source) != null || target.Symbol.UniqueId != item.TargetType || before != TargetInformation(target)) throw new InvalidOperationException("Deletion changed replacement identity or information.");
                                using (Shape targetAfter = Inspector.Read(doc, target, report))
                                { RequireShape(targetAfter, false); if (!GeometryMatch.Equivalent(targetBefore.Parts, targetAfter.Parts, Transform.Identity, null)) throw new InvalidOperationException("Deletion changed replacement geometry."); }
                            }
                            // The status and record are saved inside the deletion transaction, so
                            // the record shows Deleted only when the deletion commits.
                            trialItem.Status = "Deleted"; trialItem.Detail = "Verified original deleted; replacement retained."; BatchStore.Save(doc, trial); Commit(tx);
                        }
                        finally { if (tx.GetStatus() == TransactionStatus.Started && tx.RollBack() != TransactionStatus.RolledBack) throw new InvalidOperationException("CRITICAL: deletion rollback not confirmed."); }
                    }
                    run = trial;
                }
                catch (Exception ex)
                {
                    if (ex.Message.StartsWith("CRITICAL:", StringComparison.Ordinal)) throw;
                    // The failure is recorded on run, not the trial, and saved in a separate
                    // transaction because the deletion transaction was rolled back.
                    item.Status = ex is DeletionBlockedException?"Delete blocked":"Failed"; item.Detail = "Original retained: " + ex.Message; report.Messages.Add(item.SourceId + ": " + item.Detail); Persist(doc, run);
                }
            }
            // Runs even when every item failed, so the review view and the Cleaned stage always
            // reflect the final statuses.
            using (Transaction tx = new Transaction(doc, "InPlace Families - retain remaining review"))
            {
                tx.Start(); Trial.GuardFailures(tx); BatchReviewView.Update(doc, run, "Both"); run.Stage = "Cleaned"; BatchStore.Save(doc, run); Commit(tx);
            }
            report.Outcome = run.Items.Any(i => i.Status == "Delete blocked") ? "CLEANUP BLOCKED BY DEPENDENCIES; VERIFIED REPLACEMENTS AND ORIGINALS KEPT; NO FILE SAVE" : "APPROVED ORIGINAL CLEANUP COMPLETE; FAILED ORIGINALS KEPT; NO FILE SAVE";
            report.Messages.Add(Summary(run));
            return run;
        }

        /// <summary>
        /// A replacement is a non-null instance of a loadable family whose name starts with
        /// FamilyPrefix.
        /// </summary>
        internal static bool IsOwned(FamilyInstance target)
        {
            return target != null && !target.Symbol.Family.IsInPlace && target.Symbol.Family.Name.StartsWith(FamilyPrefix, StringComparison.Ordinal);
        }
        /// <summary>
        /// Returns the original's UniqueId stored on a replacement, or null unless exactly one
        /// parameter with that name exists and it stores a string.
        /// </summary>
        private static string Provenance(FamilyInstance target)
        {
            var values = target.GetParameters("ZENTANOR_Original_Element_UniqueId");
            if (values.Count != 1 || values[0].StorageType != StorageType.String) return null;
            return values[0].AsString();
        }
        /// <summary>
        /// Throws unless the recorded element is an owned replacement that points back to this
        /// item's original and is unpinned, ungrouped, unhosted and not nested.
        /// </summary>
        private static FamilyInstance GetTarget(Document doc, BatchItem item)
        {
            var target = string.IsNullOrEmpty(item.Target) ? null : doc.GetElement(item.Target) as FamilyInstance;
            if (!IsOwned(target) || Provenance(target) != item.Source) throw new InvalidOperationException("Owned replacement missing or identity changed.");
            if (target.GroupId != ElementId.InvalidElementId || target.Host != null || target.SuperComponent != null || target.Pinned) throw new InvalidOperationException("Replacement is now pinned, grouped, hosted or nested.");
            return target;
        }
        /// <summary>
        /// Checks that the original still exists and meets RequireSource, and that its numeric id
        /// and type match the inspection record.
        /// </summary>
        private static FamilyInstance GetSource(Document doc, BatchItem item)
        {
            FamilyInstance source = doc.GetElement(item.Source) as FamilyInstance; RequireSource(source);
            if (ReFamilyApi.Number(source.Id) != item.SourceId) throw new InvalidOperationException("Original numeric identity changed.");
            if (source.Symbol.UniqueId != item.SourceType) throw new InvalidOperationException("Original type changed since inspection.");
            return source;
        }
        /// <summary>
        /// Originals that are pinned, grouped, hosted, nested or in a design option are refused
        /// here, so they are always left for manual handling.
        /// </summary>
        private static void RequireSource(FamilyInstance source)
        {
            if (source == null || !source.Symbol.Family.IsInPlace) throw new InvalidOperationException("Original in-place element is missing.");
            if (source.Pinned || source.GroupId != ElementId.InvalidElementId || source.Host != null || source.SuperComponent != null || source.DesignOption != null) throw new InvalidOperationException("Pinned/grouped/hosted/nested/design-option originals are retained for manual handling.");
        }
        /// <summary>
        /// Only solid geometry is accepted: at least one part, no meshes or other geometry, and no
        /// audit issues. For replacements the issue "Not an in-place family." is ignored.
        /// </summary>
        private static void RequireShape(Shape shape, bool original)
        {
            var issues = shape.Audit.Issues.Where(s => original || s != "Not an in-place family.").ToList();
            if (shape.Parts.Count == 0 || shape.Audit.Meshes != 0 || shape.Audit.Other != 0 || issues.Count != 0) throw new InvalidOperationException("Unsupported geometry: " + string.Join("; ", issues.ToArray()));
        }
        /// <summary>
        /// Builds a JSON key from the type's family, name and non-material parameters ordered by
        /// id; originals with equal keys share one family type. Issues starting with "Display
        /// value:" are tolerated, and any other issue throws.
        /// </summary>
        internal static string Profile(FamilyInstance source,AuditReport report)
        {
            AuditReport local = new AuditReport(source.Document); ParameterInventory.Capture(source, local);
            ElementDataRecord type = local.ParameterData.Single(p => p.Scope == "Type");
            if (type.Issues.Count != 0 || type.Parameters.Any(p => p.Issues.Any(e => !e.StartsWith("Display value:", StringComparison.Ordinal)))) throw new InvalidOperationException("Type information could not be read completely.");
            var parameters = type.Parameters.Where(p => p.DataType != ReFamilyApi.MaterialTypeName).OrderBy(p => p.Id)
                .Select(p => new { Id = p.Id, Name = p.Name, Storage = p.Storage, Type = p.DataType, Guid = p.SharedGuid, HasValue = p.HasValue, Raw = p.RawValue }).ToArray();
            return new ReFamilyJson().Serialize(new { Family = type.Family, Name = type.Name, Parameters = parameters });
        }
        /// <summary>
        /// Builds a serialized snapshot of every parameter scope of the replacement, ordered by
        /// scope and parameter id so that equal data gives equal strings before and after deletion.
        /// </summary>
        private static string TargetInformation(FamilyInstance target)
        {
            AuditReport report = new AuditReport(target.Document); ParameterInventory.Capture(target, report);
            if (report.ParameterData.Any(d => d.Issues.Count > 0 || d.Parameters.Any(p => p.Issues.Any(e => !e.StartsWith("Display value:", StringComparison.Ordinal))))) throw new InvalidOperationException("Replacement information snapshot incomplete.");
            return new ReFamilyJson().Serialize(report.ParameterData.OrderBy(d => d.Scope, StringComparer.Ordinal)
                .Select(d => new { Uid = d.UniqueId, Type = d.TypeId, Name = d.Name, Parameters = d.Parameters.OrderBy(p => p.Id).Select(p => new { Id = p.Id, Type = p.DataType, Guid = p.SharedGuid, HasValue = p.HasValue, Raw = p.RawValue }).ToArray() }).ToArray());
        }
        /// <summary>
        /// IsModifiable is true while a transaction is open, and every stage that calls this starts
        /// its own transactions.
        /// </summary>
        private static void RequireWritable(Document doc) { if (doc.IsReadOnly || doc.IsModifiable) throw new InvalidOperationException("A writable project with no open transaction is required."); }
        public static BatchRun RetryMissing(Document doc,BatchRun run,string template,AuditReport report,Action<string> progress)
        {
            // MarkMissing changes the clone and returns how many originals it made eligible for
            // retry; zero means there is nothing to retry.
            BatchRun retry=BatchStore.Clone(run);int planned=BatchRetryPlan.MarkMissing(retry);if(planned==0)throw new InvalidOperationException("No failed creation is eligible for retry.");
            // Setting the stage to Creating lets Create accept the run whatever stage it had
            // reached.
            retry.Stage="Creating";report.Messages.Add("Retry scope: "+planned+" originals without replacements. Existing mapped results are preserved.");
            return Create(doc,retry,template,report,progress);
        }
        /// <summary>
        /// Any status other than Committed throws, including the failure description collected by
        /// BatchFailures when one is supplied.
        /// </summary>
        internal static void Commit(Transaction tx, BatchFailures failures = null)
        {
            TransactionStatus status = tx.Commit();
            if (status != TransactionStatus.Committed) throw new InvalidOperationException("Transaction did not commit (" + status + "). " + (failures == null || string.IsNullOrEmpty(failures.Description) ? "No native failure description was supplied." : failures.Description));
        }
        /// <summary>
        /// Opens its own transaction, so it must only be called when no transaction is open on the
        /// document.
        /// </summary>
        internal static void Persist(Document doc, BatchRun run){using(Transaction tx=new Transaction(doc,"InPlace Families - record stage")){tx.Start();Trial.GuardFailures(tx);BatchStore.Save(doc,run);Commit(tx);}}
        /// <summary>
        /// "Passed" also counts Delete blocked items, because those pairs were verified, and new
        /// instances are mapped items that were not reused.
        /// </summary>
        public static string Summary(BatchRun run)
        {return "Stage: "+run.Stage+" | In-place: "+run.Items.Count+" | Groups: "+run.Items.Where(i=>i.Group>0).Select(i=>i.Group).Distinct().Count()+
            "\r\nFamilies created: "+run.FamiliesCreated+" | Families reused: "+run.ReusedFamilies.Count+" | Types created: "+run.TypesCreated+
            "\r\nNew instances: "+run.Items.Count(i=>!i.Reused && !string.IsNullOrEmpty(i.Target))+" | Existing reused: "+run.Items.Count(i=>i.Reused)+
            "\r\nPassed: "+run.Items.Count(i=>i.Status=="Passed" || i.Status=="Delete blocked")+" | Failed / skipped: "+run.Items.Count(i=>i.Status=="Failed" || i.Status=="Skipped")+
            " | Delete blocked: "+run.Items.Count(i=>i.Status=="Delete blocked")+" | Deleted: "+run.Items.Count(i=>i.Status=="Deleted");}
    }
}
