/*
 * Aligns the annotations chosen in one Revit view to a picked reference through a modeless form,
 * moving each annotation body without rotating or scaling it. The command entry keeps at most one
 * live controller per document and reopens it when run again. Form buttons queue a named command
 * on an external event, so picking and validation run later inside Revit's API context. An Align
 * request builds a job that runs one step at once and the rest on Idling. Release undoes
 * subscriptions, closes the form and saves settings, but waits while any request or step is still
 * in flight.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace Zalnetra.JalveLio.AnnotationAlign
{
    internal struct Point2
    {
        internal double X;
        internal double Y;

        internal Point2(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// A straight line stored as X*px + Y*py = C, where (X, Y) is a unit normal, so C is the line's
    /// signed offset along that normal.
    /// </summary>
    internal sealed class AlignLine
    {
        internal readonly double X;
        internal readonly double Y;
        internal readonly double C;

        internal AlignLine(double x, double y, double c)
        {
            // Dividing all three values by the normal's length keeps the equation the same line
            // while making X and Y a unit vector; a near-zero or non-finite normal cannot describe
            // a line in the view.
            double length = Math.Sqrt(x * x + y * y);
            if (double.IsNaN(length) || double.IsInfinity(length) || length < 1e-10 ||
                double.IsNaN(c) || double.IsInfinity(c))
                throw new InvalidOperationException("Reference has no usable line in this view.");
            x /= length; y /= length; c /= length;
            // The sign is fixed so that X > 0, or X is about 0 and Y >= 0; a line built from
            // either direction then gets the same values. Example: (0, -2, -4) normalizes to (0,
            // -1, -2) and flips to (0, 1, 2), the line y = 2.
            if (x < -1e-10 || (Math.Abs(x) <= 1e-10 && y < 0)) { x = -x; y = -y; c = -c; }
            X = x; Y = y; C = c;
        }

        internal static AlignLine Through(Point2 a, Point2 b)
        {
            // The normal (b.Y - a.Y, a.X - b.X) is perpendicular to b - a, and C is that normal
            // dotted with a. Example: a = (0,0), b = (0,5) gives (5, 0, 0), which normalizes to
            // the line x = 0.
            return new AlignLine(b.Y - a.Y, a.X - b.X, (b.Y - a.Y) * a.X + (a.X - b.X) * a.Y);
        }

        /// <summary>
        /// Projects every point onto the normal and picks the low edge, high edge or midpoint.
        /// Example: normal (1, 0) and points at x = 2 and x = 6 give 2, 6 or 4 by mode. An unknown
        /// mode throws.
        /// </summary>
        internal double Value(IEnumerable<Point2> points, string mode)
        {
            double[] values = points.Select(p => X * p.X + Y * p.Y).ToArray();
            if (values.Length == 0 || values.Any(v => double.IsNaN(v) || double.IsInfinity(v)))
                throw new InvalidOperationException("Invalid annotation body bounds.");
            if (mode == "Left / Bottom") return values.Min();
            if (mode == "Right / Top") return values.Max();
            if (mode == "Center") return (values.Min() + values.Max()) / 2.0;
            throw new InvalidOperationException("Choose Left / Bottom, Right / Top or Center.");
        }

        internal double Shift(IEnumerable<Point2> points, string mode)
        {
            // Distance to move along the normal so the chosen edge lands on the line. Example: C =
            // 0 with Left / Bottom over x = 2..6 gives -2.
            return C - Value(points, mode);
        }

        internal bool Same(AlignLine other)
        {
            // The offset C gets a looser tolerance than the unit normal components.
            return other != null && Math.Abs(X - other.X) < 1e-9 &&
                Math.Abs(Y - other.Y) < 1e-9 && Math.Abs(C - other.C) < 1e-7;
        }
    }

    /// <summary>
    /// One row of the form; the Align command only uses rows whose State is "Selected" and whose
    /// Reason is empty.
    /// </summary>
    internal sealed class AlignItem
    {
        internal string State = "Selected";
        internal string Reason = "";
        internal string UniqueId;
        internal string Category;
        internal string Name;
        internal long Id;
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class AnnotationAlignCommand : IExternalCommand
    {
        /// <summary>
        /// Static, so sessions outlive single command runs and are shared by every entry point;
        /// released controllers are pruned lazily.
        /// </summary>
        private static readonly List<AlignController> sessions = new List<AlignController>();

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            try { Open(data.Application); return Result.Succeeded; }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }

        public static void RunFromPyRevit(UIApplication app) { Open(app); }

        public static bool IsQuiescent()
        {
            // An empty list also counts as quiescent.
            return sessions.All(s => s.Released);
        }

        public static bool StopInApiContext()
        {
            // Iterates over a copy because released sessions are then removed from the list.
            foreach (AlignController session in sessions.ToArray()) session.TryRelease();
            sessions.RemoveAll(s => s.Released);
            return IsQuiescent();
        }

        internal static void Track(AlignController controller)
        {
            if (!sessions.Contains(controller)) sessions.Add(controller);
        }

        private static void Open(UIApplication app)
        {
            if (app == null || app.ActiveUIDocument == null)
                throw new InvalidOperationException("Open a document first.");
            // Released controllers are dropped first so a finished session for this document is
            // never reused.
            sessions.RemoveAll(s => s.Released);
            AlignController existing = sessions.FirstOrDefault(s => s.Document.Equals(app.ActiveUIDocument.Document));
            if (existing != null)
            {
                // Closed but not yet released means Release is waiting for an in-flight request or
                // step.
                if (existing.Closed) throw new InvalidOperationException("Tool cleanup is pending. Retry when idle.");
                existing.Show();
                return;
            }
            AlignController controller = new AlignController(app);
            Track(controller);
            // If setup fails, TryRelease undoes only the parts already done, and the rethrow lets
            // Execute report the message.
            try { controller.Initialize(); controller.Show(); }
            catch { controller.TryRelease(); throw; }
        }
    }

    /// <summary>
    /// Bridges the form's UI thread actions to Revit API calls. pending holds at most one queued
    /// command, processing marks code running in API context, and job holds an unfinished
    /// alignment.
    /// </summary>
    internal sealed class AlignController : IExternalEventHandler
    {
        private readonly UIApplication application;
        internal readonly Document Document;
        private readonly AlignSettings initial;
        private readonly string settingsPath;
        /// <summary>
        /// Captured once; Validate rejects work after the user moves to another view.
        /// </summary>
        private readonly string viewId;
        private AlignForm form;
        private AlignSettings preferences;
        private AlignSettings query;
        private ExternalEvent externalEvent;
        private AlignApply job;
        private AlignReference reference;
        private List<AlignItem> items = new List<AlignItem>();
        private string pending;
        private bool processing;
        private bool cancelled;
        private bool closed;
        internal bool Released { get; private set; }
        internal bool Closed { get { return closed; } }
        /// <summary>
        /// These flags let Release undo exactly what Initialize got through, even after a partial
        /// setup, and make repeated Release calls harmless.
        /// </summary>
        private bool idleSubscribed;
        private bool changedSubscribed;
        private bool closingSubscribed;
        private bool eventDisposed;
        private bool formDisposed;
        /// <summary>
        /// Set before saving so a failing save is tried only once.
        /// </summary>
        private bool settingsAttempted;

        internal AlignController(UIApplication app, AlignSettings saved = null, string path = null)
        {
            application = app;
            Document = app.ActiveUIDocument.Document;
            viewId = Document.ActiveView.UniqueId;
            initial = saved;
            settingsPath = path;
        }

        internal void Initialize()
        {
            // Validate runs first so nothing is subscribed for an unsupported view.
            Validate();
            application.Idling += OnIdling; idleSubscribed = true;
            application.Application.DocumentChanged += OnChanged; changedSubscribed = true;
            application.Application.DocumentClosing += OnClosing; closingSubscribed = true;
            externalEvent = ExternalEvent.Create(this);
            // Settings passed to the constructor take precedence over loading from settingsPath.
            preferences = initial ?? AlignSettings.Load(settingsPath);
            form = new AlignForm(preferences);
            form.ChooseRequested += () => Submit("Choose");
            form.TargetRequested += () => Submit("Target");
            form.AlignRequested += () => Submit("Align");
            form.CancelRequested += () => cancelled = true;
            // Closing the window only marks the session; the actual teardown happens on the next
            // Idling call through TryRelease.
            form.FormClosed += delegate { preferences = form.Settings(); closed = true; cancelled = true; };
            ICollection<ElementId> ids = application.ActiveUIDocument.Selection.GetElementIds();
            // Starts from the current selection, skipping ids that no longer resolve to an
            // element.
            items = ids.Select(id => Document.GetElement(id)).Where(e => e != null).Select(e => AlignApi.Item(e, Document.ActiveView)).ToList();
            form.SetItems(items);
        }

        internal void Show()
        {
            // Restores a minimized window and shows it owned by the Revit main window only if it
            // is not already visible.
            if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
            if (!form.Visible) form.Show(new Owner(application.MainWindowHandle));
            form.Activate();
        }

        private void Validate()
        {
            // The document must still be valid and active, with the same view that was open at
            // construction.
            if (!Document.IsValidObject || application.ActiveUIDocument == null ||
                !Document.Equals(application.ActiveUIDocument.Document) || Document.ActiveView.UniqueId != viewId)
                throw new InvalidOperationException("Return to the original document and view, or close and reopen Annotation Align.");
            if (Document.ActiveView is View3D) throw new InvalidOperationException("Use a two-dimensional orthographic annotation view; 3D views are unsupported.");
            if (Document.ActiveView.IsTemplate) throw new InvalidOperationException("Open a view, not a view template.");
        }

        private void Submit(string command)
        {
            // Only one command may be queued, running or stepping at a time; extra clicks are
            // ignored.
            if (closed || Released || processing || pending != null || job != null) return;
            // Settings are copied now, so edits made while waiting do not change the queued
            // command.
            query = form.Settings();
            pending = command;
            cancelled = false;
            form.SetBusy(true);
            form.SetStatus("Waiting for Revit. Finish or cancel the active native command if necessary.");
            try
            {
                ExternalEventRequest request = externalEvent.Raise();
                // Both Accepted and Pending mean Execute will still run and read pending; any
                // other result clears the queued command and unlocks the form.
                if (request != ExternalEventRequest.Accepted && request != ExternalEventRequest.Pending)
                    throw new InvalidOperationException("Revit did not accept the request. Retry when idle.");
            }
            catch (Exception ex) { pending = null; form.SetBusy(false); form.SetStatus(ex.Message); }
        }

        public string GetName() { return "Annotation Align 0.1.3"; }

        public void Execute(UIApplication app)
        {
            // Taking and clearing pending first makes a repeated Execute with nothing queued
            // return at once.
            string command = pending;
            pending = null;
            if (command == null || closed) return;
            processing = true;
            try
            {
                Validate();
                if (cancelled) { Abort("Cancelled before changes."); return; }
                UIDocument ui = app.ActiveUIDocument;
                Autodesk.Revit.DB.View view = Document.ActiveView;
                if (command == "Choose")
                {
                    // Kept so a cancelled pick can restore the user's selection.
                    List<ElementId> originalIds = ui.Selection.GetElementIds().ToList();
                    IEnumerable<ElementId> ids = originalIds;
                    bool hidden = query.Selection != "Current selection";
                    // The form is hidden while picking so it does not cover the view.
                    if (hidden) form.Hide();
                    try
                    {
                        AnnotationFilter filter = new AnnotationFilter(Document, view);
                        if (query.Selection == "Pick annotations")
                            ids = ui.Selection.PickObjects(ObjectType.Element, filter,
                                "Select annotations to align").Select(r => r.ElementId).Distinct().ToList();
                        else if (query.Selection == "Pick area")
                            ids = ui.Selection.PickElementsByRectangle(filter, "Select annotations in an area").
                                Select(e => e.Id).Distinct().ToList();
                        else if (query.Selection != "Current selection")
                            throw new InvalidOperationException("Unsupported selection method.");
                        // With "Current selection", ids are still the original ids, so rows are
                        // rebuilt from the current selection.
                        items = ids.Select(id => Document.GetElement(id)).Where(e => e != null)
                            .Select(e => AlignApi.Item(e, view)).ToList();
                        form.SetItems(items); form.SetBusy(false);
                        form.SetStatus(items.Count + " selected annotations. Unsupported preselected items show their reason.");
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        // After restoring the selection, the rethrow reaches the outer handler,
                        // which keeps the previous items and reference.
                        ui.Selection.SetElementIds(originalIds);
                        throw;
                    }
                    finally { if (hidden && !closed) { form.Show(); form.Activate(); } }
                }
                else if (command == "Target")
                {
                    form.Hide();
                    try
                    {
                        // Both the edge and face choices count as host geometry; only the exact
                        // "Straight model edge" text picks edges.
                        bool edge = query.Reference != "Line / datum element";
                        Reference r = edge
                            ? ui.Selection.PickObject(query.Reference == "Straight model edge" ? ObjectType.Edge : ObjectType.Face,
                                "Pick a straight host edge or planar host face")
                            : ui.Selection.PickObject(ObjectType.Element, new DatumFilter(), "Pick a straight line, grid, level or reference plane");
                        // The field is set only after construction succeeds, so a failed pick
                        // leaves the old reference in place.
                        AlignReference built = new AlignReference(Document, view, r, edge);
                        reference = built;
                        form.SetTarget("Reference: " + Document.GetElement(r.ElementId).Name +
                        " | Left / Right use the view's positive horizontal normal; horizontal references use Bottom / Top.");
                        form.SetBusy(false); form.SetStatus("Reference ready. Alignment translates each annotation body individually; no rotation or scaling.");
                    }
                    finally { if (!closed) { form.Show(); form.Activate(); } }
                }
                else if (command == "Align")
                {
                    if (reference == null) throw new InvalidOperationException("Pick a reference first.");
                    // IsModifiable means a transaction is already open, so Align needs a writable
                    // document with no open transaction.
                    if (Document.IsReadOnly || Document.IsModifiable) throw new InvalidOperationException("An idle writable document is required.");
                    reference.Validate(Document, view);
                    List<AlignItem> eligible = items.Where(i => i.State == "Selected" && string.IsNullOrEmpty(i.Reason)).ToList();
                    if (eligible.Count == 0) throw new InvalidOperationException("Select supported annotations first.");
                    // The first step runs now; later steps continue from OnIdling while job is
                    // set.
                    job = new AlignApply(Document, view, reference, eligible, query.Mode);
                    Continue();
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            { Abort("Picking cancelled. Previous annotations/reference and original selection retained."); }
            catch (Exception ex) { Abort(ex.Message); }
            finally { processing = false; }
        }

        private void Continue()
        {
            // Validated before each step, so switching views stops the job partway with earlier
            // steps kept.
            Validate();
            if (cancelled) { Abort("Cancelled."); return; }
            if (job == null) return;
            // Step returns true once every eligible item has been processed.
            bool complete = job.Step();
            form.RefreshRows();
            if (!complete)
            {
                form.SetStatus("Aligning " + job.Processed + " / " + job.Total + "; " + job.Applied + " aligned, " + job.Failed + " failed. Completed items remain if cancelled.");
                return;
            }
            // Counts are read before job is cleared for the final message.
            int applied = job.Applied, failed = job.Failed;
            job = null;
            form.SetBusy(false);
            form.SetStatus("Finished: " + applied + " aligned, " + failed + " failed. Review reasons. Body bounds exclude leaders; no file save or sync.");
        }

        private void Abort(string text)
        {
            // Items already aligned stay changed; only the remaining work is dropped.
            int applied = job == null ? 0 : job.Applied;
            job = null; pending = null;
            if (form != null && !form.IsDisposed)
            {
                form.SetBusy(false); form.RefreshRows();
                form.SetStatus(text + " Completed alignments retained: " + applied + ".");
            }
        }

        private void OnIdling(object sender, IdlingEventArgs args)
        {
            // This is where a closed form or an invalid document leads to teardown, so deferred
            // releases are retried here on later Idling calls.
            if (closed || form == null || form.IsDisposed || !Document.IsValidObject)
            {
                TryRelease();
                return;
            }
            // The processing flag keeps Idling from stepping while Execute or another step is
            // running.
            if (processing || job == null) return;
            processing = true;
            // Asks for Idling again at once while work remains instead of waiting for the next
            // idle period.
            try { Continue(); if (job != null) args.SetRaiseWithoutDelay(); }
            catch (Exception ex) { Abort(ex.Message); }
            finally { processing = false; }
        }

        private void OnChanged(object sender, DocumentChangedEventArgs args)
        {
            // Changes made while processing come from this tool's own work and are ignored; others
            // make the chosen items and reference unreliable.
            if (closed || processing || !Document.Equals(args.GetDocument())) return;
            Abort("Document changed. Reselect annotations and reference.");
            reference = null; items.Clear();
            if (form != null && !form.IsDisposed) { form.SetItems(items); form.InvalidateTarget(); }
        }

        private void OnClosing(object sender, DocumentClosingEventArgs args)
        {
            // Reacts only to this controller's document.
            if (Document.Equals(args.Document)) { closed = true; cancelled = true; TryRelease(); }
        }

        internal bool TryRelease()
        {
            // Returns false if release was deferred or threw; either way a later call can retry.
            try { Release(); return Released; }
            catch { return false; }
        }

        private void Release()
        {
            if (Released) return;
            closed = true; cancelled = true;
            // Work still in flight defers teardown; closed and cancelled are already set, so the
            // next Idling call retries.
            if (processing || pending != null || (externalEvent != null && externalEvent.IsPending)) return;
            job = null;
            if (!formDisposed)
            {
                if (form != null && !form.IsDisposed)
                {
                    preferences = form.Settings();
                    form.SetBusy(false);
                    form.Close();
                    form.Dispose();
                }
                formDisposed = true;
            }
            // Subscriptions go before disposing the event and saving settings, and each step is
            // guarded by a flag so a retry skips finished steps.
            if (changedSubscribed) { application.Application.DocumentChanged -= OnChanged; changedSubscribed = false; }
            if (closingSubscribed) { application.Application.DocumentClosing -= OnClosing; closingSubscribed = false; }
            if (!eventDisposed)
            {
                if (externalEvent != null) externalEvent.Dispose();
                eventDisposed = true;
            }
            if (!settingsAttempted)
            {
                settingsAttempted = true;
                // Save errors are swallowed so they cannot stop the release.
                try { if (preferences != null) preferences.Save(settingsPath); } catch { }
            }
            // Idling is removed last, so OnIdling can keep retrying if an earlier step throws.
            if (idleSubscribed) { application.Idling -= OnIdling; idleSubscribed = false; }
            Released = true;
        }

        /// <summary>
        /// Wraps a raw window handle so the form can take the Revit main window as its owner.
        /// </summary>
        private sealed class Owner : IWin32Window
        {
            private readonly IntPtr value;
            internal Owner(IntPtr h) { value = h; }
            public IntPtr Handle { get { return value; } }
        }
    }
}
