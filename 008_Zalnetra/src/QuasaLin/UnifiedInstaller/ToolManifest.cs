/*
 * Data contract for the JSON description of one tool. It holds identity and panel placement,
 * display text, a Revit version range, the assembly to load with its expected name, version,
 * length and SHA-256, and four icon files with their hashes. Every member is marked required, so
 * DataContractJsonSerializer rejects input that lacks any key. Values are stored exactly as read.
 */
using System.Runtime.Serialization;

namespace Zalnetra.QuasaLin.UnifiedInstaller
{
    [DataContract]
    internal sealed class ToolManifest
    {
        [DataMember(Name = "id", IsRequired = true)]
        public string Id { get; set; }

        [DataMember(Name = "source", IsRequired = true)]
        public string Source { get; set; }

        [DataMember(Name = "panel", IsRequired = true)]
        public string Panel { get; set; }

        /// <summary>
        /// A plain integer; no ordering or uniqueness is enforced here.
        /// </summary>
        [DataMember(Name = "order", IsRequired = true)]
        public int Order { get; set; }

        [DataMember(Name = "text", IsRequired = true)]
        public string Text { get; set; }

        [DataMember(Name = "toolTip", IsRequired = true)]
        public string ToolTip { get; set; }

        [DataMember(Name = "description", IsRequired = true)]
        public string Description { get; set; }

        [DataMember(Name = "release", IsRequired = true)]
        public string Release { get; set; }

        /// <summary>
        /// Neither bound is checked against the other here, so a minimum above the maximum
        /// deserializes without error.
        /// </summary>
        [DataMember(Name = "minimumRevit", IsRequired = true)]
        public int MinimumRevit { get; set; }

        [DataMember(Name = "maximumRevit", IsRequired = true)]
        public int MaximumRevit { get; set; }

        [DataMember(Name = "assemblyFile", IsRequired = true)]
        public string AssemblyFile { get; set; }

        [DataMember(Name = "assemblyName", IsRequired = true)]
        public string AssemblyName { get; set; }

        [DataMember(Name = "assemblyVersion", IsRequired = true)]
        public string AssemblyVersion { get; set; }

        /// <summary>
        /// Length and hash are kept as read; the hash text is not checked for length or case here.
        /// </summary>
        [DataMember(Name = "assemblyLength", IsRequired = true)]
        public long AssemblyLength { get; set; }

        [DataMember(Name = "assemblySha256", IsRequired = true)]
        public string AssemblySha256 { get; set; }

        [DataMember(Name = "entryType", IsRequired = true)]
        public string EntryType { get; set; }

        /// <summary>
        /// Four icon variants, each paired by name with a hash member below; nothing here ties a
        /// path to its hash.
        /// </summary>
        [DataMember(Name = "largeIcon", IsRequired = true)]
        public string LargeIcon { get; set; }

        [DataMember(Name = "largeIconDark", IsRequired = true)]
        public string LargeIconDark { get; set; }

        [DataMember(Name = "smallIcon", IsRequired = true)]
        public string SmallIcon { get; set; }

        [DataMember(Name = "smallIconDark", IsRequired = true)]
        public string SmallIconDark { get; set; }

        [DataMember(Name = "largeIconSha256", IsRequired = true)]
        public string LargeIconSha256 { get; set; }

        [DataMember(Name = "largeIconDarkSha256", IsRequired = true)]
        public string LargeIconDarkSha256 { get; set; }

        [DataMember(Name = "smallIconSha256", IsRequired = true)]
        public string SmallIconSha256 { get; set; }

        [DataMember(Name = "smallIconDarkSha256", IsRequired = true)]
        public string SmallIconDarkSha256 { get; set; }
    }
}
