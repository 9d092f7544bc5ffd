/*
 * Lets a host-managed Revit module run a separate runtime assembly. The module loads that assembly
 * only after checking its SHA-256 digest, then forwards ribbon commands to a static method on it
 * through reflection. The host calls Start, which stores the host and publishes the instance in
 * the static Current field. Each Revit command subclass reads Current and calls Execute, which
 * loads the runtime on first use and invokes RunFromPyRevit. For shutdown, the host calls
 * PrepareStop, which checks GetActivity, and then Stop clears the host and Current. A static
 * build-info class supplies the ids, file path, digests and optional hook names.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.Modules;
namespace Zalnetra.QuasaLin.CustomToolModule {
 public sealed class ZentanorCustomToolModule : IZentanorModuleV1, IZentanorRibbonControlBindingV1{
  /// <summary>
  /// LoadRuntime sets runtime and entry together, and only after every check passes, so a non-null
  /// runtime means a verified, loaded assembly.
  /// </summary>
  IZentanorModuleHostV1 host; Assembly runtime; Type entry; bool ownsStartup; bool usedLegacyModeless;
  /// <summary>
  /// Start sets Current, and Stop clears it only while it still points to this instance.
  /// </summary>
  byte[] pendingState; internal static ZentanorCustomToolModule Current;
  /// <summary>
  /// The minimum and maximum Revit years are both the single build year, so the descriptor claims
  /// exactly one Revit version.
  /// </summary>
  public ZentanorModuleDescriptor Descriptor{get {return new ZentanorModuleDescriptor(){ModuleId=ZentanorCustomBuildInfo.ModuleId,Release=ZentanorCustomBuildInfo.Release,AssemblyIdentity=GetType().Assembly.FullName,RuntimeFamily=ZentanorCustomBuildInfo.RuntimeFamily,SurfaceSchemaSha256=ZentanorCustomBuildInfo.SurfaceSchemaSha256,ContractVersion=1,MinimumRevitYear=ZentanorCustomBuildInfo.RevitYear,MaximumRevitYear=ZentanorCustomBuildInfo.RevitYear};}}
  public ZentanorCommandBinding[] Commands{get {return ZentanorCustomBuildInfo.Commands();}}
  /// <summary>
  /// A second Start is ignored while a host is held; after Stop clears the host, Start binds again.
  /// </summary>
  public void Start(IZentanorModuleHostV1 value){if(value==null)throw new ArgumentNullException("value");if(host!=null)return;host=value;Current=this;}
  /// <summary>
  /// When QuiescenceMethod is set, the hook must be a public static parameterless bool method. A
  /// false result, a missing type, a wrong return type or a thrown exception is reported as pending
  /// work rather than thrown. With no hook configured, a loaded runtime reports Idle.
  /// </summary>
  public ZentanorModuleActivity GetActivity(){if(runtime==null)return ZentanorModuleActivity.Idle;if(usedLegacyModeless)return new ZentanorModuleActivity(false,true,"This preserved legacy runtime has no verified cleanup hook; its update activates after Revit restarts.");if(!String.IsNullOrEmpty(ZentanorCustomBuildInfo.QuiescenceMethod)){try{MethodInfo method=runtime.GetType(ZentanorCustomBuildInfo.QuiescenceType,true,false).GetMethod(ZentanorCustomBuildInfo.QuiescenceMethod,BindingFlags.Public|BindingFlags.Static,null,Type.EmptyTypes,null);if(method==null||method.ReturnType!=typeof(Boolean))throw new MissingMethodException("A bool quiescence hook is required.");if(!(Boolean)method.Invoke(null,null))return new ZentanorModuleActivity(false,true,"Finish or close the tool and wait for its pending Revit work to complete.");}catch(Exception error){return new ZentanorModuleActivity(false,true,"Tool cleanup could not be verified: "+error.Message);}}return ZentanorModuleActivity.Idle;}
  /// <summary>
  /// Revit shutdown and activation-failure cleanup always answer Ready without asking the runtime. Every
  /// other stop reason is gated on the current activity.
  /// </summary>
  public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context){if(context==null)throw new ArgumentNullException("context");if(context.Reason==ZentanorModuleStopReason.RevitShutdown||context.Reason==ZentanorModuleStopReason.ActivationFailureCleanup)return ZentanorModuleStopDecision.Ready();ZentanorModuleActivity activity=GetActivity();return activity.IsBusy||activity.HasPendingWork?ZentanorModuleStopDecision.Busy(activity.Detail):ZentanorModuleStopDecision.Ready();}
  /// <summary>
  /// The payload is always empty, matching the only envelope ImportState accepts.
  /// </summary>
  public ZentanorModuleStateEnvelope ExportState(){byte[] payload=new byte[0];return new ZentanorModuleStateEnvelope(){ModuleId=ZentanorCustomBuildInfo.ModuleId,SchemaVersion=1,Scope="process-session",ScopeKey=String.Empty,Payload=payload};}
  /// <summary>
  /// The fields must match the exported envelope exactly, and the 16777216-byte cap is checked
  /// before the rule that the payload must be empty.
  /// </summary>
  public void ImportState(ZentanorModuleStateEnvelope state){if(state==null||state.ModuleId!=ZentanorCustomBuildInfo.ModuleId||state.SchemaVersion!=1||state.Scope!="process-session"||state.ScopeKey!=String.Empty||state.Payload==null||state.Payload.Length>16777216)throw new InvalidDataException("The custom tool state envelope is invalid.");if(state.Payload.Length!=0)throw new InvalidDataException("This tool has no transient state schema.");pendingState=state.Payload.Length==0?null:(byte[])state.Payload.Clone();}
  /// <summary>
  /// If the stop hook returns false, this throws before the host and Current are cleared, so the
  /// module stays started; non-bool results are ignored. The runtime field is kept, so a later
  /// Start reuses the loaded assembly.
  /// </summary>
  public void Stop(ZentanorModuleStopContext context){if(host==null)return;if(runtime!=null&&!String.IsNullOrEmpty(ZentanorCustomBuildInfo.StopMethod)){object value=Call(ZentanorCustomBuildInfo.StopMethod,Type.EmptyTypes,new object[0]);if(value is bool&&!(bool)value)throw new InvalidOperationException("Custom tool cleanup is incomplete.");}ownsStartup=false;host=null;if(Current==this)Current=null;}
  /// <summary>
  /// Ribbon controls are accepted and not retained.
  /// </summary>
  public void BindRibbonControl(string commandId, object control) {}
  /// <summary>
  /// The mode chooses the overload: for example, the id equal to ModuleId gives 0 and calls
  /// RunFromPyRevit(UIApplication); any other mode would pass it as an extra int. Exceptions from
  /// the runtime arrive wrapped in TargetInvocationException.
  /// </summary>
  internal Result Execute(string commandId, ExternalCommandData data, ref string message, ElementSet elements){if(host==null||data==null||data.Application==null)throw new InvalidOperationException("The active custom tool host is unavailable.");LoadRuntime();int mode=ZentanorCustomBuildInfo.Direction(commandId);if(mode==0)Call("RunFromPyRevit",new Type[]{typeof(UIApplication)},new object[]{data.Application});else Call("RunFromPyRevit",new Type[]{typeof(UIApplication),typeof(int)},new object[]{data.Application,mode});return Result.Succeeded;}
  /// <summary>
  /// Rooted paths, "..", and colons are rejected before normalising. The prefix check includes the
  /// trailing separator, so a sibling folder whose name starts the same way fails. An
  /// already-loaded assembly with the same identity is also hashed, and the loaded Location is
  /// checked again because LoadFrom can return an existing assembly. If any step fails, runtime
  /// stays null and the next command retries.
  /// </summary>
  void LoadRuntime(){if(runtime!=null)return;string root=Path.GetDirectoryName(GetType().Assembly.Location);string relative=ZentanorCustomBuildInfo.RuntimeFile;if(Path.IsPathRooted(relative)||relative.Contains("..")||relative.IndexOf(':')>=0)throw new InvalidDataException("Invalid custom runtime path.");string path=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));if(!path.StartsWith(Path.GetFullPath(root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Runtime escapes its signed package.");Verify(path,ZentanorCustomBuildInfo.RuntimeSha256);string identity=AssemblyName.GetAssemblyName(path).FullName;foreach(Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())if(assembly.FullName==identity)Verify(assembly.Location,ZentanorCustomBuildInfo.RuntimeSha256);Assembly loaded=Assembly.LoadFrom(path);Verify(loaded.Location,ZentanorCustomBuildInfo.RuntimeSha256);Type type=loaded.GetType(ZentanorCustomBuildInfo.EntryType,true,false);runtime=loaded;entry=type;}
  /// <summary>
  /// Only public static methods with the exact parameter types match.
  /// </summary>
  object Call(string name,Type[] signature,object[] args){Type type=entry;MethodInfo method=type.GetMethod(name,BindingFlags.Public|BindingFlags.Static,null,signature,null);if(method==null)throw new MissingMethodException(type.FullName,name);return method.Invoke(null,args);}
  /// <summary>
  /// The as-cast yields null if the service is absent or of another type.
  /// </summary>
  UIControlledApplication StartupApplication(){return host.GetService("revit.ui-controlled-application",1) as UIControlledApplication;}
  /// <summary>
  /// Unlike the startup lookup, a missing service here throws.
  /// </summary>
  IZentanorSessionObjectIdentityV1 IdentityService(){IZentanorSessionObjectIdentityV1 service=host.GetService("zentanor.session-object-identity.v1",1) as IZentanorSessionObjectIdentityV1;if(service==null)throw new InvalidOperationException("Session object identity service is unavailable.");return service;}
  /// <summary>
  /// BitConverter produces uppercase hex joined by dashes, so the stripped 64-character string is
  /// compared case-sensitively against the expected value. An empty Location, as for an assembly
  /// loaded from bytes, fails here.
  /// </summary>
  static void Verify(string path,string expected){if(String.IsNullOrEmpty(path)||expected==null||expected.Length!=64)throw new InvalidDataException("The runtime has no verifiable file.");using(FileStream stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))using(SHA256 sha=SHA256.Create())if(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-",String.Empty)!=expected)throw new InvalidDataException("Custom runtime digest mismatch.");}
 }
 /// <summary>
 /// Revit creates the concrete subclass, and each subclass supplies only its command id.
 /// </summary>
 public abstract class ZentanorCustomRuntimeCommand:IExternalCommand{
  protected abstract string CommandId{get;}
  /// <summary>
  /// Failures become Result.Failed with a message, and reflection wrappers are unwrapped so the
  /// runtime's own message is shown.
  /// </summary>
  public Result Execute(ExternalCommandData data, ref string message, ElementSet elements){try{ZentanorCustomToolModule module=ZentanorCustomToolModule.Current;if(module==null)throw new InvalidOperationException("The custom module is not active.");return module.Execute(CommandId,data,ref message,elements);}catch(TargetInvocationException error){message=(error.InnerException??error).Message;return Result.Failed;}catch(Exception error){message=error.Message;return Result.Failed;}}
 }
 static class ZentanorCustomBuildInfo{
  internal const string ModuleId="cpt-dimension-cleaner";
  internal const string Release="0.2.2";
  internal const string RuntimeFamily="net8";
  internal const string SurfaceSchemaSha256="329D9EF58E0D64DAC0E53D409FE9A1A4FE2C25F590F6DE2DF150C2F540425C17";
  /// <summary>
  /// The relative path uses forward slashes, which LoadRuntime converts to the platform separator.
  /// </summary>
  internal const string RuntimeFile="runtime/Zalnetra.ZeroDimensionCleaner.0_2_2.dll";
  internal const string RuntimeSha256="FADFA0A255E7DE1CD66D10042CF09C9CC894B68CEC15793F2E75A8A78C33F2BC";
  internal const string EntryType="Zalnetra.ZeroDimensionCleaner.ZeroDimensionCommand";
  internal const string EntryMethod="RunFromPyRevit";
  internal const string Kind="static";
  /// <summary>
  /// Empty hook names turn the hooks off, because GetActivity and Stop test them with
  /// IsNullOrEmpty.
  /// </summary>
  internal const string QuiescenceType="";
  internal const string QuiescenceMethod="";
  internal const string StopMethod="";
  internal const int RevitYear=2025;
  /// <summary>
  /// EntryType must name a command class in this namespace, such as ZentanorToolCommand0 below.
  /// </summary>
  internal static ZentanorCommandBinding[] Commands(){return new ZentanorCommandBinding[]{new ZentanorCommandBinding(){CommandId=ModuleId,EntryType="Zalnetra.QuasaLin.CustomToolModule.ZentanorToolCommand0"}};}
  /// <summary>
  /// Only ModuleId maps to mode 0; every other id throws.
  /// </summary>
  internal static int Direction(string id){if(id==ModuleId)return 0;throw new InvalidOperationException("Unknown custom command.");}
 }
 /// <summary>
 /// In manual mode Revit opens no transaction, so any model changes must come from transactions the
 /// runtime opens itself.
 /// </summary>
 [Transaction(TransactionMode.Manual)]
 public sealed class ZentanorToolCommand0:ZentanorCustomRuntimeCommand{protected override string CommandId{get{return "cpt-dimension-cleaner";}}}
}
