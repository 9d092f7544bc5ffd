/*
 * Shows check runs in one modeless results form and carries the form's actions back into Revit's
 * API context. The form calls Request, which queues a ZalnetraCheckExternalRequest with the
 * dispatcher; the dispatcher raises the ExternalEvent through RaiseExternalEvent. When Revit later
 * calls Execute, every queued request is drained and run against the active document. The
 * controller is a lazily created singleton. Shutdown detaches it, and a disposed flag then makes
 * every entry point do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Rocks.ArrayFamilyByPath.ModelCheck.Core;
using Rocks.ArrayFamilyByPath.ModelCheck.UI;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Services
{
    internal sealed class ZalnetraCheckExternalRequest
    {
        public ZalnetraCheckExternalRequest(
            ZalnetraCheckExternalAction action,
            ZalnetraCheckRun run,
            IEnumerable<ElementId> elementIds)
        {
            Action = action;
            Run = run;
            // The target document always comes from the run, so a request for a null run has no
            // document and fails the liveness check in ExecuteOne.
            Document = run == null ? null : run.Document;
            // Null ids are removed and the rest are copied into a list, so later changes to the
            // caller's sequence do not affect the queued request.
            ElementIds = (elementIds ?? Enumerable.Empty<ElementId>())
                .Where(id => id != null)
                .ToList();
        }

        public ZalnetraCheckExternalAction Action { get; private set; }
        public ZalnetraCheckRun Run { get; private set; }
        public Document Document { get; private set; }
        public IList<ElementId> ElementIds { get; private set; }
    }

    internal sealed class ZalnetraCheckModelessController : IExternalEventHandler
    {
        private static readonly object SyncRoot = new object();
        private static ZalnetraCheckModelessController instance;

        private readonly ExternalEvent externalEvent;
        private readonly PendingRequestDispatcher<ZalnetraCheckExternalRequest> requests;

        private ModelCheckResultsForm form;
        private ZalnetraCheckRun displayedRun;
        private bool disposed;

        private ZalnetraCheckModelessController()
        {
            // One ExternalEvent serves every action. The request queue, not the event, carries
            // what to do.
            externalEvent = ExternalEvent.Create(this);
            requests = new PendingRequestDispatcher<ZalnetraCheckExternalRequest>(RaiseExternalEvent);
        }

        public static ZalnetraCheckModelessController Initialize()
        {
            lock (SyncRoot)
            {
                // Initialize returns the same controller on every call until Shutdown clears the
                // static field.
                if (instance == null)
                    instance = new ZalnetraCheckModelessController();
                return instance;
            }
        }

        public static void HandleDocumentClosing(Document document)
        {
            ZalnetraCheckModelessController current;
            // Only the read of the instance is locked. The per-document cleanup runs outside the
            // lock.
            lock (SyncRoot)
                current = instance;

            if (current != null)
                current.CloseDocument(document);
        }

        public static void Shutdown()
        {
            ZalnetraCheckModelessController current;
            lock (SyncRoot)
            {
                current = instance;
                // The field is cleared under the lock, so a later Initialize builds a fresh
                // controller, while the old one is disposed outside the lock.
                instance = null;
            }

            if (current != null)
                current.DisposeController();
        }

        public void ShowRun(ZalnetraCheckRun selectedRun)
        {
            if (disposed || selectedRun == null || !RevitDocumentIdentity.IsLive(selectedRun.Document))
                return;

            displayedRun = selectedRun;
            // A closed form is replaced with a new one. An open form is rebound to the selected
            // run, restored if minimized and brought forward.
            if (form == null || form.IsDisposed)
            {
                form = new ModelCheckResultsForm(this, displayedRun);
                form.FormClosed += OnFormClosed;
                form.Show();
                return;
            }

            form.BindRun(displayedRun);
            if (form.WindowState == FormWindowState.Minimized)
                form.WindowState = FormWindowState.Normal;
            form.Show();
            form.BringToFront();
        }

        public bool Request(ZalnetraCheckExternalAction action, IEnumerable<ElementId> elementIds)
        {
            // The displayed run is read once, so the checks and the queued request use the same
            // run.
            var run = displayedRun;
            if (disposed || run == null || !RevitDocumentIdentity.IsLive(run.Document))
            {
                ReportForRun(run, "This check is no longer available.");
                return false;
            }

            var request = new ZalnetraCheckExternalRequest(action, run, elementIds);
            // The request travels to Revit through the dispatcher. When the dispatcher does not
            // accept it, the form bound to this run shows a retry message.
            var accepted = requests.Submit(request);
            if (!accepted)
                ReportForRun(run, "Revit did not accept the requested action. Please try again.");

            return accepted;
        }

        public void Execute(UIApplication application)
        {
            if (disposed)
                return;

            ZalnetraCheckExternalRequest request;
            // One raised event drains every request queued so far, so several quick clicks can be
            // handled in a single Execute call.
            while (requests.TryTake(out request))
                ExecuteOne(application, request);
        }

        public string GetName()
        {
            return "ZALNETRA Zalnetra Check";
        }

        private void ExecuteOne(UIApplication application, ZalnetraCheckExternalRequest request)
        {
            try
            {
                var uiDocument = application == null ? null : application.ActiveUIDocument;
                var document = uiDocument == null ? null : uiDocument.Document;
                // Actions only run when the active document is the same live document the run was
                // made in. Otherwise the form is told to open that document.
                if (request == null ||
                    request.Run == null ||
                    !RevitDocumentIdentity.IsLive(request.Document) ||
                    !RevitDocumentIdentity.AreSame(document, request.Document))
                {
                    ReportForRun(request == null ? null : request.Run, "Open the document used by this check before running this action.");
                    return;
                }

                if (request.Action == ZalnetraCheckExternalAction.Select)
                {
                    // Select replaces the current selection with exactly the request's ids; an
                    // empty list clears it.
                    uiDocument.Selection.SetElementIds(request.ElementIds);
                }
                else if (request.Action == ZalnetraCheckExternalAction.Show)
                {
                    // Show is skipped for an empty id list.
                    if (request.ElementIds.Count > 0)
                        uiDocument.ShowElements(request.ElementIds);
                }
                else if (request.Action == ZalnetraCheckExternalAction.Reevaluate)
                {
                    // Reevaluate reruns the engine with CloneForHistory of the run's stored
                    // options and with the run's original reference point and candidate ids. It
                    // then merges the new results into the same run object through Reconcile.
                    var historyOptions = request.Run.Options.CloneForHistory();
                    var context = new CheckContext(
                        application,
                        historyOptions,
                        request.Run.ReferencePoint,
                        request.Run.CandidateIds);
                    var results = new ModelCheckEngine().Run(context);
                    request.Run.Reconcile(results);
                    // The form is refreshed only if it is still bound to the run that was
                    // re-evaluated.
                    if (form != null && !form.IsDisposed && form.IsBoundTo(request.Run))
                        form.RefreshResults();
                }
            }
            catch (Exception exception)
            {
                // Any failure becomes a status line on the form bound to the run.
                ReportForRun(
                    request == null ? null : request.Run,
                    "The requested action could not complete. " + exception.Message);
            }
        }

        private PendingRequestRaiseResult RaiseExternalEvent()
        {
            if (disposed)
                return PendingRequestRaiseResult.Rejected;

            var raiseResult = externalEvent.Raise();
            // Accepted and Pending pass through to the dispatcher. Every other
            // ExternalEventRequest value maps to Rejected.
            switch (raiseResult)
            {
                case ExternalEventRequest.Accepted:
                    return PendingRequestRaiseResult.Accepted;
                case ExternalEventRequest.Pending:
                    return PendingRequestRaiseResult.Pending;
                default:
                    return PendingRequestRaiseResult.Rejected;
            }
        }

        private void CloseDocument(Document document)
        {
            if (document == null)
                return;

            // Queued requests for the closing document are cancelled whether or not the form
            // currently shows one of its runs.
            requests.Cancel(request => RevitDocumentIdentity.AreSame(request.Document, document));

            if (displayedRun == null || !RevitDocumentIdentity.AreSame(displayedRun.Document, document))
                return;

            displayedRun = null;
            // Closing the form also triggers OnFormClosed, which cancels that run's requests and
            // clears the form field.
            if (form != null && !form.IsDisposed)
                form.Close();
        }

        private void OnFormClosed(object sender, FormClosedEventArgs args)
        {
            var closedForm = sender as ModelCheckResultsForm;
            var closedRun = closedForm == null ? null : closedForm.BoundRun;
            if (closedRun != null)
                requests.Cancel(request => object.ReferenceEquals(request.Run, closedRun));

            // References are cleared only when they still point at the closed form and its run. A
            // form closing after a newer form replaced it leaves the newer state untouched.
            if (ReferenceEquals(form, closedForm))
                form = null;
            if (ReferenceEquals(displayedRun, closedRun))
                displayedRun = null;
        }

        private void ReportForRun(ZalnetraCheckRun run, string message)
        {
            // A message reaches the form only if the form is bound to that run. Otherwise,
            // including for a null run with no bound form, it is dropped.
            if (form != null && !form.IsDisposed && form.IsBoundTo(run))
                form.ShowStatus(message);
        }

        private void DisposeController()
        {
            if (disposed)
                return;

            // The flag is set before the cleanup, so an Execute or raise that arrives during
            // disposal returns early.
            disposed = true;
            requests.Clear();
            displayedRun = null;
            if (form != null && !form.IsDisposed)
                form.Close();
            form = null;
            // The form is closed before the ExternalEvent is disposed.
            externalEvent.Dispose();
        }
    }
}
