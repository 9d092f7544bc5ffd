// Stand-in for Revit's walls: a wall is an element of a wall type (its geometry, if any, is the
// element's own "Geometry").
namespace Autodesk.Revit.DB
{
    public class WallType : ElementType { }

    public class Wall : Element
    {
        public WallType WallType => document?.GetElement(new ElementId(typeId)) as WallType;
    }
}
