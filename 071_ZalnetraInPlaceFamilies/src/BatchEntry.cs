/*
 * Runs a Revit batch workflow from one modal window: it loads the latest stored batch run for the
 * open project, lists its items, and wires each button to a BatchEngine step (inspect, create or
 * retry, review, delete passed originals, switch review visibility). Every model step goes through
 * one shared wrapper that writes an audit report, reloads the stored run on failure and recomputes
 * button states from BatchPolicy. The dialog only records what to do next; after it closes,
 * Execute either opens the lab or activates the review view. The file also defines a failure
 * preprocessor that logs every Revit failure and rolls the transaction back, the stored run and
 * item records, and the stage rules that gate each button.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.InPlaceFamilies
{
    internal static class BatchEntry
    {
        /// <summary>
        /// Refuses to run without an active project document. The closures below share run,
        /// viewToOpen and openLab; view switching and the lab are handled only after ShowDialog
        /// returns, because handlers just set these and close the window.
        /// </summary>
        public static void Execute(UIApplication app)
        {
            if (app.ActiveUIDocument == null || app.ActiveUIDocument.Document.IsFamilyDocument)
                throw new InvalidOperationException("Open a Revit project first.");

            var doc = app.ActiveUIDocument.Document;
            // Null when nothing has been stored for this document yet; refresh then shows a
            // placeholder summary and leaves only Inspect enabled.
            var run = BatchStore.LoadLatest(doc);
            string viewToOpen = null;
            var openLab = false;

            using (var window = new BatchWindow())
            {
                // Rebuilds the grid and every button's Enabled state from the current run. It runs
                // once before the dialog is shown and again after every operation, so button
                // states always follow the latest stage.
                Action refresh = delegate
                {
                    window.Results.Rows.Clear();
                    if (run != null)
                    {
                        window.Summary.Text = BatchEngine.Summary(run);
                        foreach (var item in run.Items)
                            window.Results.Rows.Add(
                                item.SourceId,
                                item.Group == 0 ? "-" : item.Group.ToString(),
                                item.Status,
                                item.Detail);
                    }
                    else
                    {
                        window.Summary.Text = "Document: " + doc.Title + "\r\n" +
                            "No batch inspection yet.";
                    }

                    var active = run != null;
                    // True when at least one item is retryable. For example, stage "Reviewed" with
                    // an item that is "Failed", has Group 2 and an empty Target qualifies; the
                    // same item with a Target set does not.
                    var retry = active && Enumerable.Any(run.Items, delegate(BatchItem item)
                    {
                        return BatchPolicy.CanRetry(
                            run.Stage,
                            item.Status,
                            item.Group,
                            !string.IsNullOrEmpty(item.Target));
                    });
                    // Once a run reaches Creating, Created or Reviewed, a new inspection is
                    // blocked until the stage is Cleaned.
                    window.Inspect.Enabled = !active || run.Stage == "Inspected" || run.Stage == "Cleaned";
                    // && binds tighter than ||, so this reads (CanCreate and at least one item) or
                    // retry. An empty inspected run therefore keeps Create disabled.
                    window.Create.Enabled = active &&
                        (BatchPolicy.CanCreate(run.Stage) && run.Items.Count > 0 || retry);
                    window.Create.Text = retry ? "2. Retry Failed" : "2. Create";
                    window.Review.Enabled = active && BatchPolicy.CanReview(run.Stage);
                    // Requires stage "Reviewed" and at least one item whose Status is "Passed".
                    window.Delete.Enabled = active && BatchPolicy.CanRequestDeletion(
                        run.Stage,
                        Enumerable.Count(run.Items, delegate(BatchItem item) { return item.Status == "Passed"; }));
                    // A chained assignment, so all three visibility buttons need a stored review
                    // view id.
                    window.Original.Enabled =
                    window.Replacement.Enabled =
                    window.Both.Enabled = active && !string.IsNullOrEmpty(run.ViewId);
                    // Disables Originals when no item's Source string resolves to an element in
                    // the document, for example after every original has been deleted.
                    if (active && !Enumerable.Any(run.Items, delegate(BatchItem item)
                    {
                        return doc.GetElement(item.Source) != null;
                    })) window.Original.Enabled = false;
                };

                // Shared wrapper for model-changing steps: it marks the window busy, gives the
                // step a fresh AuditReport, then always appends one line per item, saves the
                // report, clears busy and refreshes. A failed report save only adds text to the
                // status line.
                Action<Action<AuditReport>> action = delegate(Action<AuditReport> operation)
                {
                    window.Busy(true);
                    var report = new AuditReport(doc);
                    try
                    {
                        operation(report);
                        window.Status.Text = "Complete. " +
                            (run == null ? "" : "Stage: " + run.Stage);
                    }
                    catch (Exception x)
                    {
                        report.Outcome = "BATCH OPERATION STOPPED";
                        report.Messages.Add(x.ToString());
                        // The step may have stored partial progress before throwing, so the
                        // in-memory run is replaced with the stored copy. If nothing is stored,
                        // the current run is kept.
                        var saved = BatchStore.LoadLatest(doc);
                        if (saved != null) run = saved;
                        window.Status.Text = "Stopped: " + x.Message;
                    }
                    finally
                    {
                        if (run != null)
                            foreach (var i in run.Items)
                                report.Messages.Add(i.SourceId + " | " + i.Status + " | target " + i.Target + " | " + i.Detail);
                        try { report.Save(); }
                        catch (Exception x)
                        {
                            window.Status.Text += " Report could not be written: " + x.Message;
                        }
                        window.Busy(false);
                        refresh();
                    }
                };

                window.Inspect.Click += delegate
                {
                    action(delegate(AuditReport r)
                    {
                        // Inspect replaces any previous run with a new one.
                        run = BatchEngine.Inspect(doc, r, window.Progress);
                    });
                };
                window.Create.Click += delegate
                {
                    // Retry mode applies when the stage is past Inspected/Creating; missing only
                    // feeds the confirmation text.
                    var retry = run != null && !BatchPolicy.CanCreate(run.Stage);
                    var missing = run == null ? 0 : Enumerable.Count(run.Items, delegate(BatchItem item)
                    {
                        return BatchPolicy.CanRetry(
                            run.Stage,
                            item.Status,
                            item.Group,
                            !string.IsNullOrEmpty(item.Target));
                    });
                    // Cancelling the confirmation, or having no run, ends the click without
                    // touching the model.
                    if (run == null || !ZalnetraUi.Confirm(window,
                            "InPlace Families",
                            "Proceed to Creation",
                            (retry ? "Retry only " + missing + " originals without replacements? " +
                                "Existing results are preserved." + "\r\n" :
                                "Create replacements for this inspected scope?\r\n") +
                            BatchEngine.Summary(run) +
                            "\r\nAll originals remain. Existing replacements are reused. " +
                            "No file save.",
                            "Proceed")) return;
                    // Falls back to a file picker when no Generic Model template is found;
                    // cancelling the picker aborts creation.
                    var template = Entry.FindTemplate(app.Application.FamilyTemplatePath);
                    if (template == null)
                    {
                        using (var dialog = new OpenFileDialog())
                        {
                            dialog.Title = "Generic Model family template";
                            dialog.Filter = "Revit family template (*.rft)|*.rft";
                            dialog.InitialDirectory = app.Application.FamilyTemplatePath;
                            if (dialog.ShowDialog(window) != DialogResult.OK) return;
                            template = dialog.FileName;
                        }
                    }
                    action(delegate(AuditReport r)
                    {
                        run = retry
                            ? BatchEngine.RetryMissing(doc, run, template, r, window.Progress)
                            : BatchEngine.Create(doc, run, template, r, window.Progress);
                    });
                };
                window.Review.Click += delegate
                {
                    if (run == null || !ZalnetraUi.Confirm(window,
                            "InPlace Families",
                            "Proceed to Check",
                            BatchEngine.Summary(run) +
                            "\r\nCheck current geometry and information, then open the green/red review view? Originals remain.",
                            "Proceed")) return;
                    action(delegate(AuditReport r)
                    {
                        run = BatchEngine.Review(doc, run, r, window.Progress);
                        // Set inside the step, so a step that throws before this line leaves
                        // viewToOpen unchanged.
                        viewToOpen = run.ViewId;
                    });
                    // Closing the window ends ShowDialog, so the view activation after the using
                    // block can run.
                    if (viewToOpen != null) window.Close();
                };
                window.Delete.Click += delegate
                {
                    // Delete is only enabled while a run exists, so run is non-null here. This
                    // count is only used in the prompt; the wording states that each pair is
                    // checked again.
                    var passed = Enumerable.Count(run.Items, delegate(BatchItem item)
                    {
                        return item.Status == "Passed";
                    });
                    if (!ZalnetraUi.Confirm(window,
                            "InPlace Families",
                            "Delete Passed Originals",
                            "Delete up to " + passed + " PASSED ORIGINAL in-place instances?\r\n" +
                            "Every pair is checked again. Any changed, failed or dependent original is kept. " +
                            "Replacements remain. No file save.",
                            "Delete Originals")) return;
                    action(delegate(AuditReport r)
                    {
                        run = BatchEngine.DeletePassed(doc, run, true, r, window.Progress);
                        // The view id is recorded but the window stays open; the view is activated
                        // whenever the dialog is later closed.
                        viewToOpen = run.ViewId;
                    });
                };
                // Re-runs the review, then changes visibility on a clone inside one transaction.
                // run is replaced only after the commit, so a failure leaves the in-memory run
                // unchanged and the wrapper reloads the stored one.
                Action<string> show = delegate(string mode)
                {
                    action(delegate(AuditReport r)
                    {
                        run = BatchEngine.Review(doc, run, r, window.Progress);
                        var working = BatchStore.Clone(run);
                        using (var t = new Transaction(doc, "InPlace Families - review visibility"))
                        {
                            t.Start();
                            // Trial.GuardFailures is attached before any change, so it covers the
                            // whole transaction.
                            Trial.GuardFailures(t);
                            BatchReviewView.Update(doc, working, mode);
                            // The clone with the new visibility mode is stored in the same
                            // transaction as the view update, so both persist or neither does.
                            BatchStore.Save(doc, working);
                            BatchEngine.Commit(t, null);
                        }
                        run = working;
                        viewToOpen = run.ViewId;
                        r.Outcome = "REVIEW VISIBILITY: " + mode;
                    });
                    if (viewToOpen != null) window.Close();
                };
                window.Original.Click += delegate { show("Originals"); };
                window.Replacement.Click += delegate { show("Replacements"); };
                window.Both.Click += delegate { show("Both"); };
                // Creates the report folder first, so Explorer has an existing path to open.
                window.Folder.Click += delegate
                {
                    Directory.CreateDirectory(AuditReport.Folder);
                    Process.Start("explorer.exe", "\"" + AuditReport.Folder + "\"");
                };
                // Read-only inspection of the current selection. It bypasses the shared wrapper,
                // so the run is neither reloaded nor changed; errors become the message text and
                // the report is saved separately.
                window.Parts.Click += delegate
                {
                    var report = new AuditReport(doc);
                    window.Busy(true);
                    window.Progress("Inspecting selected assembly; read only.");
                    string text;
                    try
                    {
                        text = PartsInspector.Inspect(doc,
                            app.ActiveUIDocument.Selection.GetElementIds().ToList(),
                            report);
                    }
                    catch (Exception x)
                    {
                        report.Outcome = "PARTS INSPECTION NOT COMPLETED; NO MODEL CHANGES";
                        text = x.Message;
                        report.Messages.Add(x.ToString());
                    }
                    try
                    {
                        report.Save();
                        text += "\r\n\r\nReport: " + report.ReportPath;
                    }
                    catch (Exception x) { text += "\r\nReport write failed: " + x.Message; }
                    window.Busy(false);
                    refresh();
                    window.Status.Text = report.Outcome;
                    ZalnetraUi.ShowMessage(window, "InPlace Families",
                        "Parts Inspection - Read Only", text, MessageBoxIcon.Information);
                };
                // Builds one nested sample from the selected original. Errors from selection,
                // template lookup or creation all land in the catch and are shown as a message.
                window.Nested.Click += delegate
                {
                    var report = new AuditReport(doc);
                    string text;
                    try
                    {
                        var original = NestedSample.SelectedSource(
                            doc,
                            app.ActiveUIDocument.Selection.GetElementIds().ToList());
                        // Returning here still runs the finally block (Busy(false) and refresh)
                        // but skips the report save and the message.
                        if (!ZalnetraUi.Confirm(window,
                                "InPlace Families",
                                "Create Shared Nested Sample",
                                "Original: " + original.Id.Number() + " | " + original.Symbol.Family.Name +
                                "\r\nCreate ONE new parent with five shared geometric parts, then verify geometry and information?\r\n" +
                                "Original and existing flat replacements remain. No deletion or file save. Failed proof rolls the sample back.",
                                "Proceed")) return;
                        var template = Entry.FindTemplate(app.Application.FamilyTemplatePath);
                        if (template == null)
                            throw new InvalidOperationException("Generic Model family template was not found.");
                        window.Busy(true);
                        viewToOpen = NestedSample.Create(doc, original, template, true, report, window.Progress);
                        text = "Nested sample passed and retained.\r\n" +
                            "Five shared child instances; original and earlier replacements remain.\r\n" +
                            "The green review view will open after closing this message.";
                    }
                    catch (Exception x)
                    {
                        report.Messages.Add(x.ToString());
                        text = x.Message;
                        // A retained review keeps the outcome already set on the report; otherwise
                        // the outcome records that nothing was kept.
                        if (!report.ReviewRetained)
                            report.Outcome = "NESTED SAMPLE NOT RETAINED";
                    }
                    finally
                    {
                        window.Busy(false);
                        refresh();
                    }
                    try
                    {
                        report.Save();
                        text += "\r\n\r\nReport: " + report.ReportPath;
                    }
                    catch (Exception x) { text += "\r\nReport write failed: " + x.Message; }
                    window.Status.Text = report.Outcome;
                    ZalnetraUi.ShowMessage(window,
                        "InPlace Families",
                        "Nested Sample",
                        text,
                        MessageBoxIcon.Information);
                    // Closes only when a review was retained, so the view id returned by
                    // NestedSample.Create gets activated after the dialog ends.
                    if (report.ReviewRetained) window.Close();
                };
                // The lab is opened after the dialog has closed, not from inside the handler.
                window.Lab.Click += delegate { openLab = true; window.Close(); };
                refresh();
                // Owner wraps Revit's main window handle so the dialog is parented to Revit.
                window.ShowDialog(new Owner(app.MainWindowHandle));
            }

            // The lab takes precedence; a pending review view is not opened in that case.
            if (openLab) { Entry.ExecuteLab(app); return; }
            if (viewToOpen != null)
            {
                try
                {
                    // viewToOpen is a string, so it is resolved through the GetElement(string)
                    // overload.
                    var view = doc.GetElement(viewToOpen) as Autodesk.Revit.DB.View;
                    if (view == null) throw new InvalidOperationException("Review view is missing.");
                    app.ActiveUIDocument.ActiveView = view;
                    // Zooms only the open UI view that shows the activated review view.
                    foreach (var ui in app.ActiveUIDocument.GetOpenUIViews())
                        if (ui.ViewId == view.Id) ui.ZoomToFit();
                }
                catch (Exception x)
                {
                    // Any failure to open the view is reported as information; stored results are
                    // not affected.
                    ZalnetraUi.ShowMessage(new Owner(app.MainWindowHandle),
                        "InPlace Families",
                        "Review Retained",
                        "Results remain in the project. Open the ZENTANOR_InPlace_Batch view manually. " +
                        x.Message,
                        MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Minimal IWin32Window that carries only a native handle, used to parent WinForms dialogs
        /// to Revit.
        /// </summary>
        private sealed class Owner : IWin32Window
        {
            public Owner(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; private set; }
        }
    }

    /// <summary>
    /// Transaction failure preprocessor. It logs every failure message, tagged with the stage name,
    /// to both its own list and the audit report, and rolls back if any message is present,
    /// warnings included.
    /// </summary>
    internal sealed class BatchFailures : IFailuresPreprocessor
    {
        private readonly AuditReport report;
        private readonly string stage;
        private readonly List<string> details = new List<string>();
        public BatchFailures(AuditReport report, string stage)
        { this.report = report; this.stage = stage; }
        /// <summary>
        /// All logged failure lines joined with " | "; empty when nothing has failed.
        /// </summary>
        public string Description { get { return string.Join(" | ", details.ToArray()); } }
        /// <summary>
        /// Rollback clears the failures, and forced modal handling makes Revit run failure
        /// processing at commit instead of deferring it.
        /// </summary>
        public void Attach(Transaction transaction)
        {
            transaction.SetFailureHandlingOptions(
                transaction.GetFailureHandlingOptions()
                    .SetFailuresPreprocessor(this)
                    .SetClearAfterRollback(true).SetForcedModalHandling(true));
        }
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            var failures = accessor.GetFailureMessages();
            foreach (var failure in failures)
            {
                string text;
                // Each failure is read inside its own try, so one unreadable message still
                // produces a line and does not stop the loop.
                try
                {
                    var severity = failure.GetSeverity().ToString();
                    var definition = failure.GetFailureDefinitionId().Guid;
                    var failing = failure.GetFailingElementIds().Select(delegate(ElementId id) { return id.Number().ToString(); }).ToArray();
                    var additional = failure.GetAdditionalElementIds().Select(delegate(ElementId id) { return id.Number().ToString(); }).ToArray();
                    text = severity + " | " + definition + " | " + failure.GetDescriptionText() +
                        " | elements: " + string.Join(",", failing) +
                        " | additional: " + string.Join(",", additional);
                }
                catch (Exception x) { text = "Native failure details unavailable: " + x.Message; }
                details.Add(text);
                report.Messages.Add("Revit failure [" + stage + "]: " + text);
            }
            // Continue only when there are no failures at all; a single warning is enough to
            // trigger ProceedWithRollBack.
            return failures.Count == 0
                ? FailureProcessingResult.Continue
                : FailureProcessingResult.ProceedWithRollBack;
        }
    }

    /// <summary>
    /// One original and its replacement. Source is a string id resolved with GetElement, and an
    /// empty Target means no replacement exists. Group 0 is shown as "-" and is never retried.
    /// Status values used here are Pending (the default), Ready, Failed and Passed.
    /// </summary>
    public sealed class BatchItem
    {
        public string Source;
        public long SourceId;
        public string SourceType;
        public string Target;
        public string TargetType;
        public int Group;
        public bool Reused;
        public int SolidCount;
        public double SolidVolume;
        public long CategoryId;
        public long OutputCategory;
        public string Status = "Pending";
        public string Detail = "";
        public string Mode = "Assembly";
        public List<string> PartTargets = new List<string>();
        public List<string> PartTypes = new List<string>();
    }

    /// <summary>
    /// Stored state of one batch. Id is a 32-digit hex GUID ("N" format) and Utc is a round-trip
    /// ISO 8601 timestamp ("o"). Stage values checked here are Inspected, Creating, Created,
    /// Reviewed and Cleaned; ViewId holds the review view's string id.
    /// </summary>
    public sealed class BatchRun
    {
        public int SchemaVersion = 1;
        public string Id = Guid.NewGuid().ToString("N");
        public string Utc = DateTime.UtcNow.ToString("o");
        public string Stage = "Inspected";
        public string Visibility = "Both";
        public string StorageId;
        public string ViewId;
        public int FamiliesCreated;
        public int TypesCreated;
        public List<string> ReusedFamilies = new List<string>();
        public List<BatchItem> Items = new List<BatchItem>();
    }

    /// <summary>
    /// Deterministic safety rules.
    /// </summary>
    internal static class BatchPolicy
    {
        /// <summary>
        /// Every flag must be true and exactly one distinct id may have been deleted, equal to the
        /// original. For original 5: {5,5} passes, {5,7} fails, and an empty list fails.
        /// </summary>
        public static bool CanDelete(
            bool explicitConfirmation,
            bool freshGeometryAndDataPass,
            bool sourceEligible,
            bool targetOwned,
            IEnumerable<long> actualDeletedIds,
            long originalId)
        {
            if (!explicitConfirmation || !freshGeometryAndDataPass || !sourceEligible ||
                !targetOwned || actualDeletedIds == null) return false;
            var deleted = actualDeletedIds.Distinct().ToArray();
            return deleted.Length == 1 && deleted[0] == originalId;
        }

        /// <summary>
        /// Creating counts as well as Inspected, so an interrupted creation stays resumable.
        /// </summary>
        public static bool CanCreate(string stage)
        { return stage == "Inspected" || stage == "Creating"; }

        /// <summary>
        /// Cleaned is included, so review stays available after deleting originals.
        /// </summary>
        public static bool CanReview(string stage)
        {
            return stage == "Created" || stage == "Reviewed" || stage == "Cleaned";
        }

        /// <summary>
        /// Deletion can only be requested from Reviewed, and only when passed is at least 1.
        /// </summary>
        public static bool CanRequestDeletion(string stage, int passed)
        { return stage == "Reviewed" && passed > 0; }

        /// <summary>
        /// All four conditions are required. For example, ("Cleaned", "Failed", 1, false) is
        /// retryable, but ("Inspected", "Failed", 1, false) is not, because the stage must be past
        /// creation.
        /// </summary>
        public static bool CanRetry(string stage, string status, int group, bool hasTarget)
        {
            return (stage == "Created" || stage == "Reviewed" || stage == "Cleaned") &&
                status == "Failed" && group > 0 && !hasTarget;
        }
    }

    /// <summary>Applies retry rules without removing existing audit rows.</summary>
    internal static class BatchRetryPlan
    {
        /// <summary>
        /// Sets every retryable item to Ready with a retry note and returns how many changed. The
        /// stage and the other items stay as they were. For example, three Failed items where one
        /// already has a Target returns 2.
        /// </summary>
        public static int MarkMissing(BatchRun run)
        {
            var count = 0;
            foreach (var item in run.Items)
                if (BatchPolicy.CanRetry(
                        run.Stage,
                        item.Status,
                        item.Group,
                        !string.IsNullOrEmpty(item.Target)))
                {
                    item.Status = "Ready";
                    item.Detail = "Retry requested for missing replacement only.";
                    count++;
                }
            return count;
        }
    }
}
