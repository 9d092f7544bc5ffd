// Stand-in for Revit's graphics styles and browser organizations (parameter elements: ParameterElement.cs).
namespace Autodesk.Revit.DB
{
    public class GraphicsStyle : Element { }
    public class BrowserOrganization : Element { }
}
