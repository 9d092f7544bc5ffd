// Stand-in for Revit's DirectShape: an element of a given category whose name is set by SetName and
// whose geometry is what SetShape gives it.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class DirectShape : Element
    {
        public void SetName(string name) => Name = name;

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            document.EnsureModifiable();
            if (document.GetCategory((BuiltInCategory)categoryId.Value)?.CategoryType != CategoryType.Model) throw new Autodesk.Revit.Exceptions.ArgumentException("A direct shape needs a model category.");
            return document.AddElement(new DirectShape { category = (BuiltInCategory)categoryId.Value });
        }

        public void SetShape(IList<GeometryObject> shape)
        {
            document?.EnsureModifiable();
            geometry = shape.ToList();
        }
    }
}
