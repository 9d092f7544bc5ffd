// Stand-in for Revit's project organization elements: phases (a document's PhaseArray), phase filters (each status's
// presentation; one not given is not shown), design options, area schemes, named positions, base
// points, view filters and sheet collections.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public enum ElementOnPhaseStatus { Existing, Demolished, New, Temporary }
    public enum PhaseStatusPresentation { DontShow, ShowByCategory, ShowOverriden }

    public class Phase : Element
    {
        internal override string NameScope => "phase";
    }

    public class PhaseArray : System.Collections.Generic.IEnumerable<Phase>
    {
        private readonly System.Collections.Generic.List<Phase> items;
        internal PhaseArray(System.Collections.Generic.IEnumerable<Phase> items) { this.items = new System.Collections.Generic.List<Phase>(items); }
        public int Size => items.Count;
        public Phase this[int index] => items[index];
        public System.Collections.Generic.IEnumerator<Phase> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class PhaseFilter : Element
    {
        [JsonProperty("Presentation")] internal Dictionary<ElementOnPhaseStatus, PhaseStatusPresentation> presentation = new Dictionary<ElementOnPhaseStatus, PhaseStatusPresentation>();
        public PhaseStatusPresentation GetPhaseStatusPresentation(ElementOnPhaseStatus status)
        {
            PhaseStatusPresentation shown;
            return presentation.TryGetValue(status, out shown) ? shown : PhaseStatusPresentation.DontShow;
        }
        internal override string NameScope => "phase-filter";
    }

    public class DesignOption : Element
    {
        [Newtonsoft.Json.JsonProperty("IsPrimary")] internal bool isPrimary;
        public bool IsPrimary => isPrimary;
        /// <summary>The stand-in edits no design option: the main model is active.</summary>
        public static ElementId GetActiveDesignOptionId(Document document) => ElementId.InvalidElementId;
    }

    public class AreaScheme : Element
    {
        internal override string NameScope => "area-scheme";
    }

    public class ProjectLocation : Element
    {
        internal override string NameScope => "project-location";
    }

    /// <summary>The project base point or the survey point: Position is where it stands in the model's internal
    /// coordinates; its parameters (BASEPOINT_EASTWEST_PARAM, ...) give it in shared coordinates.</summary>
    public class BasePoint : Element
    {
        [JsonProperty("Position")] internal XYZ position = XYZ.Zero;
        public XYZ Position => position;
    }

    /// <summary>Filters the elements of its categories; the stand-in keeps no rules, so it takes all of them.</summary>
    public class ParameterFilterElement : Element
    {
        [JsonProperty("Categories")] internal List<long> categories = new List<long>();
        public ICollection<ElementId> GetCategories() => categories.Select(c => new ElementId(c)).ToList();
        /// <summary>Null: no rules.</summary>
        public ElementFilter GetElementFilter() => null;
        /// <summary>A filter element takes parameter rules joined by and/or, for categories that take parameter filters.</summary>
        public static bool ElementFilterIsAcceptableForParameterFilterElement(Document document, ISet<ElementId> categories, ElementFilter elementFilter)
            => categories.All(ParameterFilterUtilities.GetAllFilterableCategories().Contains) && Acceptable(elementFilter);
        private static bool Acceptable(ElementFilter f) => f is ElementParameterFilter || (f is ElementLogicalFilter l && l.Filters.All(Acceptable));
        internal override string NameScope => "filter";
    }

    public class SelectionFilterElement : Element
    {
        [JsonProperty("ElementIds")] internal List<long> elementIds = new List<long>();
        public ICollection<ElementId> GetElementIds() => elementIds.Select(i => new ElementId(i)).ToList();
        internal override string NameScope => "filter";
    }

    public class SheetCollection : Element
    {
        internal override string NameScope => "sheet-collection";
    }
}
