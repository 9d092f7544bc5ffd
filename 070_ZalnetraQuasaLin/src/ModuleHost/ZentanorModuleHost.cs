/*
 * Reports module activation outcomes and describes how a command is served. A route fixes the
 * module, release, assembly and entry type for a command, along with a generation number. A
 * dispatch pairs that route with a busy lease, and the lease is released when the dispatch is
 * disposed.
 */
using System;
using System.Reflection;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.ModuleHost
{
    public sealed class ZentanorModuleActivationResult
    {
        public ZentanorModuleActivationOutcome Outcome { get; set; }
        public string ModuleId { get; set; }
        public string ActiveRelease { get; set; }
        public string Detail { get; set; }
    }

    public sealed class ZentanorCommandRoute
    {
        /// <summary>
        /// Only code in the same assembly can build a route, and every property is set here alone,
        /// so a route stays unchanged after it is handed out.
        /// </summary>
        internal ZentanorCommandRoute(
            string commandId,
            string moduleId,
            string release,
            string assemblyIdentity,
            string entryType,
            Assembly moduleAssembly,
            long generation)
        {
            CommandId = commandId;
            ModuleId = moduleId;
            Release = release;
            AssemblyIdentity = assemblyIdentity;
            EntryType = entryType;
            ModuleAssembly = moduleAssembly;
            Generation = generation;
        }

        public string CommandId { get; private set; }
        public string ModuleId { get; private set; }
        public string Release { get; private set; }
        public string AssemblyIdentity { get; private set; }
        public string EntryType { get; private set; }
        public Assembly ModuleAssembly { get; private set; }
        public long Generation { get; private set; }
    }

    public sealed class ZentanorCommandDispatch : IDisposable
    {
        private IZentanorBusyLeaseV1 lease;
        internal ZentanorCommandDispatch(ZentanorCommandRoute route, IZentanorBusyLeaseV1 busyLease)
        {
            Route = route;
            lease = busyLease;
        }
        public ZentanorCommandRoute Route { get; private set; }
        public void Dispose()
        {
            // Taking the lease and clearing the field before disposing it turns repeat Dispose
            // calls into no-ops, so the lease is disposed at most once.
            IZentanorBusyLeaseV1 current = lease;
            lease = null;
            if (current != null)
            {
                ((IDisposable)current).Dispose();
            }
        }
    }
}
