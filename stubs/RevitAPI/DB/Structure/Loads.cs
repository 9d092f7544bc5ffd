// Stand-in for Revit's structural load cases and load combinations: named elements.
namespace Autodesk.Revit.DB.Structure
{
    public class LoadCase : Element
    {
        internal override string NameScope => "load-case";
    }

    public class LoadCombination : Element
    {
        internal override string NameScope => "load-combination";
    }
}
