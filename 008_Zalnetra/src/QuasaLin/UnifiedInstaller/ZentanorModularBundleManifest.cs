/*
 * Data contracts for the bundle and package inventories. No member is marked required, so a
 * missing key reads as 0 or null, which the staging checks then reject. For example, an absent
 * schemaVersion reads as 0.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using Zalnetra.RevitToolbar.Installer;

namespace Zalnetra.QuasaLin.UnifiedInstaller
{
    [DataContract]
    internal sealed class ZentanorModularBundleManifest
    {
        [DataMember(Name = "schemaVersion")]
        public int SchemaVersion;

        [DataMember(Name = "packageVersion")]
        public string PackageVersion;

        /// <summary>
        /// EmitDefaultValue affects writing only; an inventory without revitYear reads as 0.
        /// </summary>
        [DataMember(Name = "revitYear", EmitDefaultValue = false)]
        public int RevitYear;

        [DataMember(Name = "runtime", EmitDefaultValue = false)]
        public string Runtime;

        [DataMember(Name = "commandAssembly", EmitDefaultValue = false)]
        public string CommandAssembly;

        [DataMember(Name = "commandType", EmitDefaultValue = false)]
        public string CommandType;

        [DataMember(Name = "files")]
        public List<ZentanorModularBundleFile> Files;
    }

    [DataContract]
    internal sealed class ZentanorModularBundleFile
    {
        [DataMember(Name = "path")]
        public string Path;

        /// <summary>
        /// Set only in content-addressed bundles. When present, the payload is read from this path
        /// instead of from Path.
        /// </summary>
        [DataMember(Name = "blob", EmitDefaultValue = false)]
        public string BlobPath;

        [DataMember(Name = "sha256")]
        public string Sha256;

        [DataMember(Name = "length")]
        public long Length;
    }
}
