/*
 * Implements the host's module contract for the 3D PDF tool. It reports a descriptor, one command
 * binding that names the entry type as a string, and its current activity. Start and stop go
 * through a coordinator that remembers whether cleanup is still owed. The host reference is kept
 * only while the coordinator holds ownership, so Stop can ask it for the UI application again.
 * State is exported and imported as a tagged envelope whose payload is handled by
 * ZentanorToolStateCodec.
 */
using System;
using System.Reflection;
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.Modules;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.QuasaLin.SeparatedModule
{
    /// <summary>
    /// Host-facing entry point. It binds the single PDF command and delegates start and stop
    /// bookkeeping to ZentanorAdapterStartCoordinator.
    /// </summary>
    public sealed class ZentanorSeparatedToolModule : IZentanorModuleV1
    {
        /// <summary>
        /// This is per instance. Its flags decide whether Start runs again and whether Stop does
        /// any cleanup.
        /// </summary>
        private readonly ZentanorAdapterStartCoordinator startCoordinator =
            new ZentanorAdapterStartCoordinator();
        /// <summary>
        /// Set in Start and cleared only once no ownership remains, so it survives a failed cleanup
        /// for Stop to use.
        /// </summary>
        private IZentanorModuleHostV1 host;

        public ZentanorModuleDescriptor Descriptor
        {
            get
            {
                // A new descriptor is built on every read. Because the minimum and maximum Revit
                // year are the same constant, the module declares exactly one supported year.
                return new ZentanorModuleDescriptor
                {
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

        public ZentanorCommandBinding[] Commands
        {
            get
            {
                // A new one-element array is returned on each call, so a caller that edits it does
                // not change later results.
                return new[]
                {
                    new ZentanorCommandBinding
                    {
                        CommandId = ZentanorModuleBuildInfo.CommandId,
                        EntryType = ZentanorModuleBuildInfo.EntryType
                    }
                };
            }
        }

        public void Start(IZentanorModuleHostV1 value)
        {
            if (value == null)
                throw new ArgumentNullException("value");
            // A second Start after a successful one returns without replacing the stored host.
            if (startCoordinator.IsStarted)
                return;

            host = value;
            // The 'as' cast gives null if the service is missing or has another type. That null is
            // passed on to the callbacks without a check here.
            UIControlledApplication application = value.GetService(
                "revit.ui-controlled-application",
                1) as UIControlledApplication;
            try
            {
                startCoordinator.Start(
                    () => StartTool(application),
                    () => StopTool(application),
                    null);
            }
            catch
            {
                // If cleanup also failed, the coordinator still owns the start. The host is then
                // kept so Stop can fetch the service and retry.
                if (!startCoordinator.HasOwnership)
                    host = null;
                throw;
            }
        }

        private static void StartTool(UIControlledApplication application) { }
        private static void StopTool(UIControlledApplication application) { }

        public ZentanorModuleActivity GetActivity()
        {
            return ZentanorToolQuiescence.GetActivity();
        }

        public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context");
            // Revit shutdown and activation-failure cleanup return Ready without checking
            // activity.
            if (context.Reason == ZentanorModuleStopReason.RevitShutdown ||
                context.Reason == ZentanorModuleStopReason.ActivationFailureCleanup)
                return ZentanorModuleStopDecision.Ready();

            ZentanorModuleActivity activity = ZentanorToolQuiescence.GetActivity();
            // Ready requires both flags to be clear. Any busy or pending work returns Busy with
            // the activity's detail text.
            if (!activity.IsBusy && !activity.HasPendingWork)
                return ZentanorModuleStopDecision.Ready();
            return ZentanorModuleStopDecision.Busy(activity.Detail);
        }

        public ZentanorModuleStateEnvelope ExportState()
        {
            // These envelope values are the same ones ImportState requires, so an exported state
            // can be imported again.
            return new ZentanorModuleStateEnvelope
            {
                ModuleId = ZentanorModuleBuildInfo.ModuleId,
                SchemaVersion = 1,
                Scope = "process-session",
                ScopeKey = string.Empty,
                Payload = ZentanorToolStateCodec.Export()
            };
        }

        public void ImportState(ZentanorModuleStateEnvelope state)
        {
            // The module id is checked first, and only when state is non-null. A null state and a
            // null payload both report a missing state.
            if (state != null && state.ModuleId != ZentanorModuleBuildInfo.ModuleId)
                throw new InvalidOperationException(
                    "The module state belongs to another tool.");
            if (state == null || state.Payload == null)
                throw new InvalidOperationException(
                    "The module state is missing.");
            if (state.SchemaVersion != 1 ||
                state.Scope != "process-session" ||
                !string.IsNullOrEmpty(state.ScopeKey))
                throw new InvalidOperationException(
                    "The module state envelope is unsupported.");
            // The limit is 16 * 1024 * 1024 = 16,777,216 bytes, checked before the payload is
            // decoded.
            if (state.Payload.Length > 16 * 1024 * 1024)
                throw new InvalidOperationException("The module state payload is too large.");
            ZentanorToolStateCodec.Import(state.Payload);
        }

        public void Stop(ZentanorModuleStopContext context)
        {
            if (!startCoordinator.HasOwnership)
                return;
            // The UI application is not stored, so it is fetched again from the host at stop time.
            UIControlledApplication application = host == null
                ? null
                : host.GetService("revit.ui-controlled-application", 1)
                    as UIControlledApplication;
            startCoordinator.Stop(() => StopTool(application));
            // If cleanup throws, the exception leaves before this line, and both the coordinator's
            // ownership and the host reference stay in place.
            if (!startCoordinator.HasOwnership)
                host = null;
        }
    }
}
