// Stand-in for Revit's crop region shapes: CurveLoop (built head to tail, its plane and turning) and ViewCropRegionShapeManager, read from the view's
// crop box, its crop shape and its split regions (see View).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class CurveLoop : IEnumerable<Curve>, IDisposable
    {
        private readonly List<Curve> curves;
        public CurveLoop() { curves = new List<Curve>(); }
        internal CurveLoop(IEnumerable<Curve> curves) { this.curves = curves.ToList(); }
        public void Dispose() { }
        /// <summary>Curves head to tail (each starting where the one before ends).</summary>
        public static CurveLoop Create(IList<Curve> curves)
        {
            CurveLoop loop = new CurveLoop();
            foreach (Curve c in curves) loop.Append(c);
            return loop;
        }
        public void Append(Curve curve)
        {
            if (curve == null || !curve.IsBound) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve must be bound.");
            if (curves.Count > 0 && !curves[curves.Count - 1].GetEndPoint(1).IsAlmostEqualTo(curve.GetEndPoint(0), 1e-6)) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve does not start where the loop ends.");
            curves.Add(curve);
        }
        public int NumberOfCurves() => curves.Count;
        /// <summary>The plane through the loop's points (Newell's normal); none when they lie on a line or off one plane.</summary>
        public bool HasPlane() => Newell() != null;
        public Plane GetPlane() => Plane.CreateByNormalAndOrigin(Newell() ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The loop has no plane."), curves[0].GetEndPoint(0));
        private XYZ Newell()
        {
            List<XYZ> p = curves.SelectMany(c => c.Tessellate()).ToList();
            XYZ n = XYZ.Zero;
            for (int i = 0; i < p.Count; i++) n += p[i].CrossProduct(p[(i + 1) % p.Count]);
            if (n.GetLength() < 1e-9) return null;
            n = n.Normalize();
            return p.All(q => Math.Abs((q - p[0]).DotProduct(n)) < 1e-6) ? n : null;
        }
        /// <summary>By the sign of the area the loop encloses seen from the normal's side (Green's theorem in plan for a vertical normal).</summary>
        public bool IsCounterclockwise(XYZ normal) => curves.Sum(PlanMath.Green) * normal.Z > 0;
        /// <summary>Lines from each corner to the next, closing on the first.</summary>
        internal static CurveLoop Through(IList<XYZ> corners) => new CurveLoop(corners.Select((p, i) => (Curve)Line.CreateBound(p, corners[(i + 1) % corners.Count])));
        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Stand-in only: a plan's crop boundary, an element of the plan that it shows while its crop box
    /// is visible; turning it turns the plan (its axes and crop) about the same axis.
    /// </summary>
    public class CropRegion : Element
    {
        private View View => document?.GetElement(new ElementId(ownerViewId)) as View;
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            View owner = View;
            if (owner?.cropBox == null) return null;
            Transform t = owner.ViewTransform;
            XYZ min = owner.cropBox.Min, max = owner.cropBox.Max;
            List<XYZ> corners = new[] { new XYZ(min.X, min.Y, 0), new XYZ(max.X, min.Y, 0), new XYZ(max.X, max.Y, 0), new XYZ(min.X, max.Y, 0) }.Select(t.OfPoint).ToList();
            return new BoundingBoxXYZ { Min = new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z)), Max = new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z)) };
        }
        internal override void TransformBy(Transform transform)
        {
            View owner = View;
            document.EnsureModifiable();
            owner.origin = transform.OfPoint(owner.origin); owner.rightDirection = transform.OfVector(owner.rightDirection); owner.upDirection = transform.OfVector(owner.upDirection);
            if (owner.viewDirection != null) owner.viewDirection = transform.OfVector(owner.viewDirection);
            if (owner.cropShape != null) owner.cropShape = owner.cropShape.Select(loop => loop.Select(transform.OfPoint).ToList()).ToList();
        }
    }

    public class ViewCropRegionShapeManager : IDisposable
    {
        private readonly View view;
        internal ViewCropRegionShapeManager(View view) { this.view = view; }

        public bool Split => view.splitOffsets != null && view.splitOffsets.Count > 0;
        public int NumberOfSplitRegions => Split ? view.splitOffsets.Count : 1;

        /// <summary>The crop shape's loops where they lie in the model; without a shape, the crop box's rectangle in the view plane.</summary>
        public IList<CurveLoop> GetCropShape()
        {
            if (view.cropShape != null) return view.cropShape.Select(CurveLoop.Through).ToList();
            if (view.cropBox == null) return new List<CurveLoop>();
            Transform t = view.ViewTransform;
            XYZ min = view.cropBox.Min, max = view.cropBox.Max;
            return new List<CurveLoop> { CurveLoop.Through(new[] { new XYZ(min.X, min.Y, 0), new XYZ(max.X, min.Y, 0), new XYZ(max.X, max.Y, 0), new XYZ(min.X, max.Y, 0) }.Select(t.OfPoint).ToList()) };
        }

        /// <summary>Plans, elevations and sections take a crop shape of their own.</summary>
        public bool CanHaveShape => view is ViewPlan || view is ViewSection;
        /// <summary>Sets the crop region to the loop's corners; the crop box becomes the loop's extent in the view's axes.</summary>
        public void SetCropShape(CurveLoop boundary)
        {
            if (!CanHaveShape) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view cannot have a crop shape.");
            view.Document.EnsureModifiable();
            List<XYZ> corners = boundary.Select(c => c.GetEndPoint(0)).ToList();
            if (corners.Count < 3) throw new Autodesk.Revit.Exceptions.ArgumentException("The boundary is not a closed loop.");
            view.cropShape = new List<List<XYZ>> { corners };
            Transform inverse = view.ViewTransform.Inverse;
            List<XYZ> local = corners.Select(inverse.OfPoint).ToList();
            double far = view.cropBox?.Min.Z ?? -10, near = view.cropBox?.Max.Z ?? 0;
            view.cropBox = new BoundingBoxXYZ { Min = new XYZ(local.Min(p => p.X), local.Min(p => p.Y), far), Max = new XYZ(local.Max(p => p.X), local.Max(p => p.Y), near) };
        }

        public XYZ GetSplitRegionOffset(int regionIndex)
        {
            if (!Split || regionIndex < 0 || regionIndex >= view.splitOffsets.Count) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("regionIndex");
            return view.splitOffsets[regionIndex];
        }

        public void Dispose() { }
    }
}
