/*
 * Connects a modeless WinForms filter dialog to the Revit API. FilterSelectionPlusSession opens
 * the dialog for the active document, or brings an open one forward. It captures a selection
 * snapshot, creates the event handler and wires up the form's events. The form's requests go to
 * the handler's Post, which raises an ExternalEvent so that Execute runs inside Revit's API
 * context to refresh, parse numbers or apply a selection. The handler also listens to Idling and
 * DocumentChanged and marks the snapshot stale when the document or the selection no longer
 * matches the captured fingerprints. RevitIdentity and RevitUnitValueService reach
 * version-dependent API members through reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using ZENTANOR.FilterSelectionPlus.Core;
using ZENTANOR.FilterSelectionPlus.UI;
using WinFormsApplication = System.Windows.Forms.Application;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using WinFormsFormClosedEventArgs = System.Windows.Forms.FormClosedEventArgs;
using WinFormsFormClosingEventArgs = System.Windows.Forms.FormClosingEventArgs;
using WinFormsIWin32Window = System.Windows.Forms.IWin32Window;

namespace ZENTANOR.FilterSelectionPlus.Revit {
    /// <summary>
    /// Payload for one queued request; Kind decides which fields Execute reads. Refresh uses none
    /// of them, ParseNumber uses Descriptor, the two texts, NeedsSecondValue and PendingCondition,
    /// and an apply uses Snapshot and Expression.
    /// </summary>
    internal sealed class FilterSelectionRequest : EventArgs {
        public FilterSelectionRequestKind Kind { get; set; }
        public SelectionSnapshot Snapshot { get; set; }
        public FilterNode Expression { get; set; }
        public ParameterDescriptor Descriptor { get; set; }
        public string FirstText { get; set; }
        public string SecondText { get; set; }
        public FilterCondition PendingCondition { get; set; }
        public bool NeedsSecondValue { get; set; }
    }

    /// <summary>
    /// Owns the ExternalEvent and the Revit event subscriptions for one form, and runs each posted
    /// request in API context. Shutdown has two phases: closeRequested marks the handler for
    /// teardown, and disposed is set only after DisposeInApiContext has run.
    /// </summary>
    internal sealed class FilterSelectionPlusExternalEventHandler : IExternalEventHandler, IDisposable {
        private readonly UIApplication owner;
        private readonly Document expectedDocument;
        private readonly ExternalEvent externalEvent;
        private FilterSelectionPlusForm form;
        /// <summary>
        /// Holds at most one queued request and is guarded by lock(this), because Post and Execute
        /// hand it across the UI side and the API callback.
        /// </summary>
        private FilterSelectionRequest pending;
        private bool disposed;
        /// <summary>
        /// Set by Dispose or DisposeInApiContext; after that Post ignores requests, and Execute and
        /// OnIdling finish the teardown.
        /// </summary>
        private bool closeRequested;
        /// <summary>
        /// Latches once staleness is reported and suppresses further idle checks; only a Refresh
        /// request clears it.
        /// </summary>
        private bool staleReported;
        /// <summary>
        /// True only while this handler calls SetElementIds, so the DocumentChanged it may cause is
        /// not read as an outside change.
        /// </summary>
        private bool applying;
        /// <summary>
        /// Set after a successful apply, so the selection change the apply itself made does not
        /// count as stale; a Refresh clears it.
        /// </summary>
        private bool applied;

        /// <summary>
        /// Subscribes to Idling and DocumentChanged; only DisposeInApiContext removes these
        /// subscriptions.
        /// </summary>
        public FilterSelectionPlusExternalEventHandler(UIApplication application, Document document) {
            owner = application;
            expectedDocument = document;
            externalEvent = ExternalEvent.Create(this);
            owner.Idling += OnIdling;
            owner.Application.DocumentChanged += OnDocumentChanged;
        }

        public void Attach(FilterSelectionPlusForm value) {
            form = value;
        }

        /// <summary>
        /// Queues a request and raises the event. While another request is still pending, the new
        /// one is dropped without notifying the form. A raise result other than Accepted or
        /// Pending, or an exception, clears the queue through FailPending, so the form can post
        /// again.
        /// </summary>
        public void Post(FilterSelectionRequest request) {
            if (disposed || closeRequested || request == null) {
                return;
            }
            lock (this) {
                if (pending != null) {
                    return;
                }
                pending = request;
            }
            // BeginRequest runs only after the request is queued, so a request that was dropped
            // never puts the form into its busy state.
            if (form != null) {
                form.BeginRequest();
            }
            try {
                ExternalEventRequest result = externalEvent.Raise();
                if (result != ExternalEventRequest.Accepted && result != ExternalEventRequest.Pending) {
                    FailPending("Revit did not accept the request. Try again when Revit is idle.");
                }
            } catch (Exception error) {
                FailPending("Revit could not start the request: " + error.Message);
            }
        }

        /// <summary>
        /// Revit calls this in API context after Raise. A close that was requested earlier is
        /// completed here first, before any queued work runs.
        /// </summary>
        public void Execute(UIApplication application) {
            if (disposed) {
                return;
            }
            if (closeRequested) {
                DisposeInApiContext();
                return;
            }
            FilterSelectionRequest request;
            // Takes the request and clears the slot in one locked step, so a Post arriving during
            // this run is accepted as a new request.
            lock (this) {
                request = pending;
                pending = null;
            }
            if (request == null || disposed) {
                return;
            }
            try {
                UIDocument active = application == null ? null : application.ActiveUIDocument;
                // A request made against another document is never run. The check compares the
                // live active document with the one captured when the handler was built.
                if (active == null || !RevitIdentity.SameDocument(expectedDocument, active.Document)) {
                    MarkStale("The active Revit document changed. Refresh is required.");
                    return;
                }
                // Refresh captures again with the scope of the form's current snapshot, or
                // SelectedElements if there is none. It then clears both latches, which turns the
                // idle staleness checks back on.
                if (request.Kind == FilterSelectionRequestKind.Refresh) {
                    SelectionSnapshot replacement = SelectionSnapshotExtractor.Capture(
                        active,
                        form == null || form.Snapshot == null
                            ? FilterCaptureScope.SelectedElements
                            : form.Snapshot.CaptureScope);
                    staleReported = false;
                    applied = false;
                    if (form != null) {
                        form.ReplaceSnapshot(replacement);
                    }
                    return;
                }
                // Both parsing and applying are refused once the snapshot is stale. The request's
                // own snapshot is checked, or the form's if the request carries none.
                if (staleReported || IsStale(active, request.Snapshot ?? (form == null ? null : form.Snapshot))) {
                    MarkStale("The document or Revit selection changed. Refresh before applying.");
                    return;
                }
                // Parses the typed text in project display units into internal units with the
                // descriptor's data type. The second value is parsed only for two-value operators;
                // otherwise it stays 0. The results are written into PendingCondition and handed
                // back to the form.
                if (request.Kind == FilterSelectionRequestKind.ParseNumber) {
                    double firstValue;
                    double secondValue = 0d;
                    if (!RevitUnitValueService.TryParse(expectedDocument, request.Descriptor, request.FirstText, out firstValue)) {
                        if (form != null) {
                            form.CompleteParsedCondition(null, "Enter a value using the active Revit project units.");
                        }
                        return;
                    }
                    if (request.NeedsSecondValue
                        && !RevitUnitValueService.TryParse(expectedDocument, request.Descriptor, request.SecondText, out secondValue)) {
                        if (form != null) {
                            form.CompleteParsedCondition(null, "Enter both range values using the active Revit project units.");
                        }
                        return;
                    }
                    request.PendingCondition.NumberOperand = firstValue;
                    request.PendingCondition.SecondNumberOperand = secondValue;
                    if (form != null) {
                        form.CompleteParsedCondition(request.PendingCondition, null);
                    }
                    return;
                }
                // Apply: evaluates the expression against the captured snapshot, then resolves
                // each match in the live document. Any missing or invalid element, or a UniqueId
                // mismatch, stops the whole apply before the selection is touched.
                FilterResult result = FilterEngine.Evaluate(request.Snapshot, request.Expression);
                List<ElementId> ids = new List<ElementId>();
                foreach (ElementRecord record in result.Matches) {
                    ElementId id = CreateElementId(record.ElementId);
                    Element element = expectedDocument.GetElement(id);
                    if (element == null || !element.IsValidObject || !string.Equals(element.UniqueId, record.UniqueId, StringComparison.Ordinal)) {
                        MarkStale("A captured element changed or was removed. Refresh before applying.");
                        return;
                    }
                    ids.Add(id);
                }
                // applying covers only the SetElementIds call. applied is set after it, because
                // the new selection no longer matches the captured fingerprint and would otherwise
                // be flagged stale on the next idle.
                applying = true;
                active.Selection.SetElementIds(ids);
                applied = true;
                if (form != null) {
                    form.CompleteApply(result.MatchingCount);
                }
            } catch (Exception error) {
                if (form != null) {
                    form.CompleteRequest("Filter Selection+ stopped safely: " + error.Message, true);
                }
            } finally {
                applying = false;
            }
        }

        public string GetName() {
            return "ZENTANOR Filter Selection+ External Event";
        }

        /// <summary>
        /// Dispose runs outside API context (from the form-closed path). It only marks the close,
        /// drops the queue and the form, and raises the event so that Execute or the next Idling
        /// call runs DisposeInApiContext. A failed Raise is ignored because Idling still completes
        /// the close.
        /// </summary>
        public void Dispose() {
            if (disposed || closeRequested) {
                return;
            }
            closeRequested = true;
            lock (this) {
                pending = null;
            }
            form = null;
            try {
                externalEvent.Raise();
            } catch {
            }
        }

        /// <summary>
        /// Final teardown, run only from API callbacks or from Cleanup(true). It removes both event
        /// subscriptions and disposes the ExternalEvent. The disposed flag makes repeat calls do
        /// nothing.
        /// </summary>
        internal void DisposeInApiContext() {
            if (disposed) {
                return;
            }
            closeRequested = true;
            lock (this) {
                pending = null;
            }
            form = null;
            owner.Idling -= OnIdling;
            owner.Application.DocumentChanged -= OnDocumentChanged;
            externalEvent.Dispose();
            disposed = true;
        }

        /// <summary>
        /// Any change to the expected document marks the snapshot stale, except while this handler
        /// is applying or after it has applied.
        /// </summary>
        private void OnDocumentChanged(object sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs args) {
            if (disposed || closeRequested || applying || applied || args == null) {
                return;
            }
            Document changed = args.GetDocument();
            if (RevitIdentity.SameDocument(expectedDocument, changed)) {
                MarkStale("The Revit document changed. Refresh before applying.");
            }
        }

        /// <summary>
        /// Polls on every Revit idle. It finishes a pending close, and otherwise compares the live
        /// selection with the form's snapshot. It skips the check when already stale, after an
        /// apply, or without a live form and snapshot. A failed check is also treated as stale.
        /// </summary>
        private void OnIdling(object sender, IdlingEventArgs args) {
            if (disposed) {
                return;
            }
            if (closeRequested) {
                DisposeInApiContext();
                return;
            }
            if (applying || applied || staleReported || form == null || form.IsDisposed || form.Snapshot == null) {
                return;
            }
            try {
                UIDocument active = owner.ActiveUIDocument;
                if (active == null || !RevitIdentity.SameDocument(expectedDocument, active.Document) || IsStale(active, form.Snapshot)) {
                    MarkStale("The document or Revit selection changed. Refresh before applying.");
                }
            } catch (Exception error) {
                MarkStale("The captured selection could not be checked. Refresh required: " + error.Message);
            }
        }

        /// <summary>
        /// Compares the sorted id:UniqueId fingerprint of the current selection with the one
        /// captured, preferring SourceSelectionFingerprint when it is set. For CurrentView scope
        /// the active view id must also equal CapturedViewId. Example: captured "3:a|7:b|", and the
        /// user adds element 9 with UniqueId c, giving "3:a|7:b|9:c|", so the snapshot is stale.
        /// </summary>
        private bool IsStale(UIDocument active, SelectionSnapshot snapshot) {
            if (active == null || snapshot == null || !RevitIdentity.SameDocument(expectedDocument, active.Document)) {
                return true;
            }
            string current = RevitIdentity.CurrentSelectionFingerprint(expectedDocument, active.Selection.GetElementIds());
            if (snapshot.CaptureScope == FilterCaptureScope.CurrentView) {
                if (active.Document.ActiveView == null || RevitIdentity.ElementIdValue(active.Document.ActiveView.Id) != snapshot.CapturedViewId) {
                    return true;
                }
            }
            return !string.Equals(snapshot.SourceSelectionFingerprint ?? snapshot.SelectionFingerprint, current, StringComparison.Ordinal);
        }

        /// <summary>
        /// Sets the latch even when no form remains, so later Execute calls still refuse to apply.
        /// </summary>
        private void MarkStale(string message) {
            staleReported = true;
            if (form != null && !form.IsDisposed) {
                form.MarkStale(message);
            }
        }

        /// <summary>
        /// Clears the queued request so a later Post is accepted, then reports the failure as an
        /// error.
        /// </summary>
        private void FailPending(string message) {
            lock (this) {
                pending = null;
            }
            if (form != null && !form.IsDisposed) {
                form.CompleteRequest(message, true);
            }
        }

        /// <summary>
        /// Builds an ElementId from the long constructor through reflection. If that throws, it
        /// falls back to the int constructor, and the checked cast throws OverflowException for
        /// values outside the int range.
        /// </summary>
        private static ElementId CreateElementId(long value) {
            try {
                return (ElementId)Activator.CreateInstance(typeof(ElementId), new object[] { value });
            } catch {
                return (ElementId)Activator.CreateInstance(typeof(ElementId), new object[] { checked((int)value) });
            }
        }
    }

    /// <summary>
    /// Holds at most one open form, with its handler and document, in static fields. memory keeps
    /// editor state across forms for as long as the type is loaded.
    /// </summary>
    internal static class FilterSelectionPlusSession {
        private static readonly FilterSessionMemory memory = new FilterSessionMemory();
        private static FilterSelectionPlusForm form;
        private static FilterSelectionPlusExternalEventHandler handler;
        private static Document document;

        /// <summary>
        /// Returns true when a form is shown or activated, and false when the scope dialog is
        /// cancelled. It throws when no document is open. A form already open for the same document
        /// is only brought to the front.
        /// </summary>
        public static bool ShowOrActivate(UIApplication application) {
            if (application == null || application.ActiveUIDocument == null) {
                throw new InvalidOperationException("Open a Revit document before running Filter Selection+.");
            }
            Document current = application.ActiveUIDocument.Document;
            if (form != null && !form.IsDisposed && RevitIdentity.SameDocument(document, current)) {
                form.Activate();
                form.BringToFront();
                return true;
            }
            // The previous form is closed before the scope prompt, so cancelling the prompt also
            // leaves no form open.
            Close();
            UIDocument active = application.ActiveUIDocument;
            FilterCaptureScope scope = FilterCaptureScope.SelectedElements;
            // With an empty selection the user picks a capture scope. viewHosted tells the dialog
            // whether the active view supports element iteration.
            if (active.Selection.GetElementIds().Count == 0) {
                View currentView = current.ActiveView;
                bool viewHosted = currentView != null
                    && FilteredElementCollector.IsViewValidForElementIteration(current, currentView.Id);
                using (FilterCaptureScopeForm scopeForm = new FilterCaptureScopeForm(viewHosted)) {
                    if (scopeForm.ShowDialog(new RevitWindowOwner(application.MainWindowHandle)) != WinFormsDialogResult.OK) {
                        return false;
                    }
                    scope = scopeForm.Scope;
                }
            }
            SelectionSnapshot snapshot = SelectionSnapshotExtractor.Capture(active, scope);
            document = current;
            try
            {
                handler = new FilterSelectionPlusExternalEventHandler(application, document);
                form = new FilterSelectionPlusForm(snapshot);
                FilterEditorState remembered;
                // Remembered state matching this snapshot is restored. Its numbers are stored in
                // internal units, so they are formatted again with this document's units before
                // the form shows them.
                if (memory.TryRestore(snapshot, out remembered))
                {
                    FormatRestoredNumbers(document, remembered);
                    form.RestoreEditorState(remembered);
                }
                // The form is attached and its events are wired before Show, so no request can be
                // raised without a handler to receive it.
                handler.Attach(form);
                form.RequestRaised += OnRequestRaised;
                form.FormClosing += OnFormClosing;
                form.FormClosed += OnFormClosed;
                form.Show(new RevitWindowOwner(application.MainWindowHandle));
                form.Activate();
                return true;
            }
            catch
            {
                // On failure, Close disposes any half-built handler and form directly, then the
                // exception is rethrown to the caller.
                Close();
                throw;
            }
        }

        /// <summary>
        /// Detaches FormClosed before closing so Cleanup(false) does not run. FormClosing is still
        /// attached at that point, so editor state is saved. Cleanup(true) then disposes the
        /// handler at once, which requires the caller to be in API context.
        /// </summary>
        public static void Close() {
            FilterSelectionPlusForm closing = form;
            if (closing != null && !closing.IsDisposed) {
                closing.FormClosed -= OnFormClosed;
                closing.Close();
            }
            Cleanup(true);
        }

        /// <summary>
        /// Forwards form requests to the current handler; after Cleanup there is none, and requests
        /// are dropped.
        /// </summary>
        private static void OnRequestRaised(object sender, FilterSelectionRequest request) {
            if (handler != null) {
                handler.Post(request);
            }
        }

        /// <summary>
        /// The user closed the form outside API context, so the handler's teardown is deferred
        /// through Dispose.
        /// </summary>
        private static void OnFormClosed(object sender, WinFormsFormClosedEventArgs args) {
            Cleanup(false);
        }

        /// <summary>
        /// Saves the editor state under the form's snapshot so a later form with a matching
        /// snapshot can restore it.
        /// </summary>
        private static void OnFormClosing(object sender, WinFormsFormClosingEventArgs args) {
            FilterSelectionPlusForm closing = sender as FilterSelectionPlusForm;
            if (closing != null) {
                memory.Save(closing.Snapshot, closing.CaptureEditorState());
            }
        }

        /// <summary>
        /// Only numeric parameter conditions that carry operands are reformatted. The second
        /// operand is reformatted only for BetweenInclusive. A formatting failure leaves an empty
        /// display string instead of a stale one.
        /// </summary>
        private static void FormatRestoredNumbers(Document currentDocument, FilterEditorState state) {
            foreach (FilterCondition condition in state.Conditions()) {
                if (condition.FieldKind != FilterFieldKind.Parameter
                    || condition.ValueKind != FilterValueKind.Number
                    || condition.Operator == FilterOperator.IsAvailable
                    || condition.Operator == FilterOperator.IsUnavailable) {
                    continue;
                }
                string first;
                condition.DisplayOperand = RevitUnitValueService.TryFormat(
                    currentDocument,
                    condition.DataTypeToken,
                    condition.NumberOperand,
                    out first) ? first : string.Empty;
                if (condition.Operator == FilterOperator.BetweenInclusive) {
                    string second;
                    condition.SecondDisplayOperand = RevitUnitValueService.TryFormat(
                        currentDocument,
                        condition.DataTypeToken,
                        condition.SecondNumberOperand,
                        out second) ? second : string.Empty;
                }
            }
        }

        /// <summary>
        /// The static fields are cleared before the handler is disposed, so anything that runs
        /// during disposal sees no session. apiContext chooses immediate teardown or teardown
        /// deferred to the next API callback.
        /// </summary>
        private static void Cleanup(bool apiContext) {
            if (form != null) {
                form.RequestRaised -= OnRequestRaised;
                form.FormClosing -= OnFormClosing;
            }
            FilterSelectionPlusExternalEventHandler retiredHandler = handler;
            form = null;
            handler = null;
            document = null;
            if (retiredHandler == null) {
                return;
            }
            if (apiContext) {
                retiredHandler.DisposeInApiContext();
                return;
            }
            retiredHandler.Dispose();
        }

        /// <summary>
        /// Wraps Revit's main window handle so dialogs shown with it are owned by the Revit window.
        /// </summary>
        private sealed class RevitWindowOwner : WinFormsIWin32Window {
            public RevitWindowOwner(IntPtr handle) {
                Handle = handle;
            }

            public IntPtr Handle { get; private set; }
        }
    }

    internal static class RevitIdentity {
        /// <summary>
        /// Reads the id through reflection, trying Value first and then IntegerValue. It returns
        /// long.MinValue for null or when neither property yields a value, which also makes it a
        /// usable sort key.
        /// </summary>
        public static long ElementIdValue(ElementId id) {
            if (id == null) {
                return long.MinValue;
            }
            object raw = null;
            PropertyInfo value = id.GetType().GetProperty("Value");
            if (value != null) {
                raw = value.GetValue(id, null);
            }
            if (raw == null) {
                PropertyInfo integer = id.GetType().GetProperty("IntegerValue");
                if (integer != null) {
                    raw = integer.GetValue(id, null);
                }
            }
            return raw == null ? long.MinValue : Convert.ToInt64(raw);
        }

        /// <summary>
        /// Key made of hash code, title and path joined with "|"; it is empty for a null or invalid
        /// document.
        /// </summary>
        public static string DocumentKey(Document document) {
            if (document == null || !document.IsValidObject) {
                return string.Empty;
            }
            return document.GetHashCode().ToString() + "|" + (document.Title ?? string.Empty) + "|" + (document.PathName ?? string.Empty);
        }

        /// <summary>
        /// False when either document is null or no longer valid; otherwise it defers to
        /// Document.Equals.
        /// </summary>
        public static bool SameDocument(Document expected, Document actual) {
            return expected != null && actual != null && expected.IsValidObject && actual.IsValidObject && expected.Equals(actual);
        }

        /// <summary>
        /// Sorts ids by value and writes each as id:UniqueId, or id:&lt;missing&gt; for elements
        /// that cannot be resolved, each followed by "|". Example: ids 7 and 3 give "3:u3|7:u7|".
        /// An empty selection gives the empty string.
        /// </summary>
        public static string CurrentSelectionFingerprint(Document document, System.Collections.Generic.IEnumerable<ElementId> ids) {
            if (document == null || ids == null) {
                return string.Empty;
            }
            List<string> parts = new List<string>();
            foreach (ElementId id in ids.OrderBy(ElementIdValue)) {
                Element element = document.GetElement(id);
                if (element == null || !element.IsValidObject) {
                    parts.Add(ElementIdValue(id) + ":<missing>");
                } else {
                    parts.Add(ElementIdValue(id) + ":" + (element.UniqueId ?? string.Empty));
                }
            }
            return parts.Count == 0 ? string.Empty : string.Join("|", parts.ToArray()) + "|";
        }
    }

    internal static class RevitUnitValueService {
        /// <summary>
        /// Returns "forge:" plus the TypeId from GetDataType when that method exists and yields
        /// one. Otherwise it returns "legacy:&lt;int&gt;:&lt;name&gt;" from the ParameterType enum,
        /// and empty when neither exists.
        /// </summary>
        public static string GetDataTypeToken(Parameter parameter) {
            if (parameter == null || parameter.Definition == null) {
                return string.Empty;
            }
            object definition = parameter.Definition;
            MethodInfo getDataType = definition.GetType().GetMethod("GetDataType", Type.EmptyTypes);
            if (getDataType != null) {
                object forge = getDataType.Invoke(definition, null);
                string typeId = GetForgeTypeId(forge);
                if (!string.IsNullOrEmpty(typeId)) {
                    return "forge:" + typeId;
                }
            }
            PropertyInfo parameterType = definition.GetType().GetProperty("ParameterType");
            object legacy = parameterType == null ? null : parameterType.GetValue(definition, null);
            if (legacy != null) {
                return "legacy:" + Convert.ToInt32(legacy).ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + legacy.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Like GetDataTypeToken, but it also tries GetSpecTypeId, and its legacy form is
        /// "legacy:&lt;int&gt;" from the UnitType enum.
        /// </summary>
        public static string GetUnitSpecToken(Parameter parameter) {
            if (parameter == null || parameter.Definition == null) {
                return string.Empty;
            }
            object definition = parameter.Definition;
            foreach (string methodName in new string[] { "GetDataType", "GetSpecTypeId" }) {
                MethodInfo method = definition.GetType().GetMethod(methodName, Type.EmptyTypes);
                if (method != null) {
                    string typeId = GetForgeTypeId(method.Invoke(definition, null));
                    if (!string.IsNullOrEmpty(typeId)) {
                        return "forge:" + typeId;
                    }
                }
            }
            PropertyInfo unitType = definition.GetType().GetProperty("UnitType");
            object legacy = unitType == null ? null : unitType.GetValue(definition, null);
            return legacy == null ? string.Empty : "legacy:" + Convert.ToInt32(legacy).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Case-insensitive substring test on the token text; a null or empty token is never
        /// yes/no.
        /// </summary>
        public static bool IsYesNo(string dataTypeToken) {
            return !string.IsNullOrEmpty(dataTypeToken) && dataTypeToken.IndexOf("yesno", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Finds the UnitFormatUtils.TryParse overload that takes Units, the token's type, a string
        /// and an out double. After Invoke, the parsed value is read back from args[3]. NaN and
        /// infinity are rejected, and on any failure the output stays 0.
        /// </summary>
        public static bool TryParse(Document document, ParameterDescriptor descriptor, string text, out double internalValue) {
            internalValue = 0;
            if (document == null || descriptor == null || string.IsNullOrWhiteSpace(text)) {
                return false;
            }
            Type unitTokenType;
            object unitToken;
            if (!TryCreateUnitToken(descriptor.DataTypeToken, out unitTokenType, out unitToken)) {
                return false;
            }
            MethodInfo parse = typeof(UnitFormatUtils).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(item => {
                    ParameterInfo[] parameters = item.GetParameters();
                    return item.Name == "TryParse"
                        && parameters.Length == 4
                        && parameters[0].ParameterType == typeof(Units)
                        && parameters[1].ParameterType == unitTokenType
                        && parameters[2].ParameterType == typeof(string)
                        && parameters[3].ParameterType == typeof(double).MakeByRefType();
                });
            if (parse == null) {
                return false;
            }
            object[] args = new object[] { document.GetUnits(), unitToken, text, 0d };
            bool ok = (bool)parse.Invoke(null, args);
            if (!ok) {
                return false;
            }
            double parsed = (double)args[3];
            if (double.IsNaN(parsed) || double.IsInfinity(parsed)) {
                return false;
            }
            internalValue = parsed;
            return true;
        }

        /// <summary>
        /// Tolerance is half the display accuracy converted into internal units, never below 1E-09.
        /// Example: an accuracy of 0.01 in the display unit is converted as 0.005. Without a
        /// display unit the half accuracy is used unconverted, and every failure returns 1E-09.
        /// </summary>
        public static double GetToleranceInternal(Document document, Parameter parameter, string unitSpecToken) {
            try {
                Type unitTokenType;
                object unitToken;
                if (document == null || !TryCreateUnitToken(unitSpecToken, out unitTokenType, out unitToken)) {
                    return 1E-09;
                }
                Units units = document.GetUnits();
                MethodInfo getFormatOptions = units.GetType().GetMethod("GetFormatOptions", new Type[] { unitTokenType });
                object formatOptions = getFormatOptions == null ? null : getFormatOptions.Invoke(units, new object[] { unitToken });
                if (formatOptions == null) {
                    return 1E-09;
                }
                double accuracy = GetDouble(formatOptions, "GetAccuracy", "Accuracy");
                if (accuracy <= 0) {
                    return 1E-09;
                }
                object displayUnit = InvokeOrRead(formatOptions, "GetUnitTypeId", "DisplayUnits");
                if (displayUnit == null) {
                    return Math.Max(1E-09, accuracy * 0.5);
                }
                Type displayType = displayUnit.GetType();
                MethodInfo toInternal = typeof(UnitUtils).GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(item => {
                        ParameterInfo[] parameters = item.GetParameters();
                        return item.Name == "ConvertToInternalUnits"
                            && parameters.Length == 2
                            && parameters[0].ParameterType == typeof(double)
                            && parameters[1].ParameterType == displayType;
                    });
                if (toInternal == null) {
                    return 1E-09;
                }
                // Math.Abs keeps the tolerance positive even if the conversion yields a negative
                // number.
                double toleranceInternal = Math.Abs((double)toInternal.Invoke(null, new object[] { accuracy * 0.5, displayUnit }));
                return Math.Max(1E-09, toleranceInternal);
            } catch {
                return 1E-09;
            }
        }

        /// <summary>
        /// Picks the UnitFormatUtils.Format overload with four or five parameters whose trailing
        /// ones are bool, and passes true for each of them. A whitespace or null result, or any
        /// exception, counts as failure.
        /// </summary>
        public static bool TryFormat(Document document, string specToken, double value, out string text) {
            text = null;
            try {
                if (document == null || double.IsNaN(value) || double.IsInfinity(value)) {
                    return false;
                }
                Type tokenType;
                object token;
                if (!TryCreateUnitToken(specToken, out tokenType, out token)) {
                    return false;
                }
                MethodInfo format = typeof(UnitFormatUtils).GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(method => {
                        if (method.Name != "Format") {
                            return false;
                        }
                        ParameterInfo[] parameters = method.GetParameters();
                        return (parameters.Length == 4 || parameters.Length == 5)
                            && parameters[0].ParameterType == typeof(Units)
                            && parameters[1].ParameterType == tokenType
                            && parameters[2].ParameterType == typeof(double)
                            && parameters.Skip(3).All(arg => arg.ParameterType == typeof(bool));
                    });
                if (format == null) {
                    return false;
                }
                object[] args = format.GetParameters().Length == 4
                    ? new object[] { document.GetUnits(), token, value, true }
                    : new object[] { document.GetUnits(), token, value, true, true };
                text = format.Invoke(null, args) as string;
                return !string.IsNullOrWhiteSpace(text);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Reads a TypeId property through reflection and returns it as a string; it returns empty
        /// when the object or property is missing.
        /// </summary>
        private static string GetForgeTypeId(object forge) {
            if (forge == null) {
                return string.Empty;
            }
            PropertyInfo typeId = forge.GetType().GetProperty("TypeId");
            object raw = typeId == null ? null : typeId.GetValue(forge, null);
            return raw == null ? string.Empty : Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "forge:" tokens become a ForgeTypeId built from the rest of the string. For "legacy:"
        /// tokens, the integer after the 7-character prefix, up to the next colon if there is one,
        /// becomes a UnitType enum value; so "legacy:5" and "legacy:5:Name" both yield 5. Any other
        /// prefix fails.
        /// </summary>
        private static bool TryCreateUnitToken(string token, out Type type, out object value) {
            type = null;
            value = null;
            if (string.IsNullOrEmpty(token)) {
                return false;
            }
            Assembly revitApiAssembly = typeof(Document).Assembly;
            if (token.StartsWith("forge:", StringComparison.Ordinal)) {
                type = revitApiAssembly.GetType("Autodesk.Revit.DB.ForgeTypeId");
                if (type == null) {
                    return false;
                }
                value = Activator.CreateInstance(type, new object[] { token.Substring("forge:".Length) });
                return value != null;
            }
            if (token.StartsWith("legacy:", StringComparison.Ordinal)) {
                type = revitApiAssembly.GetType("Autodesk.Revit.DB.UnitType");
                int separator = token.IndexOf(':', 7);
                string number = separator < 0 ? token.Substring(7) : token.Substring(7, separator - 7);
                int enumValue;
                if (type == null || !int.TryParse(number, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out enumValue)) {
                    return false;
                }
                value = Enum.ToObject(type, enumValue);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A missing member gives 0, which GetToleranceInternal treats as no accuracy available.
        /// </summary>
        private static double GetDouble(object target, string methodName, string propertyName) {
            object raw = InvokeOrRead(target, methodName, propertyName);
            return raw == null ? 0 : Convert.ToDouble(raw, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Prefers a parameterless method, then falls back to a property with the given name; it
        /// returns null when neither exists.
        /// </summary>
        private static object InvokeOrRead(object target, string methodName, string propertyName) {
            MethodInfo method = target.GetType().GetMethod(methodName, Type.EmptyTypes);
            if (method != null) {
                return method.Invoke(target, null);
            }
            PropertyInfo property = target.GetType().GetProperty(propertyName);
            return property == null ? null : property.GetValue(target, null);
        }
    }
}
