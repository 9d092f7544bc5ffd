/*
 * Runs a Revit mirror inspection in a modeless window, with one controller per open document. The
 * command reuses a still-open controller for the active document and refuses to start while a
 * closed one for that document is not yet released. The window queues a request through an
 * external event, and a long scan then advances a step at a time from Idling. Release unhooks the
 * events, disposes the form and event, and saves settings once.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Zalnetra.JalveLio.MirrorCheck {
[Transaction(TransactionMode.Manual)]public sealed class MirrorCheckCommand:IExternalCommand{
/// <summary>
/// Shared across command runs. An entry leaves the list only after it reports Released, so closed
/// controllers that failed to release stay here to be retried.
/// </summary>
static readonly List<MirrorController>sessions=new List<MirrorController>();
public Result Execute(ExternalCommandData data,ref string message,ElementSet elements){return Run(data.Application,ref message);}
public static void RunFromPyRevit(UIApplication app){string report="";Run(app,ref report);}
/// <summary>
/// An empty list counts as quiescent.
/// </summary>
public static bool IsQuiescent(){return sessions.All(s=>s.Released);}
internal static void Track(MirrorController session){if(!sessions.Contains(session))sessions.Add(session);}
/// <summary>
/// Exceptions from Release are swallowed, such as the one thrown while a callback is processing.
/// The return value is false if any controller is still unreleased.
/// </summary>
public static bool StopInApiContext(){foreach(MirrorController s in sessions.ToArray())try{s.Release();}catch{}
sessions.RemoveAll(s=>s.Released);return IsQuiescent();}
static Result Run(UIApplication app,ref string message){try{if(app==null||app.ActiveUIDocument==null)throw new InvalidOperationException("Open a Revit document first.");
// Gives closed controllers another chance to release before the duplicate check, so a finished
// cleanup no longer blocks a new inspection.
foreach(MirrorController s in sessions.Where(s=>s.Closed).ToArray())s.TryRelease();
sessions.RemoveAll(s=>s.Released);if(sessions.Any(s=>s.Closed&&s.Document==app.ActiveUIDocument.Document))throw new InvalidOperationException("Previous inspection cleanup is incomplete. Try again after cleanup completes.");
var existing=sessions.FirstOrDefault(s=>!s.Closed&&s.Document==app.ActiveUIDocument.Document);
if(existing!=null){existing.Show();return Result.Succeeded;}
// The constructor already tracks itself, so the Contains check in Track keeps this call from
// adding a duplicate.
var session=new MirrorController(app);Track(session);session.Show();
return Result.Succeeded;}catch(Exception ex){message=ex.Message;Rocks.ArrayFamilyByPath.ZalnetraUi.ShowReport(null,"Mirror Check | v0.1.2","Check not completed",message);return Result.Failed;}}}
internal sealed class MirrorController:IExternalEventHandler{
readonly UIApplication application;internal readonly Document Document;readonly MirrorSession session;readonly MirrorSettings settings;
readonly string settingsPath;readonly ExternalEvent externalEvent;readonly MirrorForm form;
/// <summary>
/// pending holds the requested kind until Execute runs. Kinds 1 and 2 hide the form during Begin,
/// kinds 3 and above pass -1 to Begin, 3 selects and closes, and 4 previews.
/// </summary>
int? pending;int action;bool scanning;bool processing;bool cancelled;bool closed;bool idleSubscribed;bool changedSubscribed;bool closingSubscribed;bool eventDisposed;bool formDisposed;bool settingsAttempted;
internal bool Released{get;private set;}
internal bool Closed{get{return closed;}}
internal MirrorController(UIApplication app,string preferencesPath=null){application=app;Document=app.ActiveUIDocument.Document;session=new MirrorSession(app.ActiveUIDocument);settingsPath=preferencesPath??MirrorSettings.DefaultPath;
// Tracking comes before any subscription. If construction then fails, the catch releases this
// controller and the next Run drops it from the list.
settings=MirrorSettings.Load(settingsPath);MirrorCheckCommand.Track(this);try{
application.Idling+=OnIdling;idleSubscribed=true;externalEvent=ExternalEvent.Create(this);
form=new MirrorForm(settings,session.Scan,session.SelectMirrored,session.Preview,session.HasPreselection,Submit,()=>cancelled=true);
form.FormClosed+=delegate {closed=true;};
app.Application.DocumentChanged+=OnChanged;changedSubscribed=true;app.Application.DocumentClosing+=OnClosing;closingSubscribed=true;
}catch{Release();throw;}}
internal void Show(){if(!form.Visible)form.Show(new Owner(application.MainWindowHandle));form.Activate();}
/// <summary>
/// At most one request is queued. Calls made while closed, busy, scanning or already pending are
/// ignored.
/// </summary>
void Submit(int kind){if(closed||Released||processing||scanning||pending!=null)return;pending=kind;cancelled=false;form.SetBusy(true);form.SetStatus("Waiting for Revit. Finish or cancel the active command if needed.");
try{var request=externalEvent.Raise();if(request!=ExternalEventRequest.Accepted&&request!=ExternalEventRequest.Pending)throw new InvalidOperationException("Revit is busy. Try again after the active command ends.");}catch(Exception ex){pending=null;form.SetBusy(false);form.SetStatus(ex.Message);}}
public string GetName(){return "VALBETOR Mirror Check 0.1.2";}
void Validate(UIApplication app){if(!Document.IsValidObject||app.ActiveUIDocument==null||app.ActiveUIDocument.Document!=Document)throw new InvalidOperationException("Return to the project used by this inspection and inspect again.");}
/// <summary>
/// When closed, this call only cleans up from inside the API context. A request already taken from
/// pending cannot be raised twice.
/// </summary>
public void Execute(UIApplication app){if(closed){TryRelease();return;}if(pending==null)return;action=pending.Value;pending=null;processing=true;try{if(cancelled){Abort("Inspection cancelled. Previous result retained.");return;}Validate(app);bool hidden=action==1||action==2;if(hidden)form.Hide();
// The form comes back even when Begin throws, unless the window was closed meanwhile.
try{session.Begin(action>=3?-1:action);scanning=true;}finally{if(hidden&&!closed){form.Show();form.Activate();}}
Continue(app);
}catch(Autodesk.Revit.Exceptions.OperationCanceledException){Abort("Selection cancelled. Previous result retained.");}
catch(Exception ex){Abort(ex.Message);}finally{processing=false;}}
void Continue(UIApplication app){Validate(app);
if(cancelled){Abort("Inspection cancelled. Previous result retained.");return;}
// Step returning false means more work remains; Idling calls Continue again until it returns true.
if(!session.Step()){form.SetStatus("Inspecting: "+session.Processed+" elements processed. Cancel inspection to retain the previous result.");return;}
MirrorReport report=session.Finish();scanning=false;form.SetReport(report);form.SetStatus(report.Rows.Count==0?"No family instances selected.":report.Summary);
if(action==3){session.SelectCurrent();form.SetBusy(false);form.Close();}
else if(action==4){form.Hide();try{form.SetStatus(session.PreviewCurrent());}finally{if(!closed){form.Show();form.Activate();}}}
if(!closed)form.SetBusy(false);}
void Abort(string reason){session.CancelScan();scanning=false;pending=null;if(!closed){form.SetBusy(false);form.SetStatus(reason);}}
/// <summary>
/// Idling also acts as a cleanup hook once the form is gone or the document is invalid.
/// </summary>
void OnIdling(Object sender,IdlingEventArgs args){if(closed||form.IsDisposed||!Document.IsValidObject){TryRelease();return;}
if(!scanning||processing)return;
processing=true;try{Continue(application);}catch(Exception ex){Abort(ex.Message);}finally{processing=false;}}
/// <summary>
/// Changes made while a callback is processing are ignored. Any other change to this document drops
/// the scan and marks the shown report as stale.
/// </summary>
void OnChanged(Object sender,Autodesk.Revit.DB.Events.DocumentChangedEventArgs args){if(closed){TryRelease();return;}if(processing||args.GetDocument()!=Document)return;Abort("Model changed. Inspect again.");form.InvalidateReport();}
void OnClosing(Object sender,Autodesk.Revit.DB.Events.DocumentClosingEventArgs args){if(args.Document==Document)TryRelease();}
internal bool TryRelease(){try{Release();return Released;}catch{return false;}}
internal void Release(){
// Release is refused mid-callback. Setting cancelled makes the running step abort, and TryRelease
// turns the exception into false so a later Idling or Execute can retry.
if(Released)return;if(processing){cancelled=true;throw new InvalidOperationException("Inspection callback is still running.");}
closed=true;pending=null;session.CancelScan();scanning=false;
// Each cleanup step has its own flag, so a retry after a partial failure skips steps already done.
if(!formDisposed){if(form!=null&&!form.IsDisposed){form.SetBusy(false);form.Close();form.Dispose();}formDisposed=true;}
if(changedSubscribed){application.Application.DocumentChanged-=OnChanged;changedSubscribed=false;}if(closingSubscribed){application.Application.DocumentClosing-=OnClosing;closingSubscribed=false;}
if(!eventDisposed){if(externalEvent!=null)externalEvent.Dispose();eventDisposed=true;}
if(!settingsAttempted){try{settings.Save(settingsPath);}catch(Exception ex){Rocks.ArrayFamilyByPath.ZalnetraUi.ShowReport(null,"Mirror Check | v0.1.2","Settings not saved",ex.Message);}settingsAttempted=true;}
// Idling is removed last, so it stays available as a retry point until every other step has
// finished.
if(idleSubscribed){application.Idling-=OnIdling;idleSubscribed=false;}Released=true;}
/// <summary>
/// Wraps Revit's main window handle so the form opens as an owned window.
/// </summary>
sealed class Owner:System.Windows.Forms.IWin32Window{
public IntPtr Handle{get;private set;}
internal Owner(IntPtr handle){Handle=handle;}}}}
