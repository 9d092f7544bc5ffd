// Stand-in for Revit's project organization elements: phases, phase filters (each status's
// presentation; one not given is not shown), design options, area schemes, named positions, view
// filters and sheet collections.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public enum ElementOnPhaseStatus { Existing, Demolished, New, Temporary }
    public enum PhaseStatusPresentation { DontShow, ShowByCategory, ShowOverriden }

    public class PhaseArray : IEnumerable<Phase>
    {
        private readonly List<Phase> items;
        internal PhaseArray(IEnumerable<Phase> items) { this.items = items.ToList(); }
        public IEnumerator<Phase> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class Phase : Element
    {
        internal override string NameScope => "phase";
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

    public class DesignOption : Element { }

    public class AreaScheme : Element
    {
        internal override string NameScope => "area-scheme";
    }

    public class ProjectLocation : Element
    {
        internal override string NameScope => "project-location";
    }

    public class ParameterFilterElement : Element
    {
        internal override string NameScope => "filter";
    }

    public class SelectionFilterElement : Element
    {
        internal override string NameScope => "filter";
    }

    public class SheetCollection : Element
    {
        internal override string NameScope => "sheet-collection";
    }
}
