/*
 * Loads a separate runtime assembly from beside this module's own assembly after checking its
 * SHA-256 digest, then forwards Revit commands and lifecycle calls to that runtime through
 * reflection. Start records the host, loads the runtime, hands the host version and startup
 * application to static methods on the quiescence type, and publishes a selection receiver. Stop
 * undoes these steps in reverse order. Activity and stop readiness come from the runtime's boolean
 * quiescence hook. The static Current field is the link between the module instance and
 * ZentanorCustomRuntimeCommand, which Revit creates for each command run.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.Modules;
using Zalnetra.QuasaLin.SelectionBridge;
namespace Zalnetra.QuasaLin.CustomToolModule
{
    public sealed class ZentanorCustomToolModule : IZentanorModuleV1, IZentanorRibbonControlBindingV1
    {
        private IZentanorModuleHostV1 host;
        /// <summary>
        /// runtime and entry are assigned together, and only after every digest check passes; a
        /// null runtime means nothing is loaded yet.
        /// </summary>
        private Assembly runtime;
        private Type entry;
        private bool ownsStartup, usedLegacyModeless;
        private byte[] pendingState;
        private ZentanorSelectionReceiver<UIApplication, Document> selectionReceiver;
        private bool selectionSendingEnabled;
        /// <summary>
        /// Start sets this, and Stop clears it only if it still points at this instance, so a newer
        /// instance that started meanwhile stays reachable.
        /// </summary>
        internal static ZentanorCustomToolModule Current;
        /// <summary>
        /// Minimum and maximum Revit year are both RevitYear, so the module declares exactly one
        /// supported Revit version.
        /// </summary>
        public ZentanorModuleDescriptor Descriptor { get { return new ZentanorModuleDescriptor { ModuleId = ZentanorCustomBuildInfo.ModuleId, Release = ZentanorCustomBuildInfo.Release, AssemblyIdentity = GetType().Assembly.FullName, RuntimeFamily = ZentanorCustomBuildInfo.RuntimeFamily, SurfaceSchemaSha256 = ZentanorCustomBuildInfo.SurfaceSchemaSha256, ContractVersion = 1, MinimumRevitYear = ZentanorCustomBuildInfo.RevitYear, MaximumRevitYear = ZentanorCustomBuildInfo.RevitYear }; } }
        public ZentanorCommandBinding[] Commands { get { return ZentanorCustomBuildInfo.Commands(); } }
        public void Start(IZentanorModuleHostV1 value)
        {
            // A second Start while a host is set returns without doing anything. Current is set
            // before LoadRuntime, so if loading throws, host and Current stay set while
            // ownsStartup stays false, and Stop later skips StopAttached.
            if (value == null) throw new ArgumentNullException("value"); if (host != null) return; host = value; Current = this; LoadRuntime(); ownsStartup = true;
            var version = value.GetType().Assembly.GetName().Version;
            // Build is -1 for a two-part version such as 3.2, and ToString(3) would throw on it;
            // this check guarantees a three-part string such as 3.2.0.
            if (version == null || version.Build < 0) throw new InvalidDataException("The running ZENTANOR core version is unavailable.");
            CallSelection("ConfigureHostProductVersion", new Type[] { typeof(string) }, new object[] { version.ToString(3) });
            // StartupApplication yields null when the service is missing or has another type, and
            // that null is passed on unchanged.
            CallSelection("StartAttached", new Type[] { typeof(UIControlledApplication) }, new object[] { StartupApplication() });
            // The first delegate forwards a received selection to the runtime's OpenSelection. The
            // second accepts the document only while it is valid and is the active UI document's
            // document, compared by reference or by Equals.
            selectionReceiver = new ZentanorSelectionReceiver<UIApplication, Document>(value, ZentanorCustomBuildInfo.Release,
                delegate (UIApplication app, Document document, string[] ids) { CallSelection("OpenSelection", new Type[] { typeof(UIApplication), typeof(Document), typeof(string[]) }, new object[] { app, document, ids }); },
                delegate (UIApplication app, Document document) { return document.IsValidObject && app.ActiveUIDocument != null && app.ActiveUIDocument.Document != null && app.ActiveUIDocument.Document.IsValidObject && (ReferenceEquals(app.ActiveUIDocument.Document, document) || app.ActiveUIDocument.Document.Equals(document)); },
                ZentanorCoreSelectionAuthorization.Create(value));
            // Writes the registration record to host session state, which is where a selection
            // sender looks for this receiver.
            selectionReceiver.Publish();
        }
        public ZentanorModuleActivity GetActivity()
        {
            // With no runtime loaded there is nothing running, so the module counts as idle.
            if (runtime == null) return ZentanorModuleActivity.Idle;
            if (usedLegacyModeless) return new ZentanorModuleActivity(false, true, "This preserved legacy runtime has no verified cleanup hook; its update activates after Revit restarts.");
            // The hook must be a public static parameterless method returning bool, and false
            // means work is still pending. A missing type, a wrong signature or a thrown exception
            // is also reported as pending, so a stop is refused instead of assumed.
            if (!string.IsNullOrEmpty(ZentanorCustomBuildInfo.QuiescenceMethod))
            {
                try
                {
                    // The type and method names come from QuiescenceType and QuiescenceMethod in
                    // the build info.
                    var target = runtime.GetType(ZentanorCustomBuildInfo.QuiescenceType, true, false);
                    var method = target.GetMethod(ZentanorCustomBuildInfo.QuiescenceMethod, BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null);
                    if (method == null || method.ReturnType != typeof(bool)) throw new MissingMethodException("A bool quiescence hook is required.");
                    if (!(bool)method.Invoke(null, null)) return new ZentanorModuleActivity(false, true, "Finish or close the tool and wait for its pending Revit work to complete.");
                }
                catch (Exception e) { return new ZentanorModuleActivity(false, true, "Tool cleanup could not be verified: " + e.Message); }
            }
            return ZentanorModuleActivity.Idle;
        }
        public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            // Upgrade and Rollback are accepted without asking the quiescence hook; any other
            // reason is refused while the activity reports busy or pending work.
            if (context.Reason == ZentanorModuleStopReason.Upgrade || context.Reason == ZentanorModuleStopReason.Rollback) return ZentanorModuleStopDecision.Ready();
            var activity = GetActivity();
            return activity.IsBusy || activity.HasPendingWork ? ZentanorModuleStopDecision.Busy(activity.Detail) : ZentanorModuleStopDecision.Ready();
        }
        /// <summary>
        /// The payload is the single byte 1 and carries no tool data; it only marks a state from
        /// the current schema.
        /// </summary>
        public ZentanorModuleStateEnvelope ExportState() { return new ZentanorModuleStateEnvelope { ModuleId = ZentanorCustomBuildInfo.ModuleId, SchemaVersion = 1, Scope = "process-session", ScopeKey = "", Payload = new byte[] { 1 } }; }
        /// <summary>
        /// Accepts only envelopes whose fields match ExportState's. The payload must be empty or
        /// exactly {1}, and anything else up to 16,777,216 bytes throws. For example, {} clears
        /// pendingState, {1} stores a copy, and {2} throws.
        /// </summary>
        public void ImportState(ZentanorModuleStateEnvelope state) { if (state == null || state.ModuleId != ZentanorCustomBuildInfo.ModuleId || state.SchemaVersion != 1 || state.Scope != "process-session" || state.ScopeKey != "" || state.Payload == null || state.Payload.Length > 16777216) throw new InvalidDataException("The custom tool state envelope is invalid."); bool empty = state.Payload.Length == 0, current = state.Payload.Length == 1 && state.Payload[0] == 1; if (!empty && !current) throw new InvalidDataException("This tool has no compatible transient state schema."); pendingState = empty ? null : (byte[])state.Payload.Clone(); }
        public void Stop(ZentanorModuleStopContext context)
        {
            // Does nothing on a module that was never started or is already stopped.
            if (host == null) return;
            // Sending is disabled and the receiver disposed first, so no new selection reaches the
            // runtime while it shuts down; Dispose deletes the session record only if it is still
            // this receiver's.
            selectionSendingEnabled = false;
            if (selectionReceiver != null) { selectionReceiver.Dispose(); selectionReceiver = null; }
            bool owned = runtime != null && ownsStartup;
            // StopAttached mirrors StartAttached and runs only when this instance both loaded the
            // runtime and finished Start.
            if (owned) CallSelection("StopAttached", new Type[] { typeof(UIControlledApplication) }, new object[] { StartupApplication() });
            // A stop hook on the entry type that returns false makes Stop throw before host and
            // Current are cleared, so the module still counts as started. runtime and entry are
            // never reset here.
            if (runtime != null && !string.IsNullOrEmpty(ZentanorCustomBuildInfo.StopMethod)) { var result = Call(ZentanorCustomBuildInfo.StopMethod, Type.EmptyTypes, new object[0]); if (result is bool && !(bool)result) throw new InvalidOperationException("Custom tool cleanup is incomplete."); }
            ownsStartup = false;
            host = null;
            if (ReferenceEquals(Current, this)) Current = null;
        }
        public void BindRibbonControl(string commandId, object control) { }
        internal Result Execute(string commandId, ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Commands run only on a started module and need Revit's application data.
            if (host == null || data == null || data.Application == null) throw new InvalidOperationException("The active custom tool host is unavailable.");
            LoadRuntime();
            // Each command run creates a fresh instance of the entry type. If the type does not
            // implement IExternalCommand, the as-cast gives null, which becomes
            // InvalidDataException.
            var command = Activator.CreateInstance(entry) as IExternalCommand;
            if (command == null) throw new InvalidDataException("Invalid custom native command.");
            return command.Execute(data, ref message, elements);
        }
        private void LoadRuntime()
        {
            if (runtime != null) return;
            // The runtime file is found relative to the folder of this module's own assembly.
            var baseDir = Path.GetDirectoryName(GetType().Assembly.Location);
            var rel = ZentanorCustomBuildInfo.RuntimeFile;
            // The relative name must not be rooted and must not contain ".." or a colon.
            if (Path.IsPathRooted(rel) || rel.Contains("..") || rel.IndexOf(':') >= 0) throw new InvalidDataException("Invalid custom runtime path.");
            var path = Path.GetFullPath(Path.Combine(baseDir, rel.Replace('/', Path.DirectorySeparatorChar)));
            // After combining, the full path must sit strictly below the base folder. For example,
            // "sub/x.dll" under C:\m becomes C:\m\sub\x.dll and passes.
            if (!path.StartsWith(Path.GetFullPath(baseDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Runtime escapes its signed package.");
            Verify(path, ZentanorCustomBuildInfo.RuntimeSha256);
            var fullName = AssemblyName.GetAssemblyName(path).FullName;
            // Every assembly already loaded under the same full name must also match the expected
            // digest; a mismatch throws before LoadFrom runs.
            foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies()) if (loaded.FullName == fullName) Verify(loaded.Location, ZentanorCustomBuildInfo.RuntimeSha256);
#pragma warning disable 612,618
            var loadedRuntime = Assembly.LoadFrom(path);
#pragma warning restore 612,618
            // The location of the assembly LoadFrom returned is hashed again, because it need not
            // be the file at path.
            Verify(loadedRuntime.Location, ZentanorCustomBuildInfo.RuntimeSha256);
            var loadedEntry = loadedRuntime.GetType(ZentanorCustomBuildInfo.EntryType, true, false);
            // Both fields are set only after the entry type is found, so a failed load leaves them
            // null and the next call tries again.
            runtime = loadedRuntime; entry = loadedEntry;
        }
        /// <summary>
        /// Looks up only public static methods on the entry type, matched by their exact parameter
        /// types.
        /// </summary>
        private object Call(string name, Type[] signature, object[] args) { var type = entry; var method = type.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, signature, null); if (method == null) throw new MissingMethodException(type.FullName, name); return method.Invoke(null, args); }
        /// <summary>
        /// Same lookup as Call, but on the quiescence type; the runtime must already be loaded.
        /// </summary>
        private object CallSelection(string name, Type[] signature, object[] args) { var target = runtime.GetType(ZentanorCustomBuildInfo.QuiescenceType, true, false); var method = target.GetMethod(name, BindingFlags.Static | BindingFlags.Public, null, signature, null); if (method == null) throw new MissingMethodException(target.FullName, name); return method.Invoke(null, args); }
        /// <summary>
        /// Requires a started module that owns startup and has sending enabled, then forwards to
        /// ZentanorSelectionSource with the target release, identity and digest pinned in the build
        /// info.
        /// </summary>
        private void SendSelection(UIApplication application, Document document, string[] ids)
        { if (host == null || !ownsStartup || !selectionSendingEnabled) throw new InvalidOperationException("The active browser module is unavailable."); ZentanorSelectionSource<UIApplication, Document>.Send(host,
            ZentanorCustomBuildInfo.SelectionTargetRelease, ZentanorCustomBuildInfo.SelectionTargetIdentity, ZentanorCustomBuildInfo.SelectionTargetSha256, application, document, ids); }
        private UIControlledApplication StartupApplication()
        { return host.GetService("revit.ui-controlled-application", 1) as UIControlledApplication; }
        private IZentanorSessionObjectIdentityV1 IdentityService()
        { var value = host.GetService("zentanor.session-object-identity.v1", 1) as IZentanorSessionObjectIdentityV1; if (value == null) throw new InvalidOperationException("Session object identity service is unavailable."); return value; }
        /// <summary>
        /// BitConverter gives uppercase hex with dashes, such as "0A-1F-…"; with the dashes
        /// removed, the result is 64 characters compared ordinally, so the expected digest must be
        /// uppercase. FileShare.Read keeps writers out while the file is hashed.
        /// </summary>
        private static void Verify(string path, string expected) { if (string.IsNullOrEmpty(path) || expected == null || expected.Length != 64) throw new InvalidDataException("The runtime has no verifiable file."); using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) using (var sha = SHA256.Create()) if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") != expected) throw new InvalidDataException("Custom runtime digest mismatch."); }
    }
    /// <summary>
    /// Revit creates a subclass of this for each command run; it reaches the running module only
    /// through the static Current field.
    /// </summary>
    public abstract class ZentanorCustomRuntimeCommand : IExternalCommand
    {
        protected abstract string CommandId { get; }
        /// <summary>
        /// A TargetInvocationException is unwrapped to its inner message so that the reflection
        /// wrapper text does not reach Revit's failure message. Every exception becomes
        /// Result.Failed.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        { try { var module = ZentanorCustomToolModule.Current; if (module == null) throw new InvalidOperationException("The custom module is not active."); return module.Execute(CommandId, data, ref message, elements); } catch (TargetInvocationException e) { message = (e.InnerException ?? e).Message; return Result.Failed; } catch (Exception e) { message = e.Message; return Result.Failed; } }
    }
}
