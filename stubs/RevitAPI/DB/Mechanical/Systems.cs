// Stand-in for Revit's HVAC zones and duct systems: named elements.
namespace Autodesk.Revit.DB.Mechanical
{
    public class Zone : Element
    {
        internal override string NameScope => "zone";
    }

    public class MechanicalSystem : MEPSystem
    {
        internal override string NameScope => "mep-system";
    }
}
