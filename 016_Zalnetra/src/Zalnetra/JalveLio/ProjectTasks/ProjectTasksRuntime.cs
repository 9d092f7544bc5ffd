/*
 * Runs stored project tasks inside Revit, either as Dynamo graphs or as Python runs. Requests from
 * the manager window go into a single pending slot, and a Revit external event consumes them on
 * the API thread. ProjectTasksRuntime keeps all of its state in static fields: host, form, pending
 * request, busy lease and active Python run. Handler.Execute calls Run, which re-checks the stored
 * task, its Revit version range and its local approval. Run then either calls TaskDynamo.Run
 * synchronously or starts a PythonRun that the Idling handler steps until Finish. Start must be
 * called first, and Stop refuses to run while anything is Busy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.JalveLio.ProjectTasks {
    /// <summary>
    /// Tracks which task rows are checked, keyed by task Id with ordinal comparison; anchor holds
    /// the Id of the last clicked row for shift-range selection.
    /// </summary>
    internal sealed class TaskChecks {
        internal readonly HashSet<string> Checked = new HashSet<string>(StringComparer.Ordinal);
        private string anchor;

        /// <summary>
        /// The new value is the inverse of the clicked row's state. It goes to that row alone, or
        /// with shift and a known anchor to every visible row between the anchor and the clicked
        /// row. Example: the anchor is at index 2 and the user shift-clicks an unchecked row at
        /// index 5, so rows 2 through 5 become checked.
        /// </summary>
        internal void Toggle(IList<TaskPackage> visible, int index, bool shift) {
            bool value = !Checked.Contains(visible[index].Id);
            int first = shift && anchor != null ? visible.ToList().FindIndex(t => t.Id == anchor) : index;
            // A filtered-out anchor gives FindIndex -1, so the range falls back to the clicked row
            // only.
            if (first < 0) first = index;
            for (int i = Math.Min(first, index); i <= Math.Max(first, index); i++) Set(visible[i].Id, value);
            anchor = visible[index].Id;
        }
        internal void Set(string id, bool value) { if (value) Checked.Add(id); else Checked.Remove(id); }
        /// <summary>
        /// If any row is unchecked, all rows get checked; otherwise all get unchecked. The rows are
        /// copied to a list because they are enumerated twice.
        /// </summary>
        internal void ToggleRows(IEnumerable<TaskPackage> rows) {
            var list = rows.ToList();
            bool value = list.Any(t => !Checked.Contains(t.Id));
            foreach (var task in list) Set(task.Id, value);
        }
        internal void All(IEnumerable<TaskPackage> rows, bool value) { foreach (var task in rows) Set(task.Id, value); }
        /// <summary>
        /// Clearing the anchor as well stops the next shift-click from ranging from a row of an
        /// older list.
        /// </summary>
        internal void Reset() { Checked.Clear(); anchor = null; }
    }

    /// <summary>
    /// Drives the Dynamo for Revit command through reflection on already-loaded assemblies, so
    /// Dynamo is never referenced at compile time.
    /// </summary>
    internal static class TaskDynamo {
        /// <summary>
        /// Looks only at an assembly named DynamoRevitDS that is already loaded in the AppDomain,
        /// and throws if none provides the command type.
        /// </summary>
        private static Type CommandType() {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                if (assembly.GetName().Name != "DynamoRevitDS") continue;
                Type type = assembly.GetType("Dynamo.Applications.DynamoRevit", false);
                if (type != null) return type;
            }
            throw new InvalidOperationException("The installed Dynamo engine is not initialized. Start Dynamo once, close its window, then retry.");
        }

        /// <summary>
        /// Turns any failure to find the engine into a status text instead of an exception.
        /// </summary>
        internal static string Status() { try { return "Dynamo " + CommandType().Assembly.GetName().Version; } catch { return "Dynamo not initialized"; } }

        /// <summary>
        /// Reads a public instance property by name; a missing property raises
        /// NotSupportedException instead of returning null.
        /// </summary>
        private static object Get(object target, string name) {
            PropertyInfo property = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (property == null) throw new NotSupportedException("This Dynamo version does not expose " + name + ".");
            return property.GetValue(target, null);
        }

        internal static void Run(UIApplication app, TaskPackage package, Action<string> report) {
            Type commandType = CommandType();
            string installed = commandType.Assembly.GetName().Version.ToString();
            if (!string.IsNullOrWhiteSpace(package.DynamoVersion) && !installed.StartsWith(package.DynamoVersion + ".", StringComparison.Ordinal) && installed != package.DynamoVersion)
                throw new InvalidOperationException("Task requires Dynamo " + package.DynamoVersion + "; installed " + installed + ".");
            PropertyInfo shared = commandType.GetProperty("RevitDynamoModel", BindingFlags.Static | BindingFlags.Public);
            Type commandDataType = commandType.Assembly.GetType("Dynamo.Applications.DynamoRevitCommandData", true);
            MethodInfo executeInfo = commandType.GetMethod("ExecuteCommand", new Type[] { commandDataType });
            // The static model property must be writable because the finally block clears it after
            // shutdown.
            if (shared == null || !shared.CanWrite || executeInfo == null) throw new NotSupportedException("Unsupported Dynamo headless launch contract.");
            object before = shared.GetValue(null, null);
            // An existing model is tolerated only when it has already asked to shut down.
            if (before != null && !Convert.ToBoolean(Get(before, "ShutdownRequested"))) throw new InvalidOperationException("Another Dynamo session is active. Close it before running this task.");
            Document document = app.ActiveUIDocument.Document;
            // IsModifiable is true while a transaction is open, so this requires a writable
            // document with no transaction in progress.
            if (document.IsReadOnly || document.IsModifiable) throw new InvalidOperationException("An idle writable project is required.");
            // Extracts the package files to a run folder, which the innermost finally removes
            // whatever the outcome.
            string extraction = TaskStorage.Materialize(package);
            object revit = null;
            // Every transaction Dynamo makes lands inside this group, so the task either becomes
            // one undo entry through Assimilate or is rolled back as a whole.
            using (TransactionGroup group = new TransactionGroup(document, "ZENTANOR task: " + package.Name)) {
                try {
                    if (group.Start() != TransactionStatus.Started) throw new InvalidOperationException("Cannot start task changes.");
                    object data = Activator.CreateInstance(commandDataType);
                    commandDataType.GetProperty("Application").SetValue(data, app, null);
                    // Journal entries set the entry file, converted from forward slashes, under
                    // the extraction folder, and mark the run as automated and without UI.
                    commandDataType.GetProperty("JournalData").SetValue(data, new Dictionary<string, string>() {
                        { "dynShowUI", "false" }, { "dynAutomation", "true" },
                        { "dynPath", Path.Combine(extraction, package.Entry.Replace('/', Path.DirectorySeparatorChar)) },
                        { "dynPathExecute", "true" }, { "dynForceManualRun", "true" },
                        { "dynModelShutDown", "true" }, { "dynPathCheckExisting", "false" }
                    }, null);
                    object command = Activator.CreateInstance(commandType);
                    Result result = (Result)executeInfo.Invoke(command, new[] { data });
                    // The static model is read only after ExecuteCommand, because the command is
                    // what creates it.
                    revit = shared.GetValue(null, null);
                    if (result != Result.Succeeded || revit == null) throw new InvalidOperationException("Dynamo could not run this task.");
                    object workspace = Get(revit, "CurrentWorkspace");
                    if (workspace == null || !Convert.ToBoolean(Get(workspace, "HasRunWithoutCrash"))) throw new InvalidOperationException("Dynamo did not report a completed evaluation.");
                    // A DummyNode, or any node whose State text contains Error or Warning, fails
                    // the run. The throw leaves the group Started, so the finally block rolls it
                    // back.
                    foreach (object node in (System.Collections.IEnumerable)Get(workspace, "Nodes")) {
                        string state = Convert.ToString(Get(node, "State"));
                        if (node.GetType().Name == "DummyNode" || state.IndexOf("Error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            state.IndexOf("Warning", StringComparison.OrdinalIgnoreCase) >= 0)
                            throw new InvalidOperationException("Dynamo node requires attention: " + Convert.ToString(Get(node, "Name")) + " (" + state + "). Check installed packages and graph inputs.");
                    }
                    // Dynamo's own open transaction has to be closed before the group can be
                    // assimilated; a document still modifiable afterwards counts as failure.
                    CloseTransactions();
                    if (document.IsModifiable || group.Assimilate() != TransactionStatus.Committed) throw new InvalidOperationException("Dynamo changes were not committed.");
                    report("Dynamo task completed.");
                } finally {
                    // The model is still null here when an exception came before it was read, so
                    // it is fetched again for shutdown.
                    revit = revit ?? shared.GetValue(null, null);
                    try {
                        // Only a model created by this call is shut down. A pre-existing one that
                        // was already shutting down is left alone.
                        if (revit != null && revit != before) {
                            CloseTransactions();
                            MethodInfo shutdown = revit.GetType().GetMethod("ShutDown", new[] { typeof(bool) });
                            if (shutdown == null) throw new NotSupportedException("Dynamo shutdown contract unavailable.");
                            shutdown.Invoke(revit, new object[] { false });
                            // Clearing the static model lets the next run pass the active-session
                            // check at the start.
                            shared.SetValue(null, null, null);
                        }
                    } finally {
                        // After a successful Assimilate the status is no longer Started, so only
                        // failed or interrupted runs are rolled back.
                        if (group.GetStatus() == TransactionStatus.Started) group.RollBack();
                        TaskStorage.RemoveRun(extraction);
                    }
                }
            }
        }

        /// <summary>
        /// Asks the RevitServices transaction manager singleton to force-close its transaction. It
        /// does nothing if that assembly is not loaded and uses only the first match.
        /// </summary>
        private static void CloseTransactions() {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                if (assembly.GetName().Name != "RevitServices") continue;
                Type manager = assembly.GetType("RevitServices.Transactions.TransactionManager", true);
                object instance = manager.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public).GetValue(null, null);
                manager.GetMethod("ForceCloseTransaction", Type.EmptyTypes).Invoke(instance, null);
                return;
            }
        }
    }

    internal static class ProjectTasksRuntime {
        internal const string ModuleId = "project-scripts";
        internal const string CommandId = "project-scripts";
        private static UIControlledApplication application;
        private static IZentanorModuleHostV1 host;
        private static ExternalEvent externalEvent;
        /// <summary>
        /// Single-slot queue between the UI submit methods and the external event handler.
        /// </summary>
        private static TaskRequest pending;
        /// <summary>
        /// origin is the project the manager window works on; ribbonDocument is the project the
        /// ribbon menu was last built for.
        /// </summary>
        private static Document origin, ribbonDocument;
        private static TasksForm form;
        private static PythonRun python;
        private static TasksForm parkedForm;
        private static FormWindowState parkedState;
        private static IZentanorBusyLeaseV1 lease;
        private static TaskRibbon ribbon;
        /// <summary>
        /// processing is set while a request runs on the API thread; dirty forces a ribbon rebuild
        /// on the next eligible idle.
        /// </summary>
        private static bool processing, dirty, stopping, cancelRequested;
        private static TaskRequest ribbonRequest;
        private static string ribbonKey;
        private static string personalStamp;
        /// <summary>
        /// UTC time before which OnIdle skips the ribbon refresh check.
        /// </summary>
        private static DateTime nextRefresh;
        internal static bool Started { get { return host != null && !stopping; } }
        /// <summary>
        /// Busy also counts open task dialogs and an external event that Revit has not yet
        /// executed.
        /// </summary>
        internal static bool Busy { get { return processing || pending != null || python != null || TaskUi.OpenDialogs > 0 || (externalEvent != null && externalEvent.IsPending); } }

        /// <summary>
        /// Calling it again while started is a no-op. Any failure after the host is set is unwound
        /// through Stop and rethrown.
        /// </summary>
        internal static void Start(IZentanorModuleHostV1 value) {
            if (Started) return;
            host = value;
            application = host.GetService("revit.ui-controlled-application", 1) as UIControlledApplication;
            if (application == null) { host = null; throw new InvalidOperationException("ZENTANOR startup service unavailable."); }
            try {
                var parent = host.GetService("zentanor.ribbon.project-scripts.v1", 1) as PulldownButton;
                if (parent == null) throw new InvalidOperationException("The BRIVOTO Scripts foundation update is required.");
                externalEvent = ExternalEvent.Create(new Handler());
                ribbon = new TaskRibbon(parent);
                application.Idling += OnIdle;
                application.ControlledApplication.DocumentChanged += OnChanged;
                application.ControlledApplication.DocumentClosing += OnClosing;
                // dirty makes the first idle pass build the ribbon menu.
                dirty = true; stopping = false;
            } catch { Stop(); throw; }
        }

        /// <summary>
        /// Closes the form, unsubscribes every event, disposes the external event and hides the
        /// ribbon, leaving Started false.
        /// </summary>
        internal static void Stop() {
            if (Busy) throw new InvalidOperationException("Finish or cancel the current task before updating the runner.");
            stopping = true;
            if (form != null) { form.Close(); form.Dispose(); form = null; }
            if (application != null) {
                application.Idling -= OnIdle;
                application.ControlledApplication.DocumentChanged -= OnChanged;
                application.ControlledApplication.DocumentClosing -= OnClosing;
            }
            if (externalEvent != null) { externalEvent.Dispose(); externalEvent = null; }
            if (ribbon != null) { ribbon.Hide(); ribbon = null; }
            host = null; application = null; ribbonDocument = null; origin = null; ribbonKey = null;
        }

        internal static void Open(UIApplication app) {
            if (!Started) throw new InvalidOperationException("Activate Scripts through the ZENTANOR catalog first.");
            if (app.ActiveUIDocument == null || app.ActiveUIDocument.Document.IsFamilyDocument) throw new InvalidOperationException("Open a Revit project first.");
            if (Busy) throw new InvalidOperationException("A task is already running or waiting.");
            // A form opened for another project is discarded so it cannot act on the wrong
            // document.
            if (form != null && !form.IsDisposed && !TaskStorage.Same(origin, app.ActiveUIDocument.Document)) { form.Close(); form.Dispose(); form = null; }
            origin = app.ActiveUIDocument.Document;
            if (form == null || form.IsDisposed) {
                form = new TasksForm();
                form.Requested += Submit;
                form.RemoveRequested += SubmitRemoval;
                form.Show(new WindowOwner(app.MainWindowHandle));
            }
            form.SetLibrary(TaskStorage.Read(origin, form.Personal)); form.Activate();
            // A run queued by DispatchScript is consumed once, bound to origin and run
            // synchronously. processing keeps the Idling handler from stepping in meanwhile.
            if (ribbonRequest != null) { TaskRequest run = ribbonRequest; ribbonRequest = null; run.Document = origin; processing = true; try { Run(app, run); } finally { processing = false; } }
        }

        /// <summary>
        /// Maps a ribbon menu index to its package. It returns Cancelled when busy or when the
        /// active project is not the one the menu was built for.
        /// </summary>
        internal static Result DispatchScript(int index, ExternalCommandData data, ref string message, ElementSet elements) {
            try {
                if (!Started || Busy || ribbon == null) return Result.Cancelled;
                ScriptMenuItem item = ribbon.Get(index);
                if (item == null || !TaskStorage.Same(ribbonDocument, data.Application.ActiveUIDocument == null ? null : data.Application.ActiveUIDocument.Document)) return Result.Cancelled;
                ribbonRequest = new TaskRequest { Action = "Run", Task = item.Package.Copy(), Personal = item.Personal };
                // Exactly one host runtime type must exist across the loaded assemblies, otherwise
                // dispatch fails.
                var host = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("Zalnetra.QuasaLin.ModuleHost.Native.ZentanorNativeRuntime", false)).Where(t => t != null).ToList();
                if (host.Count != 1) throw new InvalidOperationException("The authorized ZENTANOR command dispatcher is unavailable.");
                MethodInfo method = host[0].GetMethod("DispatchCommand", BindingFlags.Public | BindingFlags.Static);
                if (method == null) throw new InvalidOperationException("The ZENTANOR command dispatcher is unavailable.");
                object[] args = { ModuleId, data, message, elements };
                // The args array is passed so the dispatcher can rewrite the ref message, which is
                // copied back from args[2].
                Result result = (Result)method.Invoke(null, args); message = Convert.ToString(args[2]); return result;
            } catch (Exception ex) { message = (ex.InnerException ?? ex).Message; return Result.Failed; } finally { ribbonRequest = null; }
        }

        /// <summary>
        /// Cancel is ignored during synchronous processing, and during a Python run it only sets a
        /// flag for the Idling handler. Otherwise it drops a request that has not started yet.
        /// </summary>
        private static void Submit(string action, TaskPackage task, string revision, bool personal) {
            if (action == "Cancel") {
                if (processing) return;
                if (python != null) { cancelRequested = true; Report("Cancellation requested."); return; }
                pending = null; if (form != null) form.SetBusy(false); return;
            }
            if (Busy) { Report("A task is already running or waiting."); return; }
            pending = new TaskRequest { Action = action, Task = task, Revision = revision, Personal = personal, Document = origin };
            var result = externalEvent.Raise();
            // Any other response from Revit drops the pending request so Busy does not stay set.
            if (result != ExternalEventRequest.Accepted && result != ExternalEventRequest.Pending) { pending = null; Report("Revit could not accept the request. Try again."); return; }
            if (form != null) form.SetBusy(true);
        }

        /// <summary>
        /// Queues removal of the given task Ids under the same single-request rule as Submit.
        /// </summary>
        private static void SubmitRemoval(IList<string> ids, string revision, bool personal) {
            if (Busy) { Report("A script is already running or waiting."); return; }
            pending = new TaskRequest { Action = "Remove", RemoveIds = ids.ToArray(), Revision = revision, Personal = personal, Document = origin };
            var result = externalEvent.Raise();
            if (result != ExternalEventRequest.Accepted && result != ExternalEventRequest.Pending) { pending = null; Report("Revit could not accept the request. Try again."); return; }
            form.SetBusy(true);
        }

        private static void Run(UIApplication app, TaskRequest request) {
            Validate(app, origin);
            // The task is re-read from storage and compared by digest, so only the content the
            // user sees and approves is run.
            TaskPackage task = TaskStorage.Read(origin, request.Personal).Tasks.FirstOrDefault(t => t.Id == request.Task.Id);
            if (task == null || task.Digest != request.Task.Digest) throw new InvalidOperationException("The task changed or was removed. Refresh before running it.");
            // VersionNumber is the numeric Revit year, and the minimum and maximum bounds are
            // inclusive.
            int version = int.Parse(app.Application.VersionNumber);
            if (version < task.MinimumRevit || version > task.MaximumRevit) throw new InvalidOperationException("This task does not support Revit " + version + ".");
            // The preview shows the header, digest, each file's size and the UTF-8 text of .py,
            // .dyn and .dyf files. It stops listing once it passes one million characters.
            // Declining returns before any lease is taken.
            if (!TaskStorage.IsApproved(task)) {
                StringBuilder review = new StringBuilder();
                review.AppendLine(task.Name + " | " + task.Version + " | " + task.Engine).AppendLine(task.Description).AppendLine();
                review.AppendLine("This task runs with your Revit and file permissions. Run only code you trust.")
                    .AppendLine("Approval is local to this device and this exact task content.").AppendLine("SHA256: " + task.Digest).AppendLine();
                foreach (TaskFile file in task.Files) {
                    review.AppendLine("FILE: " + file.Path + " (" + file.Content.Length + " bytes)");
                    if (file.Path.EndsWith(".py", StringComparison.OrdinalIgnoreCase) || file.Path.EndsWith(".dyn", StringComparison.OrdinalIgnoreCase) || file.Path.EndsWith(".dyf", StringComparison.OrdinalIgnoreCase))
                        review.AppendLine(System.Text.Encoding.UTF8.GetString(file.Content));
                    if (review.Length > 1000000) { review.AppendLine("Additional content omitted from this preview. Export the bundle for full review."); break; }
                }
                using (TaskTextForm approval = new TaskTextForm("Review task before running", review.ToString(), "Trust this version and run")) {
                    if (approval.ShowDialog(form) != DialogResult.OK) return;
                }
                TaskStorage.Approve(task);
            }
            // The busy lease stays held until Finish releases it, which for Python happens only
            // after the last idle step.
            lease = host.AcquireBusyLease(ModuleId, "task:" + task.Id); form.SetBusy(true); Report("Running " + task.Name + "…");
            try {
                if (task.Engine == "Dynamo") {
                    // The manager is hidden during the synchronous Dynamo run and always shown
                    // again afterwards.
                    form.Hide();
                    try { TaskDynamo.Run(app, task, Report); } finally { form.Show(); }
                    Finish("Task completed.");
                } else { python = new PythonRun(app, task, form.SelectionRoute, Report); ParkPythonManager(); Advance(); }
            } catch { Finish(null); throw; }
        }

        private static void Advance() { if (python.Step()) Finish("Task completed."); }

        /// <summary>
        /// Remembers the window state and minimizes the manager. A form that is already minimized
        /// is not parked, so restoring later leaves it alone.
        /// </summary>
        private static void ParkPythonManager() {
            if (parkedForm != null || form == null || form.IsDisposed) return;
            parkedState = form.WindowState;
            if (parkedState == FormWindowState.Minimized) return;
            parkedForm = form;
            form.WindowState = FormWindowState.Minimized;
            Report("Scripts manager minimized during execution. Restore it from the taskbar to cancel the run.");
        }

        /// <summary>
        /// Restores the saved state only if the window is still minimized, so a window the user
        /// restored is not changed.
        /// </summary>
        private static void RestorePythonManager() {
            TasksForm parked = parkedForm;
            parkedForm = null;
            if (parked != null && !parked.IsDisposed && parked.WindowState == FormWindowState.Minimized) parked.WindowState = parkedState;
        }

        /// <summary>
        /// Resets the queue and cancel flag and disposes any Python run, reporting cleanup errors
        /// instead of throwing. It always releases the lease, clears busy and restores the parked
        /// window. dirty then triggers a ribbon refresh.
        /// </summary>
        private static void Finish(string message) {
            pending = null; cancelRequested = false;
            try { if (python != null) { PythonRun run = python; python = null; run.Dispose(); } } catch (Exception ex) { Report("Cleanup: " + ex.Message); }
            finally { if (lease != null) { lease.Dispose(); lease = null; } if (form != null && !form.IsDisposed) form.SetBusy(false); RestorePythonManager(); }
            if (!string.IsNullOrEmpty(message)) Report(message); dirty = true;
        }
        /// <summary>
        /// Throws unless the runtime is started and the active project is the given document.
        /// </summary>
        private static void Validate(UIApplication app, Document document) { if (!Started || !TaskStorage.Same(document, app.ActiveUIDocument == null ? null : app.ActiveUIDocument.Document)) throw new InvalidOperationException("Return to the task's original project."); }
        private static void Report(string text) { if (form != null && !form.IsDisposed) form.Report(text); if (host != null) host.Report(ModuleId, "task", text); }
        private static void OnChanged(object sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs args) { dirty = true; }
        /// <summary>
        /// Closing the manager's project ends any current run and detaches the form; any close
        /// marks the ribbon dirty.
        /// </summary>
        private static void OnClosing(object sender, Autodesk.Revit.DB.Events.DocumentClosingEventArgs args) { if (TaskStorage.Same(origin, args.Document)) { Finish("Project closed."); if (form != null) form.Close(); origin = null; } dirty = true; }

        /// <summary>
        /// Has two jobs: stepping an active Python run, and otherwise refreshing the ribbon menu
        /// when the project, its task revision or the personal tasks change.
        /// </summary>
        private static void OnIdle(object sender, IdlingEventArgs args) {
            UIApplication app = sender as UIApplication; if (app == null || !Started || processing) return;
            if (python != null) {
                processing = true;
                try {
                    // Cancellation is checked before each step, so a step in progress always
                    // completes first.
                    if (cancelRequested) Finish("Task cancelled. Completed batches remain.");
                    else { Validate(app, origin); Advance(); }
                } catch (Autodesk.Revit.Exceptions.OperationCanceledException) { Finish("Task cancelled. Completed batches remain."); }
                catch (Exception ex) { Finish(ex.Message + " Completed batches remain."); }
                finally { processing = false; }
                return;
            }
            // Refresh checks are throttled. With nothing changed it waits 2 seconds, after a
            // refresh pass 500 ms, and after a personal stamp error 5 seconds.
            if (Busy || DateTime.UtcNow < nextRefresh) return;
            Document current = app.ActiveUIDocument == null ? null : app.ActiveUIDocument.Document;
            bool changed = !TaskStorage.Same(current, ribbonDocument);
            string personal;
            try { personal = TaskStorage.PersonalStamp; }
            catch (Exception ex) { nextRefresh = DateTime.UtcNow.AddSeconds(5); Report("Personal tasks: " + ex.Message); return; }
            if (!dirty && !changed && personal == personalStamp) { nextRefresh = DateTime.UtcNow.AddSeconds(2); return; }
            nextRefresh = DateTime.UtcNow.AddMilliseconds(500); dirty = false;
            try {
                if (current == null || current.IsFamilyDocument) { ribbon.Hide(); ribbonDocument = null; ribbonKey = null; return; }
                // The key joins the stored project revision and the personal stamp; the menu is
                // rebuilt only on a project switch or a key change.
                string key = TaskStorage.ReadRevision(current) + ":" + personal;
                if (changed || key != ribbonKey) {
                    TaskLibrary project = TaskStorage.Read(current, false), mine = TaskStorage.Read(current, true);
                    ribbon.Show(app, project, mine); ribbonDocument = current; ribbonKey = key;
                }
                personalStamp = personal;
            } catch (Exception ex) { ribbon.Hide(); Report("Task buttons: " + ex.Message); }
        }

        /// <summary>
        /// Runs queued requests on Revit's API thread. The request is taken out of pending first,
        /// so a later submit is never lost mid-run.
        /// </summary>
        private sealed class Handler : IExternalEventHandler {
            public string GetName() { return "BRIVOTO Scripts"; }
            public void Execute(UIApplication app) {
                TaskRequest request = pending; pending = null; if (request == null || !Started) return; processing = true;
                try {
                    Validate(app, request.Document);
                    if (request.Action == "Run") Run(app, request);
                    else {
                        TaskLibrary library;
                        if (request.Action == "Refresh") library = TaskStorage.Read(origin, request.Personal);
                        else library = TaskStorage.Change(origin, request.Personal, request.Revision, request.Action == "Save" ? request.Task : null, request.RemoveIds);
                        form.SetLibrary(library); dirty = true;
                        Report(request.Action == "Refresh" ? "Tasks refreshed." : request.Personal ? "Personal tasks saved." : "Project tasks updated. Save or synchronize the project to share them.");
                    }
                } catch (Autodesk.Revit.Exceptions.OperationCanceledException) { Finish("Task cancelled."); }
                catch (Exception ex) { Finish((ex.InnerException ?? ex).Message); }
                finally { processing = false; if (form != null && !form.IsDisposed) form.SetBusy(python != null); }
            }
        }

        /// <summary>
        /// Wraps Revit's main window handle so the manager window is owned by Revit's window.
        /// </summary>
        private sealed class WindowOwner : IWin32Window { private readonly IntPtr handle; internal WindowOwner(IntPtr value) { handle = value; } public IntPtr Handle { get { return handle; } } }
    }
}
