// Stand-in for Revit's sketches and spatial elements (rooms, areas, spaces): plain
// elements (sketch planes: Geometry.cs); what a sketch owns depends on it (Element.GetDependentElements).
namespace Autodesk.Revit.DB
{
    public class Sketch : Element { }
    public abstract class SpatialElement : Element { }
}
