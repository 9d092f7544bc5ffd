/*
 * Data contract types for a module package manifest: identity, release, a year, runtime,
 * activation policy, signature status, a surface schema hash and the packaged files. The
 * DataMember names give the serialized keys.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Zalnetra.QuasaLin.ModuleHost
{
    [DataContract]
    internal sealed class PackageManifest
    {
        [DataMember(Name = "schema")] public string Schema;
        [DataMember(Name = "moduleId")] public string ModuleId;
        [DataMember(Name = "release")] public string Release;
        [DataMember(Name = "revitYear")] public int RevitYear;
        [DataMember(Name = "runtime")] public string Runtime;
        [DataMember(Name = "activationPolicy")] public string ActivationPolicy;
        [DataMember(Name = "signatureStatus")] public string SignatureStatus;
        [DataMember(Name = "surfaceSchemaSha256")] public string SurfaceSchemaSha256;
        [DataMember(Name = "files")] public List<PackageFile> Files;
    }

    /// <summary>
    /// One entry of a manifest's Files list, giving a relative path, a byte length and a SHA-256
    /// string for that file.
    /// </summary>
    [DataContract]
    internal sealed class PackageFile
    {
        [DataMember(Name = "path")] public string Path;
        [DataMember(Name = "length")] public long Length;
        [DataMember(Name = "sha256")] public string Sha256;
    }
}
