/*
 * Lets a modeless exporter window run inside Revit. It builds a hashed reference for the current
 * model, decides whether two Document handles are the same live document, and opens Revit's DWG
 * setup editor while watching it until it closes. It also queues window actions through one
 * ExternalEvent and owns the host event subscriptions, with teardown that can be retried. Callers
 * enter through SmartExporterSelectionEntry: it attaches the lifecycle module, then
 * SmartExporterWindowManager opens or reuses the form and its dispatcher, and export requests run
 * under a progress form. Shared state lives in static fields of the module and the manager.
 * Teardown goes in order: close the window, dispose the dispatcher only once no native event is
 * pending, then detach events with Idling last, so idle callbacks can keep retrying cleanup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Turns a Revit document into a handoff reference whose hash stays the same across sessions
    /// for the same model and Revit version number.
    /// </summary>
    internal static class SmartExporterModelReference
    {
        /// <summary>
        /// Members that may be missing from the loaded Revit API are found by reflection. A cloud
        /// model needs its project GUID, model GUID and region, and throws if any is missing; every
        /// other model is keyed by its file path.
        /// </summary>
        internal static ZENTANOR.Contracts.ExportHandoff.ExportModelReference Capture(Document document)
        {
            string revitVersion = document.Application.VersionNumber;
            // If the API has no IsModelInCloud property, the lookup returns null and the document
            // is handled as a file-based model.
            PropertyInfo cloudProperty = document.GetType().GetProperty("IsModelInCloud");
            if (cloudProperty != null && Convert.ToBoolean(cloudProperty.GetValue(document, null))) {
                MethodInfo cloudMethod = document.GetType().GetMethod("GetCloudModelPath", Type.EmptyTypes);
                // A missing GetCloudModelPath method leaves cloudPath null, which reaches the
                // throw below rather than falling back to the file path.
                object cloudPath = cloudMethod == null ? null : cloudMethod.Invoke(document, null);
                if (cloudPath == null) {
                    throw new InvalidOperationException("This Revit API cannot provide the cloud model launch reference.");
                }

                string projectId = ReadGuid(cloudPath, "GetProjectGUID");
                string modelId = ReadGuid(cloudPath, "GetModelGUID");
                // Region is tried first and CloudRegion second; the first non-blank value wins,
                // and an empty result is rejected just below.
                string region = ReadString(cloudPath, "Region", "CloudRegion");
                if (string.IsNullOrWhiteSpace(region)) {
                    throw new InvalidOperationException("The cloud region is unavailable in this Revit API. A stable cloud handoff cannot be created.");
                }

                // The hash key joins region, project, model and Revit version, so the same cloud
                // model opened in another Revit version gets a different key. The file path
                // argument is left empty for cloud models.
                return new ZENTANOR.Contracts.ExportHandoff.ExportModelReference(
                    "AccCloudModel",
                    string.Empty,
                    region,
                    projectId,
                    modelId,
                    Hash("ACC|" + region + "|" + projectId + "|" + modelId + "|R" + revitVersion),
                    document.Title);
            }

            // PathName can be null for a document that has never been saved, so it is turned into
            // an empty string before trimming.
            string filePath = document.PathName ?? string.Empty;
            // A workshared local copy is keyed by its central model path, so every user's local
            // copy of one central model hashes the same way.
            if (document.IsWorkshared) {
                ModelPath centralPath = document.GetWorksharingCentralModelPath();
                if (centralPath != null) {
                    filePath = ModelPathUtils.ConvertModelPathToUserVisiblePath(centralPath);
                }
            }
            // Normalizing removes differences that do not matter. For example, "
            // //srv/share/Model.rvt/ " becomes "\\SRV\SHARE\MODEL.RVT", and the same text with
            // backslashes or other letter case gives the same hash.
            string normalized = filePath.Trim().Replace('/', '\\').TrimEnd('\\').ToUpperInvariant();
            return new ZENTANOR.Contracts.ExportHandoff.ExportModelReference(
                "NetworkFile",
                filePath,
                string.Empty,
                string.Empty,
                string.Empty,
                Hash(normalized + "|R" + revitVersion),
                document.Title);
        }

        /// <summary>
        /// Calls a parameterless GUID getter by reflection. A missing method, a non-Guid result and
        /// Guid.Empty all throw, and the result is formatted as 32 hex digits with hyphens.
        /// </summary>
        private static string ReadGuid(object path, string name)
        {
            MethodInfo method = path.GetType().GetMethod(name, Type.EmptyTypes);
            object value = method == null ? null : method.Invoke(path, null);
            if (!(value is Guid) || (Guid)value == Guid.Empty) {
                throw new InvalidOperationException("Cloud model identity is unavailable: " + name);
            }
            return ((Guid)value).ToString("D");
        }

        /// <summary>
        /// Returns the first non-blank value among the named properties, in the order given.
        /// Properties that do not exist are skipped, and an empty string means none of them had a
        /// value.
        /// </summary>
        private static string ReadString(object path, params string[] names)
        {
            foreach (string name in names) {
                PropertyInfo property = path.GetType().GetProperty(name);
                if (property == null) continue;
                string value = Convert.ToString(property.GetValue(path, null));
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return string.Empty;
        }

        /// <summary>
        /// SHA-256 over the UTF-8 bytes, written as lowercase hex, so every result is 64 characters
        /// long.
        /// </summary>
        private static string Hash(string value)
        {
            using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create()) {
                StringBuilder builder = new StringBuilder();
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);
                foreach (byte b in sha256.ComputeHash(bytes)) {
                    builder.Append(b.ToString("x2"));
                }
                return builder.ToString();
            }
        }
    }
}

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Identity check shared by every component that holds on to a Document across callbacks.
    /// </summary>
    internal static class SmartExporterDocumentIdentity
    {
        // A non-null document that is the same Revit API object and still valid.
        // PathName, Title and GUIDs must never substitute for current validity.
        public static bool Matches(Document expected, Document active)
        {
            // IsValidObject is checked before Equals, so a closed document fails the check instead
            // of being compared.
            return expected != null && active != null &&
                expected.IsValidObject && active.IsValidObject &&
                expected.Equals(active);
        }
    }
}


namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Opens Revit's DWG export setup editor by posting its command, and reports once when that
    /// editor has finished or failed. The completed callback gets null on success or the exception
    /// on failure.
    /// </summary>
    internal sealed class SmartExporterDwgSetupSession : IDisposable
    {
        private readonly UIApplication application;
        private readonly Document document;
        /// <summary>
        /// Called once from OnIdling after the session has disposed itself. Open failures are
        /// thrown to the caller instead.
        /// </summary>
        private readonly Action<Exception> completed;
        private RevitCommandId command;
        private AddInCommandBinding binding;
        /// <summary>
        /// Set by BeforeExecuted; proves that Revit actually began the posted command and did not
        /// just accept the post.
        /// </summary>
        private bool started;
        private bool disposed;
        // The startup grace is intentionally time based. A slower Revit UI thread
        // may delay the native command callback/dialog while the host remains
        // responsive. This watchdog never touches the host's ExternalEvent state.
        private readonly System.Diagnostics.Stopwatch pending = new System.Diagnostics.Stopwatch();

        internal SmartExporterDwgSetupSession(
            UIApplication application, Document document, Action<Exception> completed)
        {
            this.application = application;
            this.document = document;
            this.completed = completed;
        }

        /// <summary>
        /// Can be used once per instance. The binding and handlers are attached before PostCommand
        /// so BeforeExecuted cannot fire unobserved. Any failure disposes what was attached and
        /// rethrows, and completed is not called on that path.
        /// </summary>
        internal void Open()
        {
            if (disposed || command != null) {
                throw new InvalidOperationException("DWG setup is already open or closed.");
            }
            if (application.ActiveUIDocument == null ||
                !SmartExporterDocumentIdentity.Matches(document, application.ActiveUIDocument.Document)) {
                throw new InvalidOperationException("Return to the exporter's Revit document before editing DWG setups.");
            }

            // CanHaveBinding is required because CreateAddInCommandBinding is used below, and
            // CanPostCommand is false while another command is running.
            command = RevitCommandId.LookupPostableCommandId(PostableCommand.DWGExportSetup);
            if (command == null || !command.CanHaveBinding ||
                !application.CanPostCommand(command)) {
                throw new InvalidOperationException(
                    "Revit's DWG export setup editor is not available right now. Finish the current Revit command and retry.");
            }

            try {
                binding = application.CreateAddInCommandBinding(command);
                binding.BeforeExecuted += BeforeExecuted;
                application.Idling += OnIdling;
                pending.Start();
                application.PostCommand(command);
            } catch {
                Dispose();
                throw;
            }
        }

        private void BeforeExecuted(object sender, BeforeExecutedEventArgs args)
        {
            started = true;
        }

        /// <summary>
        /// Runs on every idle until it finishes. It fails if the document changed, waits up to 10
        /// seconds for the command to start, and treats the command becoming postable again as the
        /// editor having closed. For example, with no BeforeExecuted, idles at 3 s and 9 s return,
        /// and the first idle at or after 10 s reports failure.
        /// </summary>
        private void OnIdling(object sender, IdlingEventArgs args)
        {
            if (disposed) return;
            Exception failure = null;
            try {
                if (!document.IsValidObject || application.ActiveUIDocument == null ||
                    !SmartExporterDocumentIdentity.Matches(document, application.ActiveUIDocument.Document)) {
                    throw new InvalidOperationException("The exporter's Revit document changed or closed.");
                }
                if (!started) {
                    if (pending.Elapsed.TotalSeconds < 10) return;
                    throw new InvalidOperationException(
                        "Revit did not open the DWG setup editor. Finish the current Revit command and retry.");
                }
                // While the editor is open, Revit cannot take the command again, so this waits.
                // Once it can, execution falls through to dispose and completes with a null
                // failure.
                if (!application.CanPostCommand(command)) return;
            } catch (Exception error) {
                failure = error;
            }

            // Disposing first detaches Idling before the callback runs, so this handler cannot run
            // again. A cleanup error is reported only when no earlier failure exists.
            try {
                Dispose();
            } catch (Exception cleanupError) {
                if (failure == null) failure = cleanupError;
            }
            try {
                completed(failure);
            } catch {
                // A callback in an API idle event must never escape to Revit.
            }
        }

        /// <summary>
        /// Idempotent. Unsubscribing Idling stops any further OnIdling calls, and the binding is
        /// removed through the command id it was created from.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            pending.Stop();
            application.Idling -= OnIdling;
            if (binding != null) {
                binding.BeforeExecuted -= BeforeExecuted;
                application.RemoveAddInCommandBinding(command);
                binding = null;
            }
        }
    }
}

namespace Rocks.ArrayFamilyByPath
{
    // Marshals exporter actions onto the Revit API thread. A Revit handle can enter
    // here only inside the original queued callback. Native rejection is a
    // contained failure: every waiting action is failed and the queue is cleared.
    internal sealed class SmartExporterExternalEventDispatcher :
        IExternalEventHandler, ISmartExporterRevitDispatcher, IDisposable
    {
        /// <summary>
        /// Captured when the dispatcher is created. Every drained action checks it against the
        /// active document before running.
        /// </summary>
        private readonly Document expectedDocument;
        private ExternalEvent externalEvent;
        private readonly Queue<PendingAction> queue = new Queue<PendingAction>();
        /// <summary>
        /// running guards against re-entering Drain; nativePending is true from an accepted Raise
        /// until Execute runs; stopping and disposed refuse new posts.
        /// </summary>
        private bool running, stopping, disposed, nativePending;
        /// <summary>
        /// Lets callers see that work is still in flight, whether queued, running or waiting on
        /// Revit.
        /// </summary>
        internal bool HasPendingWork { get { return running || nativePending || queue.Count > 0; } }
        internal Document ExpectedDocument { get { return expectedDocument; } }

        internal SmartExporterExternalEventDispatcher(Document document)
        {
            expectedDocument = document;
            // Never Raise until the single native ExternalEvent object has been created.
            externalEvent = ExternalEvent.Create(this);
        }

        /// <summary>
        /// Enqueues first and then raises the native event. One raise serves everything queued, so
        /// a Pending result counts as success. Once 2048 actions are waiting, the next post is
        /// refused through onError instead of an exception.
        /// </summary>
        public void Post(Action action, Action<Exception> onError)
        {
            if (action == null) throw new ArgumentNullException(
                "action");
            if (stopping || disposed) {
                // Refusals go through onError and are not thrown. A null onError means the refusal
                // is dropped without notice.
                if (onError != null) onError(new ObjectDisposedException(GetName()));
                return;
            }
            if (queue.Count >= 2048) {
                if (onError != null) onError(new InvalidOperationException("Exporter request queue limit reached."));
                return;
            }
            queue.Enqueue(new PendingAction { Action = action, Error = onError });
            try {
                ExternalEventRequest result = externalEvent.Raise();
                if (result != ExternalEventRequest.Accepted &&
                    result != ExternalEventRequest.Pending) {
                    // Raise returns a status instead of throwing on refusal, so a refused status
                    // is turned into an exception and fails the whole queue below.
                    throw new InvalidOperationException("Revit did not accept the exporter request.");
                }
                nativePending = true;
            } catch (Exception error) {
                FailPending(error);
            }
        }

        /// <summary>
        /// The queue is copied and cleared before any callback runs, so an error callback that
        /// posts again queues a fresh item instead of being failed by this pass.
        /// </summary>
        private void FailPending(Exception error)
        {
            PendingAction[] pending = queue.ToArray();
            queue.Clear();
            foreach (PendingAction item in pending) {
                if (item.Error != null) item.Error(error);
            }
        }

        public string GetName() { return "BRIVOTO Exporter 1.9.21 API dispatcher"; }
        /// <summary>
        /// nativePending is cleared before draining, so if Drain leaves items behind, OnIdle is
        /// allowed to continue them.
        /// </summary>
        public void Execute(UIApplication app)
        {
            nativePending = false;
            Drain(app);
        }

        // Some host callback contexts return to Idling without invoking Execute.
        // Use that supported API reentry point to continue the same queue.
        internal void OnIdle(UIApplication app)
        {
            // Runs only when no native raise is outstanding and nothing is draining, so items are
            // never run twice from two entry points.
            if (!nativePending && !running && !stopping && queue.Count > 0) Drain(app);
        }

        /// <summary>
        /// Runs a batch: always at least one action, then more while fewer than 8 have run and
        /// under 25 ms have passed. For example, with actions of 10 ms each, three run and the rest
        /// wait for the next idle or Execute.
        /// </summary>
        private void Drain(UIApplication app)
        {
            if (running || stopping || disposed) return;
            running = true;
            try {
                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                int drained = 0;
                while (queue.Count > 0 && (drained == 0 || (drained < 8 && sw.ElapsedMilliseconds < 25))) {
                    PendingAction next = queue.Dequeue();
                    drained++;
                    try {
                        // The document is checked for every action, not once per batch, so actions
                        // queued before a switch to another document fail one by one through their
                        // own error callbacks.
                        if (app == null || app.ActiveUIDocument == null ||
                            !SmartExporterDocumentIdentity.Matches(expectedDocument, app.ActiveUIDocument.Document)) {
                            throw new InvalidOperationException("The original exporter document is no longer current.");
                        }
                        next.Action();
                    } catch (Exception error) {
                        if (next.Error != null) next.Error(error);
                    }
                }
            } finally { running = false; }
        }
        /// <summary>
        /// Queued actions are dropped without their error callbacks being called, and later posts
        /// are refused with ObjectDisposedException.
        /// </summary>
        internal void RequestStop()
        {
            // Do not dispose or retain native handles. The API context executing
            // the teardown decides it in TryDisposeInApiContext.
            stopping = true;
            queue.Clear();
        }

        // Must only be called from a Revit API context. A pending or running
        // native event is never disposed.
        internal bool TryDisposeInApiContext()
        {
            // Stop is requested even when disposal is deferred, so nothing new can be queued while
            // the caller retries. A false result means the native event is still running or
            // pending and must not be disposed yet.
            RequestStop();
            if (disposed) return true;
            if (running || (externalEvent != null && externalEvent.IsPending)) return false;
            nativePending = false;
            if (externalEvent != null) externalEvent.Dispose();
            externalEvent = null;
            disposed = true;
            return true;
        }
        /// <summary>
        /// Throws instead of returning false, so callers that must retry use
        /// TryDisposeInApiContext.
        /// </summary>
        public void Dispose()
        {
            if (!TryDisposeInApiContext()) throw new InvalidOperationException("Exporter callbacks are draining; retry cleanup in API context.");
        }

        /// <summary>
        /// One queued unit of work together with its optional error callback.
        /// </summary>
        private sealed class PendingAction
        {
            internal Action Action;
            internal Action<Exception> Error;
        }
    }
}

namespace Rocks.ArrayFamilyByPath
{
    // Application-level exporter lifecycle: owns host events, fail-closed
    // cleanup and idempotent release.
    public static class SmartExporterModelessModule
    {
        /// <summary>
        /// Each of the four subscription flags is set only after its += succeeds and cleared only
        /// after its -= succeeds, so Shutdown detaches exactly what is attached and can resume
        /// after a partial failure.
        /// </summary>
        private static UIControlledApplication owner;
        private static bool initialized, idle, closing, changed, activated;
        /// <summary>
        /// Volatile because other code reads it through CleanupPending to decide quiescence; it
        /// stays true until every subscription is gone.
        /// </summary>
        private static volatile bool cleanupRequested;
        internal static bool CleanupPending { get { return cleanupRequested; } }

        /// <summary>
        /// Idempotent for the same application object. A different application, or an owner left
        /// behind by unfinished cleanup, is refused so two lifecycles never share these static
        /// handlers.
        /// </summary>
        public static void Initialize(UIControlledApplication application)
        {
            if (application == null) throw new ArgumentNullException(
                "application");
            if (cleanupRequested) throw new InvalidOperationException("Previous lifecycle cleanup is pending.");
            if (initialized) {
                if (!object.ReferenceEquals(owner, application)) throw new InvalidOperationException("Exporter lifecycle is attached to another application.");
                return;
            }
            if (owner != null) throw new InvalidOperationException("Previous lifecycle cleanup is pending. Stop and retry.");
            owner = application;
            try {
                application.Idling += OnLifecycleIdle; idle = true;
                application.ControlledApplication.DocumentClosing += OnDocumentClosing; closing = true;
                application.ControlledApplication.DocumentChanged += OnDocumentChanged; changed = true;
                application.ViewActivated += OnViewActivated; activated = true;
                initialized = true;
            } catch {
                cleanupRequested = true;
                // Attempt the API-safe teardown even when initialization itself
                // failed; the original error is always rethrown.
                try { Shutdown(application); } catch { }
                throw;
            }
        }
        /// <summary>
        /// A null application skips the owner check, which StopInApiContext relies on. Ownership
        /// and flags are reset only after all four handlers are detached. If several detaches fail,
        /// the last error is the one wrapped.
        /// </summary>
        public static void Shutdown(UIControlledApplication application)
        {
            if (application != null && owner != null && !object.ReferenceEquals(application, owner)) throw new InvalidOperationException("Lifecycle owner mismatch.");
            cleanupRequested = true;
            // Close the window and its dispatcher before detaching host events.
            SmartExporterWindowManager.Shutdown();
            UIControlledApplication app = owner;
            Exception pending = null;
            if (app != null) {
                // Detach every owned host callback. If the host refuses, keep
                // the flag so the lifecycle idle retries later.
                if (activated) { try { app.ViewActivated -= OnViewActivated; activated = false; } catch (Exception detachError) { pending = detachError; } }
                if (changed) { try { app.ControlledApplication.DocumentChanged -= OnDocumentChanged; changed = false; } catch (Exception detachError) { pending = detachError; } }
                if (closing) { try { app.ControlledApplication.DocumentClosing -= OnDocumentClosing; closing = false; } catch (Exception detachError) { pending = detachError; } }
                // The lifecycle idle may be the only supported API reentry point.
                // Keep it until every upstream callback is proven gone, then
                // detach it last.
                if (!activated && !changed && !closing && idle) {
                    try { app.Idling -= OnLifecycleIdle; idle = false; } catch (Exception detachError) { pending = detachError; }
                }
            }
            if (!activated && !changed && !closing && !idle) { owner = null; initialized = false; cleanupRequested = false; }
            if (pending != null) throw new InvalidOperationException("Exporter lifecycle cleanup is pending.", pending);
        }
        private static void OnLifecycleIdle(object sender, IdlingEventArgs e)
        {
            // Errors are swallowed because they must not escape an idle event; the flags left set
            // make the next idle try again.
            if (cleanupRequested) { try { Shutdown(owner); } catch { } }
        }
        private static void OnDocumentClosing(object sender, DocumentClosingEventArgs args)
        { SmartExporterWindowManager.OnDocumentClosing(args == null ? null : args.Document); }
        private static void OnDocumentChanged(object sender, DocumentChangedEventArgs args)
        {
            // Deleted elements can no longer be looked up, so any deletion is always forwarded.
            // All is true on an empty list, so the Count check stops an empty change from being
            // skipped.
            if (args != null && args.GetDeletedElementIds().Count == 0) {
                // Changes that only add or modify DataStorage elements do not
                // invalidate the export cache.
                Document document = args.GetDocument();
                // For example, adding one DataStorage and modifying another returns early, but
                // also modifying a wall in that change forwards it.
                List<ElementId> touched = args.GetAddedElementIds()
                    .Concat(args.GetModifiedElementIds()).ToList();
                if (touched.Count > 0 && touched.All(id => document.GetElement(id) is DataStorage)) return;
            }
            SmartExporterWindowManager.OnDocumentChanged(args == null ? null : args.GetDocument());
        }
        private static void OnViewActivated(object sender, ViewActivatedEventArgs args)
        {
            SmartExporterWindowManager.OnViewActivated(args == null || args.CurrentActiveView == null ? null : args.CurrentActiveView.Document);
        }
    }
}

namespace Rocks.ArrayFamilyByPath
{
    // Frozen host-call surface. Defaults and helpers are not external API.
    public static class SmartExporterSelectionEntry
    {
        /// <summary>
        /// Default until ConfigureHostProductVersion accepts a value; it is only replaced with a
        /// version parsed from the host.
        /// </summary>
        internal static string HostProductVersion = "Host version unavailable";

        // Accepts only a version with at least three components. Never invent a
        // user-visible release revision.
        public static void ConfigureHostProductVersion(string version)
        {
            Version parsed;
            if (!Version.TryParse(version, out parsed) || parsed.Build < 0) throw new ArgumentException("A three-component host product version is required.");
            string value = parsed.Major.ToString() + "." + parsed.Minor.ToString() + "." + parsed.Build.ToString();
            // Setting the same value again is allowed at any time; a different value only while
            // the window manager is released.
            if (!SmartExporterWindowManager.IsQuiescent && HostProductVersion != value)
                throw new InvalidOperationException("Cannot change host version while exporter is open.");
            HostProductVersion = value;
        }
        /// <summary>
        /// Checks run in order: null arguments, size, blank ids, then the active document, all
        /// before the window manager changes anything. The size limit is applied before duplicates
        /// are removed.
        /// </summary>
        public static void OpenSelection(UIApplication application, Document expectedDocument, string[] uniqueIds)
        {
            if (application == null || expectedDocument == null || uniqueIds == null) throw new ArgumentNullException(
                "application/document/uniqueIds");
            if (uniqueIds.Length > 16384)
                throw new ArgumentException("Selection exceeds16384 items; nothing was truncated.");
            // Complete and validate the argument before any lifecycle/window
            // mutation. An empty identity must fail closed.
            foreach (string id in uniqueIds) {
                if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException(
                    "Selection contains an empty identity.");
            }
            // A selection belongs to one document.
            if (application.ActiveUIDocument == null || !SmartExporterDocumentIdentity.Matches(
                    expectedDocument, application.ActiveUIDocument.Document))
                throw new InvalidOperationException("Browser selection belongs to another or closed document.");
            // The window gets its own copy, so later edits to the caller's array do not reach the
            // selection.
            SmartExporterWindowManager.ShowSelection(application, expectedDocument, (string[])uniqueIds.Clone());
        }
        public static void StartAttached(UIControlledApplication application)
        { SmartExporterModelessModule.Initialize(application); }
        public static void StopAttached(UIControlledApplication application)
        { SmartExporterModelessModule.Shutdown(application); }
        /// <summary>
        /// Quiescent only when the window manager has released its resources and the lifecycle
        /// module has no detach left to retry.
        /// </summary>
        public static bool IsQuiescent()
        { return SmartExporterWindowManager.IsQuiescent && !SmartExporterModelessModule.CleanupPending; }
        /// <summary>
        /// Shutdown already stops the window manager. Asking it again reports whether it actually
        /// reached released, and a false result can be polled again after the next idle.
        /// </summary>
        public static bool StopInApiContext()
        {
            // Complete lifecycle detach and final Dispose before reporting
            // quiescence; a false result must stay pollable for the host.
            try { SmartExporterModelessModule.Shutdown(null); }
            catch { return false; }
            return SmartExporterWindowManager.StopInApiContext();
        }
    }
}

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Holds the single exporter window and its dispatcher as static state. They are created
    /// together in Open and released together in Cleanup; released marks that nothing is attached.
    /// </summary>
    internal static class SmartExporterWindowManager
    {
        private static SmartExporterForm window;
        private static SmartExporterExternalEventDispatcher dispatcher;
        private static UIApplication uiApplication;
        /// <summary>
        /// True for the whole synchronous export. Cleanup returns early while it is set, so
        /// teardown waits until the export returns.
        /// </summary>
        private static bool executing;
        // Set while the window and dispatcher are torn down. It stays true until
        // every API event and the native dispatcher are detached.
        private static bool stopping;
        private static bool idleSubscribed, changedSubscribed, closingSubscribed, viewSubscribed;
        /// <summary>
        /// Starts true and becomes false at the start of Open, so a partial Open is still cleaned
        /// up. It is volatile because IsQuiescent is read from outside.
        /// </summary>
        private static volatile bool released = true;
        internal static bool IsQuiescent { get { return released; } }
        /// <summary>
        /// Incremented for each applied browser selection, so each selection carries a higher
        /// number than the one before.
        /// </summary>
        private static int selectionGeneration;
        // Session-scoped export model cache, kept only while the same document
        // stays open.
        private static SmartExporterDocumentCache sessionCache;

        public static void ShowOrActivate(UIApplication app) { Open(app, null, null); }
        internal static void ShowSelection(UIApplication app, Document document, string[] ids)
        { Open(app, document, ids); }
        /// <summary>
        /// Order matters: check the document and busy state first, then reuse a live form for the
        /// same document, then release any earlier instance, and only then subscribe and create.
        /// </summary>
        private static void Open(UIApplication app, Document expected, string[] ids)
        {
            // A stale document must fail before any window or state changes.
            if (app == null || app.ActiveUIDocument == null) throw new InvalidOperationException("Open a Revit document first.");
            Document currentDocument = app.ActiveUIDocument.Document;
            if (expected != null && !SmartExporterDocumentIdentity.Matches(expected, currentDocument))
                throw new InvalidOperationException("The browser document changed.");
            if (executing || stopping) throw new InvalidOperationException("Exporter is busy or draining. Retry when idle.");
            // A visible form already subscribes to and marshals through a live
            // native dispatcher. It must activate the same form instead of
            // disposing/replacing a queue that Execute may borrow this instant.
            if (window != null && !window.IsDisposed && dispatcher != null &&
                SmartExporterDocumentIdentity.Matches(dispatcher.ExpectedDocument, currentDocument)) {
                // For example, a second browser selection in the same document goes to the
                // existing form with the next generation number and restores it, and no new
                // dispatcher is created.
                if (ids != null) window.ApplyExactBrowserSelection(new ExactExportSelection(currentDocument, ids, ++selectionGeneration));
                Restore();
                return;
            }
            // Reached when the live form belongs to another document or is gone; the old window
            // and dispatcher must be fully released before new ones exist.
            if (!released) {
                // Stop is the supported fence; never replace a dispatcher whose
                // native owner can still post.
                StopInApiContext();
                if (!released) throw new InvalidOperationException("Previous exporter resources are still draining.");
            }
            // Marking the manager not released before subscribing lets Cleanup undo a subscription
            // that succeeded just before a later step throws.
            released = false;
            stopping = false;
            uiApplication = app;
            try {
                app.Idling += OnIdle; idleSubscribed = true;
                app.Application.DocumentChanged += Changed; changedSubscribed = true;
                app.Application.DocumentClosing += Closing; closingSubscribed = true;
                app.ViewActivated += Activated; viewSubscribed = true;
                dispatcher = new SmartExporterExternalEventDispatcher(currentDocument);
                // The cache is reused only for the same live document, so reopening the window
                // keeps work already cached for that model.
                if (sessionCache == null ||
                    !SmartExporterDocumentIdentity.Matches(sessionCache.DocumentIdentity, currentDocument))
                    sessionCache = new SmartExporterDocumentCache(currentDocument);
                window = new SmartExporterForm(
                    currentDocument, SmartExporterSessionSettings.Load(currentDocument), dispatcher, sessionCache);
                window.ExportRequested += ExecuteRequest;
                // Closing the form does not tear down directly. It sets stopping, and the next
                // OnIdle runs TryCleanup.
                window.FormClosed += delegate { stopping = true; };
                if (ids != null) window.ApplyExactBrowserSelection(
                    new ExactExportSelection(currentDocument, ids, ++selectionGeneration));
                // The owner handle keeps the modeless form tied to Revit's main window.
                window.Show(new Owner(app.MainWindowHandle));
                window.Activate();
            } catch {
                // When Open fails, stopping is set and cleanup is tried before rethrowing. If
                // cleanup cannot finish, released stays false and later callbacks retry.
                stopping = true; TryCleanup(); throw;
            }
        }

        /// <summary>
        /// Does nothing during teardown, so a finished export cannot bring back a form that is
        /// closing.
        /// </summary>
        private static void Restore()
        {
            if (stopping || window == null || window.IsDisposed) return;
            if (!window.Visible) window.Show();
            if (window.WindowState == FormWindowState.Minimized) window.WindowState = FormWindowState.Normal;
            window.Activate();
        }
        /// <summary>
        /// Ignores a request arriving mid-export or during teardown. The form is hidden while the
        /// export runs and is restored on both success and failure.
        /// </summary>
        private static void ExecuteRequest(SmartExportRequest request)
        {
            if (request == null || window == null || executing || stopping) return;
            executing = true;
            window.SetExecutionInProgress(true);
            try {
                if (uiApplication.ActiveUIDocument == null || !SmartExporterDocumentIdentity.Matches(
                        dispatcher.ExpectedDocument, uiApplication.ActiveUIDocument.Document))
                    throw new InvalidOperationException("Exporter document changed.");
                window.Hide();
                using (SmartExporterProgressForm progress = new SmartExporterProgressForm()) {
                    progress.Run(new Owner(uiApplication.MainWindowHandle), delegate(SmartExportExecutionOptions options) {
                        // Stopping the exporter also cancels the running export.
                        Func<bool> originalCancel = options.IsCancellationRequested;
                        // For example, if the exporter's document starts closing during the
                        // export, stopping becomes true and this reports cancellation even when
                        // the progress form's own check returns false.
                        options.IsCancellationRequested = delegate { return stopping || (originalCancel != null && originalCancel()); };
                        return new SmartExporterCore(window.DocumentCache).Execute(dispatcher.ExpectedDocument, request, options);
                    }, request.OutputFolder);
                }
                Restore();
            } catch (Exception error) {
                Restore();
                // The full exception text is shown in a report window owned by the exporter form.
                ZalnetraUi.ShowReport(window as IWin32Window, "BRIVOTO Exporter", "Error Details", error.ToString());
            } finally {
                executing = false;
                // Re-enables the form only if it is not being torn down; during teardown the form
                // is closed instead.
                if (window != null && !window.IsDisposed && !stopping) window.SetExecutionInProgress(false);
            }
        }
        public static void OnDocumentClosing(Document doc)
        {
            // During an export Cleanup returns at once, so the manager stays stopping and finishes
            // on a later idle.
            if (dispatcher != null && SmartExporterDocumentIdentity.Matches(dispatcher.ExpectedDocument, doc)) { stopping = true; TryCleanup(); }
            // The cache is dropped whenever its document closes, even when no window is open.
            if (sessionCache != null && sessionCache.Matches(doc)) { sessionCache = null; }
        }
        public static void OnViewActivated(Document doc)
        { if (dispatcher != null && !SmartExporterDocumentIdentity.Matches(dispatcher.ExpectedDocument, doc)) { stopping = true; TryCleanup(); } }

        // Any completed document change invalidates the session cache.
        // Ignored while exporting.
        public static void OnDocumentChanged(Document doc)
        {
            // Changes to other documents are ignored, and nothing is invalidated when no live form
            // exists.
            if (!executing && window != null && !window.IsDisposed &&
                dispatcher != null && SmartExporterDocumentIdentity.Matches(dispatcher.ExpectedDocument, doc))
                window.InvalidateDocumentCache();
        }
        /// <summary>
        /// The cache is cleared even if the stop has to be retried later.
        /// </summary>
        public static void Shutdown() { StopInApiContext(); sessionCache = null; }
        internal static bool StopInApiContext()
        {
            // Already released: only the stopping flag is reset, and success is reported.
            if (released) { stopping = false; return true; }
            // Stay stopping if a clean Dispose attempt fails. The idle,
            // document or Stop callback retries later.
            stopping = true;
            TryCleanup();
            return released;
        }
        /// <summary>
        /// Has two jobs: retry teardown once stopping is set or the form is gone, otherwise keep
        /// the dispatcher queue moving from this API context.
        /// </summary>
        private static void OnIdle(object sender, IdlingEventArgs e)
        {
            if (stopping || window == null || window.IsDisposed) { TryCleanup(); return; }
            if (dispatcher != null) dispatcher.OnIdle(uiApplication);
        }
        private static void Changed(object s, DocumentChangedEventArgs e) { OnDocumentChanged(e.GetDocument()); }
        private static void Closing(object s, DocumentClosingEventArgs e) { OnDocumentClosing(e.Document); }
        private static void Activated(object s, ViewActivatedEventArgs e) { OnViewActivated(e.CurrentActiveView == null ? null : e.CurrentActiveView.Document); }
        private static void TryCleanup()
        {
            // Cleanup failures leave the manager stopping; the next idle,
            // document or Stop callback retries.
            try { Cleanup(); } catch { }
        }
        /// <summary>
        /// The window closes first so it stops posting. If the dispatcher refuses disposal, Cleanup
        /// returns with the events still attached, and the next call skips the already-disposed
        /// form and tries the dispatcher again.
        /// </summary>
        private static void Cleanup()
        {
            if (released) return;
            if (executing) return;
            stopping = true;
            if (window != null && !window.IsDisposed) {
                window.CloseForDocumentLifecycle("Exporter is closing.");
                window.Close();
                window.Dispose();
            }
            if (dispatcher != null && !dispatcher.TryDisposeInApiContext()) return;
            if (window != null) { window.ExportRequested -= ExecuteRequest; window = null; }
            dispatcher = null;
            // Each flag is cleared only after its detach succeeds. If a detach throws, the ones
            // done stay done, and TryCleanup leaves the rest for the next attempt.
            if (changedSubscribed) { uiApplication.Application.DocumentChanged -= Changed; changedSubscribed = false; }
            if (closingSubscribed) { uiApplication.Application.DocumentClosing -= Closing; closingSubscribed = false; }
            if (viewSubscribed) { uiApplication.ViewActivated -= Activated; viewSubscribed = false; }
            // Idling is detached last because it is what drives the retries.
            if (idleSubscribed) { uiApplication.Idling -= OnIdle; idleSubscribed = false; }
            uiApplication = null;
            sessionCache = null;
            released = true; stopping = false;
        }
        /// <summary>
        /// Wraps a raw window handle so WinForms can use Revit's main window as the owner.
        /// </summary>
        private sealed class Owner : IWin32Window { internal Owner(IntPtr h) { Handle = h; } public IntPtr Handle { get; private set; } }
    }
    /// <summary>
    /// Browser selection that has been checked, removed duplicates and carries a generation number,
    /// tied to the document it came from.
    /// </summary>
    internal sealed class ExactExportSelection {
        internal readonly object Document;
        internal readonly string[] UniqueIds;
        internal readonly int Generation;
        internal ExactExportSelection(object document, IEnumerable<string> ids, int generation)
        {
            if (document == null) throw new ArgumentNullException(
                "document");
            if (ids == null) throw new ArgumentNullException(
                "ids");
            Document = document;
            // Never silently truncate a big selection. An empty or over-budget
            // input must leave existing checks unchanged.
            string[] raw = ids.Take(16385).ToArray();
            if (raw.Length > 16384)
                throw new ArgumentException(
                    "Selection exceeds16384 items; no truncated handoff was accepted.");
            if (raw.Any(string.IsNullOrWhiteSpace)) throw new ArgumentException(
                "Selection contains an empty identity; no checks were changed.");
            // Ordinal comparison removes only exact duplicates; "a" and "A" both stay.
            UniqueIds = raw.Distinct(StringComparer.Ordinal).ToArray();
            if (UniqueIds.Length > 16384)
                throw new ArgumentException("Selection exceeds16384 items; no truncated handoff was accepted.");
            Generation = generation;
        }
        /// <summary>
        /// The document is stored as object, so any value that is not a Document never owns the
        /// selection.
        /// </summary>
        internal bool Owns(object current) { return SmartExporterDocumentIdentity.Matches(Document as Document, current as Document); }
        /// <summary>
        /// Returns a new set on every call, so callers can change it without touching UniqueIds.
        /// </summary>
        internal HashSet<string> Checks() { return new HashSet<string>(UniqueIds, StringComparer.Ordinal); }
    }
}
