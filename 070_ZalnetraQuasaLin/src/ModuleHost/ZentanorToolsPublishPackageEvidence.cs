/*
 * Collects, at construction, an engine assembly, the manifest path made absolute, and the verified
 * package's manifest hash, assembly hash, signing key id and channel. It exposes them as read-only
 * values through IZentanorToolsPublishPackageV1.
 */
using System.IO;
using System.Reflection;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.ModuleHost
{
    internal sealed class ZentanorToolsPublishPackageEvidence : IZentanorToolsPublishPackageV1
    {
        /// <summary>
        /// GetFullPath resolves a relative path against the current directory as it is at
        /// construction time.
        /// </summary>
        internal ZentanorToolsPublishPackageEvidence(Assembly engine,ZentanorVerifiedModulePackage package,string manifestPath)
        { Engine=engine; ManifestPath=Path.GetFullPath(manifestPath); ManifestSha256=package.ManifestSha256; AssemblySha256=package.AssemblySha256; SigningKeyId=package.SigningKeyId; Channel=package.Channel; }
        public Assembly Engine{get;private set;}
        public string ManifestPath{get;private set;}
        public string ManifestSha256{get;private set;}
        public string AssemblySha256{get;private set;}
        public string SigningKeyId{get;private set;}
        public string Channel{get;private set;}
    }
}
