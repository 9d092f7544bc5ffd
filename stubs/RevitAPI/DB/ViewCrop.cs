// Stand-in for Revit's crop region shapes: CurveLoop and ViewCropRegionShapeManager, read from the view's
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
        /// <summary>Adds a curve that starts where the last one ends.</summary>
        public void Append(Curve curve)
        {
            if (curves.Count > 0 && !curves[curves.Count - 1].GetEndPoint(1).IsAlmostEqualTo(curve.GetEndPoint(0))) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve does not continue the loop.");
            curves.Add(curve);
        }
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
