/*
 * Connects the Workset Control command to a module host. Start gets the Revit UI application
 * service from the host and passes start and stop actions to ZentanorAdapterStartCoordinator,
 * which tracks whether anything still needs cleanup. Stop uses that same ownership to decide
 * whether to run cleanup and when to drop the stored host. PrepareStop and GetActivity both rely
 * on ZentanorToolQuiescence, which reports busy unless the command proves it is idle. ExportState
 * and ImportState wrap a one-byte payload from ZentanorToolStateCodec in an envelope whose id,
 * schema, scope and key must match on import.
 */
using System;
using System.IO;
using System.Text;
using Autodesk.Revit.UI;
using Zalnetra.JalveLio.WorksetControl;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.SeparatedModule
{
  internal sealed class ZentanorAdapterStartCoordinator
  {
    /// <summary>
    /// True while a start is running, or after a failed start whose cleanup also threw. While it is
    /// set, Stop still runs cleanup.
    /// </summary>
    private bool attempted;
    private bool started;

    public bool HasOwnership { get { return attempted || started; } }
    public bool IsStarted { get { return started; } }

    /// <summary>
    /// On failure, cleanup runs at once. If cleanup succeeds, ownership is released; if it throws,
    /// its exception is swallowed and attempted stays true. In both cases the original failure is
    /// rethrown.
    /// </summary>
    public void Start(Action subscribe, Action cleanup, Action afterSubscribe)
    {
      if (subscribe == null) throw new ArgumentNullException("subscribe");
      if (cleanup == null) throw new ArgumentNullException("cleanup");
      if (started) return;
      attempted = true;
      try
      {
        subscribe();
        if (afterSubscribe != null) afterSubscribe();
        started = true;
        attempted = false;
      }
      catch
      {
        try { cleanup(); attempted = false; }
        catch { attempted = true; }
        throw;
      }
    }

    /// <summary>
    /// If cleanup throws, both flags keep their values, so ownership remains and a later Stop calls
    /// cleanup again.
    /// </summary>
    public void Stop(Action cleanup)
    {
      if (cleanup == null) throw new ArgumentNullException("cleanup");
      if (!HasOwnership) return;
      cleanup();
      started = false;
      attempted = false;
    }
  }

  public sealed class ZentanorSeparatedToolModule : IZentanorModuleV1
  {
    private const string ModuleId = "workset-control";
    private const string UiApplicationService = "revit.ui-controlled-application";
    private const string StateScope = "process-session";
    private IZentanorModuleHostV1 host;
    private readonly ZentanorAdapterStartCoordinator startCoordinator = new ZentanorAdapterStartCoordinator();

    public ZentanorModuleDescriptor Descriptor
    {
      get
      {
        return new ZentanorModuleDescriptor
        {
          ModuleId = ModuleId, Release = "0.1.4", AssemblyIdentity = typeof(ZentanorSeparatedToolModule).Assembly.FullName,
          RuntimeFamily = "net8", SurfaceSchemaSha256 = "BAFBBA439A75FE0A2E42667D19AA1DD6CBD5AF43B2829580446E407AE91F7BF4",
          ContractVersion = 1, MinimumRevitYear = 2025, MaximumRevitYear = 2025
        };
      }
    }

    public ZentanorCommandBinding[] Commands
    {
      get
      {
        return new[] { new ZentanorCommandBinding { CommandId = ModuleId, EntryType = "Zalnetra.JalveLio.WorksetControl.WorksetControlCommand" } };
      }
    }

    public void Start(IZentanorModuleHostV1 value)
    {
      if (value == null) throw new ArgumentNullException("value");
      if (startCoordinator.IsStarted) return;
      host = value;
      // The as cast leaves application null when the host returns null or another type, and the
      // stop action receives that null unchanged.
      UIControlledApplication application = value.GetService(UiApplicationService, 1) as UIControlledApplication;
      try
      {
        startCoordinator.Start(() => StartTool(application), () => StopTool(application), null);
      }
      catch
      {
        // When cleanup failed, the coordinator still has ownership, so host is kept for Stop to
        // fetch the application again.
        if (!startCoordinator.HasOwnership) host = null;
        throw;
      }
    }

    private static void StartTool(UIControlledApplication application)
    {
    }

    private static void StopTool(UIControlledApplication application)
    {
      // A false result throws, which makes the coordinator keep ownership so the stop can be
      // retried.
      if (!WorksetControlCommand.StopInApiContext())
        throw new InvalidOperationException("Workset Control still owns an active session.");
    }

    public ZentanorModuleActivity GetActivity()
    {
      return ZentanorToolQuiescence.GetActivity();
    }

    public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context)
    {
      if (context == null) throw new ArgumentNullException("context");
      // Shutdown and activation-failure cleanup stop regardless of activity. Any other reason
      // waits until the tool is neither busy nor holding pending work.
      if (context.Reason == ZentanorModuleStopReason.RevitShutdown || context.Reason == ZentanorModuleStopReason.ActivationFailureCleanup)
        return ZentanorModuleStopDecision.Ready();
      ZentanorModuleActivity activity = ZentanorToolQuiescence.GetActivity();
      if (!activity.IsBusy && !activity.HasPendingWork) return ZentanorModuleStopDecision.Ready();
      return ZentanorModuleStopDecision.Busy(activity.Detail);
    }

    public ZentanorModuleStateEnvelope ExportState()
    {
      return new ZentanorModuleStateEnvelope { ModuleId = ModuleId, SchemaVersion = 1, Scope = StateScope, ScopeKey = string.Empty, Payload = ZentanorToolStateCodec.Export() };
    }

    public void ImportState(ZentanorModuleStateEnvelope state)
    {
      // The checks run in order: a foreign module id, then a missing envelope or payload, then an
      // unsupported schema, scope or key, then a payload over 16777216 bytes (16 MiB). Only after
      // all of them is the payload decoded.
      if (state != null && state.ModuleId != ModuleId) throw new InvalidOperationException("The module state belongs to another tool.");
      if (state == null || state.Payload == null) throw new InvalidOperationException("The module state is missing.");
      if (state.SchemaVersion != 1 || state.Scope != StateScope || !string.IsNullOrEmpty(state.ScopeKey))
        throw new InvalidOperationException("The module state envelope is unsupported.");
      if (state.Payload.Length > 16777216) throw new InvalidOperationException("The module state payload is too large.");
      ZentanorToolStateCodec.Import(state.Payload);
    }

    public void Stop(ZentanorModuleStopContext context)
    {
      if (!startCoordinator.HasOwnership) return;
      UIControlledApplication application = host == null ? null : host.GetService(UiApplicationService, 1) as UIControlledApplication;
      startCoordinator.Stop(() => StopTool(application));
      if (!startCoordinator.HasOwnership) host = null;
    }
  }

  internal static class ZentanorToolQuiescence
  {
    public static ZentanorModuleActivity GetActivity()
    {
      try
      {
        // An exception from the check is also reported as busy, so a stop is refused when idleness
        // cannot be shown.
        if (!WorksetControlCommand.IsQuiescent())
          return Busy("Close Workset Control after restoring any isolated view before updating it.");
        return ZentanorModuleActivity.Idle;
      }
      catch (Exception error)
      {
        return Busy("Quiescence could not be proven: " + error.GetType().Name + ".");
      }
    }

    private static ZentanorModuleActivity Busy(string detail)
    {
      return new ZentanorModuleActivity(true, true, detail);
    }
  }

  internal static class ZentanorToolStateCodec
  {
    /// <summary>
    /// Writes only the schema byte, so the payload is always the single byte 1. Flush pushes it
    /// into the stream before ToArray.
    /// </summary>
    public static byte[] Export()
    {
      using (MemoryStream stream = new MemoryStream())
      using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
      {
        writer.Write((byte)1);
        writer.Flush();
        return stream.ToArray();
      }
    }

    public static void Import(byte[] payload)
    {
      if (payload == null) throw new InvalidDataException("Module state payload is missing.");
      // An empty payload is accepted as no state. Otherwise only the single byte 1 is allowed, so
      // {1} passes, {2} fails the schema check and {1, 0} fails the trailing-data check.
      if (payload.Length == 0) return;
      using (MemoryStream stream = new MemoryStream(payload, false))
      using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
      {
        byte schema = reader.ReadByte();
        if (schema != 1) throw new InvalidDataException("Module state schema is unsupported.");
        if (stream.Position != stream.Length) throw new InvalidDataException("Module state contains trailing data.");
      }
    }
  }
}
