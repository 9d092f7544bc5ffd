/*
 * Stands in for the platform side of the module contract in memory. It serves the startup
 * application and itself as the session-object identity service, counts busy leases per module,
 * and keeps session state under "module/key". It also records reports as text lines for
 * assertions.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.Modules;

namespace Wrappers.Tests
{
    /// <summary>
    /// The platform's side of the module contract, as the wrappers use it: the Revit startup
    /// application, session object tokens, busy leases, session state and reports.
    /// </summary>
    internal sealed class TestModuleHost : IZentanorModuleHostV1, IZentanorSessionObjectIdentityV1
    {
        private readonly UIControlledApplication startup;
        /// <summary>
        /// Maps issued tokens to their objects; entries are never removed.
        /// </summary>
        private readonly Dictionary<string, object> objects = new Dictionary<string, object>();
        /// <summary>
        /// Outstanding lease count per module id; a Lease decrements it when disposed.
        /// </summary>
        private readonly Dictionary<string, int> leases = new Dictionary<string, int>();
        private readonly Dictionary<string, byte[]> state = new Dictionary<string, byte[]>();
        /// <summary>
        /// Each report is recorded as "module event: detail".
        /// </summary>
        public readonly List<string> Reports = new List<string>();

        public TestModuleHost(UIApplication ui, int year) { startup = new UIControlledApplication(ui); RevitYear = year; }

        public int RevitYear { get; }
        /// <summary>
        /// Derived from the year by the shared compatibility helper, so the wrappers see the same
        /// family the platform would compute.
        /// </summary>
        public string RuntimeFamily => ZentanorRuntimeCompatibility.GetRuntimeFamily(RevitYear);

        /// <summary>
        /// Only version 1 of the two known services is served; anything else gets null.
        /// </summary>
        public object GetService(string serviceId, int serviceVersion)
        {
            if (serviceVersion != 1) return null;
            if (serviceId == ZentanorHostServiceIds.UiControlledApplication) return startup;
            if (serviceId == ZentanorHostServiceIds.SessionObjectIdentity) return this;
            return null;
        }

        public IZentanorBusyLeaseV1 AcquireBusyLease(string moduleId, string activity)
        {
            // Each acquire adds one, and a module seen for the first time starts at zero.
            leases[moduleId] = GetOutstandingLeaseCount(moduleId) + 1;
            return new Lease(this, moduleId, activity);
        }

        public int GetOutstandingLeaseCount(string moduleId) => leases.TryGetValue(moduleId, out int count) ? count : 0;
        public byte[] ReadSessionState(string moduleId, string stateKey) => state.TryGetValue(moduleId + "/" + stateKey, out byte[] value) ? value : null;
        public void WriteSessionState(string moduleId, string stateKey, byte[] value) => state[moduleId + "/" + stateKey] = value;
        public void DeleteSessionState(string moduleId, string stateKey) => state.Remove(moduleId + "/" + stateKey);
        public void Report(string moduleId, string eventName, string detail) => Reports.Add(moduleId + " " + eventName + ": " + detail);

        public string GetOrCreateToken(object value)
        {
            // Looked up by reference, so the same object always gets the same token, while an
            // equal but distinct object gets a new one.
            foreach (KeyValuePair<string, object> known in objects) if (ReferenceEquals(known.Value, value)) return known.Key;
            // The token is the count after adding in 16 hex digits, so the first is
            // "pso-0000000000000001"; since nothing is removed, tokens do not repeat.
            string token = "pso-" + (objects.Count + 1).ToString("X16");
            objects.Add(token, value);
            return token;
        }

        /// <summary>
        /// An unknown token resolves to null.
        /// </summary>
        public object Resolve(string token) => objects.TryGetValue(token, out object value) ? value : null;

        private sealed class Lease : IZentanorBusyLeaseV1
        {
            private readonly TestModuleHost host;
            private bool disposed;
            public Lease(TestModuleHost host, string moduleId, string activity) { this.host = host; ModuleId = moduleId; Activity = activity; }
            public string ModuleId { get; }
            public string Activity { get; }
            /// <summary>
            /// The flag makes a second Dispose a no-op, so one lease decrements the count at most
            /// once.
            /// </summary>
            public void Dispose() { if (!disposed) host.leases[ModuleId]--; disposed = true; }
        }
    }
}
