// Stand-in for Revit's datums: levels, grids and reference planes, named uniquely per kind.
namespace Autodesk.Revit.DB
{
    public class Level : Element
    {
        internal override string NameScope => "level";
    }

    public class Grid : Element
    {
        internal override string NameScope => "grid";
    }

    public class ReferencePlane : Element
    {
        internal override string NameScope => "reference-plane";
    }
}
