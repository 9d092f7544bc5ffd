/*
 * Drives a modeless find-and-replace window against one Revit document and routes every model
 * access through a Revit external event. Form buttons store a pending command and raise the event.
 * Execute then runs that command in Revit's API context, starting a search or apply job and
 * stepping it once through Continue. While a job remains, a 40 ms WinForms timer raises the event
 * again with "Continue", so long work runs as batches spread across several API calls. The flags
 * processing, pending, cancelled and closed are shared by the form handlers, the timer, Execute
 * and the Idling, DocumentChanged and DocumentClosing handlers, and a new request is raised only
 * when none is queued or running. Initialize must run before Show, and Release tears everything
 * down once no request is outstanding; Idling retries it until it succeeds.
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
    /// <summary>
    /// Revit calls Execute on this handler whenever externalEvent is raised, which is the only
    /// place the model is read or changed.
    /// </summary>
    internal sealed class FindController : IExternalEventHandler
    {
        private readonly UIApplication application;
        internal readonly Document Document;
        private FindForm form;
        private FindSettings preferences;
        private readonly FindSettings initialPreferences;
        private readonly string preferencesPath;
        /// <summary>
        /// Created in Initialize from this handler and raised by Submit and OnContinuation.
        /// </summary>
        private ExternalEvent externalEvent;
        /// <summary>
        /// OnContinuation stops the timer on entry, so each Start produces at most one tick.
        /// </summary>
        private System.Windows.Forms.Timer continuationTimer;
        /// <summary>
        /// Non-null while a search is running; it is stepped by Continue and disposed when the
        /// search completes or in Abort.
        /// </summary>
        private FindJob job;
        private FindApply applyJob;
        /// <summary>
        /// Settings captured when a search is submitted; the scope and the final SetRows call read
        /// it.
        /// </summary>
        private FindSettings query;
        /// <summary>
        /// Command waiting for Execute; while it is set, Submit and OnContinuation raise nothing.
        /// </summary>
        private string pending;
        /// <summary>
        /// Set when a continuation raise or a job cleanup fails; it blocks further batches until
        /// OnIdling passes it to Abort, which clears it.
        /// </summary>
        private string continuationFailure;
        /// <summary>
        /// True while Execute or the idle-time Abort runs; OnChanged ignores document changes
        /// during that time, so this controller's own edits do not abort it.
        /// </summary>
        private bool processing;
        private bool cancelled;
        private bool closed;
        private bool idleSubscribed;
        /// <summary>
        /// Each subscription and disposal flag lets a repeated Release skip the steps already
        /// finished.
        /// </summary>
        private bool changedSubscribed;
        private bool closingSubscribed;
        private bool eventDisposed;
        private bool formDisposed;
        private bool settingsAttempted;
        internal bool Released { get; private set; }
        internal bool Closed { get { return closed; } }
        /// <summary>
        /// The active document is captured once here; Validate and the document event handlers
        /// compare later documents against it.
        /// </summary>
        internal FindController(UIApplication app, FindSettings initial = null, string settingsPath = null)
        { application = app; Document = app.ActiveUIDocument.Document; initialPreferences = initial; preferencesPath = settingsPath; }
        internal void Initialize()
        {
            application.Idling += OnIdling; idleSubscribed = true;
            application.Application.DocumentChanged += OnChanged; changedSubscribed = true;
            application.Application.DocumentClosing += OnClosing; closingSubscribed = true;
            externalEvent = ExternalEvent.Create(this);
            // Supplied settings take precedence over the ones loaded from preferencesPath.
            preferences = initialPreferences ?? FindSettings.Load(preferencesPath);
            form = new FindForm(preferences);
            continuationTimer = new System.Windows.Forms.Timer(); continuationTimer.Interval = 40; continuationTimer.Tick += OnContinuation;
            form.SearchRequested += delegate { Submit("Search"); };
            form.ApplyRequested += delegate { Submit("Apply"); };
            form.SelectRequested += delegate { Submit("Select"); };
            // Cancel only sets the flag; the next Execute or Continue acts on it, so a batch
            // already running finishes first.
            form.CancelRequested += delegate { cancelled = true; };
            // Settings are read before the form is disposed, so Release can still save them after
            // the user closes the window.
            form.FormClosed += delegate { preferences = form.Settings(); closed = true; cancelled = true; };
        }
        /// <summary>
        /// The form is shown owned by the Revit main window through Owner, after it is restored
        /// from minimized.
        /// </summary>
        internal void Show()
        {
            if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
            if (!form.Visible) form.Show(new Owner(application.MainWindowHandle));
            form.Activate();
        }
        private void Submit(string command)
        {
            // Returns silently while any command is queued, running or still has a job to step.
            if (closed || Released || processing || pending != null || job != null || applyJob != null) return;
            if (command == "Search")
            {
                // The LiteralReplacement is built and discarded, so invalid search settings throw
                // here and their message becomes the status instead of a request.
                try { query = form.Settings(); new LiteralReplacement(query); }
                catch (Exception ex) { form.SetStatus(ex.Message); return; }
            }
            pending = command; continuationFailure = null; cancelled = false; form.SetBusy(true);
            form.SetStatus("Waiting for Revit. Finish or cancel the active native command if necessary.");
            // Both Accepted and Pending mean Execute will run; any other result, or an exception,
            // undoes pending and the busy state.
            try { var request = externalEvent.Raise(); if (request != ExternalEventRequest.Accepted && request != ExternalEventRequest.Pending) throw new InvalidOperationException("Revit did not accept the request. Retry when idle."); }
            catch (Exception ex) { pending = null; form.SetBusy(false); form.SetStatus(ex.Message); }
        }
        /// <summary>
        /// The name Revit reports for this external event handler.
        /// </summary>
        public string GetName()
        {
            return "Global Find & Replace 0.1.6";
        }

        private void Validate()
        {
            // Throws when this document is no longer valid or another document has become active,
            // as decided by FindDocumentIdentity.Same.
            if (!Document.IsValidObject || application.ActiveUIDocument == null || !FindDocumentIdentity.Same(application.ActiveUIDocument.Document, Document)) throw new InvalidOperationException("Return to the document that owns this preview and search again.");
        }
        public void Execute(UIApplication app)
        {
            // pending is taken and cleared first, so OnContinuation can queue the next command
            // while this one runs.
            var command = pending; pending = null; if (command == null || closed) return; processing = true;
            try
            {
                Validate();
                // The message depends on whether an apply job had already started.
                if (cancelled) { Abort(applyJob == null ? "Cancelled before changes." : "Cancelled."); return; }
                if (command == "Search")
                {
                    List<ElementId> ids = null;
            var uidoc = app.ActiveUIDocument;
            var sel = uidoc.Selection.GetElementIds().ToList();
            // For the two pick scopes the form is hidden so the user can pick in the model; the
            // finally block shows it again unless the controller has closed.
            bool pickMode = query.Scope == "Pick elements" || query.Scope == "Pick area";
            if (pickMode) form.Hide();
            try
            {
                // The "Entire document" scope leaves ids null before it is passed to Begin.
                if (query.Scope == "Current selection") ids = sel;
                else if (query.Scope == "Pick elements") ids = uidoc.Selection.PickObjects(ObjectType.Element, new FindPickFilter(Document), "Select objects to search").Select(delegate(Reference r) { return r.ElementId; }).Distinct().ToList();
                else if (query.Scope == "Pick area") ids = uidoc.Selection.PickElementsByRectangle(new FindPickFilter(Document), "Select an area to search").Select(delegate(Element e) { return e.Id; }).Distinct().ToList();
                else if (query.Scope != "Entire document") throw new InvalidOperationException("Unsupported search scope.");
                job = new FindJob(Document, query); job.Begin(ids); form.InvalidatePreview();
            }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { uidoc.Selection.SetElementIds(sel); throw; }
                    finally { if (pickMode && !closed) { form.Show(); form.Activate(); } }
                    // The first batch runs in this same call.
                    Continue();
                }
                else if (command == "Apply")
                {
                    // IsModifiable is true while a transaction is already open, so replacement
                    // needs a writable document with no open transaction.
                    if (Document.IsReadOnly || Document.IsModifiable) throw new InvalidOperationException("An idle writable document is required for replacement.");
                    // The apply job receives the checked rows, a callback that reports each stage
                    // in the form, and the journal writer.
                    applyJob = new FindApply(Document, form.CheckedRows(), delegate(string stage) { form.ShowApplyStage(stage); }, WriteDiagnostic);
                    Continue();
                }
                else if (command == "Continue") { Continue(); }
                else if (command == "Select")
                {
                    // Only rows with a UniqueId and a nonzero ElementId are used; they are
                    // resolved by UniqueId, and missing elements and duplicates are dropped.
                    var selectedRows = form.OwnerRows().Where(delegate(FindRow r) { return !String.IsNullOrEmpty(r.UniqueId) && r.ElementId != 0L; });
                    var ids = selectedRows.Select(delegate(FindRow r) { return Document.GetElement(r.UniqueId); }).Where(delegate(Element e) { return e != null; }).Select(delegate(Element e) { return e.Id; }).Distinct().ToList();
                    // Selecting starts no job, so the busy state is cleared here.
                    app.ActiveUIDocument.Selection.SetElementIds(ids); form.SetBusy(false); form.SetStatus(ids.Count + " owners selected. Definitions/categories/worksets do not have selectable model owners.");
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { Abort("Picking cancelled. Original selection retained; no replacement made."); }
            catch (Exception ex) { Abort(ex.Message); }
            finally { processing = false; ScheduleContinuation(); }
        }

        /// <summary>
        /// Writes a line to the Revit journal; any failure is swallowed so diagnostics cannot
        /// interrupt a replacement.
        /// </summary>
        private void WriteDiagnostic(string value)
        {
            try { application.Application.WriteJournalComment("ZENTANOR Global Find & Replace 0.1.6 | " + value, true); }
            catch (Exception) { }
        }
        private void ScheduleContinuation()
        {
            if (continuationTimer == null)
                return;
            // The timer starts only while a job remains and nothing is closed, released, failed or
            // queued; otherwise it stops.
            if (!closed && !Released && continuationFailure == null && pending == null && (job != null || applyJob != null))
                continuationTimer.Start();
            else
                continuationTimer.Stop();
        }
        private void OnContinuation(object sender, EventArgs args)
        {
            if (continuationTimer == null)
                return;
            continuationTimer.Stop();
            if (closed || Released || continuationFailure != null || pending != null || (job == null && applyJob == null))
                return;
            // If Execute is still running when the tick arrives, the controller waits another tick
            // instead of raising.
            if (processing) { ScheduleContinuation(); return; }
            pending = "Continue";
            try
            {
                var request = externalEvent.Raise();
                if (request != ExternalEventRequest.Accepted && request != ExternalEventRequest.Pending)
                    throw new InvalidOperationException("Revit did not accept continuation. Completed batches are retained.");
            }
            catch (Exception ex)
            {
                pending = null;
                // The failure is recorded and the job is marked cancelled; OnIdling later calls
                // Abort with this message.
                continuationFailure = ex.Message;
                cancelled = true;
                form.SetStatus(ex.Message);
            }
        }
        /// <summary>
        /// Advances the active job by one step per call; a false result from Step means more work
        /// remains, and scheduling the next step is left to ScheduleContinuation.
        /// </summary>
        private void Continue()
        {
            Validate();
            if (cancelled) { Abort(applyJob == null ? "Search cancelled; partial results cannot be applied." : "Cancelled. " + applyJob.Applied + " replacements from committed batches retained."); return; }
            if (job != null)
            {
                if (!job.Step()) { form.SetStatus("Searching: " + job.Processed + " objects processed. " + job.ReadErrors + " read issues. No model changes."); return; }
                // The rows and counts are read first, then the job is disposed and cleared so that
                // ScheduleContinuation stops the timer.
                var rows = job.Rows; var processed = job.Processed; var errors = job.ReadErrors; job.Dispose(); job = null; form.SetRows(rows, query); form.SetBusy(false);
                form.SetStatus("Search complete: " + rows.Count + " matching names. Filter the results or click a column heading to sort. Check the names to rename. " + errors + " read issues.");
            }
            if (applyJob != null)
            {
                if (!applyJob.Step()) { form.RefreshRows(); form.SetStatus("Replacing: " + applyJob.Processed + " / " + applyJob.Total + " processed; " + applyJob.Applied + " applied, " + applyJob.Failed + " failed. Completed batches are retained if cancelled."); return; }
                // The apply job is cleared without disposal; its Applied and Failed counts go into
                // the final status.
                var success = applyJob.Applied; var failed = applyJob.Failed; applyJob = null; form.FinishApply(); form.SetBusy(false);
                form.SetStatus(success + " succeeded | " + failed + " failed");
            }
        }
        /// <summary>
        /// Stops batching and clears the jobs. If disposing the search job throws, the form stays
        /// busy and the reason is stored in continuationFailure, so OnIdling retries this method
        /// later.
        /// </summary>
        private void Abort(string reason)
        {
            if (continuationTimer != null)
                continuationTimer.Stop();
            if (job != null)
            {
                try { job.Dispose(); job = null; }
                catch (Exception ex)
                {
                    cancelled = true;
                    continuationFailure = reason;
                    if (form != null && !form.IsDisposed)
                    {
                        form.SetBusy(true);
                        form.SetStatus(reason + " Cleanup pending: " + ex.Message);
                    }
                    return;
                }
            }
            // The number of applied replacements is read before the apply job is dropped, because
            // committed batches stay in the model.
            var wasApplying = applyJob != null; var success = wasApplying ? applyJob.Applied : 0; applyJob = null; pending = null; continuationFailure = null;
            if (form != null && !form.IsDisposed) { if (wasApplying) form.FinishApply(); form.SetBusy(false); form.InvalidatePreview(); form.SetStatus(reason + (wasApplying ? " Committed changes retained: " + success + "." : "")); }
        }
        private void OnIdling(object sender, IdlingEventArgs args)
        {
            // A closed window or an invalid document triggers release, which repeats on each idle
            // cycle until it succeeds.
            if (closed || form == null || form.IsDisposed || !Document.IsValidObject)
            {
                TryRelease();
                return;
            }
            if (continuationFailure != null && !processing && pending == null)
            {
                // processing is set so OnChanged ignores any document change made during the
                // deferred Abort.
                processing = true;
                try { Abort(continuationFailure); }
                finally { processing = false; }
            }
        }
        private void OnChanged(object sender, DocumentChangedEventArgs args)
        {
            // Changes to other documents, and changes made while this controller is processing,
            // are ignored; any other change to this document invalidates the preview.
            if (closed || processing || !FindDocumentIdentity.Same(args.GetDocument(), Document)) return;
            Abort("Document changed. Search again before applying replacements.");
        }
        private void OnClosing(object sender, DocumentClosingEventArgs args)
        {
            if (FindDocumentIdentity.Same(args.Document, Document))
            {
                closed = true;
                cancelled = true;
                // TryRelease may defer while a request is outstanding; OnIdling then retries it.
                TryRelease();
            }
        }
        internal bool TryRelease()
        {
            // Returns false if Release is deferred or throws; a later call resumes it.
            try { Release(); return Released; }
            catch { return false; }
        }
        private void Release()
        {
            if (Released) return;
            // Setting closed and cancelled first stops any new request or batch.
            closed = true;
            cancelled = true;
            if (continuationTimer != null)
                continuationTimer.Stop();
            // Teardown waits until no request is running, queued or pending in Revit, because
            // Execute still needs the form and the jobs.
            if (processing || pending != null || (externalEvent != null && externalEvent.IsPending))
                return;
            if (job != null) { job.Dispose(); job = null; }
            applyJob = null;
            if (!formDisposed)
            {
                if (form != null && !form.IsDisposed)
                {
                    // The settings are captured from a still-live form before it is closed and
                    // disposed.
                    preferences = form.Settings();
                    form.SetBusy(false);
                    form.Close();
                    form.Dispose();
                }
                formDisposed = true;
            }
            if (changedSubscribed)
            {
                application.Application.DocumentChanged -= OnChanged;
                changedSubscribed = false;
            }
            if (closingSubscribed)
            {
                application.Application.DocumentClosing -= OnClosing;
                closingSubscribed = false;
            }
            if (!eventDisposed)
            {
                if (externalEvent != null)
                    externalEvent.Dispose();
                eventDisposed = true;
            }
            if (continuationTimer != null)
            {
                continuationTimer.Dispose();
                continuationTimer = null;
            }
            if (!settingsAttempted)
            {
                // The settings are saved at most once, and a failure is ignored.
                settingsAttempted = true;
                try { if (preferences != null) preferences.Save(preferencesPath); }
                catch (Exception) { }
            }
            if (idleSubscribed)
            {
                // Idling is unhooked last, so a deferred or partly failed release keeps being
                // retried.
                application.Idling -= OnIdling;
                idleSubscribed = false;
            }
            Released = true;
        }
        /// <summary>
        /// Wraps the Revit main window handle so it can act as the form's owner.
        /// </summary>
        private sealed class Owner : IWin32Window
        {
            private readonly IntPtr handle;
            internal Owner(IntPtr value) { handle = value; }
            public IntPtr Handle { get { return handle; } }
        }
    }
}
