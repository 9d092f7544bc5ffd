/*
 * JSON root that pairs one tool description with its runtime file list. Both keys are required, so
 * DataContractJsonSerializer throws when either is absent.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Zalnetra.QuasaLin.UnifiedInstaller
{
    [DataContract]
    internal sealed class PayloadManifest
    {
        [DataMember(Name = "tool", IsRequired = true)]
        public ToolManifest Tool { get; set; }

        [DataMember(Name = "runtimeFiles", IsRequired = true)]
        public RuntimeFile[] RuntimeFiles { get; set; }
    }
}
