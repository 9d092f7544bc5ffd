// Stand-in for Revit's SolidUtils, BooleanOperationsUtils and FreeFormElement: solids copied and
// moved by rigid transforms (faces and their loops with them), and a family document's free-form
// element holding one solid. Boolean operations are not computed: the stand-in keeps solids as
// planar faces only, and says so as Revit does when an operation fails.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static class SolidUtils
    {
        public static Solid Clone(Solid solid) => CreateTransformed(solid, Transform.Identity);
        public static Solid CreateTransformed(Solid solid, Transform transform)
        {
            if (solid == null || transform == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("An argument is null.");
            return new Solid { faces = solid.faces.Select(f => f.Transformed(transform)).ToList() };
        }
    }

    public enum BooleanOperationsType { Union, Difference, Intersect }

    public static class BooleanOperationsUtils
    {
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
            => throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failed to perform the Boolean operation for the two solids (the stand-in computes none).");
    }

    /// <summary>A family document's element made from one solid; the family shows it as its geometry.</summary>
    public class FreeFormElement : Element
    {
        public static FreeFormElement Create(Document document, Solid solid)
        {
            if (!document.IsFamilyDocument) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Free-form elements go in a family document.");
            if (solid == null || solid.faces.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The solid has no faces.");
            document.EnsureModifiable();
            return document.AddElement(new FreeFormElement { name = "Free Form", category = document.OwnerFamily?.familyCategory ?? BuiltInCategory.INVALID, geometry = new System.Collections.Generic.List<GeometryObject> { SolidUtils.Clone(solid) } });
        }
    }
}
