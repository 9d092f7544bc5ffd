// Stand-in for Revit's links and imports: Revit and CAD link types, link instances and imports.
namespace Autodesk.Revit.DB
{
    public class RevitLinkType : ElementType { }
    public class CADLinkType : ElementType { }
    public class RevitLinkInstance : Element { }
    public class ImportInstance : Element { }
}
