using System.Reflection;

namespace Zalnetra.QuasaLin.CustomToolModule
{
    /// <summary>
    /// Assembly.IsCollectible came with .NET Core 3.0; on .NET Framework 4.8 an assembly loaded with
    /// LoadFrom can never be unloaded, so it is never collectible.
    /// </summary>
    internal static class AssemblyCollectibility
    {
        extension(Assembly assembly)
        {
            internal bool IsCollectible => false;
        }
    }
}
