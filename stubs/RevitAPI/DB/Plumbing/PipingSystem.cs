// Stand-in for Revit's PipingSystem: a named element.
namespace Autodesk.Revit.DB.Plumbing
{
    public class PipingSystem : Element
    {
        internal override string NameScope => "mep-system";
    }
}
