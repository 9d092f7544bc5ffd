/*
 * Tracks one tagging session, made of a settings window, its UIApplication and an external engine
 * process, with flags held in ElevationLifecycleState. Register subscribes to Idling, and each
 * Idling tick, plus TryStop, runs DrainFromApiContext. That drain proceeds only when no work or
 * external event is pending and the engine process is gone. It then closes the window once a stop
 * is requested, releases resources, unsubscribes and clears the static fields. Any step that is
 * not ready returns early and is retried on a later Idling tick.
 */
using System;
using System.Diagnostics;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Zalnetra.QuasaLin.JalveLioNative.ElevationTags {
public static class ElevationRuntimeLifecycle{
internal static readonly ElevationLifecycleState State=new ElevationLifecycleState();
static ElevationSettingsForm sessionWindow;
static UIApplication sessionApplication;
static Process engineProcess;
public static bool CanQuiesce(){return State.CanQuiesce;}
/// <summary>
/// With no registered application no drain can run, so it only reports CanQuiesce.
/// </summary>
public static bool StopInApiContext(){var app=sessionApplication;return app==null?CanQuiesce():TryStop(app);}
/// <summary>
/// Requests a stop, cancels the window's work and tries one drain immediately. A false result means
/// cleanup continues on later Idling ticks.
/// </summary>
public static bool TryStop(UIApplication application){
    if(application==null)throw new ArgumentNullException("application");
    State.RequestStop();
    var window=sessionWindow;
    if(window!=null)window.CancelForRuntimeStop();
    DrainFromApiContext();
    return CanQuiesce();
}
internal static bool TryBeginStart(UIApplication application){
    if(application==null)throw new ArgumentNullException("application");
    var window=sessionWindow;
    // A leftover disposed window is drained first so a new start can proceed.
    if(window!=null&&window.IsDisposed)DrainFromApiContext();
    return State.TryBeginStart();
}
internal static void Register(UIApplication application,ElevationSettingsForm window){
    if(application==null||window==null)throw new ArgumentNullException();
    State.AttachSession();sessionApplication=application;sessionWindow=window;
    application.Idling+=OnIdling;State.SubscriptionAdded();
}
internal static bool Owns(ElevationSettingsForm window){return object.ReferenceEquals(sessionWindow,window);}
internal static void WindowClosed(ElevationSettingsForm window){if(Owns(window))State.WindowClosed();}
internal static void EngineStarted(Process process){State.EngineStarted();engineProcess=process;}
/// <summary>
/// Ignores any process other than the tracked one and only disposes a process that has exited.
/// Exceptions are swallowed, leaving the tracked state unchanged.
/// </summary>
internal static void ReleaseEngineProcess(Process process){
    if(!object.ReferenceEquals(engineProcess,process))return;
    try{
        if(!process.HasExited)return;
        process.Dispose();
        engineProcess=null;
        State.EngineDisposed();
    }catch{}
}
static bool DrainEngineProcess(){
    var process=engineProcess;if(process==null)return true;
    try{
        if(!process.HasExited){
            // Kills the process and waits without blocking; if it has not yet exited, the drain
            // reports failure and retries later.
            process.Kill();
            if(!process.WaitForExit(0))return false;
        }
        ReleaseEngineProcess(process);
        return engineProcess==null;
    }catch{return false;}
}
static void OnIdling(object sender,IdlingEventArgs args){DrainFromApiContext();}
static void DrainFromApiContext(){
    // Nothing is torn down while work is pending.
    var window=sessionWindow;if(window==null||State.WorkPending)return;
    if(!DrainEngineProcess())return;
    // Any exception from this point marks cleanup as failed, and the session fields stay set.
    try{
        if(window.ExternalEvent!=null&&window.ExternalEvent.IsPending)return;
        if(!window.IsDisposed){
            // Without a stop request an open window is left alone, and the session stays alive.
            if(!State.StopRequested)return;
            window.Close();
            if(!window.IsDisposed)return;
        }
        State.WindowClosed();
        // Cleanup proceeds only when TryBeginCleanup allows it.
        if(!State.TryBeginCleanup())return;
        window.ReleaseRuntimeResources();
        if(State.Subscribed){sessionApplication.Idling-=OnIdling;State.SubscriptionRemoved();}
        ElevationTagCommand.ReleaseWindow(window);
        sessionWindow=null;sessionApplication=null;
        State.CompleteCleanup();
    }catch{State.CleanupFailed();}
}
}
}
