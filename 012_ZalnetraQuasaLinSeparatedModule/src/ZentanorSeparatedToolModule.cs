using System;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.SeparatedModule
{
    /// <summary>
    /// Host-facing module: one command, nothing to subscribe at start, never busy. Its session state
    /// is the zoom history, validated on import and applied at the next start, where the host's
    /// identity tokens resolve.
    /// </summary>
    public sealed class ZentanorSeparatedToolModule : IZentanorModuleV1
    {
        /// <summary>
        /// Start runs through the coordinator so the pending zoom state is applied inside its start
        /// step, once the host's identity tokens can resolve.
        /// </summary>
        private readonly ZentanorAdapterStartCoordinator startCoordinator =
            new ZentanorAdapterStartCoordinator();
        private IZentanorModuleHostV1 host;
        private byte[] pendingZoomState;

        public ZentanorModuleDescriptor Descriptor
        {
            get
            {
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
                return new[] { new ZentanorCommandBinding
                {
                    CommandId = ZentanorModuleBuildInfo.CommandId,
                    EntryType = ZentanorModuleBuildInfo.EntryType
                }};
            }
        }

        public void Start(IZentanorModuleHostV1 value)
        {
            if (value == null)
                throw new ArgumentNullException("value");
            // The apply step captures the argument, not the host field, because that field is only
            // assigned after the coordinator returns.
            startCoordinator.Start(
                () => { if (pendingZoomState != null) ZentanorZoomHistoryStateAdapter.Apply(pendingZoomState, value); },
                () => { },
                null);
            // If the coordinator throws, these lines never run: the host stays unset and the
            // imported zoom state is kept.
            host = value;
            pendingZoomState = null;
        }

        public ZentanorModuleActivity GetActivity()
        {
            return ZentanorModuleActivity.Idle;
        }

        public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context)
        {
            return ZentanorModuleStopDecision.Ready();
        }

        public ZentanorModuleStateEnvelope ExportState()
        {
            // These envelope fields are exactly the ones ImportState accepts, so an exported state
            // can be imported again.
            return new ZentanorModuleStateEnvelope
            {
                ModuleId = ZentanorModuleBuildInfo.ModuleId,
                SchemaVersion = 1,
                Scope = "process-session",
                ScopeKey = string.Empty,
                Payload = ZentanorZoomHistoryStateAdapter.Export(host)
            };
        }

        public void ImportState(ZentanorModuleStateEnvelope state)
        {
            // Any other module id, schema version, scope or a non-empty scope key is refused
            // before the payload is read.
            if (state == null || state.ModuleId != ZentanorModuleBuildInfo.ModuleId || state.SchemaVersion != 1 ||
                state.Scope != "process-session" || !string.IsNullOrEmpty(state.ScopeKey))
                throw new InvalidOperationException("The module state envelope is unsupported.");
            ZentanorZoomHistoryStateAdapter.Validate(state.Payload);
            // The payload is stored only after Validate returns, and is applied at the next Start
            // rather than now.
            pendingZoomState = state.Payload;
        }

        public void Stop(ZentanorModuleStopContext context)
        {
            startCoordinator.Stop(() => { });
            // The pending zoom state is left alone, so a state imported after Stop still applies
            // at the next Start.
            host = null;
        }
    }
}
