/*
 * Returns the full names of the assemblies that an assembly file references, using a
 * reflection-only load so none of its code runs; the null lifetime lease keeps a cross-AppDomain
 * proxy to it from expiring.
 */
using System;
using System.Reflection;

namespace Zalnetra.QuasaLin.ModuleHost
{
    public sealed class ZentanorLegacyMetadataProbe : MarshalByRefObject
    {
        public string[] Read(string path)
        {
            var names = Assembly.ReflectionOnlyLoadFrom(path).GetReferencedAssemblies();
            var result = new string[names.Length];
            for (var index = 0; index < names.Length; index++) result[index] = names[index].FullName;
            return result;
        }
        public override object InitializeLifetimeService() { return null; }
    }
}
