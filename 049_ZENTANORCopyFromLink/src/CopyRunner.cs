/*
 * Copies model elements of chosen categories from a linked Revit document into the host document
 * and records each outcome in the scan's CopyReport. Run always takes RunDirect, which copies the
 * selected elements plus their required non-level hosts in one host transaction. RunStaged instead
 * pastes through a temporary unsaved project, renames incoming definitions, then pastes into the
 * host inside a transaction group, restores pin and phase states, and audits the result against
 * captured change events. Both paths revalidate the link, treat probe mode as copy-then-roll-back,
 * and end by appending timing to the report context and saving a diagnostic log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace ZENTANOR.CopyFromLink
{
    /// <summary>
    /// Holds no state of its own; every method works on its arguments, and the scan's report is
    /// mutated in place and returned.
    /// </summary>
    internal static class CopyRunner
    {
        /// <summary>
        /// categories holds numeric category ids in the form Api.Id returns; probe makes the copy
        /// roll back; any positive injectFailureAfter forces a failure after the copy so the
        /// rollback path runs.
        /// </summary>
        public static CopyReport Run(LinkScan scan, ISet<long> categories, bool probe, int injectFailureAfter)
        {
            return RunDirect(scan, categories, probe, injectFailureAfter);
        }

        /// <summary>
        /// One host transaction wraps a single CopyElements call from the link document. The audit
        /// rows start as NotAttempted and flip to Copied only after a confirmed commit.
        /// </summary>
        private static CopyReport RunDirect(LinkScan scan, ISet<long> categories, bool probe, int injectFailureAfter)
        {
            CopyReport report = scan.Report;
            report.Probe = probe;
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Keeps only candidates whose category id is in the requested set, in the order the
            // scan listed them.
            var selected = scan.Candidates.Where(c => categories.Contains(Api.Id(c.Element.Category.Id))).Select(c => c.Element).ToList();
            // Returns before the try block, so this case saves no diagnostic log and adds no
            // elapsed time to the context.
            if (selected.Count == 0) { report.Summary = "No model elements selected."; return report; }
            // safe means the host is known to hold none of this run's changes; it is cleared only
            // once a transaction has actually started.
            bool safe = true;
            string stage = "Preparing direct native copy";
            // Each diagnostic step is also written to the Revit journal as a comment.
            CopyDiagnostics diagnostics = new CopyDiagnostics(delegate(string value) { scan.Host.Application.WriteJournalComment(value, false); });
            diagnostics.Step(stage + "; Revit " + scan.Host.Application.VersionNumber + "; build " + scan.Host.Application.VersionBuild + "; assembly " + typeof(CopyRunner).Assembly.Location);
            Transaction transaction = null;
            try
            {
                ValidateContext(scan);
                List<Element> roots = ExpandHosts(selected);
                // Hosts pulled in by ExpandHosts get a different reason, so the report can tell
                // them apart from selected elements.
                foreach (Element element in roots) report.Add("NotAttempted", element, null, selected.Contains(element) ? "Selected category." : "Required hosting dependency.");
                stage = "Revit native CopyElements";
                diagnostics.Step(stage + "; selected=" + selected.Count + "; with hosts=" + roots.Count);
                transaction = new Transaction(scan.Host, "ZENTANOR | Copy from Link");
                // A failed start throws while safe is still true, so the failure summary reports
                // that no copies were kept.
                if (transaction.Start() != TransactionStatus.Started) throw new InvalidOperationException("Revit could not start the copy transaction.");
                safe = false;
                // The link's total transform places the copies where the link shows them in the
                // host; roots arrive in ascending id order.
                ICollection<ElementId> ids;
                using (CopyPasteOptions options = new CopyPasteOptions())
                    ids = ElementTransformUtils.CopyElements(scan.Source, roots.Select(e => e.Id).ToList(), scan.Host, scan.Total, options);
                if (ids == null || ids.Count == 0) throw new InvalidOperationException("Revit returned no copied elements.");
                // Fails after the copy but before commit or probe rollback, so the catch block
                // must undo a started transaction.
                if (injectFailureAfter > 0) throw new InvalidOperationException("InjectedProbeFailure: after direct native copy.");
                if (probe)
                {
                    // In probe mode the copy is undone even on success; the rows stay NotAttempted
                    // because nothing was kept.
                    if (transaction.RollBack() != TransactionStatus.RolledBack) throw new InvalidOperationException("Probe rollback not confirmed.");
                    safe = true;
                    report.Summary = "Direct native copy completed; the test rolled back all changes.";
                }
                else
                {
                    stage = "Committing Revit native copy";
                    diagnostics.Step(stage);
                    if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit rejected the copy transaction.");
                    safe = true;
                    report.Committed = true;
                    // CopiedCount counts selected elements only. For example, three selected doors
                    // that pull in one wall host give CopiedCount 3, four Copied rows, and an
                    // ids.Count of at least 4.
                    report.CopiedCount = selected.Count;
                    report.FailedCount = 0;
                    // Marks hosts as well as selected elements, since every row still NotAttempted
                    // was part of the committed batch.
                    foreach (AuditRow row in report.Rows.Where(r => r.Status == "NotAttempted")) { row.Status = "Copied"; row.Reason = "Copied by Revit native CopyElements."; }
                    report.Summary = selected.Count + " selected elements copied. Revit created " + ids.Count + " elements including required dependencies.";
                }
            }
            catch (Exception error)
            {
                // Rolls back only if the transaction is still open; after a rejected commit the
                // status is no longer Started, so safe stays false and the summary warns that the
                // host must be inspected.
                if (transaction != null && transaction.GetStatus() == TransactionStatus.Started) safe = transaction.RollBack() == TransactionStatus.RolledBack;
                // Rows are reset only when the host is known to be unchanged.
                if (safe) report.RollBackRows();
                // Records the stage again so the failure detail names the step that was running.
                diagnostics.Step(stage);
                diagnostics.Fail(error);
                report.FailureDetail = diagnostics.FailureDetail;
                report.CopiedCount = 0;
                report.FailedCount = selected.Count;
                report.Add("Failed", null, null, stage + ": " + CopyDiagnostics.Describe(error));
                report.Summary = (safe ? "No copies kept. " : "Host rollback is unconfirmed; inspect the host. ") + stage + ": " + CopyDiagnostics.Describe(error);
            }
            finally
            {
                if (transaction != null) transaction.Dispose();
                report.Context += "; direct native path; elapsed: " + stopwatch.ElapsedMilliseconds + " ms";
                // The log is written under the local application data folder, and the full report
                // text is included with it.
                report.DiagnosticLog = diagnostics.Save(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORTHWIND", "ZENTANOR", "CopyFromLink", "Logs"), report.ToDiagnosticString());
                // A problem saving the log is reported as a row and does not turn a successful
                // copy into a failure.
                if (!String.IsNullOrWhiteSpace(diagnostics.LoggingWarning)) report.Add("DiagnosticWarning", null, null, diagnostics.LoggingWarning);
            }
            return report;
        }

        /// <summary>
        /// Two-hop copy: source to a fresh staging project with no transform, then staging to host
        /// with the link transform. Between the hops, matches and materials are checked, and
        /// staging definitions are renamed so they do not merge with same-named host definitions.
        /// </summary>
        private static CopyReport RunStaged(LinkScan scan, ISet<long> categories, bool probe, int injectFailureAfter)
        {
            CopyReport report = scan.Report;
            report.Probe = probe;
            Stopwatch stopwatch = Stopwatch.StartNew();
            var selected = scan.Candidates.Where(c => categories.Contains(Api.Id(c.Element.Category.Id))).Select(c => c.Element).ToList();
            if (selected.Count == 0) { report.Summary = "No model elements selected."; return report; }
            // Maps each source root id to its audit row, so the final audit can fill in the host
            // id.
            Dictionary<ElementId, AuditRow> rows = new Dictionary<ElementId, AuditRow>();
            Document staging = null;
            bool safe = true;
            string stage = "Preparing selection";
            CopyDiagnostics diagnostics = new CopyDiagnostics(delegate(string value) { scan.Host.Application.WriteJournalComment(value, false); });
            diagnostics.Step("Preparing selection; Revit " + scan.Host.Application.VersionNumber + "; build " + scan.Host.Application.VersionBuild + "; assembly " + typeof(CopyRunner).Assembly.Location + "; journal " + scan.Host.Application.RecordingJournalFilename);

            try
            {
                ValidateContext(scan);
                List<Element> roots = ExpandHosts(selected);
                // rows.Add cannot see a duplicate key here, because ExpandHosts returns each id
                // once.
                foreach (Element element in roots) rows.Add(element.Id, report.Add("NotAttempted", element, null, selected.Contains(element) ? "Selected category." : "Required hosting dependency."));
                // The returned ids are discarded; these calls only make the run fail early when a
                // used phase has no unique same-named phase in the host.
                foreach (Element element in roots.Where(e => e.HasPhases()))
                { ResolvePhase(scan.Host, scan.Source, element.CreatedPhaseId); ResolvePhase(scan.Host, scan.Source, element.DemolishedPhaseId); }

                stage = "Preparing isolated copy";
                diagnostics.Step("Creating the temporary project");
                staging = scan.Host.Application.NewProjectDocument(UnitSystem.Imperial);
                if (staging == null) throw new InvalidOperationException("Revit could not create the temporary copy document.");
                // Renames the staging project's own definitions out of the way before any incoming
                // ones arrive.
                PrepareEmptyDocument(staging, diagnostics);
                diagnostics.Step("Collecting source roots and referenced levels");
                List<ElementId> sourceIds = WithLevels(roots, diagnostics);
                diagnostics.Step("Source-to-staging CopyElements; roots=" + roots.Count + "; input IDs=" + sourceIds.Count);
                // A null capture means staging changes are never recorded; only host pastes are
                // audited.
                ICollection<ElementId> stagedIds = Paste(scan.Source, sourceIds, staging, Transform.Identity, null, report);

                stage = "Verifying source content";
                diagnostics.Step(stage);
                // stagedMap maps source root ids to staged ids; later lookups chain it with
                // hostMap.
                var stagedMap = ModelCopyVerification.Match(roots, staging, stagedIds, Transform.Identity);
                VerifyMaterials(roots, staging, stagedMap);
                List<Element> stagedRoots = roots.Select(e => staging.GetElement(stagedMap[e.Id])).ToList();
                // Reads the source document key so renamed definitions get a suffix derived from
                // their origin.
                List<string> namingAdjustments = RenameIncoming(staging, scan.Host, Api.DocumentKey(scan.Source), diagnostics);
                diagnostics.Step("Collecting staged roots and referenced levels");
                // Levels are collected again from the staged roots, because the ids differ from
                // the source ids.
                List<ElementId> stagedRootsAndLevels = WithLevels(stagedRoots, diagnostics);
                report.Context += "; selected: " + selected.Count + "; required hosts: " + (roots.Count - selected.Count) + "; preparation: " + stopwatch.ElapsedMilliseconds + " ms";

                stage = "Copying into host";
                diagnostics.Step(stage);
                ChangeCapture capture = new ChangeCapture { Host = scan.Host };
                // The group gathers the paste and the state-restoring transaction, so a probe or
                // failure can undo both at once.
                using (TransactionGroup group = new TransactionGroup(scan.Host, "ZENTANOR | Copy from Link"))
                {
                    if (group.Start() != TransactionStatus.Started) throw new InvalidOperationException("Host transaction group could not start.");
                    // From here the host may hold changes, until a rollback or commit is
                    // confirmed.
                    safe = false;
                    // The handler stays attached for the whole group, but it records only while
                    // Commit sets capture.Recording.
                    scan.Host.Application.DocumentChanged += capture.OnChanged;
                    try
                    {
                        // Checks the link again now that the host is about to change, since it may
                        // have been modified while staging was prepared.
                        ValidateContext(scan);
                        ICollection<ElementId> hostIds = Paste(staging, stagedRootsAndLevels, scan.Host, scan.Total, capture, report);
                        stage = "Verifying copied elements";
                        diagnostics.Step(stage);
                        // hostMap maps staged ids to host ids.
                        var hostMap = ModelCopyVerification.Match(stagedRoots, scan.Host, hostIds, scan.Total);
                        VerifyMaterials(stagedRoots, scan.Host, hostMap);
                        using (Transaction preserve = new Transaction(scan.Host, "Preserve copied states"))
                        {
                            diagnostics.Step("Restoring copied pin and phase states");
                            Start(preserve);
                            foreach (Element source in roots)
                            {
                                // Resolves each source root to its host copy through both maps:
                                // source id to staged id, then staged id to host id.
                                Element actual = scan.Host.GetElement(hostMap[stagedMap[source.Id]]);
                                if (actual.Pinned != source.Pinned) actual.Pinned = source.Pinned;
                                if (source.HasPhases()) RestorePhases(scan, source, actual);
                            }
                            // Committing with the capture records the pin and phase edits; these
                            // count as modifications of added elements, so the check below
                            // tolerates them.
                            Commit(preserve, capture);
                        }
                        stage = "Final atomic audit";
                        diagnostics.Step(stage);
                        // Repeats the match after the pin and phase edits; its returned map is not
                        // used.
                        ModelCopyVerification.Match(stagedRoots, scan.Host, hostMap.Values, scan.Total);
                        VerifyMaterials(stagedRoots, scan.Host, hostMap);
                        var rootIds = new HashSet<ElementId>(hostMap.Values);
                        foreach (Element source in roots)
                        {
                            Element actual = scan.Host.GetElement(hostMap[stagedMap[source.Id]]);
                            if (actual.Pinned != source.Pinned) throw new InvalidOperationException("Pinned state changed.");
                            // Every root must appear among the additions that were recorded during
                            // a commit.
                            if (!capture.Added.Contains(actual.Id)) throw new InvalidOperationException("Native change event did not confirm a new root.");
                            if (source.HasPhases()) VerifyPhases(scan, source, actual);
                            AuditRow row = rows[source.Id];
                            row.Status = "Copied"; row.HostId = Api.Id(actual.Id).ToString();
                            row.Reason += " Geometry, placement, orientation, exposed parameters and hosting verified.";
                        }
                        // Any deletion, or any change to an element this run did not add, aborts
                        // the whole group.
                        if (capture.Deleted.Count > 0 || capture.Modified.Any(id => !capture.Added.Contains(id))) throw new InvalidOperationException("Copy modified or deleted existing host content; all copies are rolled back.");
                        // Additions other than roots are reported as dependencies in ascending id
                        // order; a null element is still listed.
                        foreach (ElementId id in capture.Added.Where(id => !rootIds.Contains(id)).OrderBy(Api.Id))
                        {
                            Element e = scan.Host.GetElement(id);
                            report.Add("DependencyCreated", null, e, e == null ? "Unavailable dependency" : e.GetType().Name + " " + Api.Id(id));
                        }
                        foreach (string rename in namingAdjustments) report.Add("Renamed", null, null, rename);
                        // Injects a failure after full verification, so the group rollback path
                        // can be exercised.
                        if (injectFailureAfter > 0) throw new InvalidOperationException("InjectedProbeFailure: after verified native batch.");
                        if (probe)
                        {
                            if (group.RollBack() != TransactionStatus.RolledBack) throw new InvalidOperationException("Probe rollback not confirmed.");
                            safe = true; report.RollBackRows(); report.Summary = "Copy verified; the test rolled back all host changes.";
                        }
                        else
                        {
                            // Assimilate merges the group's transactions into one host undo step.
                            if (group.Assimilate() != TransactionStatus.Committed) throw new InvalidOperationException("Host commit not confirmed.");
                            report.Committed = true;
                            report.Summary = selected.Count + " selected elements copied. Required hosts: " + (roots.Count - selected.Count) + ".";
                        }
                        report.NativeVerified = true;
                    }
                    catch
                    {
                        // If the group is no longer open, it counts as safe only when its status
                        // is already RolledBack.
                        safe = group.GetStatus() == TransactionStatus.Started ? group.RollBack() == TransactionStatus.RolledBack : group.GetStatus() == TransactionStatus.RolledBack;
                        // Replaces the original exception so the outer handler reports a fatal,
                        // unconfirmed rollback.
                        if (!safe) throw new InvalidOperationException("Fatal: host rollback could not be confirmed. Inspect the host before continuing.");
                        throw;
                    }
                    finally { scan.Host.Application.DocumentChanged -= capture.OnChanged; }
                }
            }
            catch (Exception error)
            {
                // Here the step label comes from diagnostics.CurrentOperation rather than stage,
                // because steps inside helpers are more precise.
                if (safe) report.RollBackRows();
                diagnostics.Fail(error);
                report.FailureDetail = diagnostics.FailureDetail;
                report.Add("Failed", null, null, diagnostics.CurrentOperation + ": " + CopyDiagnostics.Describe(error));
                report.Summary = (safe ? "No copies kept. " : "Host rollback is unconfirmed; inspect the host. ") + diagnostics.CurrentOperation + ": " + CopyDiagnostics.Describe(error);
            }
            finally
            {
                // The staging document is closed without saving even after success; a failed close
                // only adds a warning row.
                if (staging != null && staging.IsValidObject)
                {
                    try { if (!staging.Close(false)) report.Add("CleanupWarning", null, null, "The temporary unsaved document could not be closed."); }
                    catch (Exception cleanupError) { report.Add("CleanupWarning", null, null, cleanupError.Message); }
                }
                report.Context += "; elapsed: " + stopwatch.ElapsedMilliseconds + " ms";
                report.DiagnosticLog = diagnostics.Save(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORTHWIND", "ZENTANOR", "CopyFromLink", "Logs"), report.ToDiagnosticString());
                if (!String.IsNullOrWhiteSpace(diagnostics.LoggingWarning)) report.Add("DiagnosticWarning", null, null, diagnostics.LoggingWarning);
            }
            return report;
        }

        /// <summary>
        /// Throws unless the link instance is still valid, still belongs to the host, still points
        /// at the same source document, and still has the same total transform frame as when it was
        /// scanned.
        /// </summary>
        private static void ValidateContext(LinkScan scan)
        {
            if (!scan.Link.IsValidObject || !DocumentIdentity.Same(scan.Link.Document, scan.Host) || !DocumentIdentity.Same(scan.Link.GetLinkDocument(), scan.Source) || !Api.Frame(scan.Total).Matches(Api.Frame(scan.Link.GetTotalTransform()))) throw new InvalidOperationException("The selected link changed. Select it again.");
        }

        /// <summary>
        /// Breadth-first walk up FamilyInstance hosts. For example, a selected door hosted on a
        /// wall adds the wall; the wall is not a FamilyInstance, so the walk stops there. selected
        /// must not repeat an element, because ToDictionary would throw.
        /// </summary>
        private static List<Element> ExpandHosts(IList<Element> selected)
        {
            Dictionary<ElementId, Element> all = selected.ToDictionary(e => e.Id);
            Queue<Element> pending = new Queue<Element>(selected);
            while (pending.Count > 0)
            {
                FamilyInstance instance = pending.Dequeue() as FamilyInstance;
                // Level hosts are left to WithLevels, and non-instances end the chain.
                if (instance == null || instance.Host == null || instance.Host is Level) continue;
                Element host = instance.Host;
                string rejection = LinkCollector.Exclusion(host);
                // One excluded host fails the whole run, because the hosted element cannot be
                // copied without it.
                if (rejection != null) throw new InvalidOperationException("Required host " + Api.Id(host.Id) + ": " + rejection);
                // Already-known ids are not re-queued, which also stops cycles; selected elements
                // keep their own instances, so the Contains tests in the callers still find them.
                if (!all.ContainsKey(host.Id)) { all.Add(host.Id, host); pending.Enqueue(host); }
            }
            // Ascending id order makes the copy input and the report rows deterministic.
            return all.Values.OrderBy(e => Api.Id(e.Id)).ToList();
        }

        /// <summary>
        /// Returns the roots plus every level they reference, so that the levels are part of the
        /// same CopyElements batch.
        /// </summary>
        private static List<ElementId> WithLevels(IList<Element> roots, CopyDiagnostics diagnostics)
        {
            HashSet<ElementId> ids = new HashSet<ElementId>(roots.Select(e => e.Id));
            foreach (Element root in roots)
            {
                diagnostics.Step("Reading level dependencies for " + root.GetType().FullName + " ID=" + Api.Id(root.Id));
                // LevelId may point to something that is not a level, for example an invalid id;
                // only real Level elements are added.
                if (root.Document.GetElement(root.LevelId) is Level) ids.Add(root.LevelId);
                FamilyInstance instance = root as FamilyInstance;
                if (instance != null && instance.Host is Level) ids.Add(instance.Host.Id);
                // Any ElementId parameter that resolves to a Level is also included, for example a
                // top or base constraint.
                foreach (Parameter p in root.GetOrderedParameters())
                    if (p != null && p.HasValue && p.StorageType == StorageType.ElementId && root.Document.GetElement(p.AsElementId()) is Level) ids.Add(p.AsElementId());
            }
            // The HashSet removes levels shared by several roots before the ids are sorted.
            return ids.OrderBy(Api.Id).ToList();
        }

        /// <summary>
        /// Copies inside one target transaction. Name clashes go to VerifiedDuplicates, and
        /// failures go to RollbackFailures, whose detail and last rejection are appended to any
        /// error.
        /// </summary>
        private static ICollection<ElementId> Paste(Document source, ICollection<ElementId> ids, Document target, Transform transform, ChangeCapture capture, CopyReport report)
        {
            using (Transaction transaction = new Transaction(target, "Copy linked model batch"))
            {
                RollbackFailures failures = Start(transaction);
                // The handler sees both documents, so it can check a duplicate type before
                // accepting it.
                VerifiedDuplicates duplicates = new VerifiedDuplicates(source, target);
                try
                {
                    ICollection<ElementId> result;
                    using (CopyPasteOptions options = new CopyPasteOptions())
                    {
                        options.SetDuplicateTypeNamesHandler(duplicates);
                        result = ElementTransformUtils.CopyElements(source, ids, target, transform, options);
                    }
                    // With a capture, only changes raised during this commit are recorded.
                    Commit(transaction, capture);
                    // Warnings are reported only after a successful commit.
                    foreach (string warning in failures.Warnings) report.Add("Warning", null, null, warning);
                    return result;
                }
                catch (Exception error) { throw new InvalidOperationException(error.Message + " " + duplicates.LastRejection + " " + failures.Detail, error); }
            }
        }

        /// <summary>
        /// Returns the preprocessor so callers can read its warnings and failure detail afterwards.
        /// </summary>
        private static RollbackFailures Start(Transaction transaction)
        {
            if (transaction.Start() != TransactionStatus.Started) throw new InvalidOperationException("Transaction could not start.");
            RollbackFailures handler = new RollbackFailures();
            // Failures are cleared after rollback, and modal handling is forced.
            transaction.SetFailureHandlingOptions(transaction.GetFailureHandlingOptions().SetFailuresPreprocessor(handler).SetClearAfterRollback(true).SetForcedModalHandling(true));
            return handler;
        }

        /// <summary>
        /// capture may be null; when it is not, recording is switched off in finally even if the
        /// commit throws.
        /// </summary>
        private static void Commit(Transaction transaction, ChangeCapture capture)
        {
            if (capture != null) capture.Recording = true;
            try
            {
                if (transaction.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("Revit rejected the copy transaction.");
            }
            finally { if (capture != null) capture.Recording = false; }
        }

        /// <summary>
        /// Element kinds whose names can collide between documents and that are candidates for
        /// renaming.
        /// </summary>
        private static bool NamedDefinition(Element e)
        { return e is ElementType || e is Family || e is Material || e is Level || e is FillPatternElement || e is AppearanceAssetElement || e is PropertySetElement; }

        /// <summary>
        /// The two opposite type filters together pass every element. Families come first, then
        /// ascending id, so the renaming order is stable.
        /// </summary>
        private static List<Element> Definitions(Document document)
        {
            using (FilteredElementCollector collector = new FilteredElementCollector(document))
                return collector.WherePasses(new LogicalOrFilter(new ElementIsElementTypeFilter(false), new ElementIsElementTypeFilter(true))).Where(NamedDefinition).OrderBy(e => e is Family ? 0 : 1).ThenBy(e => Api.Id(e.Id)).ToList();
        }

        /// <summary>
        /// Gives each renamable definition in a new project a unique temporary name, so that
        /// incoming source definitions never match a staging default by name.
        /// </summary>
        internal static void PrepareEmptyDocument(Document document, CopyDiagnostics diagnostics)
        {
            using (Transaction transaction = new Transaction(document, "Isolate temporary defaults"))
            {
                diagnostics.Step("Starting temporary-default isolation transaction");
                RollbackFailures failures = Start(transaction);
                diagnostics.Step("Collecting temporary definitions");
                foreach (Element definition in Definitions(document))
                {
                    diagnostics.Step("Checking temporary definition " + definition.GetType().FullName + " ID=" + Api.Id(definition.Id));
                    if (DefinitionNames.CanRename(definition))
                    {
                        diagnostics.Step("Renaming temporary definition " + definition.GetType().FullName + " ID=" + Api.Id(definition.Id));
                        // For an element with id 123, the name becomes "__ZENTANOR_TEMP_123_"
                        // followed by the first 8 hex digits of a new GUID.
                        DefinitionNames.Rename(definition, "__ZENTANOR_TEMP_" + Api.Id(definition.Id) + "_" + Guid.NewGuid().ToString("N").Substring(0, 8));
                    }
                }
                diagnostics.Step("Committing temporary-default isolation");
                // On failure, the preprocessor's detail is added to the error message.
                try { Commit(transaction, null); }
                catch (Exception error) { throw new InvalidOperationException("Temporary-default commit failed. " + failures.Detail, error); }
            }
        }

        /// <summary>
        /// Renames staged definitions whose names would clash with the host's and returns
        /// human-readable rename notes.
        /// </summary>
        private static List<string> RenameIncoming(Document staging, Document host, string documentKey, CopyDiagnostics diagnostics)
        {
            diagnostics.Step("Collecting existing host definition names");
            // Host names are compared case-insensitively.
            HashSet<string> existing = new HashSet<string>(Definitions(host).Select(DefinitionNames.Read), StringComparer.OrdinalIgnoreCase);
            List<string> adjustments = new List<string>();
            using (Transaction transaction = new Transaction(staging, "Separate incoming definitions"))
            {
                // The failure handler returned here is not read.
                Start(transaction);
                foreach (Element definition in Definitions(staging))
                {
                    diagnostics.Step("Checking incoming definition " + definition.GetType().FullName + " ID=" + Api.Id(definition.Id));
                    if (!DefinitionNames.CanRename(definition)) continue;
                    string original = DefinitionNames.Read(definition);
                    // The suffix is derived from the source document key plus the type name and
                    // original name, so each definition gets its own suffix input.
                    string suffix = CopyPolicy.IncomingSuffix(documentKey, definition.GetType().FullName + ":" + original, "native-copy");
                    // Levels are flagged separately when reserving a name.
                    string name = IncomingNames.Reserve(original, suffix, existing, definition is Level);
                    if (name != original)
                    {
                        diagnostics.Step("Renaming incoming definition " + definition.GetType().FullName + " ID=" + Api.Id(definition.Id) + "; " + original + " -> " + name);
                        DefinitionNames.Rename(definition, name);
                        // Temporary names from PrepareEmptyDocument are renamed without a note,
                        // since they never belonged to the source.
                        if (!original.StartsWith("__ZENTANOR_TEMP_", StringComparison.Ordinal)) adjustments.Add(definition.GetType().Name + ": " + original + " -> " + name);
                    }
                }
                Commit(transaction, null);
            }
            return adjustments;
        }

        /// <summary>
        /// Maps a source phase to the single host phase with exactly the same name, using a
        /// case-sensitive comparison.
        /// </summary>
        private static ElementId ResolvePhase(Document target, Document source, ElementId id)
        {
            // A non-positive id means no phase, for example an element that was never demolished,
            // and maps to InvalidElementId.
            if (Api.Id(id) <= 0) return ElementId.InvalidElementId;
            Phase original = source.GetElement(id) as Phase;
            // If the id is not a Phase in the source, matches stays empty and the error shows the
            // numeric id.
            List<Phase> matches = target.Phases.Cast<Phase>().Where(p => original != null && p.Name == original.Name).ToList();
            if (matches.Count != 1) throw new InvalidOperationException("Host phase is missing or ambiguous: " + (original == null ? Api.Id(id).ToString() : original.Name));
            return matches[0].Id;
        }

        /// <summary>
        /// Runs inside the preserve transaction and changes phases only when the copy differs from
        /// the mapped source phases.
        /// </summary>
        private static void RestorePhases(LinkScan scan, Element source, Element actual)
        {
            ElementId created = ResolvePhase(scan.Host, scan.Source, source.CreatedPhaseId);
            ElementId demolished = ResolvePhase(scan.Host, scan.Source, source.DemolishedPhaseId);
            if (actual.CreatedPhaseId == created && actual.DemolishedPhaseId == demolished) return;
            if (!actual.ArePhasesModifiable()) throw new InvalidOperationException("Native phase mapping cannot be corrected for " + Api.Id(source.Id));
            // The demolished phase is cleared first, so the created phase can change without
            // conflicting with an existing demolished phase; it is then set to the mapped value.
            if (Api.Id(actual.DemolishedPhaseId) > 0) actual.DemolishedPhaseId = ElementId.InvalidElementId;
            if (actual.CreatedPhaseId != created) actual.CreatedPhaseId = created;
            if (actual.DemolishedPhaseId != demolished) actual.DemolishedPhaseId = demolished;
        }

        /// <summary>
        /// Re-resolves both phases and compares them against the committed host element.
        /// </summary>
        private static void VerifyPhases(LinkScan scan, Element source, Element actual)
        {
            if (actual.CreatedPhaseId != ResolvePhase(scan.Host, scan.Source, source.CreatedPhaseId) || actual.DemolishedPhaseId != ResolvePhase(scan.Host, scan.Source, source.DemolishedPhaseId)) throw new InvalidOperationException("Phase assignment changed for " + Api.Id(source.Id));
        }

        /// <summary>
        /// Checks that each copied element has the same set of material names, for plain and for
        /// painted materials, and that the matched materials show the same.
        /// </summary>
        private static void VerifyMaterials(IList<Element> source, Document target, IDictionary<ElementId, ElementId> map)
        {
            HashSet<string> pairs = new HashSet<string>();
            foreach (Element e in source)
            {
                Element copied = target.GetElement(map[e.Id]);
                // false reads the element's own materials; true reads painted ones.
                foreach (bool paint in new[] { false, true })
                {
                    List<Material> expected = e.GetMaterialIds(paint).Select(id => e.Document.GetElement(id)).OfType<Material>().ToList();
                    // Copied materials are keyed by exact name, because ids differ between
                    // documents.
                    Dictionary<string, Material> actual = copied.GetMaterialIds(paint).Select(id => target.GetElement(id)).OfType<Material>().ToDictionary(m => m.Name, StringComparer.Ordinal);
                    // The count check catches extra materials on the copy that the name lookup
                    // alone would miss.
                    if (expected.Count != actual.Count) throw new InvalidOperationException("Material assignment count changed for " + Api.Id(e.Id));
                    foreach (Material m in expected)
                    {
                        Material copy;
                        if (!actual.TryGetValue(m.Name, out copy)) throw new InvalidOperationException("Material assignment changed: " + m.Name);
                        string pair = Api.Id(m.Id) + ":" + Api.Id(copy.Id);
                        // A source and copy pair shared by several elements has its display
                        // properties compared only once.
                        if (!pairs.Add(pair)) continue;
                        // Color channels, transparency, shininess, smoothness and the shading flag
                        // must all match exactly.
                        if (m.Color.Red != copy.Color.Red || m.Color.Green != copy.Color.Green || m.Color.Blue != copy.Color.Blue || m.Transparency != copy.Transparency || m.Shininess != copy.Shininess || m.Smoothness != copy.Smoothness || m.UseRenderAppearanceForShading != copy.UseRenderAppearanceForShading) throw new InvalidOperationException("Material display properties changed: " + m.Name);
                    }
                }
            }
        }
    }
}
