/*
 * Runs the in-place family replacement queue for one Revit document from a WinForms window,
 * through a single external event. Button clicks call Request, which stores a command name in
 * requested and raises Event; Revit later calls Execute, and ExecuteCore consumes that name and
 * dispatches it inside the API context. The Create, Check and Delete stages handle one queue item
 * per Execute call: Start queues the first Step, and the 100 ms timer queues each later Step while
 * the handler is idle. Queue state is reloaded from and saved to the document through
 * ReFamilyStore, and each save runs in its own NestedSample transaction. Close and
 * AbortInitialization take the handler down, and the final disposal is deferred to a timer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Rocks.ArrayFamilyByPath;
using View = Autodesk.Revit.DB.View;
namespace Zalnetra.InPlaceFamilies {
  /// <summary>
  /// Event must be assigned by the creator before any button or timer tick calls Request, because
  /// Request and the tick handler dereference it without a null check.
  /// </summary>
  internal sealed class ReFamilyHandler : IExternalEventHandler
  {
    internal ExternalEvent Event;
    internal readonly ReFamilyWindow Window=new ReFamilyWindow();
    /// <summary>
    /// Drives both the repainting of elapsed time and the chaining of Step requests while a stage
    /// runs; Start starts it, and Stop, errors, stage completion and Close stop it.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=100};
    /// <summary>
    /// Maps each item's Source key to its grid row; it is filled only by Refresh(true), so
    /// Refresh(false) updates existing rows and never adds new ones.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string,System.Windows.Forms.DataGridViewRow> rows=new System.Collections.Generic.Dictionary<string,System.Windows.Forms.DataGridViewRow>();
    /// <summary>
    /// completedThisStage holds the Source of every item already attempted in the current stage,
    /// successful or not, and Step passes it to ReFamilyQueue.Needs when it picks the next item;
    /// Start clears it.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> completedThisStage=new System.Collections.Generic.HashSet<string>();private readonly ReFamilyPassCache cache=new ReFamilyPassCache();
    private readonly ReFamilyProgress progress=new ReFamilyProgress();
    private readonly Autodesk.Revit.DB.Document document;
    private readonly string documentTitle;
    private readonly ReFamilyLifecycle.Session session;
    /// <summary>
    /// requested is the command waiting for Execute, and operation is the running stage ("Create",
    /// "Check" or "Delete") or null; executing, closed and halt together gate every new request;
    /// template caches the family template path for one Create stage; paintedElapsed holds the last
    /// painted elapsed text.
    /// </summary>
    private ReFamilyRun run;private string requested;private string operation;private string lastCreateFailure;private string resumeTaskId;private bool halt,executing,closed,freshInspection,firstStep,categoriesLoaded;private string template,paintedElapsed;private Autodesk.Revit.ApplicationServices.Application nativeApplication;private System.Windows.Forms.Timer cleanupTimer;private bool cleanupScheduled;
    /// <summary>
    /// Wires the window to the handler; Execute runs only after Event has been set, so no button
    /// click is acted on during construction.
    /// </summary>
    internal ReFamilyHandler(Autodesk.Revit.DB.Document doc,ReFamilyRun state,ReFamilyLifecycle.Session lifetime) {
      session=lifetime;
      document=doc; documentTitle=doc.Title; run=state; RestoreScope();
      // Mode index 1 means "Independent" and index 0 means "Assembly"; the same mapping is used in
      // Create.Click, Inspect and task restore.
      Window.Mode.SelectedIndex=run.Mode=="Independent"?1:0;
      nativeApplication=doc.Application;
      nativeApplication.DocumentChanged+=OnDocumentChanged;
      Window.Inspect.Click+=(a,b)=>Request("Inspect");
      Window.NewTask.Click+=(a,b)=>Request("NewTask");
      // The task id comes from the Tag of the current history row, and without a selected row
      // nothing is requested.
      Window.ResumeTask.Click+=(a,b)=>{resumeTaskId=Window.HistoryTasks.CurrentRow==null?null:Window.HistoryTasks.CurrentRow.Tag as string;if(resumeTaskId!=null)Request("ResumeTask");};
      Window.Pages.SelectedIndexChanged+=(a,b)=>{if(Window.Pages.SelectedTab==Window.HistoryPage)RefreshHistory();};
      Window.HistoryTasks.SelectionChanged+=(a,b)=>RefreshHistoryDetails();
      Window.AdvancedFilter.Click+=(a,b)=>Request("AdvancedFilter");
      // Categories are probed on the first drop-down only; ExecuteCore sets categoriesLoaded after
      // the list is filled.
      Window.OutputCategory.DropDown+=(a,b)=>{if(!categoriesLoaded)Request("Categories");};
      Window.FamiliesOnly.Click+=(a,b)=>Request("FilterFamilies");
      Window.InPlaceOnly.Click+=(a,b)=>Request("FilterInPlace");
      // Creation is refused when the mode or category on screen differs from the one recorded at
      // inspection. Pending and Failed items count as queued, so 3 pending plus 2 failed gives "5
      // originals queued"; when the count is 0 nothing happens.
      Window.Create.Click+=(a,b)=>{if((Window.Mode.SelectedIndex==1?"Independent":"Assembly")!=run.Mode||ChosenCategory()!=run.OutputCategory){Window.Status.Text="Choose Inspect after changing the output mode or category.";return;}int count=ReFamilyStore.Active(run).Count(i=>i.Status=="Pending"||i.Status=="Failed");if(count==0)return;if(ZalnetraUi.Confirm(Window,"ZALNETRA ReFamily","Proceed to Creation",count+" originals queued. Completed replacements remain. Originals are kept. No project file save.","Proceed"))Start("Create");};
      Window.Check.Click+=(a,b)=>{if(ZalnetraUi.Confirm(Window,"ZALNETRA ReFamily","Proceed to Check","Verify current geometry, volume and information, then open the review view?","Proceed"))Start("Check");};
      // Only items whose status allows a deletion request and that already have a Target are
      // counted, and the dialog is skipped when none qualify.
      Window.Delete.Click+=(a,b)=>{int xs=ReFamilyStore.Active(run).Count(i=>ReFamilyQueue.CanRequestDeletion(i.Status)&&!string.IsNullOrEmpty(i.Target));if(xs>0&&ZalnetraUi.Confirm(Window,"ZALNETRA ReFamily","Delete Originals","Delete up to "+xs+" originals? Each replacement and deletion impact is verified before deletion. Failed originals remain.","Delete Originals"))Start("Delete");};
      // Stop does not cancel a Step that is already running inside Revit; clearing operation and
      // setting halt only keeps the timer and ExecuteCore from chaining another Step.
      Window.Stop.Click+=(a,b)=>{halt=true;operation=null;timer.Stop();progress.Pause("Completed results kept");PaintProgress();Window.Status.Text="Paused. Completed batches retained.";Refresh(false);};
      Window.Review.Click+=(a,b)=>Request("View");
      Window.Reports.Click+=(a,b)=>{Directory.CreateDirectory(AuditReport.Folder);Process.Start("explorer.exe","\""+AuditReport.Folder+"\"");};
      // While Execute is running the close is refused and halt is set, so the user has to close
      // the window again once the current call returns.
      Window.FormClosing+=(sender,e)=>{if(executing){halt=true;e.Cancel=true;}};
      // Repaints without forcing, so the paint happens only when the elapsed text has changed. The
      // next Step is queued only when nothing is requested, executing or pending and the stage has
      // not been halted.
      timer.Tick+=(a,b)=>{using(session.EnterCallback()){if(!closed&&!executing&&progress.Running)PaintProgress(false);if(!closed&&!executing&&requested==null&&operation!=null&&!halt&&!Event.IsPending)Request("Step");}};
      Refresh(true);
      Window.Status.Text="Ready.";
    }
    /// <summary>
    /// Returns 0 when no category option is selected.
    /// </summary>
    private long ChosenCategory() {ReFamilyCategoryOption option=Window.OutputCategory.SelectedItem as ReFamilyCategoryOption;return option==null?0:option.Id;}
    /// <summary>
    /// When the recorded output category is not in the drop-down, a placeholder option with that id
    /// is added, so the selection and ChosenCategory still match run.OutputCategory.
    /// </summary>
    private void RestoreScope() {
      Window.Selected.Checked=run.Scope=="Selected";
      Window.CurrentView.Checked=run.Scope=="All in Current View";
      Window.WholeProject.Checked=run.Scope=="Whole Project";
      ReFamilyCategoryOption chosen=Window.OutputCategory.Items.Cast<ReFamilyCategoryOption>().FirstOrDefault(x=>x.Id==run.OutputCategory);
      if(chosen==null){chosen=new ReFamilyCategoryOption{Id=run.OutputCategory,Name="Recorded category "+run.OutputCategory};Window.OutputCategory.Items.Add(chosen);}
      Window.OutputCategory.SelectedItem=chosen;
    }
    /// <summary>
    /// Resets all per-stage state before the first Step. The progress total counts the items that
    /// need this stage, with no item yet marked as attempted.
    /// </summary>
    private void Start(string stage) {cache.Clear();lastCreateFailure=null;operation=stage;halt=false;completedThisStage.Clear();template=null;firstStep=true;progress.Begin(stage,ReFamilyStore.Active(run).Count(i=>ReFamilyQueue.Needs(stage,i.Status,false)));PaintProgress();Request("Step");timer.Start();}
    /// <summary>
    /// A command is dropped without notice when the handler is closed or another request is queued,
    /// running or pending, so repeated clicks never stack.
    /// </summary>
    private void Request(string command) {
      if(closed||requested!=null||executing||Event.IsPending)return;
      // Inspect starts progress with a total of -1, because the element count is unknown until
      // collection ends.
      if(command=="Inspect"){progress.Begin("Inspect",-1);PaintProgress();}
      else if(command=="View"){progress.Begin("Review",1);PaintProgress();}
      // requested is set before Raise, because Execute may read it as soon as Revit accepts the
      // event.
      requested=command;ExternalEventRequest result=Event.Raise();
      // Anything other than Accepted or Pending undoes the request and pauses a running stage, so
      // the timer cannot keep retrying.
      if(result!=ExternalEventRequest.Accepted&&result!=ExternalEventRequest.Pending) {requested=null;operation=null;timer.Stop();progress.Pause("Revit did not accept the request");PaintProgress();Window.Status.Text="Revit did not accept the request. Please retry when idle.";}
      else {if(progress.Running){progress.Update("Waiting for Revit",0,0);PaintProgress();}Window.Status.Text="Waiting for Revit...";}
      Refresh(false);
    }
    public string GetName() {return "ZALNETRA ReFamily incremental queue";}
    /// <summary>
    /// Changes made by this handler's own transactions arrive while executing is true and keep the
    /// cache; only outside changes clear it.
    /// </summary>
    private void OnDocumentChanged(object sender,DocumentChangedEventArgs args){using(session.EnterCallback()){if(!executing)cache.Clear();}}
    public void Execute(UIApplication app) {using(session.EnterCallback())ExecuteCore(app);}
    /// <summary>
    /// Consumes the queued command, runs it, and always resets executing and refreshes the window
    /// in the finally block.
    /// </summary>
    private void ExecuteCore(UIApplication app) {
      cache.ReleaseInvalidated();
      // A handler that has been closed receives one last Execute, raised by Close or
      // AbortInitialization, and uses it only to schedule disposal.
      if(closed){ScheduleCleanupInApiContext();return;}
      string command=requested;requested=null;executing=true;AuditReport report=null;
      try{
        // Every command, including the filters, is refused when the active document is not the one
        // that owns this queue.
        if(app.ActiveUIDocument==null||!document.IsValidObject||!NestedVolumePolicy.SameDocument(document,app.ActiveUIDocument.Document))throw new InvalidOperationException("Return to the project that owns this queue, then resume.");
        // The three selection and category commands return before the Writable check and before an
        // AuditReport exists, so the finally block saves no report for them.
        if(command=="AdvancedFilter"){ReFamilyFilterSelection.Apply(app.ActiveUIDocument,Window);return;}
        // Keeps the previous choice when the probed list still contains it and otherwise selects
        // the first entry; an empty list makes categories[0] throw, and the catch block shows that
        // message.
        if(command=="Categories"){System.Collections.Generic.List<ReFamilyCategoryOption> categories=ReFamilyOutputCategory.Probe(app.Application,Entry.FindTemplate(app.Application.FamilyTemplatePath));long chosen=ChosenCategory();Window.OutputCategory.Items.Clear();Window.OutputCategory.Items.AddRange(categories.ToArray());Window.OutputCategory.SelectedItem=categories.FirstOrDefault(x=>x.Id==chosen)??categories[0];categoriesLoaded=true;return;}
        if(command=="FilterFamilies"||command=="FilterInPlace"){Refresh(false);ReFamilySelection.Apply(app.ActiveUIDocument,Window,command=="FilterInPlace");return;}
        // The progress callback is ignored once progress has stopped running or the window has
        // closed.
        ReFamilyEngine.Writable(document);report=new AuditReport(document);report.Progress=(phase,part,parts)=>{if(!progress.Running||closed)return;progress.Update(phase,part,parts);PaintProgress();};
        // Loads the stored run, changes it, saves it in a transaction, and only then replaces run,
        // so a failed save leaves the displayed run unchanged.
        if(command=="NewTask"||command=="ResumeTask"){ReFamilyRun next=ReFamilyStore.Load(document);if(command=="NewTask")ReFamilyTaskState.NewTask(next);else ReFamilyTaskState.Resume(next,resumeTaskId);NestedSample.Tx(document,report,"ReFamily task checkpoint",()=>ReFamilyStore.Save(document,next));run=next;freshInspection=false;cache.Clear();progress.Reset();PaintProgress();RestoreScope();Window.Mode.SelectedIndex=run.Mode=="Independent"?1:0;Window.Pages.SelectedTab=Window.CurrentPage;Refresh(true);Window.Status.Text=command=="NewTask"?"New task ready.":"Task restored.";}
        else if(command=="Inspect") {
          // The radio buttons decide the scope: the selection, every FamilyInstance in the
          // project, or the FamilyInstances in the active view that pass VisibleInScope. The view
          // UniqueId is stored for every scope except Whole Project. When collection ends, Total
          // and Done are both set to the active count, so the progress bar shows complete.
          report.UpdateProgress("Collecting elements from the selected scope",0,0);bool selected=Window.Selected.Checked,whole=Window.WholeProject.Checked;View view=app.ActiveUIDocument.ActiveView;if(!selected&&!whole&&(view.IsTemplate||!FilteredElementCollector.IsViewValidForElementIteration(document,view.Id)))throw new InvalidOperationException("The current view does not support visible-element collection.");System.Collections.Generic.IEnumerable<ElementId> ids=selected?app.ActiveUIDocument.Selection.GetElementIds():whole?new FilteredElementCollector(document).OfClass(typeof(FamilyInstance)).ToElementIds():(System.Collections.Generic.ICollection<ElementId>)new FilteredElementCollector(document,view.Id).OfClass(typeof(FamilyInstance)).ToElementIds().Where(id=>VisibleInScope(document,view,id)).ToList();ReFamilyRun next=ReFamilyEngine.Inspect(document,ReFamilyStore.Load(document),ids,selected?"Selected":whole?"Whole Project":"All in Current View",whole?null:view.UniqueId,Window.Mode.SelectedIndex==1?"Independent":"Assembly",ChosenCategory());NestedSample.Tx(document,report,"ReFamily inspection checkpoint",()=>ReFamilyStore.Save(document,next));run=next;progress.Total=progress.Done=run.Active.Count;progress.Finish();PaintProgress();cache.Clear();freshInspection=false;Window.Status.Text=run.Active.Count+" in-place originals found.";Refresh(true);
        }
        else if(command=="View") {OpenView(app,report);progress.Advance(true);progress.Finish();PaintProgress();}
        else if(command=="Step"&&operation!=null&&!halt) {Step(app,report);}
      }catch(Exception ex){cache.Clear();operation=null;timer.Stop();halt=true;progress.Pause("Stopped with an error");PaintProgress();if(report!=null){report.Outcome="REFAMILY PAUSED";report.Messages.Add(ex.ToString());}Window.Status.Text=ex.Message;}
      finally{if(operation==null||halt)cache.Clear();cache.ReleaseInvalidated();if(report!=null&&report.Messages.Count>0)try{report.Save();}catch(Exception ex){Window.Status.Text+=" Report: "+ex.Message;}executing=false;Refresh(false);}
    }
    /// <summary>
    /// An element counts as visible unless it is missing, hidden in the view, in a hidden category
    /// that the view can hide, or left out by an active temporary hide/isolate.
    /// </summary>
    private static bool VisibleInScope(Document doc,View view,ElementId id) {Element item=doc.GetElement(id);if(item==null||item.IsHidden(view))return false;if(item.Category!=null&&view.CanCategoryBeHidden(item.Category.Id)&&view.GetCategoryHidden(item.Category.Id))return false;return!view.IsTemporaryHideIsolateActive()||view.IsElementVisibleInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate,id);}
    /// <summary>
    /// Handles exactly one queue item per call; the timer chains the calls until no item is left or
    /// the stage halts.
    /// </summary>
    private void Step(UIApplication app,AuditReport report) {
      string stage=operation;
      // On the first step, a run from a fresh inspection is saved, and otherwise the stored run is
      // reloaded; the progress total is recounted from that run.
      if(firstStep){if(freshInspection){NestedSample.Tx(document,report,"ReFamily scope checkpoint",()=>ReFamilyStore.Save(document,run));freshInspection=false;}else run=ReFamilyStore.Load(document);progress.Total=ReFamilyStore.Active(run).Count(i=>ReFamilyQueue.Needs(stage,i.Status,false));firstStep=false;Refresh(true);PaintProgress();}
      else run=ReFamilyStore.Load(document);
      // Each later step reloads the run from the document, so the next item is picked from
      // committed data.
      var pending=ReFamilyStore.Active(run).Where(i=>ReFamilyQueue.Needs(stage,i.Status,completedThisStage.Contains(i.Source)));var item=pending.FirstOrDefault();
      // With no item left, the stage is marked done ("Create" becomes "Created", "Check" becomes
      // "Checked", anything else becomes "Cleaned") and saved. The review view may open, and the
      // status says "Paused" when Pending items remain.
      if(item==null) {operation=null;timer.Stop();run.Data.Stage=stage=="Create"?"Created":stage=="Check"?"Checked":"Cleaned";NestedSample.Tx(document,report,"ReFamily stage complete",()=>ReFamilyStore.Save(document,run));if(ReFamilyQueue.OpenReviewAfter(stage)&&run.Active.Count>0)OpenView(app,report);progress.Finish();PaintProgress();Window.Status.Text=(ReFamilyStore.Active(run).Any(i=>i.Status=="Pending")?"Paused. Pending originals require Resume. ":"Complete. ")+Counts();return;}
      // The template is looked up once per stage, because Start resets template to null.
      if(stage=="Create"&&template==null) {template=Entry.FindTemplate(app.Application.FamilyTemplatePath);if(template==null)throw new InvalidOperationException("Generic Model family template was not found.");}
      // Works on a clone, so a failure leaves run as it was loaded. Single throws when more than
      // one item shares the Source, and that error is not caught here and pauses the stage.
      var timing=Stopwatch.StartNew();ReFamilyRun next=ReFamilyStore.Clone(run);BatchItem target=next.Data.Items.Single(i=>i.Source==item.Source);progress.BeginElement(item.SourceId);PaintProgress();Window.Status.Text=stage+" | "+item.SourceId;Window.Status.Refresh();bool successful=false;
      // A failure of cache.Record after CreateOne has returned does not fail the item; the cache
      // is cleared and a note is added to the report.
      try{if(stage=="Create"){ReFamilyEngine.CreateOne(document,next,target,template,report,cache);try{cache.Record(document,target);}catch(Exception ex){cache.Clear();report.Messages.Add("Prototype index reset after committed result: "+ex.Message);}}
         else if(stage=="Check"){ReFamilyEngine.CheckOne(document,target,report);target.Status="Passed";target.Detail="Geometry, volume and information passed.";next.Seconds[item.Source]=timing.Elapsed.TotalSeconds;NestedSample.Tx(document,report,"ReFamily check checkpoint",()=>ReFamilyStore.Save(document,next));}
         else{ReFamilyEngine.DeleteOne(document,next,target,report);}
         // run is replaced by the changed clone only after the stage call succeeded.
         run=next;successful=true;lastCreateFailure=null;}
      catch(Exception ex){cache.Clear();if(ex.Message.StartsWith("CRITICAL:",StringComparison.Ordinal))throw;item.Status=stage=="Delete"?"Delete blocked":"Failed";item.Detail=ex.Message;run.Seconds[item.Source]=timing.Elapsed.TotalSeconds;report.Outcome="REFAMILY ELEMENT FAILED; EARLIER RESULTS KEPT";report.Messages.Add(item.SourceId+" | "+ex);NestedSample.Tx(document,report,"ReFamily failure checkpoint",()=>ReFamilyStore.Save(document,run));if(ReFamilyQueue.PauseForRepeatedFailure(stage,lastCreateFailure,ex.Message)){operation=null;halt=true;timer.Stop();report.Outcome="REFAMILY PAUSED AFTER REPEATED FAILURE; EARLIER RESULTS KEPT";}lastCreateFailure=stage=="Create"?ex.Message:null;}
      // Every attempted item is recorded, so the next Step moves on whether this one succeeded or
      // failed.
      completedThisStage.Add(item.Source);
      progress.Advance(successful);
      // The elapsed seconds are written into the in-memory run for the Results grid after the
      // step's saves.
      if(halt)progress.Pause("Paused after repeated failure; completed results kept");else progress.Update("Saving report",0,0);PaintProgress();run.Seconds[item.Source]=timing.Elapsed.TotalSeconds;
      Window.Status.Text=halt?"Paused: repeated failure. Completed results kept.":"Successful: "+(progress.Done-progress.Failed)+" | Failed: "+progress.Failed;
    }
    /// <summary>
    /// Builds a separate review batch holding each active item plus one extra entry per additional
    /// target. In Independent mode these are the part targets other than the main Target; otherwise
    /// they are the nested children of the Target instance. Each extra entry carries the parent's
    /// status.
    /// </summary>
    private void OpenView(UIApplication app,AuditReport report) {report.UpdateProgress("Preparing review view",0,0);BatchRun review=new BatchRun{Id=run.Data.Id,ViewId=run.Data.ViewId};foreach(BatchItem item in ReFamilyStore.Active(run)) {review.Items.Add(item);if(item.Mode=="Independent") {foreach(string uid in item.PartTargets.Where(uid=>uid!=item.Target))review.Items.Add(new BatchItem{Source=item.Source,Target=uid,Status=item.Status});}else{FamilyInstance original=string.IsNullOrEmpty(item.Target)?null:document.GetElement(item.Target)as FamilyInstance;if(original!=null) foreach(FamilyInstance child in NestedSample.Children(document,original))review.Items.Add(new BatchItem{Source=item.Source,Target=child.UniqueId,Status=item.Status});}}
      // The new view id is saved in the same transaction that updates the view, and the view is
      // activated only after that transaction.
      View3D view=null;NestedSample.Tx(document,report,"ReFamily review view",()=>{view=BatchReviewView.Update(document,review,"Both");run.Data.ViewId=review.ViewId;ReFamilyStore.Save(document,run);});app.ActiveUIDocument.ActiveView=view;
    }
    /// <summary>
    /// "Created" counts every item that has a Target, including items later checked or deleted.
    /// </summary>
    private string Counts() {var active=ReFamilyStore.Active(run).ToList();return "Created "+active.Count(i=>!string.IsNullOrEmpty(i.Target))+" | Passed "+active.Count(i=>i.Status=="Passed")+" | Failed "+active.Count(i=>i.Status=="Failed"||i.Status=="Delete blocked")+" | Pending "+active.Count(i=>i.Status=="Pending")+" | Deleted "+active.Count(i=>i.Status=="Deleted");}
    /// <summary>
    /// Unforced paints are skipped while the elapsed text is unchanged, which limits timer-driven
    /// repaints to visible changes.
    /// </summary>
    private void PaintProgress(bool force=true) {
      if(closed||Window.IsDisposed)return;
      string elapsed=progress.Elapsed;
      if(!force&&paintedElapsed==elapsed)return;
      paintedElapsed=elapsed;
      Window.ProgressCaption.Text=progress.Caption;
      Window.ProgressCount.Text=progress.CountText;
      Window.ProgressDetail.Text=progress.DetailText;
      Window.ProgressBar.SetProgress(progress.Percent,progress.Failed>0);
      Window.ProgressArea.Refresh();
    }
    /// <summary>
    /// Lists every task except the current one, in the reverse of the stored order, and then
    /// restores the previously selected row by its Tag.
    /// </summary>
    private void RefreshHistory() {
      string selected=Window.HistoryTasks.CurrentRow==null?null:Window.HistoryTasks.CurrentRow.Tag as string;
      Window.HistoryTasks.Rows.Clear();
      foreach(ReFamilyTask task in run.Tasks.Where(t=>t.Id!=run.CurrentTaskId).Reverse()) {
        // A StartedUtc value that does not parse leaves the Started cell empty.
        string started=DateTime.TryParse(task.StartedUtc,null,System.Globalization.DateTimeStyles.RoundtripKind,out DateTime time)?time.ToLocalTime().ToString("yyyy-MM-dd HH:mm"):"";
        // The columns are name, start time, item count, created count, passed-or-deleted count and
        // failed-or-blocked count.
        int row=Window.HistoryTasks.Rows.Add(task.Name,started,task.Items.Count,task.Items.Count(i=>i.Created),task.Items.Count(i=>i.Status=="Passed"||i.Status=="Deleted"),task.Items.Count(i=>i.Status=="Failed"||i.Status=="Delete blocked"));
        Window.HistoryTasks.Rows[row].Tag=task.Id;
      }
      foreach(DataGridViewRow candidate in Window.HistoryTasks.Rows) if((string)candidate.Tag==selected){Window.HistoryTasks.CurrentCell=candidate.Cells[0];break;}
      Window.HistoryTitle.Text=documentTitle+" | "+Window.HistoryTasks.Rows.Count+" previous tasks";
      RefreshHistoryDetails();
    }
    private void RefreshHistoryDetails() {
      Window.HistoryDetails.Rows.Clear();
      string taskId=Window.HistoryTasks.CurrentRow==null?null:Window.HistoryTasks.CurrentRow.Tag as string;
      ReFamilyTask task=run.Tasks.SingleOrDefault(t=>t.Id==taskId);
      if(task!=null)foreach(ReFamilyTaskItem item in task.Items)Window.HistoryDetails.Rows.Add(item.SourceId,item.Status,item.Detail);
      // Resume stays enabled only for an existing task while nothing is requested, executing or
      // running.
      Window.ResumeTask.Enabled=task!=null&&!executing&&requested==null&&operation==null;
    }
    /// <summary>
    /// With rebuild, the grid rows and the row map are recreated from scratch; without it, only
    /// cells whose values differ are written.
    /// </summary>
    private void Refresh(bool rebuild) {
      if(closed)return;
      var active=ReFamilyStore.Active(run).ToList();
      bool busy;
      if(rebuild) {
        Window.Results.Rows.Clear();rows.Clear();
        foreach(BatchItem item in active){int row=Window.Results.Rows.Add(item.SourceId,item.Status,"",item.Detail);rows.Add(item.Source,Window.Results.Rows[row]);}
        RefreshHistory();
      }
      foreach(BatchItem item in active) {
        // The Seconds cell stays empty for an item with no recorded time.
        if(rows.TryGetValue(item.Source,out DataGridViewRow row)){double seconds;object[] values={item.SourceId,item.Status,run.Seconds.TryGetValue(item.Source,out seconds)?seconds.ToString("0.0"):"",item.Detail};for(int cell=0;cell<values.Length;cell++)if(!Equals(row.Cells[cell].Value,values[cell]))row.Cells[cell].Value=values[cell];}
      }
      // Assemblies counts distinct Group values above 0 among items that have a Target. Types
      // joins Independent part types and single target types without duplicates. Parts is the
      // total of Independent part targets.
      int assemblies=active.Where(i=>!string.IsNullOrEmpty(i.Target)&&i.Group>0).Select(i=>i.Group).Distinct().Count(),types=active.SelectMany(i=>i.Mode=="Independent"?i.PartTypes:!string.IsNullOrEmpty(i.TargetType)?new System.Collections.Generic.List<string>{i.TargetType}:new System.Collections.Generic.List<string>()).Distinct().Count(),parts=active.Where(i=>i.Mode=="Independent").Sum(i=>i.PartTargets.Count);
      Window.Summary.Text=active.Count+" originals | Assemblies "+assemblies+" | Independent parts "+parts+" | Types "+types+"\r\n"+Counts();
      ReFamilyTask currentTask=run.Tasks.SingleOrDefault(t=>t.Id==run.CurrentTaskId);
      // Without a current task, the whole summary is replaced by "No current task.".
      Window.Summary.Text=currentTask==null?"No current task.":currentTask.Name+" | "+Window.Summary.Text;
      Window.Summary.AccessibleDescription=documentTitle;
      // busy covers a request that is queued, running or still chaining steps; Stop is enabled
      // only while busy.
      busy=executing||requested!=null||operation!=null;Window.Inspect.Enabled=Window.Selected.Enabled=Window.CurrentView.Enabled=Window.Mode.Enabled=Window.WholeProject.Enabled=Window.OutputCategory.Enabled=Window.AdvancedFilter.Enabled=Window.FamiliesOnly.Enabled=Window.InPlaceOnly.Enabled=Window.FilterSelection.Enabled=!busy;Window.NewTask.Enabled=!busy;Window.ResumeTask.Enabled=!busy&&Window.HistoryTasks.CurrentRow!=null;Window.Create.Enabled=!busy&&active.Any(i=>i.Status=="Pending"||i.Status=="Failed");Window.Create.Text=active.Any(i=>!string.IsNullOrEmpty(i.Target))?"2. Resume / Retry":"2. Proceed";Window.Check.Enabled=!busy&&active.Any(i=>!string.IsNullOrEmpty(i.Target)&&i.Status!="Deleted");
      Window.Delete.Enabled=!busy&&active.Any(i=>ReFamilyQueue.CanRequestDeletion(i.Status)&&!string.IsNullOrEmpty(i.Target));Window.Review.Enabled=!busy&&!string.IsNullOrEmpty(run.Data.ViewId);Window.Stop.Enabled=busy;Window.ExitButton.Enabled=!executing;Window.HistoryClose.Enabled=!executing;
    }
    /// <summary>
    /// Raises the event one last time so that ExecuteCore sees closed in the API context and
    /// schedules disposal; a refused raise or an exception marks the session failed.
    /// </summary>
    internal void Close() {if(closed)return;closed=true;halt=true;operation=null;requested=null;try{timer.Stop();timer.Dispose();progress.Pause("Closed");cache.Clear();ExternalEventRequest result=Event.Raise();if(result!=ExternalEventRequest.Accepted&&result!=ExternalEventRequest.Pending)session.Fail();}catch{session.Fail();}}
    /// <summary>
    /// Takes the handler down directly when start-up is abandoned. When an event is still pending
    /// it is raised again and left for ExecuteCore to dispose; otherwise it is disposed here and
    /// cleanup is completed.
    /// </summary>
    internal void AbortInitialization() {
      closed=true;halt=true;operation=null;requested=null;
      try{timer.Stop();timer.Dispose();
      if(nativeApplication!=null){nativeApplication.DocumentChanged-=OnDocumentChanged;nativeApplication=null;}
      cache.Clear();cache.ReleaseInvalidated();
      if(!Window.IsDisposed)Window.Dispose();
      // The shared AppDomain slot is cleared only when it still points at this window.
      if(AppDomain.CurrentDomain.GetData("ZALNETRA.ReFamily.ActiveWindow")==Window)AppDomain.CurrentDomain.SetData("ZALNETRA.ReFamily.ActiveWindow",null);
      if(Event!=null&&Event.IsPending){ExternalEventRequest result=Event.Raise();if(result!=ExternalEventRequest.Accepted&&result!=ExternalEventRequest.Pending)session.Fail();}
      else{if(Event!=null){Event.Dispose();Event=null;}session.CompleteCleanup();}
    }
    catch{session.Fail();}}
    /// <summary>
    /// cleanupScheduled keeps later Execute calls from creating a second timer. The event is
    /// disposed and cleanup completed on a timer tick after the current Execute call has returned.
    /// </summary>
    private void ScheduleCleanupInApiContext() {
      if(cleanupScheduled)return;
      try{
        if(nativeApplication!=null){nativeApplication.DocumentChanged-=OnDocumentChanged;nativeApplication=null;}
        cache.ReleaseInvalidated();
        cleanupTimer=new System.Windows.Forms.Timer{Interval=250};
        cleanupTimer.Tick+=(a,b)=>{using(session.EnterCallback()){try{cleanupTimer.Stop();cleanupTimer.Dispose();cleanupTimer=null;Event.Dispose();Event=null;session.CompleteCleanup();}catch{session.Fail();}}};
        cleanupTimer.Start();cleanupScheduled=true;
      }catch{session.Fail();}
    }
  }
}
