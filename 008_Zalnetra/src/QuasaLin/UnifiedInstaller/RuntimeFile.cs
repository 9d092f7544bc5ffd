/*
 * One runtime file entry read from JSON: name, byte length and SHA-256 text. All three keys are
 * required, and no format or range is checked here.
 */
using System.Runtime.Serialization;

namespace Zalnetra.QuasaLin.UnifiedInstaller
{
    [DataContract]
    internal sealed class RuntimeFile
    {
        [DataMember(Name = "name", IsRequired = true)]
        public string Name { get; set; }

        [DataMember(Name = "length", IsRequired = true)]
        public long Length { get; set; }

        [DataMember(Name = "sha256", IsRequired = true)]
        public string Sha256 { get; set; }
    }
}
