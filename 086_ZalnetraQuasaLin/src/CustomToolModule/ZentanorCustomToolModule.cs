/*
 * Loads a separately packaged Revit runtime assembly and runs it as a host module. It checks the
 * runtime file against a pinned SHA-256 digest before loading it, then drives it through public
 * static methods found by reflection on the quiescence type. Start attaches the runtime to a
 * browser container supplied by the host and gives it a callback that forwards selections to the
 * exporter through the selection bridge; Stop undoes that attachment. The static Current field
 * links Revit's command classes to the started instance. GetActivity and PrepareStop report
 * whether the runtime is idle before the host stops it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using P=Zalnetra.QuasaLin.Modules;
using Zalnetra.QuasaLin.SelectionBridge;
namespace Zalnetra.QuasaLin.CustomToolModule{internal static class ZentanorCustomBuildInfo{
/// <summary>
/// The runtime path is relative to this assembly's folder. The digests are uppercase hex SHA-256
/// values, compared exactly by Verify and by the selection bridge. The type and method names are
/// resolved by reflection inside the loaded runtime.
/// </summary>
internal const string ModuleId="cpt-brivoto-browser",Release="0.2.13",RuntimeFamily="netfx",SurfaceSchemaSha256="F67FDA416B8217EF884F0038F4154FC33E33C61C5EC86EBABC294B3F1B436404",
RuntimeFile="runtime/Zalnetra.ZENTANOR.JalveLio.BRIVOTOBrowser.R2020.V0_2_13.dll",RuntimeSha256="C470AE230D46EB213E7AEC8650D7D1F47B25297F6C969C2A69F3F646D28B4644",
EntryType="Zalnetra.ZentanorProjectBrowser.ZentanorProjectBrowserCommand",EntryMethod="",Kind="browser",
QuiescenceType="Zalnetra.ZentanorProjectBrowser.ZentanorProjectBrowserRuntime",QuiescenceMethod="IsQuiescent",StopMethod="",
SelectionTargetRelease="1.9.21",SelectionTargetIdentity="Zalnetra.ZENTANOR.Modules.smart_exporter.R2020.V1_9_21, Version=1.9.21.0, Culture=neutral, PublicKeyToken=null",SelectionTargetSha256="AE32946DA5A2559FB4CFA8CDA9383AE8630C204F652E4DBDF54CE4AC95EBBABE";internal const int RevitYear=2020;internal static P.ZentanorCommandBinding[] Commands(){return new[]{new P.ZentanorCommandBinding{CommandId=ModuleId,EntryType="Zalnetra.QuasaLin.CustomToolModule.ZentanorToolCommand0"}};}internal static int Direction(string id){switch(id){case"cpt-brivoto-browser":return 0;default:throw new InvalidOperationException("Unknown custom command.");}}}
/// <summary>
/// A non-null host marks the module as started, and Start and Stop return early based on it.
/// runtime and entry are assigned together by LoadRuntime. ownsStartup marks that Start took the
/// attached path, so Stop must call ShutdownAttached.
/// </summary>
public sealed class ZentanorCustomToolModule:P.IZentanorModuleV1,P.IZentanorRibbonControlBindingV1{P.IZentanorModuleHostV1 host;Assembly runtime;Type entry;bool ownsStartup,usedLegacyModeless;byte[] pendingState;
/// <summary>
/// selectionSendingEnabled gates SendSelection, and Stop clears it before anything else.
/// </summary>
ZentanorSelectionReceiver<Autodesk.Revit.UI.UIApplication,Autodesk.Revit.DB.Document> selectionReceiver;bool selectionSendingEnabled;
/// <summary>
/// ZentanorCustomRuntimeCommand reads this static field to reach the started module; null means no
/// command can run.
/// </summary>
internal static ZentanorCustomToolModule Current;
/// <summary>
/// Both the minimum and the maximum Revit year are set to RevitYear, so the descriptor covers
/// exactly one Revit version.
/// </summary>
public P.ZentanorModuleDescriptor Descriptor{get{return new P.ZentanorModuleDescriptor{ModuleId=ZentanorCustomBuildInfo.ModuleId,Release=ZentanorCustomBuildInfo.Release,AssemblyIdentity=GetType().Assembly.FullName,RuntimeFamily=ZentanorCustomBuildInfo.RuntimeFamily,SurfaceSchemaSha256=ZentanorCustomBuildInfo.SurfaceSchemaSha256,ContractVersion=1,MinimumRevitYear=ZentanorCustomBuildInfo.RevitYear,MaximumRevitYear=ZentanorCustomBuildInfo.RevitYear};}}public P.ZentanorCommandBinding[] Commands{get{return ZentanorCustomBuildInfo.Commands();}}
/// <summary>
/// A second Start is ignored while host is set. Without the browser container service the module
/// still counts as started, but nothing is attached and selection sending stays off. Reflection
/// writes the by-ref string back into a[2], so the failure message comes from the runtime. The
/// exporter handoff is configured only after initialization succeeds.
/// </summary>
public void Start(P.IZentanorModuleHostV1 value){if(value==null)throw new ArgumentNullException("value");if(host!=null)return;host=value;Current=this;object s=value.GetService("revit.custom.browser-container",1);if(s==null)return;LoadRuntime();ownsStartup=true;object[] a={StartupApplication(),s,null};if(!(bool)Call("InitializeAttached",new[]{typeof(Autodesk.Revit.UI.UIControlledApplication),typeof(System.Windows.Controls.Border),typeof(string).MakeByRefType()},a))throw new InvalidOperationException("BRIVOTO Browser startup failed: "+a[2]);Call("ConfigureExporterHandoff",new[]{typeof(Action<Autodesk.Revit.UI.UIApplication,Autodesk.Revit.DB.Document,string[]>)},new object[]{new Action<Autodesk.Revit.UI.UIApplication,Autodesk.Revit.DB.Document,string[]>(SendSelection)});selectionSendingEnabled=true;
        }
/// <summary>
/// With no runtime loaded the module is idle. Otherwise it asks a public static parameterless bool
/// method on the quiescence type. A missing type, a wrong signature or a thrown exception is
/// reported as pending work rather than propagated, so an unverifiable runtime blocks a stop.
/// </summary>
public P.ZentanorModuleActivity GetActivity(){if(runtime==null)return P.ZentanorModuleActivity.Idle;if(usedLegacyModeless)return new P.ZentanorModuleActivity(false,true,"This preserved legacy runtime has no verified cleanup hook; its update activates after Revit restarts.");if(!string.IsNullOrEmpty(ZentanorCustomBuildInfo.QuiescenceMethod))try{var runtimeType=runtime.GetType(ZentanorCustomBuildInfo.QuiescenceType,true,false);var method=runtimeType.GetMethod(ZentanorCustomBuildInfo.QuiescenceMethod,BindingFlags.Static|BindingFlags.Public,null,Type.EmptyTypes,null);
if(method==null||method.ReturnType!=typeof(bool))throw new MissingMethodException("A bool quiescence hook is required.");if(!(bool)method.Invoke(null,null))return new P.ZentanorModuleActivity(false,true,"Finish or close the tool and wait for its pending Revit work to complete.");}catch(Exception ex){return new P.ZentanorModuleActivity(false,true,"Tool cleanup could not be verified: "+ex.Message);}return P.ZentanorModuleActivity.Idle;}
/// <summary>
/// Revit shutdown and cleanup after a failed activation stop without asking the runtime. Every
/// other reason is Ready only when the module is neither busy nor has pending work.
/// </summary>
public P.ZentanorModuleStopDecision PrepareStop(P.ZentanorModuleStopContext context){if(context==null)throw new ArgumentNullException("context");if(context.Reason==P.ZentanorModuleStopReason.RevitShutdown||context.Reason==P.ZentanorModuleStopReason.ActivationFailureCleanup)return P.ZentanorModuleStopDecision.Ready();var activity=GetActivity();return (!activity.IsBusy&&!activity.HasPendingWork)?P.ZentanorModuleStopDecision.Ready():P.ZentanorModuleStopDecision.Busy(activity.Detail);}
/// <summary>
/// The exported state always has an empty payload, session scope and an empty scope key.
/// </summary>
public P.ZentanorModuleStateEnvelope ExportState(){byte[] payload=new byte[0];return new P.ZentanorModuleStateEnvelope{ModuleId=ZentanorCustomBuildInfo.ModuleId,SchemaVersion=1,Scope="process-session",ScopeKey="",Payload=payload};}
/// <summary>
/// The envelope must match exactly what ExportState produces, and the payload is capped at 16777216
/// bytes (16 × 1024 × 1024). Because supported is false, any non-empty payload is rejected, so
/// every accepted envelope is empty.
/// </summary>
public void ImportState(P.ZentanorModuleStateEnvelope state){if(state==null||state.ModuleId!=ZentanorCustomBuildInfo.ModuleId||state.SchemaVersion!=1||state.Scope!="process-session"||state.ScopeKey!=""||state.Payload==null||state.Payload.Length>16777216)throw new InvalidDataException("The custom tool state envelope is invalid.");bool supported=false;if(state.Payload.Length>0&&!supported)throw new InvalidDataException("This tool has no compatible transient state schema.");pendingState=state.Payload.Length==0?null:(byte[])state.Payload.Clone();}
/// <summary>
/// Sending is disabled first, so a runtime callback arriving during shutdown throws in
/// SendSelection instead of forwarding.
/// </summary>
public void Stop(P.ZentanorModuleStopContext context){if(host==null)return;selectionSendingEnabled=false;if(selectionReceiver!=null){selectionReceiver.Dispose();selectionReceiver=null;}
// A runtime loaded only lazily by a command is not shut down here, because ownsStartup stays false
// on that path. Current is cleared only if it still points at this instance.
if(runtime!=null&&ownsStartup)Call("ShutdownAttached",new[]{typeof(Autodesk.Revit.UI.UIControlledApplication)},new object[]{StartupApplication()});{ownsStartup=false;host=null;if(object.ReferenceEquals(Current,this))Current=null;}}
/// <summary>
/// A null host means Stop has run or Start never ran. The runtime is loaded on demand, so a command
/// works even when Start found no browser container.
/// </summary>
public void BindRibbonControl(string commandId,object control){}internal Autodesk.Revit.UI.Result Execute(string commandId,Autodesk.Revit.UI.ExternalCommandData data,ref string message,Autodesk.Revit.DB.ElementSet elements){if(host==null||data==null||data.Application==null)throw new InvalidOperationException("The active custom tool host is unavailable.");LoadRuntime();
// A new entry instance is created on every invocation, and its type must implement
// IExternalCommand.
var cmd=Activator.CreateInstance(entry)as Autodesk.Revit.UI.IExternalCommand;if(cmd==null)throw new InvalidDataException("Invalid custom native command.");return cmd.Execute(data,ref message,elements);}
/// <summary>
/// The relative path is rejected if it is rooted or contains ".." or ":". The resolved path must
/// then start with the directory plus a separator, so a file under C:\pkg2 fails when the directory
/// is C:\pkg.
/// </summary>
void LoadRuntime(){if(runtime!=null)return;string dir=Path.GetDirectoryName(GetType().Assembly.Location),rel=ZentanorCustomBuildInfo.RuntimeFile;if(Path.IsPathRooted(rel)||rel.Contains("..")||rel.IndexOf(':')>=0)throw new InvalidDataException("Invalid custom runtime path.");string p=Path.GetFullPath(Path.Combine(dir,rel.Replace('/',Path.DirectorySeparatorChar)));if(!p.StartsWith(Path.GetFullPath(dir)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Runtime escapes its signed package.");
// The file is hashed on disk, then any already loaded assembly with the same full name is hashed,
// because LoadFrom may return that one. Finally the assembly actually returned is hashed. runtime
// and entry are assigned only after every check passes, so a failure leaves runtime null and the
// next call retries.
Verify(p,ZentanorCustomBuildInfo.RuntimeSha256);string expected=AssemblyName.GetAssemblyName(p).FullName;foreach(var loaded in AppDomain.CurrentDomain.GetAssemblies())if(loaded.FullName==expected)Verify(loaded.Location,ZentanorCustomBuildInfo.RuntimeSha256);var assembly=Assembly.LoadFrom(p);Verify(assembly.Location,ZentanorCustomBuildInfo.RuntimeSha256);var type=assembly.GetType(ZentanorCustomBuildInfo.EntryType,true,false);runtime=assembly;entry=type;}
/// <summary>
/// Methods are looked up on the quiescence type, not the entry type, and the parameter types must
/// match exactly. Exceptions from the invoked method arrive wrapped in TargetInvocationException.
/// </summary>
object Call(string name,Type[] signature,object[] args){var type=runtime.GetType(ZentanorCustomBuildInfo.QuiescenceType,true);var method=type.GetMethod(name,BindingFlags.Static|BindingFlags.Public,null,signature,null);if(method==null)throw new MissingMethodException(type.FullName,name);return method.Invoke(null,args);}
object CallSelection(string name,Type[] signature,object[] args){var type=runtime.GetType("Rocks.ArrayFamilyByPath.SmartExporterSelectionEntry",true,false);var method=type.GetMethod(name,BindingFlags.Static|BindingFlags.Public,null,signature,null);if(method==null)throw new MissingMethodException(type.FullName,name);return method.Invoke(null,args);}
/// <summary>
/// This is the callback handed to the runtime. It forwards the selection only while the module is
/// started, attached and enabled, and it passes the pinned exporter release, identity and digest.
/// </summary>
void SendSelection(Autodesk.Revit.UI.UIApplication application,Autodesk.Revit.DB.Document document,string[] ids){if(host==null||!ownsStartup||!selectionSendingEnabled)throw new InvalidOperationException("The active browser module is unavailable.");ZentanorSelectionSource<Autodesk.Revit.UI.UIApplication,Autodesk.Revit.DB.Document>.Send(host,ZentanorCustomBuildInfo.SelectionTargetRelease,ZentanorCustomBuildInfo.SelectionTargetIdentity,ZentanorCustomBuildInfo.SelectionTargetSha256,application,document,ids);}
/// <summary>
/// StartupApplication returns null when the service is missing or has another type.
/// </summary>
Autodesk.Revit.UI.UIControlledApplication StartupApplication(){return host.GetService("revit.ui-controlled-application",1)as Autodesk.Revit.UI.UIControlledApplication;}P.IZentanorSessionObjectIdentityV1 IdentityService(){var identities=host.GetService("zentanor.session-object-identity.v1",1)as P.IZentanorSessionObjectIdentityV1;if(identities==null)throw new InvalidOperationException("Session object identity service is unavailable.");return identities;}
/// <summary>
/// An empty path, such as the Location of an assembly loaded from bytes, and an expected value that
/// is not 64 characters long both fail.
/// </summary>
static void Verify(string path,string expected){if(string.IsNullOrEmpty(path)||expected==null||expected.Length!=64)throw new InvalidDataException("The runtime has no verifiable file.");
// BitConverter yields uppercase pairs joined by hyphens. With the hyphens removed the result is 64
// uppercase hex characters, compared case-sensitively.
using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))using(var sha=SHA256.Create())if(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","")!=expected)throw new InvalidDataException("Custom runtime digest mismatch.");}
}
/// <summary>
/// Revit instantiates command classes itself, so this routes each call to Current. Every exception
/// becomes Result.Failed with a message, and a TargetInvocationException is unwrapped so the
/// runtime's own message is shown.
/// </summary>
public abstract class ZentanorCustomRuntimeCommand:Autodesk.Revit.UI.IExternalCommand{protected abstract string CommandId{get;}public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData data,ref string message,Autodesk.Revit.DB.ElementSet elements){try{var current=ZentanorCustomToolModule.Current;if(current==null)throw new InvalidOperationException("The custom module is not active.");return current.Execute(CommandId,data,ref message,elements);}catch(TargetInvocationException ex){message=(ex.InnerException??ex).Message;return Autodesk.Revit.UI.Result.Failed;}catch(Exception ex){message=ex.Message;return Autodesk.Revit.UI.Result.Failed;}}}
/// <summary>
/// In manual transaction mode Revit opens no transaction, so the runtime command manages its own.
/// Commands refers to this class by its full name, and CommandId must equal ModuleId.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class ZentanorToolCommand0:ZentanorCustomRuntimeCommand{protected override string CommandId{get{return "cpt-brivoto-browser";}}}
}
