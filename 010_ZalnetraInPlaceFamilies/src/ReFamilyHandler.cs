/*
 * Runs a ReFamily queue from a WinForms window through a Revit external event, so all document
 * work happens inside Revit's Execute callback. Each button click goes through Request, which
 * stores one command in requested and raises the event. Execute then clears requested, sets
 * executing and dispatches the command. For a Create, Check or Delete stage, Start sets operation,
 * and each Execute "Step" handles exactly one queue item. While operation is set and halt is
 * clear, the 100 ms timer asks for the next Step. The flags requested, executing, operation, halt
 * and closed decide both when a new request is allowed and which buttons Refresh enables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.InPlaceFamilies
{
    // Critical queue ownership: requests are one outstanding handoff, progress
    // is advanced by the Revit handler, and Stop asks for a coherent boundary.
    // 核心队列所有权：请求只有一次交接；进度由 Revit handler 推进；停止在完整边界处暂停。
    // La requête est unique; la handler Revit fait progresser; stop à limite.
    internal sealed class ReFamilyHandler : IExternalEventHandler
    {
        /// <summary>
        /// Created together with the handler; every UI event wired in the constructor targets this
        /// instance.
        /// </summary>
        internal readonly ReFamilyWindow Window = new ReFamilyWindow();
        /// <summary>
        /// Raised by Request and Close. AbortInitialization checks it for null, so it can still be
        /// unset when initialization is aborted.
        /// </summary>
        internal ExternalEvent Event;
        /// <summary>
        /// The timer both repaints elapsed progress and requests the next Step, but only while
        /// nothing is requested or executing.
        /// </summary>
        private readonly Document document; private readonly string documentTitle; private readonly Timer timer = new Timer { Interval = 100 };
        /// <summary>
        /// Maps each item's Source to its grid row. Only Refresh(true) rebuilds this map;
        /// Refresh(false) edits cells in place and skips items that have no row.
        /// </summary>
        private readonly Dictionary<string, DataGridViewRow> rows = new Dictionary<string, DataGridViewRow>();
        /// <summary>
        /// Sources already attempted in the current stage, whether they succeeded or failed. The
        /// set is passed to ReFamilyQueue.Needs so an item is not picked twice in one stage. Start
        /// clears it.
        /// </summary>
        private readonly HashSet<string> completedThisStage = new HashSet<string>();
        private readonly ReFamilyPassCache cache = new ReFamilyPassCache();
        private readonly ReFamilyProgress progress = new ReFamilyProgress();
        /// <summary>
        /// requested holds at most one command waiting for Execute; operation is the running stage;
        /// lastCreateFailure holds the message of the previous failed Create step.
        /// </summary>
        private ReFamilyRun run; private string requested; private string operation; private string lastCreateFailure;
        /// <summary>
        /// executing is true only inside ExecuteCore. closed is set once by Close or
        /// AbortInitialization and is never cleared. firstStep is set by Start and consumed by the
        /// first Step.
        /// </summary>
        private string resumeTaskId; private bool halt; private bool executing; private bool closed; private bool freshInspection; private bool firstStep;
        /// <summary>
        /// categoriesLoaded makes the category probe run once; template is looked up on the first
        /// Create step and reset by Start; paintedElapsed lets timer repaints skip unchanged text.
        /// </summary>
        private bool categoriesLoaded; private string template; private string paintedElapsed;
        /// <summary>
        /// Kept so the DocumentChanged subscription can be removed during cleanup.
        /// </summary>
        private Autodesk.Revit.ApplicationServices.Application nativeApplication;
        private readonly ReFamilyLifecycle.Session session;
        /// <summary>
        /// Used to delay disposal of the event until after the Execute call that detected closing
        /// has returned.
        /// </summary>
        private Timer cleanupTimer; private bool cleanupScheduled;

        /// <summary>
        /// Wires the window to Request or Start, subscribes to document changes, then renders the
        /// stored queue.
        /// </summary>
        internal ReFamilyHandler(Document doc, ReFamilyRun state, ReFamilyLifecycle.Session lifetime) {
            session = lifetime;
            document = doc; documentTitle = doc.Title; run = state; RestoreScope();
            // Index 1 means "Independent" and any other index means "Assembly"; Create and Inspect
            // use the same mapping.
            Window.Mode.SelectedIndex = run.Mode == "Independent" ? 1 : 0;
            nativeApplication = doc.Application;
            // Edits made by anything other than this handler's own Execute clear the cache (see
            // OnDocumentChanged).
            nativeApplication.DocumentChanged += OnDocumentChanged;
            Window.Inspect.Click += delegate { Request("Inspect"); };
            Window.NewTask.Click += delegate { Request("NewTask"); };
            Window.ResumeTask.Click += delegate {
                // Critical resume race: snapshot the selected task before
                // switching to the current task.
                resumeTaskId = Window.HistoryTasks.CurrentRow == null ? null : Window.HistoryTasks.CurrentRow.Tag as string;
                // The Tag is the task id written by RefreshHistory. A row without a string Tag
                // requests nothing.
                if (resumeTaskId != null) Request("ResumeTask");
            };
            // The history grid is rebuilt each time its page is shown, so it reflects the current
            // run.
            Window.Pages.SelectedIndexChanged += delegate { if (Window.Pages.SelectedTab == Window.HistoryPage) RefreshHistory(); };
            Window.HistoryTasks.SelectionChanged += delegate { RefreshHistoryDetails(); };
            Window.AdvancedFilter.Click += delegate { Request("AdvancedFilter"); };
            // Output categories are probed on the first dropdown open; after categoriesLoaded is
            // set, opening the list requests nothing.
            Window.OutputCategory.DropDown += delegate { if (!categoriesLoaded) Request("Categories"); };
            Window.FamiliesOnly.Click += delegate { Request("FilterFamilies"); };
            Window.InPlaceOnly.Click += delegate { Request("FilterInPlace"); };
            // Creation uses the mode and category recorded at the last Inspect. For example,
            // inspecting in Assembly mode and then switching the window to Independent blocks
            // Create until Inspect runs again.
            Window.Create.Click += delegate {
                // Critical mode/category binding: create from the reviewed set.
                if ((Window.Mode.SelectedIndex == 1 ? "Independent" : "Assembly") != run.Mode ||
                    ChosenCategory() != run.OutputCategory) {
                    // Returning here means no Start call, so nothing is queued.
                    Window.Status.Text = "Choose Inspect after changing the output mode or category.";
                    return;
                }
                // Only Pending and Failed items are queued for creation. When there are none, the
                // click does nothing and shows no message.
                int count = ReFamilyStore.Active(run).Count(i => i.Status == "Pending" || i.Status == "Failed");
                if (count == 0) return;
                // Critical destructive-switch authority: create only after an
                // explicit reviewed user action.
                if (ZalnetraUi.Confirm(Window, "ZALNETRA ReFamily", "Proceed to Creation", count + " originals queued. Completed replacements remain. Originals are kept. No project file save.", "Proceed")) Start("Create");
            };
            // Check runs only after confirmation and then steps through items the same way as
            // Create.
            Window.Check.Click += delegate { if (ZalnetraUi.Confirm(Window, "ZALNETRA ReFamily", "Proceed to Check", "Verify current geometry, volume and information, then open the review view?", "Proceed")) Start("Check"); };
            Window.Delete.Click += delegate {
                // Only items whose status ReFamilyQueue allows for deletion and that have a Target
                // are counted. The same test enables the Delete button in Refresh.
                int count = ReFamilyStore.Active(run).Count(i => ReFamilyQueue.CanRequestDeletion(i.Status) && !string.IsNullOrEmpty(i.Target));
                // Critical verified-deletion authority: deletion is explicit,
                // queued and verified before each original is removed.
                if (count > 0 && ZalnetraUi.Confirm(Window, "ZALNETRA ReFamily", "Delete Originals", "Delete up to " + count + " originals? Each replacement and deletion impact is verified before deletion. Failed originals remain.", "Delete Originals")) Start("Delete");
            };
            // Clearing operation also turns an already raised but not yet executed Step into a
            // no-op, because ExecuteCore only steps when operation is non-null and halt is false.
            // A step that is already running finishes its current item.
            Window.Stop.Click += delegate { halt = true; operation = null; timer.Stop(); progress.Pause("Completed results kept"); PaintProgress(); Window.Status.Text = "Paused. Completed batches retained."; Refresh(false); };
            Window.Review.Click += delegate { Request("View"); };
            // The folder is created first so Explorer always opens an existing path.
            Window.Reports.Click += delegate { System.IO.Directory.CreateDirectory(AuditReport.Folder); Process.Start("explorer.exe", "\"" + AuditReport.Folder + "\""); };
            Window.FormClosing += delegate(object sender, FormClosingEventArgs e) { // Stop becomes the stage boundary when a formal operation owns the thread.
                // While Execute is running, the close is cancelled and halt is set. The user has
                // to close again once the step returns.
                if (executing) { halt = true; e.Cancel = true; }
            };
            timer.Tick += delegate {
                using (session.EnterCallback()) {
                    // The repaint is not forced, so it only redraws when the elapsed text has
                    // changed since the last paint.
                    if (!closed && !executing && progress.Running) PaintProgress(false);
                    // Auto-advance: each item gets its own external event. The next Step is
                    // requested only after the previous one has fully returned and the event is no
                    // longer pending.
                    if (!closed && !executing && requested == null && operation != null && !halt && !Event.IsPending) Request("Step");
                }
            };
            // Refresh(true) builds the grid and the history before the first status is shown.
            Refresh(true); Window.Status.Text = "Ready.";
        }

        /// <summary>
        /// Returns 0 when nothing is selected. Create compares this value with run.OutputCategory,
        /// so 0 only passes if 0 was what Inspect recorded.
        /// </summary>
        private long ChosenCategory() {
            var chosen = Window.OutputCategory.SelectedItem as ReFamilyCategoryOption;
            return chosen == null ? 0 : chosen.Id;
        }

        /// <summary>
        /// The scope strings must match the ones Inspect writes. A recorded category that is
        /// missing from the list is added as a placeholder, so ChosenCategory still returns the
        /// recorded id and the Create check passes.
        /// </summary>
        private void RestoreScope() {
            Window.Selected.Checked = run.Scope == "Selected";
            Window.CurrentView.Checked = run.Scope == "All in Current View";
            Window.WholeProject.Checked = run.Scope == "Whole Project";
            // Cast throws if the combo box holds anything other than ReFamilyCategoryOption items.
            var chosen = Window.OutputCategory.Items.Cast<ReFamilyCategoryOption>()
                .FirstOrDefault(x => x.Id == run.OutputCategory);
            if (chosen == null) {
                chosen = new ReFamilyCategoryOption { Id = run.OutputCategory, Name = "Recorded category " + run.OutputCategory };
                Window.OutputCategory.Items.Add(chosen);
            }
            Window.OutputCategory.SelectedItem = chosen;
        }

        /// <summary>
        /// Resets all per-stage state before the first Step, so a restarted stage retries items
        /// that failed in an earlier run of it.
        /// </summary>
        private void Start(string stage) {
            cache.Clear();
            lastCreateFailure = null;
            operation = stage; halt = false; completedThisStage.Clear(); template = null; firstStep = true;
            // The initial total counts the items that still need this stage, with none treated as
            // done yet.
            progress.Begin(stage, ReFamilyStore.Active(run).Count(i => ReFamilyQueue.Needs(stage, i.Status, false)));
            PaintProgress();
            Request("Step"); timer.Start();
        }

        /// <summary>
        /// Enforces a single outstanding command. A request made while closed, while one is already
        /// waiting or executing, or while the event is pending is dropped silently. For example, a
        /// double-clicked Inspect raises the event only once.
        /// </summary>
        private void Request(string command) {
            if (closed || requested != null || executing || Event.IsPending) return;
            // Inspect starts progress with a total of -1, while Review starts it with 1.
            if (command == "Inspect") { progress.Begin("Inspect", -1); PaintProgress(); }
            if (command == "View") { progress.Begin("Review", 1); PaintProgress(); }
            requested = command;
            ExternalEventRequest accepted = Event.Raise();
            // Both Accepted and Pending mean Revit will call Execute. Any other result rolls back
            // requested and operation so the window becomes usable again.
            if (accepted != ExternalEventRequest.Accepted && accepted != ExternalEventRequest.Pending) {
                requested = null; operation = null; timer.Stop();
                progress.Pause("Revit did not accept the request");
                PaintProgress();
                Window.Status.Text = "Revit did not accept the request. Please retry when idle.";
            } else {
                if (progress.Running) { progress.Update("Waiting for Revit", 0, 0); PaintProgress(); }
                Window.Status.Text = "Waiting for Revit...";
            }
            // With requested now set, Refresh(false) disables the action buttons until Execute
            // finishes.
            Refresh(false);
        }

        public string GetName() { return "ZALNETRA ReFamily incremental queue"; }
        private void OnDocumentChanged(object sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs args) {
            using (session.EnterCallback()) {
                // While executing, changes come from the handler's own step, and the cache is
                // handled by that step.
                if (!executing) cache.Clear();
            }
        }

        public void Execute(UIApplication app) {
            // Every Revit callback runs inside session.EnterCallback, as the timer ticks and
            // DocumentChanged do.
            using (session.EnterCallback()) ExecuteCore(app);
        }

        private void ExecuteCore(UIApplication app) {
            cache.ReleaseInvalidated();
            // The Raise in Close lands here. Disposal of the event is scheduled rather than done
            // inside its own Execute.
            if (closed) { ScheduleCleanupInApiContext(); return; }
            // requested is cleared before any work starts, but Request stays blocked by executing
            // until the finally block runs.
            var command = requested; requested = null; executing = true; AuditReport report = null;
            try {
                // Critical embedding boundary: the queue may be resumed only in its own project.
                if (app.ActiveUIDocument == null || !document.IsValidObject || !NestedVolumePolicy.SameDocument(document, app.ActiveUIDocument.Document)) throw new InvalidOperationException("Return to the project that owns this queue, then resume.");
                // The filter and category commands return before Writable and before a report
                // exists, so they never produce a report file.
                if (command == "AdvancedFilter") { ReFamilyFilterSelection.Apply(app.ActiveUIDocument, Window); return; }
                if (command == "Categories") {
                    var categories = ReFamilyOutputCategory.Probe(app.Application, Entry.FindTemplate(app.Application.FamilyTemplatePath));
                    long chosen = ChosenCategory();
                    Window.OutputCategory.Items.Clear(); Window.OutputCategory.Items.AddRange(categories.ToArray());
                    // Keeps the previous choice if it was probed again, otherwise the first probed
                    // category. If the probe returns nothing, categories[0] throws and the catch
                    // below pauses with that message.
                    Window.OutputCategory.SelectedItem = categories.FirstOrDefault(x => x.Id == chosen) ?? categories[0];
                    categoriesLoaded = true; return;
                }
                if (command == "FilterFamilies" || command == "FilterInPlace") {
                    Refresh(false); ReFamilySelection.Apply(app.ActiveUIDocument, Window, command == "FilterInPlace"); return;
                }
                // Every command from here on writes to the document and gets a report. The
                // progress callback repaints only while progress is running and the window is
                // open.
                ReFamilyEngine.Writable(document); report = new AuditReport(document);
                report.Progress = (phase, part, parts) => {
                    if (!progress.Running || closed) return;
                    progress.Update(phase, part, parts); PaintProgress();
                };
                if (command == "NewTask" || command == "ResumeTask") {
                    // The task change is applied to a freshly loaded copy of the store, which
                    // replaces run only after it has been saved.
                    var draft = ReFamilyStore.Load(document);
                    if (command == "NewTask") ReFamilyTaskState.NewTask(draft); else ReFamilyTaskState.Resume(draft, resumeTaskId);
                    NestedSample.Tx(document, report, "ReFamily task checkpoint", delegate { ReFamilyStore.Save(document, draft); });
                    // Progress is reset and scope, mode and category are restored from the new
                    // run, so Create's mode and category check compares against that task.
                    run = draft; freshInspection = false; cache.Clear(); progress.Reset(); PaintProgress(); RestoreScope(); Window.Mode.SelectedIndex = run.Mode == "Independent" ? 1 : 0;
                    Window.Pages.SelectedTab = Window.CurrentPage; Refresh(true); Window.Status.Text = command == "NewTask" ? "New task ready." : "Task restored.";
                } else if (command == "Inspect") {
                    report.UpdateProgress("Collecting elements from the selected scope", 0, 0);
                    // Scope priority: the selection first, then the whole project, otherwise the
                    // current view.
                    bool selected = Window.Selected.Checked, whole = Window.WholeProject.Checked;
                    var view = app.ActiveUIDocument.ActiveView;
                    // Current-view scope needs a non-template view that supports element
                    // iteration; otherwise the inspect stops with this message.
                    if (!selected && !whole && (view.IsTemplate || !FilteredElementCollector.IsViewValidForElementIteration(document, view.Id)))
                        throw new InvalidOperationException("The current view does not support visible-element collection.");
                    // Selected ids are used as they are. The whole project takes every
                    // FamilyInstance, and the current view takes only instances that pass
                    // VisibleInScope.
                    var ids = selected ? app.ActiveUIDocument.Selection.GetElementIds() : whole
                        ? new FilteredElementCollector(document).OfClass(typeof(FamilyInstance)).ToElementIds()
                        : new FilteredElementCollector(document, view.Id).OfClass(typeof(FamilyInstance)).ToElementIds()
                            .Where(id => VisibleInScope(document, view, id)).ToList();
                    // The view's UniqueId is recorded only for view-based scopes and is null for
                    // the whole project.
                    var next = ReFamilyEngine.Inspect(document, ReFamilyStore.Load(document), ids, selected ? "Selected" : whole ? "Whole Project" : "All in Current View", whole ? null : view.UniqueId, Window.Mode.SelectedIndex == 1 ? "Independent" : "Assembly", ChosenCategory());
                    NestedSample.Tx(document, report, "ReFamily inspection checkpoint", delegate { ReFamilyStore.Save(document, next); });
                    // Setting Total and Done to the active count makes the finished inspect show a
                    // full bar.
                    run = next; progress.Total = progress.Done = run.Active.Count; progress.Finish(); PaintProgress(); cache.Clear(); freshInspection = false; Window.Status.Text = run.Active.Count + " in-place originals found."; Refresh(true);
                } else if (command == "View") {
                    // Review counts as one successful unit against the total of 1 set in Request.
                    OpenView(app, report); progress.Advance(true); progress.Finish(); PaintProgress();
                } else if (command == "Step" && operation != null && !halt) Step(app, report);
            } catch (Exception ex) {
                // Any exception ends the stage: no further Step is requested, and the exception
                // message becomes the status text.
                cache.Clear(); operation = null; timer.Stop(); halt = true; progress.Pause("Stopped with an error"); PaintProgress();
                if (report != null) { report.Outcome = "REFAMILY PAUSED"; report.Messages.Add(ex.ToString()); }
                Window.Status.Text = ex.Message;
            } finally {
                // The cache survives between steps only while a stage is still running and not
                // halted.
                if (operation == null || halt) cache.Clear(); cache.ReleaseInvalidated();
                // A report is saved only when it has messages. A failed save is appended to the
                // status instead of being thrown.
                if (report != null && report.Messages.Count > 0) {
                    try { report.Save(); }
                    catch (Exception ex) { Window.Status.Text += " Report: " + ex.Message; }
                }
                // executing is cleared before Refresh, so buttons and new requests are enabled
                // again.
                executing = false; Refresh(false);
            }
        }

        /// <summary>
        /// An element counts as visible only if it is not hidden in the view, its category is not
        /// hidden there, and it survives any active temporary hide or isolate.
        /// </summary>
        private static bool VisibleInScope(Document doc, Autodesk.Revit.DB.View view, ElementId id) {
            Element element = doc.GetElement(id);
            if (element == null || element.IsHidden(view)) return false;
            if (element.Category != null && view.CanCategoryBeHidden(element.Category.Id) &&
                view.GetCategoryHidden(element.Category.Id)) return false;
            return !view.IsTemporaryHideIsolateActive() ||
                   view.IsElementVisibleInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate, id);
        }

        /// <summary>
        /// Handles one queue item per call. run is reloaded from the document on every step after
        /// the first, so the stored queue decides what remains.
        /// </summary>
        private void Step(UIApplication app, AuditReport report) {
            // The stage is captured locally because operation can be cleared during this step, for
            // example after a repeated failure.
            string stage = operation; // Critical stale-callback guard: retain the requested stage.
            if (firstStep) {
                // After Start, the first step either saves a fresh inspection or reloads the
                // stored queue, then recomputes the total from it.
                if (freshInspection) { NestedSample.Tx(document, report, "ReFamily scope checkpoint", delegate { ReFamilyStore.Save(document, run); }); freshInspection = false; }
                else run = ReFamilyStore.Load(document);
                progress.Total = ReFamilyStore.Active(run).Count(i => ReFamilyQueue.Needs(stage, i.Status, false)); firstStep = false; Refresh(true); PaintProgress();
            } else run = ReFamilyStore.Load(document);
            // The first active item that ReFamilyQueue.Needs still accepts, given whether it was
            // already attempted this stage, is processed.
            IEnumerable<BatchItem> items = ReFamilyStore.Active(run).Where(i => ReFamilyQueue.Needs(stage, i.Status, completedThisStage.Contains(i.Source)));
            var item = items.FirstOrDefault();
            if (item == null) {
                // No item is left, so the stage is closed: Create records "Created", Check records
                // "Checked", and Delete records "Cleaned".
                operation = null; timer.Stop(); run.Data.Stage = stage == "Create" ? "Created" : stage == "Check" ? "Checked" : "Cleaned";
                NestedSample.Tx(document, report, "ReFamily stage complete", delegate { ReFamilyStore.Save(document, run); });
                // The review view opens only for stages that ReFamilyQueue marks for it, and only
                // when the queue has items.
                if (ReFamilyQueue.OpenReviewAfter(stage) && run.Active.Count > 0) OpenView(app, report);
                progress.Finish(); PaintProgress();
                Window.Status.Text = (ReFamilyStore.Active(run).Any(i => i.Status == "Pending") ? "Paused. Pending originals require Resume. " : "Complete. ") + Counts();
                return;
            }
            // The template is looked up once per Create stage. A missing template aborts the whole
            // stage through ExecuteCore's catch.
            if (stage == "Create" && template == null) { template = Entry.FindTemplate(app.Application.FamilyTemplatePath); if (template == null) throw new InvalidOperationException("Generic Model family template was not found."); }
            // Work is done on a clone. On success the clone becomes run; on failure the clone is
            // dropped and the failure is written to the current run.
            var stopwatch = Stopwatch.StartNew(); var next = ReFamilyStore.Clone(run);
            // Single throws unless the Source occurs exactly once in the clone.
            var batch = next.Data.Items.Single(i => i.Source == item.Source);
            progress.BeginElement(item.SourceId); PaintProgress();
            Window.Status.Text = stage + " | " + item.SourceId; Window.Status.Refresh();
            bool saved = false;
            try {
                // After a create, a failure to record it in the cache only resets the cache and
                // logs a message. The item still counts as created, and Check stores Passed with
                // its time in the clone.
                if (stage == "Create") {
                    ReFamilyEngine.CreateOne(document, next, batch, template, report, cache);
                    try { cache.Record(document, batch); }
                    catch (Exception cacheEx) { cache.Clear(); report.Messages.Add("Prototype index reset after committed result: " + cacheEx.Message); }
                }
                else if (stage == "Check") { ReFamilyEngine.CheckOne(document, batch, report); batch.Status = "Passed"; batch.Detail = "Geometry, volume and information passed."; next.Seconds[item.Source] = stopwatch.Elapsed.TotalSeconds; NestedSample.Tx(document, report, "ReFamily check checkpoint", delegate { ReFamilyStore.Save(document, next); }); }
                else ReFamilyEngine.DeleteOne(document, next, batch, report);
                // Success clears lastCreateFailure, so only consecutive identical Create failures
                // can trigger the pause below.
                run = next; saved = true; lastCreateFailure = null;
            } catch (Exception ex) {
                cache.Clear();
                // A message starting with "CRITICAL:" is rethrown without marking the item, so
                // ExecuteCore pauses the whole stage.
                if (ex.Message.StartsWith("CRITICAL:", StringComparison.Ordinal)) throw;
                // Delete failures become "Delete blocked" and other failures become "Failed". Both
                // are counted as failed in Counts and in the history.
                item.Status = stage == "Delete" ? "Delete blocked" : "Failed"; item.Detail = ex.Message;
                run.Seconds[item.Source] = stopwatch.Elapsed.TotalSeconds;
                report.Outcome = "REFAMILY ELEMENT FAILED; EARLIER RESULTS KEPT"; report.Messages.Add(item.SourceId + " | " + ex);
                NestedSample.Tx(document, report, "ReFamily failure checkpoint", delegate { ReFamilyStore.Save(document, run); });
                // ReFamilyQueue compares the previous Create failure message with the current one.
                // For example, two consecutive Create items that fail with the same message halt
                // the stage.
                if (ReFamilyQueue.PauseForRepeatedFailure(stage, lastCreateFailure, ex.Message)) {
                    // Critical create safeguard: two same-signature failures stop the run.
                    operation = null; halt = true; timer.Stop();
                    report.Outcome = "REFAMILY PAUSED AFTER REPEATED FAILURE; EARLIER RESULTS KEPT";
                }
                // Only Create failures are remembered, so Check and Delete failures never feed the
                // repeated-failure test.
                lastCreateFailure = stage == "Create" ? ex.Message : null;
            }
            // The item is marked attempted whatever the outcome, so the next Step moves on instead
            // of retrying it in this stage.
            completedThisStage.Add(item.Source); progress.Advance(saved);
            if (halt) progress.Pause("Paused after repeated failure; completed results kept");
            else progress.Update("Saving report", 0, 0);
            // The time is written to run after the outcome, so the grid shows seconds for both
            // passed and failed items.
            PaintProgress(); run.Seconds[item.Source] = stopwatch.Elapsed.TotalSeconds;
            // Successful is Done minus Failed. For example, Done 5 with Failed 2 shows
            // "Successful: 3 | Failed: 2".
            Window.Status.Text = halt ? "Paused: repeated failure. Completed results kept."
                : "Successful: " + (progress.Done - progress.Failed) + " | Failed: " + progress.Failed;
        }

        /// <summary>
        /// Builds a temporary run for the review view from the active items plus extra rows: each
        /// additional part target in Independent mode, or each child of the created instance
        /// otherwise.
        /// </summary>
        private void OpenView(UIApplication app, AuditReport report) {
            report.UpdateProgress("Preparing review view", 0, 0);
            BatchRun review = new BatchRun { Id = run.Data.Id, ViewId = run.Data.ViewId };
            foreach (var item in ReFamilyStore.Active(run)) { review.Items.Add(item);
                if (item.Mode == "Independent")
                    foreach (string id in item.PartTargets.Where(uid => uid != item.Target))
                        review.Items.Add(new BatchItem { Source = item.Source, Target = id, Status = item.Status });
                else {
                    // Critical review completeness: keep each created replacement's descendants.
                    var target = string.IsNullOrEmpty(item.Target) ? null : document.GetElement(item.Target) as FamilyInstance;
                    if (target != null) foreach (var child in NestedSample.Children(document, target))
                        review.Items.Add(new BatchItem { Source = item.Source, Target = child.UniqueId, Status = item.Status });
                }
            }
            View3D view = null;
            // The view id from the review run is copied into run before saving, which is what
            // enables the Review button in Refresh.
            NestedSample.Tx(document, report, "ReFamily review view", delegate { view = BatchReviewView.Update(document, review, "Both"); run.Data.ViewId = review.ViewId; ReFamilyStore.Save(document, run); });
            // The created view is activated after the view work above has finished.
            app.ActiveUIDocument.ActiveView = view;
        }
        /// <summary>
        /// Created counts any item with a Target, including deleted ones. Failed includes "Delete
        /// blocked".
        /// </summary>
        private string Counts() { var active = ReFamilyStore.Active(run).ToList(); return "Created " + active.Count(i => !string.IsNullOrEmpty(i.Target)) + " | Passed " + active.Count(i => i.Status == "Passed") + " | Failed " + active.Count(i => i.Status == "Failed" || i.Status == "Delete blocked") + " | Pending " + active.Count(i => i.Status == "Pending") + " | Deleted " + active.Count(i => i.Status == "Deleted"); }
        /// <summary>
        /// The timer calls this with force false, so painting is skipped while the elapsed text is
        /// unchanged.
        /// </summary>
        private void PaintProgress(bool force = true) {
            if (closed || Window.IsDisposed) return;
            string text = progress.Elapsed; if (!force && paintedElapsed == text) return; paintedElapsed = text;
            Window.ProgressCaption.Text = progress.Caption; Window.ProgressCount.Text = progress.CountText;
            Window.ProgressDetail.Text = progress.DetailText; Window.ProgressBar.SetProgress(progress.Percent, progress.Failed > 0);
            Window.ProgressArea.Refresh();
        }
        /// <summary>
        /// Lists every task except the current one, in reverse of the stored order, and restores
        /// the previous selection by task id.
        /// </summary>
        private void RefreshHistory() {
            string selected = Window.HistoryTasks.CurrentRow == null ? null : Window.HistoryTasks.CurrentRow.Tag as string;
            Window.HistoryTasks.Rows.Clear();
            foreach (var task in run.Tasks.Where(t => t.Id != run.CurrentTaskId).Reverse())
            {
                DateTime started;
                // An unparsable start time shows as an empty cell instead of throwing.
                var when = DateTime.TryParse(task.StartedUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out started) ? started.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "";
                int index = Window.HistoryTasks.Rows.Add(task.Name, when, task.Items.Count,
                    task.Items.Count(i => i.Created), task.Items.Count(i => i.Status == "Passed" || i.Status == "Deleted"),
                    task.Items.Count(i => i.Status == "Failed" || i.Status == "Delete blocked"));
                Window.HistoryTasks.Rows[index].Tag = task.Id;
            }
            foreach (DataGridViewRow row in Window.HistoryTasks.Rows) if ((string)row.Tag == selected) { Window.HistoryTasks.CurrentCell = row.Cells[0]; break; }
            // The count shown excludes the current task, because it was filtered out above.
            Window.HistoryTitle.Text = documentTitle + " | " + Window.HistoryTasks.Rows.Count + " previous tasks";
            RefreshHistoryDetails();
        }
        /// <summary>
        /// Shows the selected task's items and allows Resume only while nothing is requested,
        /// executing or staged.
        /// </summary>
        private void RefreshHistoryDetails() {
            Window.HistoryDetails.Rows.Clear();
            string id = Window.HistoryTasks.CurrentRow == null ? null : Window.HistoryTasks.CurrentRow.Tag as string;
            var task = run.Tasks.SingleOrDefault(t => t.Id == id);
            if (task != null) foreach (var item in task.Items) Window.HistoryDetails.Rows.Add(item.SourceId, item.Status, item.Detail);
            Window.ResumeTask.Enabled = task != null && !executing && requested == null && operation == null;
        }
        /// <summary>
        /// Refresh(true) rebuilds the grid and the history. After that, cells are written only when
        /// their value differs, which keeps repeated refreshes cheap.
        /// </summary>
        private void Refresh(bool rebuild) {
            if (closed) return;
            var items = ReFamilyStore.Active(run).ToList();
            if (rebuild) { Window.Results.Rows.Clear(); rows.Clear(); foreach (var item in items) { int index = Window.Results.Rows.Add(item.SourceId, item.Status, "", item.Detail); rows.Add(item.Source, Window.Results.Rows[index]); } RefreshHistory(); }
            foreach (var item in items) { DataGridViewRow row; if (!rows.TryGetValue(item.Source, out row)) continue;
                // Seconds are shown to one decimal, for example 12.345 becomes "12.3". Items
                // without a recorded time show an empty cell.
                object[] values = { item.SourceId, item.Status, run.Seconds.TryGetValue(item.Source, out double sec) ? sec.ToString("0.0") : "", item.Detail };
                for (int col = 0; col < values.Length; col++) if (!Equals(row.Cells[col].Value, values[col])) row.Cells[col].Value = values[col];
            }
            // Assemblies counts distinct positive Group values among items that have a Target.
            int assemblies = items.Where(i => !string.IsNullOrEmpty(i.Target) && i.Group > 0).Select(i => i.Group).Distinct().Count();
            // Independent items contribute all their part types; other items contribute their
            // single target type when it is set.
            int types = items.SelectMany(i => i.Mode == "Independent" ? i.PartTypes : string.IsNullOrEmpty(i.TargetType) ? new List<string>() : new List<string>{ i.TargetType }).Distinct().Count();
            int parts = items.Where(i => i.Mode == "Independent").Sum(i => i.PartTargets.Count);
            Window.Summary.Text = items.Count + " originals | Assemblies " + assemblies + " | Independent parts " + parts + " | Types " + types + "\r\n" + Counts();
            var task = run.Tasks.SingleOrDefault(t => t.Id == run.CurrentTaskId); Window.Summary.Text = task == null ? "No current task." : task.Name + " | " + Window.Summary.Text;
            Window.Summary.AccessibleDescription = documentTitle;
            // busy covers a waiting request, a running Execute and an active stage, so controls
            // stay locked between auto-advanced steps.
            bool busy = executing || requested != null || operation != null;
            Window.Inspect.Enabled = Window.Selected.Enabled = Window.CurrentView.Enabled = Window.Mode.Enabled = !busy;
            Window.FilterSelection.Enabled = Window.FamiliesOnly.Enabled = Window.InPlaceOnly.Enabled = Window.AdvancedFilter.Enabled = Window.WholeProject.Enabled = Window.OutputCategory.Enabled = !busy;
            Window.NewTask.Enabled = !busy; Window.ResumeTask.Enabled = !busy && Window.HistoryTasks.CurrentRow != null;
            Window.Create.Enabled = !busy && items.Any(i => i.Status == "Pending" || i.Status == "Failed");
            // The button reads "2. Resume / Retry" once any item has a Target.
            Window.Create.Text = items.Any(i => !string.IsNullOrEmpty(i.Target)) ? "2. Resume / Retry" : "2. Proceed";
            Window.Check.Enabled = !busy && items.Any(i => !string.IsNullOrEmpty(i.Target) && i.Status != "Deleted");
            Window.Delete.Enabled = !busy && items.Any(i => ReFamilyQueue.CanRequestDeletion(i.Status) && !string.IsNullOrEmpty(i.Target));
            Window.Review.Enabled = !busy && !string.IsNullOrEmpty(run.Data.ViewId);
            // Stop is available only while busy. Exit and history close are disabled only during
            // Execute itself.
            Window.Stop.Enabled = busy; Window.ExitButton.Enabled = !executing; Window.HistoryClose.Enabled = !executing;
        }
        internal void Close() {
            // Critical close boundary: outside formal Execute, release the event
            // first; formal execution returns to Revit before finishing cleanup.
            if (closed) return;
            // closed makes Request, Refresh and PaintProgress no-ops from now on.
            closed = true;
            halt = true; operation = null; requested = null;
            try {
                timer.Stop();
                timer.Dispose();
                progress.Pause("Closed");
                cache.Clear();
                // This Raise makes Execute see closed and schedule disposal of the event. A
                // refused raise or any exception marks the session as failed.
                var accepted = Event.Raise();
                if (accepted != ExternalEventRequest.Accepted && accepted != ExternalEventRequest.Pending) session.Fail();
            } catch { session.Fail(); }
        }

        /// <summary>
        /// Tears everything down at once: it unsubscribes, clears the cache and disposes the
        /// window. The event is disposed here unless a raise is still pending, in which case
        /// Execute handles it through ScheduleCleanupInApiContext.
        /// </summary>
        internal void AbortInitialization() {
            closed = true; halt = true; operation = null; requested = null;
            try {
                timer.Stop(); timer.Dispose();
                if (nativeApplication != null) { nativeApplication.DocumentChanged -= OnDocumentChanged; nativeApplication = null; }
                cache.Clear(); cache.ReleaseInvalidated();
                if (!Window.IsDisposed) Window.Dispose();
                // The AppDomain slot is cleared only if it still refers to this window, so another
                // window's registration is left alone.
                if (object.ReferenceEquals(AppDomain.CurrentDomain.GetData("ZALNETRA.ReFamily.ActiveWindow"), Window))
                    AppDomain.CurrentDomain.SetData("ZALNETRA.ReFamily.ActiveWindow", null);
                if (Event != null && Event.IsPending) {
                    var cleanup = Event.Raise();
                    if (cleanup != ExternalEventRequest.Accepted && cleanup != ExternalEventRequest.Pending) session.Fail();
                } else {
                    if (Event != null) { Event.Dispose(); Event = null; }
                    session.CompleteCleanup();
                }
            } catch { session.Fail(); }
        }

        /// <summary>
        /// Called from Execute once closed is set. It unsubscribes immediately and lets a 250 ms
        /// timer dispose the event after Execute has returned. cleanupScheduled stops a second
        /// timer from being created.
        /// </summary>
        private void ScheduleCleanupInApiContext() {
            if (cleanupScheduled) return;
            try {
                if (nativeApplication != null) { nativeApplication.DocumentChanged -= OnDocumentChanged; nativeApplication = null; }
                cache.ReleaseInvalidated();
                cleanupTimer = new Timer { Interval = 250 };
                cleanupTimer.Tick += delegate {
                    using (session.EnterCallback()) {
                        try {
                            // The timer stops and disposes itself first, so the cleanup runs only
                            // once even if another tick was queued.
                            cleanupTimer.Stop(); cleanupTimer.Dispose(); cleanupTimer = null;
                            Event.Dispose(); Event = null; session.CompleteCleanup();
                        } catch { session.Fail(); }
                    }
                };
                cleanupTimer.Start();
                cleanupScheduled = true;
            } catch { session.Fail(); }
        }
    }
}
