/*
 * Loads a separately packaged, hash-checked runtime assembly on first command use, then forwards
 * Revit commands to a static entry method in it by reflection. Start records the host and
 * publishes the instance through the static Current, which ZentanorCustomRuntimeCommand reads when
 * Revit runs a command; Stop clears both, so commands fail until the next Start. GetActivity and
 * PrepareStop consult the runtime's bool quiescence hook so the host can hold off stopping while
 * the tool still has work. State export always produces an envelope with a zero-length payload,
 * and import accepts only that.
 */
using System;
using System.IO;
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
    /// Set together with entry only after every digest check passes, so a non-null value means
    /// LoadRuntime completed.
    /// </summary>
    private Assembly runtime;
    private Type entry;
    private bool ownsStartup;
    private bool usedLegacyModeless;
    private byte[] pendingState;
    /// <summary>
    /// Process-wide handle to the started instance; the command classes reach the module only
    /// through it.
    /// </summary>
    internal static ZentanorCustomToolModule Current;

    /// <summary>
    /// Built fresh on each read; minimum and maximum year are both RevitYear, so exactly one Revit
    /// year is declared.
    /// </summary>
    public ZentanorModuleDescriptor Descriptor
    {
        get
        {
            var result = new ZentanorModuleDescriptor();
            result.ModuleId = ZentanorCustomBuildInfo.ModuleId;
            result.Release = ZentanorCustomBuildInfo.Release;
            result.AssemblyIdentity = GetType().Assembly.FullName;
            result.RuntimeFamily = ZentanorCustomBuildInfo.RuntimeFamily;
            result.SurfaceSchemaSha256 = ZentanorCustomBuildInfo.SurfaceSchemaSha256;
            result.ContractVersion = 1;
            result.MinimumRevitYear = ZentanorCustomBuildInfo.RevitYear;
            result.MaximumRevitYear = ZentanorCustomBuildInfo.RevitYear;
            return result;
        }
    }
    public ZentanorCommandBinding[] Commands { get { return ZentanorCustomBuildInfo.Commands(); } }
    /// <summary>
    /// Later Start calls while a host is set are ignored, keeping the first host and leaving
    /// Current unchanged.
    /// </summary>
    public void Start(IZentanorModuleHostV1 value)
    {
        if (value == null) throw new ArgumentNullException("value");
        if (host != null) return;
        host = value;
        Current = this;
    }
    /// <summary>
    /// Idle until the runtime is loaded. After that, a false result from the quiescence hook, or
    /// any failure to find or invoke it, reports pending work, so an unverifiable state never reads
    /// as idle.
    /// </summary>
    public ZentanorModuleActivity GetActivity()
    {
        if (runtime == null) return ZentanorModuleActivity.Idle;
        if (usedLegacyModeless)
            return new ZentanorModuleActivity(false, true,
                "This preserved legacy runtime has no verified cleanup hook; its update activates after Revit restarts.");
        if (!String.IsNullOrEmpty(ZentanorCustomBuildInfo.QuiescenceMethod))
        {
            try
            {
                Type owner = runtime.GetType(ZentanorCustomBuildInfo.QuiescenceType, true, false);
                // The hook must be public, static and parameterless; a missing method or a
                // non-bool return type is treated as a failure.
                MethodInfo method = owner.GetMethod(ZentanorCustomBuildInfo.QuiescenceMethod,
                    BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                if (method == null || method.ReturnType != typeof(bool))
                    throw new MissingMethodException("A bool quiescence hook is required.");
                if (!(bool)method.Invoke(null, null))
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
        // On Revit shutdown or activation-failure cleanup, stop proceeds without asking the
        // tool.
        if (context.Reason == ZentanorModuleStopReason.ActivationFailureCleanup || context.Reason == ZentanorModuleStopReason.RevitShutdown)
            return ZentanorModuleStopDecision.Ready();
        // For other reasons, stopping is allowed only when the tool is neither busy nor has
        // pending work; otherwise its detail text is passed back.
        ZentanorModuleActivity activity = GetActivity();
        return (!activity.IsBusy && !activity.HasPendingWork)
            ? ZentanorModuleStopDecision.Ready()
            : ZentanorModuleStopDecision.Busy(activity.Detail);
    }
    /// <summary>
    /// Writes the same module id, schema version and scope that ImportState requires, with a
    /// zero-length payload.
    /// </summary>
    public ZentanorModuleStateEnvelope ExportState()
    {
        byte[] payload = new byte[0];
        var envelope = new ZentanorModuleStateEnvelope();
        envelope.ModuleId = ZentanorCustomBuildInfo.ModuleId;
        envelope.SchemaVersion = 1;
        envelope.Scope = "process-session";
        envelope.ScopeKey = "";
        envelope.Payload = payload;
        return envelope;
    }
    public void ImportState(ZentanorModuleStateEnvelope state)
    {
        // Rejects null, a foreign module id, another schema version or scope, a null payload, or
        // one over 16777216 bytes (16 MiB).
        if (state == null || state.ModuleId != ZentanorCustomBuildInfo.ModuleId || state.SchemaVersion != 1 ||
            state.Scope != "process-session" || state.ScopeKey != "" ||
            state.Payload == null || state.Payload.Length > 16777216)
            throw new InvalidDataException("The custom tool state envelope is invalid.");
        // Any non-empty payload is refused because no state format exists for it.
        if (state.Payload.Length != 0)
            throw new InvalidDataException("This tool has no transient state schema.");
        pendingState = state.Payload.Length == 0 ? null : (byte[])state.Payload.Clone();
    }
    public void Stop(ZentanorModuleStopContext context)
    {
        // Stop without a prior Start does nothing. A stop hook returning false throws before host
        // and Current are cleared, so the module stays active.
        if (host == null) return;
        if (runtime != null && !String.IsNullOrEmpty(ZentanorCustomBuildInfo.StopMethod))
        {
            object result = Call(ZentanorCustomBuildInfo.StopMethod, Type.EmptyTypes, new object[0]);
            if (result is bool && !(bool)result) throw new InvalidOperationException("Custom tool cleanup is incomplete.");
        }
        ownsStartup = false;
        host = null;
        // Clears Current only if it still points here, so a newer instance's registration is left
        // alone.
        if (ReferenceEquals(Current, this)) Current = null;
    }
    public void BindRibbonControl(string commandId, object control) { }

    /// <summary>
    /// Requires an active host; the runtime loads lazily on the first command. Exceptions thrown
    /// inside the entry method arrive wrapped in TargetInvocationException, which the command base
    /// class unwraps.
    /// </summary>
    internal Result Execute(string commandId, ExternalCommandData data, ref string message, ElementSet elements)
    {
        if (host == null || data == null || data.Application == null)
            throw new InvalidOperationException("The active custom tool host is unavailable.");
        LoadRuntime();
        int direction = ZentanorCustomBuildInfo.Direction(commandId);
        // With direction 0 the entry method receives only the UIApplication; any other value is
        // passed as a second int argument.
        if (direction == 0) Call(ZentanorCustomBuildInfo.EntryMethod, new Type[] { typeof(UIApplication) },
            new object[] { data.Application });
        else Call(ZentanorCustomBuildInfo.EntryMethod, new Type[] { typeof(UIApplication), typeof(int) },
            new object[] { data.Application, direction });
        return Result.Succeeded;
    }
    private void LoadRuntime()
    {
        if (runtime != null) return;
        string root = Path.GetDirectoryName(GetType().Assembly.Location);
        string relative = ZentanorCustomBuildInfo.RuntimeFile;
        // The relative path must stay inside the module folder: rooted paths, '..' and drive
        // colons are refused before combining.
        if (Path.IsPathRooted(relative) || relative.Contains("..") || relative.IndexOf(':') >= 0)
            throw new InvalidDataException("Invalid custom runtime path.");
        string path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The appended separator keeps a sibling folder whose name merely starts with the module
        // folder's name from passing.
        if (!path.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Runtime escapes its signed package.");
        Verify(path, ZentanorCustomBuildInfo.RuntimeSha256);
        // If an assembly with the same full name is already loaded, it must match the digest too,
        // because LoadFrom can return that loaded copy instead of reading the file.
        string requestedName = AssemblyName.GetAssemblyName(path).FullName;
        foreach (Assembly current in AppDomain.CurrentDomain.GetAssemblies())
            if (current.FullName == requestedName) Verify(current.Location, ZentanorCustomBuildInfo.RuntimeSha256);
        Assembly assembly = Assembly.LoadFrom(path);
        // Checks the file the loaded assembly actually came from.
        Verify(assembly.Location, ZentanorCustomBuildInfo.RuntimeSha256);
        // Throws if the entry type is absent; because runtime is still unset, the next command
        // retries the whole load.
        Type owner = assembly.GetType(ZentanorCustomBuildInfo.EntryType, true, false);
        runtime = assembly;
        entry = owner;
    }
    /// <summary>
    /// Matches a public static method by exact parameter types; a missing overload throws
    /// MissingMethodException.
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
        var service = host.GetService("zentanor.session-object-identity.v1", 1)
            as IZentanorSessionObjectIdentityV1;
        if (service == null) throw new InvalidOperationException("Session object identity service is unavailable.");
        return service;
    }
    /// <summary>
    /// BitConverter produces uppercase hex, and the comparison is ordinal once dashes are removed,
    /// so the expected digest must be 64 uppercase hex characters.
    /// </summary>
    private static void Verify(string path, string expected)
    {
        if (string.IsNullOrEmpty(path) || expected == null || expected.Length != 64)
            throw new InvalidDataException("The runtime has no verifiable file.");
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var sha256 = System.Security.Cryptography.SHA256.Create())
        {
            string actual = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
            if (actual != expected) throw new InvalidDataException("Custom runtime digest mismatch.");
        }
    }
}
/// <summary>
/// Base for Revit command classes: each subclass supplies a command id, and every exception becomes
/// Result.Failed, with its message set for Revit to show.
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
            // Reflection wraps the entry method's exception; its inner message is the one that
            // describes the tool's failure.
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
}
