/*
 * Tracks, under one lock, which resources of a tool session are held, so that start, queued work,
 * the analysis engine and cleanup happen in a permitted order. A start is allowed only when
 * everything is idle. AttachSession claims the session, window, event and form handlers together.
 * A request can be queued only while the session is open and nothing is queued, running or holding
 * the engine. Cleanup may begin only after the window closes and work and the engine have ended,
 * and it completes only once every claimed resource has been released.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Zalnetra.QuasaLin.JalveLioNative.ElevationTags
{
    // ── Lifecycle ────────────────────────────────────────────────────────────
    internal sealed class ElevationLifecycleState
    {
        /// <summary>
        /// Every member locks this object, so each multi-flag check sees a consistent set of
        /// values.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// This counts startups in progress, and work counts callbacks running. EndStart and
        /// EndWork throw if their count is already zero.
        /// </summary>
        private int starts;
        private int work;
        private bool session;
        private bool windowOpen;
        private bool queued;
        private bool eventOwned;
        private bool handlersOwned;
        private bool subscribed;
        private bool cleaning;
        private bool stopRequested;
        private bool engineOwned;
        /// <summary>
        /// Nothing in this class clears the fault, so once it is set CanQuiesce stays false and
        /// TryBeginStart refuses every later start.
        /// </summary>
        private bool cleanupFault;

        internal bool CanQuiesce
        {
            get
            {
                lock (sync)
                {
                    return starts == 0 && work == 0 && !session && !windowOpen
                        && !queued && !eventOwned && !handlersOwned
                        && !subscribed && !cleaning && !engineOwned && !cleanupFault;
                }
            }
        }

        internal bool StopRequested
        {
            get { lock (sync) { return stopRequested; } }
        }

        internal bool WorkPending
        {
            get { lock (sync) { return queued || work > 0; } }
        }

        internal bool Subscribed
        {
            get { lock (sync) { return subscribed; } }
        }

        internal bool TryBeginStart()
        {
            lock (sync)
            {
                // CanQuiesce takes the same lock again, which works because C# locks are
                // re-entrant on the same thread.
                if (!CanQuiesce)
                {
                    return false;
                }
                // A stop request left from an earlier session is cleared so it does not block
                // queuing in the new session.
                stopRequested = false;
                starts += 1;
                return true;
            }
        }

        internal void EndStart()
        {
            lock (sync)
            {
                if (starts <= 0)
                {
                    throw new InvalidOperationException("No startup is active.");
                }
                starts -= 1;
            }
        }

        internal void AttachSession()
        {
            lock (sync)
            {
                if (session)
                {
                    throw new InvalidOperationException("A tool session is already owned.");
                }
                // All four are claimed at once, but each is released by its own method during
                // cleanup.
                session = windowOpen = eventOwned = handlersOwned = true;
            }
        }

        internal void SubscriptionAdded()
        {
            lock (sync)
            {
                subscribed = true;
            }
        }

        internal void RequestStop()
        {
            lock (sync)
            {
                stopRequested = true;
            }
        }

        internal bool TryQueue()
        {
            lock (sync)
            {
                // At most one request can be queued or running at a time, and none once a stop is
                // requested or while the engine is held.
                if (!session || !windowOpen || !eventOwned || stopRequested
                    || queued || work > 0 || engineOwned)
                {
                    return false;
                }
                queued = true;
                return true;
            }
        }

        internal void RequestRejected()
        {
            lock (sync)
            {
                queued = false;
            }
        }

        internal void BeginWork()
        {
            lock (sync)
            {
                // The queued request moves to running, which frees TryQueue only after EndWork
                // brings work back to zero.
                queued = false;
                work += 1;
            }
        }

        internal void EndWork()
        {
            lock (sync)
            {
                if (work <= 0)
                {
                    throw new InvalidOperationException("No callback is active.");
                }
                work -= 1;
            }
        }

        internal void WindowClosed()
        {
            lock (sync)
            {
                windowOpen = false;
            }
        }

        internal void EngineStarted()
        {
            lock (sync)
            {
                if (engineOwned)
                {
                    throw new InvalidOperationException("An analysis process is already owned.");
                }
                engineOwned = true;
            }
        }

        internal void EngineDisposed()
        {
            lock (sync)
            {
                engineOwned = false;
            }
        }

        internal void RecordCleanupFailure()
        {
            lock (sync)
            {
                cleanupFault = true;
            }
        }

        internal bool TryBeginCleanup()
        {
            lock (sync)
            {
                // Cleanup can start only after WindowClosed, once work and the engine have
                // finished, and never twice at once.
                if (!session || windowOpen || queued || work > 0
                    || cleaning || engineOwned)
                {
                    return false;
                }
                cleaning = true;
                return true;
            }
        }

        internal void EventDisposed()
        {
            lock (sync)
            {
                eventOwned = false;
            }
        }

        internal void FormHandlersRemoved()
        {
            lock (sync)
            {
                handlersOwned = false;
            }
        }

        internal void SubscriptionRemoved()
        {
            lock (sync)
            {
                subscribed = false;
            }
        }

        internal void CompleteCleanup()
        {
            lock (sync)
            {
                // Each claimed resource must already be released. Only then does the session end,
                // which lets CanQuiesce become true again.
                if (!cleaning || eventOwned || handlersOwned || subscribed
                    || windowOpen || queued || work > 0 || engineOwned)
                {
                    throw new InvalidOperationException("Tool resources have not quiesced.");
                }
                session = false;
                cleaning = false;
            }
        }

        internal void CleanupFailed()
        {
            lock (sync)
            {
                // Only the cleaning flag is cleared; session stays set, so TryBeginCleanup can be
                // called again to retry.
                cleaning = false;
            }
        }
    }

    // ── Placement result ─────────────────────────────────────────────────────
    internal sealed class ElevationPlacementResult
    {
        /// <summary>
        /// Placement adds one JSON object per committed tag to Created, and it empties both lists
        /// when the batch fails.
        /// </summary>
        internal readonly List<Newtonsoft.Json.Linq.JObject> Created = new List<Newtonsoft.Json.Linq.JObject>();
        internal readonly List<Newtonsoft.Json.Linq.JObject> MovedRooms = new List<Newtonsoft.Json.Linq.JObject>();
    }
}
