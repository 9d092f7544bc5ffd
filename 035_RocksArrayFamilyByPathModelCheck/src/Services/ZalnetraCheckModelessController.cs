/*
 * Carries out actions chosen in the modeless results window inside Revit's API context. The window
 * calls Request, which builds a request from the displayed run and element ids and submits it to a
 * pending-request dispatcher. The dispatcher raises a single ExternalEvent, and Revit later calls
 * Execute, which takes each queued request and performs it against the active document. One
 * process-wide instance owns the window and the run it shows. Closing a document, closing the
 * window and shutting down each cancel the requests tied to what went away.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Rocks.ArrayFamilyByPath.ModelCheck.Core;
using Rocks.ArrayFamilyByPath.ModelCheck.UI;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Services
{
    internal sealed class ZalnetraCheckModelessController : IExternalEventHandler
    {
        /// <summary>
        /// Guards only the singleton field. Instance state is used without it.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static ZalnetraCheckModelessController instance;

        private readonly ExternalEvent externalEvent;
        private readonly PendingRequestDispatcher<ZalnetraCheckExternalRequest> requests;
        private ModelCheckResultsForm form;
        private ZalnetraCheckRun displayedRun;
        /// <summary>
        /// Set by DisposeController. After that, ShowRun and Execute do nothing, Request returns
        /// false, and raising reports Rejected.
        /// </summary>
        private bool disposed;

        private ZalnetraCheckModelessController()
        {
            // Registers this object as the handler Revit calls through Execute. The dispatcher
            // gets RaiseExternalEvent as its way to trigger that call.
            externalEvent = ExternalEvent.Create(this);
            requests = new PendingRequestDispatcher<ZalnetraCheckExternalRequest>(RaiseExternalEvent);
        }

        /// <summary>
        /// Creates the single instance on first call and returns that same instance until Shutdown
        /// resets it.
        /// </summary>
        public static ZalnetraCheckModelessController Initialize()
        {
            lock (SyncRoot)
            {
                if (instance == null)
                {
                    instance = new ZalnetraCheckModelessController();
                }

                return instance;
            }
        }

        public static void HandleDocumentClosing(Document document)
        {
            ZalnetraCheckModelessController currentInstance;
            lock (SyncRoot)
            {
                // The instance is read under the lock but used outside it, so the lock is not held
                // while the window closes.
                currentInstance = instance;
            }

            if (currentInstance != null)
            {
                currentInstance.CloseDocument(document);
            }
        }

        public static void Shutdown()
        {
            ZalnetraCheckModelessController currentInstance;
            lock (SyncRoot)
            {
                // Clearing the field before disposing means a later Initialize builds a fresh
                // controller rather than returning the disposed one.
                currentInstance = instance;
                instance = null;
            }

            if (currentInstance != null)
            {
                currentInstance.DisposeController();
            }
        }

        public void ShowRun(ZalnetraCheckRun selectedRun)
        {
            if (disposed || selectedRun == null || !RevitDocumentIdentity.IsLive(selectedRun.Document))
            {
                return;
            }

            displayedRun = selectedRun;
            // A new window is made when none exists or the old one was disposed. Otherwise the
            // existing window is rebound, restored if minimized, and brought forward.
            if (form == null || form.IsDisposed)
            {
                form = new ModelCheckResultsForm(this, displayedRun);
                form.FormClosed += OnFormClosed;
                form.Show();
                return;
            }

            form.BindRun(displayedRun);
            if (form.WindowState == System.Windows.Forms.FormWindowState.Minimized)
            {
                form.WindowState = System.Windows.Forms.FormWindowState.Normal;
            }

            form.Show();
            form.BringToFront();
        }

        public bool Request(ZalnetraCheckExternalAction action, System.Collections.Generic.IEnumerable<ElementId> elementIds)
        {
            // The displayed run is read once, so the validity checks and the new request refer to
            // the same run.
            ZalnetraCheckRun requestRun = displayedRun;
            if (disposed || requestRun == null || !RevitDocumentIdentity.IsLive(requestRun.Document))
            {
                ReportForRun(requestRun, "This check is no longer available.");
                return false;
            }

            var request = new ZalnetraCheckExternalRequest(action, requestRun, elementIds);
            // On refusal, the status message appears only if the window still shows this run.
            bool accepted = requests.Submit(request);
            if (!accepted)
            {
                ReportForRun(requestRun, "Revit did not accept the requested action. Please try again.");
            }

            return accepted;
        }

        public void Execute(UIApplication application)
        {
            if (disposed)
            {
                return;
            }

            ZalnetraCheckExternalRequest request;
            // Keeps taking requests until the queue is empty, so everything queued before this
            // callback is handled in it.
            while (requests.TryTake(out request))
            {
                ExecuteOne(application, request);
            }
        }

        public string GetName()
        {
            return "ZALNETRA Zalnetra Check";
        }

        private void ExecuteOne(UIApplication application, ZalnetraCheckExternalRequest request)
        {
            try
            {
                UIDocument uiDocument = application == null ? null : application.ActiveUIDocument;
                Document activeDocument = uiDocument == null ? null : uiDocument.Document;
                // Every action requires the run's document to be live and to be the active
                // document, because selection and showing go through the active UI document and
                // re-evaluation uses this application.
                if (request == null || request.Run == null ||
                    !RevitDocumentIdentity.IsLive(request.Document) ||
                    !RevitDocumentIdentity.AreSame(activeDocument, request.Document))
                {
                    ReportForRun(
                        request == null ? null : request.Run,
                        "Open the document used by this check before running this action.");
                    return;
                }

                if (request.Action == ZalnetraCheckExternalAction.Select)
                {
                    uiDocument.Selection.SetElementIds(request.ElementIds);
                    return;
                }

                if (request.Action == ZalnetraCheckExternalAction.Show)
                {
                    // ShowElements is skipped when the id list is empty.
                    if (request.ElementIds.Count > 0)
                    {
                        uiDocument.ShowElements(request.ElementIds);
                    }

                    return;
                }

                if (request.Action == ZalnetraCheckExternalAction.Reevaluate)
                {
                    // Re-runs the checks with the run's stored options, reference point and
                    // candidate ids, not the current session settings. It then reconciles the run
                    // with the new results.
                    CheckOptions historicalOptions = request.Run.Options.CloneForHistory();
                    var context = new CheckContext(
                        application,
                        historicalOptions,
                        request.Run.ReferencePoint,
                        request.Run.CandidateIds);
                    var engine = new ModelCheckEngine();
                    System.Collections.Generic.IReadOnlyList<CheckResult> results = engine.Run(context);
                    request.Run.Reconcile(results);
                    // Only a window still bound to this run is refreshed.
                    if (form != null && !form.IsDisposed && form.IsBoundTo(request.Run))
                    {
                        form.RefreshResults();
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure shows up as window status text with the exception message appended,
                // instead of escaping into Revit.
                ReportForRun(request == null ? null : request.Run, "The requested action could not complete. " + ex.Message);
            }
        }

        /// <summary>
        /// Maps Revit's raise outcome to the dispatcher's values. Accepted and Pending pass
        /// through. Any other outcome, or a disposed controller, gives Rejected.
        /// </summary>
        private PendingRequestRaiseResult RaiseExternalEvent()
        {
            if (disposed)
            {
                return PendingRequestRaiseResult.Rejected;
            }

            ExternalEventRequest result = externalEvent.Raise();
            if (result == ExternalEventRequest.Accepted)
            {
                return PendingRequestRaiseResult.Accepted;
            }

            if (result == ExternalEventRequest.Pending)
            {
                return PendingRequestRaiseResult.Pending;
            }

            return PendingRequestRaiseResult.Rejected;
        }

        private void CloseDocument(Document document)
        {
            if (document == null)
            {
                return;
            }

            // Queued requests for the closing document are cancelled even when the window shows a
            // run from another document. The window itself closes only for a run of this document.
            requests.Cancel(request => RevitDocumentIdentity.AreSame(request.Document, document));
            if (displayedRun == null || !RevitDocumentIdentity.AreSame(displayedRun.Document, document))
            {
                return;
            }

            displayedRun = null;
            if (form != null && !form.IsDisposed)
            {
                form.Close();
            }
        }

        private void OnFormClosed(object sender, System.Windows.Forms.FormClosedEventArgs args)
        {
            // Cancels queued requests for the closed window's run. The form and displayed-run
            // fields are cleared only if they still point at that window and run, so a newer
            // window's state is kept.
            var closedForm = sender as ModelCheckResultsForm;
            ZalnetraCheckRun closedRun = closedForm == null ? null : closedForm.BoundRun;
            if (closedRun != null)
            {
                requests.Cancel(request => object.ReferenceEquals(request.Run, closedRun));
            }

            if (object.ReferenceEquals(form, closedForm))
            {
                form = null;
            }

            if (object.ReferenceEquals(displayedRun, closedRun))
            {
                displayedRun = null;
            }
        }

        private void ReportForRun(ZalnetraCheckRun run, string message)
        {
            // Status text goes only to a live window bound to the given run; otherwise the message
            // is dropped.
            if (form != null && !form.IsDisposed && form.IsBoundTo(run))
            {
                form.ShowStatus(message);
            }
        }

        /// <summary>
        /// Runs at most once: it clears queued requests, closes the window and releases the
        /// external event.
        /// </summary>
        private void DisposeController()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            requests.Clear();
            displayedRun = null;
            if (form != null && !form.IsDisposed)
            {
                form.Close();
            }

            form = null;
            externalEvent.Dispose();
        }
    }
}
