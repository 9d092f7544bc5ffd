// Stand-in for Revit's SolidUtils and FreeFormElement: solids copied and moved by rigid transforms
// (faces and their loops with them), box solids (rooms), and a family document's free-form element
// holding one solid. Boolean operations other than a box intersection are not computed
// (SolidOperations.cs): the stand-in keeps solids as planar faces only, and says so as Revit does.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static class SolidUtils
    {
        /// <summary>A prism's separate pieces (each outer loop with the holes it holds nearest); another solid is one piece.</summary>
        public static IList<Solid> SplitVolumes(Solid solid)
        {
            if (solid.plan == null) return new List<Solid> { solid };
            List<List<Curve>> loops = PlanMath.Chain(solid.plan.curves);
            List<List<Curve>> outer = loops.Where(l => l.Sum(PlanMath.Green) > 0).OrderBy(l => l.Sum(PlanMath.Green)).ToList();
            List<List<Curve>>[] parts = outer.Select(o => new List<List<Curve>> { o }).ToArray();
            foreach (List<Curve> hole in loops.Where(l => l.Sum(PlanMath.Green) <= 0))
            {
                int host = outer.FindIndex(o => System.Math.Abs(PlanMath.Winding(o, hole[0].Evaluate(0.5, true))) > 0.5);
                if (host >= 0) parts[host].Add(hole);
            }
            return parts.Select(p => new PlanPrism(p.SelectMany(l => l), solid.plan.baseZ, solid.plan.height).ToSolid()).ToList();
        }
        public static Solid Clone(Solid solid) => CreateTransformed(solid, Transform.Identity);
        public static Solid CreateTransformed(Solid solid, Transform transform)
        {
            if (solid == null || transform == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("An argument is null.");
            return new Solid { faces = solid.faces.Select(f => f.Transformed(transform)).ToList() };
        }

        /// <summary>An axis-aligned box, its faces' normals outward.</summary>
        internal static Solid Box(XYZ min, XYZ max)
        {
            XYZ P(int x, int y, int z) => new XYZ(x == 0 ? min.X : max.X, y == 0 ? min.Y : max.Y, z == 0 ? min.Z : max.Z);
            Face F(XYZ normal, params XYZ[] corners) => new PlanarFace(normal, corners[0]) { loops = new List<List<Curve>> { CurveLoop.Through(corners).ToList() } };
            return new Solid { faces = new List<Face> {
                F(XYZ.BasisZ.Negate(), P(0,0,0), P(0,1,0), P(1,1,0), P(1,0,0)), F(XYZ.BasisZ, P(0,0,1), P(1,0,1), P(1,1,1), P(0,1,1)),
                F(XYZ.BasisY.Negate(), P(0,0,0), P(1,0,0), P(1,0,1), P(0,0,1)), F(XYZ.BasisY, P(0,1,0), P(0,1,1), P(1,1,1), P(1,1,0)),
                F(XYZ.BasisX.Negate(), P(0,0,0), P(0,0,1), P(0,1,1), P(0,1,0)), F(XYZ.BasisX, P(1,0,0), P(1,1,0), P(1,1,1), P(1,0,1)) } };
        }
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
