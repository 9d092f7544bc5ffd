/*
 * Loads a separate runtime assembly after checking its SHA-256 digest, and forwards this Revit
 * module's lifecycle and two ribbon commands to public static methods on that runtime's entry type
 * through reflection. The host calls Start, which sets the static Current instance that commands
 * use to reach the module; Stop clears it again. Session bytes move out through ExportState and
 * back in through ImportState, and the host's identity service turns objects into tokens and back.
 * ImportState must come before Start, because only Start replays the held payload. PrepareStop and
 * GetActivity ask the runtime's quiescence hook whether stopping is allowed now.
 */
using System; using System.Collections.Generic; using System.IO; using System.Reflection;
using System.Security.Cryptography; using Autodesk.Revit.Attributes; using Autodesk.Revit.DB;
using Autodesk.Revit.UI; using Zalnetra.QuasaLin.Modules; namespace Zalnetra.QuasaLin.CustomToolModule { internal static class
ZentanorCustomBuildInfo { internal const string ModuleId="cpt-view-history",Release="0.1.5",RuntimeFamily="net8"; internal const string
SurfaceSchemaSha256="66E142B707204C94FF0AF3B8DD1930491B14C19FA6E7286DBB4B0721D58F5EFA",RuntimeFile="runtime/Zalnetra.ZENTANOR.JalveLio.ViewHistory.R2025.V0_1_5.dll",
RuntimeSha256="E75CFA4B798B682352AEF7C1D92EBF4E40DD1D3F70DCA72F17FFE9E79BFE3AB5",EntryType="Zalnetra.ViewHistoryNavigation.ViewHistoryApplication",
EntryMethod="NavigateFromScript",Kind="history",QuiescenceType="Zalnetra.ViewHistoryNavigation.ViewHistoryApplication",QuiescenceMethod="IsQuiescent",
StopMethod="StopInApiContext"; internal const int RevitYear=2025; internal static ZentanorCommandBinding[] Commands(){ var r=new
List<ZentanorCommandBinding>();
// Each EntryType names one of the command classes declared at the end, and each CommandId must
// match a case in Direction, or the command throws there.
r.Add(new ZentanorCommandBinding{CommandId="cpt-view-history-back",EntryType="Zalnetra.QuasaLin.CustomToolModule.ZentanorToolCommand0"});
r.Add(new ZentanorCommandBinding{CommandId="cpt-view-history-next",EntryType="Zalnetra.QuasaLin.CustomToolModule.ZentanorToolCommand1"});
// Direction turns "back" into -1 and "next" into +1; any other id throws, so Execute and
// BindRibbonControl reject unknown ids before they call the runtime.
return r.ToArray();} internal static int Direction(string id){switch(id){case"cpt-view-history-back": return -1;case"cpt-view-history-next":
return 1;default: throw new InvalidOperationException("Unknown custom command.");}} }
/// <summary>
/// A non-null host means the module has started; runtime and entry are cached by the first
/// LoadRuntime; pendingState holds an imported payload until Start consumes it.
/// </summary>
public sealed class ZentanorCustomToolModule:IZentanorModuleV1,IZentanorRibbonControlBindingV1{IZentanorModuleHostV1 host;Assembly runtime;Type entry;bool ownsStartup,usedLegacyModeless;byte[] pendingState;
internal static ZentanorCustomToolModule Current; public ZentanorModuleDescriptor Descriptor{get{ return new ZentanorModuleDescriptor{ModuleId="cpt-view-history",Release="0.1.5",
AssemblyIdentity=GetType().Assembly.FullName,RuntimeFamily="net8",SurfaceSchemaSha256="66E142B707204C94FF0AF3B8DD1930491B14C19FA6E7286DBB4B0721D58F5EFA",
ContractVersion=1,MinimumRevitYear=2025,MaximumRevitYear=2025};}} public ZentanorCommandBinding[] Commands{get{return ZentanorCustomBuildInfo.Commands();}}
/// <summary>
/// A second Start while already started returns at once and changes nothing.
/// </summary>
public void Start(IZentanorModuleHostV1 value){ if(value==null) throw new ArgumentNullException("value"); if(host!=null) return; host=value;Current=this;
// The payload is imported before StartAttached so the runtime starts with the restored session;
// Resolve reverses the GetOrCreateToken mapping used on export. The second LoadRuntime returns at
// once once the assembly is cached, and StartupApplication yields null when the host lacks that
// service.
if(pendingState!=null){LoadRuntime();var id=IdentityService();Call("ImportSession",new Type[]{typeof(byte[]),typeof(Func<string,object>)},new object[]{pendingState,(Func<string,
object>)id.Resolve});pendingState=null;} LoadRuntime();ownsStartup=true;Call("StartAttached",new Type[]{typeof(UIControlledApplication)},new object[]{StartupApplication()
});} public ZentanorModuleActivity GetActivity(){ if(runtime==null) return ZentanorModuleActivity.Idle; if(usedLegacyModeless) return new ZentanorModuleActivity(false,true,
"This preserved legacy runtime has no verified cleanup hook; its update activates after Revit restarts."); if(!string.IsNullOrEmpty(ZentanorCustomBuildInfo.QuiescenceMethod)){try{var q=
runtime.GetType(ZentanorCustomBuildInfo.QuiescenceType,true).GetMethod(ZentanorCustomBuildInfo.QuiescenceMethod,BindingFlags.Public|BindingFlags.Static,null,Type.EmptyTypes,null);
// A missing hook, or one that does not return bool, throws here and is caught below, so it becomes
// a not-ready activity report with the exception message instead of an error.
if(q==null||q.ReturnType!=typeof(bool)) throw new MissingMethodException("A bool quiescence hook is required.");if(!(bool)q.Invoke(null,null)) return new ZentanorModuleActivity(false,
true,"Finish or close the tool and wait for its pending Revit work to complete.");}catch(Exception ex){return new ZentanorModuleActivity(false,true,"Tool cleanup could not be verified: "
+ex.Message);}} return ZentanorModuleActivity.Idle;} public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context){ if(context==null) throw new
ArgumentNullException("context"); if(context.Reason==ZentanorModuleStopReason.RevitShutdown||context.Reason==ZentanorModuleStopReason.ActivationFailureCleanup) return
ZentanorModuleStopDecision.Ready();var a=GetActivity(); return a.IsBusy||a.HasPendingWork?ZentanorModuleStopDecision.Busy(a.Detail):ZentanorModuleStopDecision.Ready();} public ZentanorModuleStateEnvelope
ExportState(){var p=new byte[0]; if(runtime!=null){var id=IdentityService();p=(byte[])Call("ExportSession",new Type[]{typeof(Func<object,string>)},new object[]{(Func<object,
string>)id.GetOrCreateToken});} return new ZentanorModuleStateEnvelope{ModuleId="cpt-view-history",SchemaVersion=1,Scope="process-session",ScopeKey="",Payload=p};}
/// <summary>
/// Accepts only this module's id, schema version 1, scope "process-session", an empty key and a
/// payload of at most 16777216 bytes (16 × 1024 × 1024). An empty payload clears pendingState;
/// otherwise the array is cloned, so later changes to the caller's array do not reach the replay.
/// </summary>
public void ImportState(ZentanorModuleStateEnvelope state){if(state==null||state.ModuleId!="cpt-view-history"||state.SchemaVersion!=1||state.Scope!="process-session"||state.ScopeKey!=""||state.Payload==null||state.Payload.Length>16777216)
throw new InvalidDataException("The custom tool state envelope is invalid.");pendingState=state.Payload.Length==0?null:(byte[])state.Payload.Clone();}
/// <summary>
/// Does nothing when Start was never called or Stop already ran.
/// </summary>
public void Stop(ZentanorModuleStopContext context){if(host==null) return;
// A false result throws before host is cleared, so the module stays started and Stop can be tried
// again; a result that is not a bool counts as success. Current is cleared only if it still points
// at this instance.
if(runtime!=null&&!string.IsNullOrEmpty(ZentanorCustomBuildInfo.StopMethod)){var r=Call(ZentanorCustomBuildInfo.StopMethod,Type.EmptyTypes,new object[0]);if(r is bool&&!(bool)r)
throw new InvalidOperationException("Custom tool cleanup is incomplete.");}ownsStartup=false;host=null;if(object.ReferenceEquals(Current,this))Current=null;}
/// <summary>
/// Needs no host, so it loads the runtime even before Start; the runtime receives -1 or +1 together
/// with the ribbon control.
/// </summary>
public void BindRibbonControl(string commandId,object control){LoadRuntime();Call("BindDirection",new Type[]{typeof(int),typeof(object)},new object[]{ZentanorCustomBuildInfo.Direction(commandId),
control});} internal Result Execute(string commandId,ExternalCommandData data,ref string message,ElementSet elements){if(host==null||data==null||data.Application==
null)throw new InvalidOperationException("The active custom tool host is unavailable.");LoadRuntime();int d=ZentanorCustomBuildInfo.Direction(commandId);
// Passes the command's direction as the second argument, for example -1 for the back command.
ownsStartup=true;if(d==0)Call("NavigateFromScript",new Type[]{typeof(UIApplication)},new object[]{data.Application});else
Call("NavigateFromScript",new Type[]{typeof(UIApplication),typeof(int)},new object[]{data.Application,d});return Result.Succeeded;}
/// <summary>
/// The runtime path is taken relative to the folder that holds this assembly.
/// </summary>
void LoadRuntime(){if(runtime!=null)return;string root=Path.GetDirectoryName(GetType().Assembly.Location);string relative=ZentanorCustomBuildInfo.RuntimeFile;
// Rooted paths, "..", and ':' are refused. The resolved full path must then begin with the root
// plus a separator, compared without regard to case, so "runtime/x.dll" becomes
// <root>\runtime\x.dll and passes.
if(Path.IsPathRooted(relative)||relative.Contains("..")||relative.IndexOf(':')>=0)throw new InvalidDataException("Invalid custom runtime path.");string
path=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));if(!path.StartsWith(Path.GetFullPath(root)+Path.DirectorySeparatorChar,
StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Runtime escapes its signed package.");Verify(path,ZentanorCustomBuildInfo.RuntimeSha256);
// Any assembly already in the process with the same full name must also match the digest. The
// loaded location is checked again, and runtime and entry are set only after every check passes,
// so a failure leaves them null and the next call retries.
string wanted=AssemblyName.GetAssemblyName(path).FullName;foreach(var loaded in AppDomain.CurrentDomain.GetAssemblies())if(loaded.FullName==wanted)
Verify(loaded.Location,ZentanorCustomBuildInfo.RuntimeSha256);Assembly a=Assembly.LoadFrom(path);Verify(a.Location,ZentanorCustomBuildInfo.RuntimeSha256);
// Call matches public static methods by exact parameter types; errors thrown inside the invoked
// method come back wrapped in TargetInvocationException.
Type t=a.GetType(ZentanorCustomBuildInfo.EntryType,true);runtime=a;entry=t;} object Call(string name,Type[]signature,object[]args){Type t=entry;MethodInfo
m=t.GetMethod(name,BindingFlags.Public|BindingFlags.Static,null,signature,null);if(m==null)throw new MissingMethodException(t.FullName,name);return
m.Invoke(null,args);}UIControlledApplication StartupApplication(){return host.GetService("revit.ui-controlled-application",1)as UIControlledApplication;
}IZentanorSessionObjectIdentityV1 IdentityService(){var s=host.GetService("zentanor.session-object-identity.v1",1)as IZentanorSessionObjectIdentityV1;if(s==null)throw
new InvalidOperationException("Session object identity service is unavailable.");return s;} static void Verify(string path,string expected){if(string.IsNullOrEmpty(path)||
expected==null||expected.Length!=64)throw new InvalidDataException("The runtime has no verifiable file.");using(var stream=new FileStream(path,FileMode.Open,
FileAccess.Read,FileShare.Read)){using(var sha=SHA256.Create()){string actual=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");
// The computed hex is uppercase without dashes and compared ordinally, so the expected digest must
// also be 64 uppercase hex characters.
if(actual!=expected)throw new InvalidDataException("Custom runtime digest mismatch.");}}}}
/// <summary>
/// Routes a ribbon click to the current module and reports any failure to Revit through message and
/// Result.Failed instead of throwing; reflection wrappers are unwrapped so the runtime's own
/// message is shown.
/// </summary>
public abstract class ZentanorCustomRuntimeCommand:IExternalCommand{protected abstract string CommandId{get;}public Result Execute(ExternalCommandData data,ref string message,
ElementSet elements){try{var m=ZentanorCustomToolModule.Current;if(m==null)throw new InvalidOperationException("The custom module is not active.");return m.Execute(CommandId,
data,ref message,elements);}catch(TargetInvocationException ex){message=(ex.InnerException??ex).Message;return Result.Failed;}catch(Exception ex){message=ex.Message;return Result.Failed;}}}
/// <summary>
/// The back command, which Direction maps to -1; in Manual transaction mode the command manages its
/// own transactions.
/// </summary>
[TransactionAttribute(TransactionMode.Manual)] public sealed class ZentanorToolCommand0:ZentanorCustomRuntimeCommand{protected override string CommandId{get{return "cpt-view-history-back";}}}
/// <summary>
/// The next command, which Direction maps to +1.
/// </summary>
[TransactionAttribute(TransactionMode.Manual)] public sealed class ZentanorToolCommand1:ZentanorCustomRuntimeCommand{protected override string CommandId{get{return "cpt-view-history-next";}}}
}
