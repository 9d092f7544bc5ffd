/*
 * A plain data record holding a file's path, a hash string and an assembly identity.
 */
namespace Zalnetra.QuasaLin.ModuleHost
{
    internal sealed class ZentanorManagedFile
    {
        public string Path;
        public string Sha256;
        public string AssemblyIdentity;
    }
}
