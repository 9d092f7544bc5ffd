/*
 * Tracks whether a start attempt has left something that needs cleanup. The attempted flag is
 * raised before subscribe runs and cleared on success, or after a failure only if cleanup
 * succeeds. A start whose cleanup also failed therefore keeps HasOwnership true, so a later Stop
 * tries cleanup again. Stop clears both flags only when its cleanup returns normally.
 */
using System;

namespace Zalnetra.QuasaLin.SeparatedModule
{
    internal sealed class ZentanorAdapterStartCoordinator
    {
        private bool attempted;
        private bool started;

        public bool HasOwnership { get { return attempted || started; } }
        public bool IsStarted { get { return started; } }

        public void Start(
            Action subscribe,
            Action cleanup,
            Action afterSubscribe)
        {
            if (subscribe == null)
                throw new ArgumentNullException("subscribe");
            if (cleanup == null)
                throw new ArgumentNullException("cleanup");
            // Only a finished start is skipped. An attempt whose cleanup failed can be started
            // again.
            if (started)
                return;

            attempted = true;
            try
            {
                subscribe();
                if (afterSubscribe != null)
                    afterSubscribe();
                started = true;
                attempted = false;
            }
            catch
            {
                try
                {
                    cleanup();
                    attempted = false;
                }
                catch
                {
                    attempted = true;
                }
                // The original failure is rethrown even when cleanup succeeded, so the caller
                // always sees why the start failed.
                throw;
            }
        }

        public void Stop(Action cleanup)
        {
            if (cleanup == null)
                throw new ArgumentNullException("cleanup");
            if (!HasOwnership)
                return;

            cleanup();
            started = false;
            attempted = false;
        }
    }
}
