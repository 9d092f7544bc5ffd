/*
 * Runs one modeless inspection window per open Revit document and drives its work through Revit
 * API callbacks. Run frees controllers whose window has closed, reuses an open controller for the
 * active document, or builds a new one. Submit from the form queues an action and raises the
 * external event. Execute binds the session and begins the scan, Continue advances it one step at
 * a time from Execute and then from Idling, and Release unsubscribes and disposes in order. The
 * static sessions list is shared by the command and every controller, and entries leave it only
 * once Released.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using System.Linq;

namespace Zalnetra.JalveLio.MirrorCheck
{
    [Transaction(TransactionMode.Manual)]
    public sealed class MirrorCheckCommand : IExternalCommand
    {
        /// <summary>
        /// Holds controllers across command runs; a controller stays here until its Release has
        /// completed.
        /// </summary>
        private static readonly System.Collections.Generic.List<MirrorController> sessions =
            new System.Collections.Generic.List<MirrorController>();

        public Result Execute(ExternalCommandData data, ref string message,
            Autodesk.Revit.DB.ElementSet elements)
        {
            return Run(data.Application, ref message);
        }

        /// <summary>
        /// Entry for callers that have only a UIApplication; the failure message is discarded,
        /// though Run still shows its report.
        /// </summary>
        public static void RunFromPyRevit(UIApplication app)
        {
            string message = "";
            Run(app, ref message);
        }

        /// <summary>
        /// True when every tracked controller is released, including when the list is empty.
        /// </summary>
        public static bool IsQuiescent() { return sessions.All(s => s.Released); }

        internal static void Track(MirrorController session)
        {
            // Deduplicates because the controller constructor tracks itself and Run tracks the
            // same instance again.
            if (!sessions.Contains(session)) sessions.Add(session);
        }

        public static bool StopInApiContext()
        {
            // Release throws while a callback is processing; that controller stays listed, so the
            // result is false until a later call succeeds.
            foreach (MirrorController session in sessions.ToArray())
                try
                {
                    session.Release();
                }
                catch
                {
                }
            sessions.RemoveAll(s => s.Released);
            return IsQuiescent();
        }

        private static Result Run(UIApplication app, ref string message)
        {
            try
            {
                if (app == null || app.ActiveUIDocument == null)
                    throw new System.InvalidOperationException("Open a Revit document first.");
                // TryRelease fails while that controller's callback is running, which leaves it
                // tracked and trips the check below.
                foreach (MirrorController old in sessions.ToArray().Where(s => s.Closed)) old.TryRelease();
                sessions.RemoveAll(s => s.Released);
                // A closed but unreleased controller for this document still holds its
                // subscriptions, so no second one is opened alongside it.
                if (sessions.Any(s => s.Closed && MirrorDocumentIdentity.Same(
                    app.Application, s.Document, app.ActiveUIDocument.Document)))
                    throw new System.InvalidOperationException(
                        "Previous inspection cleanup is incomplete. Try again after cleanup completes.");
                MirrorController active = sessions.FirstOrDefault(
                    s => !s.Closed && MirrorDocumentIdentity.Same(
                        app.Application, s.Document, app.ActiveUIDocument.Document));
                // Re-running the command for the same document brings the existing window forward
                // rather than stacking a second inspection.
                if (active != null)
                {
                    active.Show();
                    return Result.Succeeded;
                }
                var session = new MirrorController(app);
                // Already tracked by the constructor, so this adds nothing.
                Track(session);
                session.Show();
                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                message = ex.Message;
                // The report has no owner window, and the same text goes back through message.
                Rocks.ArrayFamilyByPath.ZalnetraUi.ShowReport(null, "Mirror Check | v0.1.4",
                    "Check not completed", message);
                return Result.Failed;
            }
        }
    }

    internal sealed class MirrorController : IExternalEventHandler
    {
        private readonly Autodesk.Revit.UI.UIApplication application;
        internal readonly Autodesk.Revit.DB.Document Document;
        private readonly MirrorSession session;
        private readonly MirrorSettings settings;
        private readonly string settingsPath;
        private readonly Autodesk.Revit.UI.ExternalEvent externalEvent;
        private readonly MirrorForm form;
        /// <summary>
        /// pending is the action queued by Submit until Execute takes it, action is the one being
        /// handled, scanning spans Begin to Finish, and processing marks a callback inside session
        /// work.
        /// </summary>
        private int? pending; private int action; private bool scanning, processing, cancelled;
        private bool closed, idleSubscribed, changedSubscribed, closingSubscribed;
        /// <summary>
        /// These flags make each teardown step run at most once, so a Release retried after an
        /// exception resumes where it stopped.
        /// </summary>
        private bool eventDisposed, formDisposed, settingsAttempted;
        internal bool Released { get; private set; }
        internal bool Closed { get { return closed; } }

        internal MirrorController(Autodesk.Revit.UI.UIApplication app,
            string preferencesPath = null)
        {
            application = app; Document = app.ActiveUIDocument.Document;
            session = new MirrorSession(app.ActiveUIDocument);
            settingsPath = preferencesPath ?? MirrorSettings.DefaultPath;
            settings = MirrorSettings.Load(settingsPath);
            // Tracked before subscribing, so if a later step throws, Release undoes whatever
            // succeeded and the exception still reaches the caller.
            MirrorCheckCommand.Track(this);
            try
            {
                // Each subscription flag is set only after its own subscription succeeds, so
                // Release removes only handlers that were actually added.
                app.Idling += OnIdling; idleSubscribed = true;
                externalEvent = Autodesk.Revit.UI.ExternalEvent.Create(this);
                form = new MirrorForm(settings, session.Scan, session.SelectMirrored,
                    session.Preview, session.HasPreselection, Submit, () => cancelled = true);
                // Closing the window only sets the flag; teardown happens on the next Idling,
                // DocumentChanged or Run.
                form.FormClosed += (sender, argument) => closed = true;
                app.Application.DocumentChanged += OnChanged; changedSubscribed = true;
                app.Application.DocumentClosing += OnClosing; closingSubscribed = true;
            }
            catch
            {
                Release(); throw;
            }
        }

        internal void Show()
        {
            // The owner is Revit's main window, so the form stays above it.
            if (!form.Visible) form.Show(new Owner(application.MainWindowHandle));
            form.Activate();
        }

        private void Submit(int kind)
        {
            // Allows only one action in flight; repeated clicks while queued, scanning or
            // processing are dropped.
            if (closed || Released || processing || scanning || pending.HasValue) return;
            pending = kind; cancelled = false; form.SetBusy(true);
            form.SetStatus("Waiting for Revit. Finish or cancel the active command if needed.");
            try
            {
                var requested = externalEvent.Raise();
                // Any other result, such as Denied or TimedOut, is turned into an exception so the
                // catch restores the idle state.
                if (requested != ExternalEventRequest.Accepted && requested != ExternalEventRequest.Pending)
                    throw new System.InvalidOperationException(
                        "Revit is busy. Try again after the active command ends.");
            }
            catch (System.Exception ex)
            {
                pending = null;
                form.SetBusy(false);
                form.SetStatus(ex.Message);
            }
        }

        public string GetName() { return "CPT Mirror Check 0.1.4"; }

        private UIDocument Validate(UIApplication app)
        {
            UIDocument document = app.ActiveUIDocument;
            // Guards against the user switching projects between queuing an action and Revit
            // running it.
            if (document == null ||
                !MirrorDocumentIdentity.Same(app.Application, Document, document.Document))
                throw new System.InvalidOperationException(
                    "Return to the project used by this inspection and inspect again.");
            return document;
        }

        public void Execute(UIApplication app)
        {
            // Silently ignores a raise that arrives after the window closed or with nothing
            // queued.
            if (closed) return;
            if (!pending.HasValue) return;
            action = pending.Value;
            // Cleared before the work so a later Submit can queue again once processing ends.
            pending = null;
            processing = true;
            try
            {
                // Cancel pressed while the request was waiting for Revit.
                if (cancelled)
                {
                    Abort("Inspection cancelled. Previous result retained."); return;
                }
                session.Bind(Validate(app));
                bool pick = MirrorScope.RequiresPick(action);
                // Picking actions hide the form while the user selects in the model, and the
                // finally restores it even when the pick is cancelled.
                if (pick) form.Hide();
                try
                {
                    // Result actions start the session with -1 instead of their own number.
                    session.Begin(MirrorScope.IsResultAction(action) ? -1 : action); scanning = true;
                }
                finally
                {
                    if (pick && !closed) { form.Show(); form.Activate(); }
                }
                // The first step runs here inside the API context, and OnIdling runs the remaining
                // steps.
                Continue(app);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { Abort("Selection cancelled. Previous result retained."); }
            catch (System.Exception ex) { Abort(ex.Message); }
            finally { processing = false; }
        }

        private void Continue(UIApplication app)
        {
            session.Bind(Validate(app));
            if (cancelled) { Abort("Inspection cancelled. Previous result retained."); return; }
            // Step returns false while elements remain; the status shows progress and Idling calls
            // back for the next step.
            if (!session.Step())
            {
                form.SetStatus("Inspecting: " + session.Processed +
                    " elements processed. Cancel inspection to retain the previous result.");
                return;
            }
            MirrorReport report = session.Finish();
            scanning = false; form.SetReport(report);
            form.SetStatus(report.Rows.Count == 0
                ? "No family instances found in this scope." : report.Summary);
            // Action 6 selects the found elements and closes the window, which sets closed so
            // later callbacks release the controller.
            if (action == 6) { session.SelectCurrent(); form.SetBusy(false); form.Close(); }
            else if (action == 7)
            {
                form.Hide();
                // PreviewCurrent's returned text becomes the status line, and the form is hidden
                // only while it runs.
                try { form.SetStatus(session.PreviewCurrent()); }
                finally
                {
                    if (!closed) { form.Show(); form.Activate(); }
                }
            }
            // Skipped after action 6 because that form is already closed.
            if (!closed) form.SetBusy(false);
        }

        private void Abort(string reason)
        {
            // Leaves the form's last report in place, which is what the "previous result retained"
            // messages rely on.
            session.CancelScan(); scanning = false; pending = null;
            if (!closed) { form.SetBusy(false); form.SetStatus(reason); }
        }

        private void OnIdling(object sender,
            Autodesk.Revit.UI.Events.IdlingEventArgs args)
        {
            // A closed form or an invalid document starts teardown; if a callback is still
            // processing, the attempt fails and the next Idling retries.
            if (closed || form.IsDisposed || !Document.IsValidObject) { TryRelease(); return; }
            // Steps only during a scan and never re-enters while another callback is inside
            // session work.
            if (!scanning || processing) return;
            processing = true;
            try { Continue(application); }
            catch (System.Exception ex) { Abort(ex.Message); }
            finally { processing = false; }
        }

        private void OnChanged(object sender,
            Autodesk.Revit.DB.Events.DocumentChangedEventArgs args)
        {
            if (closed) { TryRelease(); return; }
            // Ignores changes to other documents and changes raised while this controller is
            // processing.
            if (processing || !MirrorDocumentIdentity.Same(
                application.Application, Document, args.GetDocument())) return;
            // Edits to the inspected model make the shown report stale, so it is marked invalid.
            Abort("Model changed. Inspect again."); form.InvalidateReport();
        }

        private void OnClosing(object sender,
            Autodesk.Revit.DB.Events.DocumentClosingEventArgs args)
        {
            if (MirrorDocumentIdentity.Same(application.Application, Document, args.Document))
                TryRelease();
        }

        internal bool TryRelease()
        {
            // Returns false instead of throwing so event handlers and Run can simply try again
            // later.
            try { Release(); return Released; }
            catch { return false; }
        }
        internal void Release()
        {
            if (Released) return;
            // Sets cancelled so the running callback aborts at its next check, and the caller's
            // next attempt can complete.
            if (processing)
            {
                cancelled = true;
                throw new System.InvalidOperationException("Inspection callback is still running.");
            }
            // closed is set first so every handler ignores further work during teardown.
            closed = true; pending = null; session.CancelScan(); scanning = false;
            if (!formDisposed)
            {
                if (form != null && !form.IsDisposed)
                {
                    form.SetBusy(false); form.Close(); form.Dispose();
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
                if (externalEvent != null) externalEvent.Dispose();
                eventDisposed = true;
            }
            if (!settingsAttempted)
            {
                // A failed save is reported once and does not stop teardown.
                try { settings.Save(settingsPath); }
                catch (System.Exception ex)
                {
                    Rocks.ArrayFamilyByPath.ZalnetraUi.ShowReport(null, "Mirror Check | v0.1.4",
                        "Settings not saved", ex.Message);
                }
                settingsAttempted = true;
            }
            // Idling is removed last because it drives teardown retries if any earlier step
            // throws.
            if (idleSubscribed)
            {
                application.Idling -= OnIdling;
                idleSubscribed = false;
            }
            // Set only after every step has finished, so Run removes this controller from the list
            // only then.
            Released = true;
        }

        private sealed class Owner : System.Windows.Forms.IWin32Window
        {
            public System.IntPtr Handle { get; private set; } internal Owner(System.IntPtr handle) { Handle = handle; }
        }
    }
}
