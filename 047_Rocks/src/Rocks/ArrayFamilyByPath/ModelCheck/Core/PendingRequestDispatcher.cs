/*
 * Queues requests for later processing and calls a supplied raise function to signal that work is
 * waiting. Submit adds the request before raising, so a handler triggered by the raise can already
 * find it. TryTake hands requests out in submission order. When raising is rejected or throws,
 * Submit withdraws the request unless a consumer has already taken it.
 */
using System;
using System.Collections.Generic;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Core
{
    /// <summary>
    /// Owns pending Revit actions and restores completed work if an Idle raise fails after queueing.
    /// </summary>
    internal sealed class PendingRequestDispatcher<TRequest> where TRequest : class
    {
        private readonly Func<PendingRequestRaiseResult> raise;
        private readonly object syncRoot = new object();
        private readonly List<TRequest> requests = new List<TRequest>();

        public PendingRequestDispatcher(Func<PendingRequestRaiseResult> raise)
        {
            if (raise == null)
            {
                throw new ArgumentNullException("raise");
            }

            this.raise = raise;
        }

        public bool Submit(TRequest request)
        {
            if (request == null)
            {
                return false;
            }

            lock (syncRoot)
            {
                requests.Add(request);
            }

            PendingRequestRaiseResult result;
            try
            {
                result = raise();
            }
            catch
            {
                // An exception from raise is treated the same as a Rejected result.
                result = PendingRequestRaiseResult.Rejected;
            }

            if (result != PendingRequestRaiseResult.Rejected)
            {
                return true;
            }

            lock (syncRoot)
            {
                // If Remove finds the request, it was never processed and Submit reports false. If
                // the request is already gone, a TryTake consumed it between enqueue and this
                // check, so the work did happen and Submit reports true.
                return !requests.Remove(request);
            }
        }

        public bool TryTake(out TRequest request)
        {
            lock (syncRoot)
            {
                if (requests.Count == 0)
                {
                    request = null;
                    return false;
                }

                // Takes from the front, so requests are handed out first-in, first-out.
                request = requests[0];
                requests.RemoveAt(0);
                return true;
            }
        }

        public int Cancel(Predicate<TRequest> predicate)
        {
            if (predicate == null)
            {
                return 0;
            }

            lock (syncRoot)
            {
                int removed = 0;
                // Backward iteration keeps RemoveAt from skipping the element after each removal.
                // Returns the number removed, or 0 for a null predicate.
                for (int index = requests.Count - 1; index >= 0; index--)
                {
                    if (predicate(requests[index]))
                    {
                        requests.RemoveAt(index);
                        removed++;
                    }
                }

                return removed;
            }
        }

        public void Clear()
        {
            lock (syncRoot)
            {
                requests.Clear();
            }
        }

        public int Count
        {
            get
            {
                lock (syncRoot)
                {
                    return requests.Count;
                }
            }
        }
    }
}
