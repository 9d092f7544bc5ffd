/*
 * Lets a modeless window build a filter over a captured set of Revit elements, then writes the
 * matching elements back as the live Revit selection. FilterSelectionPlusSession opens one window
 * at a time, captures a snapshot, restores remembered editor state, and forwards each form request
 * to FilterSelectionPlusExternalEventHandler. The handler queues at most one request and runs it
 * later in Revit's API context through an external event. There it refreshes the snapshot, parses
 * numeric input, or evaluates the filter and sets the selection. Idling and DocumentChanged
 * callbacks mark the snapshot stale when the document, view or selection drifts from what was
 * captured. RevitIdentity and RevitUnitValueService provide selection fingerprints and
 * reflection-based unit parsing and formatting that try the ForgeTypeId API first and fall back to
 * the UnitType enum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZENTANOR.FilterSelectionPlus.Core;
using ZENTANOR.FilterSelectionPlus.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace ZENTANOR.FilterSelectionPlus.Revit
{
    /// <summary>
    /// Carries one request from the form to the handler, and which members matter depends on Kind.
    /// Refresh reads nothing else. ParseNumber reads Descriptor, both texts, NeedsSecondValue and
    /// PendingCondition, and its staleness check also reads Snapshot. Any other Kind evaluates
    /// Expression against Snapshot and applies the result.
    /// </summary>
    internal sealed class FilterSelectionRequest : EventArgs
    {
        public FilterSelectionRequestKind Kind { get; set; }
        public SelectionSnapshot Snapshot { get; set; }
        public FilterNode Expression { get; set; }
        public ParameterDescriptor Descriptor { get; set; }
        public string FirstText { get; set; }
        public string SecondText { get; set; }
        /// <summary>
        /// Must be non-null for a ParseNumber request, because a successful parse writes both
        /// operands into this object before handing it back to the form.
        /// </summary>
        public FilterCondition PendingCondition { get; set; }
        /// <summary>
        /// When false, SecondText is never parsed and SecondNumberOperand is written as 0.
        /// </summary>
        public bool NeedsSecondValue { get; set; }
    }

    internal sealed class FilterSelectionPlusExternalEventHandler : IExternalEventHandler, IDisposable
    {
        private readonly UIApplication owner;
        /// <summary>
        /// Every action compares the active document against this one. A mismatch marks the
        /// snapshot stale instead of acting on whichever document is active.
        /// </summary>
        private readonly Document expectedDocument;
        private readonly ExternalEvent externalEvent;
        /// <summary>
        /// Cleared by Dispose while a request may still be queued, so every use of the form is
        /// null-checked.
        /// </summary>
        private FilterSelectionPlusForm form;
        /// <summary>
        /// Guarded by lock(this) because Post runs on the form's thread while Execute takes the
        /// request in the API context. It holds at most one request at a time.
        /// </summary>
        private FilterSelectionRequest pending;
        private bool disposed;
        /// <summary>
        /// Set when teardown is wanted. The next Execute or Idling call, both running in the API
        /// context, then finishes it through DisposeInApiContext.
        /// </summary>
        private bool closeRequested;
        /// <summary>
        /// Latches once MarkStale runs. While set, it blocks parse and apply requests and stops the
        /// idle checks, until a Refresh clears it.
        /// </summary>
        private bool staleReported;
        /// <summary>
        /// applying is true only while the handler itself sets the selection. applied stays true
        /// after a successful apply until the next Refresh. While either is set, Idling and
        /// DocumentChanged do not mark the snapshot stale, because after an apply the live
        /// selection is expected to differ from the captured fingerprint.
        /// </summary>
        private bool applying;
        private bool applied;

        /// <summary>
        /// Creates the external event and subscribes Idling and DocumentChanged for the handler's
        /// lifetime. DisposeInApiContext is the only place these subscriptions are removed.
        /// </summary>
        public FilterSelectionPlusExternalEventHandler(UIApplication application, Document document)
        {
            owner = application;
            expectedDocument = document;
            externalEvent = ExternalEvent.Create(this);
            owner.Idling += OnIdling;
            owner.Application.DocumentChanged += OnDocumentChanged;
        }

        /// <summary>
        /// The handler is built before the form exists, so the form is attached afterwards. Until
        /// then, results of Execute are simply not reported.
        /// </summary>
        public void Attach(FilterSelectionPlusForm value)
        {
            form = value;
        }

        /// <summary>
        /// Queues a request and raises the external event, so the work runs later in Execute. A
        /// Post made while another request is queued is dropped without notice. BeginRequest is
        /// called only once the request has actually been queued.
        /// </summary>
        public void Post(FilterSelectionRequest request)
        {
            if (disposed || closeRequested || request == null)
            {
                return;
            }
            lock (this)
            {
                if (pending != null)
                {
                    return;
                }
                pending = request;
            }
            if (form != null)
            {
                form.BeginRequest();
            }
            try
            {
                ExternalEventRequest accepted = externalEvent.Raise();
                // Pending also counts as success: the event is already raised, and Execute will
                // pick up the queued request. Denied or timed-out raises clear the queue and
                // report failure to the form.
                if (accepted != ExternalEventRequest.Accepted && accepted != ExternalEventRequest.Pending)
                {
                    FailPending("Revit did not accept the request. Try again when Revit is idle.");
                }
            }
            catch (Exception error)
            {
                FailPending("Revit could not start the request: " + error.Message);
            }
        }

        /// <summary>
        /// Runs in Revit's API context. The checks run in a fixed order: disposal, deferred
        /// teardown, taking the queued request, document identity, Refresh, staleness, number
        /// parsing, and finally applying the filter.
        /// </summary>
        public void Execute(UIApplication application)
        {
            if (disposed)
            {
                return;
            }
            if (closeRequested)
            {
                DisposeInApiContext();
                return;
            }
            FilterSelectionRequest request;
            // Takes and clears the request under the lock, so Post can queue the next one as soon
            // as this one starts.
            lock (this)
            {
                request = pending;
                pending = null;
            }
            if (request == null || disposed)
            {
                return;
            }
            try
            {
                UIDocument active = application == null ? null : application.ActiveUIDocument;
                if (active == null || !RevitIdentity.SameDocument(expectedDocument, active.Document))
                {
                    MarkStale("The active Revit document changed. Refresh is required.");
                    return;
                }
                // Refresh is handled before the staleness check because it is the way out of a
                // stale state. It keeps the previous capture scope, or uses SelectedElements when
                // there is no snapshot. It then clears staleReported and applied so the idle
                // checks resume against the new snapshot.
                if (request.Kind == FilterSelectionRequestKind.Refresh)
                {
                    SelectionSnapshot refreshed = SelectionSnapshotExtractor.Capture(
                        active,
                        form == null || form.Snapshot == null ? FilterCaptureScope.SelectedElements : form.Snapshot.CaptureScope);
                    staleReported = false;
                    applied = false;
                    if (form != null)
                    {
                        form.ReplaceSnapshot(refreshed);
                    }
                    return;
                }
                // Uses the snapshot carried by the request when present, otherwise the form's
                // current one. With neither, IsStale returns true.
                if (staleReported || IsStale(active, request.Snapshot ?? (form == null ? null : form.Snapshot)))
                {
                    MarkStale("The document or Revit selection changed. Refresh before applying.");
                    return;
                }
                // Converts the typed text from the document's display units into internal values
                // through RevitUnitValueService.TryParse, keyed by the descriptor's data type
                // token.
                if (request.Kind == FilterSelectionRequestKind.ParseNumber)
                {
                    double low;
                    // Stays 0 when only one value is needed, which is what SecondNumberOperand
                    // receives in that case.
                    double high = 0;
                    if (!RevitUnitValueService.TryParse(expectedDocument, request.Descriptor, request.FirstText, out low))
                    {
                        if (form != null)
                        {
                            form.CompleteParsedCondition(null, "Enter a value using the active Revit project units.");
                        }
                        return;
                    }
                    if (request.NeedsSecondValue && !RevitUnitValueService.TryParse(expectedDocument, request.Descriptor, request.SecondText, out high))
                    {
                        if (form != null)
                        {
                            form.CompleteParsedCondition(null, "Enter both range values using the active Revit project units.");
                        }
                        return;
                    }
                    request.PendingCondition.NumberOperand = low;
                    request.PendingCondition.SecondNumberOperand = high;
                    if (form != null)
                    {
                        form.CompleteParsedCondition(request.PendingCondition, null);
                    }
                    return;
                }
                // Evaluates the filter against the captured snapshot, then re-resolves each match
                // by id and requires the same UniqueId. One deleted element, or one id that now
                // resolves to a different UniqueId, aborts the whole apply before the selection is
                // touched.
                FilterResult result = FilterEngine.Evaluate(request.Snapshot, request.Expression);
                List<ElementId> ids = new List<ElementId>();
                foreach (ElementRecord match in result.Matches)
                {
                    ElementId id = CreateElementId(match.ElementId);
                    Element current = expectedDocument.GetElement(id);
                    if (current == null || !current.IsValidObject || !string.Equals(current.UniqueId, match.UniqueId, StringComparison.Ordinal))
                    {
                        MarkStale("A captured element changed or was removed. Refresh before applying.");
                        return;
                    }
                    ids.Add(id);
                }
                // Set just before SetElementIds and reset in finally even if the call throws.
                // applied is only set once SetElementIds has returned.
                applying = true;
                active.Selection.SetElementIds(ids);
                applied = true;
                if (form != null)
                {
                    form.CompleteApply(result.MatchingCount);
                }
            }
            catch (Exception error)
            {
                // Any exception is reported as an error completion. The queued request was already
                // cleared, so the handler accepts new requests afterwards.
                if (form != null)
                {
                    form.CompleteRequest("Filter Selection+ stopped safely: " + error.Message, true);
                }
            }
            finally
            {
                applying = false;
            }
        }

        public string GetName()
        {
            return "ZENTANOR Filter Selection+ External Event";
        }

        /// <summary>
        /// Callable outside the API context, where the event cannot be disposed or unsubscribed. It
        /// only flags closeRequested, drops any queued request and detaches the form, then raises
        /// the event so Execute finishes the teardown. If Raise throws, the error is swallowed
        /// because the next Idling call also completes the teardown.
        /// </summary>
        public void Dispose()
        {
            if (disposed || closeRequested)
            {
                return;
            }
            closeRequested = true;
            lock (this)
            {
                pending = null;
            }
            form = null;
            try
            {
                externalEvent.Raise();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Must run in the API context. It unsubscribes both callbacks and disposes the external
        /// event, and sets disposed last so a repeated call returns at once.
        /// </summary>
        internal void DisposeInApiContext()
        {
            if (disposed)
            {
                return;
            }
            closeRequested = true;
            lock (this)
            {
                pending = null;
            }
            form = null;
            owner.Idling -= OnIdling;
            owner.Application.DocumentChanged -= OnDocumentChanged;
            externalEvent.Dispose();
            disposed = true;
        }

        /// <summary>
        /// Any change to the captured document marks the snapshot stale, unless the handler is
        /// applying or has applied. Changes to other open documents are ignored.
        /// </summary>
        private void OnDocumentChanged(object sender, DocumentChangedEventArgs args)
        {
            if (disposed || closeRequested || applying || applied || args == null)
            {
                return;
            }
            Document document = args.GetDocument();
            if (RevitIdentity.SameDocument(expectedDocument, document))
            {
                MarkStale("The Revit document changed. Refresh before applying.");
            }
        }

        /// <summary>
        /// Polls on every idle tick. It finishes a requested teardown, or checks the live document,
        /// view and selection against the form's snapshot. Once stale, it stops checking, so the
        /// form receives one stale message per snapshot.
        /// </summary>
        private void OnIdling(object sender, IdlingEventArgs args)
        {
            if (disposed)
            {
                return;
            }
            if (closeRequested)
            {
                DisposeInApiContext();
                return;
            }
            if (applying || applied || staleReported || form == null || form.IsDisposed || form.Snapshot == null)
            {
                return;
            }
            try
            {
                UIDocument active = owner.ActiveUIDocument;
                if (active == null || !RevitIdentity.SameDocument(expectedDocument, active.Document) || IsStale(active, form.Snapshot))
                {
                    MarkStale("The document or Revit selection changed. Refresh before applying.");
                }
            }
            catch (Exception error)
            {
                MarkStale("The captured selection could not be checked. Refresh required: " + error.Message);
            }
        }

        /// <summary>
        /// Returns true for a missing document, missing snapshot or different document. A
        /// CurrentView capture is also stale when the active view id differs from the captured one.
        /// Otherwise the result compares fingerprints, preferring SourceSelectionFingerprint and
        /// falling back to SelectionFingerprint.
        /// </summary>
        private bool IsStale(UIDocument active, SelectionSnapshot snapshot)
        {
            if (active == null || snapshot == null || !RevitIdentity.SameDocument(expectedDocument, active.Document))
            {
                return true;
            }
            string selection = RevitIdentity.CurrentSelectionFingerprint(expectedDocument, active.Selection.GetElementIds());
            if (snapshot.CaptureScope == FilterCaptureScope.CurrentView
                && (active.Document.ActiveView == null || RevitIdentity.ElementIdValue(active.Document.ActiveView.Id) != snapshot.CapturedViewId))
            {
                return true;
            }
            return !string.Equals(snapshot.SourceSelectionFingerprint ?? snapshot.SelectionFingerprint, selection, StringComparison.Ordinal);
        }

        /// <summary>
        /// The flag latches even when no form is attached, so later parse and apply requests are
        /// still refused.
        /// </summary>
        private void MarkStale(string message)
        {
            staleReported = true;
            if (form != null && !form.IsDisposed)
            {
                form.MarkStale(message);
            }
        }

        /// <summary>
        /// Clears the queued request so Post accepts a new one, then reports the message to the
        /// form as an error completion.
        /// </summary>
        private void FailPending(string message)
        {
            lock (this)
            {
                pending = null;
            }
            if (form != null && !form.IsDisposed)
            {
                form.CompleteRequest(message, true);
            }
        }

        /// <summary>
        /// Tries the ElementId constructor that takes a long first. If that fails, it falls back to
        /// the int constructor. The checked cast throws OverflowException for values outside int
        /// range instead of wrapping, and Execute's catch reports that error.
        /// </summary>
        private static ElementId CreateElementId(long value)
        {
            try
            {
                return (ElementId)Activator.CreateInstance(typeof(ElementId), value);
            }
            catch
            {
                return (ElementId)Activator.CreateInstance(typeof(ElementId), checked((int)value));
            }
        }
    }

    /// <summary>
    /// Keeps one window, with its handler and document, in static fields, so only one Filter
    /// Selection+ window exists at a time.
    /// </summary>
    internal static class FilterSelectionPlusSession
    {
        /// <summary>
        /// Lives as long as the static class, so editor state saved when one window closes can be
        /// restored into a later window.
        /// </summary>
        private static readonly FilterSessionMemory memory = new FilterSessionMemory();
        private static FilterSelectionPlusForm form;
        private static FilterSelectionPlusExternalEventHandler handler;
        private static Document document;

        /// <summary>
        /// Returns true when a window is shown or reactivated, and false when the user cancels the
        /// scope dialog. It throws when no document is active. An existing window is reused only
        /// for the same document; otherwise it is closed first.
        /// </summary>
        public static bool ShowOrActivate(UIApplication application)
        {
            if (application == null || application.ActiveUIDocument == null)
            {
                throw new InvalidOperationException("Open a Revit document before running Filter Selection+.");
            }
            Document currentDocument = application.ActiveUIDocument.Document;
            if (form != null && !form.IsDisposed && RevitIdentity.SameDocument(document, currentDocument))
            {
                form.Activate();
                form.BringToFront();
                return true;
            }
            Close();
            UIDocument uiDocument = application.ActiveUIDocument;
            FilterCaptureScope scope = FilterCaptureScope.SelectedElements;
            // With nothing selected, the user picks a capture scope. The dialog is told whether
            // the active view can be iterated for elements, and with a selection the scope stays
            // SelectedElements.
            if (uiDocument.Selection.GetElementIds().Count == 0)
            {
                View activeView = currentDocument.ActiveView;
                using (FilterCaptureScopeForm scopeDialog = new FilterCaptureScopeForm(
                    activeView != null && FilteredElementCollector.IsViewValidForElementIteration(currentDocument, activeView.Id)))
                {
                    if (scopeDialog.ShowDialog(new RevitWindowOwner(application.MainWindowHandle)) != System.Windows.Forms.DialogResult.OK)
                    {
                        return false;
                    }
                    scope = scopeDialog.Scope;
                }
            }
            // The snapshot is captured before the handler and form are created, so a capture
            // failure leaves no partial session behind.
            SelectionSnapshot snapshot = SelectionSnapshotExtractor.Capture(uiDocument, scope);
            document = currentDocument;
            try
            {
                handler = new FilterSelectionPlusExternalEventHandler(application, document);
                form = new FilterSelectionPlusForm(snapshot);
                FilterEditorState restored;
                if (memory.TryRestore(snapshot, out restored))
                {
                    // Display text of restored numeric conditions is regenerated from the stored
                    // internal values using this document's units.
                    FormatRestoredNumbers(document, restored);
                    form.RestoreEditorState(restored);
                }
                // The form is attached before RequestRaised is subscribed, so the first posted
                // request already has a form to report to.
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
                // On any failure, the partly built handler and form are torn down before the
                // exception is rethrown.
                Close();
                throw;
            }
        }

        /// <summary>
        /// Detaches FormClosed before closing the form, so OnFormClosed's Cleanup(false) does not
        /// run. Cleanup(true) then disposes the handler directly, which requires the caller to be
        /// in the API context. FormClosing still fires, so the editor state is still saved.
        /// </summary>
        public static void Close()
        {
            FilterSelectionPlusForm currentForm = form;
            if (currentForm != null && !currentForm.IsDisposed)
            {
                currentForm.FormClosed -= OnFormClosed;
                currentForm.Close();
            }
            Cleanup(true);
        }

        static void OnRequestRaised(object sender, FilterSelectionRequest request)
        {
            if (handler != null)
            {
                handler.Post(request);
            }
        }

        /// <summary>
        /// Runs when the user closes the window, on the form's thread outside the API context. The
        /// handler's teardown is therefore deferred through Dispose.
        /// </summary>
        static void OnFormClosed(object sender, System.Windows.Forms.FormClosedEventArgs args)
        {
            Cleanup(false);
        }

        /// <summary>
        /// Saves the editor state together with its snapshot on every close path, so TryRestore can
        /// match it later.
        /// </summary>
        static void OnFormClosing(object sender, System.Windows.Forms.FormClosingEventArgs args)
        {
            FilterSelectionPlusForm currentForm = sender as FilterSelectionPlusForm;
            if (currentForm != null)
            {
                memory.Save(currentForm.Snapshot, currentForm.CaptureEditorState());
            }
        }

        /// <summary>
        /// Only Parameter conditions with a Number value and a real operand are reformatted.
        /// IsAvailable and IsUnavailable carry none. The second operand is formatted only for
        /// BetweenInclusive, and a failed format leaves empty display text.
        /// </summary>
        static void FormatRestoredNumbers(Document currentDocument, FilterEditorState state)
        {
            foreach (FilterCondition condition in state.Conditions())
            {
                if (condition.FieldKind != FilterFieldKind.Parameter
                    || condition.ValueKind != FilterValueKind.Number
                    || condition.Operator == FilterOperator.IsAvailable
                    || condition.Operator == FilterOperator.IsUnavailable)
                {
                    continue;
                }
                string displayValue;
                condition.DisplayOperand = RevitUnitValueService.TryFormat(
                    currentDocument,
                    condition.DataTypeToken,
                    condition.NumberOperand,
                    out displayValue) ? displayValue : string.Empty;
                if (condition.Operator == FilterOperator.BetweenInclusive)
                {
                    string secondValue;
                    condition.SecondDisplayOperand = RevitUnitValueService.TryFormat(
                        currentDocument,
                        condition.DataTypeToken,
                        condition.SecondNumberOperand,
                        out secondValue) ? secondValue : string.Empty;
                }
            }
        }

        /// <summary>
        /// Unsubscribes the form and clears all statics before disposing the handler, so a
        /// re-entrant call sees no session. apiContext chooses immediate teardown or the deferred
        /// Dispose.
        /// </summary>
        static void Cleanup(bool apiContext)
        {
            if (form != null)
            {
                form.RequestRaised -= OnRequestRaised;
                form.FormClosing -= OnFormClosing;
            }
            FilterSelectionPlusExternalEventHandler currentHandler = handler;
            form = null;
            handler = null;
            document = null;
            if (currentHandler != null)
            {
                if (apiContext)
                {
                    currentHandler.DisposeInApiContext();
                }
                else
                {
                    currentHandler.Dispose();
                }
            }
        }

        /// <summary>
        /// Wraps Revit's main window handle so the scope dialog and the filter window are owned by
        /// Revit's main window.
        /// </summary>
        private sealed class RevitWindowOwner : System.Windows.Forms.IWin32Window
        {
            public RevitWindowOwner(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; private set; }
        }
    }

    internal static class RevitIdentity
    {
        /// <summary>
        /// Reads Value first, then IntegerValue, through reflection, so either ElementId API works.
        /// It returns long.MinValue for a null id or when neither property yields a value.
        /// </summary>
        public static long ElementIdValue(ElementId id)
        {
            if (id == null)
            {
                return long.MinValue;
            }
            object value = null;
            System.Reflection.PropertyInfo property = id.GetType().GetProperty("Value");
            if (property != null)
            {
                value = property.GetValue(id, null);
            }
            if (value == null)
            {
                property = id.GetType().GetProperty("IntegerValue");
                if (property != null)
                {
                    value = property.GetValue(id, null);
                }
            }
            return value == null ? long.MinValue : Convert.ToInt64(value);
        }

        /// <summary>
        /// Combines hash code, title and path with "|" separators. It returns an empty string for a
        /// null or invalid document.
        /// </summary>
        public static string DocumentKey(Document document)
        {
            if (document == null || !document.IsValidObject)
            {
                return string.Empty;
            }
            return document.GetHashCode().ToString() + "|" + (document.Title ?? string.Empty) + "|" + (document.PathName ?? string.Empty);
        }

        /// <summary>
        /// Both documents must be non-null and valid before Equals is called, so a closed document
        /// never matches.
        /// </summary>
        public static bool SameDocument(Document expected, Document actual)
        {
            return expected != null && actual != null && expected.IsValidObject && actual.IsValidObject && expected.Equals(actual);
        }

        /// <summary>
        /// Builds an order-independent key for a selection by sorting ids and pairing each with its
        /// UniqueId. For example, ids 12 and 7 give "7:&lt;uid of 7&gt;|12:&lt;uid of 12&gt;|". An
        /// id that no longer resolves contributes "&lt;missing&gt;" in place of a UniqueId, and an
        /// empty selection gives an empty string.
        /// </summary>
        public static string CurrentSelectionFingerprint(Document document, IEnumerable<ElementId> ids)
        {
            if (document == null || ids == null)
            {
                return string.Empty;
            }
            List<string> values = new List<string>();
            foreach (ElementId id in System.Linq.Enumerable.OrderBy(ids, ElementIdValue))
            {
                Element element = document.GetElement(id);
                if (element == null || !element.IsValidObject)
                {
                    values.Add(ElementIdValue(id).ToString() + ":<missing>");
                }
                else
                {
                    values.Add(ElementIdValue(id).ToString() + ":" + (element.UniqueId ?? string.Empty));
                }
            }
            return values.Count == 0 ? string.Empty : string.Join("|", values.ToArray()) + "|";
        }
    }

    internal static class RevitUnitValueService
    {
        /// <summary>
        /// Prefers "forge:" plus the TypeId from GetDataType. Otherwise it falls back to
        /// ParameterType as "legacy:&lt;enum number&gt;:&lt;enum name&gt;". It returns an empty
        /// string when neither is available.
        /// </summary>
        public static string GetDataTypeToken(Parameter parameter)
        {
            if (parameter == null || parameter.Definition == null)
            {
                return string.Empty;
            }
            object definition = parameter.Definition;
            System.Reflection.MethodInfo forgeMethod = definition.GetType().GetMethod("GetDataType", Type.EmptyTypes);
            if (forgeMethod != null)
            {
                string forge = GetForgeTypeId(forgeMethod.Invoke(definition, null));
                if (!string.IsNullOrEmpty(forge))
                {
                    return "forge:" + forge;
                }
            }
            System.Reflection.PropertyInfo property = definition.GetType().GetProperty("ParameterType");
            object value = property == null ? null : property.GetValue(definition, null);
            return value == null ? string.Empty : "legacy:" + Convert.ToInt32(value).ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + value.ToString();
        }

        /// <summary>
        /// Tries GetDataType, then GetSpecTypeId, then the legacy UnitType property. Unlike
        /// GetDataTypeToken, the legacy form carries only the enum number.
        /// </summary>
        public static string GetUnitSpecToken(Parameter parameter)
        {
            if (parameter == null || parameter.Definition == null)
            {
                return string.Empty;
            }
            object definition = parameter.Definition;
            string[] names = { "GetDataType", "GetSpecTypeId" };
            foreach (string name in names)
            {
                System.Reflection.MethodInfo method = definition.GetType().GetMethod(name, Type.EmptyTypes);
                if (method != null)
                {
                    string forge = GetForgeTypeId(method.Invoke(definition, null));
                    if (!string.IsNullOrEmpty(forge))
                    {
                        return "forge:" + forge;
                    }
                }
            }
            System.Reflection.PropertyInfo property = definition.GetType().GetProperty("UnitType");
            object value = property == null ? null : property.GetValue(definition, null);
            return value == null ? string.Empty : "legacy:" + Convert.ToInt32(value).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A case-insensitive substring test anywhere in the token, so both forge and legacy tokens
        /// containing the text match.
        /// </summary>
        public static bool IsYesNo(string dataTypeToken)
        {
            return !string.IsNullOrEmpty(dataTypeToken) && dataTypeToken.IndexOf("yesno", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Looks up the UnitFormatUtils.TryParse overload whose second parameter matches the
        /// runtime token type, so the same code serves ForgeTypeId and UnitType. It fails for blank
        /// text, an unusable token, a missing overload, a rejected parse, or a NaN or infinite
        /// result.
        /// </summary>
        public static bool TryParse(Document document, ParameterDescriptor descriptor, string text, out double internalValue)
        {
            internalValue = 0;
            if (document == null || descriptor == null || string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            Type unitTokenType;
            object unitToken;
            if (!TryCreateUnitToken(descriptor.DataTypeToken, out unitTokenType, out unitToken))
            {
                return false;
            }
            System.Reflection.MethodInfo method = typeof(UnitFormatUtils).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                .FirstOrDefault(item => item.Name == "TryParse"
                    && item.GetParameters().Length == 4
                    && item.GetParameters()[0].ParameterType == typeof(Units)
                    && item.GetParameters()[1].ParameterType == unitTokenType
                    && item.GetParameters()[2].ParameterType == typeof(string)
                    && item.GetParameters()[3].ParameterType == typeof(double).MakeByRefType());
            if (method == null)
            {
                return false;
            }
            // Reflection writes the out parameter back into the arguments array, which is why the
            // result is read from arguments[3] after Invoke.
            object[] arguments = { document.GetUnits(), unitToken, text, 0.0 };
            if (!(bool)method.Invoke(null, arguments))
            {
                return false;
            }
            double value = (double)arguments[3];
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return false;
            }
            internalValue = value;
            return true;
        }

        /// <summary>
        /// Returns half the display accuracy converted to internal units, with a floor of 1e-9. For
        /// example, an accuracy of 0.01 display units gives 0.005 display units, converted to
        /// internal units. Without a display unit, the halved accuracy is returned unconverted.
        /// Every failure path returns 1e-9.
        /// </summary>
        public static double GetToleranceInternal(Document document, Parameter parameter, string unitSpecToken)
        {
            try
            {
                Type tokenType;
                object unitToken;
                if (document == null || !TryCreateUnitToken(unitSpecToken, out tokenType, out unitToken))
                {
                    return 0.000000001;
                }
                Units documentUnits = document.GetUnits();
                System.Reflection.MethodInfo getOptions = documentUnits.GetType().GetMethod("GetFormatOptions", new[] { tokenType });
                object options = getOptions == null ? null : getOptions.Invoke(documentUnits, new[] { unitToken });
                if (options == null)
                {
                    return 0.000000001;
                }
                double accuracy = GetDouble(options, "GetAccuracy", "Accuracy");
                if (accuracy <= 0)
                {
                    return 0.000000001;
                }
                object displayToken = InvokeOrRead(options, "GetUnitTypeId", "DisplayUnits");
                if (displayToken == null)
                {
                    return Math.Max(0.000000001, accuracy * 0.5);
                }
                Type displayType = displayToken.GetType();
                System.Reflection.MethodInfo convert = typeof(UnitUtils).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                    .FirstOrDefault(item => item.Name == "ConvertToInternalUnits"
                        && item.GetParameters().Length == 2
                        && item.GetParameters()[0].ParameterType == typeof(double)
                        && item.GetParameters()[1].ParameterType == displayType);
                if (convert == null)
                {
                    return 0.000000001;
                }
                double internalValue = Math.Abs((double)convert.Invoke(null, new object[] { accuracy * 0.5, displayToken }));
                return Math.Max(0.000000001, internalValue);
            }
            catch
            {
                return 0.000000001;
            }
        }

        /// <summary>
        /// Uses the 4- or 5-parameter Format overload for the token type and passes true for each
        /// trailing bool. A null or whitespace result counts as failure, and any exception returns
        /// false.
        /// </summary>
        public static bool TryFormat(Document document, string specToken, double value, out string text)
        {
            text = null;
            try
            {
                Type tokenType;
                object unitToken;
                if (document == null || double.IsNaN(value) || double.IsInfinity(value) || !TryCreateUnitToken(specToken, out tokenType, out unitToken))
                {
                    return false;
                }
                System.Reflection.MethodInfo method = typeof(UnitFormatUtils).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).FirstOrDefault(delegate(System.Reflection.MethodInfo candidate)
                {
                    System.Reflection.ParameterInfo[] parameters = candidate.GetParameters();
                    return candidate.Name == "Format"
                        && (parameters.Length == 4 || parameters.Length == 5)
                        && parameters[0].ParameterType == typeof(Units)
                        && parameters[1].ParameterType == tokenType
                        && parameters[2].ParameterType == typeof(double)
                        && parameters.Skip(3).All(delegate(System.Reflection.ParameterInfo parameter) { return parameter.ParameterType == typeof(bool); });
                });
                if (method == null)
                {
                    return false;
                }
                System.Reflection.ParameterInfo[] selected = method.GetParameters();
                object[] arguments = selected.Length == 4
                    ? new object[] { document.GetUnits(), unitToken, value, true }
                    : new object[] { document.GetUnits(), unitToken, value, true, true };
                text = method.Invoke(null, arguments) as string;
                return !string.IsNullOrWhiteSpace(text);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the TypeId string through reflection, returning an empty string when the object or
        /// property is missing.
        /// </summary>
        private static string GetForgeTypeId(object forge)
        {
            if (forge == null)
            {
                return string.Empty;
            }
            System.Reflection.PropertyInfo property = forge.GetType().GetProperty("TypeId");
            object value = property == null ? null : property.GetValue(forge, null);
            return value == null ? string.Empty : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Turns a stored token back into an API unit object, resolving the types by name from the
        /// Revit API assembly. "forge:" builds a ForgeTypeId from the remaining text. "legacy:"
        /// parses the number after the prefix into a UnitType value. Any other prefix fails.
        /// </summary>
        private static bool TryCreateUnitToken(string token, out Type type, out object value)
        {
            type = null;
            value = null;
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }
            System.Reflection.Assembly revitApi = typeof(Document).Assembly;
            if (token.StartsWith("forge:", StringComparison.Ordinal))
            {
                type = revitApi.GetType("Autodesk.Revit.DB.ForgeTypeId");
                if (type == null)
                {
                    return false;
                }
                // Substring(6) drops the "forge:" prefix and passes the rest to the ForgeTypeId
                // constructor.
                value = Activator.CreateInstance(type, token.Substring(6));
                return value != null;
            }
            if (token.StartsWith("legacy:", StringComparison.Ordinal))
            {
                type = revitApi.GetType("Autodesk.Revit.DB.UnitType");
                // The search starts after "legacy:", so a name suffix such as ":<enum name>" from
                // GetDataTypeToken is cut off. For example, "legacy:7:<name>" and "legacy:7" both
                // yield 7.
                int separator = token.IndexOf(':', 7);
                string number = separator < 0 ? token.Substring(7) : token.Substring(7, separator - 7);
                int enumValue;
                if (type == null || !int.TryParse(number, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out enumValue))
                {
                    return false;
                }
                value = Enum.ToObject(type, enumValue);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns 0 when neither member exists, which GetToleranceInternal treats as no usable
        /// accuracy.
        /// </summary>
        private static double GetDouble(object target, string methodName, string propertyName)
        {
            object value = InvokeOrRead(target, methodName, propertyName);
            return value == null ? 0 : Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The parameterless method takes priority over the property, matching the newer and older
        /// shapes of the same API. It returns null when neither exists.
        /// </summary>
        private static object InvokeOrRead(object target, string methodName, string propertyName)
        {
            System.Reflection.MethodInfo method = target.GetType().GetMethod(methodName, Type.EmptyTypes);
            if (method != null)
            {
                return method.Invoke(target, null);
            }
            System.Reflection.PropertyInfo property = target.GetType().GetProperty(propertyName);
            return property == null ? null : property.GetValue(target, null);
        }
    }
}
