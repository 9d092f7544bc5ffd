/*
 * Connects a custom Revit tool to a module host. The host calls Start to hand over its service
 * object, which also makes this instance the one that command classes reach through the static
 * Current field. When Revit runs the ribbon command, ZentanorToolCommand0 passes its command id
 * through the abstract base class to Execute. On first use, Execute loads the tool's runtime
 * assembly, checking that its path stays under this assembly's folder and that its SHA-256 digest
 * matches a fixed value, then invokes the entry method by reflection. GetActivity and PrepareStop
 * decide whether a stop may proceed, and Stop clears host and Current.
 */
using System;
using System.IO;
using System.Reflection;
using Zalnetra.QuasaLin.Modules;
using System.Security.Cryptography;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace Zalnetra.QuasaLin.CustomToolModule
{
    public sealed class ZentanorCustomToolModule : IZentanorModuleV1, IZentanorRibbonControlBindingV1
    {
        /// <summary>
        /// Set by Start and cleared by Stop; while it is null, Execute refuses to run.
        /// </summary>
        private IZentanorModuleHostV1 host;
        /// <summary>
        /// Assigned together with entry, and only after every digest check in LoadRuntime passes,
        /// so a non-null runtime means Call has a usable entry type.
        /// </summary>
        private Assembly runtime;
        private Type entry;
        private bool ownsStartup;
        private bool usedLegacyModeless;
        private byte[] pendingState;
        /// <summary>
        /// Revit creates command objects itself, so they reach the started module through this
        /// field; Stop clears it only while it still points at this instance.
        /// </summary>
        internal static ZentanorCustomToolModule Current;

        /// <summary>
        /// A new descriptor is built on each read; its id, release and schema digest repeat the
        /// ZentanorCustomBuildInfo constants, and the year range 2022 to 2022 matches RevitYear.
        /// </summary>
        public ZentanorModuleDescriptor Descriptor
        {
            get
            {
                return new ZentanorModuleDescriptor
                {
                    ModuleId = "cpt-datum-heads", Release = "0.2.2",
                    AssemblyIdentity = GetType().Assembly.FullName,
                    RuntimeFamily = "netfx",
                    SurfaceSchemaSha256 = "988E396417E18EC530262F07A82B438CC9B9EB51D92AEF8EDC852020AC08FEF0",
                    ContractVersion = 1, MinimumRevitYear = 2022, MaximumRevitYear = 2022
                };
            }
        }

        /// <summary>
        /// Yields one binding, which maps the id "cpt-datum-heads" to the full name of
        /// ZentanorToolCommand0.
        /// </summary>
        public ZentanorCommandBinding[] Commands { get { return ZentanorCustomBuildInfo.Commands(); } }

        public void Start(IZentanorModuleHostV1 value)
        {
            if (value == null) throw new ArgumentNullException("value");
            // A second Start is ignored, so the first host stays and Current is not reassigned.
            if (host != null) return;
            host = value;
            Current = this;
        }

        public ZentanorModuleActivity GetActivity()
        {
            // Until the runtime is loaded, no tool code has run, so the module reports idle.
            if (runtime == null) return ZentanorModuleActivity.Idle;
            if (usedLegacyModeless)
                return new ZentanorModuleActivity(false, true, "This preserved legacy runtime has no verified cleanup hook; its update activates after Revit restarts.");
            if (!String.IsNullOrEmpty(""))
            {
                try
                {
                    Type type = runtime.GetType("", true, false);
                    MethodInfo method = type.GetMethod("", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                    if (method == null || method.ReturnType != typeof(bool))
                        throw new MissingMethodException("A bool quiescence hook is required.");
                    if (!(bool)method.Invoke(null, null))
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
            // Upgrade and Revit shutdown go ahead without asking the tool; any other reason stops
            // only when GetActivity reports neither busy nor pending work.
            if (context.Reason == ZentanorModuleStopReason.Upgrade ||
                context.Reason == ZentanorModuleStopReason.RevitShutdown)
                return ZentanorModuleStopDecision.Ready();
            ZentanorModuleActivity activity = GetActivity();
            return activity.IsBusy || activity.HasPendingWork ?
                ZentanorModuleStopDecision.Busy(activity.Detail) : ZentanorModuleStopDecision.Ready();
        }

        public ZentanorModuleStateEnvelope ExportState()
        {
            // The payload is always empty, which matches ImportState's rejection of any non-empty
            // payload.
            byte[] bytes = new byte[0];
            return new ZentanorModuleStateEnvelope
            {
                ModuleId = "cpt-datum-heads", SchemaVersion = 1,
                Scope = "process-session", ScopeKey = "",
                Payload = bytes
            };
        }

        public void ImportState(ZentanorModuleStateEnvelope state)
        {
            // Every field must equal what ExportState writes; for example, a 1-byte payload passes
            // this check, including the 16 MiB (16,777,216 byte) cap, and is then rejected by the
            // next one.
            if (state == null || state.ModuleId != "cpt-datum-heads" ||
                state.SchemaVersion != 1 || state.Scope != "process-session" ||
                state.ScopeKey != "" || state.Payload == null || state.Payload.Length > 16 * 1024 * 1024)
                throw new InvalidDataException("The custom tool state envelope is invalid.");
            if (state.Payload.Length != 0)
                throw new InvalidDataException("This tool has no transient state schema.");
            pendingState = state.Payload.Length == 0 ? null : (byte[])state.Payload.Clone();
        }

        public void Stop(ZentanorModuleStopContext context)
        {
            // Stopping an instance that was never started, or was already stopped, returns at
            // once.
            if (host == null) return;
            if (runtime != null && !String.IsNullOrEmpty(""))
            {
                object result = Call("", Type.EmptyTypes, new object[0]);
                if (result is bool && !(bool)result)
                    throw new InvalidOperationException("Custom tool cleanup is incomplete.");
            }
            // With host cleared, later Execute calls on this instance throw until Start runs
            // again.
            ownsStartup = false;
            host = null;
            if (ReferenceEquals(Current, this)) Current = null;
        }

        /// <summary>
        /// Accepts any command id and control and does nothing with them.
        /// </summary>
        public void BindRibbonControl(string commandId, object control)
        {
        }

        /// <summary>
        /// Called by ZentanorCustomRuntimeCommand.Execute. Direction selects the overload: 0 calls
        /// EntryMethod(UIApplication), and any other value calls EntryMethod(UIApplication, int).
        /// For "cpt-datum-heads" the value is 0, so the single-argument form runs.
        /// </summary>
        internal Result Execute(string commandId, ExternalCommandData data, ref string message, ElementSet elements)
        {
            if (host == null || data == null || data.Application == null)
                throw new InvalidOperationException("The active custom tool host is unavailable.");
            LoadRuntime();
            int direction = ZentanorCustomBuildInfo.Direction(commandId);
            if (direction == 0) Call(ZentanorCustomBuildInfo.EntryMethod, new[] { typeof(UIApplication) }, new object[] { data.Application });
            else Call(ZentanorCustomBuildInfo.EntryMethod, new[] { typeof(UIApplication), typeof(int) }, new object[] { data.Application, direction });
            // Succeeded is returned whenever the invocation does not throw; the entry method's
            // return value is discarded.
            return Result.Succeeded;
        }

        private void LoadRuntime()
        {
            // The runtime loads at most once per instance; later calls reuse runtime and entry.
            if (runtime != null) return;
            string directory = Path.GetDirectoryName(GetType().Assembly.Location);
            string relative = ZentanorCustomBuildInfo.RuntimeFile;
            // Rooted paths, any "..", and colons are rejected before combining;
            // "runtime/Zalnetra.DatumHeads.0_2_2.dll" passes.
            if (Path.IsPathRooted(relative) || relative.Contains("..") || relative.IndexOf(':') >= 0)
                throw new InvalidDataException("Invalid custom runtime path.");
            string path = Path.GetFullPath(Path.Combine(directory, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The appended separator stops a sibling folder that shares the prefix, such as
            // "C:\Addins" against "C:\AddinsX", from matching. Case is ignored, as it is in
            // Windows paths.
            if (!path.StartsWith(Path.GetFullPath(directory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Runtime escapes its signed package.");
            // The file on disk is checked before its assembly name is read.
            Verify(path, "C3F2A46B78E03DEADCDCF4376F2A514C1EAE3BF33EAD6466910D0C52FEBA3A52");
            string name = AssemblyName.GetAssemblyName(path).FullName;
            // LoadFrom returns an already loaded assembly of the same identity even when it comes
            // from another path, so that assembly's file is checked as well.
            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
                if (loaded.FullName == name) Verify(loaded.Location, "C3F2A46B78E03DEADCDCF4376F2A514C1EAE3BF33EAD6466910D0C52FEBA3A52");
            Assembly candidate = Assembly.LoadFrom(path);
            // This checks the file the returned assembly was actually loaded from.
            Verify(candidate.Location, "C3F2A46B78E03DEADCDCF4376F2A514C1EAE3BF33EAD6466910D0C52FEBA3A52");
            // A missing type throws here, which leaves runtime unset so that the next Execute
            // attempts the whole load again.
            Type candidateEntry = candidate.GetType("Zalnetra.LevelBubbleControl.DatumHeadsCommand", true, false);
            runtime = candidate;
            entry = candidateEntry;
        }

        /// <summary>
        /// Finds a public static method whose parameter types match signature exactly, then invokes
        /// it with no target. This requires LoadRuntime to have set entry first. Exceptions thrown
        /// inside the tool arrive wrapped in TargetInvocationException.
        /// </summary>
        private object Call(string name, Type[] signature, object[] args)
        {
            Type type = entry;
            MethodInfo method = type.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, signature, null);
            if (method == null) throw new MissingMethodException(type.FullName, name);
            return method.Invoke(null, args);
        }

        private UIControlledApplication StartupApplication()
        {
            return host.GetService("revit.ui-controlled-application", 1) as UIControlledApplication;
        }

        private IZentanorSessionObjectIdentityV1 IdentityService()
        {
            IZentanorSessionObjectIdentityV1 service = host.GetService("zentanor.session-object-identity.v1", 1) as IZentanorSessionObjectIdentityV1;
            if (service == null) throw new InvalidOperationException("Session object identity service is unavailable.");
            return service;
        }

        /// <summary>
        /// Hashes the whole file with SHA-256 and formats the result as uppercase hex without
        /// dashes, then compares ordinally. The expected value must therefore be 64 uppercase hex
        /// characters, and a lowercase one never matches.
        /// </summary>
        private static void Verify(string path, string expected)
        {
            if (String.IsNullOrEmpty(path) || expected == null || expected.Length != 64)
                throw new InvalidDataException("The runtime has no verifiable file.");
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create())
                if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") != expected)
                    throw new InvalidDataException("Custom runtime digest mismatch.");
        }
    }

    /// <summary>
    /// Revit instantiates the command, so it finds the module through Current. Every exception
    /// becomes Result.Failed, with its text in message for Revit to show.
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
                // The inner exception carries the tool's own error, not the text of the reflection
                // wrapper.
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
    /// Fixed values for this one tool; the module class repeats several of them as literals,
    /// including the id, the digest and the entry type name.
    /// </summary>
    internal static class ZentanorCustomBuildInfo
    {
        internal const string ModuleId = "cpt-datum-heads";
        internal const string Release = "0.2.2";
        internal const string RuntimeFamily = "netfx";
        internal const string SurfaceSchemaSha256 = "988E396417E18EC530262F07A82B438CC9B9EB51D92AEF8EDC852020AC08FEF0";
        internal const string RuntimeFile = "runtime/Zalnetra.DatumHeads.0_2_2.dll";
        internal const string RuntimeSha256 = "C3F2A46B78E03DEADCDCF4376F2A514C1EAE3BF33EAD6466910D0C52FEBA3A52";
        internal const string EntryType = "Zalnetra.LevelBubbleControl.DatumHeadsCommand";
        internal const string EntryMethod = "RunFromPyRevit";
        internal const string Kind = "static";
        internal const string QuiescenceType = "";
        internal const string QuiescenceMethod = "";
        internal const string StopMethod = "";
        internal const int RevitYear = 2022;

        internal static ZentanorCommandBinding[] Commands()
        {
            return new[] {
                new ZentanorCommandBinding { CommandId = "cpt-datum-heads", EntryType = "Zalnetra.QuasaLin.CustomToolModule.ZentanorToolCommand0" }
            };
        }

        /// <summary>
        /// Only the module id is known and yields 0. Any other id throws, and the command base
        /// class turns that into Failed.
        /// </summary>
        internal static int Direction(string id)
        {
            switch (id)
            {
                case ModuleId:
                    return 0;
                default:
                    throw new InvalidOperationException("Unknown custom command.");
            }
        }
    }

    /// <summary>
    /// Manual mode means Revit opens no transaction around the command. CommandId matches the
    /// binding id, so Direction returns 0.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorToolCommand0 : ZentanorCustomRuntimeCommand { protected override string CommandId { get { return "cpt-datum-heads"; } } }
}
