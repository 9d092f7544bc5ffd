/*
 * Hands out string tokens for objects and maps tokens back to them, holding each object only
 * through a weak reference so the registry alone does not keep it alive. A thread may open a
 * transition, and while it is open, every object that thread tokenizes or resolves is also held
 * strongly by the lease. Disposing the lease drops those references. One lock guards all shared
 * state, and collected entries are pruned before each lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.ModuleHost
{
    public sealed class ZentanorSessionObjectIdentityRegistry : IZentanorSessionObjectIdentityV1,
        IZentanorSessionObjectTransitionV1
    {
        private readonly int maximumEntries;
        private readonly object syncRoot = new object();
        private readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Open transitions are keyed by managed thread id, so each thread has at most one.
        /// </summary>
        private readonly Dictionary<int, TransitionLease> transitions =
            new Dictionary<int, TransitionLease>();
        /// <summary>
        /// The token counter only grows, so a token is not reused after its object is pruned.
        /// </summary>
        private long sequence;

        public ZentanorSessionObjectIdentityRegistry(int maximum)
        {
            if (maximum < 1 || maximum > 4096)
            {
                throw new ArgumentOutOfRangeException("maximum");
            }

            maximumEntries = maximum;
        }

        public string GetOrCreateToken(object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            lock (syncRoot)
            {
                PruneLocked();
                // Lookup is by reference identity, not Equals, so two equal but distinct objects
                // get different tokens.
                foreach (Entry entry in entries)
                {
                    if (object.ReferenceEquals(entry.Value.Target, value))
                    {
                        RetainForCurrentTransitionLocked(value);
                        return entry.Token;
                    }
                }

                // Pruning has already removed collected objects, so only live entries count: with
                // maximum 2 and two live objects, a third distinct object throws here.
                if (entries.Count >= maximumEntries)
                {
                    throw new InvalidOperationException(
                        "The process-session identity registry is full.");
                }

                sequence++;
                // The counter is written as 16 uppercase hex digits, so the first token is
                // pso-0000000000000001, 20 characters, within the 64-character limit Resolve
                // accepts.
                string token = "pso-"
                    + sequence.ToString("X16", CultureInfo.InvariantCulture);
                entries.Add(new Entry
                {
                    Token = token,
                    Value = new WeakReference(value)
                });
                RetainForCurrentTransitionLocked(value);
                return token;
            }
        }

        public IZentanorSessionObjectTransitionLeaseV1 BeginTransition(string moduleId)
        {
            if (string.IsNullOrEmpty(moduleId)
                || moduleId.Length > 128)
            {
                throw new ArgumentException("moduleId");
            }

            int threadId = Thread.CurrentThread.ManagedThreadId;
            lock (syncRoot)
            {
                // A second BeginTransition on the same thread throws until the first lease is
                // disposed.
                if (transitions.ContainsKey(threadId))
                {
                    throw new InvalidOperationException(
                        "A process-session object transition is already active on this thread.");
                }
                TransitionLease lease = new TransitionLease(this, threadId, moduleId);
                transitions.Add(threadId, lease);
                return lease;
            }
        }

        public object Resolve(string token)
        {
            if (string.IsNullOrEmpty(token)
                || token.Length > 64)
            {
                // An empty or overlong token returns null without taking the lock, the same as an
                // unknown token.
                return null;
            }

            lock (syncRoot)
            {
                PruneLocked();
                foreach (Entry entry in entries)
                {
                    if (string.Equals(entry.Token, token, StringComparison.Ordinal))
                    {
                        // The object can be collected between pruning and this read, so a matched
                        // token can still yield null, and then nothing is retained.
                        object target = entry.Value.Target;
                        if (target != null)
                        {
                            RetainForCurrentTransitionLocked(target);
                        }
                        return target;
                    }
                }
                return null;
            }
        }

        private void PruneLocked()
        {
            // Walking backwards keeps the indices of unvisited entries stable while RemoveAt
            // shifts later items.
            for (int index = entries.Count - 1; index >= 0; index--)
            {
                if (!entries[index].Value.IsAlive || entries[index].Value.Target == null)
                {
                    entries.RemoveAt(index);
                }
            }
        }

        private void RetainForCurrentTransitionLocked(object value)
        {
            TransitionLease lease;
            // Without an open transition on the calling thread, nothing is retained and the object
            // stays only weakly held.
            if (transitions.TryGetValue(Thread.CurrentThread.ManagedThreadId, out lease))
            {
                lease.Retain(value);
            }
        }

        private void ReleaseTransition(TransitionLease lease)
        {
            lock (syncRoot)
            {
                TransitionLease current;
                // The map entry is removed only when it is this same lease, but its strong
                // references are cleared either way, under the lock that also guards Retain.
                if (transitions.TryGetValue(lease.ThreadId, out current)
                    && object.ReferenceEquals(current, lease))
                {
                    transitions.Remove(lease.ThreadId);
                }
                lease.ReleaseStrongReferences();
            }
        }

        private sealed class Entry
        {
            public string Token;
            public WeakReference Value;
        }

        private sealed class TransitionLease : IZentanorSessionObjectTransitionLeaseV1, IDisposable
        {
            private ZentanorSessionObjectIdentityRegistry owner;
            private readonly List<object> strongReferences = new List<object>();

            public TransitionLease(
                ZentanorSessionObjectIdentityRegistry registry,
                int threadId,
                string moduleId)
            {
                owner = registry;
                ThreadId = threadId;
                ModuleId = moduleId;
            }

            public int ThreadId { get; private set; }
            public string ModuleId { get; private set; }

            public void Retain(object value)
            {
                // Duplicates are skipped by reference, so each object is held once per lease.
                foreach (object existing in strongReferences)
                {
                    if (object.ReferenceEquals(existing, value))
                    {
                        return;
                    }
                }
                strongReferences.Add(value);
            }

            public void Dispose()
            {
                // Clearing owner first turns a repeat Dispose into a no-op, so the transition is
                // released once.
                ZentanorSessionObjectIdentityRegistry currentOwner = owner;
                if (currentOwner == null)
                {
                    return;
                }
                owner = null;
                currentOwner.ReleaseTransition(this);
            }

            public void ReleaseStrongReferences()
            {
                strongReferences.Clear();
            }
        }
    }
}
