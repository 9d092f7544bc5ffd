/*
 * Runs a single modeless options window for arraying an element along a path, and keeps a
 * remembered source element and path for each Revit document. A button click in the window is
 * recorded in pending, the window is marked busy, and an external event is raised. Revit later
 * calls Execute in its API context. Execute either runs the array, or picks and checks a new
 * source or path and stores their unique ids in that document's memory. Open and Close manage the
 * one shared instance, and the form's close handler saves the options and releases the event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class ArrayByPathController : IExternalEventHandler
    {
        /// <summary>
        /// Wraps Revit's main window handle so the form can be shown as an owned window that stays
        /// above Revit.
        /// </summary>
        private sealed class RevitOwner : IWin32Window
        {
            public RevitOwner(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; private set; }
        }

        /// <summary>
        /// Weakly keyed on the document, so each open document keeps its own remembered source and
        /// path, and an entry does not keep a closed document alive.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, ArraySelectionMemory> selections = new System.Runtime.CompilerServices.ConditionalWeakTable<Document, ArraySelectionMemory>();
        /// <summary>
        /// The one open controller, or null; Open reuses it and the form's close handler clears it.
        /// </summary>
        private static ArrayByPathController instance;
        private readonly Document document;
        private readonly ArraySelectionMemory memory;
        private readonly ArrayOptionsForm form;
        private readonly ExternalEvent externalEvent;
        /// <summary>
        /// Set by OnRequest and read and cleared by Execute; any value other than None blocks
        /// further requests until the event runs.
        /// </summary>
        private ArraySelectionRequest pending = ArraySelectionRequest.None;
        /// <summary>
        /// Copy of the options taken at request time, so edits made while Revit is busy do not
        /// change a queued run.
        /// </summary>
        private ArrayOptions requestOptions;
        /// <summary>
        /// Set by Close so that an event still queued in Revit does nothing.
        /// </summary>
        private bool shutdown;

        private ArrayByPathController(UIApplication app, UIDocument uidoc)
        {
            document = uidoc.Document;
            memory = selections.GetOrCreateValue(document);
            // Runs before the form is built so the first UpdateSelectionText call can show
            // elements the user had already selected.
            ApplyPreselection(uidoc);
            // The form edits a clone of the last saved options; they are saved back on each
            // request and again on close.
            form = new ArrayOptionsForm(ZalnetraSessionSettings.Clone(ZalnetraSessionSettings.LastArrayOptions));
            externalEvent = ExternalEvent.Create(this);
            form.RequestRaised += OnRequest;
            form.FormClosed += delegate
            {
                ZalnetraSessionSettings.LastArrayOptions = ZalnetraSessionSettings.Clone(form.Options);
                externalEvent.Dispose();
                // A newer controller may already be registered, so the static slot is cleared only
                // if it still points here.
                if (object.ReferenceEquals(instance, this)) { instance = null; }
            };
            UpdateSelectionText();
            System.Drawing.Rectangle work = Screen.FromHandle(app.MainWindowHandle).WorkingArea;
            // Places the form 28 pixels in from the right edge and 72 below the top of the monitor
            // holding Revit; Math.Max keeps its left edge inside the work area when the form is
            // very wide.
            form.Location = new System.Drawing.Point(Math.Max(work.Left, work.Right - form.Width - 28), work.Top + 72);
            form.Show(new RevitOwner(app.MainWindowHandle));
        }

        public static void Open(UIApplication app, UIDocument uidoc)
        {
            // Same document: the existing window is brought back. Other document: the old window
            // is closed, unless a pick or run is in progress, and a new controller is built.
            if (instance != null)
            {
                if (!object.ReferenceEquals(instance.document, uidoc.Document))
                {
                    if (instance.form.IsBusy) { throw new InvalidOperationException("Finish the current Array By Path selection before changing documents."); }
                    instance.form.Close();
                }
                else
                {
                    instance.form.WindowState = FormWindowState.Normal;
                    instance.form.Show();
                    instance.form.Activate();
                    return;
                }
            }
            instance = new ArrayByPathController(app, uidoc);
        }

        public static void Close()
        {
            if (instance == null) { return; }
            // Clearing pending and the busy state first lets the form close even when an event was
            // raised but has not run.
            instance.shutdown = true;
            instance.pending = ArraySelectionRequest.None;
            instance.form.SetBusy(false);
            instance.form.Close();
        }

        private void ApplyPreselection(UIDocument uidoc)
        {
            // A remembered source that still exists wins; the current selection is then ignored
            // for both source and path.
            if (!string.IsNullOrEmpty(memory.SourceUniqueId) && document.GetElement(memory.SourceUniqueId) != null)
            {
                return;
            }
            List<Element> selected = uidoc.Selection.GetElementIds()
                .Select(id => document.GetElement(id)).Where(e => e != null).ToList();
            List<Element> sources = selected
                .Where(e => !(e is CurveElement) && new ArraySourceSelectionFilter().AllowElement(e)).ToList();
            // Prefers a single non-curve candidate. When nothing else is selected, a lone element,
            // even a curve, may become the source if the source filter accepts it.
            if (sources.Count == 1) { memory.SourceUniqueId = sources[0].UniqueId; }
            else if (selected.Count == 1 && new ArraySourceSelectionFilter().AllowElement(selected[0]))
            {
                memory.SourceUniqueId = selected[0].UniqueId;
            }
            List<Element> paths = selected.Where(e =>
                new CurveElementSelectionFilter().AllowElement(e) && e.UniqueId != memory.SourceUniqueId).ToList();
            // The remembered path is replaced only when the selection holds at least one curve the
            // path filter accepts.
            if (paths.Count > 0)
            {
                memory.PathUniqueIds.Clear();
                memory.PathUniqueIds.AddRange(paths.Select(e => e.UniqueId));
            }
        }

        private void OnRequest(object sender, EventArgs e)
        {
            // Drops clicks while a request is queued or after shutdown, so only one request is in
            // flight at a time.
            if (shutdown || pending != ArraySelectionRequest.None) { return; }
            // Options are cloned twice: one copy serves this request and the other is saved as the
            // session default.
            requestOptions = ZalnetraSessionSettings.Clone(form.Options);
            ZalnetraSessionSettings.LastArrayOptions = ZalnetraSessionSettings.Clone(requestOptions);
            pending = form.SelectionRequest;
            form.SetBusy(true);
            ExternalEventRequest result;
            try { result = externalEvent.Raise(); }
            catch (Exception ex)
            {
                pending = ArraySelectionRequest.None;
                form.SetBusy(false);
                ZalnetraUi.ShowMessage(form, "Array By Path", "Request Unavailable", ex.Message, MessageBoxIcon.Warning);
                return;
            }
            // Any other result means Revit refused the request and Execute will not run, so the
            // busy state is undone here.
            if (result != ExternalEventRequest.Accepted && result != ExternalEventRequest.Pending)
            {
                pending = ArraySelectionRequest.None;
                form.SetBusy(false);
                ZalnetraUi.ShowMessage(form, "Array By Path", "Revit Busy", "Revit cannot accept the request yet. Try again after the current operation finishes.", MessageBoxIcon.Information);
            }
        }

        public void Execute(UIApplication app)
        {
            // Pending is read and cleared first, so the form can raise a new request once this
            // call ends, whatever the outcome.
            ArraySelectionRequest request = pending;
            pending = ArraySelectionRequest.None;
            if (shutdown || form.IsDisposed || request == ArraySelectionRequest.None) { return; }
            bool wasMinimized = form.WindowState == FormWindowState.Minimized;
            try
            {
                UIDocument uidoc = app.ActiveUIDocument;
                // Picking and running need the document this controller was opened for to be the
                // active one.
                if (!document.IsValidObject || uidoc == null || !object.ReferenceEquals(uidoc.Document, document))
                {
                    throw new InvalidOperationException(
                        "Activate the document used to open Array By Path before selecting or running.");
                }
                if (request == ArraySelectionRequest.Run)
                {
                    ArrayFamilyByPathCommand.RunArray(uidoc, requestOptions, memory, form);
                    return;
                }
                bool sourceRequest = request == ArraySelectionRequest.SourceElement ||
                    request == ArraySelectionRequest.SourceCurrent ||
                    request == ArraySelectionRequest.SourceArea;
                ISelectionFilter filter = sourceRequest
                    ? (ISelectionFilter)new ArraySourceSelectionFilter()
                    : new CurveElementSelectionFilter();
                // The current-selection variants read what is already selected in Revit and do not
                // hide the form.
                bool useCurrent = request == ArraySelectionRequest.SourceCurrent || request == ArraySelectionRequest.PathCurrent;
                List<Element> selected;
                if (useCurrent)
                {
                    selected = uidoc.Selection.GetElementIds().Select(id => document.GetElement(id))
                        .Where(e => filter.AllowElement(e)).ToList();
                }
                else
                {
                    // Hidden so it does not cover the view while picking; the finally block shows
                    // it again.
                    form.Hide();
                    if (request == ArraySelectionRequest.SourceArea || request == ArraySelectionRequest.PathArea)
                    {
                        selected = uidoc.Selection.PickElementsByRectangle(filter,
                            sourceRequest ? "Select one source element." : "Select the connected path lines or curves.").ToList();
                    }
                    else if (request == ArraySelectionRequest.PathChain)
                    {
                        IList<Reference> refs = uidoc.Selection.PickObjects(ObjectType.Element, filter,
                            "Select connected path lines or curves, then click Finish.");
                        selected = refs.Select(r => document.GetElement(r.ElementId)).ToList();
                    }
                    else
                    {
                        Reference reference = uidoc.Selection.PickObject(ObjectType.Element, filter,
                            sourceRequest ? "Select one element to array." : "Select one bounded model or detail curve.");
                        selected = new List<Element> { document.GetElement(reference.ElementId) };
                    }
                }
                // Drops null lookups and duplicates by unique id, so a curve picked twice counts
                // once.
                selected = selected.Where(e => e != null).GroupBy(e => e.UniqueId).Select(g => g.First()).ToList();
                if (sourceRequest)
                {
                    if (selected.Count != 1) { throw new InvalidOperationException("Select exactly one source element."); }
                    memory.SourceUniqueId = selected[0].UniqueId;
                }
                else
                {
                    // Path picks are checked against the stored source, so the arrayed element
                    // cannot also be a path segment.
                    if (selected.Any(e => e.UniqueId == memory.SourceUniqueId))
                    {
                        throw new InvalidOperationException("The source element cannot also be part of the array path.");
                    }
                    // Validate continuity before committing a new path.
                    new ArrayPath(selected.Cast<CurveElement>().Select(e => e.GeometryCurve).ToList());
                    // The ArrayPath built above throws on branches, gaps or zero-length curves, so
                    // the stored path is only replaced for a valid chain.
                    memory.PathUniqueIds.Clear();
                    memory.PathUniqueIds.AddRange(selected.Select(e => e.UniqueId));
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex) { ZalnetraUi.ShowMessage(null, "Array By Path", "Array By Path", ex.Message, MessageBoxIcon.Warning); }
            finally
            {
                // Pressing Escape during a pick raises OperationCanceledException, which is
                // swallowed, while other errors show a message. In every case the form is
                // refreshed, made idle and restored here with its earlier minimized state.
                if (!form.IsDisposed)
                {
                    UpdateSelectionText();
                    form.SetBusy(false);
                    form.Show();
                    form.WindowState = wasMinimized ? FormWindowState.Minimized : FormWindowState.Normal;
                }
            }
        }

        private void UpdateSelectionText()
        {
            if (!document.IsValidObject)
            {
                form.SetSelectionText("Document closed", "Document closed");
                return;
            }
            Element source = string.IsNullOrEmpty(memory.SourceUniqueId) ? null : document.GetElement(memory.SourceUniqueId);
            string sourceText = source == null ? "No element selected" : (source.Category == null ? "Element" : source.Category.Name) + ": " + source.Name;
            // Counts stored path ids that still resolve to curve elements. For example, with three
            // stored and one deleted, the text reads 2 connected path segments (select path
            // again).
            int valid = memory.PathUniqueIds.Count(id => document.GetElement(id) is CurveElement);
            string pathText = valid == 0 ? "No path selected" :
                valid + (valid == 1 ? " path segment" : " connected path segments");
            if (valid != memory.PathUniqueIds.Count) { pathText += " (select path again)"; }
            form.SetSelectionText(sourceText, pathText);
        }

        /// <summary>
        /// Name Revit reports for this external event handler.
        /// </summary>
        public string GetName() { return "ZENTANOR Array By Path"; }
    }
}
