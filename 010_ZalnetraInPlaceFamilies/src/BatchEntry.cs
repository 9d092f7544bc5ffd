/*
 * Runs a modal batch window over the active project, starting from the most recently stored run.
 * Each button runs one step: inspect, create or retry, review, delete passed originals, or switch
 * review visibility. The model-changing steps share one wrapper that writes an audit report and
 * repaints the window. The run, the view to open and the lab flag are closure variables shared by
 * every handler, and once the dialog closes they decide whether the lab window or the review view
 * is opened. BatchPolicy decides from the run's Stage string which buttons are enabled, and
 * BatchFailures logs transaction failures and forces a rollback when any appear.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Rocks.ArrayFamilyByPath;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Zalnetra.InPlaceFamilies
{
    /// <summary>
    /// Holds no state of its own; everything lives in locals of Execute and the closures built
    /// there.
    /// </summary>
    internal static class BatchEntry
    {
        /// <summary>
        /// Returns only after the batch window closes; all model work happens inside click
        /// handlers, and only the follow-up navigation runs after ShowDialog returns.
        /// </summary>
        public static void Execute(UIApplication app)
        {
            // Family documents are rejected along with a missing document, so all code below can
            // assume a project.
            if (app.ActiveUIDocument == null || app.ActiveUIDocument.Document.IsFamilyDocument) throw new InvalidOperationException("Open a Revit project first.");
            Document doc = app.ActiveUIDocument.Document;
            // Null when nothing is stored; refresh then shows "No batch inspection yet" and leaves
            // Create, Review, Delete and the visibility buttons disabled.
            BatchRun run = BatchStore.LoadLatest(doc);
            // Set inside the dialog and read after it closes: a view id makes the review view
            // active afterwards, and openLab hands control to the lab window instead.
            string viewToOpen = null; bool openLab = false;
            using (BatchWindow w = new BatchWindow())
            {
                // Rebuilds the grid and every button state from run; it is called before the
                // dialog opens and after each operation, so the buttons follow the latest stage.
                Action refresh = delegate
                {
                    w.Results.Rows.Clear();
                    if (run != null)
                    {
                        w.Summary.Text = BatchEngine.Summary(run);
                        // Group 0 is shown as a dash, and CanRetry never retries a group 0 item.
                        foreach (BatchItem i in run.Items) w.Results.Rows.Add(i.SourceId, i.Group == 0 ? "-" : i.Group.ToString(), i.Status, i.Detail);
                    }
                    else w.Summary.Text = "Document: " + doc.Title + "\r\nNo batch inspection yet.";
                    bool have = run != null;
                    // True if at least one item in a Created, Reviewed or Cleaned run is Failed,
                    // grouped and has no target; this puts the Create button into retry mode.
                    bool retry = have && run.Items.Any(i => BatchPolicy.CanRetry(run.Stage, i.Status, i.Group, !string.IsNullOrEmpty(i.Target)));
                    // A new inspection is allowed with no run, or at the Inspected or Cleaned
                    // stage.
                    w.Inspect.Enabled = !have || run.Stage == "Inspected" || run.Stage == "Cleaned";
                    // Operator precedence makes this have && ((CanCreate && Count > 0) || retry),
                    // so an inspected run with no items cannot be created but a retryable run can.
                    w.Create.Enabled = have && (BatchPolicy.CanCreate(run.Stage) && run.Items.Count > 0 || retry);
                    w.Create.Text = retry ? "2. Retry Failed" : "2. Create";
                    w.Review.Enabled = have && BatchPolicy.CanReview(run.Stage);
                    // Needs the Reviewed stage and at least one Passed item; for example, Reviewed
                    // with 0 passed keeps Delete disabled.
                    w.Delete.Enabled = have && BatchPolicy.CanRequestDeletion(run.Stage, run.Items.Count(i => i.Status == "Passed"));
                    w.Original.Enabled = w.Replacement.Enabled = w.Both.Enabled = have && !string.IsNullOrEmpty(run.ViewId);
                    // When no source element can still be found in the document, for example after
                    // every original was deleted, the Originals view is disabled.
                    if (have && !run.Items.Any(i => doc.GetElement(i.Source) != null)) w.Original.Enabled = false;
                };
                // Wraps one model operation with a fresh report; on any exception it records the
                // error and reloads the stored run, and in every case it appends item lines, saves
                // the report and refreshes.
                Action<Action<AuditReport>> action = delegate(Action<AuditReport> operation)
                {
                    w.Busy(true);
                    AuditReport report = new AuditReport(doc);
                    try
                    {
                        operation(report);
                        w.Status.Text = "Complete. " + (run == null ? "" : "Stage: " + run.Stage);
                    }
                    catch (Exception ex)
                    {
                        report.Outcome = "BATCH OPERATION STOPPED";
                        report.Messages.Add(ex.ToString());
                        // The in-memory run is kept only when nothing is stored; otherwise the
                        // window shows what was persisted, not the state at the point of failure.
                        BatchRun latest = BatchStore.LoadLatest(doc);
                        if (latest != null) run = latest;
                        w.Status.Text = "Stopped: " + ex.Message;
                    }
                    finally
                    {
                        // Item lines are written whether the operation finished or stopped, so
                        // each report ends with the final status of every item.
                        if (run != null) foreach (BatchItem i in run.Items) report.Messages.Add(i.SourceId + " | " + i.Status + " | target " + i.Target + " | " + i.Detail);
                        try
                        {
                            report.Save();
                        }
                        catch (Exception ex)
                        {
                            // A failed report write only extends the status text; the model
                            // operation's result stands.
                            w.Status.Text += " Report could not be written: " + ex.Message;
                        }
                        w.Busy(false);
                        refresh();
                    }
                };
                // Inspect replaces run with a new object, so the earlier run is no longer shown.
                w.Inspect.Click += delegate { action(delegate(AuditReport r) { run = BatchEngine.Inspect(doc, r, w.Progress); }); };
                w.Create.Click += delegate
                {
                    // Retry mode applies once the stage no longer allows creation, e.g. Reviewed;
                    // at Inspected or Creating the full create path runs.
                    bool retry = run != null && !BatchPolicy.CanCreate(run.Stage);
                    int retryCount = run == null ? 0 : run.Items.Count(i => BatchPolicy.CanRetry(run.Stage, i.Status, i.Group, !string.IsNullOrEmpty(i.Target)));
                    // Cancelling the confirmation returns before any template lookup or model
                    // change.
                    if (run == null || !ZalnetraUi.Confirm(w, "InPlace Families", "Proceed to Creation", (retry ? "Retry only " + retryCount + " originals without replacements? Existing results are preserved.\r\n" : "Create replacements for this inspected scope?\r\n") + BatchEngine.Summary(run) + "\r\nAll originals remain. Existing replacements are reused. No file save.", "Proceed")) return;
                    // Known template names are searched first; the file dialog appears only if
                    // none exists, and cancelling it aborts creation.
                    string template = Entry.FindTemplate(app.Application.FamilyTemplatePath);
                    if (template == null)
                    {
                        using (OpenFileDialog dialog = new OpenFileDialog { Title = "Generic Model family template", Filter = "Revit family template (*.rft)|*.rft", InitialDirectory = app.Application.FamilyTemplatePath })
                        {
                            if (dialog.ShowDialog(w) != DialogResult.OK) return;
                            template = dialog.FileName;
                        }
                    }
                    action(delegate(AuditReport r) { run = retry ? BatchEngine.RetryMissing(doc, run, template, r, w.Progress) : BatchEngine.Create(doc, run, template, r, w.Progress); });
                };
                w.Review.Click += delegate
                {
                    if (run == null || !ZalnetraUi.Confirm(w, "InPlace Families", "Proceed to Check", BatchEngine.Summary(run) + "\r\nCheck current geometry and information, then open the green/red review view? Originals remain.", "Proceed")) return;
                    // viewToOpen is taken from the run returned by Review; if Review throws, this
                    // call does not set it.
                    action(delegate(AuditReport r) { run = BatchEngine.Review(doc, run, r, w.Progress); viewToOpen = run.ViewId; });
                    // The window closes only when a view id is present, so the code after
                    // ShowDialog can activate that view.
                    if (viewToOpen != null) w.Close();
                };
                w.Delete.Click += delegate
                {
                    // This count appears in the prompt as an upper bound ("up to").
                    int passed = run.Items.Count(i => i.Status == "Passed");
                    if (!ZalnetraUi.Confirm(w, "InPlace Families", "Delete Passed Originals", "Delete up to " + passed + " PASSED ORIGINAL in-place instances?\r\nEvery pair is checked again. Any changed, failed or dependent original is kept. Replacements remain. No file save.", "Delete Originals")) return;
                    action(delegate(AuditReport r) { run = BatchEngine.DeletePassed(doc, run, true, r, w.Progress); viewToOpen = run.ViewId; });
                };
                // Re-runs review so results are current, then applies the visibility mode to a
                // clone of the run and saves the clone in one transaction; run points at the clone
                // only after that block completes.
                Action<string> show = delegate(string mode)
                {
                    action(delegate(AuditReport r)
                    {
                        run = BatchEngine.Review(doc, run, r, w.Progress);
                        // Because the clone is changed instead of run, an exception in the update
                        // leaves the reviewed run untouched until the wrapper reloads the stored
                        // one.
                        BatchRun saved = BatchStore.Clone(run);
                        using (Transaction transaction = new Transaction(doc, "InPlace Families - review visibility"))
                        {
                            transaction.Start();
                            Trial.GuardFailures(transaction);
                            BatchReviewView.Update(doc, saved, mode);
                            BatchStore.Save(doc, saved);
                            BatchEngine.Commit(transaction, null);
                        }
                        run = saved;
                        viewToOpen = run.ViewId;
                        // This outcome names the chosen mode: Originals, Replacements or Both.
                        r.Outcome = "REVIEW VISIBILITY: " + mode;
                    });
                    if (viewToOpen != null) w.Close();
                };
                w.Original.Click += delegate { show("Originals"); };
                w.Replacement.Click += delegate { show("Replacements"); };
                w.Both.Click += delegate { show("Both"); };
                // The folder is created first so Explorer opens an existing path; the quotes keep
                // paths with spaces intact.
                w.Folder.Click += delegate { Directory.CreateDirectory(AuditReport.Folder); System.Diagnostics.Process.Start("explorer.exe", "\"" + AuditReport.Folder + "\""); };
                // Reads the current Revit selection with its own report instead of the shared
                // wrapper; this handler sets report.Outcome only when the inspection throws.
                w.Parts.Click += delegate
                {
                    AuditReport report = new AuditReport(doc);
                    w.Busy(true);
                    w.Progress("Inspecting selected assembly; read only.");
                    string message;
                    try
                    {
                        message = PartsInspector.Inspect(doc, app.ActiveUIDocument.Selection.GetElementIds().ToList(), report);
                    }
                    catch (Exception ex)
                    {
                        report.Outcome = "PARTS INSPECTION NOT COMPLETED; NO MODEL CHANGES";
                        message = ex.Message;
                        report.Messages.Add(ex.ToString());
                    }
                    try
                    {
                        report.Save();
                        message += "\r\n\r\nReport: " + report.ReportPath;
                    }
                    catch (Exception ex)
                    {
                        message += "\r\nReport write failed: " + ex.Message;
                    }
                    w.Busy(false);
                    refresh();
                    w.Status.Text = report.Outcome;
                    ZalnetraUi.ShowMessage(w, "InPlace Families", "Parts Inspection - Read Only", message, MessageBoxIcon.Information);
                };
                // Also bypasses the shared wrapper; a cancelled confirmation returns from inside
                // try, so finally still refreshes, but the report is not saved.
                w.Nested.Click += delegate
                {
                    AuditReport report = new AuditReport(doc);
                    string message;
                    try
                    {
                        FamilyInstance source = NestedSample.SelectedSource(doc, app.ActiveUIDocument.Selection.GetElementIds().ToList());
                        if (!ZalnetraUi.Confirm(w, "InPlace Families", "Create Shared Nested Sample", "Original: " + ReFamilyApi.Number(source.Id) + " | " + source.Symbol.Family.Name + "\r\nCreate ONE new parent with five shared geometric parts, then verify geometry and information?\r\nOriginal and existing flat replacements remain. No deletion or file save. Failed proof rolls the sample back.", "Proceed")) return;
                        string template = Entry.FindTemplate(app.Application.FamilyTemplatePath);
                        // Unlike Create, a missing template throws here instead of offering a file
                        // dialog.
                        if (template == null) throw new InvalidOperationException("Generic Model family template was not found.");
                        w.Busy(true);
                        viewToOpen = NestedSample.Create(doc, source, template, true, report, w.Progress);
                        message = "Nested sample passed and retained.\r\nFive shared child instances; original and earlier replacements remain.\r\nThe green review view will open after closing this message.";
                    }
                    catch (Exception ex)
                    {
                        report.Messages.Add(ex.ToString());
                        message = ex.Message;
                        // Outcome is overwritten only when no review was retained, so a retained
                        // sample keeps the outcome already in the report.
                        if (!report.ReviewRetained) report.Outcome = "NESTED SAMPLE NOT RETAINED";
                    }
                    finally
                    {
                        w.Busy(false);
                        refresh();
                    }
                    try
                    {
                        report.Save();
                        message += "\r\n\r\nReport: " + report.ReportPath;
                    }
                    catch (Exception ex)
                    {
                        message += "\r\nReport write failed: " + ex.Message;
                    }
                    w.Status.Text = report.Outcome;
                    ZalnetraUi.ShowMessage(w, "InPlace Families", "Nested Sample", message, MessageBoxIcon.Information);
                    // Closing lets the code after ShowDialog open the view id returned by
                    // NestedSample.Create.
                    if (report.ReviewRetained) w.Close();
                };
                // The window closes without running any operation; the lab opens after ShowDialog
                // returns.
                w.Lab.Click += delegate { openLab = true; w.Close(); };
                refresh();
                // Owner wraps Revit's main window handle so the dialog is parented to Revit.
                w.ShowDialog(new Owner(app.MainWindowHandle));
            }
            // The lab takes precedence over any pending review view.
            if (openLab) { Entry.ExecuteLab(app); return; }
            if (viewToOpen != null)
            {
                try
                {
                    // A missing element or a non-view element gives null and goes to the same
                    // message box as an activation error.
                    Autodesk.Revit.DB.View view = doc.GetElement(viewToOpen) as Autodesk.Revit.DB.View;
                    if (view == null) throw new InvalidOperationException("Review view is missing.");
                    app.ActiveUIDocument.ActiveView = view;
                    // Zooms only the open UI view whose id matches the activated view.
                    foreach (UIView ui in app.ActiveUIDocument.GetOpenUIViews()) if (ui.ViewId == view.Id) ui.ZoomToFit();
                }
                catch (Exception ex) { ZalnetraUi.ShowMessage(new Owner(app.MainWindowHandle), "InPlace Families", "Review Retained", "Results remain in the project. Open the ZENTANOR_InPlace_Batch view manually. " + ex.Message, MessageBoxIcon.Information); }
            }
        }
        /// <summary>
        /// Minimal IWin32Window that carries a raw window handle.
        /// </summary>
        private sealed class Owner : IWin32Window { public Owner(IntPtr handle) { Handle = handle; } public IntPtr Handle { get; private set; } }
    }
    /// <summary>
    /// Record for one original, stored with its run; Status and Detail are plain strings that the
    /// policy and the grid compare and show.
    /// </summary>
    public sealed class BatchItem
    {
        /// <summary>
        /// Passed to Document.GetElement as a string, so it is the element's unique id, not a
        /// numeric id.
        /// </summary>
        public string Source;
        public long SourceId;
        public string SourceType;
        /// <summary>
        /// A null or empty Target counts as "no replacement" in the retry rule.
        /// </summary>
        public string Target;
        public string TargetType;
        /// <summary>
        /// Group 0 is shown as a dash and is never retried.
        /// </summary>
        public int Group;
        public string Mode = "Assembly";
        public List<string> PartTargets = new List<string>();
        public List<string> PartTypes = new List<string>();
        public bool Reused;
        public int SolidCount;
        public double SolidVolume;
        public long CategoryId;
        public long OutputCategory;
        /// <summary>
        /// Starts as Pending; this code compares it with Passed and Failed and sets Ready for
        /// retries.
        /// </summary>
        public string Status = "Pending";
        public string Detail = "";
    }
    /// <summary>
    /// The complete batch state loaded and saved by BatchStore; Stage is a plain string matched
    /// against the values BatchPolicy recognizes.
    /// </summary>
    public sealed class BatchRun
    {
        public int SchemaVersion = 1;
        /// <summary>
        /// A new GUID in "N" format, 32 hex digits without hyphens.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Round-trip ("o") UTC timestamp taken when the run object is constructed.
        /// </summary>
        public string Utc = DateTime.UtcNow.ToString("o");
        public string Stage = "Inspected";
        public string StorageId;
        public string Visibility = "Both";
        /// <summary>
        /// Must be non-empty for the visibility buttons to be enabled, and is resolved with
        /// GetElement after the dialog closes.
        /// </summary>
        public string ViewId;
        public int FamiliesCreated;
        public int TypesCreated;
        public List<string> ReusedFamilies = new List<string>();
        public List<BatchItem> Items = new List<BatchItem>();
    }
    /// <summary>
    /// Failure preprocessor that logs each Revit failure message to the report, tagged with the
    /// stage, and collects the same lines for Description.
    /// </summary>
    internal sealed class BatchFailures : IFailuresPreprocessor
    {
        private readonly AuditReport report;
        private readonly string stage;
        private readonly List<string> details = new List<string>();
        public BatchFailures(AuditReport report, string stage) { this.report = report; this.stage = stage; }
        public string Description { get { return string.Join(" | ", details.ToArray()); } }
        public void Attach(Transaction transaction)
        {
            // Installs this preprocessor with clear-after-rollback and forced modal handling,
            // replacing the transaction's existing failure options.
            transaction.SetFailureHandlingOptions(transaction.GetFailureHandlingOptions().SetFailuresPreprocessor(this).SetClearAfterRollback(true).SetForcedModalHandling(true));
        }
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            IList<FailureMessageAccessor> failures = accessor.GetFailureMessages();
            foreach (FailureMessageAccessor f in failures)
            {
                string detail;
                try
                {
                    detail = f.GetSeverity() + " | " + f.GetFailureDefinitionId().Guid + " | " + f.GetDescriptionText() + " | elements: " + string.Join(",", f.GetFailingElementIds().Select(id => ReFamilyApi.Number(id).ToString()).ToArray()) + " | additional: " + string.Join(",", f.GetAdditionalElementIds().Select(id => ReFamilyApi.Number(id).ToString()).ToArray());
                }
                catch (Exception ex) { detail = "Native failure details unavailable: " + ex.Message; }
                details.Add(detail);
                report.Messages.Add("Revit failure [" + stage + "]: " + detail);
            }
            // Any failure message, warnings included, leads to rollback; with none, processing
            // continues.
            return failures.Count == 0 ? FailureProcessingResult.Continue : FailureProcessingResult.ProceedWithRollBack;
        }
    }
    internal static class BatchPolicy
    {
        /// <summary>
        /// Requires every flag to be true and a non-null id list.
        /// </summary>
        public static bool CanDelete(bool explicitConfirmation, bool freshGeometryAndDataPass, bool sourceEligible, bool targetOwned, IEnumerable<long> actualDeletedIds, long originalId)
        {
            if (!explicitConfirmation || !freshGeometryAndDataPass || !sourceEligible || !targetOwned || actualDeletedIds == null) return false;
            // Duplicates are removed, so {42, 42} for original 42 passes, while {42, 43} or an
            // empty list fails: the deletion must have removed the original and nothing else.
            long[] ids = actualDeletedIds.Distinct().ToArray();
            return ids.Length == 1 && ids[0] == originalId;
        }
        public static bool CanCreate(string stage) { return stage == "Inspected" || stage == "Creating"; }
        public static bool CanReview(string stage) { return stage == "Created" || stage == "Reviewed" || stage == "Cleaned"; }
        public static bool CanRequestDeletion(string stage, int passed) { return stage == "Reviewed" && passed > 0; }
        /// <summary>
        /// Only failed, grouped items without a target qualify, and only after creation has taken
        /// place.
        /// </summary>
        public static bool CanRetry(string stage, string status, int group, bool hasTarget)
        {
            return (stage == "Created" || stage == "Reviewed" || stage == "Cleaned") && status == "Failed" && group > 0 && !hasTarget;
        }
    }
    internal static class BatchRetryPlan
    {
        /// <summary>
        /// Changes qualifying items to Ready in place and returns how many changed; because Ready
        /// no longer matches the Failed rule, a second call in the same stage returns 0.
        /// </summary>
        public static int MarkMissing(BatchRun run)
        {
            int count = 0;
            foreach (BatchItem item in run.Items)
                if (BatchPolicy.CanRetry(run.Stage, item.Status, item.Group, !string.IsNullOrEmpty(item.Target)))
                {
                    item.Status = "Ready"; item.Detail = "Retry requested for missing replacement only."; count++;
                }
            return count;
        }
    }
}
