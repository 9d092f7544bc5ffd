/*
 * Describes a module download: a plan carries the module, release, manifest hash and signing key
 * id, plus per-file path, length and hash entries and a byte total. Constructors are internal and
 * setters private, so code outside this assembly can read these objects but not build or change
 * them.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Zalnetra.QuasaLin.ModuleHost
{
    public sealed class ZentanorModuleDownloadFile
    {
        internal ZentanorModuleDownloadFile(string path,long length,string hash){Path=path;Length=length;Sha256=hash;}
        public string Path{get;private set;}
        public long Length{get;private set;}
        public string Sha256{get;private set;}
    }

    public sealed class ZentanorModuleDownloadPlan
    {
        internal ZentanorModuleDownloadPlan(string moduleId,string release,string hash,string key,List<ZentanorModuleDownloadFile> files,long total)
        {
            // AsReadOnly wraps the list rather than copying it, so later changes to the original
            // list still show; TotalBytes is stored as passed, not summed from the files.
            ModuleId=moduleId;Release=release;ManifestSha256=hash;SigningKeyId=key;Files=files.AsReadOnly();TotalBytes=total;
        }
        public string ModuleId{get;private set;}
        public string Release{get;private set;}
        public string ManifestSha256{get;private set;}
        public string SigningKeyId{get;private set;}
        public ReadOnlyCollection<ZentanorModuleDownloadFile> Files{get;private set;}
        public long TotalBytes{get;private set;}
    }
}
