// Stand-in for Revit's crop region shapes: CurveLoop (built head to tail, its plane and turning) and ViewCropRegionShapeManager, read from the view's
// crop box, its crop shape and its split regions (see View).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> curves;
        internal CurveLoop(IEnumerable<Curve> curves) { this.curves = curves.ToList(); }
        public CurveLoop() { curves = new List<Curve>(); }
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

        public XYZ GetSplitRegionOffset(int regionIndex)
        {
            if (!Split || regionIndex < 0 || regionIndex >= view.splitOffsets.Count) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("regionIndex");
            return view.splitOffsets[regionIndex];
        }

        public void Dispose() { }
    }
}
