/*
 * Adapts a separately built tool assembly to the module host so that a Revit ribbon command can
 * run it. The host calls Start, which records the host and publishes the instance through the
 * static Current field. A Revit command derived from ZentanorCustomRuntimeCommand then reaches
 * Current, which on first use finds the runtime DLL under the module's own directory, checks its
 * SHA-256 digest, loads it and invokes its static entry method by reflection. Before a stop,
 * GetActivity and PrepareStop ask the loaded runtime whether it is idle, and Stop asks it to clean
 * up before clearing the host and Current.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.Creation;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.CustomToolModule
{
    public sealed class ZentanorCustomToolModule : IZentanorModuleV1, IZentanorRibbonControlBindingV1
    {
        /// <summary>
        /// Set by the first Start and cleared by Stop; Execute refuses to run while it is null.
        /// </summary>
        IZentanorModuleHostV1 host;
        /// <summary>
        /// Stays null until the first Execute loads the runtime; LoadRuntime returns early once it
        /// is set, so each instance loads it at most once. Stop does not clear it.
        /// </summary>
        Assembly runtime;
        Type entry;
        bool ownsStartup;
        bool usedLegacyModeless;
        byte[] pendingState;
        /// <summary>
        /// Shared entry point for the command classes: Start sets it, and Stop clears it only if it
        /// still points at this instance.
        /// </summary>
        internal static ZentanorCustomToolModule Current;
        public ZentanorModuleDescriptor Descriptor
        {
            get
            {
                // A new descriptor is built on each read; the minimum and maximum Revit years are
                // equal, so only Revit 2026 is accepted.
                return new ZentanorModuleDescriptor
                {
                    ModuleId = "cpt-mirror-check",
                    Release = "0.1.2",
                    AssemblyIdentity = GetType().Assembly.FullName,
                    RuntimeFamily = "net8",
                    SurfaceSchemaSha256 = "406BA31C4156DD5EDBF53F11E3A7DC60A32A5337A58B4DDC1FF221962F3E6002",
                    ContractVersion = 1,
                    MinimumRevitYear = 2026,
                    MaximumRevitYear = 2026
                };
            }
        }
        public ZentanorCommandBinding[] Commands { get { return ZentanorCustomBuildInfo.Commands(); } }
        public void Start(IZentanorModuleHostV1 value)
        {
            if (value == null) throw new ArgumentNullException("value");
            // A second Start keeps the first host and ignores the new one.
            if (host != null) return;
            host = value;
            Current = this;
        }
        public ZentanorModuleActivity GetActivity()
        {
            // Before the runtime is loaded, no tool work can be running.
            if (runtime == null) return ZentanorModuleActivity.Idle;
            if (usedLegacyModeless)
                return new ZentanorModuleActivity(false, true,
                    "This preserved legacy runtime has no verified cleanup hook; its update activates after Revit restarts.");
            if (!string.IsNullOrEmpty("IsQuiescent"))
            {
                try
                {
                    // Looks up the quiescence hook by name on the entry type. With throwOnError
                    // set, a missing type throws, and the catch below reports that exception.
                    MethodInfo method = runtime.GetType(
                        "Zalnetra.JalveLio.MirrorCheck.MirrorCheckCommand",
                        true, false).GetMethod(
                        "IsQuiescent",
                        BindingFlags.Static | BindingFlags.Public,
                        null,
                        Type.EmptyTypes,
                        null);
                    if (method == null || method.ReturnType != typeof(bool))
                        throw new MissingMethodException(
                            "A bool quiescence hook is required.");
                    // A false answer from the hook means the tool is still working, so PrepareStop
                    // will answer Busy.
                    if (!(bool)method.Invoke(null, null))
                        return new ZentanorModuleActivity(false, true,
                            "Finish or close the tool and wait for its pending Revit work to complete.");
                }
                catch (Exception error)
                {
                    // Any failure, including an exception thrown inside the hook, is reported as
                    // pending work, so the stop is held back rather than allowed.
                    return new ZentanorModuleActivity(false, true,
                        "Tool cleanup could not be verified: " + error.Message);
                }
            }
            return ZentanorModuleActivity.Idle;
        }
        public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            // On shutdown or activation-failure cleanup the stop goes ahead without asking the tool
            // whether it is idle.
            if (context.Reason == ZentanorModuleStopReason.RevitShutdown ||
                context.Reason == ZentanorModuleStopReason.ActivationFailureCleanup)
                return ZentanorModuleStopDecision.Ready();
            // Outside shutdown and activation-failure cleanup, either flag makes the stop Busy,
            // with the activity's detail text as the reason.
            ZentanorModuleActivity activity = GetActivity();
            if (!activity.IsBusy && !activity.HasPendingWork)
                return ZentanorModuleStopDecision.Ready();
            return ZentanorModuleStopDecision.Busy(activity.Detail);
        }
        public ZentanorModuleStateEnvelope ExportState()
        {
            // The tool keeps no transient state, so the exported payload is always empty.
            byte[] payload = new byte[0];
            return new ZentanorModuleStateEnvelope
            {
                ModuleId = "cpt-mirror-check",
                SchemaVersion = 1,
                Scope = "process-session",
                ScopeKey = string.Empty,
                Payload = payload
            };
        }
        public void ImportState(ZentanorModuleStateEnvelope state)
        {
            // Every identity field must match exactly what ExportState writes, and the payload
            // must be non-null and at most 16777216 bytes.
            if (state == null ||
                !String.Equals(state.ModuleId, "cpt-mirror-check", StringComparison.Ordinal) ||
                state.SchemaVersion != 1 ||
                !String.Equals(state.Scope, "process-session", StringComparison.Ordinal) ||
                state.ScopeKey != string.Empty ||
                state.Payload == null || state.Payload.Length > 16777216)
                throw new InvalidDataException("The custom tool state envelope is invalid.");
            // Only empty payloads pass this check, so pendingState is always left null after a
            // successful import.
            if (state.Payload.Length != 0)
                throw new InvalidDataException("This tool has no transient state schema.");
            pendingState = state.Payload.Length == 0 ? null : (byte[])state.Payload.Clone();
        }
        public void Stop(ZentanorModuleStopContext context)
        {
            // Calling Stop before Start, or a second time, does nothing.
            if (host == null) return;
            if (runtime != null) Debug.Assert(ownsStartup || usedLegacyModeless || !runtime.IsCollectible);
            // When the runtime is loaded, its cleanup hook runs first. A false result, or a
            // missing method, throws before host and Current are cleared, so the module stays
            // active.
            if (runtime != null && !string.IsNullOrEmpty("StopInApiContext"))
            {
                object result = Call("StopInApiContext", Type.EmptyTypes);
                if (result is bool && !(bool)result) throw new InvalidOperationException("Custom tool cleanup is incomplete.");
            }
            ownsStartup = false;
            host = null;
            if (object.ReferenceEquals(Current, this)) Current = null;
        }
        public void BindRibbonControl(string commandId, object control)
        {
        }
        internal Result Execute(string commandId, ExternalCommandData data,
            ref string message, ElementSet elements)
        {
            IZentanorModuleHostV1 activeHost = host;
            if (activeHost == null || data == null || data.Application == null)
                throw new InvalidOperationException("The active custom tool host is unavailable.");
            // The runtime is loaded lazily, so the first command run pays the cost of verifying
            // and loading it.
            LoadRuntime();
            // Direction returns 0 for the one known command id and throws for any other id.
            int direction = ZentanorCustomBuildInfo.Direction(commandId);
            // A direction of 0 selects the one-argument overload; any other value would be passed
            // as an extra int argument.
            if (direction == 0)
                Call("RunFromPyRevit", new Type[] { typeof(UIApplication) }, data.Application);
            else
                Call("RunFromPyRevit",
                    new Type[] { typeof(UIApplication), typeof(int) },
                    data.Application, direction);
            // Success is reported whenever the call returns without throwing; the runtime's return
            // value is ignored.
            return Result.Succeeded;
        }
        void LoadRuntime()
        {
            if (runtime != null) return;
            string moduleRoot = Path.GetDirectoryName(GetType().Assembly.Location);
            string runtimeFile = "runtime/Zalnetra.MirrorCheck_0_1_2.dll";
            // Rooted paths, parent segments and colons are rejected before the path is combined
            // with the module root.
            if (Path.IsPathRooted(runtimeFile) || runtimeFile.Contains("..") ||
                runtimeFile.IndexOf(':') >= 0)
                throw new InvalidDataException("Invalid custom runtime path.");
            string runtimePath = Path.GetFullPath(Path.Combine(moduleRoot,
                runtimeFile.Replace('/', Path.DirectorySeparatorChar)));
            string normalizedRoot = Path.GetFullPath(moduleRoot);
            // After normalizing, the runtime must lie strictly below the root. The appended
            // separator keeps a sibling folder from matching: with root C:\m, C:\mx\a.dll fails
            // while C:\m\runtime\a.dll passes.
            if (!runtimePath.StartsWith(normalizedRoot + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Runtime escapes its signed package.");
            // The digest is checked before the file's assembly name is read.
            Verify(runtimePath, "C55E7226AD30CA8584714BDD4BC227FDE7FC653183AEF2C8C73BB0DE8B2227A3");
            string runtimeIdentity = AssemblyName.GetAssemblyName(runtimePath).FullName;
            // Any assembly already loaded under the same full name must also match the digest.
            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
                if (loaded.FullName == runtimeIdentity)
                    Verify(loaded.Location, "C55E7226AD30CA8584714BDD4BC227FDE7FC653183AEF2C8C73BB0DE8B2227A3");
            // Clearing CodeBase leaves only name fields for ReferenceMatchesDefinition to compare.
            AssemblyName requested = new AssemblyName(runtimeIdentity);
            requested.CodeBase = null;
            int existing = 0;
            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
                if (AssemblyName.ReferenceMatchesDefinition(requested, new AssemblyName(loaded.FullName)))
                    ++existing;
            // If any loaded assembly matches the runtime's identity, the load is refused instead
            // of adding a second copy.
            if (existing != 0) throw new InvalidDataException("Refusing duplicate runtime assembly identity.");
            Assembly loadedRuntime = Assembly.LoadFrom(runtimePath);
            // The file at the location the loaded assembly reports must also match the same
            // digest.
            Verify(loadedRuntime.Location, "C55E7226AD30CA8584714BDD4BC227FDE7FC653183AEF2C8C73BB0DE8B2227A3");
            // The fields are assigned only after the entry type resolves, so a missing type leaves
            // runtime null.
            Type type = loadedRuntime.GetType(
                "Zalnetra.JalveLio.MirrorCheck.MirrorCheckCommand",
                true, false);
            runtime = loadedRuntime;
            entry = type;
        }
        /// <summary>
        /// Finds a public static method on the entry type by exact parameter types and invokes it
        /// with no target. It needs LoadRuntime to have set entry first. Exceptions from the target
        /// arrive wrapped in TargetInvocationException.
        /// </summary>
        object Call(string name, Type[] signature, params object[] args)
        {
            Type type = entry;
            string methodName = name;
            BindingFlags flags = BindingFlags.Static | BindingFlags.Public;
            MethodInfo method = type.GetMethod(methodName, flags, null, signature, null);
            if (method == null)
                throw new MissingMethodException(type.FullName, name);
            return method.Invoke(null, args);
        }
        UIControlledApplication StartupApplication()
        {
            // Returns null when the host's service is not a UIControlledApplication.
            return host.GetService("revit.ui-controlled-application", 1) as UIControlledApplication;
        }
        IZentanorSessionObjectIdentityV1 IdentityService()
        {
            // Unlike StartupApplication, this throws when the host has no such service.
            IZentanorSessionObjectIdentityV1 service = host.GetService("zentanor.session-object-identity.v1", 1) as IZentanorSessionObjectIdentityV1;
            if (service == null) throw new InvalidOperationException("Session object identity service is unavailable.");
            return service;
        }
        /// <summary>
        /// BitConverter produces uppercase hex with dashes. After the dashes are removed, an
        /// ordinal comparison is made, so the expected value must be 64 uppercase hex characters.
        /// </summary>
        static void Verify(string path, string expected)
        {
            if (string.IsNullOrEmpty(path) || expected == null || expected.Length != 64)
                throw new InvalidDataException("The runtime has no verifiable file.");
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create())
            {
                string digest = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
                if (digest != expected)
                    throw new InvalidDataException("Custom runtime digest mismatch.");
            }
        }
}

/// <summary>
/// Revit external command that forwards to the active module, giving each subclass its own command
/// id.
/// </summary>
public abstract class ZentanorCustomRuntimeCommand : IExternalCommand
{
    protected abstract string CommandId { get; }
    public Result Execute(ExternalCommandData data, ref string message,
        ElementSet elements)
    {
        try
        {
            // Null until the host calls Start, and again after Stop.
            ZentanorCustomToolModule module = ZentanorCustomToolModule.Current;
            if (module == null) throw new InvalidOperationException("The custom module is not active.");
            return module.Execute(this.CommandId, data, ref message, elements);
        }
        catch (TargetInvocationException error)
        {
            // Reflection wraps the runtime's own exceptions, so the inner message is shown to the
            // user when there is one.
            message = (error.InnerException ?? error).Message;
            return Result.Failed;
        }
        catch (Exception error)
        {
            // Any other failure becomes a Failed result with a message instead of propagating into
            // Revit.
            message = error.Message;
            return Result.Failed;
        }
    }
}

/// <summary>
/// Build-time constants for this package; ModuleId links the command binding, Direction and
/// ZentanorToolCommand0.
/// </summary>
static class ZentanorCustomBuildInfo
{
    internal const string ModuleId = "cpt-mirror-check";
    internal const string Release = "0.1.2";
    internal const string RuntimeFamily = "net8";
    internal const string SurfaceSchemaSha256 = "406BA31C4156DD5EDBF53F11E3A7DC60A32A5337A58B4DDC1FF221962F3E6002";
    internal const string RuntimeFile = "runtime/Zalnetra.MirrorCheck_0_1_2.dll";
    internal const string RuntimeSha256 = "C55E7226AD30CA8584714BDD4BC227FDE7FC653183AEF2C8C73BB0DE8B2227A3";
    internal const string EntryType = "Zalnetra.JalveLio.MirrorCheck.MirrorCheckCommand";
    internal const string EntryMethod = "RunFromPyRevit";
    internal const string Kind = "static";
    internal const string QuiescenceType = "Zalnetra.JalveLio.MirrorCheck.MirrorCheckCommand";
    internal const string QuiescenceMethod = "IsQuiescent";
    internal const string StopMethod = "StopInApiContext";
    internal const int RevitYear = 2026;
    /// <summary>
    /// Exactly one binding, which maps the module id to the command class by its full type name.
    /// </summary>
    internal static ZentanorCommandBinding[] Commands()
    {
        return new ZentanorCommandBinding[]
        {
            new ZentanorCommandBinding { CommandId = ModuleId, EntryType = "Zalnetra.QuasaLin.CustomToolModule.ZentanorToolCommand0" }
        };
    }
    internal static int Direction(string id)
    {
        // The sole command maps to direction 0.
        if (String.Equals(id, ModuleId, StringComparison.Ordinal)) return 0;
        throw new InvalidOperationException("Unknown custom command.");
    }
}

/// <summary>
/// With manual transaction mode, Revit opens no transaction around the command, so the runtime must
/// manage its own.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class ZentanorToolCommand0 : ZentanorCustomRuntimeCommand
{
    /// <summary>
    /// Must equal ZentanorCustomBuildInfo.ModuleId, or Direction throws for this command.
    /// </summary>
    protected override string CommandId { get { return "cpt-mirror-check"; } }
    /// <summary>
    /// Revit creates external command objects through a public parameterless constructor.
    /// </summary>
    public ZentanorToolCommand0() { }
}
}
