/*
 * Holds the values that describe a verified module package, together with its managed file entries
 * and a list of open file streams. The package owns these streams until Dispose closes them. The
 * ToolsPublish flag can be set only by code in this assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Zalnetra.QuasaLin.ModuleHost
{
    public sealed class ZentanorVerifiedModulePackage : IDisposable
    {
        /// <summary>
        /// The open streams passed in at construction; the field is set to null once they have been
        /// closed.
        /// </summary>
        private List<FileStream> locks;
        internal readonly Dictionary<string,ZentanorManagedFile> ManagedFiles;
        internal ZentanorVerifiedModulePackage(string channel,string moduleId,string release,string assemblyPath,string assemblyIdentity,string assemblySha256,string surfaceSha256,string manifestSha256,string keyId,Dictionary<string,ZentanorManagedFile> managedFiles,List<FileStream> fileLocks){Channel=channel;ModuleId=moduleId;Release=release;AssemblyPath=assemblyPath;AssemblyIdentity=assemblyIdentity;AssemblySha256=assemblySha256;SurfaceSchemaSha256=surfaceSha256;ManifestSha256=manifestSha256;SigningKeyId=keyId;ManagedFiles=managedFiles;locks=fileLocks;}
        public string Channel{get;private set;}
        public string ModuleId{get;private set;}
        public string Release{get;private set;}
        public string AssemblyPath{get;private set;}
        public string AssemblyIdentity{get;private set;}
        public string AssemblySha256{get;private set;}
        public string SurfaceSchemaSha256{get;private set;}
        public string ManifestSha256{get;private set;}
        public string SigningKeyId{get;private set;}
        internal bool ToolsPublish{get;set;}
        public void Dispose()
        {
            // The field is cleared before closing, so a second Dispose returns early, and the
            // streams are closed in reverse list order.
            List<FileStream> close=locks; locks=null; if(close==null) return;
            for(int i=close.Count-1;i>=0;i--) close[i].Dispose();
        }
    }
}
