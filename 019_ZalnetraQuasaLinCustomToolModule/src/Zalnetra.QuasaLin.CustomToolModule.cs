/*
 * Runs one Revit command whose code lives in a separate runtime assembly, loaded on first use only
 * after its file matches a built-in SHA-256 digest. Start stores the host and publishes the module
 * through the static Current field. The ribbon command class reads Current and forwards its
 * command id to Execute, which loads the runtime, maps the id to a direction value and calls a
 * public static entry method by reflection. Stop clears the host and Current, so commands issued
 * afterwards report failure instead of running.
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
        /// Set once by Start and cleared by Stop; while it is null, Execute refuses to run and Stop
        /// does nothing.
        /// </summary>
        private IZentanorModuleHostV1 host;
        private Assembly runtime;
        private Type entry;
        private bool ownsStartup;
        private bool usedLegacyModeless;
        private byte[] pendingState;
        /// <summary>
        /// Command instances reach the active module only through this field; Stop clears it only
        /// if it still points to this instance.
        /// </summary>
        internal static ZentanorCustomToolModule Current;
        public ZentanorModuleDescriptor Descriptor
        {
            get
            {
                // A new descriptor is built on every get; AssemblyIdentity describes this module's
                // own assembly, not the runtime it loads, and the year range admits only 2026.
                return new ZentanorModuleDescriptor {
                    ModuleId = "cpt-datum-heads", Release = "0.2.2", AssemblyIdentity = GetType().Assembly.FullName, RuntimeFamily = "net8", SurfaceSchemaSha256 = "988E396417E18EC530262F07A82B438CC9B9EB51D92AEF8EDC852020AC08FEF0", ContractVersion = 1, MinimumRevitYear = 2026, MaximumRevitYear = 2026
                };
            }
        }
        public ZentanorCommandBinding[] Commands { get { return ZentanorCustomBuildInfo.Commands(); } }
        public void Start(IZentanorModuleHostV1 value)
        {
            if (value == null) throw new ArgumentNullException("value");
            // A repeated Start while a host is held is ignored, so the first host stays and
            // Current is not reassigned.
            if (host != null) return;
            host = value;
            Current = this;
        }
        public ZentanorModuleActivity GetActivity()
        {
            // Before the runtime is loaded no tool code can be running, so the module reports
            // idle.
            if (runtime == null) return ZentanorModuleActivity.Idle;
            if (usedLegacyModeless) return new ZentanorModuleActivity(false, true, "This preserved legacy runtime has no verified cleanup hook; its update activates after Revit restarts.");
            // With the empty QuiescenceMethod constant in the build info, this block is skipped
            // and a loaded runtime counts as idle unless the legacy flag is set.
            if (ZentanorCustomBuildInfo.QuiescenceMethod.Length > 0)
            {
                try
                {
                    // The hook must be a public static parameterless method returning bool, and
                    // false means work is still pending; any failure to find or call it is
                    // returned as an activity with a message rather than thrown.
                    MethodInfo quiescence = runtime.GetType(ZentanorCustomBuildInfo.QuiescenceType, true, false).GetMethod(ZentanorCustomBuildInfo.QuiescenceMethod, BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                    if (quiescence == null || quiescence.ReturnType != typeof(bool)) throw new MissingMethodException("A bool quiescence hook is required.");
                    if (!(bool)quiescence.Invoke(null, null)) return new ZentanorModuleActivity(false, true, "Finish or close the tool and wait for its pending Revit work to complete.");
                }
                catch (Exception ex) { return new ZentanorModuleActivity(false, true, "Tool cleanup could not be verified: " + ex.Message); }
            }
            return ZentanorModuleActivity.Idle;
        }
        public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            // Activation-failure cleanup and Revit shutdown are never refused; only other stop reasons
            // consult the current activity.
            if (context.Reason == ZentanorModuleStopReason.ActivationFailureCleanup || context.Reason == ZentanorModuleStopReason.RevitShutdown) return ZentanorModuleStopDecision.Ready();
            ZentanorModuleActivity activity = GetActivity();
            // Either flag on the activity makes the stop busy, and its detail text is passed back
            // to explain why.
            return activity.IsBusy || activity.HasPendingWork ? ZentanorModuleStopDecision.Busy(activity.Detail) : ZentanorModuleStopDecision.Ready();
        }
        public ZentanorModuleStateEnvelope ExportState() { byte[] payload = new byte[0]; return new ZentanorModuleStateEnvelope { ModuleId = "cpt-datum-heads", SchemaVersion = 1, Scope = "process-session", ScopeKey = "", Payload = payload }; }
        public void ImportState(ZentanorModuleStateEnvelope state)
        {
            // The envelope must carry exactly the fixed values ExportState writes, with a payload
            // no larger than 16777216 bytes (16 MiB).
            if (state == null || state.ModuleId != "cpt-datum-heads" || state.SchemaVersion != 1 || state.Scope != "process-session" || state.ScopeKey != "" || state.Payload == null || state.Payload.Length > 16777216) throw new InvalidDataException("The custom tool state envelope is invalid.");
            // Only the empty payload that ExportState produces is accepted.
            if (state.Payload.Length != 0) throw new InvalidDataException("This tool has no transient state schema.");
            pendingState = state.Payload.Length == 0 ? null : (byte[])state.Payload.Clone();
        }
        public void Stop(ZentanorModuleStopContext context)
        {
            if (host == null) return;
            // With StopMethod empty no cleanup call is made; when a stop method returns false,
            // Stop throws before releasing the host, so the module stays active.
            if (runtime != null && ZentanorCustomBuildInfo.StopMethod.Length > 0) { object stopped = Call(ZentanorCustomBuildInfo.StopMethod, Type.EmptyTypes, new object[0]); if (stopped is bool && !(bool)stopped) throw new InvalidOperationException("Custom tool cleanup is incomplete."); }
            ownsStartup = false;
            host = null;
            if (Current == this) Current = null;
        }
        public void BindRibbonControl(string commandId, object control) { }
        internal Result Execute(string commandId, ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Commands fail here until Start has run, and again after Stop.
            if (host == null || data == null || data.Application == null) throw new InvalidOperationException("The active custom tool host is unavailable.");
            LoadRuntime();
            // The only known id maps to 0, which selects the overload taking just UIApplication;
            // any other value would be passed as a second int argument, and unknown ids throw
            // inside Direction.
            int direction = ZentanorCustomBuildInfo.Direction(commandId);
            if (direction == 0) Call(ZentanorCustomBuildInfo.EntryMethod, new Type[] { typeof(UIApplication) }, new object[] { data.Application });
            else Call(ZentanorCustomBuildInfo.EntryMethod, new Type[] { typeof(UIApplication), typeof(int) }, new object[] { data.Application, direction });
            return Result.Succeeded;
        }
        private void LoadRuntime()
        {
            if (runtime != null) return;
            string directory = Path.GetDirectoryName(GetType().Assembly.Location);
            string relative = ZentanorCustomBuildInfo.RuntimeFile;
            // The configured path must be relative, with no ".." and no colon;
            // "runtime/Zalnetra.DatumHeads.0_2_2.dll" passes all three checks.
            if (Path.IsPathRooted(relative) || relative.Contains("..") || relative.IndexOf(':') >= 0) throw new InvalidDataException("Invalid custom runtime path.");
            string candidate = Path.GetFullPath(Path.Combine(directory, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator stops a sibling folder sharing the directory's name as a
            // prefix from matching; the comparison ignores case.
            if (!candidate.StartsWith(Path.GetFullPath(directory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Runtime escapes its signed package.");
            // The file is hashed before loading so a mismatched file is never loaded.
            Verify(candidate, ZentanorCustomBuildInfo.RuntimeSha256);
            string identity = AssemblyName.GetAssemblyName(candidate).FullName;
            // An assembly with the same full name already in the AppDomain must also match the
            // digest, because the load below could bind to that copy.
            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies()) if (loaded.FullName == identity) Verify(loaded.Location, ZentanorCustomBuildInfo.RuntimeSha256);
            Assembly loadedRuntime = Assembly.LoadFrom(candidate);
            Verify(loadedRuntime.Location, ZentanorCustomBuildInfo.RuntimeSha256);
            // GetType throws if the entry type is missing; runtime and entry are assigned together
            // only after every check, so a failed load leaves runtime null and the next Execute
            // retries.
            Type loadedEntry = loadedRuntime.GetType(ZentanorCustomBuildInfo.EntryType, true, false);
            runtime = loadedRuntime;
            entry = loadedEntry;
        }
        private object Call(string name, Type[] signature, object[] args)
        {
            Type type = entry;
            // Only a public static method with exactly this parameter list matches.
            MethodInfo method = type.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, signature, null);
            if (method == null) throw new MissingMethodException(type.FullName, name);
            // Exceptions thrown by the tool arrive wrapped in TargetInvocationException, which the
            // command class unwraps for Revit's message.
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
        private static void Verify(string path, string expected)
        {
            // A SHA-256 digest in hex is 64 characters; any other length, a null digest or an
            // empty path is rejected before the file is opened.
            if (string.IsNullOrEmpty(path) || expected == null || expected.Length != 64) throw new InvalidDataException("The runtime has no verifiable file.");
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create())
            {
                // BitConverter gives uppercase hex pairs joined by dashes, so after removing them
                // the ordinal comparison needs the expected digest in uppercase too.
                string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                if (actual != expected) throw new InvalidDataException("Custom runtime digest mismatch.");
            }
        }
    }

    /// <summary>
    /// Revit creates subclasses of this as external commands; each one supplies only its id and
    /// delegates to the active module.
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
            catch (TargetInvocationException ex) { message = (ex.InnerException ?? ex).Message; return Result.Failed; }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }
    }
    /// <summary>
    /// Build-time constants that fix the runtime file, its digest, the entry point and the optional
    /// hook names used by the module above.
    /// </summary>
    internal static class ZentanorCustomBuildInfo
    {
        internal const string ModuleId = "cpt-datum-heads";
        internal const string Release = "0.2.2";
        internal const string RuntimeFamily = "net8";
        internal const string SurfaceSchemaSha256 = "988E396417E18EC530262F07A82B438CC9B9EB51D92AEF8EDC852020AC08FEF0";
        internal const string RuntimeFile = "runtime/Zalnetra.DatumHeads.0_2_2.dll";
        internal const string RuntimeSha256 = "F2CF0E666FAF906900FAA409862CCFAE997FBF55A89CB03CE241CB17CA1E6B88";
        internal const string EntryType = "Zalnetra.LevelBubbleControl.DatumHeadsCommand";
        internal const string EntryMethod = "RunFromPyRevit";
        internal const string Kind = "static";
        internal const string QuiescenceType = "";
        internal const string QuiescenceMethod = "";
        internal const string StopMethod = "";
        internal const int RevitYear = 2026;
        internal static ZentanorCommandBinding[] Commands()
        {
            // EntryType names the command class at the end of this namespace by its full type
            // name.
            return new ZentanorCommandBinding[] {
                new ZentanorCommandBinding { CommandId = "cpt-datum-heads", EntryType = "Zalnetra.QuasaLin.CustomToolModule.ZentanorToolCommand0" }
            };
        }
        internal static int Direction(string id)
        {
            // Ids are matched exactly, so any other id is rejected before the entry method is
            // called.
            if (id == "cpt-datum-heads") return 0;
            throw new InvalidOperationException("Unknown custom command.");
        }
    }
    /// <summary>
    /// In manual mode Revit opens no transaction for the command, so any model changes must use
    /// transactions started by the invoked tool code.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorToolCommand0 : ZentanorCustomRuntimeCommand
    {
        protected override string CommandId { get { return "cpt-datum-heads"; } }
    }
}
