/*
 * Runs a Revit tool that lives in a separate runtime assembly. The host calls Start, which records
 * the host and publishes this instance as Current. Revit then runs ZentanorToolCommand0, whose
 * base class hands the call to Current.Execute. Execute loads the runtime from a path inside this
 * assembly's folder, but only if its SHA-256 digest matches the build constant, and then calls a
 * public static Execute method by reflection. GetActivity and PrepareStop decide whether the
 * module can stop now, Stop clears the host and Current, and state import accepts only an empty
 * payload.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.Modules;
namespace Zalnetra.QuasaLin.CustomToolModule
{
 public sealed class ZentanorCustomToolModule : IZentanorModuleV1, IZentanorRibbonControlBindingV1
 {
  /// <summary>
  /// runtime and entry are assigned together at the end of LoadRuntime, so either both are set or
  /// neither is. usedLegacyModeless becomes true on the first Execute and makes GetActivity report
  /// pending work from then on.
  /// </summary>
  IZentanorModuleHostV1 host; Assembly runtime; Type entry; bool ownsStartup; bool usedLegacyModeless; byte[] pendingState;
  /// <summary>
  /// These values repeat the constants in ZentanorCustomBuildInfo and must be kept in step with
  /// them.
  /// </summary>
  internal static ZentanorCustomToolModule Current; public ZentanorModuleDescriptor Descriptor{get{return new ZentanorModuleDescriptor(){ModuleId="cpt-plane-alignment-check",Release="0.1.2",AssemblyIdentity=GetType().Assembly.FullName,RuntimeFamily="net8",SurfaceSchemaSha256="BBBAA62B3E7FC17E8535F3C575074BD51DA46EDAED17E99B26E3E96382139FA7",ContractVersion=1,MinimumRevitYear=2026,MaximumRevitYear=2026};}}
  public ZentanorCommandBinding[] Commands{get{return ZentanorCustomBuildInfo.Commands();}}
  /// <summary>
  /// A second Start is ignored, even when it passes a different host. Execute throws until Start
  /// has set host.
  /// </summary>
  public void Start(IZentanorModuleHostV1 value){ if(value==null)throw new ArgumentNullException("value"); if(host!=null)return; host=value; Current=this;}
  /// <summary>
  /// The checks run in order: no runtime loaded means idle, a legacy modeless run means pending
  /// until restart, and otherwise the optional quiescence hook decides. With QuiescenceMethod
  /// empty, that hook block is skipped.
  /// </summary>
  public ZentanorModuleActivity GetActivity(){
   if(runtime==null)return ZentanorModuleActivity.Idle;
   if(usedLegacyModeless)return new ZentanorModuleActivity(false,true,"This preserved legacy runtime has no verified cleanup hook; its update activates after Revit restarts.");
   if(!string.IsNullOrEmpty(ZentanorCustomBuildInfo.QuiescenceMethod)){
    // The hook must be a public static parameterless method returning bool, and false means work
    // is still running. Any failure, including a missing type, is returned as not idle with the
    // exception message.
    try{MethodInfo q=runtime.GetType(ZentanorCustomBuildInfo.QuiescenceType,true,false).GetMethod(ZentanorCustomBuildInfo.QuiescenceMethod,BindingFlags.Public|BindingFlags.Static,null,Type.EmptyTypes,null); if(q==null||q.ReturnType!=typeof(bool))throw new System.MissingMethodException("A bool quiescence hook is required."); if(!(bool)q.Invoke(null,null))return new ZentanorModuleActivity(false,true,"Finish or close the tool and wait for its pending Revit work to complete.");}catch(Exception e){return new ZentanorModuleActivity(false,true,"Tool cleanup could not be verified: "+e.Message);}
   }
   return ZentanorModuleActivity.Idle;
  }
  /// <summary>
  /// Activation-failure cleanup and Revit shutdown stop without checking activity. Any other reason
  /// returns Busy if the tool is busy or has pending work.
  /// </summary>
  public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context){ if(context==null)throw new ArgumentNullException("context"); if(context.Reason==ZentanorModuleStopReason.ActivationFailureCleanup||context.Reason==ZentanorModuleStopReason.RevitShutdown)return ZentanorModuleStopDecision.Ready(); var a=GetActivity(); if(!a.IsBusy&&!a.HasPendingWork)return ZentanorModuleStopDecision.Ready(); return ZentanorModuleStopDecision.Busy(a.Detail);}
  public ZentanorModuleStateEnvelope ExportState(){byte[] p=new byte[0];return new ZentanorModuleStateEnvelope(){ModuleId="cpt-plane-alignment-check",SchemaVersion=1,Scope="process-session",ScopeKey="",Payload=p};}
  /// <summary>
  /// Each envelope field must match exactly, and the payload is capped at 16777216 bytes (16 × 1024
  /// × 1024). Because any non-empty payload is then rejected, pendingState always ends up null.
  /// </summary>
  public void ImportState(ZentanorModuleStateEnvelope state){ if(state==null||state.ModuleId!="cpt-plane-alignment-check"||state.SchemaVersion!=1||state.Scope!="process-session"||state.ScopeKey!=""||state.Payload==null||state.Payload.Length>16777216)throw new InvalidDataException("The custom tool state envelope is invalid."); if(state.Payload.Length!=0)throw new InvalidDataException("This tool has no transient state schema."); pendingState=state.Payload.Length==0?null:(byte[])state.Payload.Clone();}
  /// <summary>
  /// If the stop hook returns false, this throws before host and Current are cleared, so the module
  /// stays registered. StopMethod is empty, so no hook is called.
  /// </summary>
  public void Stop(ZentanorModuleStopContext context){if(host==null)return; if(runtime!=null&&!string.IsNullOrEmpty(ZentanorCustomBuildInfo.StopMethod)){ object r=Call(ZentanorCustomBuildInfo.StopMethod,Type.EmptyTypes,new object[0]); if(r is bool&&!(bool)r)throw new InvalidOperationException("Custom tool cleanup is incomplete.");} ownsStartup=false;host=null;if(Current==this)Current=null;}
  public void BindRibbonControl(string commandId,object control){}
  /// <summary>
  /// LoadRuntime runs before the flag is set, so a failed load leaves the module idle. The id
  /// "cpt-plane-alignment-check" maps to 0, which selects the one-argument Execute(UIApplication)
  /// overload. Exceptions thrown by the runtime reach the caller wrapped in
  /// TargetInvocationException.
  /// </summary>
  internal Result Execute(string commandId,ExternalCommandData data,ref string message,ElementSet elements){ if(host==null||data==null||data.Application==null)throw new InvalidOperationException("The active custom tool host is unavailable."); LoadRuntime(); usedLegacyModeless=true; int d=ZentanorCustomBuildInfo.Direction(commandId); if(d==0)Call("Execute",new Type[]{typeof(UIApplication)},new object[]{data.Application}); else Call("Execute",new Type[]{typeof(UIApplication),typeof(int)},new object[]{data.Application,d}); return Result.Succeeded;}
  /// <summary>
  /// The relative path must not be rooted, contain "..", or contain ":". The resolved path must
  /// also start with the package directory plus a separator, so a sibling folder such as "pkg2"
  /// beside "pkg" fails. The digest is checked three times: on the file, on any already-loaded
  /// assembly with the same full name, and on the assembly as loaded. GetType throws,
  /// case-sensitively, if the entry type is absent.
  /// </summary>
  void LoadRuntime(){if(runtime!=null)return; string pd=Path.GetDirectoryName(GetType().Assembly.Location); string rel=ZentanorCustomBuildInfo.RuntimeFile; if(Path.IsPathRooted(rel)||rel.Contains("..")||rel.IndexOf(':')>=0)throw new InvalidDataException("Invalid custom runtime path."); string rf=Path.GetFullPath(Path.Combine(pd,rel.Replace('/',Path.DirectorySeparatorChar))); if(!rf.StartsWith(Path.GetFullPath(pd)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Runtime escapes its signed package."); Verify(rf,ZentanorCustomBuildInfo.RuntimeSha256); string name=AssemblyName.GetAssemblyName(rf).FullName; foreach(Assembly a in AppDomain.CurrentDomain.GetAssemblies()){ if(a.FullName==name){Verify(a.Location,ZentanorCustomBuildInfo.RuntimeSha256);}} Assembly r=Assembly.LoadFrom(rf); Verify(r.Location,ZentanorCustomBuildInfo.RuntimeSha256); Type e=r.GetType(ZentanorCustomBuildInfo.EntryType,true,false); runtime=r;entry=e;}
  /// <summary>
  /// Looks up a public static method by exact parameter types and invokes it with no instance.
  /// </summary>
  object Call(string name,Type[] signature,object[] args){Type t=entry;MethodInfo m=t.GetMethod(name,BindingFlags.Public|BindingFlags.Static,null,signature,null);if(m==null)throw new MissingMethodException(t.FullName,name);return m.Invoke(null,args);}
  /// <summary>
  /// Returns null when the service is missing or of another type, whereas IdentityService throws in
  /// that case.
  /// </summary>
  UIControlledApplication StartupApplication(){ return host.GetService("revit.ui-controlled-application",1) as UIControlledApplication;}
  IZentanorSessionObjectIdentityV1 IdentityService(){IZentanorSessionObjectIdentityV1 service=host.GetService("zentanor.session-object-identity.v1",1) as IZentanorSessionObjectIdentityV1; if(service==null)throw new InvalidOperationException("Session object identity service is unavailable."); return service;}
  /// <summary>
  /// BitConverter gives uppercase hex with dashes, and after the dashes are removed a 32-byte hash
  /// is 64 characters. The comparison is ordinal, so the expected value must be uppercase.
  /// </summary>
  static void Verify(string path,string expected){ if(string.IsNullOrEmpty(path) || expected==null || expected.Length!=64)throw new InvalidDataException("The runtime has no verifiable file."); using(FileStream stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){ using(SHA256 sha=SHA256.Create()){ string actual=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");if(actual!=expected)throw new InvalidDataException("Custom runtime digest mismatch.");}}}
 }
 public abstract class ZentanorCustomRuntimeCommand : IExternalCommand
 {
  protected abstract string CommandId{get;}
  /// <summary>
  /// For reflection failures, the inner exception's message is reported, so Revit shows the
  /// runtime's own error instead of the wrapper's.
  /// </summary>
  public Result Execute(ExternalCommandData data,ref string message,ElementSet elements){ try{ZentanorCustomToolModule module=ZentanorCustomToolModule.Current;if(module==null)throw new InvalidOperationException("The custom module is not active.");return module.Execute(CommandId,data,ref message,elements);}catch(TargetInvocationException e){message=(e.InnerException??e).Message;return Result.Failed;}catch(Exception e){message=e.Message;return Result.Failed;}}
 }
 static class ZentanorCustomBuildInfo
 {
  internal const string ModuleId="cpt-plane-alignment-check";
  internal const string Release="0.1.2";
  internal const string RuntimeFamily="net8";
  internal const string SurfaceSchemaSha256="BBBAA62B3E7FC17E8535F3C575074BD51DA46EDAED17E99B26E3E96382139FA7";
  internal const string RuntimeFile="runtime/PlaneAlignmentCheck_0_01_2.dll";
  internal const string RuntimeSha256="97AA6F17C791E13F7977D0542C190C28D8D536E009AAF4270620103604D45330";
  internal const string EntryType="Zalnetra.PlaneAlignmentCheck.PlaneAlignmentEntry";
  internal const string EntryMethod="Execute";
  internal const string Kind="legacy-modeless";
  /// <summary>
  /// Empty hook names turn off the quiescence check in GetActivity and the stop call in Stop.
  /// </summary>
  internal const string QuiescenceType="";
  internal const string QuiescenceMethod="";
  internal const string StopMethod="";
  internal const int RevitYear=2026;
  /// <summary>
  /// Each binding names the IExternalCommand class that carries the command id, here
  /// ZentanorToolCommand0.
  /// </summary>
  internal static ZentanorCommandBinding[] Commands(){return new ZentanorCommandBinding[]{new ZentanorCommandBinding(){CommandId="cpt-plane-alignment-check",EntryType="Zalnetra.QuasaLin.CustomToolModule.ZentanorToolCommand0"}};}
  /// <summary>
  /// Any id other than the known one throws; a nonzero result would select the
  /// Execute(UIApplication, int) overload.
  /// </summary>
  internal static int Direction(string id){switch(id){
   case "cpt-plane-alignment-check": return 0;
   default: throw new InvalidOperationException("Unknown custom command.");}}
 }
 /// <summary>
 /// Manual mode means Revit opens no transaction for the command, so the runtime must manage its
 /// own.
 /// </summary>
 [TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
 public sealed class ZentanorToolCommand0 : ZentanorCustomRuntimeCommand
 { protected override string CommandId{get{return "cpt-plane-alignment-check";}} }
}
