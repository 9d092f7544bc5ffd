// Stand-in for the Revit element classes the built code tells apart by class only: host objects
// (curtain systems among them), stairs and railings.
namespace Autodesk.Revit.DB
{
    public class HostObject : Element { }
    public class CurtainSystem : HostObject { }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Stairs : Element { }
    public class Railing : Element { }
}
