/*
 * Finds the two head positions of a level or grid in a view and lets the user click a point in
 * that view to choose one of them. HeadPoints returns the head positions ordered as End0 and End1.
 * PickSide gets the click, and ClosestEnd compares it with both heads in the view plane. PickSide
 * needs a work plane that faces the view, so it may set one for the duration of the pick.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Zalnetra.LevelBubbleControl
{
    internal static class DatumHeadPicking
    {
        internal static XYZ[] HeadPoints(DatumPlane datum, View view)
        {
            IList<Curve> curves = datum.GetCurvesInView(DatumExtentType.Model, view);
            // The reference direction comes from the grid curve, or else from the longest
            // model-extent curve. Both throw if the view returns no curves.
            Curve main = datum is Grid grid ? grid.Curve : curves.OrderByDescending(c => c.Length).First();
            XYZ direction = main.GetEndPoint(1).Subtract(main.GetEndPoint(0));
            XYZ[] heads = new XYZ[2];
            for (int endNumber = 0; endNumber < 2; endNumber++)
            {
                DatumEnds end = (DatumEnds)endNumber;
                // Each end may use model or view-specific extents, so the curves are read with the
                // extent type currently used at that end.
                IList<Curve> line = datum.GetCurvesInView(datum.GetDatumExtentTypeInView(end, view), view);
                Curve c = line.OrderByDescending(x => x.Length).First();
                // A curve running against the reference direction has its endpoints swapped, which
                // keeps heads[0] on the End0 side. For example, with the reference from (0,0) to
                // (10,0) and the view curve from (10,0) to (0,0), the dot product is negative, so
                // heads[0] takes endpoint 1, which is (0,0).
                bool reversed = c.GetEndPoint(1).Subtract(c.GetEndPoint(0)).DotProduct(direction) < 0;
                heads[endNumber] = c.GetEndPoint(reversed ? 1 - endNumber : endNumber);
                Leader leader = datum.GetLeader(end, view);
                // When that end has a leader, its Anchor replaces the curve endpoint.
                if (leader != null) heads[endNumber] = leader.Anchor;
            }
            return heads;
        }

        internal static DatumEnds ClosestEnd(XYZ[] ends, XYZ point, XYZ viewNormal)
        {
            // The normal component of each offset is removed, so only distance within the view
            // plane counts and depth is ignored. For example, with heads (0,0,0) and (10,0,0), a
            // click at (2,0,5) and normal Z, the distances are 2 and 8, which gives End0.
            XYZ normal = viewNormal.Normalize();
            XYZ zero = ends[0].Subtract(point), one = ends[1].Subtract(point);
            zero = zero.Subtract(normal.Multiply(zero.DotProduct(normal)));
            one = one.Subtract(normal.Multiply(one.DotProduct(normal)));
            if (System.Math.Abs(zero.GetLength() - one.GetLength()) < 0.000001)
                throw new System.InvalidOperationException("The click is midway between the two heads. Click closer to the required end.");
            return zero.GetLength() < one.GetLength() ? DatumEnds.End0 : DatumEnds.End1;
        }

        internal static XYZ PickSide(UIDocument ui, View view)
        {
            if (!ui.ActiveView.Id.Equals(view.Id)) throw new System.InvalidOperationException("The active view changed. Run the tool again.");
            SketchPlane old = view.SketchPlane;
            // An existing sketch plane is reused only if it is parallel to the view, within a
            // tolerance of 1e-8 on the dot product.
            if (old != null && System.Math.Abs(old.GetPlane().Normal.Normalize().DotProduct(view.ViewDirection.Normalize())) > 0.99999999)
                return ui.Selection.PickPoint(ObjectSnapTypes.None, "Click near the heads to change; Esc cancels without changing any heads");
            // The temporary plane is created and committed inside a group, so that PickPoint can
            // run against it.
            using (TransactionGroup group = new TransactionGroup(ui.Document, "Datum heads - temporary picking plane"))
            {
                group.Start();
                try
                {
                    using (Transaction transaction = new Transaction(ui.Document, "Set temporary picking plane"))
                    {
                        transaction.Start();
                        // This is inside the group, so a crash/Esc cannot permanently change the view.
                        view.SketchPlane = SketchPlane.Create(ui.Document, Plane.CreateByNormalAndOrigin(view.ViewDirection, view.Origin));
                        if (transaction.Commit() != TransactionStatus.Committed) throw new System.InvalidOperationException("Revit could not prepare point picking in this view.");
                    }
                    return ui.Selection.PickPoint(ObjectSnapTypes.None, "Click near the heads to change; Esc cancels without changing any heads");
                }
                finally
                {
                    // The group is rolled back whether PickPoint returns or throws, which undoes
                    // the temporary plane. The picked point is kept.
                    if (group.GetStatus() == TransactionStatus.Started && group.RollBack() != TransactionStatus.RolledBack)
                        throw new System.InvalidOperationException("Revit could not restore the original work plane. No heads were changed.");
                }
            }
        }
    }
}
