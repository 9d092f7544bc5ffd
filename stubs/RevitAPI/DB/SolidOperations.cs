// Stand-in for Revit's solid operations on the stand-in's solids (convex, of planar faces): curve
// intersection results, the intersection of two solids' boxes and a cut by a half-space; prisms of
// the same height: every operation, exactly (PlanRegions.cs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum SolidCurveIntersectionMode { CurveSegmentsInside, CurveSegmentsOutside }

    public class SolidCurveIntersectionOptions : IDisposable
    {
        public SolidCurveIntersectionMode ResultType { get; set; }
        public void Dispose() { }
    }

    public class SolidCurveIntersection : IDisposable
    {
        private readonly List<Curve> segments;
        internal SolidCurveIntersection(List<Curve> segments) { this.segments = segments; }
        public int SegmentCount => segments.Count;
        public Curve GetCurveSegment(int index) => segments[index];
        public void Dispose() { }
    }

    public static class BooleanOperationsUtils
    {
        /// <summary>An intersection of the solids' boxes; other operations are not computed, and fail as in Revit.</summary>
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
            => solid0.plan != null && solid1.plan != null && Math.Abs(solid0.plan.baseZ - solid1.plan.baseZ) < 1e-9 && Math.Abs(solid0.plan.height - solid1.plan.height) < 1e-9
            ? PlanPrism.Combine(solid0.plan, solid1.plan, booleanType).ToSolid()
            : booleanType != BooleanOperationsType.Intersect ? throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failed to perform the Boolean operation for the two solids (the stand-in computes none).")
            : Solid.Overlap(solid0.Extent(), solid1.Extent(), out XYZ min, out XYZ max) ? Solid.CreateBox(min, max) : new Solid();

        /// <summary>The part of the solid on the plane's positive side: each face clipped, the cut closed by a cap; null when nothing is left.</summary>
        public static Solid CutWithHalfSpace(Solid solid, Plane plane)
        {
            double Side(XYZ p) => (p - plane.Origin).DotProduct(plane.Normal);
            List<Face> faces = new List<Face>();
            List<XYZ> cut = new List<XYZ>();
            foreach (PlanarFace face in solid.faces.OfType<PlanarFace>())
            {
                List<List<Curve>> loops = new List<List<Curve>>();
                foreach (List<Curve> loop in face.loops)
                {
                    List<XYZ> ring = loop.Select(c => c.GetEndPoint(0)).ToList(), kept = new List<XYZ>();
                    for (int i = 0; i < ring.Count; i++)
                    {
                        XYZ a = ring[i], b = ring[(i + 1) % ring.Count];
                        double sa = Side(a), sb = Side(b);
                        if (sa >= 0) kept.Add(a);
                        if ((sa < 0) != (sb < 0)) { XYZ x = a + (b - a) * (sa / (sa - sb)); kept.Add(x); cut.Add(x); }
                    }
                    if (kept.Count >= 3) loops.Add(CurveLoop.Through(kept).ToList());
                }
                if (loops.Count > 0) faces.Add(new PlanarFace(face.FaceNormal, face.Origin) { loops = loops });
            }
            if (faces.Count == 0) return null;
            List<XYZ> cap = new List<XYZ>();
            foreach (XYZ p in cut) if (!cap.Any(q => q.IsAlmostEqualTo(p))) cap.Add(p);
            if (cap.Count >= 3)
            {
                XYZ centre = cap.Aggregate(XYZ.Zero, (s, p) => s + p) / cap.Count, u = (cap[0] - centre).Normalize(), v = plane.Normal.CrossProduct(u);
                cap = cap.OrderBy(p => -Math.Atan2((p - centre).DotProduct(v), (p - centre).DotProduct(u))).ToList();
                faces.Add(new PlanarFace(plane.Normal.Negate(), centre) { loops = new List<List<Curve>> { CurveLoop.Through(cap).ToList() } });
            }
            return new Solid { faces = faces };
        }
    }
}
