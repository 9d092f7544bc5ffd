using System;
using System.Collections.Generic;
using System.Reflection;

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
            get
            {
                foreach (AssemblyName reference in typeof(ZentanorGeneratedHostAssemblyTrust).Assembly.GetReferencedAssemblies())
                    yield return reference.FullName;
            }
        }
    }
}
