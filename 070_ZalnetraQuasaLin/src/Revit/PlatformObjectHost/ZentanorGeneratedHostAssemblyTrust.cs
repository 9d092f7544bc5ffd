using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalnetra.QuasaLin.Revit.PlatformObjectHost
{
    /// <summary>
    /// The host assemblies fixed by the platform's own build: the exact identities the platform
    /// assembly was compiled against. Nothing is admitted by simple name or namespace.
    /// </summary>
    internal static class ZentanorGeneratedHostAssemblyTrust
    {
        internal static IEnumerable<string> Identities
        {
            get { return typeof(ZentanorGeneratedHostAssemblyTrust).Assembly.GetReferencedAssemblies().Select(reference => reference.FullName); }
        }
    }
}
