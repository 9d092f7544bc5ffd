/*
 * Runs a start sequence at most once and remembers whether it left anything needing cleanup.
 * attempted marks a start in progress, or a failed start whose cleanup also failed. started marks
 * success. HasOwnership is true while either flag holds, and that is how Stop knows cleanup is
 * due.
 */
using System;

namespace Zalnetra.QuasaLin.SeparatedModule
{
    internal sealed class ZentanorAdapterStartCoordinator
    {
        private bool attempted;
        private bool started;

        public bool HasOwnership
        {
            get { return attempted || started; }
        }

        public bool IsStarted
        {
            get { return started; }
        }

        public void Start(Action subscribe, Action cleanup, Action afterSubscribe)
        {
            if (subscribe == null)
            {
                throw new ArgumentNullException("subscribe");
            }

            if (cleanup == null)
            {
                throw new ArgumentNullException("cleanup");
            }

            if (started)
            {
                return;
            }

            attempted = true;
            try
            {
                subscribe();
                if (afterSubscribe != null)
                {
                    afterSubscribe();
                }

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
                    // Cleanup also failed, so ownership is kept and a later Stop will call cleanup
                    // again. The original exception, not the cleanup one, is rethrown below.
                    attempted = true;
                }

                throw;
            }
        }

        public void Stop(Action cleanup)
        {
            if (cleanup == null)
            {
                throw new ArgumentNullException("cleanup");
            }

            if (!HasOwnership)
            {
                return;
            }

            // If cleanup throws here, both flags stay as they were, so ownership remains and Stop
            // can be called again.
            cleanup();
            started = false;
            attempted = false;
        }
    }
}
