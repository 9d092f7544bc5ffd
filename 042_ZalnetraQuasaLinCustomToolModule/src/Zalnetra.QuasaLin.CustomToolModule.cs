/*
 * Runs a Revit command by way of a separately shipped runtime assembly, under a host that starts,
 * queries, exports state from and stops the module. Start stores the host and publishes the
 * instance in the static Current. Revit invokes a ZentanorCustomRuntimeCommand subclass, which
 * forwards to Current.Execute. Execute first loads the runtime, hash-checked, from beneath the
 * module's own folder, then creates the configured entry type as an IExternalCommand and runs it.
 * Stop clears the host and Current, so Start must come before any command runs.
 */
using System;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.CustomToolModule
{
    public sealed class ZentanorCustomToolModule : IZentanorModuleV1, IZentanorRibbonControlBindingV1
    {
        private IZentanorModuleHostV1 host;
        /// <summary>
        /// Stays null until the first Execute loads the runtime, and GetActivity treats null as
        /// idle. Stop does not reset it, so a restarted instance reuses the loaded assembly.
        /// </summary>
        private Assembly runtime;
        /// <summary>
        /// The type that Execute instantiates as a fresh IExternalCommand on each run.
        /// </summary>
        private Type entry;
        private bool ownsStartup;
        private bool usedLegacyModeless;
        private byte[] pendingState;

        /// <summary>
        /// Set by Start and cleared by Stop only while it still refers to the stopping instance.
        /// Command classes reach the module through this field alone.
        /// </summary>
        internal static ZentanorCustomToolModule Current;

        /// <summary>
        /// Builds a new descriptor on each access, restricting the module to Revit 2020 only and
        /// naming its own assembly as the identity.
        /// </summary>
        public ZentanorModuleDescriptor Descriptor { get { return new ZentanorModuleDescriptor { ModuleId="cpt-room-dimensions", Release="0.1.8", AssemblyIdentity=GetType().Assembly.FullName, RuntimeFamily="netfx", SurfaceSchemaSha256="E90D6372B87319752BD46847A6BB31FB59CF317101AF8B6884107DD68245509D", ContractVersion=1, MinimumRevitYear=2020, MaximumRevitYear=2020 }; } }
        public ZentanorCommandBinding[] Commands { get { return ZentanorCustomBuildInfo.Commands(); } }

        public void Start(IZentanorModuleHostV1 value)
        {
            if (value == null) throw new ArgumentNullException("value");
            // A second Start is ignored, so the host from the first call is kept.
            if (host != null) return;
            host = value;
            
            Current = this;
        }

        public ZentanorModuleActivity GetActivity()
        {
            // Before any command has run, nothing is loaded, so the module reports idle.
            if (runtime == null) return ZentanorModuleActivity.Idle;
            // With a runtime loaded and this flag set, the module reports not busy but with
            // pending work. PrepareStop then answers Busy with this text for any reason other than
            // shutdown or activation cleanup.
            if (usedLegacyModeless) return new ZentanorModuleActivity(false,true,"This preserved legacy runtime has no verified cleanup hook; its update activates after Revit restarts.");
            if (!string.IsNullOrEmpty("")) {
                try {
                    Type type=runtime.GetType("",true,false);
                    MethodInfo q=type.GetMethod("",BindingFlags.Public|BindingFlags.Static,null,Type.EmptyTypes,null);
                    if(q==null || q.ReturnType!=typeof(bool)) throw new MissingMethodException("A bool quiescence hook is required.");
                    if(!(bool)q.Invoke(null,null)) return new ZentanorModuleActivity(false,true,"Finish or close the tool and wait for its pending Revit work to complete.");
                } catch(Exception ex) { return new ZentanorModuleActivity(false,true,"Tool cleanup could not be verified: "+ex.Message); }
            }
            
            return ZentanorModuleActivity.Idle;
        }

        public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            // Revit shutdown and activation-failure cleanup are accepted regardless of activity; other reasons only
            // proceed when the tool reports neither busy nor pending.
            if (context.Reason == ZentanorModuleStopReason.RevitShutdown || context.Reason == ZentanorModuleStopReason.ActivationFailureCleanup) return ZentanorModuleStopDecision.Ready();
            // Any other result, busy or pending, becomes a Busy decision that carries the
            // activity's Detail as its reason.
            ZentanorModuleActivity a = GetActivity();
            if (!a.IsBusy && !a.HasPendingWork) return ZentanorModuleStopDecision.Ready();
            return ZentanorModuleStopDecision.Busy(a.Detail);
        }

        /// <summary>
        /// Always exports a zero-length payload under the same fixed module id, schema, scope and
        /// empty scope key that ImportState demands.
        /// </summary>
        public ZentanorModuleStateEnvelope ExportState() { byte[] state=new byte[0]; return new ZentanorModuleStateEnvelope { ModuleId="cpt-room-dimensions", SchemaVersion=1, Scope="process-session", ScopeKey="", Payload=state }; }

        public void ImportState(ZentanorModuleStateEnvelope state)
        {
            // The size cap is 16777216 bytes, which is 16 × 1024 × 1024. A mismatch in any
            // identifying field rejects the whole envelope.
            if (state == null || state.ModuleId != "cpt-room-dimensions" || state.SchemaVersion != 1 || state.Scope != "process-session" || state.ScopeKey != "" || state.Payload == null || state.Payload.Length > 16777216) throw new System.IO.InvalidDataException("The custom tool state envelope is invalid.");
            // Only a zero-length payload gets past this check, so pendingState ends up null after
            // any successful import.
            if (state.Payload.Length != 0) throw new System.IO.InvalidDataException("This tool has no transient state schema.");
            pendingState = state.Payload.Length == 0 ? null : (byte[])state.Payload.Clone();
        }

        public void Stop(ZentanorModuleStopContext context)
        {
            // Does nothing if the module was never started or is already stopped.
            if (host == null) return;

            bool current = runtime != null;
            if (current && !string.IsNullOrEmpty("")) { object q=Call("",Type.EmptyTypes,new object[0]); if(q is bool && !(bool)q) throw new InvalidOperationException("Custom tool cleanup is incomplete."); }
            
            ownsStartup = false;
            host = null;
            // Guards against clearing a newer started instance that has since replaced this one.
            if (object.ReferenceEquals(Current, this)) Current = null;
        }

        public void BindRibbonControl(string commandId, object control) {}

        internal Result Execute(string commandId, ExternalCommandData data, ref string message, ElementSet elements)
        {
            // The host is null both before Start and after Stop, so commands fail rather than run
            // against a stopped module.
            if (host == null || data == null || data.Application == null) throw new InvalidOperationException("The active custom tool host is unavailable.");
            LoadRuntime();
            // CreateInstance needs a public parameterless constructor. If the type is not an
            // IExternalCommand, `as` returns null and the next check rejects it.
            IExternalCommand command = System.Activator.CreateInstance(entry) as IExternalCommand;
            if (command == null) throw new System.IO.InvalidDataException("Invalid custom native command.");
            return command.Execute(data, ref message, elements);
        }

        /// <summary>
        /// Runs at most once per instance. The runtime path must stay inside the module's own
        /// folder, and its file must match the SHA-256 digest fixed at build time.
        /// </summary>
        private void LoadRuntime()
        {
            if (runtime != null) return;
            string root=System.IO.Path.GetDirectoryName(GetType().Assembly.Location); string relative=ZentanorCustomBuildInfo.RuntimeFile;
            // Absolute paths, parent-directory segments and drive or stream colons are rejected
            // before any path is combined.
            if(System.IO.Path.IsPathRooted(relative)||relative.Contains("..")||relative.IndexOf(':')>=0) throw new System.IO.InvalidDataException("Invalid custom runtime path.");
            // For example, "runtime/X.dll" under root R becomes the full path R\runtime\X.dll,
            // which begins with the prefix R\ and so passes the containment check below.
            string path=System.IO.Path.GetFullPath(System.IO.Path.Combine(root,relative.Replace('/',System.IO.Path.DirectorySeparatorChar)));
            if(!path.StartsWith(System.IO.Path.GetFullPath(root)+System.IO.Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new System.IO.InvalidDataException("Runtime escapes its signed package.");
            Verify(path,ZentanorCustomBuildInfo.RuntimeSha256);
            // If the AppDomain already holds an assembly with this full name, its file must carry
            // the same digest. LoadFrom may hand back that loaded copy rather than the checked
            // file.
            string n=AssemblyName.GetAssemblyName(path).FullName; foreach(Assembly loaded in AppDomain.CurrentDomain.GetAssemblies()) if(loaded.FullName==n) Verify(loaded.Location,ZentanorCustomBuildInfo.RuntimeSha256);
            // The returned assembly's Location is hashed again, because the loader can resolve to
            // a different file than the path given.
            Assembly value=Assembly.LoadFrom(path);Verify(value.Location,ZentanorCustomBuildInfo.RuntimeSha256);
            Type type=value.GetType(ZentanorCustomBuildInfo.EntryType,true,false);
            
            // Both fields are assigned only after every check and the type lookup succeed, so a
            // failure leaves the runtime unloaded and the next Execute retries.
            runtime=value;entry=type;
        }

        /// <summary>
        /// Binds only a public static method whose parameter types match exactly. Exceptions thrown
        /// by the target arrive wrapped in TargetInvocationException.
        /// </summary>
        private object Call(string name,Type[] signature,object[] args) { Type type=entry; MethodInfo m=type.GetMethod(name,BindingFlags.Public|BindingFlags.Static,null,signature,null); if(m==null) throw new System.MissingMethodException(type.FullName,name); return m.Invoke(null,args); }
        /// <summary>
        /// Returns null when the host's service is missing or is not a UIControlledApplication.
        /// </summary>
        private UIControlledApplication StartupApplication() { return host.GetService("revit.ui-controlled-application",1) as UIControlledApplication; }
        private IZentanorSessionObjectIdentityV1 IdentityService()
        {
            // Unlike StartupApplication, this throws instead of returning null.
            IZentanorSessionObjectIdentityV1 service = host.GetService("zentanor.session-object-identity.v1",1) as IZentanorSessionObjectIdentityV1;
            if (service == null) throw new InvalidOperationException("Session object identity service is unavailable.");
            return service;
        }

        private static void Verify(string path,string expected)
        {
            // Sixty-four characters is a 32-byte SHA-256 digest written as hex.
            if(string.IsNullOrEmpty(path)||expected==null||expected.Length!=64) throw new System.IO.InvalidDataException("The runtime has no verifiable file.");
            // BitConverter output such as "AB-CD" becomes "ABCD" once the dashes are removed. The
            // comparison is case-sensitive, so the expected digest must be uppercase.
            using(System.IO.FileStream f=new System.IO.FileStream(path,System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.Read))
            using(System.Security.Cryptography.SHA256 sha=System.Security.Cryptography.SHA256.Create())
            if(BitConverter.ToString(sha.ComputeHash(f)).Replace("-","")!=expected) throw new System.IO.InvalidDataException("Custom runtime digest mismatch.");
        }
    }

    /// <summary>
    /// Subclasses supply only a command id. All runs go through the static Current module.
    /// </summary>
    public abstract class ZentanorCustomRuntimeCommand : Autodesk.Revit.UI.IExternalCommand
    {
        protected abstract string CommandId { get; }
        public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData data,ref string message,Autodesk.Revit.DB.ElementSet elements)
        {
            // Every exception becomes Result.Failed with its text in message. Reflection wrappers
            // are unwrapped so that Revit shows the inner error.
            try { ZentanorCustomToolModule owner=ZentanorCustomToolModule.Current; if(owner==null) throw new InvalidOperationException("The custom module is not active."); return owner.Execute(CommandId,data,ref message,elements); }
            catch(System.Reflection.TargetInvocationException tie) { message=(tie.InnerException??tie).Message; return Autodesk.Revit.UI.Result.Failed; }
            catch(Exception ex) { message=ex.Message; return Autodesk.Revit.UI.Result.Failed; }
        }
    }

    internal static class ZentanorCustomBuildInfo
    {
        /// <summary>
        /// RuntimeFile is relative to the module's folder and uses forward slashes, which
        /// LoadRuntime converts to the platform separator.
        /// </summary>
        internal const string ModuleId="cpt-room-dimensions", Release="0.1.8", RuntimeFamily="netfx", SurfaceSchemaSha256="E90D6372B87319752BD46847A6BB31FB59CF317101AF8B6884107DD68245509D", RuntimeFile="runtime/Zalnetra.ZENTANOR.JalveLio.RoomDimensions.R2020.V0_1_8.dll", RuntimeSha256="0EB684AC32A308F6428D6E5CEC3121BBD1A774F8BF48AA760A4927708829684D";
        internal const string EntryType="Zalnetra.QuasaLin.JalveLioNative.RoomDimensions.RoomDimensionsNativeCommand", EntryMethod="", Kind="native", QuiescenceType="", QuiescenceMethod="", StopMethod="";
        internal const int RevitYear=2020;
        internal static ZentanorCommandBinding[] Commands() { return new ZentanorCommandBinding[]{new ZentanorCommandBinding{CommandId="cpt-room-dimensions",EntryType="Zalnetra.QuasaLin.CustomToolModule.ZentanorToolCommand0"}}; }
        /// <summary>
        /// Maps the single known id to 0 and throws for any other id.
        /// </summary>
        internal static int Direction(string id) { switch(id) { case "cpt-room-dimensions": return 0; default: throw new InvalidOperationException("Unknown custom command."); } }
    }

    /// <summary>
    /// With TransactionMode.Manual, Revit opens no transaction of its own, so the runtime command
    /// must manage its own transactions.
    /// </summary>
    [Transaction(TransactionMode.Manual)] public sealed class ZentanorToolCommand0 : ZentanorCustomRuntimeCommand { protected override string CommandId { get { return "cpt-room-dimensions"; } } }
}
