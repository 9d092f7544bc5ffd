/*
 * Manages user script tasks, either Python or Dynamo, stored per project or per user, and runs
 * them from a manager form and a ribbon pulldown inside Revit. Form actions become a single
 * pending TaskRequest and raise an ExternalEvent. Handler.Execute then checks that the active
 * document is still the form's project, and either runs the task or reads or changes the task
 * library. A Python run is advanced one Step per Idling event until it reports completion or is
 * cancelled, while a Dynamo run finishes synchronously inside one transaction group. All
 * coordination lives in shared static fields, and Busy combines them so only one request or run
 * exists at a time.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Microsoft.Win32;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.JalveLio.ProjectTasks
{
    internal static class ProjectTasksRuntime
    {
        /// <summary>
        /// Used as the busy-lease owner, the host report channel and the first argument passed to
        /// the host command dispatcher.
        /// </summary>
        internal const string ModuleId = "project-scripts";
        internal const string CommandId = "project-scripts";
        private static UIControlledApplication application;
        private static IZentanorModuleHostV1 host;
        private static ExternalEvent externalEvent;
        /// <summary>
        /// Handed from the form's event handlers to Handler.Execute, which clears it before doing
        /// any work; a Cancel can also drop it before the event fires.
        /// </summary>
        private static TaskRequest pending;
        /// <summary>
        /// The project the manager form is bound to; Run always executes against this document
        /// rather than the one stored in the request.
        /// </summary>
        private static Document origin;
        /// <summary>
        /// The document the ribbon buttons were last built for; DispatchScript refuses a click when
        /// the active document differs.
        /// </summary>
        private static Document ribbonDocument;
        private static TasksForm form;
        /// <summary>
        /// Non-null only while a Python run is in progress; OnIdle steps it and Finish disposes it.
        /// </summary>
        private static PythonRun python;
        private static TasksForm parkedForm;
        private static FormWindowState parkedState;
        /// <summary>
        /// Held from the moment a run starts until Finish, so the host can see the module as busy.
        /// </summary>
        private static IZentanorBusyLeaseV1 lease;
        private static TaskRibbon ribbon;
        /// <summary>
        /// Set while Execute, Open or an idle step is doing work; it blocks reentrant idle stepping
        /// and makes Cancel wait.
        /// </summary>
        private static bool processing;
        /// <summary>
        /// Forces OnIdle to recheck the ribbon key on its next pass; it does not force a rebuild by
        /// itself.
        /// </summary>
        private static bool dirty;
        private static bool stopping;
        private static bool cancelRequested;
        /// <summary>
        /// Stashed by DispatchScript and consumed once by Open; the finally block in DispatchScript
        /// clears it whether or not it was used.
        /// </summary>
        private static TaskRequest ribbonRequest;
        /// <summary>
        /// Combines the project task revision with the personal stamp; a change in either rebuilds
        /// the ribbon.
        /// </summary>
        private static string ribbonKey;
        private static string personalStamp;
        /// <summary>
        /// Idle-time throttle for ribbon checks, which are skipped until this UTC time is reached.
        /// </summary>
        private static DateTime nextRefresh;
        /// <summary>
        /// Stop sets stopping before clearing host, so every handler that checks Started bails out
        /// from that point on.
        /// </summary>
        internal static bool Started { get { return host != null && !stopping; } }
        internal static bool Busy
        {
            // Open dialogs and an external event still queued in Revit both count, so no new
            // request slips in while the UI waits.
            get { return processing || pending != null || python != null || TaskUi.OpenDialogs > 0 || (externalEvent != null && externalEvent.IsPending); }
        }

        /// <summary>
        /// Acquires the host services and subscribes to events; if any step fails, Stop undoes the
        /// partial setup and the exception is rethrown.
        /// </summary>
        internal static void Start(IZentanorModuleHostV1 value)
        {
            if (Started) return;
            host = value;
            application = host.GetService("revit.ui-controlled-application", 1) as UIControlledApplication;
            if (application == null) { host = null; throw new InvalidOperationException("ZENTANOR startup service unavailable."); }
            try
            {
                PulldownButton button = host.GetService("zentanor.ribbon.project-scripts.v1", 1) as PulldownButton;
                if (button == null) throw new InvalidOperationException("The BRIVOTO Scripts foundation update is required.");
                externalEvent = ExternalEvent.Create(new Handler());
                ribbon = new TaskRibbon(button);
                application.Idling += OnIdle;
                application.ControlledApplication.DocumentChanged += OnChanged;
                application.ControlledApplication.DocumentClosing += OnClosing;
                // Marked dirty so the first idle pass builds the ribbon buttons.
                dirty = true;
                stopping = false;
            }
            catch { Stop(); throw; }
        }

        /// <summary>
        /// Refuses while Busy so a running task or a queued request is never torn down; it then
        /// unsubscribes, disposes the event and hides the ribbon.
        /// </summary>
        internal static void Stop()
        {
            if (Busy) throw new InvalidOperationException("Finish or cancel the current task before updating the runner.");
            stopping = true;
            if (form != null) { form.Close(); form.Dispose(); form = null; }
            if (application != null)
            {
                application.Idling -= OnIdle;
                application.ControlledApplication.DocumentChanged -= OnChanged;
                application.ControlledApplication.DocumentClosing -= OnClosing;
            }
            if (externalEvent != null) { externalEvent.Dispose(); externalEvent = null; }
            if (ribbon != null) { ribbon.Hide(); ribbon = null; }
            host = null; application = null; ribbonDocument = null; origin = null; ribbonKey = null;
        }

        /// <summary>
        /// Binds the form to the active project, recreating it when the project has changed, then
        /// reloads its library and runs any request stashed by a ribbon click.
        /// </summary>
        internal static void Open(UIApplication app)
        {
            if (!Started) throw new InvalidOperationException("Activate Scripts through the ZENTANOR catalog first.");
            if (app.ActiveUIDocument == null || app.ActiveUIDocument.Document.IsFamilyDocument) throw new InvalidOperationException("Open a Revit project first.");
            if (Busy) throw new InvalidOperationException("A task is already running or waiting.");
            if (form != null && !form.IsDisposed && !TaskStorage.Same(origin, app.ActiveUIDocument.Document)) { form.Close(); form.Dispose(); form = null; }
            origin = app.ActiveUIDocument.Document;
            if (form == null || form.IsDisposed) { form = new TasksForm(); form.Requested += Submit; form.RemoveRequested += SubmitRemoval; form.Show(new WindowOwner(app.MainWindowHandle)); }
            form.SetLibrary(TaskStorage.Read(origin, form.Personal));
            form.Activate();
            if (ribbonRequest != null)
            {
                // The ribbon request has no document of its own, so it is retargeted to the
                // project just bound.
                TaskRequest request = ribbonRequest; ribbonRequest = null; request.Document = origin;
                // processing stays true for the duration of Run so Busy holds; a Python run
                // started here is stepped later by OnIdle.
                processing = true; try { Run(app, request); } finally { processing = false; }
            }
        }

        /// <summary>
        /// Returns Cancelled without a message when the runner is stopped or busy, the index has no
        /// item, or the active document is not the one the ribbon was built for.
        /// </summary>
        internal static Result DispatchScript(int index, ExternalCommandData data, ref string message, ElementSet elements)
        {
            try
            {
                if (!Started || Busy || ribbon == null) return Result.Cancelled;
                ScriptMenuItem item = ribbon.Get(index);
                if (item == null || !TaskStorage.Same(ribbonDocument, data.Application.ActiveUIDocument == null ? null : data.Application.ActiveUIDocument.Document)) return Result.Cancelled;
                // The menu item's package copy and scope are stored for Open to pick up, with
                // Action fixed to Run.
                ribbonRequest = new TaskRequest { Action = "Run", Task = item.Package.Copy(), Personal = item.Personal };
                List<Type> types = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType("Zalnetra.QuasaLin.ModuleHost.Native.ZentanorNativeRuntime", false))
                    .Where(t => t != null).ToList();
                // Exactly one loaded type with this name must exist; zero or several matches are
                // both rejected.
                if (types.Count != 1) throw new InvalidOperationException("The authorized ZENTANOR command dispatcher is unavailable.");
                MethodInfo method = types[0].GetMethod("DispatchCommand", BindingFlags.Static | BindingFlags.Public);
                if (method == null) throw new InvalidOperationException("The ZENTANOR command dispatcher is unavailable.");
                // message travels through the argument array because reflection writes by-ref
                // results back into it; args[2] is read back after the call.
                object[] args = new object[] { ModuleId, data, message, elements };
                Result result = (Result)method.Invoke(null, args);
                message = Convert.ToString(args[2]);
                return result;
            }
            catch (Exception e) { message = (e.InnerException ?? e).Message; return Result.Failed; }
            finally { ribbonRequest = null; }
        }

        /// <summary>
        /// Cancel is ignored mid-step, sets a flag for an active Python run, or else drops a
        /// request Revit has not executed yet.
        /// </summary>
        private static void Submit(string action, TaskPackage task, string revision, bool personal)
        {
            if (action == "Cancel")
            {
                if (processing) return;
                // The flag is only honoured by OnIdle between steps, so the current batch still
                // completes.
                if (python != null) { cancelRequested = true; Report("Cancellation requested."); }
                else { pending = null; if (form != null) form.SetBusy(false); }
                return;
            }
            if (Busy) { Report("A task is already running or waiting."); return; }
            pending = new TaskRequest { Action = action, Task = task, Revision = revision, Personal = personal, Document = origin };
            ExternalEventRequest request = externalEvent.Raise();
            // Both Accepted and Pending mean Execute will run later; any other answer drops the
            // request so Busy clears.
            if (request != ExternalEventRequest.Accepted && request != ExternalEventRequest.Pending) { pending = null; Report("Revit could not accept the request. Try again."); return; }
            if (form != null) form.SetBusy(true);
        }

        /// <summary>
        /// Queues a Remove action; Execute sends it to TaskStorage.Change with a null task and
        /// these ids.
        /// </summary>
        private static void SubmitRemoval(System.Collections.Generic.IList<string> ids, string revision, bool personal)
        {
            if (Busy) { Report("A script is already running or waiting."); return; }
            pending = new TaskRequest { Action = "Remove", RemoveIds = ids.ToArray(), Revision = revision, Personal = personal, Document = origin };
            ExternalEventRequest request = externalEvent.Raise();
            if (request != ExternalEventRequest.Accepted && request != ExternalEventRequest.Pending)
            { pending = null; Report("Revit could not accept the request. Try again."); return; }
            form.SetBusy(true);
        }

        /// <summary>
        /// Revalidates the project, re-reads the stored task and matches both id and digest, so an
        /// entry edited or removed since the form loaded cannot run.
        /// </summary>
        private static void Run(UIApplication app, TaskRequest request)
        {
            Document document = origin;
            Validate(app, document);
            TaskPackage task = TaskStorage.Read(document, request.Personal).Tasks.FirstOrDefault(t => t.Id == request.Task.Id);
            if (task == null || task.Digest != request.Task.Digest) throw new InvalidOperationException("The task changed or was removed. Refresh before running it.");
            int version = int.Parse(app.Application.VersionNumber);
            // The range is inclusive; for example, version 2025 is rejected when the task allows
            // 2022 to 2024.
            if (version < task.MinimumRevit || version > task.MaximumRevit) throw new InvalidOperationException("This task does not support Revit " + version + ".");
            // Unapproved content is shown for review first; a declined dialog returns before any
            // lease or busy state is taken.
            if (!TaskStorage.IsApproved(task))
            {
                StringBuilder review = new StringBuilder();
                review.AppendLine(task.Name + " | " + task.Version + " | " + task.Engine).AppendLine(task.Description).AppendLine();
                review.AppendLine("This task runs with your Revit and file permissions. Run only code you trust.")
                    .AppendLine("Approval is local to this device and this exact task content.")
                    .AppendLine("SHA256: " + task.Digest).AppendLine();
                foreach (TaskFile file in task.Files)
                {
                    review.AppendLine("FILE: " + file.Path + " (" + file.Content.Length + " bytes)");
                    // Only files with these extensions are shown as text; every other file is
                    // listed by path and size alone.
                    if (file.Path.EndsWith(".py", StringComparison.OrdinalIgnoreCase) ||
                        file.Path.EndsWith(".dyn", StringComparison.OrdinalIgnoreCase) ||
                        file.Path.EndsWith(".dyf", StringComparison.OrdinalIgnoreCase)) review.AppendLine(Encoding.UTF8.GetString(file.Content));
                    // The limit is checked after each file is appended, so the preview can run
                    // past one million characters before it stops.
                    if (review.Length > 1000000) { review.AppendLine("Additional content omitted from this preview. Export the bundle for full review."); break; }
                }
                using (TaskTextForm confirm = new TaskTextForm("Review task before running", review.ToString(), "Trust this version and run"))
                { if (confirm.ShowDialog(form) != DialogResult.OK) return; }
                TaskStorage.Approve(task);
            }
            // From here on any exit must reach Finish so the lease and the busy state are
            // released.
            lease = host.AcquireBusyLease(ModuleId, "task:" + task.Id);
            form.SetBusy(true);
            Report("Running " + task.Name + "…");
            try
            {
                // The Dynamo run is synchronous, so the form is hidden only for its duration and
                // reshown even when it throws.
                if (task.Engine == "Dynamo") { form.Hide(); try { TaskDynamo.Run(app, task, Report); } finally { form.Show(); } Finish("Task completed."); }
                else { python = new PythonRun(app, task, form.SelectionRoute, Report); ParkPythonManager(); Advance(); }
            }
            catch { Finish(null); throw; }
        }

        private static void Advance()
        {
            // A true return from Step marks the run complete.
            if (python.Step()) Finish("Task completed.");
        }

        /// <summary>
        /// Minimizes the form once per run and remembers its prior state; a form that is already
        /// minimized is left untracked.
        /// </summary>
        private static void ParkPythonManager()
        {
            if (parkedForm != null || form == null || form.IsDisposed) return;
            parkedState = form.WindowState;
            if (parkedState == FormWindowState.Minimized) return;
            parkedForm = form;
            form.WindowState = FormWindowState.Minimized;
            Report("Scripts manager minimized during execution. Restore it from the taskbar to cancel the run.");
        }

        /// <summary>
        /// Restores only if the window is still minimized, so a window the user already restored
        /// keeps its current state.
        /// </summary>
        private static void RestorePythonManager()
        {
            TasksForm parked = parkedForm; parkedForm = null;
            if (parked != null && !parked.IsDisposed && parked.WindowState == FormWindowState.Minimized)
            { parked.WindowState = parkedState; }
        }

        /// <summary>
        /// Safe to call with no run active; python is cleared before Dispose, so an exception from
        /// Dispose is reported while the finally block still releases the lease, unbusies the form
        /// and restores it.
        /// </summary>
        private static void Finish(string message)
        {
            pending = null; cancelRequested = false;
            try { if (python != null) { PythonRun run = python; python = null; run.Dispose(); } }
            catch (Exception e) { Report("Cleanup: " + e.Message); }
            finally { if (lease != null) { lease.Dispose(); lease = null; } if (form != null && !form.IsDisposed) form.SetBusy(false); RestorePythonManager(); }
            if (!string.IsNullOrEmpty(message)) Report(message);
            // A finished run may have changed the library or the model, so the ribbon is
            // rechecked.
            dirty = true;
        }

        private static void Validate(UIApplication app, Document document)
        {
            // Also fails once the runner is stopping, which aborts queued work after Stop.
            if (!Started || !TaskStorage.Same(document, app.ActiveUIDocument == null ? null : app.ActiveUIDocument.Document)) throw new InvalidOperationException("Return to the task's original project.");
        }

        private static void Report(string text)
        {
            if (form != null && !form.IsDisposed) form.Report(text);
            if (host != null) host.Report(ModuleId, "task", text);
        }

        private static void OnChanged(object sender, DocumentChangedEventArgs args) { dirty = true; }

        /// <summary>
        /// Closing the bound project ends any run, closes the form and unbinds it; any other
        /// closing document only marks the ribbon dirty.
        /// </summary>
        private static void OnClosing(object sender, DocumentClosingEventArgs args)
        {
            if (TaskStorage.Same(origin, args.Document)) { Finish("Project closed."); if (form != null) form.Close(); origin = null; }
            dirty = true;
        }

        /// <summary>
        /// Has two roles: stepping an active Python run, one step per idle event, and otherwise
        /// refreshing the ribbon on a throttle.
        /// </summary>
        private static void OnIdle(object sender, IdlingEventArgs args)
        {
            UIApplication app = sender as UIApplication;
            if (app == null || !Started || processing) return;
            if (python != null)
            {
                processing = true;
                try
                {
                    // Cancellation is checked before stepping, so a requested cancel never starts
                    // another batch.
                    if (cancelRequested) Finish("Task cancelled. Completed batches remain.");
                    else { Validate(app, origin); Advance(); }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { Finish("Task cancelled. Completed batches remain."); }
                catch (Exception e) { Finish(e.Message + " Completed batches remain."); }
                finally { processing = false; }
                return;
            }
            // Ribbon checks wait until nothing is running or queued and the throttle time has
            // passed.
            if (Busy || DateTime.UtcNow < nextRefresh) return;
            Document document = app.ActiveUIDocument == null ? null : app.ActiveUIDocument.Document;
            bool changed = !TaskStorage.Same(document, ribbonDocument);
            string privateStamp;
            try { privateStamp = TaskStorage.PersonalStamp; }
            catch (Exception e) { nextRefresh = DateTime.UtcNow.AddSeconds(5); Report("Personal tasks: " + e.Message); return; }
            // When nothing has changed, the next check waits 2 seconds; after a real check the
            // wait is only 500 milliseconds.
            if (!dirty && !changed && privateStamp == personalStamp) { nextRefresh = DateTime.UtcNow.AddSeconds(2); return; }
            nextRefresh = DateTime.UtcNow.AddMilliseconds(500); dirty = false;
            try
            {
                // No project, or a family document, means no task buttons.
                if (document == null || document.IsFamilyDocument) { ribbon.Hide(); ribbonDocument = null; ribbonKey = null; return; }
                // For example, revision "7" with stamp "abc" gives key "7:abc"; a changed stamp
                // alone yields a new key and a rebuild.
                string key = TaskStorage.ReadRevision(document) + ":" + privateStamp;
                if (changed || key != ribbonKey)
                {
                    TaskLibrary project = TaskStorage.Read(document, false);
                    TaskLibrary personal = TaskStorage.Read(document, true);
                    ribbon.Show(app, project, personal);
                    ribbonDocument = document;
                    ribbonKey = key;
                }
                // Recorded even when no rebuild happened, so an unchanged stamp short-circuits the
                // next pass.
                personalStamp = privateStamp;
            }
            catch (Exception e) { ribbon.Hide(); Report("Task buttons: " + e.Message); }
        }

        /// <summary>
        /// Runs in Revit's API context when the external event fires and executes the single
        /// pending request.
        /// </summary>
        private sealed class Handler : IExternalEventHandler
        {
            public string GetName() { return "BRIVOTO Scripts"; }
            public void Execute(UIApplication app)
            {
                // Taken and cleared first, so a second raise with no new request does nothing.
                TaskRequest request = pending; pending = null;
                if (request == null || !Started) return;
                processing = true;
                try
                {
                    Validate(app, request.Document);
                    if (request.Action == "Run") Run(app, request);
                    else
                    {
                        // Refresh only reads; any other action writes through Change, passing the
                        // task only for Save.
                        TaskLibrary library = request.Action == "Refresh"
                            ? TaskStorage.Read(origin, request.Personal)
                            : TaskStorage.Change(origin, request.Personal, request.Revision, request.Action == "Save" ? request.Task : null, request.RemoveIds);
                        form.SetLibrary(library);
                        dirty = true;
                        Report(request.Action == "Refresh" ? "Tasks refreshed." : (request.Personal ? "Personal tasks saved." : "Project tasks updated. Save or synchronize the project to share them."));
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { Finish("Task cancelled."); }
                catch (Exception e) { Finish((e.InnerException ?? e).Message); }
                finally
                {
                    processing = false;
                    // The form stays busy only if a Python run continues on idle.
                    if (form != null && !form.IsDisposed) form.SetBusy(python != null);
                }
            }
        }

        /// <summary>
        /// Wraps Revit's main window handle so the modeless form is owned by it.
        /// </summary>
        private sealed class WindowOwner : IWin32Window
        {
            private readonly IntPtr handle;
            internal WindowOwner(IntPtr value) { handle = value; }
            public IntPtr Handle { get { return handle; } }
        }
    }

    /// <summary>
    /// Tracks checked task ids with ordinal comparison, plus an anchor row for shift-range
    /// selection.
    /// </summary>
    internal sealed class TaskChecks
    {
        internal readonly HashSet<string> Checked = new HashSet<string>(StringComparer.Ordinal);
        private string anchor;
        /// <summary>
        /// The new value is the inverse of the clicked row's state; with shift and a visible anchor
        /// the whole span is set, for example anchor at 2 and click at 5 sets rows 2 to 5.
        /// </summary>
        internal void Toggle(System.Collections.Generic.IList<TaskPackage> visible, int index, bool shift)
        {
            bool value = !Checked.Contains(visible[index].Id);
            int start = shift && anchor != null ? visible.ToList().FindIndex(t => t.Id == anchor) : index;
            // An anchor that is no longer visible falls back to the clicked row alone.
            if (start < 0) start = index;
            for (int i = Math.Min(start, index); i <= Math.Max(start, index); i++) Set(visible[i].Id, value);
            anchor = visible[index].Id;
        }
        internal void Set(string id, bool value) { if (value) Checked.Add(id); else Checked.Remove(id); }
        /// <summary>
        /// Checks every row if any is unchecked, otherwise unchecks them all; an empty list changes
        /// nothing.
        /// </summary>
        internal void ToggleRows(System.Collections.Generic.IEnumerable<TaskPackage> rows)
        {
            List<TaskPackage> list = rows.ToList();
            bool value = list.Any(t => !Checked.Contains(t.Id));
            foreach (TaskPackage task in list) Set(task.Id, value);
        }
        internal void All(System.Collections.Generic.IEnumerable<TaskPackage> rows, bool value) { foreach (TaskPackage task in rows) Set(task.Id, value); }
        internal void Reset() { Checked.Clear(); anchor = null; }
    }

    /// <summary>
    /// Runs a Dynamo graph without its window through reflection over the loaded DynamoRevitDS
    /// assembly.
    /// </summary>
    internal static class TaskDynamo
    {
        /// <summary>
        /// Dynamo must already be loaded into the process; nothing here loads it.
        /// </summary>
        private static Type CommandType()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name == "DynamoRevitDS")
                {
                    Type type = assembly.GetType("Dynamo.Applications.DynamoRevit", false);
                    if (type != null) return type;
                }
            }
            throw new InvalidOperationException("The installed Dynamo engine is not initialized. Start Dynamo once, close its window, then retry.");
        }

        internal static string Status()
        {
            try { return "Dynamo " + CommandType().Assembly.GetName().Version; }
            catch { return "Dynamo not initialized"; }
        }

        /// <summary>
        /// Reads a public instance property by name, throwing NotSupportedException when the
        /// installed Dynamo version lacks it.
        /// </summary>
        private static object Get(object target, string name)
        {
            PropertyInfo property = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (property == null) throw new NotSupportedException("This Dynamo version does not expose " + name + ".");
            return property.GetValue(target, null);
        }

        /// <summary>
        /// Runs the task's entry graph inside one transaction group, rejects errors or warnings on
        /// any node, then commits; failure rolls the group back.
        /// </summary>
        internal static void Run(UIApplication app, TaskPackage package, Action<string> report)
        {
            Type commandType = CommandType();
            string version = commandType.Assembly.GetName().Version.ToString();
            // A package version of "2.17" matches installed "2.17.0.1234" by its dotted prefix, or
            // an exact match; "2.1" does not match "2.17.0".
            if (!string.IsNullOrWhiteSpace(package.DynamoVersion) && !version.StartsWith(package.DynamoVersion + ".", StringComparison.Ordinal) && version != package.DynamoVersion)
            {
                throw new InvalidOperationException("Task requires Dynamo " + package.DynamoVersion + "; installed " + version + ".");
            }
            PropertyInfo modelProperty = commandType.GetProperty("RevitDynamoModel", BindingFlags.Static | BindingFlags.Public);
            Type argumentsType = commandType.Assembly.GetType("Dynamo.Applications.DynamoRevitCommandData", true);
            MethodInfo executeCommand = commandType.GetMethod("ExecuteCommand", new Type[] { argumentsType });
            if (modelProperty == null || !modelProperty.CanWrite || executeCommand == null) throw new NotSupportedException("Unsupported Dynamo headless launch contract.");
            object previousModel = modelProperty.GetValue(null, null);
            // An existing model is accepted only when it has already requested shutdown.
            if (previousModel != null && !Convert.ToBoolean(Get(previousModel, "ShutdownRequested"))) throw new InvalidOperationException("Another Dynamo session is active. Close it before running this task.");

            Document document = app.ActiveUIDocument.Document;
            // IsModifiable means a transaction is already open, so both read-only and
            // mid-transaction documents are refused.
            if (document.IsReadOnly || document.IsModifiable) throw new InvalidOperationException("An idle writable project is required.");
            string root = TaskStorage.Materialize(package);
            object model = null;
            using (TransactionGroup group = new TransactionGroup(document, "ZENTANOR task: " + package.Name))
            {
                try
                {
                    if (group.Start() != TransactionStatus.Started) throw new InvalidOperationException("Cannot start task changes.");
                    object commandData = Activator.CreateInstance(argumentsType);
                    argumentsType.GetProperty("Application").SetValue(commandData, app, null);
                    PropertyInfo journal = argumentsType.GetProperty("JournalData");
                    // Journal settings pass the graph path and ask Dynamo to run it with its UI
                    // hidden and to shut the model down afterwards.
                    journal.SetValue(commandData, new Dictionary<string, string>
                    {
                        { "dynShowUI", "false" }, { "dynAutomation", "true" }, { "dynPath", Path.Combine(root, package.Entry.Replace('/', Path.DirectorySeparatorChar)) }, { "dynPathExecute", "true" },
                        { "dynForceManualRun", "true" }, { "dynModelShutDown", "true" }, { "dynPathCheckExisting", "false" }
                    }, null);
                    Result result = (Result)executeCommand.Invoke(Activator.CreateInstance(commandType), new object[] { commandData });
                    model = modelProperty.GetValue(null, null);
                    if (result != Result.Succeeded || model == null) throw new InvalidOperationException("Dynamo could not run this task.");
                    object workspace = Get(model, "CurrentWorkspace");
                    if (workspace == null || !Convert.ToBoolean(Get(workspace, "HasRunWithoutCrash"))) throw new InvalidOperationException("Dynamo did not report a completed evaluation.");
                    foreach (object node in (System.Collections.IEnumerable)Get(workspace, "Nodes"))
                    {
                        string state = Convert.ToString(Get(node, "State"));
                        // Placeholder nodes and any state naming Error or Warning abort the run,
                        // so partial results are rolled back.
                        if (node.GetType().Name == "DummyNode" || state.IndexOf("Error", StringComparison.OrdinalIgnoreCase) >= 0 || state.IndexOf("Warning", StringComparison.OrdinalIgnoreCase) >= 0)
                            throw new InvalidOperationException("Dynamo node requires attention: " + Convert.ToString(Get(node, "Name")) + " (" + state + "). Check installed packages and graph inputs.");
                    }

                    // Open Dynamo transactions are closed first, since the group cannot assimilate
                    // while the document is still modifiable.
                    CloseTransactions();
                    if (document.IsModifiable || group.Assimilate() != TransactionStatus.Committed)
                       throw new InvalidOperationException("Dynamo changes were not committed.");
                    report("Dynamo task completed.");
                }
                finally
                {
                    // The model is looked up again because an exception may have left the local
                    // unset.
                    model = model ?? modelProperty.GetValue(null, null);
                    try
                    {
                        // Only a model created by this run is shut down and cleared; a model that
                        // existed before the run is left alone.
                        if (model != null && model != previousModel)
                        {
                            CloseTransactions();
                            MethodInfo shutDown = model.GetType().GetMethod("ShutDown", new Type[] { typeof(bool) });
                            if (shutDown == null) throw new NotSupportedException("Dynamo shutdown contract unavailable.");
                            shutDown.Invoke(model, new object[] { false });
                            modelProperty.SetValue(null, null, null);
                        }
                    }
                    finally
                    {
                        // Reached still Started only on failure, so the group is rolled back; the
                        // materialized task files are removed in every case.
                        if (group.GetStatus() == TransactionStatus.Started) group.RollBack();
                        TaskStorage.RemoveRun(root);
                    }
                }
            }
        }

        /// <summary>
        /// Forces Dynamo's transaction manager to close its open transaction; this does nothing
        /// when RevitServices is not loaded.
        /// </summary>
        private static void CloseTransactions()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name == "RevitServices")
                {
                    Type transactionManager = assembly.GetType("RevitServices.Transactions.TransactionManager", true);
                    object manager = transactionManager.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public).GetValue(null, null);
                    transactionManager.GetMethod("ForceCloseTransaction", Type.EmptyTypes).Invoke(manager, null);
                    return;
                }
            }
        }
    }
}
