/*
 * Data contracts for the browser's persisted state: the label pattern, a nested folder tree of
 * item references, checked and selected ids, the last schedule output folder and the destination
 * sheet. The Order values fix the member order in the serialized form, and each folder nests its
 * own children and item references.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Zalnetra.ZentanorProjectBrowser
{
    [DataContract]
    internal sealed class BrowserState
    {
        /// <summary>
        /// CheckedItemIds and SelectedItemIds start as null. DataContractSerializer does not run
        /// constructors when deserializing, so these defaults apply only to objects created in
        /// code.
        /// </summary>
        public BrowserState() { SchemaVersion = 1; LabelPattern = "{name}"; Folders = new List<BrowserFolder>(); }
        [DataMember(Order = 1)] public int SchemaVersion { get; set; }
        [DataMember(Order = 2)] public string LabelPattern { get; set; }
        [DataMember(Order = 3)] public List<BrowserFolder> Folders { get; set; }
        [DataMember(Order = 4)] public List<string> CheckedItemIds { get; set; }
        [DataMember(Order = 5)] public List<string> SelectedItemIds { get; set; }
        [DataMember(Order = 6)] public string ScheduleOutputFolder { get; set; }
        [DataMember(Order = 7)] public string DestinationSheetUniqueId { get; set; }
    }

    [DataContract]
    internal sealed class BrowserFolder
    {
        /// <summary>
        /// Every new folder gets a fresh random 32-character id, so no two created folders share an
        /// id.
        /// </summary>
        public BrowserFolder() { Id = Guid.NewGuid().ToString("N"); Name = "Group"; Children = new List<BrowserFolder>(); Items = new List<BrowserReference>(); }
        [DataMember(Order = 1)] public string Id { get; set; }
        [DataMember(Order = 2)] public string Name { get; set; }
        [DataMember(Order = 3)] public List<BrowserFolder> Children { get; set; }
        [DataMember(Order = 4)] public List<BrowserReference> Items { get; set; }
    }

    [DataContract]
    internal sealed class BrowserReference
    {
        public BrowserReference() { }
        /// <summary>
        /// Kind is stored as the enum name string, not its number.
        /// </summary>
        public BrowserReference(string uniqueId, BrowserItemKind kind) { UniqueId = uniqueId ?? string.Empty; Kind = kind.ToString(); }
        [DataMember(Order = 1)] public string UniqueId { get; set; }
        [DataMember(Order = 2)] public string Kind { get; set; }
    }
}
