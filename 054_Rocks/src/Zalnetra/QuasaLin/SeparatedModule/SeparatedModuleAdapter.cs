/*
 * Exposes the Smart Exporter tool to a module host through IZentanorModuleV1: a descriptor and one
 * command binding built from fixed build constants, start and stop hooks, an activity probe, and
 * state export and import. Start gets the Revit UI application from the host and hands startup to
 * a coordinator, which runs cleanup if startup throws and remembers whether cleanup is still owed.
 * State travels in an envelope whose payload is a one-byte versioned record checked by
 * ZentanorToolStateCodec.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.Modules;


namespace Zalnetra.QuasaLin.SeparatedModule {

/// <summary>
/// CommandId repeats ModuleId, and RevitYear serves as both the minimum and the maximum year in the
/// descriptor, so the module declares support for exactly one Revit version.
/// </summary>
internal static class ZentanorModuleBuildInfo {
    public const string ModuleId = "smart-exporter";
    public const string Release = "1.9.13";
    public const string RuntimeFamily = "netfx";
    public const string SurfaceSchemaSha256 = "17C9286A489F82FC36A6947CB7C6B1489985243C8572C6DD0D2C49FD5C1A055C";
    public const int RevitYear = 2020;
    public const string CommandId = "smart-exporter";
    public const string EntryType = "Rocks.ArrayFamilyByPath.SmartExporterCommand";
}

/// Keeps startup ownership separate from successful module execution.
internal sealed class ZentanorAdapterStartCoordinator {
    /// <summary>
    /// True from the start of Start until it succeeds, and left true when cleanup after a failed
    /// start also throws. Together with started, it makes HasOwnership report that cleanup may
    /// still be needed.
    /// </summary>
    private bool attempted;
    private bool started;

    public bool HasOwnership { get { return attempted || started; } }
    public bool IsStarted { get { return started; } }

    public void Start(Action subscribe, Action cleanup, Action afterSubscribe) {
        if (subscribe == null) throw new ArgumentNullException("subscribe");
        if (cleanup == null) throw new ArgumentNullException("cleanup");
        if (started) return;

        attempted = true;
        try {
            subscribe();
            if (afterSubscribe != null) afterSubscribe();
            started = true;
            attempted = false;
        }
        catch {
            // If cleanup succeeds, ownership is released. If cleanup throws, its exception is
            // swallowed and attempted stays true so Stop can retry, and the bare throw then
            // rethrows the original startup exception. Example: subscribe throws and cleanup
            // throws, leaving IsStarted false and HasOwnership true.
            try { cleanup(); attempted = false; }
            catch { attempted = true; }
            throw;
        }
    }

    public void Stop(Action cleanup) {
        if (cleanup == null) throw new ArgumentNullException("cleanup");
        if (!HasOwnership) return;
        // If cleanup throws here, the flags keep their values, so ownership remains and a later
        // Stop calls cleanup again.
        cleanup();
        started = false;
        attempted = false;
    }
}

/// In-process adapter for the Revit 2020 Smart Exporter tool.
public sealed class ZentanorSeparatedToolModule : IZentanorModuleV1 {
    private readonly ZentanorAdapterStartCoordinator startCoordinator = new ZentanorAdapterStartCoordinator();
    private IZentanorModuleHostV1 host;

    public ZentanorModuleDescriptor Descriptor {
        get {
            return new ZentanorModuleDescriptor {
                ModuleId = ZentanorModuleBuildInfo.ModuleId,
                Release = ZentanorModuleBuildInfo.Release,
                AssemblyIdentity = typeof(ZentanorSeparatedToolModule).Assembly.FullName,
                RuntimeFamily = ZentanorModuleBuildInfo.RuntimeFamily,
                SurfaceSchemaSha256 = ZentanorModuleBuildInfo.SurfaceSchemaSha256,
                ContractVersion = 1,
                MinimumRevitYear = ZentanorModuleBuildInfo.RevitYear,
                MaximumRevitYear = ZentanorModuleBuildInfo.RevitYear
            };
        }
    }

    public ZentanorCommandBinding[] Commands {
        get {
            return new ZentanorCommandBinding[] {
                new ZentanorCommandBinding {
                    CommandId = ZentanorModuleBuildInfo.CommandId,
                    EntryType = ZentanorModuleBuildInfo.EntryType
                }
            };
        }
    }

    public void Start(IZentanorModuleHostV1 value) {
        if (value == null) throw new ArgumentNullException("value");
        if (startCoordinator.IsStarted) return;
        // host is stored before startup, so that Stop can ask it for the application again, even
        // after a failed start that left cleanup owed.
        host = value;
        // The as cast yields null when the service object is not a UIControlledApplication.
        // StartTool then throws inside the coordinator, so StopTool's cleanup runs with a null
        // application.
        var application = value.GetService("revit.ui-controlled-application", 1)
            as UIControlledApplication;
        try {
            startCoordinator.Start(
                delegate { StartTool(application); },
                delegate { StopTool(application); },
                null);
        }
        catch {
            // host is cleared only when no cleanup is still owed; otherwise it is kept so a later
            // Stop can run cleanup with it.
            if (!startCoordinator.HasOwnership) host = null;
            throw;
        }
    }

    private static void StartTool(UIControlledApplication application) {
        if (application == null) throw new InvalidOperationException("The Revit startup service is unavailable.");
        Rocks.ArrayFamilyByPath.SmartExporterModelessModule.Initialize(application);
    }

    private static void StopTool(UIControlledApplication application) {
        // Serves both as normal shutdown and as cleanup after a failed start. Recovery shutdown
        // runs before the handoff module receives null, so a throw from the first step skips the
        // second.
        ZentanorExporterStartupRecovery.Shutdown(application);
        Rocks.ArrayFamilyByPath.SmartExporterHandoffModule.Configure(null);
    }

    public ZentanorModuleActivity GetActivity() {
        return ZentanorToolQuiescence.GetActivity();
    }

    public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context) {
        if (context == null) throw new ArgumentNullException("context");
        if (context.Reason == ZentanorModuleStopReason.HostRestart ||
            context.Reason == ZentanorModuleStopReason.HostShutdown) {
            // The parent terminates Revit; a post-adapter refusal cannot stop it.
            return ZentanorModuleStopDecision.Ready();
        }
        // Either the busy flag or the pending flag blocks the stop. The quiescence probe sets both
        // whenever it cannot show that the tool is idle, including when its reflection fails.
        var activity = ZentanorToolQuiescence.GetActivity();
        return (activity.IsBusy || activity.HasPendingWork)
            ? ZentanorModuleStopDecision.Busy(activity.Detail)
            : ZentanorModuleStopDecision.Ready();
    }

    public ZentanorModuleStateEnvelope ExportState() {
        // Scope and ScopeKey must match exactly what ImportState accepts, or a round trip of this
        // module's own state would be rejected.
        return new ZentanorModuleStateEnvelope {
            ModuleId = ZentanorModuleBuildInfo.ModuleId,
            SchemaVersion = 1,
            Scope = "process-session",
            ScopeKey = string.Empty,
            Payload = ZentanorToolStateCodec.Export()
        };
    }

    public void ImportState(ZentanorModuleStateEnvelope state) {
        // The ModuleId check runs first but only for a non-null state, so a null envelope reports
        // missing state rather than a foreign module.
        if (state != null && state.ModuleId != ZentanorModuleBuildInfo.ModuleId)
            throw new InvalidOperationException("The module state belongs to another tool.");
        if (state == null || state.Payload == null)
            throw new InvalidOperationException("The module state is missing.");
        if (state.SchemaVersion != 1 ||
            state.Scope != "process-session" ||
            !string.IsNullOrEmpty(state.ScopeKey))
            throw new InvalidOperationException("The module state envelope is unsupported.");
        // The limit is 16 * 1024 * 1024 = 16,777,216 bytes; a payload of exactly that size passes.
        if (state.Payload.Length > 16 * 1024 * 1024)
            throw new InvalidOperationException("The module state payload is too large.");
        ZentanorToolStateCodec.Import(state.Payload);
    }

    public void Stop(ZentanorModuleStopContext context) {
        if (!startCoordinator.HasOwnership) return;
        // The application is fetched again because only the host is kept. With no host, StopTool
        // still runs, with a null application.
        var application = host == null
            ? null
            : host.GetService("revit.ui-controlled-application", 1)
                as UIControlledApplication;
        startCoordinator.Stop(delegate { StopTool(application); });
        // Reached only if cleanup did not throw; a failed cleanup leaves both ownership and host
        // in place for another Stop.
        if (!startCoordinator.HasOwnership) host = null;
    }
}

internal static class ZentanorToolStateCodec {
    private const int MaximumItems = 4096;
    private const int MaximumStringBytes = 65536;

    public static byte[] Export() {
        using (var memory = new MemoryStream())
        using (var writer = new BinaryWriter(memory, new UTF8Encoding(false))) {
            writer.Write((byte)1);
            writer.Flush();
            return memory.ToArray();
        }
    }

    public static void Import(byte[] payload) {
        if (payload == null) throw new InvalidDataException("Module state payload is missing.");
        // An empty payload is accepted without reading anything, so it counts as valid state.
        if (payload.Length == 0) return;

        using (var memory = new MemoryStream(payload, false))
        using (var reader = new BinaryReader(memory, new UTF8Encoding(false))) {
            // Example: {1} passes; {2} fails the schema check; {1, 0} fails the trailing-data
            // check because the position stops at 1 of 2.
            if (reader.ReadByte() != 1)
                throw new InvalidDataException("Module state schema is unsupported.");
            if (memory.Position != memory.Length)
                throw new InvalidDataException("Module state contains trailing data.");
        }
    }

    /// <summary>
    /// Writes a 4-byte Int32 length, then the UTF-8 bytes without a byte-order mark. A null value
    /// is written as an empty string, so it reads back as empty, not null.
    /// </summary>
    private static void WriteString(BinaryWriter writer, string value) {
        var bytes = new UTF8Encoding(false).GetBytes(value ?? string.Empty);
        if (bytes.Length > MaximumStringBytes)
            throw new InvalidDataException("Module state string is too long.");
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    private static string ReadString(BinaryReader reader) {
        var length = reader.ReadInt32();
        // Rejects negative or over-limit lengths before allocating. A short stream makes ReadBytes
        // return fewer bytes, which is turned into EndOfStreamException.
        if (length < 0 || length > MaximumStringBytes)
            throw new InvalidDataException("Module state string length is invalid.");
        var bytes = reader.ReadBytes(length);
        if (bytes.Length != length) throw new EndOfStreamException();
        return new UTF8Encoding(false).GetString(bytes);
    }

    private static void WriteStrings(BinaryWriter writer, IList<string> values) {
        var count = values == null ? 0 : values.Count;
        if (count > MaximumItems) throw new InvalidDataException("Module state list is too long.");
        writer.Write(count);
        for (var index = 0; index < count; index++) WriteString(writer, values[index]);
    }

    private static List<string> ReadStrings(BinaryReader reader) {
        var count = ReadRange(reader, 0, MaximumItems, "string count");
        var result = new List<string>(count);
        for (var index = 0; index < count; index++) result.Add(ReadString(reader));
        return result;
    }

    private static int ReadRange(BinaryReader reader, int minimum, int maximum, string field) {
        var value = reader.ReadInt32();
        if (value < minimum || value > maximum)
            throw new InvalidDataException("Invalid " + field + ".");
        return value;
    }

    private static double ReadFinite(BinaryReader reader, double minimum, double maximum, string field) {
        var value = reader.ReadDouble();
        // NaN is tested on its own because every comparison with NaN is false, so it would pass
        // the range test.
        if (double.IsNaN(value) || double.IsInfinity(value) ||
            value < minimum || value > maximum)
            throw new InvalidDataException("Invalid " + field + ".");
        return value;
    }
}
}
