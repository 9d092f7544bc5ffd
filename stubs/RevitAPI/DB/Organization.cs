// Stand-in for Revit's project organization elements: phases, phase filters, design options,
// area schemes, named positions, view filters and sheet collections.
namespace Autodesk.Revit.DB
{
    public class Phase : Element
    {
        internal override string NameScope => "phase";
    }

    public class PhaseFilter : Element
    {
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
