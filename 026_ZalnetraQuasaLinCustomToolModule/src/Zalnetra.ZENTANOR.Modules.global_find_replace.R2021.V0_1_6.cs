/*
 * A Revit add-in module runs a tool that lives in a separate runtime assembly inside its own
 * package folder. The host calls Start, which sets the static Current. Ribbon commands reach the
 * module through Current. On the first Execute, the module checks the runtime's SHA-256 digest,
 * loads it and creates its entry type as an IExternalCommand for each run. Before stopping, it
 * asks a static hook on the runtime whether pending work is finished, and Stop calls the runtime's
 * cleanup method.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.Modules;
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace Zalnetra.QuasaLin.CustomToolModule {
public sealed class ZentanorCustomToolModule : IZentanorModuleV1, IZentanorRibbonControlBindingV1 {
    /// <summary>
    /// Set by Start and cleared by Stop. Execute refuses to run while it is null.
    /// </summary>
    IZentanorModuleHostV1 host;
    /// <summary>
    /// A non-null value means LoadRuntime has finished. GetActivity, Stop and LoadRuntime all use
    /// it as the loaded flag.
    /// </summary>
    Assembly runtime;
    Type entry;
    bool ownsStartup;
    bool usedLegacyModeless;
    byte[] pendingState;
    /// <summary>
    /// Ribbon command classes find the module only through this static. Stop clears it only when it
    /// still refers to this instance.
    /// </summary>
    internal static ZentanorCustomToolModule Current;
    public ZentanorModuleDescriptor Descriptor { get {
        // Minimum and maximum year are the same constant, so the module declares exactly one
        // supported Revit version.
        return new ZentanorModuleDescriptor { ModuleId = ZentanorCustomBuildInfo.ModuleId, Release = ZentanorCustomBuildInfo.Release, AssemblyIdentity = GetType().Assembly.FullName, RuntimeFamily = ZentanorCustomBuildInfo.RuntimeFamily, SurfaceSchemaSha256 = ZentanorCustomBuildInfo.SurfaceSchemaSha256, ContractVersion = 1, MinimumRevitYear = ZentanorCustomBuildInfo.RevitYear, MaximumRevitYear = ZentanorCustomBuildInfo.RevitYear };
    } }
    public ZentanorCommandBinding[] Commands { get { return ZentanorCustomBuildInfo.Commands(); } }
    /// <summary>
    /// While a host is held, later calls are ignored. Stop clears host, so Start can run again.
    /// </summary>
    public void Start(IZentanorModuleHostV1 value) {
        if (value == null) throw new ArgumentNullException("value");
        if (host != null) return;
        host = value; Current = this;
    }
    /// <summary>
    /// Reports idle until the runtime has been loaded. Any failure to find or call the hook is
    /// returned as pending work with its message instead of being thrown.
    /// </summary>
    public ZentanorModuleActivity GetActivity() {
        if (runtime == null) return ZentanorModuleActivity.Idle;
        if (usedLegacyModeless) return new ZentanorModuleActivity(false, true, "This preserved legacy runtime has no verified cleanup hook; its update activates after Revit restarts.");
        if (ZentanorCustomBuildInfo.QuiescenceType != "") {
            try {
                var t = runtime.GetType(ZentanorCustomBuildInfo.QuiescenceType, true, false);
                // The hook must be public, static and parameterless, and it must return bool.
                var method = t.GetMethod(ZentanorCustomBuildInfo.QuiescenceMethod, BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                if (method == null || method.ReturnType != typeof(bool)) throw new MissingMethodException("A bool quiescence hook is required.");
                // A false result from the hook means work is still pending.
                if (!(bool)method.Invoke(null, null)) return new ZentanorModuleActivity(false, true, "Finish or close the tool and wait for its pending Revit work to complete.");
            } catch (Exception ex) { return new ZentanorModuleActivity(false, true, "Tool cleanup could not be verified: " + ex.Message); }
        }
        return ZentanorModuleActivity.Idle;
    }
    public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context) {
        if (context == null) throw new ArgumentNullException("context");
        // When an activation failed or Revit is shutting down, the tool is not asked about
        // pending work and stopping always proceeds.
        if (context.Reason == ZentanorModuleStopReason.ActivationFailureCleanup || context.Reason == ZentanorModuleStopReason.RevitShutdown) return ZentanorModuleStopDecision.Ready();
        var activity = GetActivity();
        return activity.IsBusy || activity.HasPendingWork ? ZentanorModuleStopDecision.Busy(activity.Detail) : ZentanorModuleStopDecision.Ready();
    }
    /// <summary>
    /// Always exports an empty payload under the fixed process-session scope with an empty key.
    /// ImportState checks these same fields.
    /// </summary>
    public ZentanorModuleStateEnvelope ExportState() { var payload = new byte[0];
        return new ZentanorModuleStateEnvelope { ModuleId = ZentanorCustomBuildInfo.ModuleId, SchemaVersion = 1, Scope = "process-session", ScopeKey = "", Payload = payload };
    }
    public void ImportState(ZentanorModuleStateEnvelope state) {
        // Caps the payload at 16777216 bytes, which is 16 MiB.
        if (state == null || state.ModuleId != ZentanorCustomBuildInfo.ModuleId || state.SchemaVersion != 1 || state.Scope != "process-session" || state.ScopeKey != "" || state.Payload == null || state.Payload.Length > 16777216) throw new InvalidDataException("The custom tool state envelope is invalid.");
        // Only an empty payload is accepted, so an envelope from ExportState passes these checks.
        if (state.Payload.Length != 0) throw new InvalidDataException("This tool has no transient state schema.");
        pendingState = state.Payload.Length == 0 ? null : (byte[])state.Payload.Clone();
    }
    /// <summary>
    /// Does nothing if Start never ran. If the runtime's stop method returns false, the exception
    /// leaves host and Current set. A non-bool return value is ignored.
    /// </summary>
    public void Stop(ZentanorModuleStopContext context) {
        if (host == null) return;
        if (runtime != null && ZentanorCustomBuildInfo.StopMethod != "") {
            object stopped = Call(ZentanorCustomBuildInfo.StopMethod, Type.EmptyTypes, new object[0]);
            if (stopped is bool && !(bool)stopped) throw new InvalidOperationException("Custom tool cleanup is incomplete.");
        }
        ownsStartup = false; host = null;
        if (ReferenceEquals(Current, this)) Current = null;
    }
    public void BindRibbonControl(string commandId, object control) { }
    internal Result Execute(string commandId, ExternalCommandData data, ref string message, ElementSet elements) {
        if (host == null || data == null || data.Application == null) throw new InvalidOperationException("The active custom tool host is unavailable.");
        LoadRuntime();
        // Creates a new entry-type instance on each call. The as cast gives null when the type is
        // not an IExternalCommand.
        var command = Activator.CreateInstance(entry) as IExternalCommand;
        if (command == null) throw new InvalidDataException("Invalid custom native command.");
        return command.Execute(data, ref message, elements);
    }
    void LoadRuntime() {
        if (runtime != null) return;
        var package = Path.GetDirectoryName(GetType().Assembly.Location);
        var relative = ZentanorCustomBuildInfo.RuntimeFile;
        // Rejects rooted paths, any ".." sequence and drive or stream colons before the path is
        // combined.
        if (Path.IsPathRooted(relative) || relative.Contains("..") || relative.IndexOf(':') >= 0) throw new InvalidDataException("Invalid custom runtime path.");
        var path = Path.GetFullPath(Path.Combine(package, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The separator appended to the package folder stops a sibling folder such as "package2"
        // from passing as "package". The comparison ignores case.
        if (!path.StartsWith(Path.GetFullPath(package) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Runtime escapes its signed package.");
        // The file on disk is hashed before anything is loaded.
        Verify(path, ZentanorCustomBuildInfo.RuntimeSha256);
        var expected = AssemblyName.GetAssemblyName(path).FullName;
        // Any assembly already in the domain with the same full name must also match the digest,
        // because LoadFrom can resolve to an assembly that is already loaded.
        foreach (var item in AppDomain.CurrentDomain.GetAssemblies()) if (item.FullName == expected) Verify(item.Location, ZentanorCustomBuildInfo.RuntimeSha256);
        {
            var loaded = Assembly.LoadFrom(path);
            // Hashes the location of the assembly actually returned, which may differ from the
            // checked path.
            Verify(loaded.Location, ZentanorCustomBuildInfo.RuntimeSha256);
            {
            var type = loaded.GetType(ZentanorCustomBuildInfo.EntryType, true, false);
            // Both fields are assigned only after every check passes. A failure leaves the runtime
            // unloaded, so the next Execute retries.
            runtime = loaded; entry = type;
            }
        }
    }
    /// <summary>
    /// Finds a public static method on the entry type with exactly this signature. Exceptions
    /// thrown inside it arrive wrapped in TargetInvocationException.
    /// </summary>
    object Call(string name, Type[] signature, object[] args) {
        var t = entry;
        var m = t.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, signature, null);
        if (m == null) throw new MissingMethodException(t.FullName, name);
        return m.Invoke(null, args);
    }
    UIControlledApplication StartupApplication() { return host.GetService("revit.ui-controlled-application", 1) as UIControlledApplication; }
    /// <summary>
    /// Unlike StartupApplication, which can return null, this throws when the host does not provide
    /// the version 1 service.
    /// </summary>
    IZentanorSessionObjectIdentityV1 IdentityService() {
        var service = host.GetService("zentanor.session-object-identity.v1", 1) as IZentanorSessionObjectIdentityV1; if (service == null) throw new InvalidOperationException("Session object identity service is unavailable."); return service;
    }
    static void Verify(string path, string expected) {
        // 64 characters is a 32-byte SHA-256 digest written in hex.
        if (string.IsNullOrEmpty(path) || expected == null || expected.Length != 64) throw new InvalidDataException("The runtime has no verifiable file.");
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var sha = SHA256.Create()) if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") != expected) throw new InvalidDataException("Custom runtime digest mismatch.");
    }
}
/// <summary>
/// Each ribbon command subclass supplies only its id. Every failure is turned into Result.Failed,
/// with the message passed back to Revit.
/// </summary>
public abstract class ZentanorCustomRuntimeCommand : IExternalCommand {
    protected abstract string CommandId { get; }
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) {
        try { var tool = ZentanorCustomToolModule.Current; if (tool == null) throw new InvalidOperationException("The custom module is not active."); return tool.Execute(CommandId, data, ref message, elements); }
        catch (TargetInvocationException ex) { message = (ex.InnerException ?? ex).Message; return Result.Failed; }
        catch (Exception ex) { message = ex.Message; return Result.Failed; }
    }
}
internal static class ZentanorCustomBuildInfo {
    internal const string ModuleId = "global-find-replace";
    internal const string Release = "0.1.6";
    internal const string RuntimeFamily = "netfx";
    internal const string SurfaceSchemaSha256 = "DA196069C0D92AAB6CC7411711792D046EAAAF0AC370055416946CE8C02C5DA8";
    internal const string RuntimeFile = "runtime/Zalnetra.JalveLio.GlobalFindReplace.R2021.V0_1_6.dll";
    internal const string RuntimeSha256 = "78FADE470C5EF7501C0B0156138F3B3D8D3F4DBCC374FC32C630B8C87655E9D6";
    internal const string EntryType = "Zalnetra.JalveLio.GlobalFindReplace.GlobalFindReplaceCommand";
    internal const string EntryMethod = "";
    internal const string Kind = "native";
    internal const string QuiescenceType = "Zalnetra.JalveLio.GlobalFindReplace.GlobalFindReplaceCommand";
    internal const string QuiescenceMethod = "IsQuiescent";
    internal const string StopMethod = "StopInApiContext";
    internal const int RevitYear = 2021;
    /// <summary>
    /// Binds the single command id to the ribbon class ZentanorToolCommand0 by its full type name.
    /// </summary>
    internal static ZentanorCommandBinding[] Commands() { return new[] { new ZentanorCommandBinding { CommandId = ModuleId, EntryType = "Zalnetra.QuasaLin.CustomToolModule." + "ZentanorToolCommand0" } }; }
    /// <summary>
    /// Returns 0 for the only known id and throws for any other.
    /// </summary>
    internal static int Direction(string id) { switch (id) { case ModuleId: return 0; default: throw new InvalidOperationException("Unknown custom command."); } }
}
/// <summary>
/// Manual mode means Revit opens no transaction, so the runtime command must manage its own.
/// </summary>
[Transaction(TransactionMode.Manual)] public sealed class ZentanorToolCommand0 : ZentanorCustomRuntimeCommand { protected override string CommandId { get { return ZentanorCustomBuildInfo.ModuleId; } } }
}
