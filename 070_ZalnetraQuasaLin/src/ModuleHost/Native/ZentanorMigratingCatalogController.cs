/*
 * Runs catalog transitions for the native module host one at a time. Apply asks the coordinator
 * whether the candidate snapshot needs a durable checkpoint, then drives
 * ZentanorNativeCatalogTransition.Apply from the current catalog to the chosen target through a
 * TransitionPort. The port forwards each step to the runtime port, and when a checkpoint exists it
 * sends the commit through ZentanorMigrationCommitProtocol with itself as the runtime commit side.
 * A failure in an authority, ribbon-restore, commit or rollback step marks the port unsafe and
 * makes RestartRequired sticky, after which every Apply is refused. CurrentCatalog advances only
 * after a transition returns without a commit outcome that demands a restart.
 */
using System;
using System.Threading;
using Zalnetra.QuasaLin.ModuleHost.Migration;

namespace Zalnetra.QuasaLin.ModuleHost.Native {
    internal sealed class ZentanorMigratingCatalogController {
        private readonly ZentanorMigrationCheckpointCoordinator<ZentanorNativeCatalog> coordinator;
        /// <summary>
        /// Zero when idle and one while Apply runs, swapped with Interlocked so a concurrent second
        /// caller gets a refusal result instead of starting a parallel transition.
        /// </summary>
        private int applying;
        internal ZentanorNativeCatalog CurrentCatalog { get; private set; }
        internal bool RestartRequired { get; private set; }
        internal ZentanorMigratingCatalogController(ZentanorMigrationCheckpointCoordinator<ZentanorNativeCatalog> value) {
            if (value == null) throw new ArgumentNullException("value");
            coordinator = value;
        }
        internal ZentanorMigrationReloadResult Apply(ZentanorMigrationSignedSnapshot candidate, DateTime utcNow, IZentanorNativeCatalogTransitionPort runtime) {
            if (Interlocked.CompareExchange(ref applying, 1, 0) != 0) return Result(false, "A ZENTANOR catalog transition is already in progress.");
            // The finally clears the flag even if ApplyCore throws, so one failed call cannot lock
            // out later ones.
            try { return ApplyCore(candidate, utcNow, runtime); }
            finally { Interlocked.Exchange(ref applying, 0); }
        }
        private ZentanorMigrationReloadResult ApplyCore(ZentanorMigrationSignedSnapshot candidate, DateTime utcNow, IZentanorNativeCatalogTransitionPort runtime) {
            if (RestartRequired) return Result(false, "Restart Revit before applying another catalog.");
            ZentanorMigrationCheckpointTransaction<ZentanorNativeCatalog> checkpoint = null;
            TransitionPort port = null;
            try {
                ZentanorMigrationDecision<ZentanorNativeCatalog> decision = coordinator.Evaluate(candidate, utcNow);
                ZentanorNativeCatalog target;
                if (decision.RequiresActivation) {
                    // The checkpoint is named by a fresh GUID in format N (32 hex digits, no
                    // hyphens) and prepared with utcNow and a ten-minute TimeSpan; the catalog to
                    // activate then comes from the checkpoint rather than from the decision.
                    checkpoint = coordinator.Prepare(decision, Guid.NewGuid().ToString("N"), utcNow, TimeSpan.FromMinutes(10));
                    target = checkpoint.ActivationCatalog;
                }
                else {
                    target = decision.Selected.Catalog;
                }
                // Skips the transition only when no checkpoint was prepared and the target hash
                // equals the loaded one; applied then reflects only whether the candidate was
                // rejected. With a checkpoint the transition always runs, so the checkpoint goes
                // through the port.
                if (checkpoint == null && CurrentCatalog != null && CurrentCatalog.CatalogSha256 == target.CatalogSha256) return Result(!decision.CandidateRejected, decision.Detail);
                port = new TransitionPort(runtime, checkpoint);
                ZentanorNativeCatalogTransition.Apply(CurrentCatalog, target, port);
                // Both restart outcomes leave CurrentCatalog at its previous value and set
                // RestartRequired, which refuses every later Apply.
                if (port.CommitResult != null && (port.CommitResult.Outcome == ZentanorMigrationCommitOutcome.CommittedRuntimeRestartRequired || port.CommitResult.Outcome == ZentanorMigrationCommitOutcome.DecisionIndeterminateRestartRequired)) {
                    RestartRequired = true;
                    return Result(false, "The catalog commit requires restart. ZENTANOR commands are disabled until Revit restarts. " + (port.CommitResult.PostDecisionError == null ? string.Empty : port.CommitResult.PostDecisionError.Message));
                }
                CurrentCatalog = target;
                // A commit whose cleanup is still pending counts as success; only the detail text
                // changes.
                bool cleanupPending = port.CommitResult != null && port.CommitResult.Outcome == ZentanorMigrationCommitOutcome.CommittedCleanupPending;
                return Result(!decision.CandidateRejected, cleanupPending ? "Tools reloaded; committed checkpoint cleanup is pending." : decision.Detail);
            }
            catch (Exception exception) {
                // Only failures that passed through a protected port step make the restart flag
                // sticky; a plain preflight or activation exception still allows later applies.
                if (port != null && port.UnsafeFailure) RestartRequired = true;
                string detail = exception.Message;
                // The durable checkpoint is rolled back here only if the port never took charge of
                // it, meaning neither its commit nor its rollback ran; a failing rollback also
                // forces a restart and is appended to the detail.
                if (checkpoint != null && (port == null || !port.CheckpointHandled)) {
                    try { checkpoint.RollbackDurable(DateTime.UtcNow); }
                    catch (Exception rollback) { RestartRequired = true; detail = detail + " Checkpoint rollback failed: " + rollback.Message; }
                }
                return Result(false, detail);
            }
            finally { if (checkpoint != null) checkpoint.Dispose(); }
        }
        /// <summary>
        /// Reads RestartRequired when it is called, so results built after the flag is set report
        /// it.
        /// </summary>
        private ZentanorMigrationReloadResult Result(bool applied, string detail) {
            return new ZentanorMigrationReloadResult { Applied = applied, RestartRequired = RestartRequired, Detail = detail };
        }
        private sealed class TransitionPort : IZentanorNativeCatalogTransitionPort, IZentanorMigrationRuntimeCommitPort {
            private readonly IZentanorNativeCatalogTransitionPort runtime;
            private readonly ZentanorMigrationCheckpointTransaction<ZentanorNativeCatalog> checkpoint;
            /// <summary>
            /// Set once a runtime rollback has been requested, so RollbackCheckpoint does not
            /// repeat a rollback that the commit protocol already made through this port.
            /// </summary>
            private bool runtimeRolledBack;
            /// <summary>
            /// True once this port has committed or rolled back the durable checkpoint; ApplyCore
            /// checks it before trying its own rollback.
            /// </summary>
            internal bool CheckpointHandled;
            internal bool UnsafeFailure;
            internal ZentanorMigrationCommitResult CommitResult;
            internal TransitionPort(IZentanorNativeCatalogTransitionPort value, ZentanorMigrationCheckpointTransaction<ZentanorNativeCatalog> saved) {
                if (value == null) throw new ArgumentNullException("value");
                runtime = value; checkpoint = saved;
            }
            public void SetAuthority(ZentanorNativeCatalog catalog) { Protect(delegate { runtime.SetAuthority(catalog); }); }
            public void ClearAuthority() { Protect(runtime.ClearAuthority); }
            /// <summary>
            /// Preflight, activation, removal and ribbon-apply steps pass their exceptions through
            /// without marking the port unsafe.
            /// </summary>
            public void PreflightRibbon(ZentanorNativeCatalog catalog) { runtime.PreflightRibbon(catalog); }
            public void PreflightActivate(ZentanorNativeModuleEntry entry) { runtime.PreflightActivate(entry); }
            public void PreflightRemove(string id) { runtime.PreflightRemove(id); }
            public void BeginCheckpoint(string[] ids) { runtime.BeginCheckpoint(ids); }
            public void Activate(ZentanorNativeModuleEntry entry) { runtime.Activate(entry); }
            public void Remove(string id) { runtime.Remove(id); }
            public void ApplyRibbon(ZentanorNativeCatalog catalog) { runtime.ApplyRibbon(catalog); }
            public void RestoreRibbon(ZentanorNativeCatalog catalog) { Protect(delegate { runtime.RestoreRibbon(catalog); }); }
            public void CommitCheckpoint() {
                // Without a checkpoint, the runtime commit runs directly. With one, the commit
                // protocol receives this port as its runtime side, so the explicit Commit and
                // Rollback members below are what reach the runtime.
                if (checkpoint == null) { Protect(runtime.CommitCheckpoint); return; }
                CheckpointHandled = true;
                // An AggregateException from the protocol marks the failure unsafe; other
                // exceptions propagate and leave the flag as it was.
                try { CommitResult = ZentanorMigrationCommitProtocol.Commit(checkpoint, this, DateTime.UtcNow); }
                catch (AggregateException) { UnsafeFailure = true; throw; }
            }
            public void RollbackCheckpoint() {
                if (!runtimeRolledBack) ((IZentanorMigrationRuntimeCommitPort)this).Rollback();
                if (checkpoint != null && !CheckpointHandled) {
                    CheckpointHandled = true; Protect(delegate { checkpoint.RollbackDurable(DateTime.UtcNow); });
                }
            }
            void IZentanorMigrationRuntimeCommitPort.Commit() { runtime.CommitCheckpoint(); }
            void IZentanorMigrationRuntimeCommitPort.Rollback() { runtimeRolledBack = true; Protect(runtime.RollbackCheckpoint); }
            /// <summary>
            /// Records any exception from the wrapped call as unsafe and rethrows it unchanged.
            /// </summary>
            private void Protect(Action action) {
                try { action(); } catch { UnsafeFailure = true; throw; }
            }
        }
    }
}
