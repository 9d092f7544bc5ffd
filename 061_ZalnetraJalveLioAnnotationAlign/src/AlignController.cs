/*
 * Runs a modeless annotation-alignment dialog inside Revit. Button clicks on the form become a
 * single pending command that runs through an external event in Revit's API context. Execute does
 * the picking, and for Align it creates an AlignApply job: the first step runs at once and each
 * later step runs on an Idling tick. Shared flags (pending, processing, job, cancelled, closed)
 * allow only one command or job at a time and let DocumentChanged, DocumentClosing or closing the
 * form stop the work. Initialize must run before Show, and Release tears everything down once
 * nothing is in flight.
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

namespace Zalnetra.JalveLio.AnnotationAlign
{
    internal sealed class AlignController : IExternalEventHandler
    {
        private readonly UIApplication application;
        internal readonly Document Document;
        private readonly AlignSettings initial;
        private readonly string settingsPath;
        /// <summary>
        /// UniqueId of the view that was active at construction. Validate rejects every later call
        /// made while a different view is active.
        /// </summary>
        private readonly string viewId;
        private AlignForm form;
        /// <summary>
        /// preferences holds the live settings and is saved on release. query is the snapshot
        /// Submit takes, so Execute uses the values from the moment of the click even if the form
        /// changes before Revit runs the event.
        /// </summary>
        private AlignSettings preferences;
        private AlignSettings query;
        private ExternalEvent externalEvent;
        /// <summary>
        /// An alignment in progress that spans several Idling ticks; while it is non-null, Submit
        /// refuses new commands.
        /// </summary>
        private AlignApply job;
        private AlignReference reference;
        private List<AlignItem> items = new List<AlignItem>();
        /// <summary>
        /// The command waiting for the external event to fire. Submit refuses new commands while it
        /// is set, and Execute clears it before running.
        /// </summary>
        private string pending;
        /// <summary>
        /// Reentrancy guard. It is true while Execute or an idle step runs, so OnIdling skips those
        /// periods and OnChanged ignores changes made during them.
        /// </summary>
        private bool processing;
        /// <summary>
        /// Set by Cancel, by closing the form and by release; cleared by Submit. Execute and
        /// Continue abort at their next check, and items aligned so far stay in place.
        /// </summary>
        private bool cancelled;
        private bool closed;
        /// <summary>
        /// Each teardown flag marks one finished step, so a Release retried after a deferral or an
        /// exception skips work already done.
        /// </summary>
        private bool idleSubscribed;
        private bool changedSubscribed;
        private bool closingSubscribed;
        private bool eventDisposed;
        private bool formDisposed;
        private bool settingsAttempted;
        internal bool Released { get; private set; }
        internal bool Closed { get { return closed; } }
        /// <summary>
        /// Wraps Revit's main window handle so the modeless form can be shown with Revit as its
        /// owner.
        /// </summary>
        private sealed class Owner : System.Windows.Forms.IWin32Window { private readonly System.IntPtr value; internal Owner(System.IntPtr h) { value = h; } public System.IntPtr Handle { get { return value; } } }
        /// <summary>
        /// Needs an active UI document. The document and view captured here decide which context
        /// Validate accepts for the whole life of the controller.
        /// </summary>
        internal AlignController(UIApplication app, AlignSettings saved = null, string path = null) { application = app; Document = app.ActiveUIDocument.Document; viewId = Document.ActiveView.UniqueId; initial = saved; settingsPath = path; }
        internal void Initialize()
        {
            // Validate runs first, so a bad context throws before any handler is attached. The
            // flags let Release detach only the handlers that were actually added.
            Validate(); application.Idling += OnIdling; idleSubscribed = true; application.Application.DocumentChanged += OnChanged; changedSubscribed = true; application.Application.DocumentClosing += OnClosing; closingSubscribed = true;
            externalEvent = ExternalEvent.Create(this);
            // Settings passed in take precedence over loading from settingsPath.
            preferences = initial ?? AlignSettings.Load(settingsPath);
            form = new AlignForm(preferences);
            form.ChooseRequested += delegate { Submit("Choose"); };
            form.TargetRequested += delegate { Submit("Target"); };
            form.AlignRequested += delegate { Submit("Align"); };
            form.CancelRequested += delegate { cancelled = true; };
            // Closing the window only marks the controller closed and cancelled. The actual
            // teardown happens on a later Idling tick through TryRelease.
            form.FormClosed += delegate { preferences = form.Settings(); closed = true; cancelled = true; };
            ICollection<ElementId> ids = application.ActiveUIDocument.Selection.GetElementIds();
            // Seeds the list from Revit's current selection, drops ids that no longer resolve to
            // an element and builds one AlignItem for each remaining element in the active view.
            items = ids.Select(delegate(ElementId id) { return Document.GetElement(id); }).Where(delegate(Element e) { return e != null; }).Select(delegate(Element e) { return AlignApi.Item(e, Document.ActiveView); }).ToList();
            form.SetItems(items);
        }
        /// <summary>
        /// Restores a minimized window and only calls Show when the form is hidden, so calling this
        /// again just brings the dialog to the front.
        /// </summary>
        internal void Show() { if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal; if (!form.Visible) form.Show(new Owner(application.MainWindowHandle)); form.Activate(); }
        /// <summary>
        /// Throws with a user-facing message. Submit's caller never sees it, because Execute and
        /// Continue turn it into Abort status text.
        /// </summary>
        private void Validate() { if (!Document.IsValidObject || application.ActiveUIDocument == null || !Document.Equals(application.ActiveUIDocument.Document) || Document.ActiveView.UniqueId != viewId) throw new InvalidOperationException("Return to the original document and view, or close and reopen Annotation Align."); if (Document.ActiveView is View3D) throw new InvalidOperationException("Use a two-dimensional orthographic annotation view; 3D views are unsupported."); if (Document.ActiveView.IsTemplate) throw new InvalidOperationException("Open a view, not a view template."); }
        /// <summary>
        /// Ignored while closed, released, running, queued or aligning. If Raise is neither
        /// Accepted nor Pending, the queued command is dropped and the form becomes usable again
        /// with the error shown.
        /// </summary>
        private void Submit(string command) { if (closed || Released || processing || pending != null || job != null) return; query = form.Settings(); pending = command; cancelled = false; form.SetBusy(true); form.SetStatus("Waiting for Revit. Finish or cancel the active native command if necessary."); try { ExternalEventRequest request = externalEvent.Raise(); if (request != ExternalEventRequest.Accepted && request != ExternalEventRequest.Pending) throw new InvalidOperationException("Revit did not accept the request. Retry when idle."); } catch (Exception ex) { pending = null; form.SetBusy(false); form.SetStatus(ex.Message); } }
        public string GetName() { return "Annotation Align 0.1.3"; }
        public void Execute(UIApplication app)
        {
            // Taking and clearing pending first means a command that was raised but arrives after
            // closing is discarded without any work.
            string command = pending; pending = null; if (command == null || closed) return; processing = true;
            try
            {
                try
                {
                    Validate(); if (cancelled) { Abort("Cancelled before changes."); return; }
                    UIDocument uiDocument = app.ActiveUIDocument; Autodesk.Revit.DB.View view = Document.ActiveView;
                    if (command == "Choose")
                    {
                        // Keeps the original selection so a cancelled pick can restore it. The
                        // dialog is hidden only for the two picking modes; Current selection
                        // reuses oldIds without prompting.
                        List<ElementId> oldIds = uiDocument.Selection.GetElementIds().ToList(); IEnumerable<ElementId> selectedIds = oldIds; bool hideDialog = query.Selection != "Current selection"; if (hideDialog) form.Hide();
                        try
                        {
                            AnnotationFilter filter = new AnnotationFilter(Document, view);
                            // Three selection strings are recognized, and any other value throws.
                            if (query.Selection == "Pick annotations")
                                selectedIds = uiDocument.Selection.PickObjects(ObjectType.Element, filter, "Select annotations to align").Select(delegate(Reference r) { return r.ElementId; }).Distinct().ToList();
                            else if (query.Selection == "Pick area")
                                selectedIds = uiDocument.Selection.PickElementsByRectangle(filter, "Select annotations in an area").Select(delegate(Element e) { return e.Id; }).Distinct().ToList();
                            else if (query.Selection != "Current selection") throw new InvalidOperationException("Unsupported selection method.");
                            // Reached only after a pick succeeds, so a cancelled pick leaves the
                            // previous items untouched.
                            items = selectedIds.Select(delegate(ElementId id) { return Document.GetElement(id); }).Where(delegate(Element e) { return e != null; }).Select(delegate(Element e) { return AlignApi.Item(e, view); }).ToList();
                            form.SetItems(items); form.SetBusy(false); form.SetStatus(items.Count + " selected annotations. Unsupported preselected items show their reason.");
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { uiDocument.Selection.SetElementIds(oldIds); throw; }
                        finally { if (hideDialog && !closed) { form.Show(); form.Activate(); } }
                    }
                    else if (command == "Target")
                    {
                        form.Hide();
                        try
                        {
                            // Any Reference setting other than Line / datum element picks host
                            // geometry: Straight model edge picks an edge, and every other value
                            // picks a face.
                            bool hostMode = query.Reference != "Line / datum element";
                            Reference r = hostMode ? uiDocument.Selection.PickObject(query.Reference == "Straight model edge" ? ObjectType.Edge : ObjectType.Face, "Pick a straight host edge or planar host face") : uiDocument.Selection.PickObject(ObjectType.Element, new DatumFilter(), "Pick a straight line, grid, level or reference plane");
                            // Assigned only after a successful pick, so cancelling keeps the
                            // earlier reference.
                            reference = new AlignReference(Document, view, r, hostMode);
                            form.SetTarget("Reference: " + Document.GetElement(r.ElementId).Name + " | Left / Right use the view's positive horizontal normal; horizontal references use Bottom / Top.");
                            form.SetBusy(false); form.SetStatus("Reference ready. Alignment translates each annotation body individually; no rotation or scaling.");
                        }
                        finally { if (!closed) { form.Show(); form.Activate(); } }
                    }
                    else if (command == "Align")
                    {
                        // IsModifiable is true while a transaction is already open. Alignment
                        // therefore needs a writable document with no open transaction, and the
                        // reference is checked against the current view again.
                        if (reference == null) throw new InvalidOperationException("Pick a reference first."); if (Document.IsReadOnly || Document.IsModifiable) throw new InvalidOperationException("An idle writable document is required."); reference.Validate(Document, view);
                        // Only items whose State is Selected and whose Reason is empty are
                        // aligned. Continue runs the first step now, and OnIdling runs the rest.
                        List<AlignItem> selected = items.Where(delegate(AlignItem i) { return i.State == "Selected" && string.IsNullOrEmpty(i.Reason); }).ToList(); if (selected.Count == 0) throw new InvalidOperationException("Select supported annotations first."); job = new AlignApply(Document, view, reference, selected, query.Mode); Continue();
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { Abort("Picking cancelled. Previous annotations/reference and original selection retained."); }
                catch (Exception ex) { Abort(ex.Message); }
            }
            finally { processing = false; }
        }
        /// <summary>
        /// Runs one AlignApply step per call. While Step reports more work, the job stays set and
        /// the form stays busy, so OnIdling calls again. When Step returns false, the counts are
        /// read, the job is cleared and the form is unlocked.
        /// </summary>
        private void Continue()
        {
            Validate(); if (cancelled) { Abort("Cancelled."); return; } if (job == null) return;
            bool more = job.Step(); form.RefreshRows(); if (!more) { form.SetStatus("Aligning " + job.Processed + " / " + job.Total + "; " + job.Applied + " aligned, " + job.Failed + " failed. Completed items remain if cancelled."); return; }
            int applied = job.Applied; int failed = job.Failed; job = null; form.SetBusy(false); form.SetStatus("Finished: " + applied + " aligned, " + failed + " failed. Review reasons. Body bounds exclude leaders; no file save or sync.");
        }
        /// <summary>
        /// The applied count is read before job is cleared. The form may already be disposed when
        /// this runs from an event handler.
        /// </summary>
        private void Abort(string text) { int applied = job == null ? 0 : job.Applied; job = null; pending = null; if (form != null && !form.IsDisposed) { form.SetBusy(false); form.RefreshRows(); form.SetStatus(text + " Completed alignments retained: " + applied + "."); } }
        /// <summary>
        /// Once closed, or once the form or document is gone, every tick tries to release.
        /// Otherwise it runs one step and asks for the next tick without delay while the job
        /// remains.
        /// </summary>
        private void OnIdling(object sender, IdlingEventArgs args) { if (closed || form == null || form.IsDisposed || !Document.IsValidObject) { TryRelease(); return; } if (processing || job == null) return; processing = true; try { Continue(); if (job != null) args.SetRaiseWithoutDelay(); } catch (Exception ex) { Abort(ex.Message); } finally { processing = false; } }
        /// <summary>
        /// Edits made by another source in this document invalidate the picked items and reference,
        /// so both are cleared and the user must choose again.
        /// </summary>
        private void OnChanged(object sender, DocumentChangedEventArgs args) { if (closed || processing || !Document.Equals(args.GetDocument())) return; Abort("Document changed. Reselect annotations and reference."); reference = null; items.Clear(); if (form != null && !form.IsDisposed) { form.SetItems(items); form.InvalidateTarget(); } }
        /// <summary>
        /// Only the closing of this controller's own document triggers teardown.
        /// </summary>
        private void OnClosing(object sender, DocumentClosingEventArgs args) { if (Document.Equals(args.Document)) { closed = true; cancelled = true; TryRelease(); } }
        /// <summary>
        /// Returns false both when release is deferred and when it throws, so OnIdling can retry on
        /// a later tick.
        /// </summary>
        internal bool TryRelease() { try { Release(); return Released; } catch { return false; } }
        private void Release()
        {
            // Teardown is deferred while a command is running or queued. Closed stays set, so the
            // next Idling tick calls this again.
            if (Released) return; closed = true; cancelled = true; if (processing || pending != null || externalEvent != null && externalEvent.IsPending) return; job = null;
            // form.Close raises FormClosed, which also reads the settings and sets closed.
            if (!formDisposed) { if (form != null && !form.IsDisposed) { preferences = form.Settings(); form.SetBusy(false); form.Close(); form.Dispose(); } formDisposed = true; }
            if (changedSubscribed) { application.Application.DocumentChanged -= OnChanged; changedSubscribed = false; } if (closingSubscribed) { application.Application.DocumentClosing -= OnClosing; closingSubscribed = false; }
            if (!eventDisposed) { if (externalEvent != null) externalEvent.Dispose(); eventDisposed = true; }
            // Saving is tried at most once, and a failed save does not stop the rest of the
            // teardown.
            if (!settingsAttempted) { settingsAttempted = true; try { if (preferences != null) preferences.Save(settingsPath); } catch (Exception) { } }
            // Idling is detached last because it is the handler that retries a deferred release.
            if (idleSubscribed) { application.Idling -= OnIdling; idleSubscribed = false; } Released = true;
        }
    }
}
