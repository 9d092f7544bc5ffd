/*
 * Connects the Model Check tool to the module host: it describes the module and its single
 * command, starts and stops the tool through a start coordinator, reports activity for stop
 * decisions, and carries the history state between sessions. Exported state wraps the adapter's
 * payload in a fixed envelope. Imported state is validated at once but only stored; it is applied
 * inside the coordinator's start action, right after the tool starts, using the host saved by
 * Start.
 */
using System;
using System.Reflection;
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.Modules;
using Rocks.ArrayFamilyByPath.ModelCheck.Services;

namespace Zalnetra.QuasaLin.SeparatedModule
{
    public sealed class ZentanorSeparatedToolModule : IZentanorModuleV1
    {
        /// <summary>
        /// Tracks whether the tool is started and whether this instance owns its running state;
        /// Start and Stop check it before touching host.
        /// </summary>
        private readonly ZentanorAdapterStartCoordinator startCoordinator =
            new ZentanorAdapterStartCoordinator();
        /// <summary>
        /// Set by Start and cleared only when the coordinator no longer holds ownership;
        /// ExportState and Stop read it.
        /// </summary>
        private IZentanorModuleHostV1 host;
        /// <summary>
        /// Copy of a validated import waiting for the next start action; cleared after Start
        /// succeeds.
        /// </summary>
        private byte[] pendingModelCheckState;

        /// <summary>
        /// A new descriptor is built on every get. The Revit year range limits the module to 2020.
        /// </summary>
        public ZentanorModuleDescriptor Descriptor
        {
            get
            {
                return new ZentanorModuleDescriptor
                {
                    ModuleId = "model-check",
                    Release = "0.2.0",
                    AssemblyIdentity = typeof(ZentanorSeparatedToolModule).Assembly.FullName,
                    RuntimeFamily = "netfx",
                    SurfaceSchemaSha256 =
                        "0F09BCD2B780AFB066A80C3F1CAD3D745ED5A522284A97921DE6DC5ECDCE35E3",
                    ContractVersion = 1,
                    MinimumRevitYear = 2020,
                    MaximumRevitYear = 2020
                };
            }
        }

        public ZentanorCommandBinding[] Commands
        {
            get
            {
                return new[] { new ZentanorCommandBinding
                {
                    CommandId = "model-check",
                    EntryType = "Rocks.ArrayFamilyByPath.ModelCheckCommand"
                }};
            }
        }

        public void Start(IZentanorModuleHostV1 value)
        {
            if (value == null)
                throw new ArgumentNullException("value");
            // A Start after a successful one is ignored, so host is not replaced and pending state
            // is not applied again.
            if (startCoordinator.IsStarted)
                return;
            host = value;
            // The application may be null here; StartTool, called inside the start action, rejects
            // that case.
            var application = value.GetService(
                "revit.ui-controlled-application", 1) as UIControlledApplication;
            try
            {
                // The start action applies pending state only after the tool has started; the
                // second delegate is the matching stop action.
                startCoordinator.Start(
                    () =>
                    {
                        StartTool(application);
                        if (pendingModelCheckState != null)
                            ZentanorModelCheckHistoryStateAdapter.Apply(pendingModelCheckState, value);
                    },
                    () => StopTool(application),
                    null);
                // Reached only when the coordinator's Start did not throw, so a failed apply keeps
                // the pending state for a later attempt.
                pendingModelCheckState = null;
            }
            catch
            {
                // Host is kept when the coordinator still holds ownership after a failure, so a
                // later Stop can still look up the application.
                if (!startCoordinator.HasOwnership)
                    host = null;
                throw;
            }
        }

        private static void StartTool(UIControlledApplication application)
        {
            if (application == null)
                throw new InvalidOperationException("The Revit startup service is unavailable.");
            ZalnetraCheckLifecycle.Start(application);
        }

        private static void StopTool(UIControlledApplication application)
        {
            ZalnetraCheckLifecycle.Stop(application);
        }

        public ZentanorModuleActivity GetActivity()
        {
            return ZentanorToolQuiescence.GetActivity();
        }

        public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            // A shutdown or activation-failure cleanup stop never waits on the tool's activity.
            if (context.Reason == ZentanorModuleStopReason.RevitShutdown ||
                context.Reason == ZentanorModuleStopReason.ActivationFailureCleanup)
                return ZentanorModuleStopDecision.Ready();
            // For other reasons the module is ready only when the tool is neither busy nor has
            // pending work; otherwise the activity detail is reported as busy.
            ZentanorModuleActivity activity = ZentanorToolQuiescence.GetActivity();
            if (!activity.IsBusy && !activity.HasPendingWork)
                return ZentanorModuleStopDecision.Ready();
            return ZentanorModuleStopDecision.Busy(activity.Detail);
        }

        public ZentanorModuleStateEnvelope ExportState()
        {
            // These envelope fields must match what ImportState accepts: the same module id,
            // schema 1, process-session scope and an empty key.
            return new ZentanorModuleStateEnvelope
            {
                ModuleId = "model-check",
                SchemaVersion = 1,
                Scope = "process-session",
                ScopeKey = string.Empty,
                Payload = ZentanorModelCheckHistoryStateAdapter.Export(host)
            };
        }

        public void ImportState(ZentanorModuleStateEnvelope state)
        {
            if (state != null && state.ModuleId != "model-check")
                throw new InvalidOperationException("The module state belongs to another tool.");
            if (state == null || state.Payload == null)
                throw new InvalidOperationException("The module state is missing.");
            // A null ScopeKey is accepted just like an empty one.
            if (state.SchemaVersion != 1 ||
                state.Scope != "process-session" || !string.IsNullOrEmpty(state.ScopeKey))
                throw new InvalidOperationException("The module state envelope is unsupported.");
            if (state.Payload.Length > 16 * 1024 * 1024)
                throw new InvalidOperationException("The module state payload is too large.");

            // Validation parses the payload without resolving documents, so an import can arrive
            // before Start has provided the identity service.
            ZentanorModelCheckHistoryStateAdapter.Validate(state.Payload);
            // Cloned so that later changes to the caller's array cannot alter the bytes that were
            // validated.
            pendingModelCheckState = (byte[])state.Payload.Clone();
        }

        public void Stop(ZentanorModuleStopContext context)
        {
            if (!startCoordinator.HasOwnership)
                return;
            // The application is looked up again from the saved host; it is null when host is
            // null.
            var application = host == null ? null : host.GetService(
                "revit.ui-controlled-application", 1) as UIControlledApplication;
            startCoordinator.Stop(() => StopTool(application));
            // Host is released only when the coordinator has given up ownership, matching the
            // failure path in Start.
            if (!startCoordinator.HasOwnership)
                host = null;
        }

    }
}
