/*
 * Plugs the Workset Control tool into a module host. It describes the module and its single
 * command, starts and stops it through a small ownership tracker, reports activity and stop
 * readiness from the quiescence check, and round-trips tool state through the envelope and codec.
 * Start keeps the host reference and hands start and cleanup delegates to the coordinator. Stop
 * fetches the application service again and runs cleanup through the same coordinator. The host
 * reference is dropped only once the coordinator no longer claims ownership.
 */
using System;
using System.Reflection;
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.SeparatedModule
{
    /// <summary>
    /// Tracks whether an adapter start is in progress or finished. attempted stays true after a
    /// failed start whose cleanup also failed, so HasOwnership keeps reporting that cleanup is
    /// still owed.
    /// </summary>
    internal sealed class ZentanorAdapterStartCoordinator
    {
        private bool attempted;
        private bool started;

        public bool HasOwnership { get { return attempted || started; } }
        public bool IsStarted { get { return started; } }

        /// <summary>
        /// Runs subscribe and then the optional afterSubscribe; the adapter is marked started only
        /// when both return. On failure cleanup runs and the original exception is rethrown. A
        /// cleanup exception is swallowed but leaves attempted true. A second Start after success
        /// returns without subscribing again.
        /// </summary>
        public void Start(
            Action subscribe,
            Action cleanup,
            Action afterSubscribe)
        {
            if (subscribe == null) { throw new ArgumentNullException("subscribe"); }
            if (cleanup == null) { throw new ArgumentNullException("cleanup"); }
            if (started) { return; }
            attempted = true;
            try
            {
                subscribe();
                if (afterSubscribe != null) { afterSubscribe(); }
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
        /// Does nothing without ownership. If cleanup throws, both flags keep their values and the
        /// exception propagates, so a later Stop tries cleanup again.
        /// </summary>
        public void Stop(Action cleanup)
        {
            if (cleanup == null) { throw new ArgumentNullException("cleanup"); }
            if (!HasOwnership) { return; }
            cleanup();
            started = false;
            attempted = false;
        }
    }

    public sealed class ZentanorSeparatedToolModule : IZentanorModuleV1
    {
        private const string ModuleId = "workset-control";
        private const string ApplicationService = "revit.ui-controlled-application";
        private const string StateScope = "process-session";

        /// <summary>
        /// Set at Start and kept while the coordinator owns the adapter, so Stop can ask it for the
        /// application service again.
        /// </summary>
        private IZentanorModuleHostV1 host;
        private readonly ZentanorAdapterStartCoordinator startCoordinator =
            new ZentanorAdapterStartCoordinator();

        /// <summary>
        /// Built fresh on each read. The minimum and maximum Revit years are equal, so the module
        /// declares exactly one supported year.
        /// </summary>
        public ZentanorModuleDescriptor Descriptor
        {
            get
            {
                return new ZentanorModuleDescriptor
                {
                    ModuleId = ModuleId,
                    Release = "0.1.4",
                    AssemblyIdentity = typeof(ZentanorSeparatedToolModule).Assembly.FullName,
                    RuntimeFamily = "netfx",
                    SurfaceSchemaSha256 = "BAFBBA439A75FE0A2E42667D19AA1DD6CBD5AF43B2829580446E407AE91F7BF4",
                    ContractVersion = 1,
                    MinimumRevitYear = 2019,
                    MaximumRevitYear = 2019
                };
            }
        }

        /// <summary>
        /// One command, whose id equals the module id and whose entry type is named by a string.
        /// </summary>
        public ZentanorCommandBinding[] Commands
        {
            get
            {
                return new[]
                {
                    new ZentanorCommandBinding
                    {
                        CommandId = ModuleId,
                        EntryType = "Zalnetra.JalveLio.WorksetControl.WorksetControlCommand"
                    }
                };
            }
        }

        /// <summary>
        /// A second call after a successful start returns without replacing host.
        /// </summary>
        public void Start(IZentanorModuleHostV1 value)
        {
            if (value == null) { throw new ArgumentNullException("value"); }
            if (startCoordinator.IsStarted) { return; }
            host = value;
            // The as cast yields null when the returned service is not a UIControlledApplication.
            // That null is passed on to the delegates rather than rejected here.
            UIControlledApplication application =
                value.GetService(ApplicationService, 1) as UIControlledApplication;
            try
            {
                startCoordinator.Start(
                    delegate { StartTool(application); },
                    delegate { StopTool(application); },
                    null);
            }
            catch
            {
                // If the coordinator's cleanup succeeded, it owns nothing and the host is
                // forgotten. If cleanup also failed, host is kept so Stop can retry.
                if (!startCoordinator.HasOwnership) { host = null; }
                throw;
            }
        }

        private static void StartTool(UIControlledApplication application)
        {
        }

        /// <summary>
        /// Refuses to report success while the tool command says a session is still active. Inside
        /// the coordinator this exception keeps ownership.
        /// </summary>
        private static void StopTool(UIControlledApplication application)
        {
            if (!Zalnetra.JalveLio.WorksetControl.WorksetControlCommand.StopInApiContext())
            {
                throw new InvalidOperationException(
                    "Workset Control still owns an active session.");
            }
        }

        public ZentanorModuleActivity GetActivity()
        {
            return ZentanorToolQuiescence.GetActivity();
        }

        /// <summary>
        /// Host shutdown and forced stops are accepted without asking the tool. For other reasons
        /// the module is ready only when the activity is neither busy nor has pending work.
        /// Otherwise the activity's detail text is returned with the busy decision.
        /// </summary>
        public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context)
        {
            if (context == null) { throw new ArgumentNullException("context"); }
            if (context.Reason == ZentanorModuleStopReason.HostShutdown ||
                context.Reason == ZentanorModuleStopReason.ForcedStop)
            {
                return ZentanorModuleStopDecision.Ready();
            }
            ZentanorModuleActivity activity = ZentanorToolQuiescence.GetActivity();
            if (!activity.IsBusy && !activity.HasPendingWork)
            {
                return ZentanorModuleStopDecision.Ready();
            }
            return ZentanorModuleStopDecision.Busy(activity.Detail);
        }

        public ZentanorModuleStateEnvelope ExportState()
        {
            return new ZentanorModuleStateEnvelope
            {
                ModuleId = ModuleId,
                SchemaVersion = 1,
                Scope = StateScope,
                ScopeKey = string.Empty,
                Payload = ZentanorToolStateCodec.Export()
            };
        }

        /// <summary>
        /// Checks run in a fixed order. A state from another module is rejected before a missing
        /// payload. Then the envelope must be schema 1 in the process-session scope with a null or
        /// empty key. Finally the payload must be at most 16 MiB (16,777,216 bytes) before the
        /// codec parses it.
        /// </summary>
        public void ImportState(ZentanorModuleStateEnvelope state)
        {
            if (state != null && state.ModuleId != ModuleId)
            {
                throw new InvalidOperationException(
                    "The module state belongs to another tool.");
            }
            if (state == null || state.Payload == null)
            {
                throw new InvalidOperationException("The module state is missing.");
            }
            if (state.SchemaVersion != 1 || state.Scope != StateScope ||
                !string.IsNullOrEmpty(state.ScopeKey))
            {
                throw new InvalidOperationException(
                    "The module state envelope is unsupported.");
            }
            if (state.Payload.Length > 16 * 1024 * 1024)
            {
                throw new InvalidOperationException(
                    "The module state payload is too large.");
            }
            ZentanorToolStateCodec.Import(state.Payload);
        }

        public void Stop(ZentanorModuleStopContext context)
        {
            // The service is fetched again here because only host, not the application, is kept
            // between Start and Stop.
            if (!startCoordinator.HasOwnership) { return; }
            UIControlledApplication application = host == null
                ? null
                : host.GetService(ApplicationService, 1) as UIControlledApplication;
            startCoordinator.Stop(delegate { StopTool(application); });
            // After a successful stop ownership is released and host is cleared. A throwing
            // cleanup leaves before this line, so host is kept for a retry.
            if (!startCoordinator.HasOwnership) { host = null; }
        }
    }
}
