// Stand-in for Revit's sketches, sketch planes and spatial elements (rooms, areas, spaces): plain
// elements; what a sketch owns depends on it (Element.GetDependentElements).
namespace Autodesk.Revit.DB
{
    public class Sketch : Element { }
    public class SketchPlane : Element { }
    public abstract class SpatialElement : Element { }
}
