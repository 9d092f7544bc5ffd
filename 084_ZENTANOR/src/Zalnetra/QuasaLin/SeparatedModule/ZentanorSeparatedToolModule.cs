/*
 * Plugs the graphic-properties tool into a module host. ZentanorSeparatedToolModule answers the
 * host's descriptor, command and activity queries from ZentanorModuleBuildInfo and
 * ZentanorToolQuiescence, and it moves tool state through ZentanorToolStateCodec. Start and stop
 * are handed to ZentanorAdapterStartCoordinator, which records whether startup finished (started)
 * or failed without a successful cleanup (attempted). Either flag counts as ownership, and the
 * module keeps its host reference while ownership is held, so a later Stop can still run cleanup
 * after a half-failed Start.
 */
using System;
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.SeparatedModule
{
    internal sealed class ZentanorAdapterStartCoordinator
    {
        /// <summary>
        /// attempted is true while a start runs. Afterwards it stays true only when that start
        /// failed and its cleanup also threw.
        /// </summary>
        private bool attempted;
        private bool started;

        public bool HasOwnership { get { return attempted || started; } }
        public bool IsStarted { get { return started; } }

        public void Start(Action subscribe, Action cleanup,
            Action afterSubscribe)
        {
            if (subscribe == null) throw new ArgumentNullException("subscribe");
            if (cleanup == null) throw new ArgumentNullException("cleanup");

            // Calls after a successful start return at once without running subscribe again; a
            // call after a failed start does retry.
            if (started)
                return;

            attempted = true;
            try
            {
                subscribe.Invoke();
                if (afterSubscribe != null)
                    afterSubscribe.Invoke();
                // started is set only after subscribe and afterSubscribe both return, so a throw
                // from either leaves it false and leads to cleanup.
                started = true;
                attempted = false;
            }
            catch
            {
                try
                {
                    // If cleanup succeeds, ownership is dropped. If cleanup throws, attempted
                    // stays true so Stop tries cleanup again, and the cleanup exception is
                    // discarded in favour of the original one, which is rethrown below.
                    cleanup.Invoke();
                    attempted = false;
                }
                catch
                {
                    attempted = true;
                }

                throw;
            }
        }

        public void Stop(Action cleanup)
        {
            if (cleanup == null) throw new ArgumentNullException("cleanup");

            // The flags are reset only after cleanup returns, so if cleanup throws, ownership
            // remains and a later Stop retries.
            if (!HasOwnership)
                return;

            cleanup.Invoke();
            started = false;
            attempted = false;
        }
    }

    public sealed class ZentanorSeparatedToolModule : IZentanorModuleV1
    {
        private IZentanorModuleHostV1 host;
        private readonly ZentanorAdapterStartCoordinator startCoordinator =
            new ZentanorAdapterStartCoordinator();

        /// <summary>
        /// A new descriptor is built on each read. The minimum and maximum Revit year come from the
        /// same constant, so the module declares support for one year only.
        /// </summary>
        public ZentanorModuleDescriptor Descriptor
        {
            get
            {
                ZentanorModuleDescriptor descriptor = new ZentanorModuleDescriptor();
                descriptor.ModuleId = ZentanorModuleBuildInfo.ModuleId;
                descriptor.Release = ZentanorModuleBuildInfo.Release;
                descriptor.AssemblyIdentity =
                    typeof(ZentanorSeparatedToolModule).Assembly.FullName;
                descriptor.RuntimeFamily = ZentanorModuleBuildInfo.RuntimeFamily;
                descriptor.SurfaceSchemaSha256 =
                    ZentanorModuleBuildInfo.SurfaceSchemaSha256;
                descriptor.ContractVersion = 1;
                descriptor.MinimumRevitYear = ZentanorModuleBuildInfo.RevitYear;
                descriptor.MaximumRevitYear = ZentanorModuleBuildInfo.RevitYear;
                return descriptor;
            }
        }

        /// <summary>
        /// Returns a fresh two-element array on each read. The load binding comes from
        /// ZentanorModuleBuildInfo, while the save binding uses literals written here.
        /// </summary>
        public ZentanorCommandBinding[] Commands
        {
            get
            {
                ZentanorCommandBinding load = new ZentanorCommandBinding();
                load.CommandId = ZentanorModuleBuildInfo.CommandId;
                load.EntryType = ZentanorModuleBuildInfo.EntryType;

                ZentanorCommandBinding save = new ZentanorCommandBinding();
                save.CommandId = "graphic-properties-save";
                save.EntryType =
                    "ZENTANOR.Tools.GraphicProperties.SaveGraphicPropertiesCommand";
                return new ZentanorCommandBinding[] { load, save };
            }
        }

        public void Start(IZentanorModuleHostV1 value)
        {
            if (value == null) throw new ArgumentNullException("value");

            if (startCoordinator.IsStarted)
                return;

            // host is assigned before the coordinator runs so Stop can still reach it after a
            // start whose cleanup failed. The service is cast with as, so a service of another
            // type gives a null application.
            host = value;
            UIControlledApplication application =
                value.GetService("revit.ui-controlled-application", 1)
                as UIControlledApplication;

            try
            {
                startCoordinator.Start(
                    () => StartTool(application),
                    () => StopTool(application),
                    null);
            }
            catch
            {
                // The host is forgotten only when the coordinator gave up ownership; if cleanup
                // also failed, host is kept for the later Stop.
                if (!startCoordinator.HasOwnership)
                    host = null;

                throw;
            }
        }

        private static void StartTool(UIControlledApplication application)
        {
        }

        private static void StopTool(UIControlledApplication application)
        {
        }

        public ZentanorModuleActivity GetActivity()
        {
            return ZentanorToolQuiescence.GetActivity();
        }

        public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context)
        {
            if (context == null) throw new ArgumentNullException("context");

            // Revit is shutting down or a failed activation is cleaned up, so stopping proceeds without
            // checking activity.
            if (context.Reason == ZentanorModuleStopReason.RevitShutdown ||
                context.Reason == ZentanorModuleStopReason.ActivationFailureCleanup)
            {
                return ZentanorModuleStopDecision.Ready();
            }

            // For other stop reasons, the module is ready only when activity is neither busy nor
            // pending; otherwise the host gets Busy with the activity's detail text.
            ZentanorModuleActivity activity = ZentanorToolQuiescence.GetActivity();
            if (!activity.IsBusy && !activity.HasPendingWork)
                return ZentanorModuleStopDecision.Ready();

            return ZentanorModuleStopDecision.Busy(activity.Detail);
        }

        public ZentanorModuleStateEnvelope ExportState()
        {
            // These values are exactly the ones ImportState requires (schema 1, scope
            // process-session and an empty ScopeKey), so an exported envelope passes its envelope
            // checks.
            ZentanorModuleStateEnvelope envelope = new ZentanorModuleStateEnvelope();
            envelope.ModuleId = ZentanorModuleBuildInfo.ModuleId;
            envelope.SchemaVersion = 1;
            envelope.Scope = "process-session";
            envelope.ScopeKey = string.Empty;
            envelope.Payload = ZentanorToolStateCodec.Export();
            return envelope;
        }

        public void ImportState(ZentanorModuleStateEnvelope state)
        {
            // The ModuleId check runs first and only for a non-null envelope, so a foreign
            // envelope is reported as another tool's state even when its payload is missing.
            if (state != null && state.ModuleId != ZentanorModuleBuildInfo.ModuleId)
                throw new InvalidOperationException(
                    "The module state belongs to another tool.");

            if (state == null || state.Payload == null)
                throw new InvalidOperationException("The module state is missing.");

            if (state.SchemaVersion != 1 || state.Scope != "process-session" ||
                !string.IsNullOrEmpty(state.ScopeKey))
                throw new InvalidOperationException(
                    "The module state envelope is unsupported.");

            // 16777216 bytes is 16 MiB; a larger payload is refused before the codec reads it.
            if (state.Payload.Length > 16777216)
                throw new InvalidOperationException(
                    "The module state payload is too large.");

            ZentanorToolStateCodec.Import(state.Payload);
        }

        public void Stop(ZentanorModuleStopContext context)
        {
            // The application is fetched from the host again rather than kept from Start.
            if (!startCoordinator.HasOwnership)
                return;

            UIControlledApplication application =
                host == null ? null
                : host.GetService("revit.ui-controlled-application", 1)
                    as UIControlledApplication;

            startCoordinator.Stop(() => StopTool(application));

            // If StopTool threw, the exception leaves before this line and ownership stays. On
            // success host is cleared, and IsStarted is false again, so Start can run with a new
            // host.
            if (!startCoordinator.HasOwnership)
                host = null;
        }
    }
}
