/*
 * Loads a separately shipped runtime assembly from a folder beside this assembly, checks its
 * SHA-256 digest, and drives it only by reflection on public static methods of one entry type. The
 * host calls Start, which first passes any state kept by ImportState to the runtime's
 * ImportSession and then calls StartAttached. Two Revit external commands reach the started module
 * through the static Current field and forward a direction of -1 or 1 to the entry method.
 * ExportState and ImportState carry session bytes across a reload, using the host's identity
 * service to turn objects into tokens and back. GetActivity, PrepareStop and Stop use the
 * runtime's quiescence and stop hooks to decide whether it may be stopped.
 */
using System;
using System.Reflection;
using System.IO;
using System.Security.Cryptography;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.CustomToolModule
{
    public sealed class ZentanorCustomToolModule : IZentanorModuleV1, IZentanorRibbonControlBindingV1
    {
        /// <summary>
        /// Set by Start and cleared by Stop, so a non-null host means the module is started.
        /// </summary>
        private IZentanorModuleHostV1 host;
        /// <summary>
        /// Assigned together with entry only at the end of LoadRuntime, after every digest check
        /// has passed, so a non-null runtime means a verified assembly is loaded.
        /// </summary>
        private Assembly runtime;
        private Type entry;
        private bool ownsStartup;
        private bool usedLegacyModeless;
        /// <summary>
        /// Copy of a non-empty imported payload, held until the next Start hands it to the runtime
        /// and clears it.
        /// </summary>
        private byte[] pendingState;

        /// <summary>
        /// Revit creates the command objects itself, so they have no reference to the module and
        /// look it up here instead; Stop clears it only while it still points at this instance.
        /// </summary>
        internal static ZentanorCustomToolModule Current;

        /// <summary>
        /// These values repeat the ZentanorCustomBuildInfo constants and must stay in step with them.
        /// Equal minimum and maximum years limit the module to a single Revit year.
        /// </summary>
        public ZentanorModuleDescriptor Descriptor
        {
            get
            {
                // AssemblyIdentity is taken from this module's own assembly, not from the runtime
                // it loads.
                return new ZentanorModuleDescriptor
                {
                    ModuleId = "cpt-view-history",
                    Release = "0.1.5",
                    AssemblyIdentity = GetType().Assembly.FullName,
                    RuntimeFamily = "netfx",
                    SurfaceSchemaSha256 = "66E142B707204C94FF0AF3B8DD1930491B14C19FA6E7286DBB4B0721D58F5EFA",
                    ContractVersion = 1,
                    MinimumRevitYear = ZentanorCustomBuildInfo.RevitYear,
                    MaximumRevitYear = ZentanorCustomBuildInfo.RevitYear
                };
            }
        }

        /// <summary>
        /// Builds a new array on each read.
        /// </summary>
        public ZentanorCommandBinding[] Commands { get { return ZentanorCustomBuildInfo.Commands(); } }

        public void Start(IZentanorModuleHostV1 value)
        {
            if (value == null) throw new ArgumentNullException("value");
            // A second Start while started does nothing, so pending state is not imported twice
            // and StartAttached is not called twice.
            if (host != null) return;
            host = value;
            Current = this;
            // The import runs before StartAttached, so the runtime starts with the restored
            // session; identity.Resolve maps the tokens written by ExportSession back to live
            // objects.
            if (pendingState != null)
            {
                LoadRuntime();
                IZentanorSessionObjectIdentityV1 identity = IdentityService();
                Call(
                    "ImportSession",
                    new Type[] { typeof(byte[]), typeof(Func<string, object>) },
                    new object[] { pendingState, new Func<string, object>(identity.Resolve) });
                pendingState = null;
            }
            // Returns at once if the import branch already loaded the runtime.
            LoadRuntime();
            ownsStartup = true;
            // StartupApplication yields null when the service is missing or is not a
            // UIControlledApplication, and that null is passed through to StartAttached.
            Call(
                "StartAttached",
                new Type[] { typeof(Autodesk.Revit.UI.UIControlledApplication) },
                new object[] { StartupApplication() });
        }

        public ZentanorModuleActivity GetActivity()
        {
            // With no runtime loaded there is nothing to wait for.
            if (runtime == null) return ZentanorModuleActivity.Idle;
            if (usedLegacyModeless)
                return new ZentanorModuleActivity(
                    false,
                    true,
                    "This preserved legacy runtime has no verified cleanup hook; its update activates after Revit restarts.");
            if (!string.IsNullOrEmpty(ZentanorCustomBuildInfo.QuiescenceMethod))
            {
                try
                {
                    // throwOnError is true, so a missing type falls into the catch and is reported
                    // as unverified rather than idle.
                    Type type = runtime.GetType(
                        ZentanorCustomBuildInfo.QuiescenceType, true, false);
                    MethodInfo method = type.GetMethod(
                        ZentanorCustomBuildInfo.QuiescenceMethod, BindingFlags.Public | BindingFlags.Static,
                        null, Type.EmptyTypes, null);
                    // Only a parameterless public static method returning bool is accepted as the
                    // hook; anything else counts as a failure.
                    if (method == null || method.ReturnType != typeof(bool))
                        throw new MissingMethodException("A bool quiescence hook is required.");
                    // A false result from the hook means the runtime still has work in flight.
                    if (!(bool)method.Invoke(null, null))
                        return new ZentanorModuleActivity(
                            false,
                            true,
                            "Finish or close the tool and wait for its pending Revit work to complete.");
                }
                catch (Exception exception)
                {
                    // An exception thrown inside the hook reaches here wrapped in
                    // TargetInvocationException by MethodInfo.Invoke, so the message shown is the
                    // wrapper's, not the hook's.
                    return new ZentanorModuleActivity(
                        false,
                        true,
                        "Tool cleanup could not be verified: " + exception.Message);
                }
            }
            return ZentanorModuleActivity.Idle;
        }

        public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            // When Revit is shutting down or a failed activation is cleaned up, the module reports ready
            // without asking the runtime whether it is busy.
            if (context.Reason == ZentanorModuleStopReason.RevitShutdown ||
                context.Reason == ZentanorModuleStopReason.ActivationFailureCleanup)
                return ZentanorModuleStopDecision.Ready();
            // Any other stop reason defers to GetActivity; either flag makes the stop Busy, and
            // its detail text travels with the decision.
            ZentanorModuleActivity activity = GetActivity();
            return activity.IsBusy || activity.HasPendingWork
                ? ZentanorModuleStopDecision.Busy(activity.Detail)
                : ZentanorModuleStopDecision.Ready();
        }

        public ZentanorModuleStateEnvelope ExportState()
        {
            // Stays empty when the runtime was never loaded; ImportState turns an empty payload
            // into no pending state, so that round trip imports nothing.
            byte[] exported = new byte[0];
            if (runtime != null)
            {
                IZentanorSessionObjectIdentityV1 identity = IdentityService();
                // GetOrCreateToken lets the runtime replace live object references with strings;
                // the cast requires ExportSession to return a byte array.
                exported = (byte[])Call(
                    "ExportSession",
                    new Type[] { typeof(Func<object, string>) },
                    new object[] { new Func<object, string>(identity.GetOrCreateToken) });
            }
            return new ZentanorModuleStateEnvelope
            {
                ModuleId = ZentanorCustomBuildInfo.ModuleId,
                SchemaVersion = 1,
                Scope = "process-session",
                ScopeKey = "",
                Payload = exported
            };
        }

        public void ImportState(ZentanorModuleStateEnvelope state)
        {
            // Accepts only envelopes shaped exactly as ExportState writes them, with the payload
            // capped at 16777216 bytes, which is 16 MiB.
            if (state == null || state.ModuleId != ZentanorCustomBuildInfo.ModuleId ||
                state.SchemaVersion != 1 || state.Scope != "process-session" ||
                state.ScopeKey != "" || state.Payload == null || state.Payload.Length > 16777216)
                throw new InvalidDataException("The custom tool state envelope is invalid.");
            // Cloning keeps later changes to the caller's array out of the pending state; an empty
            // payload becomes null so Start skips ImportSession.
            pendingState = state.Payload.Length == 0 ? null : (byte[])state.Payload.Clone();
        }

        public void Stop(ZentanorModuleStopContext context)
        {
            // Stop before Start, or a second Stop, does nothing.
            if (host == null) return;
            if (runtime != null && !string.IsNullOrEmpty(ZentanorCustomBuildInfo.StopMethod))
            {
                // The result is checked only when it is a bool; a false result throws before host
                // and Current are cleared, so the module stays started.
                object stopped = Call(
                    ZentanorCustomBuildInfo.StopMethod, Type.EmptyTypes, new object[0]);
                if (stopped is bool && !(bool)stopped)
                    throw new InvalidOperationException("Custom tool cleanup is incomplete.");
            }
            // runtime and entry are kept, so a later Start reuses the loaded assembly because
            // LoadRuntime returns early.
            ownsStartup = false;
            host = null;
            if (ReferenceEquals(Current, this)) Current = null;
        }

        public void BindRibbonControl(string commandId, object control)
        {
            // LoadRuntime does not use host, so binding works before Start; Direction throws for
            // an unknown id before the runtime is called.
            LoadRuntime();
            Call(
                "BindDirection",
                new Type[] { typeof(int), typeof(object) },
                new object[] { ZentanorCustomBuildInfo.Direction(commandId), control });
        }

        internal Autodesk.Revit.UI.Result Execute(
            string commandId,
            Autodesk.Revit.UI.ExternalCommandData data,
            ref string message,
            Autodesk.Revit.DB.ElementSet elements)
        {
            // Commands work only between Start and Stop.
            if (host == null || data == null || data.Application == null)
                throw new InvalidOperationException("The active custom tool host is unavailable.");
            LoadRuntime();
            int direction = ZentanorCustomBuildInfo.Direction(commandId);
            ownsStartup = true;
            // A direction of 0 selects the one-argument overload; otherwise the (UIApplication,
            // int) overload receives -1 for back or 1 for next.
            if (direction == 0)
                Call(
                    ZentanorCustomBuildInfo.EntryMethod,
                    new Type[] { typeof(Autodesk.Revit.UI.UIApplication) },
                    new object[] { data.Application });
            else
                Call(
                    ZentanorCustomBuildInfo.EntryMethod,
                    new Type[] { typeof(Autodesk.Revit.UI.UIApplication), typeof(int) },
                    new object[] { data.Application, direction });
            // Runtime failures surface as exceptions that ZentanorCustomRuntimeCommand turns into
            // Failed, not as a result from here.
            return Autodesk.Revit.UI.Result.Succeeded;
        }

        private void LoadRuntime()
        {
            if (runtime != null) return;
            string directory = Path.GetDirectoryName(GetType().Assembly.Location);
            string relative = ZentanorCustomBuildInfo.RuntimeFile;
            // Rooted paths, parent segments and colons are rejected before the path is combined.
            if (Path.IsPathRooted(relative) || relative.Contains("..") || relative.IndexOf(':') >= 0)
                throw new InvalidDataException("Invalid custom runtime path.");
            string path = Path.GetFullPath(Path.Combine(directory, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator stops a sibling folder from passing: for directory C:\m, the
            // path C:\mx\a.dll fails because it does not start with C:\m\.
            if (!path.StartsWith(Path.GetFullPath(directory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Runtime escapes its signed package.");
            // The file is hashed before anything is loaded from it.
            Verify(path, ZentanorCustomBuildInfo.RuntimeSha256);
            string assemblyName = AssemblyName.GetAssemblyName(path).FullName;
            // If an assembly with the same full name is already loaded, LoadFrom can hand back
            // that one, so its file must match the same digest.
            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
                if (loaded.FullName == assemblyName)
                    Verify(loaded.Location, ZentanorCustomBuildInfo.RuntimeSha256);
            Assembly loadedRuntime = Assembly.LoadFrom(path);
            // Rechecks the file the loaded assembly actually came from.
            Verify(loadedRuntime.Location, ZentanorCustomBuildInfo.RuntimeSha256);
            // The entry type is resolved before the fields are set, so a failure leaves runtime
            // null and the next call retries the whole load.
            Type loadedEntry = loadedRuntime.GetType(ZentanorCustomBuildInfo.EntryType, true, false);
            runtime = loadedRuntime;
            entry = loadedEntry;
        }

        /// <summary>
        /// Finds a public static method on entry with exactly this signature; LoadRuntime must have
        /// run first, and exceptions from the target come back wrapped in
        /// TargetInvocationException.
        /// </summary>
        private object Call(string name, Type[] signature, object[] args)
        {
            Type type = entry;
            MethodInfo method = type.GetMethod(
                name, BindingFlags.Public | BindingFlags.Static, null, signature, null);
            if (method == null) throw new MissingMethodException(type.FullName, name);
            return method.Invoke(null, args);
        }

        private Autodesk.Revit.UI.UIControlledApplication StartupApplication()
        {
            return host.GetService(
                "revit.ui-controlled-application",
                1)
                as Autodesk.Revit.UI.UIControlledApplication;
        }

        private IZentanorSessionObjectIdentityV1 IdentityService()
        {
            IZentanorSessionObjectIdentityV1 identity = host.GetService(
                "zentanor.session-object-identity.v1",
                1) as IZentanorSessionObjectIdentityV1;
            if (identity == null)
                throw new InvalidOperationException("Session object identity service is unavailable.");
            return identity;
        }

        private static void Verify(string path, string expected)
        {
            // A SHA-256 digest written as hex is 64 characters, two for each of its 32 bytes.
            if (string.IsNullOrEmpty(path) || expected == null || expected.Length != 64)
                throw new InvalidDataException("The runtime has no verifiable file.");
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create())
            {
                // BitConverter writes uppercase pairs joined by dashes, such as 1A-2B; removing
                // the dashes gives 64 uppercase characters, so the expected value must also be
                // uppercase to match.
                string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                if (actual != expected) throw new InvalidDataException("Custom runtime digest mismatch.");
            }
        }
    }

    /// <summary>
    /// Revit creates the subclasses; each supplies only the CommandId forwarded to the started
    /// module.
    /// </summary>
    public abstract class ZentanorCustomRuntimeCommand : Autodesk.Revit.UI.IExternalCommand
    {
        protected abstract string CommandId { get; }

        public Autodesk.Revit.UI.Result Execute(
            Autodesk.Revit.UI.ExternalCommandData data,
            ref string message,
            Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {
                ZentanorCustomToolModule module = ZentanorCustomToolModule.Current;
                if (module == null) throw new InvalidOperationException("The custom module is not active.");
                return module.Execute(CommandId, data, ref message, elements);
            }
            catch (TargetInvocationException exception)
            {
                // Unwraps the reflection wrapper so Revit shows the runtime's own message.
                message = (exception.InnerException ?? exception).Message;
                return Autodesk.Revit.UI.Result.Failed;
            }
            catch (Exception exception)
            {
                message = exception.Message;
                return Autodesk.Revit.UI.Result.Failed;
            }
        }
    }

    internal static class ZentanorCustomBuildInfo
    {
        internal const string ModuleId = "cpt-view-history";
        internal const string Release = "0.1.5";
        internal const string RuntimeFamily = "netfx";
        internal const string SurfaceSchemaSha256 = "66E142B707204C94FF0AF3B8DD1930491B14C19FA6E7286DBB4B0721D58F5EFA";
        /// <summary>
        /// The forward slash is converted to the platform separator in LoadRuntime.
        /// </summary>
        internal const string RuntimeFile = "runtime/Zalnetra.ZENTANOR.JalveLio.ViewHistory.R2019.V0_1_5.dll";
        internal const string RuntimeSha256 = "1934D9D9B50EB97AE7F0D0C3F164F49782896C08F2FD7D381CD48E61D2F24040";
        internal const string EntryType = "Zalnetra.ViewHistoryNavigation.ViewHistoryApplication";
        internal const string EntryMethod = "NavigateFromScript";
        internal const string Kind = "history";
        internal const string QuiescenceType = "Zalnetra.ViewHistoryNavigation.ViewHistoryApplication";
        internal const string QuiescenceMethod = "IsQuiescent";
        internal const string StopMethod = "StopInApiContext";
        internal const int RevitYear = 2019;

        /// <summary>
        /// Each EntryType names one of the command classes below, and each CommandId must also be
        /// handled by Direction.
        /// </summary>
        internal static ZentanorCommandBinding[] Commands()
        {
            return new[] {
                new ZentanorCommandBinding {
                    CommandId = "cpt-view-history-back", EntryType = "Zalnetra.QuasaLin.CustomToolModule.ZentanorToolCommand0"
                },
                new ZentanorCommandBinding {
                    CommandId = "cpt-view-history-next", EntryType = "Zalnetra.QuasaLin.CustomToolModule.ZentanorToolCommand1"
                }
            };
        }

        /// <summary>
        /// Back maps to -1 and next to 1; any other id throws, and the command base turns that into
        /// a Failed result with the message.
        /// </summary>
        internal static int Direction(string id)
        {
            switch (id)
            {
                case "cpt-view-history-back": return -1;
                case "cpt-view-history-next": return 1;
                default: throw new InvalidOperationException("Unknown custom command.");
            }
        }
    }

    /// <summary>
    /// With manual transaction mode Revit opens no transaction for the command, so any model
    /// changes must be wrapped in transactions by the runtime.
    /// </summary>
    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorToolCommand0 : ZentanorCustomRuntimeCommand
    {
        protected override string CommandId { get { return "cpt-view-history-back"; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorToolCommand1 : ZentanorCustomRuntimeCommand
    {
        protected override string CommandId { get { return "cpt-view-history-next"; } }
    }
}
