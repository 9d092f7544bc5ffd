/*
 * Runs one packaged Revit tool under a module host. Start records the host and publishes the
 * instance through the static Current field. Each Revit command class derives from
 * ZentanorCustomRuntimeCommand, which reaches Current and forwards to Execute. Execute loads the
 * tool's runtime assembly on first use, after checking its SHA-256 against a built-in value, then
 * creates the entry type as an IExternalCommand. GetActivity and PrepareStop ask the runtime's
 * static bool hook whether it is safe to stop, and Stop calls the runtime's stop hook and clears
 * the host. Start must come before Execute, which throws while no host is set.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Zalnetra.QuasaLin.Modules;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace Zalnetra.QuasaLin.CustomToolModule {
    /// <summary>
    /// Once loaded, runtime and entry stay set for the life of the instance, because Stop clears
    /// only host and Current.
    /// </summary>
    public sealed class ZentanorCustomToolModule : IZentanorModuleV1, IZentanorRibbonControlBindingV1 {
        private IZentanorModuleHostV1 host;
        private Assembly runtime;
        private Type entry;
        private bool ownsStartup;
        private bool usedLegacyModeless;
        private byte[] pendingState;
        /// <summary>
        /// Command classes reach the module only through this field, so commands fail with "not
        /// active" until Start runs and after Stop clears it.
        /// </summary>
        internal static ZentanorCustomToolModule Current;
        /// <summary>
        /// A new descriptor is built on every read, and it limits the module to Revit 2026 only.
        /// </summary>
        public ZentanorModuleDescriptor Descriptor { get { return new ZentanorModuleDescriptor {
            ModuleId=ZentanorCustomBuildInfo.ModuleId,Release=ZentanorCustomBuildInfo.Release,AssemblyIdentity=GetType().Assembly.FullName,
            RuntimeFamily=ZentanorCustomBuildInfo.RuntimeFamily,SurfaceSchemaSha256=ZentanorCustomBuildInfo.SurfaceSchemaSha256,
            ContractVersion=1,MinimumRevitYear=2026,MaximumRevitYear=2026}; } }
        public ZentanorCommandBinding[] Commands { get { return ZentanorCustomBuildInfo.Commands(); } }

        /// <summary>
        /// A second call while a host is set is ignored, even if it passes a different host.
        /// </summary>
        public void Start(IZentanorModuleHostV1 value){
            if(value==null)throw new ArgumentNullException("value");
            if(host!=null)return;host=value;Current=this;
        }
        /// <summary>
        /// Reports Idle until the runtime is loaded. The hook must be a public static parameterless
        /// method returning bool. A false result, a missing hook or any exception is reported as
        /// pending work with a message rather than thrown.
        /// </summary>
        public ZentanorModuleActivity GetActivity(){
            if(runtime==null)return ZentanorModuleActivity.Idle;
            if(usedLegacyModeless)return new ZentanorModuleActivity(false,true,"This preserved legacy runtime has no verified cleanup hook; its update activates after Revit restarts.");
            if(!string.IsNullOrEmpty(ZentanorCustomBuildInfo.QuiescenceMethod)){
                try{var m=runtime.GetType(ZentanorCustomBuildInfo.QuiescenceType,true,false).GetMethod(ZentanorCustomBuildInfo.QuiescenceMethod,BindingFlags.Public|BindingFlags.Static,null,Type.EmptyTypes,null);if(m==null||m.ReturnType!=typeof(bool))throw new MissingMethodException("A bool quiescence hook is required.");if(!(bool)m.Invoke(null,null))return new ZentanorModuleActivity(false,true,"Finish or close the tool and wait for its pending Revit work to complete.");}catch(Exception ex){return new ZentanorModuleActivity(false,true,"Tool cleanup could not be verified: "+ex.Message);}
            }
            return ZentanorModuleActivity.Idle;
        }
        /// <summary>
        /// For other stop reasons the decision follows GetActivity.
        /// </summary>
        public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context){
            if(context==null)throw new ArgumentNullException("context");
            // Revit shutdown and activation-failure cleanup go ahead without asking the tool whether it is busy.
            if(context.Reason==ZentanorModuleStopReason.RevitShutdown||context.Reason==ZentanorModuleStopReason.ActivationFailureCleanup)return ZentanorModuleStopDecision.Ready();
            var a=GetActivity();return (a.IsBusy||a.HasPendingWork)?ZentanorModuleStopDecision.Busy(a.Detail):ZentanorModuleStopDecision.Ready();
        }
        /// <summary>
        /// Produces exactly the envelope that ImportState accepts: schema 1, scope
        /// "process-session", an empty key and a zero-length payload.
        /// </summary>
        public ZentanorModuleStateEnvelope ExportState(){
            var empty=new byte[0];return new ZentanorModuleStateEnvelope{ModuleId=ZentanorCustomBuildInfo.ModuleId,SchemaVersion=1,Scope="process-session",ScopeKey="",Payload=empty};
        }
        /// <summary>
        /// Checks run in order: envelope identity, then a null payload or one over 16777216 bytes
        /// (16 × 1024 × 1024), then any non-empty payload.
        /// </summary>
        public void ImportState(ZentanorModuleStateEnvelope state){
            if(state==null||state.ModuleId!=ZentanorCustomBuildInfo.ModuleId||state.SchemaVersion!=1||state.Scope!="process-session"||state.ScopeKey!="")throw new InvalidDataException("The custom tool state envelope is invalid.");
            if(state.Payload==null||state.Payload.Length>16777216)throw new InvalidDataException("The custom tool state envelope is invalid.");
            if(state.Payload.Length!=0)throw new InvalidDataException("This tool has no transient state schema.");
            // Any payload reaching this line has passed the zero-length check, so pendingState
            // ends up null.
            pendingState=state.Payload.Length==0?null:(byte[])state.Payload.Clone();
        }
        /// <summary>
        /// Does nothing if the module was never started or is already stopped. The stop hook runs
        /// only if the runtime was loaded. If the hook returns false, this throws before host and
        /// Current are cleared, so Stop can be called again. A null or non-bool return counts as
        /// success.
        /// </summary>
        public void Stop(ZentanorModuleStopContext context){
            if(host==null)return;
            if(runtime!=null && !string.IsNullOrEmpty(ZentanorCustomBuildInfo.StopMethod)){object r=Call(ZentanorCustomBuildInfo.StopMethod,Type.EmptyTypes,new object[0]);if(r is bool && !(bool)r)throw new InvalidOperationException("Custom tool cleanup is incomplete.");}
            ownsStartup=false;host=null;if(Current==this)Current=null;
        }
        public void BindRibbonControl(string commandId,object control){
        }
        /// <summary>
        /// A fresh command instance is created for each invocation. Exceptions from loading or
        /// running propagate to ZentanorCustomRuntimeCommand, which turns them into Result.Failed.
        /// </summary>
        internal Result Execute(string commandId,ExternalCommandData data,ref string message,ElementSet elements){
            if(host==null||data==null||data.Application==null)throw new InvalidOperationException("The active custom tool host is unavailable.");
            LoadRuntime();
            var command=Activator.CreateInstance(entry) as IExternalCommand;
            if(command==null)throw new InvalidDataException("Invalid custom native command.");
            Result result=command.Execute(data,ref message,elements);
            return result;
        }
        /// <summary>
        /// The relative path is resolved against this module's assembly folder. It must not be
        /// rooted, contain "..", or contain ':'. After normalisation it must still start with the
        /// folder plus a separator. For example, with folder C:\M the path C:\M\runtime\... passes,
        /// while C:\M2\... fails. The file is hashed before loading.
        /// </summary>
        private void LoadRuntime(){
            if(runtime!=null)return;
            string dir=Path.GetDirectoryName(GetType().Assembly.Location);
            string runtimePath="runtime/Zalnetra.ProductionBatches_0_1_4.dll";
            if(Path.IsPathRooted(runtimePath)||runtimePath.Contains("..")||runtimePath.IndexOf(':')>=0)throw new InvalidDataException("Invalid custom runtime path.");
            string path=Path.GetFullPath(Path.Combine(dir,runtimePath.Replace('/',Path.DirectorySeparatorChar)));
            string root=Path.GetFullPath(dir);
            if(!path.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Runtime escapes its signed package.");
            Verify(path,ZentanorCustomBuildInfo.RuntimeSha256);
            // An assembly already loaded under the same full name is hashed at its own location,
            // because LoadFrom can return that assembly instead of reading the file.
            foreach(var loaded in AppDomain.CurrentDomain.GetAssemblies())
                if(loaded.FullName==AssemblyName.GetAssemblyName(path).FullName)Verify(loaded.Location,ZentanorCustomBuildInfo.RuntimeSha256);
            // The hash is checked again on the location of the assembly actually returned. Then
            // the entry type is resolved, and throws if it is missing.
            var loadedAssembly=Assembly.LoadFrom(path);Verify(loadedAssembly.Location,ZentanorCustomBuildInfo.RuntimeSha256);var loadedType=loadedAssembly.GetType(ZentanorCustomBuildInfo.EntryType,true,false);
            runtime=loadedAssembly;entry=loadedType;
        }
        /// <summary>
        /// Looks up a public static method on the entry type with this exact parameter list.
        /// Exceptions thrown inside it arrive wrapped in TargetInvocationException.
        /// </summary>
        private object Call(string name,Type[] signature,object[] args){
            Type t=entry;var m=t.GetMethod(name,BindingFlags.Public|BindingFlags.Static,null,signature,null);if(m==null)throw new MissingMethodException(t.FullName,name);return m.Invoke(null,args);
        }
        /// <summary>
        /// Returns null when the host service is absent or is not a UIControlledApplication.
        /// </summary>
        private UIControlledApplication StartupApplication(){return host.GetService("revit.ui-controlled-application",1) as UIControlledApplication;}
        private IZentanorSessionObjectIdentityV1 IdentityService(){var s=host.GetService("zentanor.session-object-identity.v1",1) as IZentanorSessionObjectIdentityV1;if(s==null)throw new InvalidOperationException("Session object identity service is unavailable.");return s;}
        /// <summary>
        /// BitConverter gives uppercase hex with dashes. For example, bytes 0xAB 0x01 become
        /// "AB-01", then "AB01". The comparison is ordinal, so the expected value must be 64
        /// uppercase hex characters.
        /// </summary>
        private static void Verify(string path,string expected){
            if(string.IsNullOrEmpty(path)||expected==null||expected.Length!=64)throw new InvalidDataException("The runtime has no verifiable file.");
            using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))using(var sha=SHA256.Create()){
                var actual=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");
                if(actual!=expected)throw new InvalidDataException("Custom runtime digest mismatch.");
            }
        }
    }
    /// <summary>
    /// Revit instantiates the subclasses. This base class routes by CommandId and never lets an
    /// exception escape to Revit: errors become Result.Failed, and for TargetInvocationException
    /// the message comes from the inner exception.
    /// </summary>
    public abstract class ZentanorCustomRuntimeCommand : IExternalCommand {
        protected abstract string CommandId { get; }
        public Result Execute(ExternalCommandData data,ref string message,ElementSet elements){
            try{var module=ZentanorCustomToolModule.Current;if(module==null)throw new InvalidOperationException("The custom module is not active.");return module.Execute(CommandId,data,ref message,elements);}
            catch(TargetInvocationException ex){message=(ex.InnerException??ex).Message;return Result.Failed;}
            catch(Exception ex){message=ex.Message;return Result.Failed;}
        }
    }
    /// <summary>
    /// Fixed values for this one tool. The runtime path in LoadRuntime and the hook names used by
    /// GetActivity and Stop come from here.
    /// </summary>
    internal static class ZentanorCustomBuildInfo {
        internal const string ModuleId="cpt-production-batches",Release="0.1.4",RuntimeFamily="net8",SurfaceSchemaSha256="C52EC934159B955FBFEE1AB427774373A76A8A32FA74D0F17ED87B2C0FCBD981",RuntimeFile="runtime/Zalnetra.ProductionBatches_0_1_4.dll",RuntimeSha256="84593E23EBD4648CA15C28853E7EE14AB5A73967688604A091A0F3812F11F50F",EntryType="Zalnetra.JalveLio.ProductionBatches.ProductionBatchesCommand",EntryMethod="Execute",Kind="native",QuiescenceType="Zalnetra.JalveLio.ProductionBatches.ProductionBatchesCommand",QuiescenceMethod="IsQuiescent",StopMethod="StopInApiContext";
        internal const int RevitYear=2026;
        internal static ZentanorCommandBinding[] Commands(){return new[]{new ZentanorCommandBinding{CommandId="cpt-production-batches-run",EntryType="Zalnetra.QuasaLin.CustomToolModule.ZentanorToolCommand0"}};}
        /// <summary>
        /// Accepts only the single known command id, maps it to 0 and throws for any other id.
        /// </summary>
        internal static int Direction(string id){if(id!="cpt-production-batches-run")throw new InvalidOperationException("Unknown custom command.");return 0;}
    }
    /// <summary>
    /// Commands() names this type as the entry for the single command id, which it reports to the
    /// base class. Revit runs it in manual transaction mode.
    /// </summary>
    [Transaction(TransactionMode.Manual)] public sealed class ZentanorToolCommand0 : ZentanorCustomRuntimeCommand { protected override string CommandId { get { return "cpt-production-batches-run"; } } }
}
