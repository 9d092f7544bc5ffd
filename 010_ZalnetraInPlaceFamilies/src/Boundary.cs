/*
 * Decides whether two sets of boundary faces (planes and cylinders, each bounded by loops of lines
 * and arcs) describe the same geometry within fixed tolerances. Same validates both inputs, fills
 * a face-by-face match matrix from SameFace and passes it to MatchPolicy.OneToOne. SameFace
 * compares kind, normal, area and position, then matches loops the same way through SameLoop.
 * SameLoop tries every rotation and both directions of curve order, and SameCurve compares single
 * curves, accepting swapped endpoints. No state is shared beyond the constants.
 */
using System;
using System.Collections.Generic;

namespace Zalnetra.InPlaceFamilies
{
    public struct Point3
    {
        public double X, Y, Z;
        public Point3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
        public static Point3 operator -(Point3 a, Point3 b)
        {
            return new Point3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }
        public double Dot(Point3 b)
        {
            return X * b.X + Y * b.Y + Z * b.Z;
        }
        public double Length => Math.Sqrt(Dot(this));
        /// <summary>
        /// Each coordinate is passed with itself to MatchPolicy.Near with zero absolute and
        /// relative tolerance; Valid and ValidCurve use this property to reject points.
        /// </summary>
        public bool Finite =>
            MatchPolicy.Near(X, X, 0, 0) &&
            MatchPolicy.Near(Y, Y, 0, 0) &&
            MatchPolicy.Near(Z, Z, 0, 0);
    }
    /// <summary>
    /// A "line" uses only Start and End; an "arc" also uses Center, Normal and Radius, plus Mid
    /// unless FullCircle is set.
    /// </summary>
    public sealed class BoundaryCurve
    {
        public string Kind;
        public Point3 Start, End, Mid, Center, Normal;
        public double Radius;
        public bool FullCircle;
    }
    public sealed class BoundaryFace
    {
        public string Kind;
        public Point3 Origin, Normal;
        public double Radius, Area;
        public readonly List<List<BoundaryCurve>> Loops = new List<List<BoundaryCurve>>();
    }
    public static class AnalyticBoundary
    {
        const double Tolerance = 3.2808398950131235e-06;
        const double RelativeTolerance = 1e-9;

        /// <summary>
        /// Returns false if either list fails Valid or the counts differ, so the matrix is always
        /// square; it holds up to 256 by 256 SameFace results.
        /// </summary>
        public static bool Same(IList<BoundaryFace> a, IList<BoundaryFace> b)
        {
            if (!Valid(a) || !Valid(b) || a.Count != b.Count) return false;
            var m = new bool[a.Count, b.Count];
            for (int i = 0; i < a.Count; i++)
                for (int j = 0; j < b.Count; j++)
                    m[i, j] = SameFace(a[i], b[j]);
            return MatchPolicy.OneToOne(m);
        }

        static bool Valid(IList<BoundaryFace> faces)
        {
            // The caps of 256 faces, 64 loops and 512 curves bound the quadratic matching work.
            if (faces == null || faces.Count == 0 || faces.Count > 256)
                return false;
            foreach (var f in faces)
            {
                if (f == null || (f.Kind != "plane" && f.Kind != "cylinder") ||
                    !f.Origin.Finite || !Unit(f.Normal) || !Positive(f.Area) ||
                    f.Kind == "cylinder" && !Positive(f.Radius) ||
                    f.Loops.Count == 0 || f.Loops.Count > 64)
                    return false;
                foreach (var l in f.Loops)
                {
                    if (l == null || l.Count == 0 || l.Count > 512)
                        return false;
                    for (int i = 0; i < l.Count; i++)
                    {
                        var c = l[i];
                        if (!ValidCurve(c))
                            return false;
                        // A full circle must be the only curve in its loop. Otherwise each End
                        // must meet the next Start, wrapping around: in a three-curve loop, i = 2
                        // checks l[0].Start.
                        if (c.FullCircle)
                        {
                            if (l.Count != 1) return false;
                        }
                        else if (l[(i + 1) % l.Count] == null ||
                                 !Close(c.End, l[(i + 1) % l.Count].Start))
                            return false;
                    }
                }
            }
            return true;
        }

        static bool ValidCurve(BoundaryCurve c)
        {
            if (c == null) return false;
            if (c.Kind == "line")
                return !c.FullCircle && c.Start.Finite && c.End.Finite &&
                       (c.End - c.Start).Length > Tolerance;
            if (c.Kind != "arc" || !c.Center.Finite || !Unit(c.Normal) || !Positive(c.Radius))
                return false;
            // Full circles skip the Start, End and Mid checks.
            if (c.FullCircle) return true;
            // Each point must lie at Radius from Center and in the plane through Center
            // perpendicular to Normal, both within tolerance.
            foreach (var p in new[] { c.Start, c.End, c.Mid })
                if (!p.Finite || !MatchPolicy.Near((p - c.Center).Length, c.Radius,
                        Tolerance, RelativeTolerance) ||
                    Math.Abs((p - c.Center).Dot(c.Normal)) > Tolerance)
                    return false;
            // An arc whose ends coincide is rejected, so closed circles must set FullCircle.
            return !Close(c.Start, c.End);
        }

        static bool SameFace(BoundaryFace a, BoundaryFace b)
        {
            // The absolute area tolerance is Tolerance squared because area has squared units.
            // Parallel also accepts opposite normals.
            if (a.Kind != b.Kind || a.Loops.Count != b.Loops.Count ||
                !Parallel(a.Normal, b.Normal) ||
                !MatchPolicy.Near(a.Area, b.Area, Math.Pow(Tolerance, 2), 1e-8))
                return false;
            var d = b.Origin - a.Origin;
            // For planes, b.Origin must lie on a's plane: its offset along the normal must not
            // exceed Tolerance.
            if (a.Kind == "plane" && Math.Abs(d.Dot(a.Normal)) > Tolerance)
                return false;
            if (a.Kind == "cylinder")
            {
                if (!MatchPolicy.Near(a.Radius, b.Radius, Tolerance,
                        RelativeTolerance))
                    return false;
                // Removing the axial part of d leaves the gap between the two axes. With normal
                // (0,0,1), d = (0,0,5) gives r = 0 and passes, while d = (1,0,5) gives length 1
                // and fails.
                double t = d.Dot(a.Normal);
                var r = new Point3(d.X - t * a.Normal.X, d.Y - t * a.Normal.Y,
                    d.Z - t * a.Normal.Z);
                if (r.Length > Tolerance) return false;
            }
            var m = new bool[a.Loops.Count, b.Loops.Count];
            for (int i = 0; i < a.Loops.Count; i++)
                for (int j = 0; j < b.Loops.Count; j++)
                    m[i, j] = SameLoop(a.Loops[i], b.Loops[j]);
            return MatchPolicy.OneToOne(m);
        }

        static bool SameLoop(IList<BoundaryCurve> a, IList<BoundaryCurve> b)
        {
            if (a.Count != b.Count) return false;
            // Adding b.Count keeps the index non-negative. With three curves, start 1 and dir -1
            // visit j = 1, 0, 2.
            for (int start = 0; start < b.Count; start++)
                foreach (int dir in new[] { 1, -1 })
                {
                    bool ok = true;
                    for (int i = 0; i < a.Count; i++)
                    {
                        int j = (start + dir * i + b.Count) % b.Count;
                        if (!SameCurve(a[i], b[j])) { ok = false; break; }
                    }
                    if (ok) return true;
                }
            return false;
        }

        /// <summary>
        /// Public, so it validates both curves itself rather than relying on Valid.
        /// </summary>
        public static bool SameCurve(BoundaryCurve a, BoundaryCurve b)
        {
            if (!ValidCurve(a) || !ValidCurve(b) || a.Kind != b.Kind ||
                a.FullCircle != b.FullCircle)
                return false;
            if (a.Kind == "arc" &&
                (!Close(a.Center, b.Center) || !Parallel(a.Normal, b.Normal) ||
                    !MatchPolicy.Near(a.Radius, b.Radius, Tolerance,
                    RelativeTolerance)))
                return false;
            if (a.FullCircle) return true;
            // Endpoints may match in the same or swapped order, so a reversed curve compares
            // equal.
            if (!Close(a.Start, b.Start) || !Close(a.End, b.End))
                if (!Close(a.Start, b.End) || !Close(a.End, b.Start))
                    return false;
            // For arcs, Mid tells apart the two arcs that share endpoints on one circle.
            return a.Kind == "line" || Close(a.Mid, b.Mid);
        }

        static bool Positive(double x) => x > 0 && MatchPolicy.Near(x, x, 0, 0);
        static bool Unit(Point3 p) => p.Finite && MatchPolicy.Near(p.Length, 1, 1e-10, 0);
        /// <summary>
        /// The dot-product bound is much tighter than the 1e-10 length tolerance used by Unit.
        /// </summary>
        static bool Parallel(Point3 a, Point3 b) =>
            Unit(a) && Unit(b) && Math.Abs(Math.Abs(a.Dot(b)) - 1) < 1e-12;
        /// <summary>
        /// The distance test is inclusive of Tolerance.
        /// </summary>
        static bool Close(Point3 a, Point3 b) =>
            a.Finite && b.Finite && (a - b).Length <= Tolerance;
    }
}
