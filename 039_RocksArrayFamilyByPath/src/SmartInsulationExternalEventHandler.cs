/*
 * Bridges a modeless form and Revit's API context. The form calls Post, which stores one request
 * and raises an ExternalEvent. Revit later calls Execute, which takes that request and dispatches
 * it by kind: saving or importing types, selecting or retyping chains, joining runs, applying
 * pending paths, or starting Revit's own line command. While that command runs, DocumentChanged
 * collects new input curves and Idling waits for the capture lifecycle to report that the command
 * has ended; FinishNativeDrawing then moves the curves into the pending set that Apply turns into
 * recipes. Closing happens in two phases: Dispose marks the close and raises the event, and
 * DisposeInApiContext unhooks handlers inside the API context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Rocks.ArrayFamilyByPath
{
    // Complex read/model work belongs in Revit's API context. The baseline form posts one
    // bounded request and waits for one completion packet; it never reads or mutates Revit directly.
    internal sealed class SmartInsulationExternalEventHandler : IExternalEventHandler, IDisposable
    {
        /// <summary>
        /// Document the session was opened on. Requests act on it, not on whatever document is
        /// active; a different active document makes Execute fail.
        /// </summary>
        private readonly Document expectedDocument;
        /// <summary>
        /// Every Raise on this event queues a call to this instance's Execute. It is disposed only
        /// in DisposeInApiContext.
        /// </summary>
        private readonly ExternalEvent externalEvent;
        /// <summary>
        /// Input curves added during the current native command round. Cleared when a round starts
        /// and when capture stops; FinishNativeDrawing copies them into pendingPathIds.
        /// </summary>
        private readonly HashSet<ElementId> nativeAddedIds = new HashSet<ElementId>();
        /// <summary>
        /// Curves captured over one or more draw rounds and waiting for Apply. All of them belong
        /// to the view in pendingViewId.
        /// </summary>
        private readonly HashSet<ElementId> pendingPathIds = new HashSet<ElementId>();
        /// <summary>
        /// The request that was active when each pending path was drawn. Each part keeps its own
        /// type and options even if the form's settings change between rounds.
        /// </summary>
        private readonly Dictionary<ElementId, SmartInsulationRequest> pendingPartSettings = new Dictionary<ElementId, SmartInsulationRequest>();
        /// <summary>
        /// Round number of each pending path, copied into the recipe part's CaptureOrder.
        /// </summary>
        private readonly Dictionary<ElementId, int> pendingPartOrder = new Dictionary<ElementId, int>();
        private readonly SmartInsulationCaptureLifecycle lifecycle = new SmartInsulationCaptureLifecycle();
        /// <summary>
        /// Incremented each time a native command starts: the first round is 1, the second is 2.
        /// </summary>
        private int captureOrder;
        /// <summary>
        /// View shared by all pending paths. It is fixed by the first round and checked before
        /// later rounds.
        /// </summary>
        private ElementId pendingViewId;
        /// <summary>
        /// Single request slot shared by Post on the form side and Execute in the API context. It
        /// is always read and written under lock(this).
        /// </summary>
        private SmartInsulationRequest pending;
        private SmartInsulationRequest nativeRequest;
        private SmartInsulationForm form;
        private UIApplication nativeApplication;
        /// <summary>
        /// Message from an exception in OnDocumentChanged. It is held until FinishNativeDrawing
        /// rethrows it, because throwing inside the event handler would not reach the form.
        /// </summary>
        private string captureError;
        private ElementId nativeViewId;
        /// <summary>
        /// True from StartNativeDrawing until StopNativeCapture. While true, the DocumentChanged
        /// and Idling handlers are subscribed.
        /// </summary>
        private bool nativeCaptureActive;
        private bool disposed;

        public SmartInsulationExternalEventHandler(Document document)
        {
            expectedDocument = document;
            // Binds the event to this handler, so each later Raise ends in this instance's
            // Execute.
            externalEvent = ExternalEvent.Create(this);
        }

        public void Attach(SmartInsulationForm attachedForm)
        {
            // Target of Post's BeginRequest and Complete's results. While it is null, results are
            // dropped.
            form = attachedForm;
        }

        public void Post(SmartInsulationRequest request)
        {
            // Post refuses null requests and closed sessions before touching the slot, so a closed
            // session never queues work.
            if (request == null) throw new ArgumentNullException("request");
            if (disposed || lifecycle.CloseRequested)
                throw new InvalidOperationException("This insulation session has closed. Reopen Insulation Fix.");
            lock (this)
            {
                if (pending != null)
                    throw new InvalidOperationException("A request is already waiting for Revit. Finish the active Revit command, then reopen Insulation Fix to resume it.");
                pending = request;
            }
            try
            {
                if (form != null) form.BeginRequest(request.Kind);
                // Accepted or Pending means Execute will run. Any other result, such as Denied or
                // TimedOut, means it will not, so the slot is cleared to let a later Post through.
                ExternalEventRequest raised = externalEvent.Raise();
                if (raised != ExternalEventRequest.Accepted && raised != ExternalEventRequest.Pending)
                {
                    lock (this) pending = null;
                    Complete(SmartInsulationResult.Failure(
                        "Revit did not accept the request. Try again when Revit is idle."));
                }
            }
            catch (Exception ex)
            {
                // A throwing Raise also clears the slot, and the failure goes to the form instead
                // of propagating to the caller.
                lock (this) pending = null;
                Complete(SmartInsulationResult.Failure("Revit could not queue the request: " + ex.Message));
            }
        }

        public void Execute(UIApplication application)
        {
            // An event raised by Dispose arrives here, and the closing work is done now that the
            // code is in the API context.
            if (lifecycle.CloseRequested)
            {
                DisposeInApiContext();
                return;
            }
            SmartInsulationRequest request;
            // Take-and-clear under the lock, so Post can accept the next request as soon as this
            // one starts.
            lock (this) { request = pending; pending = null; }
            // An empty slot happens after Dispose cleared it, or when RecoverInApiContext already
            // ran the request. Execute then does nothing.
            if (request == null) return;
            try
            {
                UIDocument uiDocument = application == null ? null : application.ActiveUIDocument;
                if (uiDocument == null || uiDocument.Document == null
                    || !SmartInsulationDocumentIdentity.Matches(expectedDocument, uiDocument.Document))
                {
                    Complete(SmartInsulationResult.Failure("The active Revit document changed. Reopen Smart Insulation in the current document."));
                    return;
                }
                // A capture left open by an earlier command is finished without notifying. Its
                // curves join the pending set, and any error flows into the catch below.
                if (nativeCaptureActive) FinishNativeDrawing(false);
                if (request.Kind == SmartInsulationRequestKind.SaveTypes)
                {
                    Complete(SaveTypes(expectedDocument, request.Library));
                    return;
                }
                if (request.Kind == SmartInsulationRequestKind.ImportTypesFromProject)
                {
                    Complete(ImportTypes(application, expectedDocument, request));
                    return;
                }
                if (request.Kind == SmartInsulationRequestKind.ApplyTypeToSelection)
                {
                    IList<ElementId> changedGroups;
                    using (Transaction transaction = new Transaction(expectedDocument, "ZENTANOR Smart Insulation - Change Selected Type"))
                    {
                        transaction.Start();
                        // First throws if the selected type id is missing from the library. The
                        // general catch below reports that.
                        SmartInsulationTypeDefinition definition = request.Library.Types.First(item => item.Id == request.Settings.TypeId);
                        changedGroups = SmartInsulationTypeUpdates.ApplyToSelection(
                            expectedDocument, uiDocument.Selection.GetElementIds(), definition);
                        // The library is saved in the same transaction as the changes, so a
                        // rollback undoes both.
                        SmartInsulationTypeStorage.Save(expectedDocument, request.Library);
                        if (transaction.Commit() != TransactionStatus.Committed)
                            throw new InvalidOperationException("Revit rolled back the type change.");
                    }
                    // Selection is set after the commit, so the changed chains are highlighted.
                    uiDocument.Selection.SetElementIds(changedGroups);
                    Complete(SmartInsulationResult.Success(
                        "Changed the type of " + changedGroups.Count + " selected chain(s).",
                        changedGroups.Count, request.Library));
                    return;
                }
                if (request.Kind == SmartInsulationRequestKind.SelectTypeInView
                    || request.Kind == SmartInsulationRequestKind.SelectTypeInProject)
                {
                    bool inView = request.Kind == SmartInsulationRequestKind.SelectTypeInView;
                    // InvalidElementId as the view argument asks for a search of the whole
                    // document rather than the active view.
                    IList<ElementId> matchingElements = SmartInsulationStorage.FindTypeElements(
                        expectedDocument, request.Settings.TypeId,
                        inView ? uiDocument.ActiveView.Id : ElementId.InvalidElementId);
                    uiDocument.Selection.SetElementIds(matchingElements);
                    Complete(SmartInsulationResult.Success(
                        "Selected " + matchingElements.Count + " element(s) of this type "
                        + (inView ? "in the current view." : "in the current document across all views. Other-view elements are not shown in this view."),
                        matchingElements.Count));
                    return;
                }
                if (request.Kind == SmartInsulationRequestKind.ApplyDrawing)
                {
                    // Finalize the paths Revit's drawing command already created.
                    PrunePendingPaths();
                    // Pruning first drops curves the user deleted since capture, so an emptied set
                    // is reported instead of being applied.
                    if (pendingPathIds.Count == 0)
                    {
                        Complete(SmartInsulationResult.Failure(
                            "No pending paths remain. Choose Draw in Revit first."));
                        return;
                    }
                    SmartInsulationResult applied = FinalizeChains(pendingPathIds.ToList(), pendingViewId, request);
                    // On failure the pending paths and their settings are kept, so the user can
                    // correct the problem and Apply again.
                    if (applied.Succeeded)
                    {
                        pendingPathIds.Clear();
                        pendingPartSettings.Clear();
                        pendingPartOrder.Clear();
                    }
                    Complete(applied);
                    return;
                }
                if (request.Kind == SmartInsulationRequestKind.JoinSelectedRuns)
                {
                    var ids = SmartInsulationJoinSelection.Resolve(uiDocument);
                    using (Transaction transaction = new Transaction(expectedDocument, "ZENTANOR Smart Insulation - Join Complete Runs"))
                    {
                        transaction.Start();
                        ElementId joinedId = SmartInsulationRunJoiner.Join(
                            expectedDocument, ids, request.Library, request.DrawOptions);
                        if (transaction.Commit() != TransactionStatus.Committed)
                            throw new InvalidOperationException("Revit rolled back the joined recipe.");
                        // The joined element is selected inside the using block, after a
                        // successful commit.
                        uiDocument.Selection.SetElementIds(new List<ElementId> { joinedId });
                    }
                    Complete(SmartInsulationResult.Success(
                        "Rebuilt both runs as one connected insulation element.", 1));
                    return;
                }
                // Every remaining request kind starts a native drawing round, so the active view
                // must first support the requested mode.
                string reason;
                if (!SmartInsulationViewSupport.TryValidate(
                    expectedDocument, expectedDocument.ActiveView, request.Settings.Mode, out reason))
                {
                    Complete(SmartInsulationResult.Failure(reason));
                    return;
                }
                StartNativeDrawing(application, request);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A cancelled interactive pick is reported as a success with a count of zero, not
                // as an error.
                Complete(SmartInsulationResult.Success("Selection cancelled. Existing insulation and pending drawing are unchanged.", 0));
            }
            catch (Exception ex)
            {
                string cleanupError = null;
                // Stops any capture so no handlers remain attached after a failure. A failure
                // during cleanup is appended to the message instead of hiding the original error.
                try { StopNativeCapture(); }
                catch (Exception cleanup) { cleanupError = cleanup.Message; }
                string message = ex.Message + (cleanupError == null ? "" : " Cleanup: " + cleanupError);
                SmartInsulationTypeLibrary currentLibrary = null;
                // Reloads the stored library so the form can resync after a rolled-back
                // transaction. A load failure is ignored so the failure message is still
                // delivered.
                try { if (expectedDocument.IsValidObject) currentLibrary = SmartInsulationTypeStorage.Load(expectedDocument); }
                catch { }
                Complete(SmartInsulationResult.Failure("Smart Insulation stopped safely: " + message, currentLibrary));
            }
        }

        public string GetName()
        {
            // Name Revit shows for this external event.
            return "ZENTANOR Smart Insulation External Event";
        }

        public void Dispose()
        {
            // Dispose may run outside the API context, so it only marks the close, drops the form
            // and request, and raises the event. Execute or OnIdling then calls
            // DisposeInApiContext. Repeat calls return at once.
            if (disposed || lifecycle.CloseRequested) return;
            lifecycle.RequestClose();
            form = null;
            lock (this) pending = null;
            try { externalEvent.Raise(); }
            catch (Exception) { }
        }

        public void DisposeInApiContext()
        {
            // disposed becomes true only after StopNativeCapture and the event's Dispose both
            // succeed. If either throws, a later call tries again.
            if (disposed) return;
            lifecycle.RequestClose();
            form = null;
            lock (this) pending = null;
            try
            {
                StopNativeCapture();
                externalEvent.Dispose();
                disposed = true;
            }
            catch (Exception) { }
        }

        public void RecoverDrawingInApiContext()
        {
            // Ends an open capture and reports its result to the form. It does nothing after a
            // close.
            if (nativeCaptureActive && !lifecycle.CloseRequested) FinishNativeDrawing(true);
        }

        public bool IsBusy
        {
            // True while a native command is being captured or a request is waiting, read under
            // the same lock Post uses.
            get { lock (this) return nativeCaptureActive || pending != null; }
        }

        public void RecoverInApiContext(UIApplication application)
        {
            // If an open capture fails to finish, the failure has already been reported and the
            // waiting request is left alone. Otherwise the waiting request runs now through
            // Execute, and a later raised event then finds the slot empty.
            if (nativeCaptureActive && !lifecycle.CloseRequested && !FinishNativeDrawing(true)) return;
            if (pending != null) Execute(application);
        }

        // Native DrawLine/SketchLine mutates a sketch before the infrastructure can safely inspect
        // it. Validate once when the user finishes/cancels Revit's command, then complete the form.
        private void StartNativeDrawing(UIApplication application, SmartInsulationRequest request)
        {
            // Prunes first, so a pending set whose curves were all deleted does not lock the user
            // to an old view.
            PrunePendingPaths();
            if (pendingPathIds.Count > 0 && expectedDocument.ActiveView.Id != pendingViewId)
                throw new InvalidOperationException("Return to the pending drawing's view to continue, or choose Apply to finish it before drawing in another view.");
            // The command depends on the context: the Symbolic Line command in model families and
            // the Detail Line command otherwise.
            PostableCommand command = SmartInsulationFamilyContext.DrawingCommand(expectedDocument);
            RevitCommandId commandId = RevitCommandId.LookupPostableCommandId(command);
            if (commandId == null || !application.CanPostCommand(commandId))
            {
                string name = SmartInsulationFamilyContext.IsModelFamily(expectedDocument)
                    ? "Revit's Symbolic Line drawing command"
                    : "Revit's Detail Line drawing command";
                Complete(SmartInsulationResult.Failure(name + " is not available in this view or family environment."));
                return;
            }
            // All capture state is set and both handlers are subscribed before PostCommand,
            // because Revit runs the posted command only after this method returns.
            nativeViewId = expectedDocument.ActiveView.Id;
            ++captureOrder;
            // Only the first round fixes the pending view. Later rounds are already held to that
            // view by the check above.
            if (pendingPathIds.Count == 0) pendingViewId = nativeViewId;
            nativeRequest = request;
            nativeApplication = application;
            nativeAddedIds.Clear();
            captureError = null;
            nativeCaptureActive = true;
            lifecycle.Start();
            application.Application.DocumentChanged += OnDocumentChanged;
            application.Idling += OnIdling;
            application.PostCommand(commandId);
        }

        private void OnDocumentChanged(object sender, DocumentChangedEventArgs args)
        {
            // Changes are ignored outside a capture, after a close, or when arguments are missing.
            if (!nativeCaptureActive || lifecycle.CloseRequested || args == null) return;
            try
            {
                Document document = args.GetDocument();
                // Changes to other open documents are ignored.
                if (!SmartInsulationDocumentIdentity.Matches(expectedDocument, document)) return;
                foreach (ElementId id in args.GetAddedElementIds())
                {
                    Element element = document.GetElement(id);
                    // Only elements that count as input in the capture view are recorded.
                    // ObserveDrawing tells the lifecycle that the command produced geometry.
                    if (SmartInsulationFamilyContext.IsInput(element, document.GetElement(nativeViewId) as View))
                    {
                        nativeAddedIds.Add(id);
                        lifecycle.ObserveDrawing();
                    }
                }
            }
            catch (Exception ex) { captureError = ex.Message; }
        }

        private void OnIdling(object sender, IdlingEventArgs args)
        {
            try
            {
                // A close raised from the form side is finished here as well, since Idling runs in
                // the API context.
                if (lifecycle.CloseRequested)
                {
                    DisposeInApiContext();
                    return;
                }
                if (!nativeCaptureActive) return;
                UIDocument document = nativeApplication == null ? null : nativeApplication.ActiveUIDocument;
                // If the user has left the session's document, the capture is ended at once and
                // keeps what was drawn so far.
                if (document == null || !SmartInsulationDocumentIdentity.Matches(expectedDocument, document.Document))
                {
                    FinishNativeDrawing(true);
                    return;
                }
                // Idling can occur while DrawLine is still armed. Wait until the capture
                // lifecycle reports that the drawing command has ended.
                if (!lifecycle.OnIdle()) return;
                // The command has ended, so the captured curves are moved into the pending set and
                // the form is told.
                FinishNativeDrawing(true);
            }
            catch (Exception ex)
            {
                string message = ex.Message;
                // Stops capture so Idling does not keep failing. The user is told that input paths
                // were left in the document.
                try { StopNativeCapture(); }
                catch (Exception cleanup) { message += " Cleanup: " + cleanup.Message; }
                Complete(SmartInsulationResult.Failure("Drawing recovery failed: " + message + ". Existing input paths were not deleted."));
            }
        }

        private bool FinishNativeDrawing(bool notify = true)
        {
            // Snapshots the request, view and captured ids, because StopNativeCapture clears them.
            SmartInsulationRequest request = nativeRequest;
            ElementId viewId = nativeViewId;
            List<ElementId> captured = nativeAddedIds.ToList();
            try
            {
                StopNativeCapture();
                // A missing request means the round's settings were lost, so nothing is added.
                if (request == null) throw new InvalidOperationException("Drawing request was not retained. Detail paths were not changed.");
                foreach (ElementId id in captured)
                {
                    pendingPathIds.Add(id);
                    // Each captured path records its own request and round number. Paths from
                    // earlier rounds keep theirs.
                    pendingPartSettings[id] = request;
                    pendingPartOrder[id] = captureOrder;
                }
                pendingViewId = viewId;
                // Removes curves that did not survive, for example ones deleted before the command
                // ended.
                PrunePendingPaths();
                // A stored DocumentChanged error is raised only after the paths are recorded, so
                // captured paths are kept.
                if (captureError != null) throw new InvalidOperationException(captureError);
                if (notify)
                    Complete(SmartInsulationResult.Success(pendingPathIds.Count > 0
                        ? "Paths ready. Choose Apply, Continue Drawing, or Close."
                        : "No paths remain. Choose Draw in Revit or Close.", 0));
                return true;
            }
            catch (Exception ex)
            {
                // With notify false the error goes to the caller, such as Execute's catch, instead
                // of the form.
                if (!notify) throw;
                Complete(SmartInsulationResult.Failure("Smart Insulation could not capture the drawing: " + ex.Message));
                return false;
            }
        }

        // Convert captured curves into recipes. The type library is saved once, the recipes are
        // rendered, and the converted input paths are removed in the same transaction.
        private SmartInsulationResult FinalizeChains(
            IList<ElementId> ids, ElementId viewId, SmartInsulationRequest request)
        {
            // Ids are looked up in the session document and resolved against the captured view.
            // Either may have gone.
            if (!expectedDocument.IsValidObject)
                return SmartInsulationResult.Failure("The drawing document was closed.");
            View view = expectedDocument.GetElement(viewId) as View;
            if (view == null)
                return SmartInsulationResult.Failure("The drawing view is no longer available.");
            // The first curve's start point anchors the sketch plane. The view frame and the plane
            // check both use it.
            CurveElement firstElement = ids.Select(expectedDocument.GetElement).OfType<CurveElement>().FirstOrDefault();
            if (firstElement == null) return SmartInsulationResult.Failure("No input paths remain.");
            XYZ pointOnPlane = firstElement.GeometryCurve.GetEndPoint(0);
            SmartInsulationViewFrame frame = SmartInsulationFamilyContext.Frame(view, pointOnPlane);
            var rawPaths = new List<IList<InsulationPoint2>>();
            var recipeParts = new List<InsulationRecipePart>();
            var convertedIds = new List<ElementId>();
            foreach (ElementId id in ids)
            {
                CurveElement curveElement = expectedDocument.GetElement(id) as CurveElement;
                if (!SmartInsulationFamilyContext.IsInput(curveElement, view)) continue;
                Curve curve = curveElement.GeometryCurve;
                // In model families every tessellated point must lie within 1e-6 ft of the plane
                // through that point, normal to the view. A point 0.01 ft off the plane gives 0.01
                // > 1e-6, and the method throws before any transaction, leaving every path
                // unchanged.
                if (SmartInsulationFamilyContext.IsModelFamily(expectedDocument)
                    && curve.Tessellate().Any(point => Math.Abs((point - pointOnPlane).DotProduct(view.ViewDirection.Normalize())) > 1.0e-6))
                {
                    throw new InvalidOperationException("Family paths lie on different sketch planes. Apply one plane at a time; no paths were changed.");
                }
                SmartInsulationRequest partSettings;
                // Every pending path must have its captured settings. Without them the whole Apply
                // fails rather than guessing a type.
                if (!pendingPartSettings.TryGetValue(id, out partSettings))
                    throw new InvalidOperationException("The pending path has no captured type settings.");
                // A straight line becomes its two endpoints. Any other curve is sampled using that
                // part's width and repeats per foot.
                IList<InsulationPoint2> path = curve is Line
                    ? new List<InsulationPoint2> { frame.ToPlane(curve.GetEndPoint(0)), frame.ToPlane(curve.GetEndPoint(1)) }
                    : frame.Sample(curve, partSettings.Settings.WidthFeet, partSettings.Settings.RepeatsPerFoot);
                rawPaths.Add(path);
                recipeParts.Add(new InsulationRecipePart
                {
                    TypeId = partSettings.Settings.TypeId,
                    Path = path,
                    Options = partSettings.DrawOptions.Copy(),
                    CaptureOrder = pendingPartOrder[id]
                });
                convertedIds.Add(id);
            }
            // Reached when no id still resolves to an input curve in the view.
            if (rawPaths.Count == 0) return SmartInsulationResult.Failure("Drawing cancelled. No input paths remain.");

            // Assemble the parts into recipes, treating endpoints within 1/1,000,000 ft as touching.
            IList<SmartInsulationRecipe> recipes = SmartInsulationRecipe.Assemble(recipeParts, 0.000001);
            using (Transaction transaction = new Transaction(expectedDocument, "ZENTANOR Smart Insulation - Create Connected Chains"))
            {
                transaction.Start();
                // The library is saved once, before any rendering, inside the same transaction as
                // the recipes.
                SmartInsulationTypeStorage.Save(expectedDocument, request.Library);
                foreach (SmartInsulationRecipe recipe in recipes)
                {
                    SmartInsulationRenderer.RenderRecipe(
                        expectedDocument, view, recipe, request.Library, null, pointOnPlane);
                }
                // Inputs are deleted only after every recipe renders. Because this is one
                // transaction, a failure or rollback keeps the input paths.
                expectedDocument.Delete(convertedIds);
                if (transaction.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("Revit rolled back the chain conversion. Input paths were preserved.");
            }
            return SmartInsulationResult.Success(
                "Created " + recipes.Count + " connected insulation chain(s). Select a chain to change its type.",
                recipes.Count);
        }

        private void StopNativeCapture()
        {
            // Keeps the application reference, because it is cleared before the handlers are
            // removed.
            UIApplication application = nativeApplication;
            nativeCaptureActive = false;
            // Leaves captureError alone. StartNativeDrawing resets it at the next round.
            lifecycle.Stop();
            nativeApplication = null;
            nativeRequest = null;
            nativeAddedIds.Clear();
            if (application != null)
            {
                // The finally block removes the Idling handler even if removing DocumentChanged
                // throws.
                try { application.Application.DocumentChanged -= OnDocumentChanged; }
                finally { application.Idling -= OnIdling; }
            }
        }

        private static SmartInsulationResult SaveTypes(
            Document document, SmartInsulationTypeLibrary library)
        {
            using (Transaction transaction = new Transaction(document, "ZENTANOR Smart Insulation - Save Types"))
            {
                transaction.Start();
                // The returned count of updated linked chains becomes the result's count and is
                // shown to the user.
                int updated = SmartInsulationTypeUpdates.SaveAndUpdate(document, library);
                if (transaction.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("Revit rolled back the type update.");
                return SmartInsulationResult.Success(
                    "Type saved. Updated " + updated + " linked chain(s).", updated, library);
            }
        }

        private static SmartInsulationResult ImportTypes(
            UIApplication application, Document target, SmartInsulationRequest request)
        {
            SmartInsulationTypeLibrary source;
            // A .prcins file, matched without regard to case, is read as serialized library text.
            // Any other path is treated as a Revit document.
            if (string.Equals(System.IO.Path.GetExtension(request.SourcePath), ".prcins", StringComparison.OrdinalIgnoreCase))
            {
                source = SmartInsulationTypeCodec.Deserialize(System.IO.File.ReadAllText(request.SourcePath));
            }
            else
            {
                Document sourceDocument = null;
                bool openedByImport = false;
                try
                {
                    // A document that is already open is reused, matched by its full path without
                    // regard to case, so it is not opened twice.
                    sourceDocument = application.Application.Documents.Cast<Document>()
                        .FirstOrDefault(item => string.Equals(item.PathName, request.SourcePath, StringComparison.OrdinalIgnoreCase));
                    if (sourceDocument == null)
                    {
                        sourceDocument = application.Application.OpenDocumentFile(request.SourcePath);
                        openedByImport = true;
                    }
                    if (!SmartInsulationTypeStorage.TryLoad(sourceDocument, out source))
                        throw new InvalidOperationException("The selected Revit document does not contain a saved Smart Insulation type library.");
                }
                finally
                {
                    // Only a document this method opened is closed, without saving, whether
                    // loading succeeded or threw.
                    if (openedByImport && sourceDocument != null) sourceDocument.Close(false);
                }
            }
            // The merged library, not the raw source, is saved and returned to the form. The
            // result count is the number of types in the source.
            SmartInsulationTypeLibrary merged = SmartInsulationTypeCodec.Merge(request.Library, source);
            using (Transaction transaction = new Transaction(target, "ZENTANOR Smart Insulation - Import Types"))
            {
                transaction.Start();
                SmartInsulationTypeUpdates.SaveAndUpdate(target, merged);
                if (transaction.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("Revit rolled back the import.");
            }
            return SmartInsulationResult.Success(
                "Insulation types imported and saved in this Revit document.",
                source.Types.Count, merged);
        }

        private void Complete(SmartInsulationResult result)
        {
            SmartInsulationForm target = form;
            // Results are dropped when no form is attached or the form has been disposed, for
            // example after Dispose cleared the reference.
            if (target != null && !target.IsDisposed)
            {
                // The pending-drawing flag is updated before the result is delivered, so the
                // form's state matches the pending set when it reacts.
                target.SetPendingDrawing(pendingPathIds.Count > 0);
                target.CompleteRequest(result);
            }
        }

        private void PrunePendingPaths()
        {
            // Once the document is closed its elements cannot be checked, so the pending paths are
            // simply dropped.
            if (!expectedDocument.IsValidObject)
            {
                pendingPathIds.Clear();
                return;
            }
            // A path stays only if it still resolves to an input curve in the pending view.
            // Deleted or changed elements are removed.
            pendingPathIds.RemoveWhere(id => !SmartInsulationFamilyContext.IsInput(
                expectedDocument.GetElement(id), expectedDocument.GetElement(pendingViewId) as View));
            // The settings and order maps are trimmed to the surviving paths. ToList snapshots the
            // keys so the dictionaries are not modified while being enumerated.
            foreach (ElementId id in pendingPartSettings.Keys.Where(id => !pendingPathIds.Contains(id)).ToList())
                pendingPartSettings.Remove(id);
            foreach (ElementId id in pendingPartOrder.Keys.Where(id => !pendingPathIds.Contains(id)).ToList())
                pendingPartOrder.Remove(id);
        }
    }
}
