/*
 * Runs native initialization in three ordered steps: prepare, publish UI and runtime, then the
 * initial reload. Success moves State to Ready, after which Run returns at once. A failure before
 * prepare completes returns State to Uninitialized so Run can be retried. A failure after prepare
 * leaves RestartRequired, which blocks Run until Reset.
 */
using System;

namespace Zalnetra.QuasaLin.ModuleHost.Native {
    internal sealed class ZentanorNativeInitializationGate {
        private bool running;
        internal ZentanorNativeInitializationState State { get; private set; }
        internal void Run(Action prepare, Action publishUiAndRuntime, Action initialReload) {
            if (State == ZentanorNativeInitializationState.Ready) return;
            if (State == ZentanorNativeInitializationState.RestartRequired) throw new InvalidOperationException("ZENTANOR initialization requires a Revit restart.");
            if (running) throw new InvalidOperationException("ZENTANOR initialization is already in progress.");
            if (prepare == null || publishUiAndRuntime == null || initialReload == null) throw new ArgumentNullException();
            // runtimeCreated becomes true only after prepare returns, which separates a retryable
            // failure from one that happened after prepare succeeded.
            bool runtimeCreated = false; running = true;
            try { prepare(); runtimeCreated = true; publishUiAndRuntime(); initialReload(); State = ZentanorNativeInitializationState.Ready; }
            catch { State = runtimeCreated ? ZentanorNativeInitializationState.RestartRequired : ZentanorNativeInitializationState.Uninitialized; throw; }
            finally { running = false; }
        }
        /// <summary>
        /// Refused during a run, because the running Run would overwrite State on exit.
        /// </summary>
        internal void Reset() { if (running) throw new InvalidOperationException("ZENTANOR initialization is in progress."); State = ZentanorNativeInitializationState.Uninitialized; }
    }
}
