/*
 * Runs one externally built tool inside Revit and gates its loading and shutdown. Before commands
 * run, the host must call Start, which stores the host and publishes the instance in the static
 * Current field. Each Revit command class derived from ZentanorCustomRuntimeCommand reaches the
 * module through Current. On the first command, the module checks that the runtime assembly's path
 * stays inside this package and that its SHA-256 digest matches a build constant, then loads it.
 * It then invokes the entry method by reflection. Stop requests consult GetActivity, and the
 * constants in ZentanorCustomBuildInfo supply every identifier the module uses.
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
        /// Set by Start and cleared by Stop; null means the module is not started, so Execute
        /// refuses to run and Stop does nothing.
        /// </summary>
        IZentanorModuleHostV1 host;
        /// <summary>
        /// LoadRuntime assigns this together with entry, and only after every digest check passes.
        /// </summary>
        Assembly runtime;
        Type entry;
        bool ownsStartup;
        bool usedLegacyModeless;
        byte[] pendingState;
        /// <summary>
        /// Static so that command objects created by Revit, which get no module reference, can find
        /// the active instance.
        /// </summary>
        internal static ZentanorCustomToolModule Current;

        /// <summary>
        /// A new descriptor is built on each read; both year bounds use RevitYear, so the module
        /// declares exactly one Revit year, here 2026.
        /// </summary>
        public ZentanorModuleDescriptor Descriptor
        {
            get
            {
                return new ZentanorModuleDescriptor
                {
                    ModuleId = ZentanorCustomBuildInfo.ModuleId,
                    Release = ZentanorCustomBuildInfo.Release,
                    AssemblyIdentity = GetType().Assembly.FullName,
                    RuntimeFamily = ZentanorCustomBuildInfo.RuntimeFamily,
                    SurfaceSchemaSha256 = ZentanorCustomBuildInfo.SurfaceSchemaSha256,
                    ContractVersion = 1,
                    MinimumRevitYear = ZentanorCustomBuildInfo.RevitYear,
                    MaximumRevitYear = ZentanorCustomBuildInfo.RevitYear,
                };
            }
        }

        public ZentanorCommandBinding[] Commands { get { return ZentanorCustomBuildInfo.Commands(); } }

        public void Start(IZentanorModuleHostV1 value)
        {
            if (value == null) throw new ArgumentNullException("value");
            // A second Start while a host is held keeps the first host and leaves Current
            // unchanged.
            if (host != null) return;
            host = value;
            Current = this;
        }

        public ZentanorModuleActivity GetActivity()
        {
            // Until a command has loaded the runtime, the module always reports idle.
            if (runtime == null) return ZentanorModuleActivity.Idle;
            if (usedLegacyModeless)
            {
                return new ZentanorModuleActivity(false, true,
                    "This preserved legacy runtime has no verified cleanup hook; its update activates after Revit restarts.");
            }
            // The runtime is asked about pending work only when a quiescence type is configured;
            // with the empty constant here, a loaded runtime also reports idle.
            if (!string.IsNullOrEmpty(ZentanorCustomBuildInfo.QuiescenceType))
            {
                try
                {
                    // The hook must be a public static parameterless method returning bool. A
                    // missing type or method, a wrong return type, or an exception from the hook
                    // becomes a pending-work activity carrying the message instead of propagating.
                    MethodInfo hook = runtime.GetType(ZentanorCustomBuildInfo.QuiescenceType, true, false).GetMethod(ZentanorCustomBuildInfo.QuiescenceMethod, BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                    if (hook == null || hook.ReturnType != typeof(bool)) throw new MissingMethodException("A bool quiescence hook is required.");
                    if (!(bool)hook.Invoke(null, null))
                        return new ZentanorModuleActivity(false, true, "Finish or close the tool and wait for its pending Revit work to complete.");
                }
                catch (Exception ex)
                {
                    return new ZentanorModuleActivity(false, true, "Tool cleanup could not be verified: " + ex.Message);
                }
            }
            return ZentanorModuleActivity.Idle;
        }

        public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            // Revit shutdown and activation-failure cleanup are never blocked, even while the tool reports
            // pending work.
            if (context.Reason == ZentanorModuleStopReason.RevitShutdown || context.Reason == ZentanorModuleStopReason.ActivationFailureCleanup)
                return ZentanorModuleStopDecision.Ready();
            // For every other stop reason, busy or pending work refuses the stop and passes the
            // detail text back.
            ZentanorModuleActivity activity = GetActivity();
            return activity.IsBusy || activity.HasPendingWork
                ? ZentanorModuleStopDecision.Busy(activity.Detail)
                : ZentanorModuleStopDecision.Ready();
        }

        public ZentanorModuleStateEnvelope ExportState()
        {
            // The exported envelope always carries an empty payload under the process-session
            // scope with an empty key.
            return new ZentanorModuleStateEnvelope { ModuleId = ZentanorCustomBuildInfo.ModuleId, SchemaVersion = 1,
                Scope = "process-session", ScopeKey = "", Payload = new byte[0] };
        }

        public void ImportState(ZentanorModuleStateEnvelope state)
        {
            // Every envelope field must equal exactly what ExportState produces, and the payload
            // is capped at 16777216 bytes (16 × 1024 × 1024).
            if (state == null || state.ModuleId != ZentanorCustomBuildInfo.ModuleId || state.SchemaVersion != 1 ||
                state.Scope != "process-session" || state.ScopeKey != "" || state.Payload == null || state.Payload.Length > 16777216)
                throw new InvalidDataException("The custom tool state envelope is invalid.");
            // Any non-empty payload is rejected, so only an empty payload passes.
            if (state.Payload.Length != 0) throw new InvalidDataException("This tool has no transient state schema.");
            pendingState = state.Payload.Length == 0 ? null : (byte[])state.Payload.Clone();
        }

        public void Stop(ZentanorModuleStopContext context)
        {
            // Stop before Start, or a repeated Stop, returns without doing anything.
            if (host == null) return;
            if (runtime != null && !string.IsNullOrEmpty(ZentanorCustomBuildInfo.StopMethod))
            {
                // A false bool from the stop method throws before host is cleared, so the module
                // stays started. A null or non-bool result counts as finished.
                object stopped = Call(ZentanorCustomBuildInfo.StopMethod, Type.EmptyTypes, new object[0]);
                if (stopped is bool && !(bool)stopped) throw new InvalidOperationException("Custom tool cleanup is incomplete.");
            }
            ownsStartup = false;
            host = null;
            // Current is cleared only if no other instance has replaced it since this one started.
            if (ReferenceEquals(Current, this)) Current = null;
        }

        public void BindRibbonControl(string commandId, object control) { }

        /// <summary>
        /// The host must be started and Revit must supply an application. The runtime is loaded on
        /// the first call. A direction of 0 picks the EntryMethod(UIApplication) overload; any
        /// other value picks EntryMethod(UIApplication, int) and passes the direction. An unknown
        /// command id throws from Direction.
        /// </summary>
        internal Result Execute(string commandId, ExternalCommandData data, ref string message, ElementSet elements)
        {
            if (host == null || data == null || data.Application == null)
                throw new InvalidOperationException("The active custom tool host is unavailable.");
            LoadRuntime();
            int direction = ZentanorCustomBuildInfo.Direction(commandId);
            if (direction == 0) Call(ZentanorCustomBuildInfo.EntryMethod, new[] { typeof(UIApplication) }, new object[] { data.Application });
            else Call(ZentanorCustomBuildInfo.EntryMethod, new[] { typeof(UIApplication), typeof(int) }, new object[] { data.Application, direction });
            return Result.Succeeded;
        }

        void LoadRuntime()
        {
            // The runtime is loaded once per instance, and later commands reuse it.
            if (runtime != null) return;
            string packageDir = Path.GetDirectoryName(GetType().Assembly.Location);
            string relative = ZentanorCustomBuildInfo.RuntimeFile;
            // Absolute paths, any "..", and any colon are rejected before the path is combined
            // with the package directory.
            if (Path.IsPathRooted(relative) || relative.Contains("..") || relative.IndexOf(':') >= 0)
                throw new InvalidDataException("Invalid custom runtime path.");
            string expected = Path.GetFullPath(Path.Combine(packageDir, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The separator is appended so that a path resolving to the package directory itself,
            // or to a sibling such as "C:\pkg2" when the package is "C:\pkg", fails the prefix
            // test.
            if (!expected.StartsWith(Path.GetFullPath(packageDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Runtime escapes its signed package.");
            Verify(expected, ZentanorCustomBuildInfo.RuntimeSha256);
            // The assembly name is read only after the file's digest has matched.
            string identity = AssemblyName.GetAssemblyName(expected).FullName;
            // The load below can return an already loaded assembly with the same identity, so
            // every such loaded file must match the digest too.
            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
                if (loaded.FullName == identity) Verify(loaded.Location, ZentanorCustomBuildInfo.RuntimeSha256);
            Assembly tool = Assembly.LoadFrom(expected);
            Verify(tool.Location, ZentanorCustomBuildInfo.RuntimeSha256);
            // throwOnError makes a missing entry type throw. Because the fields are not assigned
            // on that path, runtime stays null and the next command retries the whole load.
            Type type = tool.GetType(ZentanorCustomBuildInfo.EntryType, true, false); 
            runtime = tool; entry = type;
        }

        /// <summary>
        /// Looks up a public static method on the entry type with exactly this signature.
        /// Exceptions thrown inside it arrive wrapped in TargetInvocationException.
        /// </summary>
        object Call(string name, Type[] signature, object[] args)
        {
            Type type = entry;
            MethodInfo method = type.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, signature, null);
            if (method == null) throw new MissingMethodException(type.FullName, name);
            return method.Invoke(null, args);
        }

        UIControlledApplication StartupApplication()
        {
            // The as-cast yields null when the host lacks this service or returns another type.
            return host.GetService("revit.ui-controlled-application", 1) as UIControlledApplication;
        }

        IZentanorSessionObjectIdentityV1 IdentityService()
        {
            // Unlike StartupApplication, a missing service here throws instead of returning null.
            IZentanorSessionObjectIdentityV1 identity = host.GetService("zentanor.session-object-identity.v1", 1) as IZentanorSessionObjectIdentityV1;
            if (identity == null) throw new InvalidOperationException("Session object identity service is unavailable.");
            return identity;
        }

        static void Verify(string path, string expected)
        {
            // 64 is the length of a SHA-256 digest written as hex.
            if (string.IsNullOrEmpty(path) || expected == null || expected.Length != 64) throw new InvalidDataException("The runtime has no verifiable file.");
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create())
            {
                // BitConverter gives uppercase hex pairs joined by dashes. After the dashes are
                // removed the comparison is exact and case-sensitive, so the expected value must
                // be uppercase hex.
                if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") != expected)
                    throw new InvalidDataException("Custom runtime digest mismatch.");
            }
        }
    }

    /// <summary>
    /// Revit creates a subclass for each command and calls Execute. Each failure becomes
    /// Result.Failed with a message instead of an exception reaching Revit.
    /// </summary>
    public abstract class ZentanorCustomRuntimeCommand : IExternalCommand
    {
        protected abstract string CommandId { get; }

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            try
            {
                ZentanorCustomToolModule module = ZentanorCustomToolModule.Current;
                if (module == null) throw new InvalidOperationException("The custom module is not active.");
                return module.Execute(CommandId, data, ref message, elements);
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps errors from the tool, so the inner exception's message is shown
                // when one exists.
                message = (ex.InnerException ?? ex).Message;
                return Result.Failed;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }

    static class ZentanorCustomBuildInfo
    {
        internal const string ModuleId = "cpt-parameter-modifier";
        internal const string Release = "0.1.1";
        internal const string RuntimeFamily = "net8";
        internal const string SurfaceSchemaSha256 = "3577382422DB8697077BD1019DE8879700E8CD56D0A4EC08EC76D54AE0DD6336";
        internal const string RuntimeFile = "runtime/Zalnetra.ParameterModifier_0_1_1.dll";
        internal const string RuntimeSha256 = "98AB623E52CA1F6C0117E1698C92D846D545A3F762022CF23A8C26AD062ADB47";
        internal const string EntryType = "Zalnetra.JalveLio.ParameterModifier.ParameterModifierCommand";
        internal const string EntryMethod = "RunFromPyRevit";
        internal const string Kind = "static";
        internal const string QuiescenceType = "";
        internal const string QuiescenceMethod = "";
        internal const string StopMethod = "";
        internal const int RevitYear = 2026;

        internal static ZentanorCommandBinding[] Commands()
        {
            // EntryType must name a class in this assembly deriving from
            // ZentanorCustomRuntimeCommand with the same CommandId.
            return new[] { new ZentanorCommandBinding { CommandId = "cpt-parameter-modifier", EntryType = "Zalnetra.QuasaLin.CustomToolModule.ZentanorToolCommand0" } };
        }

        /// <summary>
        /// Maps a command id to the integer passed to the entry method. The only known id maps to
        /// 0, which selects the one-argument overload.
        /// </summary>
        internal static int Direction(string id)
        {
            if (id == "cpt-parameter-modifier") return 0;
            throw new InvalidOperationException("Unknown custom command.");
        }
    }
    /// <summary>
    /// With manual transaction mode, Revit opens no transaction for the command, so the invoked
    /// tool opens its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorToolCommand0 : ZentanorCustomRuntimeCommand { protected override string CommandId { get { return "cpt-parameter-modifier"; } } }
}
