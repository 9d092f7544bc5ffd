/*
 * Adapts the split-floor tool to the host's module contract. Descriptor and Commands describe the
 * module, Start receives the host, PrepareStop decides whether Stop may proceed, and ExportState
 * and ImportState move session state. Start and Stop both go through a
 * ZentanorAdapterStartCoordinator. The host reference is kept exactly as long as the coordinator
 * reports ownership, so a Stop after a failed start can still resolve the Revit application and
 * retry cleanup. Activity comes from ZentanorToolQuiescence and the state payload from
 * ZentanorToolStateCodec.
 */
using System;
using System.Reflection;

namespace Zalnetra.QuasaLin.SeparatedModule
{
    /// <summary>
    /// Host-facing entry for the split-floor tool. Its identity values must match
    /// ZentanorModuleBuildInfo.
    /// </summary>
    public sealed class ZentanorSeparatedToolModule : Zalnetra.QuasaLin.Modules.IZentanorModuleV1
    {
        private readonly ZentanorAdapterStartCoordinator startCoordinator = new ZentanorAdapterStartCoordinator();
        private Zalnetra.QuasaLin.Modules.IZentanorModuleHostV1 host;

        public Zalnetra.QuasaLin.Modules.ZentanorModuleDescriptor Descriptor
        {
            get
            {
                // A new descriptor is built on every read. Minimum and maximum Revit years are
                // equal, which limits the module to one year. AssemblyIdentity is read from the
                // loaded assembly instead of being written as a literal.
                return new Zalnetra.QuasaLin.Modules.ZentanorModuleDescriptor { ModuleId = "split-floor", Release = "0.1.2", AssemblyIdentity = typeof(ZentanorSeparatedToolModule).Assembly.FullName, RuntimeFamily = "net8", SurfaceSchemaSha256 = "2BA84B15392F858B29DB3DCC579C880B64D5A588A8916E1E20CACD054335C633", ContractVersion = 1, MinimumRevitYear = 2025, MaximumRevitYear = 2025 };
            }
        }

        public Zalnetra.QuasaLin.Modules.ZentanorCommandBinding[] Commands
        {
            get
            {
                return new Zalnetra.QuasaLin.Modules.ZentanorCommandBinding[] { new Zalnetra.QuasaLin.Modules.ZentanorCommandBinding { CommandId = "split-floor", EntryType = "ZENTANOR.SplitFloor.SplitFloorCommand" } };
            }
        }

        public void Start(Zalnetra.QuasaLin.Modules.IZentanorModuleHostV1 value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            if (startCoordinator.IsStarted)
            {
                return;
            }

            host = value;
            // The cast uses as, so a missing or differently typed service gives null. That null is
            // passed on to StartTool and StopTool rather than failing here.
            var application = value.GetService("revit.ui-controlled-application", 1) as Autodesk.Revit.UI.UIControlledApplication;
            try
            {
                startCoordinator.Start(() => StartTool(application), () => StopTool(application), null);
            }
            catch
            {
                // The coordinator keeps ownership only when its own cleanup also failed. In that
                // case the host is kept, so Stop can look up the application again and retry
                // cleanup.
                if (!startCoordinator.HasOwnership)
                {
                    host = null;
                }

                throw;
            }
        }

        private static void StartTool(Autodesk.Revit.UI.UIControlledApplication application) { }
        private static void StopTool(Autodesk.Revit.UI.UIControlledApplication application) { }

        public Zalnetra.QuasaLin.Modules.ZentanorModuleActivity GetActivity()
        {
            return ZentanorToolQuiescence.GetActivity();
        }

        public Zalnetra.QuasaLin.Modules.ZentanorModuleStopDecision PrepareStop(Zalnetra.QuasaLin.Modules.ZentanorModuleStopContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            // Revit shutdown and activation-failure cleanup are allowed to stop at once without
            // checking activity. For any other reason, the module is Ready only when activity is
            // neither busy nor pending; otherwise the activity detail is returned through Busy.
            if (context.Reason == Zalnetra.QuasaLin.Modules.ZentanorModuleStopReason.RevitShutdown || context.Reason == Zalnetra.QuasaLin.Modules.ZentanorModuleStopReason.ActivationFailureCleanup)
            {
                return Zalnetra.QuasaLin.Modules.ZentanorModuleStopDecision.Ready();
            }

            var activity = ZentanorToolQuiescence.GetActivity();
            return !activity.IsBusy && !activity.HasPendingWork
                ? Zalnetra.QuasaLin.Modules.ZentanorModuleStopDecision.Ready()
                : Zalnetra.QuasaLin.Modules.ZentanorModuleStopDecision.Busy(activity.Detail);
        }

        public Zalnetra.QuasaLin.Modules.ZentanorModuleStateEnvelope ExportState()
        {
            // SchemaVersion 1, Scope "process-session" and an empty ScopeKey are exactly the
            // values ImportState demands, so any change here must be mirrored there.
            return new Zalnetra.QuasaLin.Modules.ZentanorModuleStateEnvelope
            {
                ModuleId = "split-floor",
                SchemaVersion = 1,
                Scope = "process-session",
                ScopeKey = string.Empty,
                Payload = ZentanorToolStateCodec.Export()
            };
        }

        public void ImportState(Zalnetra.QuasaLin.Modules.ZentanorModuleStateEnvelope state)
        {
            // Checks run in this order: foreign ModuleId, then missing envelope or payload, then
            // envelope shape, then size. A null state is therefore reported as missing, and a
            // foreign one is rejected before its payload is looked at.
            if (state != null && state.ModuleId != "split-floor")
            {
                throw new InvalidOperationException("The module state belongs to another tool.");
            }

            if (state == null || state.Payload == null)
            {
                throw new InvalidOperationException("The module state is missing.");
            }

            if (state.SchemaVersion != 1 || state.Scope != "process-session" || !string.IsNullOrEmpty(state.ScopeKey))
            {
                throw new InvalidOperationException("The module state envelope is unsupported.");
            }

            // The cap is 16 × 1024 × 1024 = 16,777,216 bytes, so a payload one byte longer is
            // refused before the codec reads it.
            if (state.Payload.Length > 16 * 1024 * 1024)
            {
                throw new InvalidOperationException("The module state payload is too large.");
            }

            ZentanorToolStateCodec.Import(state.Payload);
        }

        public void Stop(Zalnetra.QuasaLin.Modules.ZentanorModuleStopContext context)
        {
            // Stop does nothing when nothing was started or left over, and context is not
            // examined.
            if (!startCoordinator.HasOwnership)
            {
                return;
            }

            var application = host == null ? null : host.GetService("revit.ui-controlled-application", 1) as Autodesk.Revit.UI.UIControlledApplication;
            startCoordinator.Stop(() => StopTool(application));
            // If StopTool throws, the coordinator keeps ownership and this line is not reached, so
            // the host stays set for another Stop attempt.
            if (!startCoordinator.HasOwnership)
            {
                host = null;
            }
        }
    }
}
