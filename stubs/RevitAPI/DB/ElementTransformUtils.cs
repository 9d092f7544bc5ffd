// Stand-in for Revit's ElementTransformUtils: moving and copying elements changes their stored geometry.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            Element e = document.GetElement(elementToMove);
            if (e == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
            document.EnsureModifiable();
            e.MoveBy(translation);
        }

        /// <summary>Adds a copy of the element (a new id, the same owner view and type) moved by the translation.</summary>
        public static ICollection<ElementId> CopyElement(Document document, ElementId elementToCopy, XYZ translation)
        {
            Element e = document.GetElement(elementToCopy);
            if (e == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
            document.EnsureModifiable();
            Element copy = (Element)Newtonsoft.Json.JsonConvert.DeserializeObject(ModelFile.Write(e), e.GetType(), ModelFile.Settings);
            copy.id = 0;
            copy.uniqueId = null;
            document.AddElement(copy).MoveBy(translation);
            return new List<ElementId> { copy.Id };
        }
    }
}
