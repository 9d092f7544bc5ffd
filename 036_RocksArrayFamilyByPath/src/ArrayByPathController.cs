/*
 * Runs a modeless options window for arraying one element along a chain of curves, keeps at most
 * one controller alive, and remembers the chosen source element and path for each Revit document
 * by unique ID. Button presses in the window reach OnRequest, which snapshots the options, records
 * one pending request and raises an external event. Revit later calls Execute in API context,
 * which either runs the array or does the picking the request asks for and stores the result. The
 * pending field and the form's busy state together allow only one request in flight, and Execute's
 * finally block clears busy and refreshes the selection labels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class ArrayByPathController : IExternalEventHandler
    {
        /// <summary>
        /// Keyed weakly by Document, so a document's remembered source and path survive closing and
        /// reopening the window, and the entry goes away once the Document is collected;
        /// GetOrCreateValue supplies an empty memory on first use.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, ArraySelectionMemory> selections =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Document, ArraySelectionMemory>();
        /// <summary>
        /// The single live controller; Open either brings it forward or replaces it.
        /// </summary>
        private static ArrayByPathController instance;

        private readonly Document document;
        private readonly ArraySelectionMemory memory;
        private readonly ArrayOptionsForm form;
        private readonly ExternalEvent externalEvent;
        /// <summary>
        /// Written by OnRequest and consumed by Execute; any value other than None means a request
        /// is queued, and OnRequest ignores further presses until then.
        /// </summary>
        private ArraySelectionRequest pending = ArraySelectionRequest.None;
        /// <summary>
        /// A copy of the options taken when the request was raised, so edits made in the window
        /// while Revit is busy do not change the queued run.
        /// </summary>
        private ArrayOptions requestOptions;
        /// <summary>
        /// Set by Close so that an Execute already queued in Revit returns without doing anything.
        /// </summary>
        private bool shutdown;

        private ArrayByPathController(UIApplication app, UIDocument uidoc)
        {
            document = uidoc.Document;
            memory = selections.GetOrCreateValue(document);
            // Runs before the form exists, so the first UpdateSelectionText call below already
            // shows any source or path taken from Revit's current selection.
            ApplyPreselection(uidoc);
            // The form edits a clone, so the stored last options change only when a request is
            // raised or the window closes.
            form = new ArrayOptionsForm(ZalnetraSessionSettings.Clone(ZalnetraSessionSettings.LastArrayOptions));
            externalEvent = ExternalEvent.Create(this);
            form.RequestRaised += OnRequest;
            form.FormClosed += delegate
            {
                ZalnetraSessionSettings.LastArrayOptions = ZalnetraSessionSettings.Clone(form.Options);
                externalEvent.Dispose();
                // The guard keeps a close from clearing the static field if it already points at a
                // different controller.
                if (ReferenceEquals(instance, this)) instance = null;
            };

            UpdateSelectionText();
            Screen owner = Screen.FromHandle(app.MainWindowHandle);
            System.Drawing.Rectangle work = owner.WorkingArea;
            // Places the window at the top right of the working area of the monitor showing Revit,
            // 28 px in from the right and 72 px down; Math.Max keeps the left edge on screen when
            // the form is wider than that area.
            form.Location = new System.Drawing.Point(Math.Max(work.Left, work.Right - form.Width - 28), work.Top + 72);
            // Showing with Revit's main window as owner keeps the modeless form above Revit.
            form.Show(new RevitOwner(app.MainWindowHandle));
        }

        /// <summary>
        /// If a controller exists for the same document, its window is restored and activated
        /// instead of creating another. If it belongs to a different document, it is closed first,
        /// unless it is busy, in which case an exception is thrown.
        /// </summary>
        public static void Open(UIApplication app, UIDocument uidoc)
        {
            if (instance != null)
            {
                if (!ReferenceEquals(instance.document, uidoc.Document))
                {
                    if (instance.form.IsBusy) throw new InvalidOperationException("Finish the current Array By Path selection before changing documents.");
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

        /// <summary>
        /// Marks shutdown and drops any pending request before closing, so a queued external event
        /// does nothing and the form is not left in its busy state.
        /// </summary>
        public static void Close()
        {
            if (instance == null) return;
            instance.shutdown = true;
            instance.pending = ArraySelectionRequest.None;
            instance.form.SetBusy(false);
            instance.form.Close();
        }

        /// <summary>
        /// A remembered source that still resolves in the document is kept as is. Otherwise, with a
        /// family instance and two lines selected, the single non-curve element the source filter
        /// allows becomes the source and both lines become the path. A lone selected element is
        /// used as the source when the filter allows it, and it is then excluded from the path
        /// list.
        /// </summary>
        private void ApplyPreselection(UIDocument uidoc)
        {
            if (!string.IsNullOrEmpty(memory.SourceUniqueId) && document.GetElement(memory.SourceUniqueId) != null) return;

            List<Element> selected = uidoc.Selection.GetElementIds().Select(delegate(ElementId id) { return document.GetElement(id); }).Where(delegate(Element e) { return e != null; }).ToList();
            // A mixed preselection is ambiguous. Use it only when it is unambiguous.
            List<Element> sources = selected.Where(delegate(Element e) { return !(e is CurveElement) && new ArraySourceSelectionFilter().AllowElement(e); }).ToList();
            if (sources.Count == 1) memory.SourceUniqueId = sources[0].UniqueId;
            else if (selected.Count == 1 && new ArraySourceSelectionFilter().AllowElement(selected[0])) memory.SourceUniqueId = selected[0].UniqueId;

            // The path is replaced only when at least one curve is found, so an empty or
            // curve-free selection keeps the previously remembered path.
            List<Element> curves = selected.Where(delegate(Element e) { return new CurveElementSelectionFilter().AllowElement(e) && e.UniqueId != memory.SourceUniqueId; }).ToList();
            if (curves.Count > 0)
            {
                memory.PathUniqueIds.Clear();
                memory.PathUniqueIds.AddRange(curves.Select(delegate(Element e) { return e.UniqueId; }));
            }
        }

        /// <summary>
        /// The options are saved as the last-used options before raising, so they persist even if
        /// the request later fails. If Raise throws or returns a status other than Accepted or
        /// Pending, pending and busy are rolled back and a message is shown.
        /// </summary>
        private void OnRequest(object sender, EventArgs e)
        {
            if (shutdown || pending != ArraySelectionRequest.None) return;
            requestOptions = ZalnetraSessionSettings.Clone(form.Options);
            ZalnetraSessionSettings.LastArrayOptions = ZalnetraSessionSettings.Clone(requestOptions);
            pending = form.SelectionRequest;
            form.SetBusy(true);
            ExternalEventRequest status;
            try
            {
                status = externalEvent.Raise();
            }
            catch (Exception ex)
            {
                pending = ArraySelectionRequest.None;
                form.SetBusy(false);
                ZalnetraUi.ShowMessage(form, "Array By Path", "Request Unavailable", ex.Message, MessageBoxIcon.Warning);
                return;
            }
            if (status != ExternalEventRequest.Accepted && status != ExternalEventRequest.Pending)
            {
                pending = ArraySelectionRequest.None;
                form.SetBusy(false);
                ZalnetraUi.ShowMessage(form, "Array By Path", "Revit Busy", "Revit cannot accept the request yet. Try again after the current operation finishes.", MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Revit calls this on its API thread after Raise. The request is read and cleared first,
        /// so nothing later in this method can leave it set and block OnRequest.
        /// </summary>
        public void Execute(UIApplication app)
        {
            ArraySelectionRequest request = pending;
            pending = ArraySelectionRequest.None;
            if (shutdown || form.IsDisposed || request == ArraySelectionRequest.None) return;

            // Captured so the finally block can restore a minimized window instead of forcing it
            // to Normal.
            bool wasMinimized = form.WindowState == FormWindowState.Minimized;
            try
            {
                UIDocument uidoc = app.ActiveUIDocument;
                // Selections and runs need the original document to be open and active, because
                // every element lookup below goes through the stored document.
                if (!document.IsValidObject || uidoc == null || !ReferenceEquals(uidoc.Document, document)) throw new InvalidOperationException("Activate the document used to open Array By Path before selecting or running.");
                if (request == ArraySelectionRequest.Run)
                {
                    ArrayFamilyByPathCommand.RunArray(uidoc, requestOptions, memory, form);
                }
                else
                {
                    // The request kind decides both the filter (source elements or curve elements)
                    // and which memory slot the result replaces.
                    bool source = request == ArraySelectionRequest.SourceElement || request == ArraySelectionRequest.SourceCurrent || request == ArraySelectionRequest.SourceArea;
                    ISelectionFilter filter = source ? (ISelectionFilter)new ArraySourceSelectionFilter() : new CurveElementSelectionFilter();
                    bool current = request == ArraySelectionRequest.SourceCurrent || request == ArraySelectionRequest.PathCurrent;
                    List<Element> picked;
                    // The Current variants take the existing Revit selection without prompting,
                    // keeping only the elements the filter allows.
                    if (current)
                    {
                        ICollection<ElementId> ids = uidoc.Selection.GetElementIds();
                        picked = ids.Select(delegate(ElementId id) { return document.GetElement(id); }).Where(delegate(Element e) { return filter.AllowElement(e); }).ToList();
                    }
                    else
                    {
                        // The window is hidden while the user picks in the model and shown again
                        // in the finally block.
                        form.Hide();
                        if (request == ArraySelectionRequest.SourceArea || request == ArraySelectionRequest.PathArea)
                            picked = uidoc.Selection.PickElementsByRectangle(filter, source ? "Select one source element." : "Select the connected path lines or curves.").ToList();
                        else if (request == ArraySelectionRequest.PathChain)
                        {
                            // PickObjects lets the user click several segments and finish, which
                            // suits a multi-segment chain.
                            IList<Reference> references = uidoc.Selection.PickObjects(ObjectType.Element, filter, "Select connected path lines or curves, then click Finish.");
                            picked = references.Select(delegate(Reference r) { return document.GetElement(r.ElementId); }).ToList();
                        }
                        else
                        {
                            Reference reference = uidoc.Selection.PickObject(ObjectType.Element, filter, source ? "Select one element to array." : "Select one bounded model or detail curve.");
                            picked = new List<Element> { document.GetElement(reference.ElementId) };
                        }
                    }

                    // Removes null lookups and keeps the first element for each UniqueId, so an
                    // element picked twice counts once.
                    picked = picked.Where(delegate(Element e) { return e != null; }).GroupBy(delegate(Element e) { return e.UniqueId; }).Select(delegate(IGrouping<string, Element> g) { return g.First(); }).ToList();
                    if (source)
                    {
                        // Memory is written only after this check, so a failed pick leaves the
                        // previous source in place.
                        if (picked.Count != 1) throw new InvalidOperationException("Select exactly one source element.");
                        memory.SourceUniqueId = picked[0].UniqueId;
                    }
                    else
                    {
                        // This check and the path construction below both throw before memory is
                        // cleared, so an invalid chain leaves the previous path intact.
                        if (picked.Any(delegate(Element e) { return e.UniqueId == memory.SourceUniqueId; })) throw new InvalidOperationException("The source element cannot also be part of the array path.");
                        new ArrayPath(picked.Cast<CurveElement>().Select(delegate(CurveElement e) { return e.GeometryCurve; }).ToList()); // validates topology.
                        memory.PathUniqueIds.Clear();
                        memory.PathUniqueIds.AddRange(picked.Select(delegate(Element e) { return e.UniqueId; }));
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Other failures, including topology errors from ArrayPath, are shown as warnings;
                // cancellation from a picking prompt is caught by the empty handler above and
                // shown to nobody.
                ZalnetraUi.ShowMessage(null, "Array By Path", "Array By Path", ex.Message, MessageBoxIcon.Warning);
            }
            finally
            {
                // Runs whether picking succeeded, was cancelled or failed, so the form always
                // leaves the busy state and shows current labels.
                if (!form.IsDisposed)
                {
                    UpdateSelectionText();
                    form.SetBusy(false);
                    form.Show();
                    form.WindowState = wasMinimized ? FormWindowState.Minimized : FormWindowState.Normal;
                }
            }
        }

        /// <summary>
        /// Only stored IDs that still resolve to curve elements are counted. For example, with
        /// three stored path IDs where one segment was deleted, the label reads "2 connected path
        /// segments (select path again)".
        /// </summary>
        private void UpdateSelectionText()
        {
            if (!document.IsValidObject)
            {
                form.SetSelectionText("Document closed", "Document closed");
                return;
            }
            Element source = string.IsNullOrEmpty(memory.SourceUniqueId) ? null : document.GetElement(memory.SourceUniqueId);
            string sourceText = source == null ? "No element selected" : (source.Category == null ? "Element" : source.Category.Name) + ": " + source.Name;
            int pathCount = memory.PathUniqueIds.Count(delegate(string id) { return document.GetElement(id) is CurveElement; });
            string pathText = pathCount == 0 ? "No path selected" : pathCount + (pathCount == 1 ? " path segment" : " connected path segments");
            if (pathCount != memory.PathUniqueIds.Count) pathText += " (select path again)";
            form.SetSelectionText(sourceText, pathText);
        }

        public string GetName() { return "ZENTANOR Array By Path"; }

        /// <summary>
        /// Wraps Revit's main window handle so it can be passed as the owner to Form.Show.
        /// </summary>
        private sealed class RevitOwner : IWin32Window
        {
            public RevitOwner(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; private set; }
        }
    }
}
