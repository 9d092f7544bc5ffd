// Stand-in for Revit's worksets: kept in the document (Worksets), listed by FilteredWorksetCollector
// and renamed through WorksetTable; names are unique among the document's worksets. WorksharingUtils reads an
// element's creator, last editor and owner from the model file.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Worksets live in the document's list and are matched by integer id. WorksetTable looks one
    /// up, giving null if no workset has that id, and renames a workset only if it is a user
    /// workset and the new name is non-empty and unused by any other workset; these checks run
    /// before the document is checked as modifiable. The collector filters by an optional kind and
    /// lists worksets in id order.
    /// </summary>
    public enum WorksetVisibility { Visible, Hidden, UseGlobalSetting }

    public enum WorksetKind { OtherWorksets, UserWorkset, FamilyWorkset, StandardWorkset, ViewWorkset }

    public class WorksetId
    {
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public override bool Equals(object obj) => obj is WorksetId other && other.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public static bool operator ==(WorksetId a, WorksetId b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(WorksetId a, WorksetId b) => !(a == b);
    }

    public class Workset
    {
        [JsonProperty("Id")] internal int id;
        [JsonProperty("Name")] internal string name = "";
        [JsonProperty("Kind")] internal WorksetKind kind = WorksetKind.UserWorkset;
        [JsonProperty("IsOpen")] internal bool isOpen = true;
        public bool IsOpen => isOpen;
        public WorksetId Id => new WorksetId(id);
        public string Name => name;
        public WorksetKind Kind => kind;
    }

    public class WorksetTable
    {
        private readonly Document doc;
        internal WorksetTable(Document doc) { this.doc = doc; }
        public Workset GetWorkset(WorksetId id) => doc.worksets.FirstOrDefault(w => w.id == id.IntegerValue);
        public static void RenameWorkset(Document document, WorksetId worksetId, string name)
        {
            Workset workset = document.worksets.FirstOrDefault(w => w.id == worksetId.IntegerValue);
            if (workset == null || workset.kind != WorksetKind.UserWorkset) throw new Autodesk.Revit.Exceptions.ArgumentException("Only a user workset can be renamed.");
            if (string.IsNullOrEmpty(name) || document.worksets.Any(w => w != workset && w.name == name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The workset name \"" + name + "\" is already in use or empty.");
            document.EnsureModifiable();
            workset.name = name;
        }
    }

    public class FilteredWorksetCollector : IEnumerable<Workset>, System.IDisposable
    {
        private readonly Document doc;
        private WorksetKind? kind;
        public FilteredWorksetCollector(Document document) { doc = document; }
        public FilteredWorksetCollector OfKind(WorksetKind value) { kind = value; return this; }
        public IList<Workset> ToWorksets() => this.ToList();
        public IEnumerator<Workset> GetEnumerator() => doc.worksets.Where(w => kind == null || w.kind == kind).OrderBy(w => w.id).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public class WorksharingTooltipInfo
    {
        [JsonProperty("Creator")] internal string creator = "";
        [JsonProperty("LastChangedBy")] internal string lastChangedBy = "";
        [JsonProperty("Owner")] internal string owner = "";
        public string Creator => creator;
        public string LastChangedBy => lastChangedBy;
        public string Owner => owner;
    }

    public static partial class WorksharingUtils
    {
        /// <summary>The element's creator, last editor and owner as the model keeps them ("Worksharing"); empty names where it keeps none.</summary>
        public static WorksharingTooltipInfo GetWorksharingTooltipInfo(Document document, ElementId elementId)
        {
            if (document == null || !document.IsWorkshared) throw new Autodesk.Revit.Exceptions.ArgumentException("The document is not workshared.");
            Element element = document.GetElement(elementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
            return element.worksharing ?? new WorksharingTooltipInfo();
        }
    }
}
