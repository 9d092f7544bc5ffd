/*
 * Tracks active ReFamily sessions in a Hashtable stored as AppDomain data, which other code in the
 * same AppDomain can read, and also in a static local set. Begin registers a session. Each
 * EnterCallback raises a count, and disposing the returned handle lowers it. A session leaves both
 * collections only after CompleteCleanup has been called and no callbacks remain. Any
 * inconsistency sets a failure flag in the AppDomain, and that flag keeps IsQuiescent false. All
 * state changes lock on the current AppDomain object.
 */
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Zalnetra.InPlaceFamilies
{
    internal static class ReFamilyLifecycle
    {
        private const string RegistryKey = "ZALNETRA.ReFamily.ActiveSessions";
        private const string FailureKey = "ZALNETRA.ReFamily.LifecycleFailure";
        private static readonly HashSet<Session> LocalSessions = new HashSet<Session>();

        private static object Sync { get { return System.AppDomain.CurrentDomain; } }

        internal static Session Begin()
        {
            lock (Sync)
            {
                object value = System.AppDomain.CurrentDomain.GetData(RegistryKey);
                // Data of another type under the registry key causes a throw rather than being
                // overwritten.
                if (value != null && !(value is Hashtable))
                    throw new System.InvalidOperationException("ReFamily session registry is invalid.");
                Hashtable sessions = value as Hashtable ?? new Hashtable();
                if (value == null)
                    System.AppDomain.CurrentDomain.SetData(RegistryKey, sessions);
                Session session = new Session(sessions);
                sessions.Add(session.Key, session);
                LocalSessions.Add(session);
                return session;
            }
        }

        /// <summary>
        /// Quiescent requires no local sessions, no failure flag in the AppDomain, and a registry
        /// that is absent or empty.
        /// </summary>
        internal static bool IsQuiescent()
        {
            lock (Sync)
            {
                object value = System.AppDomain.CurrentDomain.GetData(RegistryKey);
                return LocalSessions.Count == 0 &&
                    System.AppDomain.CurrentDomain.GetData(FailureKey) == null &&
                    (value == null || value is Hashtable && ((Hashtable)value).Count == 0);
            }
        }

        internal sealed class Session
        {
            internal readonly string Key = System.Guid.NewGuid().ToString("N");
            private readonly Hashtable registry;
            private int callbacks;
            private bool cleanupComplete;
            private bool failed;
            private bool released;

            internal Session(Hashtable value) { registry = value; }

            internal System.IDisposable EnterCallback()
            {
                lock (ReFamilyLifecycle.Sync)
                {
                    // Entering a callback after release marks the session failed before throwing.
                    if (released)
                    {
                        Fail();
                        throw new System.InvalidOperationException("ReFamily session has already ended.");
                    }
                    callbacks++;
                    return new Callback(this);
                }
            }

            internal void Fail()
            {
                lock (ReFamilyLifecycle.Sync)
                {
                    failed = true;
                    System.AppDomain.CurrentDomain.SetData(FailureKey, true);
                }
            }

            internal void CompleteCleanup()
            {
                lock (ReFamilyLifecycle.Sync)
                {
                    cleanupComplete = true;
                    TryRelease();
                }
            }

            private void ExitCallback()
            {
                lock (ReFamilyLifecycle.Sync)
                {
                    // An exit with no matching enter sets the failure flag instead of letting the
                    // count go negative.
                    if (callbacks <= 0) { Fail(); return; }
                    callbacks--;
                    TryRelease();
                }
            }

            private void TryRelease()
            {
                // Release waits until cleanup is complete and callbacks are zero, and never
                // happens for a failed or already released session.
                if (released || failed || !cleanupComplete || callbacks != 0) return;
                // If the AppDomain registry was replaced, or this key maps to another object, the
                // session fails and stays registered.
                if (!ReferenceEquals(System.AppDomain.CurrentDomain.GetData(RegistryKey), registry) ||
                    !ReferenceEquals(registry[Key], this))
                {
                    Fail();
                    return;
                }
                registry.Remove(Key);
                ReFamilyLifecycle.LocalSessions.Remove(this);
                released = true;
            }

            private sealed class Callback : System.IDisposable
            {
                private Session owner;
                internal Callback(Session value) { owner = value; }
                /// <summary>
                /// Clearing owner first means that a repeated Dispose lowers the count only once.
                /// </summary>
                public void Dispose()
                {
                    Session value = owner;
                    owner = null;
                    if (value != null) value.ExitCallback();
                }
            }
        }
    }
}
