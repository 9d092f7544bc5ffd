// Stand-in for Revit's JoinGeometryUtils (BooleanOperationsUtils: SolidOperations.cs). A document keeps its joins
// ("Joins": pairs [cutting, cut]); the first element of a new join cuts the second. Joining needs
// solid geometry on both elements; elements of different design options (other than the main model
// and primary options) are refused with the CannotJoinDesignOptions error, and a join of solids that
// do not meet posts the JoiningDisjoint warning. A solid intersection is
// computed on the solids' bounding boxes: their overlap as a box solid (empty when they only touch
// or are apart), the plainest geometry the callers allow.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static class JoinGeometryUtils
    {
        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement)
            => Find(document, firstElement, secondElement) != null;

        public static ICollection<ElementId> GetJoinedElements(Document document, Element element)
            => document.joins.Where(j => j[0] == element.id || j[1] == element.id).Select(j => new ElementId(j[0] == element.id ? j[1] : j[0])).ToList();

        public static bool IsCuttingElementInJoin(Document document, Element firstElement, Element secondElement)
            => Joined(document, firstElement, secondElement)[0] == firstElement.id;

        public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            document.EnsureModifiable();
            if (firstElement.id == secondElement.id || Find(document, firstElement, secondElement) != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are the same or already joined.");
            if (Solids(firstElement).Count == 0 || Solids(secondElement).Count == 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements cannot be joined: one has no solid geometry.");
            DesignOption first = firstElement.DesignOption, second = secondElement.DesignOption;
            if (!(first != null && second != null && first.id == second.id) && !((first == null || first.IsPrimary) && (second == null || second.IsPrimary)))
            {
                document.Post(new FailureMessage(BuiltInFailures.JoinElementsFailures.CannotJoinDesignOptions, FailureSeverity.Error,
                    "Elements in different design options cannot be joined.", new[] { firstElement.id, secondElement.id }));
                return;
            }
            document.joins.Add(new[] { firstElement.id, secondElement.id });
            if (!Intersect(firstElement, secondElement))
                document.Post(new FailureMessage(BuiltInFailures.JoinElementsFailures.JoiningDisjoint, FailureSeverity.Warning,
                    "Highlighted elements are joined but do not intersect.", new[] { firstElement.id, secondElement.id }));
        }

        public static void UnjoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            document.EnsureModifiable();
            document.joins.Remove(Joined(document, firstElement, secondElement));
        }

        public static void SwitchJoinOrder(Document document, Element firstElement, Element secondElement)
        {
            document.EnsureModifiable();
            long[] join = Joined(document, firstElement, secondElement);
            long cutting = join[0];
            join[0] = join[1];
            join[1] = cutting;
        }

        private static long[] Find(Document document, Element first, Element second)
            => document.joins.FirstOrDefault(j => (j[0] == first.id && j[1] == second.id) || (j[0] == second.id && j[1] == first.id));

        private static long[] Joined(Document document, Element first, Element second)
            => Find(document, first, second) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");

        /// <summary>The element's solids (its type's, placed, for a family instance).</summary>
        internal static List<Solid> Solids(Element element)
        {
            var solids = new List<Solid>();
            Collect(element.get_Geometry(new Options()), solids);
            return solids;
        }

        private static void Collect(GeometryElement geometry, List<Solid> solids)
        {
            if (geometry == null) return;
            foreach (GeometryObject g in geometry)
            {
                if (g is Solid s && s.faces.Count > 0) solids.Add(s);
                else if (g is GeometryInstance i) Collect(i.GetInstanceGeometry(), solids);
            }
        }

        /// <summary>Whether two elements' solids meet (their boxes overlap or touch).</summary>
        private static bool Intersect(Element first, Element second)
            => Solids(first).Any(a => Solids(second).Any(b => Solid.Overlap(a.Extent(), b.Extent(), out XYZ min, out XYZ max)));
    }

    public enum BooleanOperationsType { Union, Difference, Intersect }
}
