// Stand-in for Revit's project organization elements: phases (a document's PhaseArray), phase filters, design options,
// area schemes, named positions, view filters and sheet collections.
namespace Autodesk.Revit.DB
{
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
