/*
 * Runs a Revit tool packaged as a separate runtime assembly behind a module host. The host calls
 * Start, which records this instance in the static Current, and each Revit command shim reaches
 * the tool through Current.Execute. On the first command, the runtime file is found under the
 * module's own folder, checked against a built-in SHA-256 digest, loaded, and its entry type is
 * run as an IExternalCommand. GetActivity and PrepareStop ask a static hook in the runtime whether
 * stopping is allowed, and Stop calls its static cleanup method. The constants in
 * ZentanorCustomBuildInfo supply the file, digests, type names and method names.
 */
using System;
using System.IO;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.Modules;
namespace Zalnetra.QuasaLin.CustomToolModule {
public sealed class ZentanorCustomToolModule : IZentanorModuleV1, IZentanorRibbonControlBindingV1 {
 /// <summary>
 /// A non-null host marks the module as started; runtime and entry are assigned together only after
 /// a load fully succeeds.
 /// </summary>
 private IZentanorModuleHostV1 host; private Assembly runtime; private Type entry; private bool ownsStartup; private bool usedLegacyModeless; private byte[] pendingState;
 /// <summary>
 /// Command shims read this; Stop clears it only if it still points at this instance.
 /// </summary>
 internal static ZentanorCustomToolModule Current;
 /// <summary>
 /// A new descriptor is built on each read, and it allows exactly one Revit year, 2020.
 /// </summary>
 public ZentanorModuleDescriptor Descriptor { get { return new ZentanorModuleDescriptor {ModuleId=ZentanorCustomBuildInfo.ModuleId,Release=ZentanorCustomBuildInfo.Release,AssemblyIdentity=GetType().Assembly.FullName,RuntimeFamily=ZentanorCustomBuildInfo.RuntimeFamily,SurfaceSchemaSha256=ZentanorCustomBuildInfo.SurfaceSchemaSha256,ContractVersion=1,MinimumRevitYear=2020,MaximumRevitYear=2020}; } }
 public ZentanorCommandBinding[] Commands { get { return ZentanorCustomBuildInfo.Commands(); } }
 /// <summary>
 /// While a host is held, later calls are ignored; after Stop, a new Start can attach again.
 /// </summary>
 public void Start(IZentanorModuleHostV1 value) { if (value==null) throw new ArgumentNullException("value"); if (host!=null) return; host=value; Current=this; }
 /// <summary>
 /// If no command has run yet, the runtime is not loaded and the module reports Idle. Otherwise the
 /// hook must be a public static parameterless bool method. Any failure, such as a missing type or
 /// a wrong return type, is reported as busy with its message instead of being thrown.
 /// </summary>
 public ZentanorModuleActivity GetActivity() {if(runtime==null)return ZentanorModuleActivity.Idle;if(usedLegacyModeless)return new ZentanorModuleActivity(false,true,"This preserved legacy runtime has no verified cleanup hook; its update activates after Revit restarts.");if(!string.IsNullOrEmpty(ZentanorCustomBuildInfo.QuiescenceMethod)){try{var t=runtime.GetType(ZentanorCustomBuildInfo.QuiescenceType,true,false);var m=t.GetMethod(ZentanorCustomBuildInfo.QuiescenceMethod,BindingFlags.Public|BindingFlags.Static,null,Type.EmptyTypes,null);if(m==null||m.ReturnType!=typeof(bool))throw new MissingMethodException("A bool quiescence hook is required.");if(!(bool)m.Invoke(null,null))return new ZentanorModuleActivity(false,true,"Finish or close the tool and wait for its pending Revit work to complete.");}catch(Exception x){return new ZentanorModuleActivity(false,true,"Tool cleanup could not be verified: "+x.Message);}}return ZentanorModuleActivity.Idle; }
 /// <summary>
 /// Shutdown and upgrade are always allowed; other reasons are allowed only when the module is
 /// neither busy nor holding pending work.
 /// </summary>
 public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context) { if(context==null)throw new ArgumentNullException("context"); if(context.Reason==ZentanorModuleStopReason.RevitShutdown||context.Reason==ZentanorModuleStopReason.Upgrade) return ZentanorModuleStopDecision.Ready(); var a=GetActivity(); return !a.IsBusy && !a.HasPendingWork ? ZentanorModuleStopDecision.Ready() : ZentanorModuleStopDecision.Busy(a.Detail); }
 /// <summary>
 /// The payload is always empty, so the exported state records only identity and scope.
 /// </summary>
 public ZentanorModuleStateEnvelope ExportState() {var payload=new byte[0];return new ZentanorModuleStateEnvelope{ModuleId=ZentanorCustomBuildInfo.ModuleId,SchemaVersion=1,Scope="process-session",ScopeKey="",Payload=payload};}
 public void ImportState(ZentanorModuleStateEnvelope state) {
  // Every field must equal what ExportState writes, and the payload is capped at 16777216 bytes.
  if(state==null||state.ModuleId!=ZentanorCustomBuildInfo.ModuleId||state.SchemaVersion!=1||state.Scope!="process-session"||state.ScopeKey!=""||state.Payload==null||state.Payload.Length>16777216)throw new InvalidDataException("The custom tool state envelope is invalid.");
  // Together with the check above, only the empty envelope produced by ExportState is accepted.
  if(state.Payload.Length!=0)throw new InvalidDataException("This tool has no transient state schema.");
  pendingState=state.Payload.Length==0?null:(byte[])state.Payload.Clone();
 }
 /// <summary>
 /// Cleanup runs only once the runtime has been loaded. A false result throws before host and
 /// Current are cleared, so the module stays started; any non-bool result counts as success.
 /// </summary>
 public void Stop(ZentanorModuleStopContext context) {if(host==null)return;if(runtime!=null&&!string.IsNullOrEmpty(ZentanorCustomBuildInfo.StopMethod)){var r=Call(ZentanorCustomBuildInfo.StopMethod,Type.EmptyTypes,new object[0]);if(r is bool&&!(bool)r)throw new InvalidOperationException("Custom tool cleanup is incomplete.");} ownsStartup=false;host=null;if(ReferenceEquals(Current,this))Current=null;}
 public void BindRibbonControl(string commandId, object control) {}
 /// <summary>
 /// The runtime is loaded on the first call, and each call creates a fresh command instance.
 /// </summary>
 internal Result Execute(string commandId, ExternalCommandData data, ref string message, ElementSet elements) { if(host==null||data==null||data.Application==null)throw new InvalidOperationException("The active custom tool host is unavailable."); LoadRuntime(); var c=System.Activator.CreateInstance(entry) as IExternalCommand; if(c==null)throw new InvalidDataException("Invalid custom native command."); return c.Execute(data,ref message,elements); }
 /// <summary>
 /// For example, "runtime/x.dll" under folder D resolves to D\runtime\x.dll. Adding the separator
 /// to the prefix check rejects a sibling folder such as D2. An assembly already loaded with the
 /// same full name must also match the digest, and the loaded file is checked once more. Fields are
 /// set only at the end, so a failed load is retried on the next command.
 /// </summary>
 private void LoadRuntime() { if(runtime!=null) return; var dir=Path.GetDirectoryName(GetType().Assembly.Location); var rel=ZentanorCustomBuildInfo.RuntimeFile; if(Path.IsPathRooted(rel)||rel.Contains("..")||rel.IndexOf(':')>=0)throw new InvalidDataException("Invalid custom runtime path."); var path=Path.GetFullPath(Path.Combine(dir,rel.Replace('/',Path.DirectorySeparatorChar))); if(!path.StartsWith(Path.GetFullPath(dir)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Runtime escapes its signed package."); Verify(path,ZentanorCustomBuildInfo.RuntimeSha256); var name=AssemblyName.GetAssemblyName(path).FullName; foreach(var loaded in AppDomain.CurrentDomain.GetAssemblies()) if(loaded.FullName==name)Verify(loaded.Location,ZentanorCustomBuildInfo.RuntimeSha256); var a=Assembly.LoadFrom(path); Verify(a.Location,ZentanorCustomBuildInfo.RuntimeSha256); var t=a.GetType(ZentanorCustomBuildInfo.EntryType,true,false); runtime=a; entry=t; }
 /// <summary>
 /// Methods are looked up on the entry type by exact signature. IdentityService throws if the host
 /// returns no usable service, while StartupApplication returns null in that case.
 /// </summary>
 private object Call(string name,Type[] signature,object[] args){var t=entry;var m=t.GetMethod(name,BindingFlags.Public|BindingFlags.Static,null,signature,null);if(m==null)throw new MissingMethodException(t.FullName,name);return m.Invoke(null,args);} private Autodesk.Revit.UI.UIControlledApplication StartupApplication(){return host.GetService("revit.ui-controlled-application",1) as Autodesk.Revit.UI.UIControlledApplication;} private IZentanorSessionObjectIdentityV1 IdentityService(){var value=host.GetService("zentanor.session-object-identity.v1",1) as IZentanorSessionObjectIdentityV1;if(value==null)throw new InvalidOperationException("Session object identity service is unavailable.");return value;}
 /// <summary>
 /// BitConverter produces uppercase byte pairs joined by dashes, so bytes 0x89,0xA4 become "89-A4"
 /// and then "89A4". The comparison is case-sensitive, so the expected value must be 64 uppercase
 /// hex characters.
 /// </summary>
 private static void Verify(string path,string expected){if(string.IsNullOrEmpty(path)||expected==null||expected.Length!=64)throw new InvalidDataException("The runtime has no verifiable file.");using(var f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))using(var sha=System.Security.Cryptography.SHA256.Create()){if(BitConverter.ToString(sha.ComputeHash(f)).Replace("-","")!=expected)throw new InvalidDataException("Custom runtime digest mismatch.");}}
}
/// <summary>
/// Subclasses only name their command id; all routing goes through Current.
/// </summary>
public abstract class ZentanorCustomRuntimeCommand : IExternalCommand {
 protected abstract string CommandId { get; }
 /// <summary>
 /// Every exception becomes Result.Failed with a message, and reflection wrappers are unwrapped to
 /// their inner exception.
 /// </summary>
 public Result Execute(ExternalCommandData data,ref string message,ElementSet elements){try{var m=ZentanorCustomToolModule.Current;if(m==null)throw new InvalidOperationException("The custom module is not active.");return m.Execute(CommandId,data,ref message,elements);}catch(TargetInvocationException x){message=(x.InnerException??x).Message;return Result.Failed;}catch(Exception x){message=x.Message;return Result.Failed;}}
}
/// <summary>
/// Build constants that fix which runtime file is loaded, how it is verified and which hooks are
/// called.
/// </summary>
internal static class ZentanorCustomBuildInfo {
 internal const string ModuleId="annotation-align";
 internal const string Release="0.1.3";
 internal const string RuntimeFamily="netfx";
 internal const string SurfaceSchemaSha256="BD011B9D82E887C397275F19152CD648799921648B15C5F278624990D66C4E68";
 internal const string RuntimeFile="runtime/Zalnetra.JalveLio.AnnotationAlign.R2020.V0_1_3.dll";
 internal const string RuntimeSha256="89A4ACF54A7F964ADD14191F6B8606B989150CE4000C7B6B21B998CA8E8ED1BB";
 internal const string EntryType="Zalnetra.JalveLio.AnnotationAlign.AnnotationAlignCommand";
 internal const string EntryMethod="";
 internal const string Kind="native";
 internal const string QuiescenceType="Zalnetra.JalveLio.AnnotationAlign.AnnotationAlignCommand";
 internal const string QuiescenceMethod="IsQuiescent";
 internal const string StopMethod="StopInApiContext";
 internal const int RevitYear=2020;
 /// <summary>
 /// EntryType names the shim class ZentanorToolCommand0, which routes CommandId "annotation-align"
 /// back through Current.
 /// </summary>
 internal static ZentanorCommandBinding[] Commands(){return new[]{new ZentanorCommandBinding{CommandId=ModuleId,EntryType="Zalnetra.QuasaLin.CustomToolModule.ZentanorToolCommand0"}};}
 /// <summary>
 /// Maps the only known command id to 0; any other id throws.
 /// </summary>
 internal static int Direction(string id){switch(id){case "annotation-align":return 0;default:throw new InvalidOperationException("Unknown custom command.");}}
}
}
namespace Zalnetra.QuasaLin.CustomToolModule { [Transaction(TransactionMode.Manual)] public sealed class ZentanorToolCommand0 : ZentanorCustomRuntimeCommand { protected override string CommandId { get { return "annotation-align"; } } } }
