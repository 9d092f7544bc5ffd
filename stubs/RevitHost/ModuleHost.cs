// Stand-in for the services the ZENTANOR platform hands a tool module it starts (--module): the host
// starts a module as the platform would behind its signed catalog and account gate, which stay in force
// there. It serves the Revit startup application and, for a ribbon surface "zentanor.ribbon.NAME.v1", a
// pulldown NAME on the Add-Ins tab's panel "Modules"; it counts busy leases, keeps session state in
// memory and prints the module's reports ("[Report] module event: detail").
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.Modules;

namespace RevitHost
{
    public sealed class ModuleHost : IZentanorModuleHostV1
    {
        private readonly UIControlledApplication application;
        private readonly Dictionary<string, int> leases = new Dictionary<string, int>();
        private readonly Dictionary<string, byte[]> state = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, PulldownButton> surfaces = new Dictionary<string, PulldownButton>();
        private RibbonPanel panel;

        public ModuleHost(UIApplication ui) { application = new UIControlledApplication(ui); RevitYear = int.Parse(ui.Application.VersionNumber); }

        /// <summary>Creates the module class of an assembly and starts it with this host.</summary>
        public static IZentanorModuleV1 Start(ModuleHost host, string assemblyPath, string type)
        {
            IZentanorModuleV1 module = (IZentanorModuleV1)Activator.CreateInstance(Assembly.LoadFrom(assemblyPath).GetType(type, true));
            module.Start(host);
            Console.WriteLine("Started module " + module.Descriptor.ModuleId + " " + module.Descriptor.Release);
            return module;
        }

        public int RevitYear { get; }
        public string RuntimeFamily => ZentanorRuntimeCompatibility.GetRuntimeFamily(RevitYear);

        public object GetService(string serviceId, int serviceVersion)
        {
            if (serviceVersion != 1) return null;
            if (serviceId == ZentanorHostServiceIds.UiControlledApplication) return application;
            if (!serviceId.StartsWith("zentanor.ribbon.", StringComparison.Ordinal) || !serviceId.EndsWith(".v1", StringComparison.Ordinal)) return null;
            string name = serviceId.Substring(16, serviceId.Length - 19);
            if (!surfaces.ContainsKey(name))
            {
                if (panel == null) panel = application.CreateRibbonPanel("Add-Ins", "Modules");
                surfaces[name] = (PulldownButton)panel.AddItem(new PulldownButtonData(name, name));
            }
            return surfaces[name];
        }

        public IZentanorBusyLeaseV1 AcquireBusyLease(string moduleId, string activity)
        {
            leases[moduleId] = GetOutstandingLeaseCount(moduleId) + 1;
            return new Lease(this, moduleId, activity);
        }

        public int GetOutstandingLeaseCount(string moduleId) => leases.TryGetValue(moduleId, out int count) ? count : 0;
        public byte[] ReadSessionState(string moduleId, string stateKey) => state.TryGetValue(moduleId + "\n" + stateKey, out byte[] value) ? (byte[])value.Clone() : null;
        public void WriteSessionState(string moduleId, string stateKey, byte[] value) => state[moduleId + "\n" + stateKey] = (byte[])value.Clone();
        public void DeleteSessionState(string moduleId, string stateKey) => state.Remove(moduleId + "\n" + stateKey);
        public void Report(string moduleId, string eventName, string detail) => Console.WriteLine("[Report] " + moduleId + " " + eventName + ": " + detail);

        private sealed class Lease : IZentanorBusyLeaseV1
        {
            private ModuleHost host;
            public Lease(ModuleHost host, string moduleId, string activity) { this.host = host; ModuleId = moduleId; Activity = activity; }
            public string ModuleId { get; }
            public string Activity { get; }
            public void Dispose() { if (host != null) host.leases[ModuleId]--; host = null; }
        }
    }
}
