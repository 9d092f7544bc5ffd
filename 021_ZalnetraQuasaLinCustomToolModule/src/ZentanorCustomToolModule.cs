/*
 * Hosts a Revit 2021 external tool as a module whose lifecycle runs Start, then command execution,
 * then PrepareStop and Stop. Ribbon commands derive from ZentanorCustomRuntimeCommand, which
 * forwards to the static Current module. On the first Execute, the module finds a runtime DLL
 * beside its own assembly, checks its SHA-256 digest, loads it and instantiates its entry type as
 * an IExternalCommand. GetActivity and Stop reuse that loaded type and call its static IsQuiescent
 * and StopInApiContext hooks by reflection. State export and import carry only an empty payload.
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
    public sealed class ZentanorCustomToolModule : IZentanorModuleV1, IZentanorRibbonControlBindingV1
    {
        /// <summary>
        /// Set by Start and cleared by Stop only while it still points at this instance; every
        /// forwarded ribbon command reads it.
        /// </summary>
        internal static ZentanorCustomToolModule Current;
        private IZentanorModuleHostV1 host;
        /// <summary>
        /// Stays null until LoadRuntime has passed every digest check and found the entry type, so
        /// a failed load is retried on the next Execute.
        /// </summary>
        private Assembly runtime;
        private Type entry;
        private bool ownsStartup, usedLegacyModeless;
        private byte[] pendingState;

        public ZentanorModuleDescriptor Descriptor {
            get {
                return new ZentanorModuleDescriptor {
                    ModuleId = "cpt-shared-parameter-transfer",
                    Release = "0.1.2",
                    AssemblyIdentity = GetType().Assembly.FullName,
                    RuntimeFamily = "netfx",
                    SurfaceSchemaSha256 = "98DD985FEA43C289D241B6718118A160B71163F021095427A22DCE763F0A6CC7",
                    ContractVersion = 1,
                    MinimumRevitYear = 2021,
                    MaximumRevitYear = 2021
                };
            }
        }
        public ZentanorCommandBinding[] Commands {
            get { return ZentanorCustomBuildInfo.Commands(); }
        }

        /// <summary>
        /// A second Start is ignored even with a different host, so the first host stays bound
        /// until Stop.
        /// </summary>
        public void Start(IZentanorModuleHostV1 value) {
            if (value == null) throw new ArgumentNullException("value");
            if (host != null) return;
            host = value; Current = this;
        }
        public ZentanorModuleActivity GetActivity() {
            // Nothing has been loaded yet, so there is no tool work to wait for.
            if (runtime == null) return ZentanorModuleActivity.Idle;
            if (usedLegacyModeless) return new ZentanorModuleActivity(false, true, "This preserved legacy runtime has no verified cleanup hook; its update activates after Revit restarts.");
            if (!string.IsNullOrEmpty("IsQuiescent")) {
                // Any failure here, such as a missing type, a wrong signature or an exception
                // thrown by the hook, becomes a non-idle activity carrying the exception message
                // rather than propagating.
                try {
                    Type t = runtime.GetType("Zalnetra.JalveLio.SharedParameterTransfer.TransferCommand", true, false);
                    MethodInfo method = t.GetMethod("IsQuiescent", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                    if (method == null || method.ReturnType != typeof(bool)) {
                        throw new MissingMethodException("A bool quiescence hook is required.");
                    }
                    if (!(bool)method.Invoke(null, null)) {
                        return new ZentanorModuleActivity(false, true, "Finish or close the tool and wait for its pending Revit work to complete.");
                    }
                } catch (Exception ex) {
                    return new ZentanorModuleActivity(false, true, "Tool cleanup could not be verified: " + ex.Message);
                }
            }
            return ZentanorModuleActivity.Idle;
        }
        public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context) {
            if (context == null) throw new ArgumentNullException("context");
            // Revit shutdown and activation-failure cleanup are never blocked, even when the tool still
            // reports pending work.
            if (context.Reason == ZentanorModuleStopReason.RevitShutdown || context.Reason == ZentanorModuleStopReason.ActivationFailureCleanup) return ZentanorModuleStopDecision.Ready();
            ZentanorModuleActivity activity = GetActivity();
            // Both flags must be clear; for example, a failed quiescence lookup yields a non-idle
            // activity, so a user-requested stop is refused with that detail.
            if (!activity.IsBusy && !activity.HasPendingWork) return ZentanorModuleStopDecision.Ready();
            return ZentanorModuleStopDecision.Busy(activity.Detail);
        }
        public ZentanorModuleStateEnvelope ExportState() {
            // No session state is captured, so the envelope always carries a zero-length payload
            // and an empty scope key.
            byte[] payload = new byte[0];
            return new ZentanorModuleStateEnvelope {
                ModuleId = "cpt-shared-parameter-transfer",
                SchemaVersion = 1,
                Scope = "process-session",
                ScopeKey = "",
                Payload = payload
            };
        }
        public void ImportState(ZentanorModuleStateEnvelope state) {
            // Every envelope field must match what ExportState writes exactly, and the payload is
            // capped at 16 * 1024 * 1024 = 16,777,216 bytes.
            if (state == null || state.ModuleId != "cpt-shared-parameter-transfer" || state.SchemaVersion != 1 || state.Scope != "process-session" || state.ScopeKey != "" || state.Payload == null || state.Payload.Length > (16 * 1024 * 1024)) {
                throw new InvalidDataException("The custom tool state envelope is invalid.");
            }
            // Only an empty payload passes, matching the empty payload ExportState produces.
            if (state.Payload.Length != 0) throw new InvalidDataException("This tool has no transient state schema.");
            pendingState = state.Payload.Length == 0 ? null : (byte[])state.Payload.Clone();
        }
        public void Stop(ZentanorModuleStopContext context) {
            if (host == null) return;
            // A Stop before any command ran skips the hook, because there is no loaded type to
            // call.
            if (runtime != null && !string.IsNullOrEmpty("StopInApiContext")) {
                object result = Call("StopInApiContext", Type.EmptyTypes, new object[0]);
                // Throwing here leaves host and Current set, so the module stays active. A
                // non-bool or null result counts as success.
                if (result is bool && !(bool)result) throw new InvalidOperationException("Custom tool cleanup is incomplete.");
            }
            ownsStartup = false;
            host = null;
            if (object.ReferenceEquals(Current, this)) Current = null;
        }
        public void BindRibbonControl(string commandId, object control) { }
        internal Result Execute(string commandId, ExternalCommandData data, ref string message, ElementSet elements) {
            if (host == null || data == null || data.Application == null) throw new InvalidOperationException("The active custom tool host is unavailable.");
            LoadRuntime();
            // A fresh command object is created on every invocation, so no instance state carries
            // over between runs.
            IExternalCommand command = Activator.CreateInstance(entry) as IExternalCommand;
            if (command == null) throw new InvalidDataException("Invalid custom native command.");
            return command.Execute(data, ref message, elements);
        }
        private void LoadRuntime() {
            if (runtime != null) return;
            string dir = Path.GetDirectoryName(GetType().Assembly.Location);
            string rel = "runtime/Zalnetra.SharedParameterTransfer.R2021.V0_1_2.dll";
            // Rejects absolute paths, parent-directory segments and drive or stream colons before
            // the path is combined.
            if (Path.IsPathRooted(rel) || rel.Contains("..") || rel.IndexOf(':') >= 0) throw new InvalidDataException("Invalid custom runtime path.");
            string path = Path.GetFullPath(Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar)));
            // Appending the separator keeps a sibling folder whose name starts with the same text
            // from passing; the comparison ignores case.
            if (!path.StartsWith(Path.GetFullPath(dir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Runtime escapes its signed package.");
            Verify(path, "AE6A633609D52340583CECADB3BDBCE5BEA4277F9D4933F76CCEB4F72A88985B");
            string identity = AssemblyName.GetAssemblyName(path).FullName;
            // Assembly.LoadFrom can resolve to an assembly that is already loaded with the same
            // identity, so each such assembly's file is checked against the same digest before
            // loading.
            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies()) {
                if (loaded.FullName == identity) {
                    Verify(loaded.Location, "AE6A633609D52340583CECADB3BDBCE5BEA4277F9D4933F76CCEB4F72A88985B");
                }
            }
            Assembly r = Assembly.LoadFrom(path);
            // Checks the file the loaded assembly actually came from, which may differ from the
            // path that was requested.
            Verify(r.Location, "AE6A633609D52340583CECADB3BDBCE5BEA4277F9D4933F76CCEB4F72A88985B");
            // Throws if the entry type is missing, and this happens before runtime and entry are
            // assigned.
            Type t = r.GetType("Zalnetra.JalveLio.SharedParameterTransfer.TransferCommand", true, false);
            runtime = r; entry = t;
        }
        private object Call(string name, Type[] signature, object[] args) {
            Type t = entry;
            // Finds only public static methods whose parameters exactly match the signature;
            // exceptions thrown by the invoked method arrive wrapped in TargetInvocationException.
            MethodInfo method = t.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, signature, null);
            if (method == null) throw new MissingMethodException(t.FullName, name);
            return method.Invoke(null, args);
        }
        private UIControlledApplication StartupApplication() {
            return host.GetService("revit.ui-controlled-application", 1) as UIControlledApplication;
        }
        private IZentanorSessionObjectIdentityV1 IdentityService() {
            IZentanorSessionObjectIdentityV1 identity = host.GetService("zentanor.session-object-identity.v1", 1) as IZentanorSessionObjectIdentityV1;
            if (identity == null) throw new InvalidOperationException("Session object identity service is unavailable.");
            return identity;
        }
        private static void Verify(string path, string expected) {
            // The expected value must be a 64-character hex SHA-256 digest.
            if (string.IsNullOrEmpty(path) || expected == null || expected.Length != 64) throw new InvalidDataException("The runtime has no verifiable file.");
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create()) {
                // BitConverter emits uppercase hex pairs separated by dashes, so after removing
                // the dashes the ordinal comparison requires the expected digest in uppercase.
                string hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                if (hash != expected) throw new InvalidDataException("Custom runtime digest mismatch.");
            }
        }
    }
    /// <summary>
    /// Base class for the ribbon-facing Revit commands; each subclass only names its command id and
    /// delegates to the active module.
    /// </summary>
    public abstract class ZentanorCustomRuntimeCommand : IExternalCommand
    {
        protected abstract string CommandId { get; }
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) {
            try {
                ZentanorCustomToolModule h = ZentanorCustomToolModule.Current;
                if (h == null) throw new InvalidOperationException("The custom module is not active.");
                return h.Execute(CommandId, data, ref message, elements);
            } catch (TargetInvocationException ex) { message = (ex.InnerException == null ? ex : ex.InnerException).Message; return Result.Failed; } catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }
    }
    /// <summary>
    /// Holds the module's identity, runtime file, digest and hook names as constants that match the
    /// literals used by ZentanorCustomToolModule.
    /// </summary>
    internal static class ZentanorCustomBuildInfo
    {
        internal const string ModuleId = "cpt-shared-parameter-transfer";
        internal const string Release = "0.1.2";
        internal const string RuntimeFamily = "netfx";
        internal const string SurfaceSchemaSha256 = "98DD985FEA43C289D241B6718118A160B71163F021095427A22DCE763F0A6CC7";
        internal const string RuntimeFile = "runtime/Zalnetra.SharedParameterTransfer.R2021.V0_1_2.dll";
        internal const string RuntimeSha256 = "AE6A633609D52340583CECADB3BDBCE5BEA4277F9D4933F76CCEB4F72A88985B";
        internal const string EntryType = "Zalnetra.JalveLio.SharedParameterTransfer.TransferCommand";
        internal const string EntryMethod = "";
        internal const string Kind = "native";
        internal const string QuiescenceType = "Zalnetra.JalveLio.SharedParameterTransfer.TransferCommand";
        internal const string QuiescenceMethod = "IsQuiescent";
        internal const string StopMethod = "StopInApiContext";
        internal const int RevitYear = 2021;
        internal static ZentanorCommandBinding[] Commands() {
            // Exposes one command whose id equals the module id, bound by full type name to
            // ZentanorToolCommand0.
            return new ZentanorCommandBinding[] { new ZentanorCommandBinding { CommandId = ModuleId, EntryType = "Zalnetra.QuasaLin.CustomToolModule.ZentanorToolCommand0" } };
        }
        /// <summary>
        /// Maps the single known command id to 0; any other id throws.
        /// </summary>
        internal static int Direction(string id) {
            switch (id) {
            case "cpt-shared-parameter-transfer": return 0;
            default: throw new InvalidOperationException("Unknown custom command.");
            }
        }
    }
    /// <summary>
    /// In manual transaction mode, Revit opens no transaction for the command, so the loaded tool
    /// must manage its own document transactions.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorToolCommand0 : ZentanorCustomRuntimeCommand { protected override string CommandId { get { return "cpt-shared-parameter-transfer"; } } }
}
