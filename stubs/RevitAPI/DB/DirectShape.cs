// Stand-in for Revit's DirectShape: an element of a given category whose name is set by SetName.
namespace Autodesk.Revit.DB
{
    public class DirectShape : Element
    {
        public void SetName(string name) => Name = name;
    }
}
