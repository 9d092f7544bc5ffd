// Stand-in for Revit's graphics styles, parameter elements and browser organizations.
namespace Autodesk.Revit.DB
{
    public class GraphicsStyle : Element { }
    public class ParameterElement : Element { }
    public class BrowserOrganization : Element { }
}
