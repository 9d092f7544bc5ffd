/*
 * Loads a hash-checked native Revit command runtime on demand and routes ribbon command calls into
 * it, under a host-driven module lifecycle. The host calls Start, which records the host and makes
 * this instance Current. Each generated command class, such as ZentanorToolCommand0, reads Current
 * and passes its Revit invocation to Execute. Execute loads and digest-checks the runtime assembly
 * on first use, then creates a new entry-type instance for every call. GetActivity and PrepareStop
 * ask the runtime's static quiescence hook whether it may be stopped, and Stop calls its static
 * stop hook before clearing the host and Current. Every identifier, path and digest comes from the
 * constants in ZentanorCustomBuildInfo.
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
    /// <summary>
    /// Bound to one host at a time. LoadRuntime sets runtime and entry together, and once loaded
    /// they stay set for the instance's lifetime, since Stop does not clear them.
    /// </summary>
    public sealed class ZentanorCustomToolModule : IZentanorModuleV1, IZentanorRibbonControlBindingV1
    {
        private IZentanorModuleHostV1 host;
        private Assembly runtime;
        private Type entry;
        private bool ownsStartup;
        private bool usedLegacyModeless;
        private byte[] pendingState;
        /// <summary>
        /// Static handle through which the command classes, which Revit creates itself, reach the
        /// started module. Stop clears it only if it still points to this instance, so a newer
        /// instance's registration survives an older one's stop.
        /// </summary>
        internal static ZentanorCustomToolModule Current;

        public ZentanorModuleDescriptor Descriptor
        {
            get
            {
                // A new descriptor is built on each read, and the minimum and maximum Revit year
                // hold the same value, so the module declares exactly one supported year.
                var d = new ZentanorModuleDescriptor();
                d.ModuleId = ZentanorCustomBuildInfo.ModuleId;
                d.Release = ZentanorCustomBuildInfo.Release;
                d.AssemblyIdentity = GetType().Assembly.FullName;
                d.RuntimeFamily = ZentanorCustomBuildInfo.RuntimeFamily;
                d.SurfaceSchemaSha256 = ZentanorCustomBuildInfo.SurfaceSchemaSha256;
                d.ContractVersion = 1;
                d.MinimumRevitYear = ZentanorCustomBuildInfo.RevitYear;
                d.MaximumRevitYear = ZentanorCustomBuildInfo.RevitYear;
                return d;
            }
        }

        public ZentanorCommandBinding[] Commands
        {
            get { return ZentanorCustomBuildInfo.Commands(); }
        }

        public void Start(IZentanorModuleHostV1 value)
        {
            if (value == null) throw new ArgumentNullException("value");
            // A second Start while already started is ignored and keeps the first host; Stop
            // clears host so that Start can bind again.
            if (host != null) return;
            host = value;
            Current = this;
        }

        public ZentanorModuleActivity GetActivity()
        {
            // Before the runtime is loaded there is nothing to wait for, so the hook is not
            // consulted.
            if (runtime == null) return ZentanorModuleActivity.Idle;
            if (usedLegacyModeless)
                return new ZentanorModuleActivity(false, true,
                    "This preserved legacy runtime has no verified cleanup hook; its update activates after Revit restarts.");
            // Quiescence is mandatory. A custom runtime that cannot
            // prove it is safe to unload cannot be updated in-session.
            if (!string.IsNullOrEmpty(ZentanorCustomBuildInfo.QuiescenceMethod))
            {
                try
                {
                    // The hook must be a public static parameterless method returning bool, and
                    // the type lookup throws if the type is absent. Any exception here, including
                    // one thrown by the hook itself, is reported as pending work rather than idle,
                    // so a runtime whose state can't be checked blocks the stop.
                    Type t = runtime.GetType(ZentanorCustomBuildInfo.QuiescenceType, true, false);
                    MethodInfo m = t.GetMethod(
                        ZentanorCustomBuildInfo.QuiescenceMethod,
                        BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null);
                    if (m == null || m.ReturnType != typeof(bool))
                        throw new MissingMethodException("A bool quiescence hook is required.");
                    if (!(bool)m.Invoke(null, null))
                        return new ZentanorModuleActivity(false, true,
                            "Finish or close the tool and wait for its pending Revit work to complete.");
                }
                catch (Exception ex)
                {
                    return new ZentanorModuleActivity(false, true,
                        "Tool cleanup could not be verified: " + ex.Message);
                }
            }
            return ZentanorModuleActivity.Idle;
        }

        public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            // An activation-failure cleanup or shutdown stop is accepted at once without consulting the tool.
            if (context.Reason == ZentanorModuleStopReason.ActivationFailureCleanup ||
                context.Reason == ZentanorModuleStopReason.RevitShutdown)
                return ZentanorModuleStopDecision.Ready();
            // For all other reasons the stop is accepted only when the activity shows neither busy
            // nor pending work; otherwise its detail text becomes the busy reason.
            ZentanorModuleActivity activity = GetActivity();
            if (!activity.IsBusy && !activity.HasPendingWork)
                return ZentanorModuleStopDecision.Ready();
            return ZentanorModuleStopDecision.Busy(activity.Detail);
        }

        public ZentanorModuleStateEnvelope ExportState()
        {
            // The payload is always empty, and the fields written here are exactly the values
            // ImportState checks, so an exported envelope passes ImportState unchanged.
            byte[] payload = new byte[0];
            var value = new ZentanorModuleStateEnvelope();
            value.ModuleId = ZentanorCustomBuildInfo.ModuleId;
            value.SchemaVersion = 1;
            value.Scope = "process-session";
            value.ScopeKey = "";
            value.Payload = payload;
            return value;
        }

        public void ImportState(ZentanorModuleStateEnvelope state)
        {
            // Rejects null, another module's id, another schema version, scope or scope key, a
            // null payload, or a payload over 16 * 1024 * 1024 = 16,777,216 bytes.
            if (state == null || state.ModuleId != ZentanorCustomBuildInfo.ModuleId ||
                state.SchemaVersion != 1 || state.Scope != "process-session" || state.ScopeKey != "" ||
                state.Payload == null || state.Payload.Length > 16 * 1024 * 1024)
                throw new InvalidDataException("The custom tool state envelope is invalid.");
            // After the size check, any non-empty payload is rejected too, so only an empty
            // payload is accepted.
            if (state.Payload.Length != 0) throw new InvalidDataException("This tool has no transient state schema.");
            pendingState = state.Payload.Length == 0 ? null : (byte[])state.Payload.Clone();
        }

        public void Stop(ZentanorModuleStopContext context)
        {
            // Stopping a module that was never started, or is already stopped, does nothing.
            if (host == null) return;
            bool wasRunning = runtime != null;
            if (runtime != null && !string.IsNullOrEmpty(ZentanorCustomBuildInfo.StopMethod))
            {
                object done = Call(ZentanorCustomBuildInfo.StopMethod, Type.EmptyTypes, new object[0]);
                // A false result from the stop hook throws and leaves host and Current set. A true
                // result, a void hook (null) or any other non-bool result counts as success.
                if (done is bool && !(bool)done)
                    throw new InvalidOperationException("Custom tool cleanup is incomplete.");
            }
            ownsStartup = false;
            host = null;
            if (object.ReferenceEquals(Current, this)) Current = null;
        }

        public void BindRibbonControl(string commandId, object control)
        {
        }

        /// <summary>Per-command native execution with the invocation's
        /// own <see cref="ExternalCommandData"/> (never cached).</summary>
        internal Result Execute(string commandId, ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Requires a started module and the invocation's Revit application. Each call creates
            // a fresh entry-type instance, so no command object is shared between invocations.
            if (host == null || data == null ||
                data.Application == null) throw new InvalidOperationException("The active custom tool host is unavailable.");
            LoadRuntime();
            IExternalCommand command = Activator.CreateInstance(entry) as IExternalCommand;
            // Activator needs a public parameterless constructor; the as-cast yields null when the
            // entry type does not implement IExternalCommand.
            if (command == null) throw new InvalidDataException("Invalid custom native command.");
            return command.Execute(data, ref message, elements);
        }

        private void LoadRuntime()
        {
            if (runtime != null) return;
            string moduleDir = Path.GetDirectoryName(GetType().Assembly.Location);
            string relative = ZentanorCustomBuildInfo.RuntimeFile;
            // Checked before combining: "runtime/x.dll" passes, while "../x.dll" or "C:x.dll"
            // fails.
            if (Path.IsPathRooted(relative) || relative.Contains("..") || relative.IndexOf(':') >= 0)
                throw new InvalidDataException("Invalid custom runtime path.");
            // The runtime is loaded only after SHA-256 verification,
            // and only from inside this module's own folder.
            string full = Path.GetFullPath(Path.Combine(moduleDir,
                relative.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator stops a sibling folder whose name merely begins with the
            // module folder's name from passing the prefix check; case is ignored.
            if (!full.StartsWith(Path.GetFullPath(moduleDir) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Runtime escapes its signed package.");
            Verify(full, ZentanorCustomBuildInfo.RuntimeSha256);
            // A same-named assembly already loaded in the process
            // must match the verified digest as well.
            string identity = System.Reflection.AssemblyName.GetAssemblyName(full).FullName;
            // A match here must hash to the same digest. A matching assembly with an empty
            // Location makes Verify throw.
            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
                if (loaded.FullName == identity)
                    Verify(loaded.Location, ZentanorCustomBuildInfo.RuntimeSha256);
            Assembly asm = Assembly.LoadFrom(full);
            // The Location of the assembly LoadFrom actually returned is hashed as well, so the
            // bound file is the one that gets checked.
            Verify(asm.Location, ZentanorCustomBuildInfo.RuntimeSha256);
            Type t = asm.GetType(ZentanorCustomBuildInfo.EntryType, true, false);
            // Commit only after every step -- digest, loaded-instance
            // binding, entry type -- has verified, so a throwing probe
            // can never leave a half-bound runtime.
            runtime = asm;
            entry = t;
        }

        private object Call(string name, Type[] signature, object[] args)
        {
            // Relies on entry being set, which holds whenever runtime is non-null. The method must
            // be public static with exactly the given parameter types, and exceptions it throws
            // come back wrapped in TargetInvocationException.
            Type t = entry;
            MethodInfo m = t.GetMethod(name, BindingFlags.Public | BindingFlags.Static,
                null, signature, null);
            if (m == null) throw new MissingMethodException(t.FullName, name);
            return m.Invoke(null, args);
        }

        /// <summary>The Revit-owned controlled application the host
        /// supplies at startup.</summary>
        private UIControlledApplication StartupApplication()
        {
            // Yields null rather than throwing when the host has no such service or returns
            // another type.
            return host.GetService("revit.ui-controlled-application", 1) as UIControlledApplication;
        }

        /// <summary>The session-object identity service for opaque
        /// Document / UIView / element handles.</summary>
        private IZentanorSessionObjectIdentityV1 IdentityService()
        {
            // Unlike StartupApplication, a missing or mistyped service throws here.
            var service = host.GetService("zentanor.session-object-identity.v1", 1) as IZentanorSessionObjectIdentityV1;
            if (service == null)
                throw new InvalidOperationException("Session object identity service is unavailable.");
            return service;
        }

        private static void Verify(string path, string expected)
        {
            // The expected digest must be exactly 64 characters, the length of a SHA-256 hex
            // string.
            if (string.IsNullOrEmpty(path) || expected == null || expected.Length != 64)
                throw new InvalidDataException("The runtime has no verifiable file.");
            // FileShare.Read makes the open fail while another handle holds the file for writing.
            // BitConverter gives uppercase hex with dashes, which are removed, and the comparison
            // is case-sensitive, so the expected digest must be uppercase.
            using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var hash = System.Security.Cryptography.SHA256.Create())
                if (BitConverter.ToString(hash.ComputeHash(s)).Replace("-", "") != expected)
                    throw new InvalidDataException("Custom runtime digest mismatch.");
        }
    }

    /// <summary>
    /// Base for the generated command classes. It turns every exception into Result.Failed with the
    /// message set, so no exception reaches Revit.
    /// </summary>
    public abstract class ZentanorCustomRuntimeCommand : IExternalCommand
    {
        /// <summary>The command's surface-schema binding id, supplied
        /// per generated command.</summary>
        protected abstract string CommandId { get; }

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            try
            {
                ZentanorCustomToolModule module = ZentanorCustomToolModule.Current;
                if (module == null) throw new InvalidOperationException("The custom module is not active.");
                // Neither the invocation's own ExternalCommandData nor
                // its message/elements object is cached, so every call
                // uses only its own references.
                return module.Execute(CommandId, data, ref message, elements);
            }
            catch (TargetInvocationException ex)
            {
                // For an exception wrapped by reflection, such as a constructor failure inside
                // Activator.CreateInstance, this reports the inner message, or the wrapper's own
                // when there is no inner exception.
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

    /// <summary>
    /// Constants for one packaged tool. The ids used in Commands and Direction must match the
    /// CommandId of the command classes declared below.
    /// </summary>
    internal static class ZentanorCustomBuildInfo
    {
internal const string ModuleId = "cpt-animation";
internal const string Release = "0.1.5";
internal const string RuntimeFamily = "netfx";
internal const string SurfaceSchemaSha256 = "D4937C6E678C11C1B948691B2FD0E52C48A31404E7F03BDB7959C53A8DA0935A";
internal const string RuntimeFile = "runtime/Zalnetra.Animation_0_1_5.dll";
internal const string RuntimeSha256 = "613CE21EF6E98FD875B3D812FBB0EC0734CE9D25489FE22D61ED2A4164BD06CF";
internal const string EntryType = "Zalnetra.JalveLio.Animation.AnimationCommand";
internal const string EntryMethod = "Execute";
internal const string Kind = "native";
internal const string QuiescenceType = "Zalnetra.JalveLio.Animation.AnimationCommand";
internal const string QuiescenceMethod = "IsQuiescent";
internal const string StopMethod = "StopInApiContext";
internal const int RevitYear = 2019;

        /// <summary>
        /// Each binding's EntryType must name a command class declared here, such as
        /// ZentanorToolCommand0.
        /// </summary>
        internal static ZentanorCommandBinding[] Commands()
        {
            // Exactly one binding is declared, and its EntryType is the full name of
            // ZentanorToolCommand0.
            return new[] { new ZentanorCommandBinding {
                CommandId = "cpt-animation-run",
                EntryType = "Zalnetra.QuasaLin.CustomToolModule.ZentanorToolCommand0"
            } };
        }

        /// <summary>
        /// Maps a command id to its index, e.g. "cpt-animation-run" gives 0, matching the 0 suffix
        /// of ZentanorToolCommand0; any other id throws.
        /// </summary>
        internal static int Direction(string id)
        {
            switch (id)
            {
            case "cpt-animation-run": return 0;
            default: throw new InvalidOperationException("Unknown custom command.");
            }
        }
    }

    /// <summary>
    /// With manual mode, Revit opens no transaction around the command, so transactions are left to
    /// the runtime command it forwards to.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorToolCommand0 : ZentanorCustomRuntimeCommand
    {
        protected override string CommandId { get { return "cpt-animation-run"; } }
    }
}
