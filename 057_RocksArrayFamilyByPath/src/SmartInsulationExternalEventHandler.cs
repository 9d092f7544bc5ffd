/*
 * Runs a modeless insulation tool's requests inside Revit's API context and turns lines the user
 * draws with Revit's own line command into connected insulation chains. Post stores a single
 * request under a lock and raises the external event, and Execute later takes that request and
 * dispatches it by kind. Drawing requests post Revit's line command and listen to DocumentChanged
 * and Idling until the capture ends. The captured curves then wait in the pending sets until an
 * ApplyDrawing request converts them in one transaction. Closing is split in two: Dispose only
 * flags the close and raises the event, and DisposeInApiContext does the unsubscribing and
 * disposal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class SmartInsulationExternalEventHandler : IExternalEventHandler, IDisposable
    {
        /// <summary>
        /// Document the handler was created for; every request and every captured change is checked
        /// against it with SmartInsulationDocumentIdentity.Matches.
        /// </summary>
        private readonly Document expectedDocument;
        private readonly ExternalEvent externalEvent;
        /// <summary>
        /// Curves added during the current capture that passed IsInput for the capture view;
        /// FinishNativeDrawing copies them into pendingPathIds.
        /// </summary>
        private readonly HashSet<ElementId> nativeAddedIds = new HashSet<ElementId>();
        /// <summary>
        /// Pending paths can build up over several captures; each id keeps the request it was drawn
        /// with and that capture's order number in the two dictionaries below.
        /// </summary>
        private readonly HashSet<ElementId> pendingPathIds = new HashSet<ElementId>();
        private readonly Dictionary<ElementId, SmartInsulationRequest> pendingPartSettings = new Dictionary<ElementId, SmartInsulationRequest>();
        private readonly Dictionary<ElementId, int> pendingPartOrder = new Dictionary<ElementId, int>();
        private readonly SmartInsulationCaptureLifecycle lifecycle = new SmartInsulationCaptureLifecycle();
        /// <summary>
        /// Incremented once per StartNativeDrawing, so all curves from one capture share the same
        /// order value.
        /// </summary>
        private int captureOrder;
        /// <summary>
        /// View that holds the pending paths; it is set when a capture starts with no pending paths
        /// and again by FinishNativeDrawing.
        /// </summary>
        private ElementId pendingViewId;
        /// <summary>
        /// One-slot queue guarded by lock(this): Post fills it and Execute empties it.
        /// </summary>
        private SmartInsulationRequest pending;
        private SmartInsulationRequest nativeRequest;
        private SmartInsulationForm form;
        private UIApplication nativeApplication;
        /// <summary>
        /// Error from the DocumentChanged handler, stored instead of thrown; FinishNativeDrawing
        /// raises it after the captured paths are merged.
        /// </summary>
        private string captureError;
        private ElementId nativeViewId;
        private bool nativeCaptureActive;
        private bool disposed;

        public SmartInsulationExternalEventHandler(Document document)
        {
            expectedDocument = document;
            // Post and Dispose raise this event, and Revit later calls Execute on this handler.
            externalEvent = ExternalEvent.Create(this);
        }

        public void Attach(SmartInsulationForm attachedForm) { form = attachedForm; }

        /// <summary>
        /// Only one request can wait at a time, so a second Post before Execute runs throws. If
        /// Revit refuses or fails the raise, the slot is cleared and the form gets a failure
        /// through Complete.
        /// </summary>
        public void Post(SmartInsulationRequest request)
        {
            if (request == null) { throw new ArgumentNullException("request"); }
            if (disposed || lifecycle.CloseRequested) { throw new InvalidOperationException("This insulation session has closed. Reopen Insulation Fix."); }
            lock (this)
            {
                if (pending != null) { throw new InvalidOperationException("A request is already waiting for Revit. Finish the active Revit command, then reopen Insulation Fix to resume it."); }
                pending = request;
            }
            try
            {
                if (form != null) { form.BeginRequest(request.Kind); }
                ExternalEventRequest result = externalEvent.Raise();
                // Pending counts as queued, because the request stays in the slot and the next
                // Execute still consumes it.
                if (result != ExternalEventRequest.Accepted && result != ExternalEventRequest.Pending)
                {
                    lock (this) { pending = null; }
                    Complete(SmartInsulationResult.Failure("Revit did not accept the request. Try again when Revit is idle."));
                }
            }
            catch (Exception exception)
            {
                lock (this) { pending = null; }
                Complete(SmartInsulationResult.Failure("Revit could not queue the request: " + exception.Message));
            }
        }

        /// <summary>
        /// Takes and clears the slot under the lock, so an Execute with an empty slot does nothing.
        /// A close request is handled first, and the document check runs before any kind is
        /// dispatched.
        /// </summary>
        public void Execute(UIApplication application)
        {
            SmartInsulationRequest request;
            if (lifecycle.CloseRequested) { DisposeInApiContext(); return; }
            lock (this) { request = pending; pending = null; }
            if (request == null) { return; }
            try
            {
                UIDocument activeUi = application == null ? null : application.ActiveUIDocument;
                if (activeUi == null || activeUi.Document == null || !SmartInsulationDocumentIdentity.Matches(expectedDocument, activeUi.Document))
                { Complete(SmartInsulationResult.Failure("The active Revit document changed. Reopen Smart Insulation in the current document.")); return; }
                // A capture that is still running is ended without notifying the form, and its
                // curves join the pending paths. With notify false any failure propagates to the
                // catch below.
                if (nativeCaptureActive) { FinishNativeDrawing(false); }
                if (request.Kind == SmartInsulationRequestKind.SaveTypes)
                { Complete(SaveTypes(expectedDocument, request.Library)); return; }
                if (request.Kind == SmartInsulationRequestKind.ImportTypesFromProject)
                { Complete(ImportTypes(application, expectedDocument, request)); return; }
                if (request.Kind == SmartInsulationRequestKind.ApplyTypeToSelection)
                {
                    ICollection<ElementId> changed;
                    using (Transaction transaction = new Transaction(expectedDocument, "ZENTANOR Smart Insulation - Change Selected Type"))
                    {
                        transaction.Start();
                        // First throws if the library has no type with this id, and that exception
                        // reaches the general catch.
                        SmartInsulationTypeDefinition type = request.Library.Types.First(item => item.Id == request.Settings.TypeId);
                        changed = SmartInsulationTypeUpdates.ApplyToSelection(expectedDocument, activeUi.Selection.GetElementIds(), type);
                        SmartInsulationTypeStorage.Save(expectedDocument, request.Library);
                        if (transaction.Commit() != TransactionStatus.Committed) { throw new InvalidOperationException("Revit rolled back the type change."); }
                    }
                    activeUi.Selection.SetElementIds(changed);
                    Complete(SmartInsulationResult.Success("Changed the type of " + changed.Count + " selected chain(s).", changed.Count, request.Library)); return;
                }
                if (request.Kind == SmartInsulationRequestKind.SelectTypeInView || request.Kind == SmartInsulationRequestKind.SelectTypeInProject)
                {
                    bool currentViewOnly = request.Kind == SmartInsulationRequestKind.SelectTypeInView;
                    // InvalidElementId in place of a view id asks for matches across the whole
                    // document.
                    IList<ElementId> ids = SmartInsulationStorage.FindTypeElements(expectedDocument, request.Settings.TypeId, currentViewOnly ? activeUi.ActiveView.Id : ElementId.InvalidElementId);
                    activeUi.Selection.SetElementIds(ids);
                    Complete(SmartInsulationResult.Success("Selected " + ids.Count + " element(s) of this type " + (currentViewOnly ? "in the current view." : "in the current document across all views. Other-view elements are not shown in this view."), ids.Count)); return;
                }
                if (request.Kind == SmartInsulationRequestKind.ApplyDrawing)
                {
                    // Pruning runs before the count, so curves deleted or no longer valid in the
                    // pending view don't count as work.
                    PrunePendingPaths();
                    if (pendingPathIds.Count == 0) { Complete(SmartInsulationResult.Failure("No pending paths remain. Choose Draw in Revit first.")); return; }
                    SmartInsulationResult result = FinalizeChains(pendingPathIds.ToList(), pendingViewId, request);
                    // Pending state is cleared only on success, so a failed Apply keeps the paths
                    // for another try.
                    if (result.Succeeded) { pendingPathIds.Clear(); pendingPartSettings.Clear(); pendingPartOrder.Clear(); }
                    Complete(result);
                    return;
                }
                if (request.Kind == SmartInsulationRequestKind.JoinSelectedRuns)
                {
                    ICollection<ElementId> selected = SmartInsulationJoinSelection.Resolve(activeUi);
                    ElementId recipeId;
                    using (Transaction transaction = new Transaction(expectedDocument, "ZENTANOR Smart Insulation - Join Complete Runs"))
                    {
                        transaction.Start();
                        recipeId = SmartInsulationRunJoiner.Join(expectedDocument, selected, request.Library, request.DrawOptions);
                        if (transaction.Commit() != TransactionStatus.Committed) { throw new InvalidOperationException("Revit rolled back the joined recipe."); }
                        activeUi.Selection.SetElementIds(new List<ElementId> { recipeId });
                    }
                    Complete(SmartInsulationResult.Success("Rebuilt both runs as one connected insulation element.", 1)); return;
                }
                // Any kind not handled above falls through to a drawing request.
                string viewError;
                if (!SmartInsulationViewSupport.TryValidate(expectedDocument, expectedDocument.ActiveView, request.Settings.Mode, out viewError)) { Complete(SmartInsulationResult.Failure(viewError)); return; }
                StartNativeDrawing(application, request);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            { Complete(SmartInsulationResult.Success("Selection cancelled. Existing insulation and pending drawing are unchanged.", 0)); }
            catch (Exception exception)
            {
                // Stops any capture, then reloads the type library from the document so the form
                // can show what is actually stored. A failed reload leaves the library null.
                string message = exception.Message;
                try { StopNativeCapture(); }
                catch (Exception secondary) { message += " Cleanup: " + secondary.Message; }
                SmartInsulationTypeLibrary library = null;
                try { if (expectedDocument.IsValidObject) { library = SmartInsulationTypeStorage.Load(expectedDocument); } }
                catch { }
                Complete(SmartInsulationResult.Failure("Smart Insulation stopped safely: " + message, library));
            }
        }

        public string GetName() { return "ZENTANOR Smart Insulation External Event"; }

        /// <summary>
        /// May run outside the API context, so it only flags the close, clears the slot and raises
        /// the event; Execute or OnIdling then calls DisposeInApiContext. A second call returns at
        /// once.
        /// </summary>
        public void Dispose()
        {
            if (disposed || lifecycle.CloseRequested) { return; }
            lifecycle.RequestClose();
            form = null;
            lock (this) { pending = null; }
            try { externalEvent.Raise(); }
            catch (Exception) { }
        }

        /// <summary>
        /// Unsubscribes the capture handlers and disposes the event. disposed becomes true only if
        /// both steps succeed, and any exception is swallowed.
        /// </summary>
        public void DisposeInApiContext()
        {
            if (disposed) { return; }
            lifecycle.RequestClose();
            form = null;
            lock (this) { pending = null; }
            try { StopNativeCapture(); externalEvent.Dispose(); disposed = true; }
            catch (Exception) { }
        }

        /// <summary>
        /// Ends an active capture and reports its result to the form.
        /// </summary>
        public void RecoverDrawingInApiContext()
        {
            if (nativeCaptureActive && !lifecycle.CloseRequested) { FinishNativeDrawing(true); }
        }

        public bool IsBusy
        {
            get { lock (this) { return nativeCaptureActive || pending != null; } }
        }

        /// <summary>
        /// Finishes an active capture first; if that fails, the waiting request is left in its
        /// slot. Otherwise a waiting request runs straight away.
        /// </summary>
        public void RecoverInApiContext(UIApplication application)
        {
            if (nativeCaptureActive && !lifecycle.CloseRequested && !FinishNativeDrawing(true)) { return; }
            if (pending != null) { Execute(application); }
        }

        /// <summary>
        /// Pending paths must stay in one view, so drawing in another view is refused until they
        /// are applied. All capture state is set and both handlers are subscribed before
        /// PostCommand; Revit runs the posted command after this handler returns.
        /// </summary>
        private void StartNativeDrawing(UIApplication application, SmartInsulationRequest request)
        {
            PrunePendingPaths();
            if (pendingPathIds.Count > 0 && expectedDocument.ActiveView.Id != pendingViewId)
                throw new InvalidOperationException("Return to the pending drawing's view to continue, or choose Apply to finish it before drawing in another view.");
            PostableCommand drawing = SmartInsulationFamilyContext.DrawingCommand(expectedDocument);
            RevitCommandId command = RevitCommandId.LookupPostableCommandId(drawing);
            if (command == null || !application.CanPostCommand(command))
            {
                // The family context decides which postable line command is used, and this name
                // only chooses the failure text.
                string name = SmartInsulationFamilyContext.IsModelFamily(expectedDocument) ? "Revit's Symbolic Line drawing command" : "Revit's Detail Line drawing command";
                Complete(SmartInsulationResult.Failure(name + " is not available in this view or family environment.")); return;
            }
            nativeViewId = expectedDocument.ActiveView.Id;
            captureOrder++;
            // The first capture of a batch fixes the view that later captures must use.
            if (pendingPathIds.Count == 0) { pendingViewId = nativeViewId; }
            nativeRequest = request; nativeApplication = application; nativeAddedIds.Clear(); captureError = null; nativeCaptureActive = true;
            lifecycle.Start();
            application.Application.DocumentChanged += OnDocumentChanged;
            application.Idling += OnIdling;
            application.PostCommand(command);
        }

        /// <summary>
        /// Records only added elements in the expected document that IsInput accepts for the
        /// capture view, and tells the lifecycle that drawing was seen. Exceptions are stored in
        /// captureError.
        /// </summary>
        private void OnDocumentChanged(object sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs args)
        {
            if (!nativeCaptureActive || lifecycle.CloseRequested || args == null) { return; }
            try
            {
                Document changedDocument = args.GetDocument();
                if (!SmartInsulationDocumentIdentity.Matches(expectedDocument, changedDocument)) { return; }
                foreach (ElementId id in args.GetAddedElementIds())
                {
                    Element element = changedDocument.GetElement(id);
                    if (SmartInsulationFamilyContext.IsInput(element, changedDocument.GetElement(nativeViewId) as View)) { nativeAddedIds.Add(id); lifecycle.ObserveDrawing(); }
                }
            }
            catch (Exception exception) { captureError = exception.Message; }
        }

        /// <summary>
        /// Finishes the capture early if the user switched documents; otherwise lifecycle.OnIdle
        /// decides when the posted command has ended. A close request disposes here instead.
        /// </summary>
        private void OnIdling(object sender, IdlingEventArgs args)
        {
            try
            {
                if (lifecycle.CloseRequested) { DisposeInApiContext(); return; }
                if (!nativeCaptureActive) { return; }
                UIDocument currentUi = nativeApplication == null ? null : nativeApplication.ActiveUIDocument;
                if (currentUi == null || !SmartInsulationDocumentIdentity.Matches(expectedDocument, currentUi.Document))
                { FinishNativeDrawing(true); return; }
                if (!lifecycle.OnIdle()) { return; }
                FinishNativeDrawing(true);
            }
            catch (Exception exception)
            { string message = exception.Message; try { StopNativeCapture(); } catch (Exception secondary) { message += " Cleanup: " + secondary.Message; } Complete(SmartInsulationResult.Failure("Drawing recovery failed: " + message + ". Existing input paths were not deleted.")); }
        }

        /// <summary>
        /// With notify true, failures go to the form and the method returns false; with notify
        /// false they are rethrown. captureError is checked after the merge, so the captured curves
        /// stay pending even when an error is reported.
        /// </summary>
        private bool FinishNativeDrawing(bool notify = true)
        {
            // Snapshot taken first because StopNativeCapture nulls nativeRequest and clears
            // nativeAddedIds.
            SmartInsulationRequest request = nativeRequest; ElementId view = nativeViewId; List<ElementId> added = nativeAddedIds.ToList();
            try
            {
                StopNativeCapture(); if (request == null) { throw new InvalidOperationException("Drawing request was not retained. Detail paths were not changed."); }
                foreach (ElementId id in added) { pendingPathIds.Add(id); pendingPartSettings[id] = request; pendingPartOrder[id] = captureOrder; }
                pendingViewId = view;
                PrunePendingPaths();
                if (captureError != null) { throw new InvalidOperationException(captureError); }
                if (notify) { Complete(SmartInsulationResult.Success(pendingPathIds.Count > 0 ? "Paths ready. Choose Apply, Continue Drawing, or Close." : "No paths remain. Choose Draw in Revit or Close.", 0)); }
                return true;
            }
            catch (Exception exception)
            { if (!notify) { throw; } Complete(SmartInsulationResult.Failure("Smart Insulation could not capture the drawing: " + exception.Message)); return false; }
        }

        /// <summary>
        /// Maps every pending curve into the view's 2D frame, groups the parts into recipes and
        /// renders them. The input curves are deleted in the same transaction, so a rollback keeps
        /// them.
        /// </summary>
        private SmartInsulationResult FinalizeChains(IList<ElementId> ids, ElementId viewId, SmartInsulationRequest request)
        {
            if (!expectedDocument.IsValidObject) { return SmartInsulationResult.Failure("The drawing document was closed."); }
            View view = expectedDocument.GetElement(viewId) as View;
            if (view == null) { return SmartInsulationResult.Failure("The drawing view is no longer available."); }
            CurveElement first = ids.Select(expectedDocument.GetElement).OfType<CurveElement>().FirstOrDefault();
            if (first == null) { return SmartInsulationResult.Failure("No input paths remain."); }
            // The first curve's start point fixes the plane that the frame and the renderer use.
            XYZ pointOnPlane = first.GeometryCurve.GetEndPoint(0);
            SmartInsulationViewFrame frame = SmartInsulationFamilyContext.Frame(view, pointOnPlane);
            List<IList<InsulationPoint2>> converted = new List<IList<InsulationPoint2>>();
            List<InsulationRecipePart> parts = new List<InsulationRecipePart>(); List<ElementId> ordinaryIds = new List<ElementId>();
            foreach (ElementId id in ids)
            {
                CurveElement curveElement = expectedDocument.GetElement(id) as CurveElement;
                // Ids that no longer pass IsInput are skipped and are not deleted.
                if (!SmartInsulationFamilyContext.IsInput(curveElement, view)) { continue; }
                Curve curve = curveElement.GeometryCurve;
                // In model families each tessellated point must lie on the same plane as
                // pointOnPlane, measured along the unit view direction. For example, a point 0.01
                // ft off the plane gives 0.01 > 1e-6, which throws before anything changes.
                if (SmartInsulationFamilyContext.IsModelFamily(expectedDocument)) { IList<XYZ> tessellated = curve.Tessellate(); if (tessellated.Any(point => Math.Abs((point - pointOnPlane).DotProduct(view.ViewDirection.Normalize())) > 1e-6)) { throw new InvalidOperationException("Family paths lie on different sketch planes. Apply one plane at a time; no paths were changed."); } }
                SmartInsulationRequest settingRequest;
                if (!pendingPartSettings.TryGetValue(id, out settingRequest)) { throw new InvalidOperationException("The pending path has no captured type settings."); }
                // Straight lines need only their two endpoints; other curves are sampled using the
                // width and repeat count of the request they were drawn with.
                IList<InsulationPoint2> points = curve is Line ? new List<InsulationPoint2> { frame.ToPlane(curve.GetEndPoint(0)), frame.ToPlane(curve.GetEndPoint(1)) } : frame.Sample(curve, settingRequest.Settings.WidthFeet, settingRequest.Settings.RepeatsPerFoot);
                converted.Add(points);
                // Options are copied per part, and CaptureOrder carries the capture number into
                // recipe assembly.
                parts.Add(new InsulationRecipePart { TypeId = settingRequest.Settings.TypeId, Path = points, Options = settingRequest.DrawOptions.Copy(), CaptureOrder = pendingPartOrder[id] });
                ordinaryIds.Add(id);
            }
            if (converted.Count == 0) { return SmartInsulationResult.Failure("Drawing cancelled. No input paths remain."); }
            // Parts are joined into recipes with a tolerance of 1e-6.
            IList<SmartInsulationRecipe> recipes = SmartInsulationRecipe.Assemble(parts, 1e-6);
            using (Transaction transaction = new Transaction(expectedDocument, "ZENTANOR Smart Insulation - Create Connected Chains"))
            {
                // The library is saved in the same transaction as the rendered chains.
                transaction.Start(); SmartInsulationTypeStorage.Save(expectedDocument, request.Library);
                foreach (SmartInsulationRecipe recipe in recipes) { SmartInsulationRenderer.RenderRecipe(expectedDocument, view, recipe, request.Library, null, pointOnPlane); }
                expectedDocument.Delete(ordinaryIds);
                if (transaction.Commit() != TransactionStatus.Committed) { throw new InvalidOperationException("Revit rolled back the chain conversion. Input paths were preserved."); }
            }
            return SmartInsulationResult.Success("Created " + recipes.Count + " connected insulation chain(s). Select a chain to change its type.", recipes.Count);
        }

        /// <summary>
        /// Capture state is cleared before the handlers are removed. The finally block removes
        /// Idling even if removing DocumentChanged throws.
        /// </summary>
        private void StopNativeCapture()
        {
            UIApplication application = nativeApplication; nativeCaptureActive = false; lifecycle.Stop(); nativeApplication = null; nativeRequest = null; nativeAddedIds.Clear();
            if (application != null)
            {
                try { application.Application.DocumentChanged -= OnDocumentChanged; }
                finally { application.Idling -= OnIdling; }
            }
        }

        /// <summary>
        /// The count returned by SaveAndUpdate becomes the result count.
        /// </summary>
        private static SmartInsulationResult SaveTypes(Document document, SmartInsulationTypeLibrary library)
        {
            using (Transaction transaction = new Transaction(document, "ZENTANOR Smart Insulation - Save Types"))
            {
                transaction.Start();
                int updated = SmartInsulationTypeUpdates.SaveAndUpdate(document, library);
                if (transaction.Commit() != TransactionStatus.Committed) { throw new InvalidOperationException("Revit rolled back the type update."); }
                return SmartInsulationResult.Success("Type saved. Updated " + updated + " linked chain(s).", updated, library);
            }
        }

        /// <summary>
        /// A .prcins file is read as text and decoded. Any other path is treated as a Revit
        /// document: an open document with the same path (case-insensitive) is reused, otherwise
        /// the file is opened and closed unsaved in the finally block. The result count is the
        /// number of source types, not the merged total.
        /// </summary>
        private static SmartInsulationResult ImportTypes(UIApplication application, Document target, SmartInsulationRequest request)
        {
            SmartInsulationTypeLibrary source;
            if (string.Equals(Path.GetExtension(request.SourcePath), ".prcins", StringComparison.OrdinalIgnoreCase))
            {
                source = SmartInsulationTypeCodec.Deserialize(File.ReadAllText(request.SourcePath));
            }
            else
            {
                Document opened = null; bool closeAfter = false;
                try
                {
                    opened = application.Application.Documents.Cast<Document>().FirstOrDefault(item => string.Equals(item.PathName, request.SourcePath, StringComparison.OrdinalIgnoreCase));
                    if (opened == null) { opened = application.Application.OpenDocumentFile(request.SourcePath); closeAfter = true; }
                    if (!SmartInsulationTypeStorage.TryLoad(opened, out source)) { throw new InvalidOperationException("The selected Revit document does not contain a saved Smart Insulation type library."); }
                }
                finally { if (closeAfter && opened != null) { opened.Close(false); } }
            }
            // The incoming types are merged into the form's current library before saving.
            SmartInsulationTypeLibrary merged = SmartInsulationTypeCodec.Merge(request.Library, source);
            using (Transaction transaction = new Transaction(target, "ZENTANOR Smart Insulation - Import Types"))
            {
                transaction.Start(); SmartInsulationTypeUpdates.SaveAndUpdate(target, merged);
                if (transaction.Commit() != TransactionStatus.Committed) { throw new InvalidOperationException("Revit rolled back the import."); }
            }
            return SmartInsulationResult.Success("Insulation types imported and saved in this Revit document.", source.Types.Count, merged);
        }

        /// <summary>
        /// After Dispose the form is null, and results are dropped. The pending-drawing flag is set
        /// before the request is completed.
        /// </summary>
        private void Complete(SmartInsulationResult result)
        {
            SmartInsulationForm target = form;
            if (target != null && !target.IsDisposed) { target.SetPendingDrawing(pendingPathIds.Count > 0); target.CompleteRequest(result); }
        }

        private void PrunePendingPaths()
        {
            // If the document is gone, only the id set is cleared; the dictionaries are not pruned
            // here.
            if (!expectedDocument.IsValidObject) { pendingPathIds.Clear(); return; }
            // Removes ids that are no longer valid input in the pending view.
            pendingPathIds.RemoveWhere(id => !SmartInsulationFamilyContext.IsInput(expectedDocument.GetElement(id), expectedDocument.GetElement(pendingViewId) as View));
            // ToList copies the orphaned keys first, because removing entries while enumerating
            // Keys would throw.
            foreach (ElementId id in pendingPartSettings.Keys.Where(id => !pendingPathIds.Contains(id)).ToList()) { pendingPartSettings.Remove(id); }
            foreach (ElementId id in pendingPartOrder.Keys.Where(id => !pendingPathIds.Contains(id)).ToList()) { pendingPartOrder.Remove(id); }
        }
    }
}
