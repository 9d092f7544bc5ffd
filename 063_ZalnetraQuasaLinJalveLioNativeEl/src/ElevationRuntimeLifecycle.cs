/*
 * Runs the shutdown of the settings-window session and its helper process, always from Revit's API
 * context. Register attaches the window and subscribes to Idling. Every Idling tick and every
 * TryStop call runs DrainFromApiContext. That method advances only once no work is pending, the
 * engine process is gone and no external event is pending. It then closes the window if a stop was
 * requested, releases resources, unsubscribes and clears the static fields, recording each step in
 * the shared State.
 */
using System;
using System.Diagnostics;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
namespace Zalnetra.QuasaLin.JalveLioNative.ElevationTags{
public static class ElevationRuntimeLifecycle{
internal static readonly ElevationLifecycleState State=new ElevationLifecycleState();
static ElevationSettingsForm sessionWindow;
static UIApplication sessionApplication;
static Process engineProcess;
public static bool CanQuiesce(){return State.CanQuiesce;}
/// <summary>
/// With no registered application, it only reports whether quiescing is currently possible.
/// </summary>
public static bool StopInApiContext(){UIApplication application=sessionApplication;return application==null?CanQuiesce():TryStop(application);}
public static bool TryStop(UIApplication application){if(application==null)throw new ArgumentNullException("application");State.RequestStop();if(sessionWindow!=null)sessionWindow.CancelForRuntimeStop();DrainFromApiContext();return CanQuiesce();}
/// <summary>
/// A leftover disposed window is drained first, so its stale session does not block the new start.
/// </summary>
internal static bool TryBeginStart(UIApplication application){if(application==null)throw new ArgumentNullException("application");if(sessionWindow!=null&&sessionWindow.IsDisposed)DrainFromApiContext();return State.TryBeginStart();}
internal static void Register(UIApplication application,ElevationSettingsForm window){if(application==null||window==null)throw new ArgumentNullException();State.AttachSession();sessionApplication=application;sessionWindow=window;application.Idling+=OnIdling;State.SubscriptionAdded();}
internal static bool Owns(ElevationSettingsForm window){return object.ReferenceEquals(sessionWindow,window);}
internal static void WindowClosed(ElevationSettingsForm window){if(Owns(window))State.WindowClosed();}
internal static void EngineStarted(Process process){State.EngineStarted();engineProcess=process;}
/// <summary>
/// Disposes the process only if it is the tracked one and has already exited. Any exception is
/// swallowed, and the process stays tracked.
/// </summary>
internal static void ReleaseEngineProcess(Process process){if(!object.ReferenceEquals(engineProcess,process))return;try{if(!process.HasExited)return;process.Dispose();engineProcess=null;State.EngineDisposed();}catch{}}
/// <summary>
/// WaitForExit(0) does not block. A killed process that is still alive returns false, so the drain
/// retries on a later Idling tick.
/// </summary>
static bool DrainEngineProcess(){Process process=engineProcess;if(process==null)return true;try{if(!process.HasExited){process.Kill();if(!process.WaitForExit(0))return false;}ReleaseEngineProcess(process);return engineProcess==null;}catch{return false;}}
static void OnIdling(object sender,IdlingEventArgs args){DrainFromApiContext();}
/// <summary>
/// The order matters: the process is killed before the window is closed, and cleanup is claimed
/// through TryBeginCleanup before resources are released. Any exception is reported as
/// CleanupFailed.
/// </summary>
static void DrainFromApiContext(){ElevationSettingsForm window=sessionWindow;if(window==null||State.WorkPending)return;if(!DrainEngineProcess())return;try{if(window.ExternalEvent!=null&&window.ExternalEvent.IsPending)return;if(!window.IsDisposed){if(!State.StopRequested)return;window.Close();if(!window.IsDisposed)return;}State.WindowClosed();if(!State.TryBeginCleanup())return;window.ReleaseRuntimeResources();if(State.Subscribed){sessionApplication.Idling-=OnIdling;State.SubscriptionRemoved();}ElevationTagCommand.ReleaseWindow(window);sessionWindow=null;sessionApplication=null;State.CompleteCleanup();}catch{State.CleanupFailed();}}
}}
