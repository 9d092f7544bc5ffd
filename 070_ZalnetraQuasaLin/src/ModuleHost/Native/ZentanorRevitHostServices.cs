/*
 * Gives Revit-hosted modules one host object for looking up services by string id and version,
 * counting busy leases per module, and keeping per-session byte state in memory. Lease counts and
 * session state share one lock object, so every read and write of either dictionary is serialized.
 * A lease adds one to its module's count when acquired and subtracts one on its first Dispose, and
 * GetOutstandingLeaseCount reports the current count. A small static helper builds a
 * per-Revit-year folder under local application data and resolves the update channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.ModuleHost.Native
{
    internal static class ZentanorNativePaths
    {
        /// <summary>
        /// Builds the folder under the user's local application data; for example, year 2025 ends
        /// in a "Revit2025" segment, and invariant culture keeps the digits free of locale
        /// formatting.
        /// </summary>
        public static string Root(int year)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALNETRA", "ZENTANOR", "ModulePlatform-20261017", "Revit" + year.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Maps the product's update channel through the legacy channel policy.
        /// </summary>
        public static string Channel(string root)
        {
            return ZentanorNativeChannelPolicy.FromLegacyUpdateChannel(Rocks.ArrayFamilyByPath.ZalnetraProductInfo.GetUpdateChannel());
        }
    }

    internal sealed class ZentanorRevitHostServices : IZentanorModuleHostV1
    {
        private readonly UIControlledApplication application;
        private readonly RibbonPanel tools;
        private readonly RibbonPanel experimental;
        private readonly ZentanorRevitRibbonComposer composer;
        private readonly ZentanorSessionObjectIdentityRegistry identities = new ZentanorSessionObjectIdentityRegistry(2048);
        private readonly object gate = new object();
        /// <summary>
        /// Holds the outstanding lease count per module id; an entry exists only while its count is
        /// at least one.
        /// </summary>
        private readonly Dictionary<string, int> leases = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, byte[]> state = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        public ZentanorRevitHostServices(UIControlledApplication app, RibbonPanel toolsPanel, RibbonPanel experimentalPanel, ZentanorRevitRibbonComposer ribbon, int year)
        {
            application = app;
            tools = toolsPanel;
            experimental = experimentalPanel;
            composer = ribbon;
            RevitYear = year;
        }
        public int RevitYear { get; private set; }
        public string RuntimeFamily { get { return ZentanorRuntimeCompatibility.GetRuntimeFamily(RevitYear); } }
        /// <summary>
        /// Only version 1 is served, and any other version or unknown id yields null rather than an
        /// exception; both identity ids return the same registry instance.
        /// </summary>
        public object GetService(string id, int version)
        {
            if (version != 1) return null;
            if (id == "revit.ui-controlled-application") return application;
            if (id == "revit.ribbon.tools") return tools;
            if (id == "revit.ribbon.experimental") return experimental;
            if (id == "zentanor.ribbon-composer.v1") return composer;
            if (id == "zentanor.ribbon.project-scripts.v1") return composer.ProjectScriptsMenu;
            if (id == "zentanor.session-object-identity.v1" || id == "zentanor.session-object-transition.v1") return identities;
            if (id == "revit.custom.browser-container") return ZentanorCustomToolFoundation.BrowserContainer;
            return null;
        }
        public IZentanorBusyLeaseV1 AcquireBusyLease(string moduleId, string activity)
        {
            // A missing key leaves c at 0, so the first lease stores 1; a null moduleId throws
            // from the dictionary before any lease is created.
            lock (gate) { int c; leases.TryGetValue(moduleId, out c); leases[moduleId] = c + 1; }
            return new Lease(this, moduleId, activity);
        }
        public int GetOutstandingLeaseCount(string moduleId)
        {
            lock (gate) { int c; return leases.TryGetValue(moduleId, out c) ? c : 0; }
        }
        public byte[] ReadSessionState(string moduleId, string key)
        {
            // Returns a copy so callers cannot alter the stored bytes; an absent entry yields
            // null.
            lock (gate) { byte[] c; return state.TryGetValue(moduleId + "\n" + key, out c) ? (byte[])c.Clone() : null; }
        }
        public void WriteSessionState(string moduleId, string key, byte[] value)
        {
            // The limit is 16 MiB: a 16,777,216-byte array is accepted, one byte more throws, and
            // so does null; storing a clone detaches the entry from the caller's array.
            if (value == null || value.Length > 16777216) throw new ArgumentException("Session state exceeds bounds.");
            lock (gate) { state[moduleId + "\n" + key] = (byte[])value.Clone(); }
        }
        public void DeleteSessionState(string moduleId, string key)
        {
            lock (gate) { state.Remove(moduleId + "\n" + key); }
        }
        public void Report(string moduleId, string eventName, string detail)
        {
        }
        private void Release(string moduleId)
        {
            // Removing the entry at the last release keeps zero counts out of the dictionary;
            // releasing a module with no entry does nothing.
            lock (gate) { int c; if (leases.TryGetValue(moduleId, out c)) { if (c <= 1) leases.Remove(moduleId); else leases[moduleId] = c - 1; } }
        }
        private sealed class Lease : IZentanorBusyLeaseV1, IDisposable
        {
            private ZentanorRevitHostServices owner;
            public Lease(ZentanorRevitHostServices value, string module, string activity) { owner = value; ModuleId = module; Activity = activity ?? string.Empty; }
            public string ModuleId { get; private set; }
            public string Activity { get; private set; }
            /// <summary>
            /// Clearing owner before releasing makes a second Dispose a no-op, so each lease lowers
            /// its module's count only once.
            /// </summary>
            public void Dispose() { ZentanorRevitHostServices o = owner; owner = null; if (o != null) o.Release(ModuleId); }
        }
    }
}
