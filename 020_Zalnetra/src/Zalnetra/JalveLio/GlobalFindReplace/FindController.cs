/*
 * Runs a modeless find-and-replace window against one Revit document, moving all model work into
 * Revit's external-event context. Form buttons call Submit, which stores a command in pending and
 * raises the external event; Execute later consumes it and starts a search job, an apply job or a
 * selection. Long jobs advance one Step per Execute: afterwards a 40 ms WinForms timer sets
 * pending to "Continue" and raises the event again, repeating until the job finishes. The flags
 * closed, cancelled and processing coordinate cancelling, document changes and closing, and
 * Release tears everything down once no request is in flight, with Idling retrying it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace Zalnetra.JalveLio.GlobalFindReplace
{
    internal sealed class FindController : IExternalEventHandler
    {
        private readonly UIApplication application;
        internal readonly Document Document;
        private FindForm form;
        private FindSettings preferences;
        private readonly FindSettings initialPreferences;
        private readonly string preferencesPath;
        private ExternalEvent externalEvent;
        private System.Windows.Forms.Timer continuationTimer;
        private FindJob job;
        private FindApply applyJob;
        private FindSettings query;
        /// <summary>
        /// Command waiting for Execute; while non-null, new submissions and timer ticks are
        /// refused.
        /// </summary>
        private string pending;
        /// <summary>
        /// Message from a failed continuation raise; OnIdling later aborts with it.
        /// </summary>
        private string continuationFailure;
        /// <summary>
        /// processing is true only inside Execute, so OnChanged ignores changes the handler itself
        /// makes and Release defers teardown.
        /// </summary>
        private bool processing, cancelled, closed, idleSubscribed, changedSubscribed, closingSubscribed, eventDisposed;
        private bool formDisposed, settingsAttempted;
        internal bool Released { get; private set; }
        internal bool Closed { get { return closed; } }

        internal FindController(UIApplication app, FindSettings initial = null, string settingsPath = null)
        {
            application = app;
            Document = app.ActiveUIDocument.Document;
            initialPreferences = initial;
            preferencesPath = settingsPath;
        }

        internal void Initialize()
        {
            // Each subscription sets a flag so that Release unsubscribes it exactly once.
            application.Idling += OnIdling; idleSubscribed = true;
            application.Application.DocumentChanged += OnChanged; changedSubscribed = true;
            application.Application.DocumentClosing += OnClosing; closingSubscribed = true;
            externalEvent = ExternalEvent.Create(this);
            // Settings passed to the constructor take precedence over those loaded from
            // preferencesPath.
            preferences = initialPreferences ?? FindSettings.Load(preferencesPath);
            form = new FindForm(preferences);
            continuationTimer = new System.Windows.Forms.Timer { Interval = 40 };
            continuationTimer.Tick += OnContinuation;
            form.SearchRequested += delegate { Submit("Search"); };
            form.ApplyRequested += delegate { Submit("Apply"); };
            form.SelectRequested += delegate { Submit("Select"); };
            // Cancel only sets a flag, which is checked at the start of the next Execute or
            // Continue step.
            form.CancelRequested += delegate { cancelled = true; };
            form.FormClosed += delegate
            {
                // Settings are captured while the form still exists so that Release can save them.
                preferences = form.Settings(); closed = true; cancelled = true;
            };
        }
        internal void Show()
        { if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal; if (!form.Visible) form.Show(new Owner(application.MainWindowHandle)); form.Activate(); }
        private void Submit(string command)
        {
            // Only one request may be in flight; a running job, a queued command or an active
            // Execute all block new commands.
            if (closed || Released || processing || pending != null || job != null || applyJob != null) return;
            if (command == "Search")
            {
                // Building a LiteralReplacement from the query is a trial run: if it throws, the
                // message is shown and no request is raised.
                try { query = form.Settings(); var ignored = new LiteralReplacement(query); }
                catch (Exception ex) { form.SetStatus(ex.Message); return; }
            }
            pending = command; continuationFailure = null; cancelled = false;
            form.SetBusy(true);
            form.SetStatus("Waiting for Revit. Finish or cancel the active native command if necessary.");
            try
            {
                ExternalEventRequest result = externalEvent.Raise();
                // Both Accepted and Pending count as success; any other result throws, and the
                // catch clears pending and re-enables the form.
                if (result != ExternalEventRequest.Accepted && result != ExternalEventRequest.Pending) throw new InvalidOperationException("Revit did not accept the request. Retry when idle.");
            }
            catch (Exception ex) { pending = null; form.SetBusy(false); form.SetStatus(ex.Message); }
        }
        public string GetName()
        { return "Global Find & Replace 0.1.6"; }
        /// <summary>
        /// Requires the controller's document to still be valid and to be the active document,
        /// because results and element ids belong to that document only.
        /// </summary>
        private void Validate()
        { if (!Document.IsValidObject || application.ActiveUIDocument == null || !FindDocumentIdentity.Same(application.ActiveUIDocument.Document, Document)) throw new InvalidOperationException("Return to the document that owns this preview and search again."); }
        public void Execute(UIApplication app)
        {
            // pending is cleared before the work so that a later continuation can be queued; after
            // closing, the command is dropped.
            string command = pending; pending = null; if (command == null || closed) return; processing = true;
            try
            {
                Validate();
                if (cancelled) { Abort(applyJob == null ? "Cancelled before changes." : "Cancelled."); return; }
                if (command == "Search")
                {
                    IEnumerable<ElementId> scope = null; var uiDocument = app.ActiveUIDocument;
                    var initialSelectionIds = uiDocument.Selection.GetElementIds().ToList();
                    // The form is hidden while picking so the user can work in the view; the
                    // finally block shows it again unless the window was closed meanwhile.
                    bool picking = query.Scope == "Pick elements" || query.Scope == "Pick area";
                    if (picking) form.Hide();
                    try
                    {
                        // If picking is cancelled, the original selection is restored and the
                        // exception is rethrown to the outer catch, which aborts with a
                        // picking-cancelled message.
                        try
                        {
                            // "Entire document" leaves scope null.
                            if (query.Scope == "Current selection") scope = initialSelectionIds;
                            else if (query.Scope == "Pick elements") scope = uiDocument.Selection.PickObjects(ObjectType.Element, new FindPickFilter(Document), "Select objects to search").Select(delegate(Reference r) { return r.ElementId; }).Distinct().ToList();
                            else if (query.Scope == "Pick area") scope = uiDocument.Selection.PickElementsByRectangle(new FindPickFilter(Document), "Select an area to search").Select(delegate(Element e) { return e.Id; }).Distinct().ToList();
                            else if (query.Scope != "Entire document") throw new InvalidOperationException("Unsupported search scope.");
                            job = new FindJob(Document, query); job.Begin(scope); form.InvalidatePreview();
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { uiDocument.Selection.SetElementIds(initialSelectionIds); throw; }
                    }
                    finally { if (picking && !closed) { form.Show(); form.Activate(); } }
                    // Runs the first step at once; further steps come from the timer.
                    Continue();
                }
                else if (command == "Apply") { if (Document.IsReadOnly || Document.IsModifiable) throw new InvalidOperationException("An idle writable document is required for replacement."); applyJob = new FindApply(Document, form.CheckedRows(), form.ShowApplyStage, WriteDiagnostic); Continue(); }
                else if (command == "Continue") Continue();
                else if (command == "Select")
                { var ids = form.OwnerRows().Where(delegate(FindRow r) { return !string.IsNullOrEmpty(r.UniqueId) && r.ElementId != 0; }).Select(delegate(FindRow r) { return Document.GetElement(r.UniqueId); }).Where(delegate(Element e) { return e != null; }).Select(delegate(Element e) { return e.Id; }).Distinct().ToList(); app.ActiveUIDocument.Selection.SetElementIds(ids); form.SetBusy(false); form.SetStatus(ids.Count + " owners selected. Definitions/categories/worksets do not have selectable model owners."); }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { Abort("Picking cancelled. Original selection retained; no replacement made."); }
            catch (Exception ex) { Abort(ex.Message); }
            finally { processing = false; ScheduleContinuation(); }
        }
        /// <summary>
        /// Journal write failures are swallowed so that diagnostics cannot interrupt a replacement.
        /// </summary>
        private void WriteDiagnostic(string value)
        { try { application.Application.WriteJournalComment("ZENTANOR Global Find & Replace 0.1.6 | " + value, true); } catch (Exception) { } }

        /// <summary>
        /// The timer runs only while a job exists and nothing blocks another step; otherwise it is
        /// stopped.
        /// </summary>
        private void ScheduleContinuation()
        {
            if (continuationTimer == null) return;
            if (!closed && !Released && continuationFailure == null && pending == null &&
                (job != null || applyJob != null)) { continuationTimer.Start(); return; }
            continuationTimer.Stop();
        }
        /// <summary>
        /// The timer is stopped first so that each tick raises at most one step. If Execute is
        /// still running, the tick reschedules instead of queuing.
        /// </summary>
        private void OnContinuation(object sender, EventArgs args)
        {
            if (continuationTimer == null) return; continuationTimer.Stop();
            if (closed || Released || continuationFailure != null || pending != null || (job == null && applyJob == null)) return;
            if (processing) { ScheduleContinuation(); return; }
            pending = "Continue";
            // A refused raise is stored in continuationFailure and the run is marked cancelled;
            // OnIdling then calls Abort with the message.
            try
            {
                ExternalEventRequest result = externalEvent.Raise();
                if (result != ExternalEventRequest.Accepted && result != ExternalEventRequest.Pending)
                    throw new InvalidOperationException("Revit did not accept continuation. Completed batches are retained.");
            }
            catch (Exception ex)
            { pending = null; continuationFailure = ex.Message; cancelled = true; form.SetStatus(ex.Message); }
        }
        /// <summary>
        /// Advances one batch per call. The controller treats a false return from Step as meaning
        /// work remains; it reports progress and returns, and the timer queues the next round.
        /// Submit's guard means only one of job and applyJob is set at a time.
        /// </summary>
        private void Continue()
        {
            Validate();
            if (cancelled) { Abort(applyJob == null ? "Search cancelled; partial results cannot be applied." : "Cancelled. " + applyJob.Applied + " replacements from committed batches retained."); return; }
            if (job != null)
            {
                if (!job.Step()) { form.SetStatus("Searching: " + job.Processed + " objects processed. " + job.ReadErrors + " read issues. No model changes."); return; }
                // Results and counts are read before Dispose, then handed to the form together
                // with the query.
                var finished = job.Rows; var processed = job.Processed; var finishedReadErrors = job.ReadErrors; job.Dispose(); job = null; form.SetRows(finished, query);
                form.SetBusy(false); form.SetStatus("Search complete: " + finished.Count + " matching names. Filter the results or click a column heading to sort. Check the names to rename. " + finishedReadErrors + " read issues.");
            }
            if (applyJob != null)
            {
                if (!applyJob.Step()) { form.RefreshRows(); form.SetStatus("Replacing: " + applyJob.Processed + " / " + applyJob.Total + " processed; " + applyJob.Applied + " applied, " + applyJob.Failed + " failed. Completed batches are retained if cancelled."); return; }
                // Counts are copied before applyJob is cleared for the final status, for example
                // "12 succeeded | 1 failed".
                int applied = applyJob.Applied; int failed = applyJob.Failed; applyJob = null; form.FinishApply(); form.SetBusy(false);
                form.SetStatus(applied + " succeeded | " + failed + " failed");
            }
        }
        /// <summary>
        /// If disposing the search job throws, the job is kept, the form stays busy and
        /// continuationFailure is set, so OnIdling retries this Abort later. Otherwise the apply
        /// job and pending command are dropped, and an interrupted apply reports how many
        /// replacements from committed batches remain.
        /// </summary>
        private void Abort(string reason)
        { if (continuationTimer != null) continuationTimer.Stop(); if (job != null) { try { job.Dispose(); job = null; } catch (Exception ex) { cancelled = true; continuationFailure = reason; if (form != null && !form.IsDisposed) { form.SetBusy(true); form.SetStatus(reason + " Cleanup pending: " + ex.Message); } return; } } var writing = applyJob != null; int applied = applyJob == null ? 0 : applyJob.Applied; applyJob = null; pending = null; continuationFailure = null; if (form != null && !form.IsDisposed) { if (writing) form.FinishApply(); form.SetBusy(false); form.InvalidatePreview(); form.SetStatus(reason + (writing ? " Committed changes retained: " + applied + "." : "")); } }
        /// <summary>
        /// Releases when the window is closed or gone or the document is invalid. Otherwise it
        /// aborts a failed continuation under the processing flag, so OnChanged ignores any changes
        /// made during the abort.
        /// </summary>
        private void OnIdling(object sender, IdlingEventArgs args)
        { if (closed || form == null || form.IsDisposed || !Document.IsValidObject) { TryRelease(); return; } if (continuationFailure != null && !processing && pending == null) { processing = true; try { Abort(continuationFailure); } finally { processing = false; } } }
        /// <summary>
        /// Any change to this document made outside Execute makes the preview stale, so the current
        /// job is aborted.
        /// </summary>
        private void OnChanged(object sender, DocumentChangedEventArgs args)
        { if (closed || processing || !FindDocumentIdentity.Same(args.GetDocument(), Document)) return; Abort("Document changed. Search again before applying replacements."); }
        /// <summary>
        /// Closing only this controller's document marks it closed and attempts teardown.
        /// </summary>
        private void OnClosing(object sender, DocumentClosingEventArgs args)
        { if (FindDocumentIdentity.Same(args.Document, Document)) { closed = true; cancelled = true; TryRelease(); } }

        /// <summary>
        /// Returns false when teardown was deferred or threw; callers can retry.
        /// </summary>
        internal bool TryRelease()
        { try { Release(); return Released; } catch { return false; } }

        private void Release()
        {
            // closed and cancelled are set even if teardown is deferred, so a queued Execute
            // returns early and OnIdling retries.
            if (Released) return; closed = true; cancelled = true; if (continuationTimer != null) continuationTimer.Stop();
            if (processing || pending != null || (externalEvent != null && externalEvent.IsPending)) return;
            if (job != null) { job.Dispose(); job = null; } applyJob = null;
            // Settings are read from the form before it is closed so that the latest values are
            // saved.
            if (!formDisposed) { if (form != null && !form.IsDisposed) { preferences = form.Settings(); form.SetBusy(false); form.Close(); form.Dispose(); } formDisposed = true; }
            if (changedSubscribed) { application.Application.DocumentChanged -= OnChanged; changedSubscribed = false; }
            if (closingSubscribed) { application.Application.DocumentClosing -= OnClosing; closingSubscribed = false; }
            if (!eventDisposed) { if (externalEvent != null) externalEvent.Dispose(); eventDisposed = true; }
            if (continuationTimer != null) { continuationTimer.Dispose(); continuationTimer = null; }
            // Saving is attempted only once, and failures are ignored.
            if (!settingsAttempted) { settingsAttempted = true; try { if (preferences != null) preferences.Save(preferencesPath); } catch (Exception) { } }
            // Idling is unsubscribed last because it drives the retries until everything else is
            // done.
            if (idleSubscribed) { application.Idling -= OnIdling; idleSubscribed = false; }
            Released = true;
        }
        /// <summary>
        /// Wraps Revit's main window handle so that the form can be shown as an owned window of
        /// Revit.
        /// </summary>
        private sealed class Owner : IWin32Window { private readonly IntPtr handle; internal Owner(IntPtr value) { handle = value; } public IntPtr Handle { get { return handle; } } }
    }
}
