/*
 * Queues work from outside the Revit API context and runs it inside that context through an
 * ExternalEvent whose handler is this class. Post enqueues an action and raises the event. Revit's
 * call to Execute, or a call to OnIdle from an idle hook, drains the queue. Before each action the
 * drain checks that the original document is still active, and any failure goes to that action's
 * own error callback. Shutdown has two steps: RequestStop drops queued work, and the event is
 * disposed only once nothing is running or pending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
namespace Rocks.ArrayFamilyByPath{
 internal sealed class SmartExporterExternalEventDispatcher:IExternalEventHandler,ISmartExporterRevitDispatcher,IDisposable{
  private sealed class PendingAction{internal Action Action;internal Action<Exception> Error;}
  private readonly Document expectedDocument;
  private ExternalEvent externalEvent;
  private readonly Queue<PendingAction> queue=new Queue<PendingAction>();
  private bool running;
  private bool stopping;
  private bool disposed;
  /// <summary>
  /// Set when Revit accepts a Raise and cleared in Execute. While it is set, OnIdle leaves the
  /// queue alone because an Execute call is still owed.
  /// </summary>
  private bool nativePending;
  internal bool HasPendingWork{get{return running||nativePending||queue.Count>0;}}
  internal Document ExpectedDocument{get{return expectedDocument;}}

  internal SmartExporterExternalEventDispatcher(Document document){expectedDocument=document;externalEvent=ExternalEvent.Create(this);}
  /// <summary>
  /// After a stop, and at the 2048-item cap, Post reports through onError instead of throwing. If
  /// Raise fails or is refused, every queued action receives the error, not only this one.
  /// </summary>
  public void Post(Action action,Action<Exception> onError){if(action==null)throw new ArgumentNullException("action");if(stopping||disposed){if(onError!=null)onError(new ObjectDisposedException(GetName()));return;}if(queue.Count>=2048){if(onError!=null)onError(new InvalidOperationException("Exporter request queue limit reached."));return;}queue.Enqueue(new PendingAction{Action=action,Error=onError});try{ExternalEventRequest result=externalEvent.Raise();if(result!=ExternalEventRequest.Accepted&&result!=ExternalEventRequest.Pending)throw new InvalidOperationException("Revit did not accept the exporter request.");nativePending=true;}catch(Exception error){FailPending(error);}}
  private void FailPending(Exception error){var failed=queue.ToArray();queue.Clear();foreach(var pending in failed)if(pending.Error!=null)pending.Error(error);}

  public string GetName(){return "BRIVOTO Exporter 1.9.21 API dispatcher";}
  public void Execute(UIApplication app){nativePending=false;Drain(app);}
  internal void OnIdle(UIApplication app){if(!nativePending&&!running&&!stopping&&queue.Count>0)Drain(app);}
  /// <summary>
  /// One drain runs at least one action and at most 8, and stops early once 25 ms have passed.
  /// Example: with 20 quick actions queued, 8 run now and the other 12 wait for a later OnIdle,
  /// because Execute has already cleared nativePending.
  /// </summary>
  private void Drain(UIApplication app){if(running||stopping||disposed)return;running=true;try{var stopwatch=Stopwatch.StartNew();int actions=0;while(queue.Count>0&&(actions==0||(actions<8&&stopwatch.ElapsedMilliseconds<25))){var pending=queue.Dequeue();actions++;try{if(app==null||app.ActiveUIDocument==null||!SmartExporterDocumentIdentity.Matches(expectedDocument,app.ActiveUIDocument.Document))throw new InvalidOperationException("The original exporter document is no longer current.");pending.Action();}catch(Exception error){if(pending.Error!=null)pending.Error(error);}}}finally{running=false;}}
  internal void RequestStop(){stopping=true;queue.Clear();}
  /// <summary>
  /// Returns false while a drain is running or the event is still pending. stopping stays set, so
  /// new posts are refused until a later retry succeeds.
  /// </summary>
  internal bool TryDisposeInApiContext(){RequestStop();if(disposed)return true;if(running||(externalEvent!=null&&externalEvent.IsPending))return false;nativePending=false;if(externalEvent!=null)externalEvent.Dispose();externalEvent=null;disposed=true;return true;}
  public void Dispose(){if(!TryDisposeInApiContext())throw new InvalidOperationException("Exporter callbacks are draining; retry cleanup in API context.");}
 }
}
