/*
 * Opens and manages one modeless report window per Revit project document, with Revit work
 * marshalled through external events. Entry either reuses the session already tracking the active
 * document or creates a new one. Each ReportSession queues one request from its form and runs it
 * when Revit calls Execute. Document events invalidate or close the report, and
 * ReleaseFromApiContext unsubscribes from those events and disposes the external event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using Forms=System.Windows.Forms;

namespace Zalnetra.GroupExclusions {
public static class Entry {
 /// <summary>
 /// Shared by every session; Track refuses duplicates, so adding from both the session constructor
 /// and Execute is harmless.
 /// </summary>
 private static readonly List<ReportSession> sessions=new List<ReportSession>();
 internal static void Track(ReportSession session){if(!sessions.Contains(session))sessions.Add(session);}
 public static bool IsQuiescent()=>sessions.All(s=>s.IsReleased);
 /// <summary>
 /// Throws if any session still has a queued or running request after release, and leaves the list
 /// intact in that case.
 /// </summary>
 public static void StopInApiContext() {
  foreach(var s in sessions.ToArray()){
   if(!s.Closed&&!s.Form.IsDisposed){s.Form.AllowClose=true;s.Form.Close();}
   s.ReleaseFromApiContext();
  }
  if(!IsQuiescent())throw new InvalidOperationException("Group Exclusions cleanup is incomplete.");
  sessions.Clear();
 }
 public static void Execute(UIApplication app) {
 if(app.ActiveUIDocument==null||app.ActiveUIDocument.Document.IsFamilyDocument)throw new InvalidOperationException("Open a Revit project first.");
 // Releases sessions whose form has closed or been disposed before looking for a reusable one, so
 // a closed window is never brought back.
 foreach(var s in sessions.Where(x=>x.Closed||x.Form.IsDisposed).ToArray())s.ReleaseFromApiContext();
 sessions.RemoveAll(s=>s.Closed);
 var existing=sessions.FirstOrDefault(s=>s.Document.Equals(app.ActiveUIDocument.Document));
 if(existing!=null){existing.Form.Show();existing.Form.Activate();return;}
 var session=new ReportSession(app);
 try{session.Open();Track(session);
 }catch{session.ReleaseFromApiContext();session.Form.Dispose();throw;}}}
/// <summary>
/// Wraps Revit's main window handle so the report form is owned by Revit.
/// </summary>
internal sealed class WindowOwner:Forms.IWin32Window{public IntPtr Handle{get;private set;} internal WindowOwner(IntPtr handle){Handle=handle;}}
internal sealed class ReportSession:IExternalEventHandler {
 private readonly UIApplication application;internal readonly Document Document;internal readonly ReportForm Form;private readonly ExternalEvent externalEvent;
 private ReportRequest pending;private bool processing,changedSubscribed,closingSubscribed,idlingSubscribed,released;private int revision;internal bool Closed;
 internal bool IsReleased=>released&&!processing&&pending==null;
 /// <summary>
 /// Registers with Entry before anything can fail, then on any failure unsubscribes whatever was
 /// already attached and disposes the form before rethrowing.
 /// </summary>
 private List<ElementId> selected=new List<ElementId>();internal ReportSession(UIApplication app){application=app;Document=app.ActiveUIDocument.Document;Entry.Track(this);try{externalEvent=ExternalEvent.Create(this);Form=new ReportForm(Submit,ReportSettings.Load());Form.FormClosed+=delegate{Closed=true;pending=null;};application.Application.DocumentChanged+=OnDocumentChanged;changedSubscribed=true;application.Application.DocumentClosing+=OnDocumentClosing;closingSubscribed=true;application.Idling+=OnIdling;idlingSubscribed=true;}catch{ReleaseFromApiContext();if(Form!=null)Form.Dispose();throw;}}
 internal void Open(){
  // The settings dialog must remain modeless. Do not use the blocking
  // ShowDialog(owner) overload here; it prevents the native add-in command
  // from returning and can leave Revit marked busy.
  Form.Show(new WindowOwner(application.MainWindowHandle));
  // Starts a scan right away when the current Revit selection already contains groups.
  if(RevitService.Groups(Document,application.ActiveUIDocument.Selection.GetElementIds()).Count>0)Submit(new ReportRequest{Kind=RequestKind.Current});
 }
 /// <summary>
 /// Holds at most one pending request. A new request is ignored while one is pending, except that a
 /// newer Views request replaces a pending Views request. Each request is stamped with the current
 /// revision for the staleness check in Execute.
 /// </summary>
 private void Submit(ReportRequest request){if(Closed||Form.IsDisposed||processing)return;request.Revision=revision;if(pending!=null){if(pending.Kind==RequestKind.Views&&request.Kind==RequestKind.Views)pending=request;return;}pending=request;try{ExternalEventRequest result=externalEvent.Raise();if(result!=ExternalEventRequest.Accepted&&result!=ExternalEventRequest.Pending){pending=null;Form.SetStatus("Revit is busy. Try again after the active command ends.");return;}Form.SetBusy(true);}catch(Exception ex){pending=null;Form.SetBusy(false);Form.SetStatus("Request could not be sent to Revit: "+ex.Message);}}
 public string GetName()=>"ZENTANOR Group Exclusions";
 public void Execute(UIApplication app) {
  // Takes and clears the pending request first, so a Submit from inside the handler can queue the
  // next one.
  var request=pending;pending=null;if(Closed||Form.IsDisposed||request==null)return;processing=true;Form.SetBusy(true);
  try{
   if(!Document.IsValidObject||app.ActiveUIDocument==null||!app.ActiveUIDocument.Document.Equals(Document))throw new InvalidOperationException("Return to the project used by this report.");
   var ui=app.ActiveUIDocument;
   // Navigation requests carry the revision current when they were submitted. Any model change
   // since then rejects them instead of navigating to outdated locations.
   if((request.Kind==RequestKind.Views||request.Kind==RequestKind.Zoom||request.Kind==RequestKind.OpenView)&&request.Revision!=revision)throw new InvalidOperationException("Model changed before navigation. Refresh the report.");
   if(request.Kind==RequestKind.Views) {
    Form.SetViews(request.Item,RevitService.Views(Document,request.Item));
   } else if(request.Kind==RequestKind.Zoom||request.Kind==RequestKind.OpenView) {
    RevitService.Navigate(ui,request.Item,request.Kind==RequestKind.Zoom?null:request.ViewId);
    Form.SetStatus("Projected excluded location | Element remains excluded");
   } else {
    if(request.Kind==RequestKind.Pick||request.Kind==RequestKind.Area) {
     Form.Hide();
     try{
      // The form is hidden during interactive picking and shown again even when the user cancels.
      // Cancelling lands in the OperationCanceledException handler, leaving the previous report on
      // screen.
      selected=(request.Kind==RequestKind.Pick?ui.Selection.PickObjects(ObjectType.Element,new GroupFilter(),"Pick groups to inspect").Select(r=>r.ElementId):ui.Selection.PickElementsByRectangle(new GroupFilter(),"Window-select groups to inspect").Select(e=>e.Id)).ToList();
     }finally{Form.Show();}
    } else if(request.Kind==RequestKind.Current||selected.Count==0)selected=ui.Selection.GetElementIds().ToList();
    // Kinds other than Pick, Area and Current rescan the previously chosen groups, falling back to
    // the live selection only when none were chosen.
    var groups=RevitService.Groups(Document,selected);if(groups.Count==0)throw new InvalidOperationException("No groups selected. Choose Pick groups or Window selection.");
    Form.SetReport(RevitService.Scan(Document,groups,Form.SetStatus));
    if(Form.Selected!=null)Form.SetViews(Form.Selected,RevitService.Views(Document,Form.Selected));
   }}catch(Autodesk.Revit.Exceptions.OperationCanceledException){Form.SetStatus("Selection cancelled | Previous report retained");}catch(Exception ex){Form.SetStatus(ex.Message);}
  finally{processing=false;if(!Closed)Form.SetBusy(false);}
 }
 /// <summary>
 /// Changes made while a request is being processed do not advance the revision, so only outside
 /// edits mark the report stale.
 /// </summary>
 private void OnDocumentChanged(object sender,DocumentChangedEventArgs args){if(Closed||Form.IsDisposed){ReleaseFromApiContext();return;}if(!Closed&&!processing&&args.GetDocument().Equals(Document)){revision++;Form.InvalidateReport();}}
 private void OnDocumentClosing(object sender,DocumentClosingEventArgs args){if(Closed||Form.IsDisposed){ReleaseFromApiContext();return;}if(args.Document.Equals(Document)){Form.AllowClose=true;Form.Close();ReleaseFromApiContext();}}
 /// <summary>
 /// Lets a session whose window was closed by the user be released on the next idle callback, where
 /// unsubscribing is allowed.
 /// </summary>
 private void OnIdling(object sender,IdlingEventArgs args){if(Closed||Form.IsDisposed)ReleaseFromApiContext();}
 internal void ReleaseFromApiContext(){
  // Idempotent. It marks the session closed and drops any queued request before detaching, so
  // IsReleased depends only on whether a request is still running.
  if(released)return;Closed=true;pending=null;
  if(changedSubscribed){application.Application.DocumentChanged-=OnDocumentChanged;changedSubscribed=false;}
  if(closingSubscribed){application.Application.DocumentClosing-=OnDocumentClosing;closingSubscribed=false;}
  if(idlingSubscribed){application.Idling-=OnIdling;idlingSubscribed=false;}
  if(externalEvent!=null)externalEvent.Dispose();released=true;
 }}
/// <summary>
/// Revision is overwritten in Submit, so any value set by the caller is ignored.
/// </summary>
internal sealed class ReportRequest{internal RequestKind Kind;internal ExcludedItem Item;internal string ViewId;internal int Revision;}
}
