/*
 * Runs a Revit external command by loading a separate runtime assembly from a fixed path under
 * this module's folder, checking its SHA-256 digest against a constant, and calling a static entry
 * method by reflection. Start stores the host and publishes the instance through the static
 * Current field. The command class reads Current and forwards to Execute, which loads the runtime
 * on first use and chooses an overload by command id. Stop clears the host and Current, so
 * commands fail until Start runs again. Errors from the runtime come back to Revit as
 * Result.Failed with the inner message.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Zalnetra.QuasaLin.Modules;
namespace Zalnetra.QuasaLin.CustomToolModule {
 internal static class ZentanorCustomBuildInfo {
  /// <summary>
  /// Descriptor and LoadRuntime repeat these values as literals, so any edit here must be mirrored
  /// there.
  /// </summary>
  internal const string ModuleId="cpt-easy-place-views",Release="0.1.4",RuntimeFamily="net8",SurfaceSchemaSha256="75702C23EA2C5EE16FCBAAD86C49234DD66F6C19F2737230A92269E1FC173763",RuntimeFile="runtime/SheetStage_0_01_4.dll",RuntimeSha256="4A3A387FF7A7765CB660B0FFFACF76475083D88ADF43250DD6D4DFC956033E60",EntryType="Zalnetra.SheetStage.SheetStageEntry",EntryMethod="Execute",Kind="static",QuiescenceType="",QuiescenceMethod="",StopMethod="";
  internal const int RevitYear=2026;
  internal static ZentanorCommandBinding[]Commands(){return new ZentanorCommandBinding[]{new ZentanorCommandBinding{CommandId=ModuleId,EntryType="Zalnetra.QuasaLin.CustomToolModule.ZentanorToolCommand0"}};}
  /// <summary>
  /// The one known id maps to 0, which makes Execute call the single-argument
  /// Execute(UIApplication) overload; any other id throws before the runtime is invoked.
  /// </summary>
  internal static int Direction(string id){if(id==ModuleId){return 0;}throw new InvalidOperationException("Unknown custom command.");}
 }
 public sealed class ZentanorCustomToolModule:IZentanorModuleV1,IZentanorRibbonControlBindingV1 {
  public ZentanorModuleDescriptor Descriptor{get{return new ZentanorModuleDescriptor{ModuleId="cpt-easy-place-views",Release="0.1.4",AssemblyIdentity=GetType().Assembly.FullName,RuntimeFamily="net8",SurfaceSchemaSha256="75702C23EA2C5EE16FCBAAD86C49234DD66F6C19F2737230A92269E1FC173763",ContractVersion=1,MinimumRevitYear=2026,MaximumRevitYear=2026};}}
  public ZentanorCommandBinding[]Commands{get{return ZentanorCustomBuildInfo.Commands();}}
  /// <summary>
  /// Start sets Current, and Stop clears it only while it still points to this instance, so an
  /// older instance's Stop cannot unset a newer one.
  /// </summary>
  private IZentanorModuleHostV1 host;private Assembly runtime;private Type entry;internal static ZentanorCustomToolModule Current;
  private bool ownsStartup,usedLegacyModeless;private byte[]pendingState;
  /// <summary>
  /// A second Start while a host is held is ignored and keeps the first host.
  /// </summary>
  public void Start(IZentanorModuleHostV1 value){if(value==null){throw new ArgumentNullException("value");}if(host!=null){return;}host=value;Current=this;}
  /// <summary>
  /// Before the runtime is loaded the module reports idle; a loaded runtime flagged as legacy
  /// modeless reports pending work, which PrepareStop turns into Busy.
  /// </summary>
  public ZentanorModuleActivity GetActivity(){if(runtime==null){return ZentanorModuleActivity.Idle;}if(usedLegacyModeless){return new ZentanorModuleActivity(false,true,"This preserved legacy runtime has no verified cleanup hook; its update activates after Revit restarts.");}if(!string.IsNullOrEmpty(""))try{MethodInfo m=runtime.GetType("",true,false).GetMethod("",BindingFlags.Public|BindingFlags.Static,null,Type.EmptyTypes,null);if(m==null||m.ReturnType!=typeof(bool)){throw new MissingMethodException("A bool quiescence hook is required.");}if(!(bool)m.Invoke(null,null)){return new ZentanorModuleActivity(false,true,"Finish or close the tool and wait for its pending Revit work to complete.");}}catch(Exception e){return new ZentanorModuleActivity(false,true,"Tool cleanup could not be verified: "+e.Message);}return ZentanorModuleActivity.Idle;}
  /// <summary>
  /// Shutdown and rollback are ready at once without checking activity; otherwise either busy or
  /// pending work yields Busy with the activity's detail text.
  /// </summary>
  public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context){if(context==null){throw new ArgumentNullException("context");}if(context.Reason==ZentanorModuleStopReason.RevitShutdown||context.Reason==ZentanorModuleStopReason.Rollback){return ZentanorModuleStopDecision.Ready();}ZentanorModuleActivity activity=GetActivity();if(!activity.IsBusy&&!activity.HasPendingWork){return ZentanorModuleStopDecision.Ready();}return ZentanorModuleStopDecision.Busy(activity.Detail);}
  public ZentanorModuleStateEnvelope ExportState(){byte[]p=new byte[0];return new ZentanorModuleStateEnvelope{ModuleId="cpt-easy-place-views",SchemaVersion=1,Scope="process-session",ScopeKey="",Payload=p};}
  /// <summary>
  /// 16777216 is 16 × 1024 × 1024, a 16 MiB cap, but any non-empty payload is rejected next, so
  /// only an empty payload passes and pendingState ends null.
  /// </summary>
  public void ImportState(ZentanorModuleStateEnvelope state){if(state==null||state.ModuleId!="cpt-easy-place-views"||state.SchemaVersion!=1||state.Scope!="process-session"||state.ScopeKey!=""||state.Payload==null||state.Payload.Length>16777216){throw new InvalidDataException("The custom tool state envelope is invalid.");}if(state.Payload.Length!=0){throw new InvalidDataException("This tool has no transient state schema.");}pendingState=state.Payload.Length==0?null:(byte[])state.Payload.Clone();}
  /// <summary>
  /// The runtime and entry fields are kept, so a later Start and Execute reuse the already loaded
  /// assembly.
  /// </summary>
  public void Stop(ZentanorModuleStopContext context){if(host==null){return;}if(runtime!=null&&!string.IsNullOrEmpty("")){object r=Call("",Type.EmptyTypes,new object[0]);if(r is bool&&!(bool)r){throw new InvalidOperationException("Custom tool cleanup is incomplete.");}}ownsStartup=false;host=null;if(Current==this){Current=null;}}
  public void BindRibbonControl(string commandId,object control){}
  internal Result Execute(string commandId,ExternalCommandData data,ref string message,ElementSet elements){
    if(host==null||data==null||data.Application==null){throw new InvalidOperationException("The active custom tool host is unavailable.");}LoadRuntime();int direction=ZentanorCustomBuildInfo.Direction(commandId);
    // Execute's return value is ignored; exceptions from the entry reach the command wrapped in
    // TargetInvocationException.
    if(direction==0){Call("Execute",new Type[]{typeof(UIApplication)},new object[]{data.Application});}
    else{Call("Execute",new Type[]{typeof(UIApplication),typeof(int)},new object[]{data.Application,direction});}return Result.Succeeded;
  }
  /// <summary>
  /// The relative path is refused if rooted, containing "..", or containing a colon; the combined
  /// full path must also start with the module folder plus a separator, compared
  /// case-insensitively. For a folder C:\Addin this gives C:\Addin\runtime\SheetStage_0_01_4.dll.
  /// Any already loaded assembly with the same full name also has its file checked, and so does the
  /// location LoadFrom returns. The fields are set only after every check, so a failure leaves
  /// runtime null and the next call retries.
  /// </summary>
  private void LoadRuntime(){if(runtime!=null){return;}string root=Path.GetDirectoryName(GetType().Assembly.Location),rel="runtime/SheetStage_0_01_4.dll";if(Path.IsPathRooted(rel)||rel.Contains("..")||rel.IndexOf(':')>=0){throw new InvalidDataException("Invalid custom runtime path.");}string p=Path.GetFullPath(Path.Combine(root,rel.Replace('/',Path.DirectorySeparatorChar)));if(!p.StartsWith(Path.GetFullPath(root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)){throw new InvalidDataException("Runtime escapes its signed package.");}Verify(p,"4A3A387FF7A7765CB660B0FFFACF76475083D88ADF43250DD6D4DFC956033E60");string identity=AssemblyName.GetAssemblyName(p).FullName;foreach(Assembly a in AppDomain.CurrentDomain.GetAssemblies()){if(a.FullName==identity){Verify(a.Location,"4A3A387FF7A7765CB660B0FFFACF76475083D88ADF43250DD6D4DFC956033E60");}}Assembly lr=Assembly.LoadFrom(p);Verify(lr.Location,"4A3A387FF7A7765CB660B0FFFACF76475083D88ADF43250DD6D4DFC956033E60");Type te=lr.GetType("Zalnetra.SheetStage.SheetStageEntry",true,false);runtime=lr;entry=te;}
  /// <summary>
  /// Only a public static method with exactly this parameter list matches.
  /// </summary>
  private object Call(string name,Type[]signature,object[]args){Type e=entry;MethodInfo m=e.GetMethod(name,BindingFlags.Public|BindingFlags.Static,null,signature,null);if(m==null){throw new MissingMethodException(e.FullName,name);}return m.Invoke(null,args);}
  /// <summary>
  /// Both services are requested by name at version 1; the first yields null if the service is not
  /// a UIControlledApplication, while the second throws.
  /// </summary>
  private UIControlledApplication StartupApplication(){return host.GetService("revit.ui-controlled-application",1)as UIControlledApplication;}private IZentanorSessionObjectIdentityV1 IdentityService(){IZentanorSessionObjectIdentityV1 service=host.GetService("zentanor.session-object-identity.v1",1)as IZentanorSessionObjectIdentityV1;if(service==null){throw new InvalidOperationException("Session object identity service is unavailable.");}return service;}
  private static void Verify(string path,string expected){
    // 64 is the length of a SHA-256 digest in hex: 32 bytes at two characters each.
    if(String.IsNullOrEmpty(path)||expected==null||expected.Length!=64){throw new InvalidDataException("The runtime has no verifiable file.");}
    // BitConverter writes uppercase pairs such as "4A-3A"; removing the dashes gives 64 uppercase
    // characters, and the ordinal comparison means the expected value must be uppercase too.
    using(FileStream s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))using(SHA256 h=SHA256.Create()){if(BitConverter.ToString(h.ComputeHash(s)).Replace("-","")!=expected){throw new InvalidDataException("Custom runtime digest mismatch.");}}
  }
 }
 public abstract class ZentanorCustomRuntimeCommand:IExternalCommand {
  protected abstract string CommandId{get;}
  /// <summary>
  /// The inner exception's message is used when present, so the user sees the runtime's own error
  /// instead of the reflection wrapper text.
  /// </summary>
  public Result Execute(ExternalCommandData data,ref string message,ElementSet elements){try{ZentanorCustomToolModule m=ZentanorCustomToolModule.Current;if(m==null){throw new InvalidOperationException("The custom module is not active.");}return m.Execute(CommandId,data,ref message,elements);}catch(TargetInvocationException exception){message=(exception.InnerException??exception).Message;return Result.Failed;}catch(Exception exception){message=exception.Message;return Result.Failed;}}
 }
 /// <summary>
 /// In manual mode Revit opens no transaction for the command, so the runtime must manage its own.
 /// The id matches ModuleId, which Direction maps to 0.
 /// </summary>
 [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]public sealed class ZentanorToolCommand0:ZentanorCustomRuntimeCommand{protected override string CommandId{get{return "cpt-easy-place-views";}}}
}
