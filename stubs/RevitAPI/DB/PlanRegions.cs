// Stand-in for Revit's exact geometry of vertical prisms (extrusions of horizontal curve loops,
// floors): a prism keeps its plan curves oriented with the material on their left, from its base up
// its height. Its volume is the exact plan area (Green's theorem over the curves, Gauss-Legendre on
// the curved ones) times its height; Boolean operations split each side's curves where the other's
// cross or end on them and keep the pieces inside, outside or on the other's boundary as the
// operation asks; containment is by winding number. Curves are projected, intersected (transversal
// crossings and touching ends) and trimmed numerically, refined by Newton's method.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    internal sealed class PlanPrism
    {
        internal const double Tolerance = 1e-7;
        internal readonly List<Curve> curves;
        internal readonly double baseZ, height;
        internal PlanPrism(IEnumerable<Curve> curves, double baseZ, double height) { this.curves = curves.ToList(); this.baseZ = baseZ; this.height = height; }

        internal double Area => curves.Sum(PlanMath.Green) / 2;
        internal double Volume => Area * height;

        /// <summary>Inside the plan (its boundary counts as inside).</summary>
        internal bool Contains(XYZ p) => curves.Any(c => PlanMath.Project(c, p, true).Distance <= Tolerance) || PlanMath.Winding(curves, p) > 0.5;

        /// <summary>Loops turned so that the material lies on their left: a loop inside an even number of the others runs counter-clockwise.</summary>
        internal static PlanPrism Extrude(IList<CurveLoop> loops, double height)
        {
            List<List<Curve>> rings = loops.Select(l => l.ToList()).Where(l => l.Count > 0).ToList();
            foreach (List<Curve> ring in rings)
                if (!ring.Last().GetEndPoint(1).IsAlmostEqualTo(ring[0].GetEndPoint(0), 1e-6)) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile loops must be closed.");
            double z = rings.Count == 0 ? 0 : rings[0][0].GetEndPoint(0).Z;
            List<Curve> oriented = new List<Curve>();
            foreach (List<Curve> ring in rings)
            {
                XYZ probe = ring[0].Evaluate(0.5, true);
                int depth = rings.Count(other => other != ring && PlanMath.Winding(other, probe) is double w && Math.Abs(w) > 0.5);
                bool ccw = ring.Sum(PlanMath.Green) > 0;
                oriented.AddRange(ccw == (depth % 2 == 0) ? ring : PlanMath.Reversed(ring));
            }
            return new PlanPrism(oriented, z, height);
        }

        /// <summary>A solid of the prism: its bottom and top faces holding the loops the curves make.</summary>
        internal Solid ToSolid()
        {
            List<List<Curve>> loops = PlanMath.Chain(curves);
            Transform up = Transform.CreateTranslation(new XYZ(0, 0, height));
            return new Solid
            {
                plan = this,
                faces = new List<Face>
                {
                    new PlanarFace(XYZ.BasisZ.Negate(), new XYZ(0, 0, baseZ)) { loops = loops.Select(PlanMath.Reversed).ToList() },
                    new PlanarFace(XYZ.BasisZ, new XYZ(0, 0, baseZ + height)) { loops = loops.Select(l => l.Select(c => c.CreateTransformed(up)).ToList()).ToList() },
                },
            };
        }

        internal static PlanPrism Combine(PlanPrism a, PlanPrism b, BooleanOperationsType operation)
        {
            var ofA = Classified(a.curves, b.curves);
            var ofB = Classified(b.curves, a.curves);
            IEnumerable<Curve> Of(List<(Curve Piece, int Side)> pieces, int side) => pieces.Where(p => p.Side == side).Select(p => p.Piece);
            // Sides: 0 outside, 1 inside, 2 on the other's boundary running the same way, 3 the other way.
            IEnumerable<Curve> result = operation == BooleanOperationsType.Intersect ? Of(ofA, 1).Concat(Of(ofA, 2)).Concat(Of(ofB, 1))
                : operation == BooleanOperationsType.Union ? Of(ofA, 0).Concat(Of(ofA, 2)).Concat(Of(ofB, 0))
                : Of(ofA, 0).Concat(Of(ofA, 3)).Concat(Of(ofB, 1).Select(c => c.CreateReversed()));
            return new PlanPrism(result, a.baseZ, a.height);
        }

        private static List<(Curve, int)> Classified(List<Curve> own, List<Curve> other)
        {
            var result = new List<(Curve, int)>();
            foreach (Curve curve in own)
                foreach (Curve piece in PlanMath.Pieces(curve, other))
                {
                    XYZ middle = piece.Evaluate(0.5, true), along = piece.ComputeDerivatives(0.5, true).BasisX;
                    int side = -1;
                    foreach (Curve o in other)
                    {
                        IntersectionResult on = PlanMath.Project(o, middle, true);
                        if (on.Distance <= Tolerance) { side = o.DerivativeAt(on.Parameter, 1).DotProduct(along) > 0 ? 2 : 3; break; }
                    }
                    result.Add((piece, side >= 0 ? side : PlanMath.Winding(other, middle) > 0.5 ? 1 : 0));
                }
            return result;
        }
    }

    internal static class PlanMath
    {
        private static readonly double[] nodes = { -0.9061798459386640, -0.5384693101056831, 0, 0.5384693101056831, 0.9061798459386640 };
        private static readonly double[] weights = { 0.2369268850561891, 0.4786286704993665, 0.5688888888888889, 0.4786286704993665, 0.2369268850561891 };

        /// <summary>Twice the plan area the curve sweeps about the origin: the integral of x dy - y dx.</summary>
        internal static double Green(Curve c)
        {
            if (c is Line) { XYZ a = c.GetEndPoint(0), b = c.GetEndPoint(1); return a.X * b.Y - b.X * a.Y; }
            List<double> cuts = Breaks(c, c.GetEndParameter(0), c.GetEndParameter(1), Math.PI / 16);
            double sum = 0;
            for (int i = 0; i + 1 < cuts.Count; i++)
            {
                double m = (cuts[i] + cuts[i + 1]) / 2, r = (cuts[i + 1] - cuts[i]) / 2;
                for (int k = 0; k < nodes.Length; k++)
                {
                    double t = m + r * nodes[k];
                    XYZ p = c.PointAt(t), d = c.DerivativeAt(t, 1);
                    sum += weights[k] * r * (p.X * d.Y - p.Y * d.X);
                }
            }
            return sum;
        }

        /// <summary>Parameters from a to b: a spline's knots, else steps of at most the given angle (one step on a line).</summary>
        internal static List<double> Breaks(Curve c, double a, double b, double step)
        {
            List<double> cuts = new List<double> { a };
            if (c is NurbSpline spline)
                cuts.AddRange(spline.knots.Where(k => k > a + 1e-12 && k < b - 1e-12).Distinct());
            else if (!(c is Line))
            {
                int n = Math.Max(1, (int)Math.Ceiling((b - a) / step));
                for (int i = 1; i < n; i++) cuts.Add(a + (b - a) * i / n);
            }
            cuts.Add(b);
            return cuts;
        }

        /// <summary>Parameters sampling the curve finely enough for crossings and winding.</summary>
        internal static List<double> Samples(Curve c, double a, double b)
        {
            List<double> cuts = Breaks(c, a, b, Math.PI / 48);
            if (!(c is NurbSpline)) return cuts;
            List<double> fine = new List<double>();
            for (int i = 0; i + 1 < cuts.Count; i++) for (int k = 0; k < 16; k++) fine.Add(cuts[i] + (cuts[i + 1] - cuts[i]) * k / 16);
            fine.Add(b);
            return fine;
        }

        /// <summary>How often the curves wind round the point in plan.</summary>
        internal static double Winding(IEnumerable<Curve> curves, XYZ p)
        {
            double angle = 0;
            foreach (Curve c in curves)
            {
                List<XYZ> points = Samples(c, c.GetEndParameter(0), c.GetEndParameter(1)).Select(c.PointAt).ToList();
                for (int i = 0; i + 1 < points.Count; i++)
                {
                    double ax = points[i].X - p.X, ay = points[i].Y - p.Y, bx = points[i + 1].X - p.X, by = points[i + 1].Y - p.Y;
                    angle += Math.Atan2(ax * by - ay * bx, ax * bx + ay * by);
                }
            }
            return angle / (2 * Math.PI);
        }

        /// <summary>The curve's domain: its bounds, a period, or (an unbound line) the stretch facing the other curve.</summary>
        private static double[] Domain(Curve c, Curve other)
        {
            if (c.IsBound) return new[] { c.GetEndParameter(0), c.GetEndParameter(1) };
            if (c.IsCyclic) return new[] { 0, c.Period };
            List<double> along = other.IsBound ? Samples(other, other.GetEndParameter(0), other.GetEndParameter(1)).Select(t => c.ParameterOf(other.PointAt(t))).ToList() : new List<double> { -1e4, 1e4 };
            return new[] { along.Min() - 1, along.Max() + 1 };
        }

        /// <summary>The nearest point of the curve (within its bounds unless asked otherwise), refined by Newton's method.</summary>
        internal static IntersectionResult Project(Curve c, XYZ p, bool bounded)
        {
            double t;
            double[] domain = c.IsBound ? new[] { c.GetEndParameter(0), c.GetEndParameter(1) } : c.IsCyclic ? new[] { 0, c.Period } : null;
            if (c is Line || domain == null) t = c.ParameterOf(p);
            else
            {
                List<double> samples = Samples(c, domain[0], domain[1]);
                t = samples.OrderBy(s => c.PointAt(s).DistanceTo(p)).First();
                for (int i = 0; i < 50; i++)
                {
                    XYZ d1 = c.DerivativeAt(t, 1), d2 = c.DerivativeAt(t, 2), off = c.PointAt(t) - p;
                    double g = off.DotProduct(d1), dg = d1.DotProduct(d1) + off.DotProduct(d2);
                    if (Math.Abs(dg) < 1e-300) break;
                    double next = t - g / dg;
                    if (bounded && c.IsBound) next = Math.Max(domain[0], Math.Min(domain[1], next));
                    bool done = Math.Abs(next - t) < 1e-15 * Math.Max(1, Math.Abs(t));
                    t = next;
                    if (done) break;
                }
            }
            if (bounded && c.IsBound)
            {
                t = Math.Max(domain[0], Math.Min(domain[1], t));
                foreach (double end in domain) if (c.PointAt(end).DistanceTo(p) < c.PointAt(t).DistanceTo(p)) t = end;
            }
            XYZ at = c.PointAt(t);
            return new IntersectionResult(null, at, at.DistanceTo(p)) { Parameter = t };
        }

        /// <summary>Where the curves cross or touch in plan (parameters on the first, points).</summary>
        internal static List<IntersectionResult> Intersections(Curve a, Curve b)
        {
            List<IntersectionResult> found = new List<IntersectionResult>();
            void Add(double t)
            {
                XYZ p = a.PointAt(t);
                if (!found.Any(f => f.XYZPoint.DistanceTo(p) < 1e-9)) found.Add(new IntersectionResult(null, p, 0) { Parameter = t });
            }
            double[] da = Domain(a, b), db = Domain(b, a);
            List<double> ta = Samples(a, da[0], da[1]), tb = Samples(b, db[0], db[1]);
            List<XYZ> pa = ta.Select(a.PointAt).ToList(), pb = tb.Select(b.PointAt).ToList();
            for (int i = 0; i + 1 < pa.Count; i++)
                for (int j = 0; j + 1 < pb.Count; j++)
                {
                    XYZ r = pa[i + 1] - pa[i], s = pb[j + 1] - pb[j], q = pb[j] - pa[i];
                    double cross = r.X * s.Y - r.Y * s.X;
                    if (Math.Abs(cross) < 1e-14) continue;
                    double u = (q.X * s.Y - q.Y * s.X) / cross, v = (q.X * r.Y - q.Y * r.X) / cross;
                    if (u < -0.01 || u > 1.01 || v < -0.01 || v > 1.01) continue;
                    double t1 = ta[i] + u * (ta[i + 1] - ta[i]), t2 = tb[j] + v * (tb[j + 1] - tb[j]);
                    bool converged = false;
                    for (int k = 0; k < 40 && !converged; k++)
                    {
                        XYZ f = a.PointAt(t1) - b.PointAt(t2), d1 = a.DerivativeAt(t1, 1), d2 = b.DerivativeAt(t2, 1);
                        double det = -d1.X * d2.Y + d2.X * d1.Y;
                        if (Math.Abs(det) < 1e-9 * d1.GetLength() * d2.GetLength()) break;
                        t1 -= (-f.X * d2.Y + d2.X * f.Y) / det;
                        t2 -= (d1.X * f.Y - d1.Y * f.X) / det;
                        XYZ g = a.PointAt(t1) - b.PointAt(t2);
                        converged = Math.Sqrt(g.X * g.X + g.Y * g.Y) < 1e-11;
                    }
                    if (!converged || !Within(a, t1) || !Within(b, t2)) continue;
                    Add(t1);
                }
            // Ends touching the other curve (a vertex on an edge, or shared).
            foreach (Curve end in new[] { a, b }.Where(c => c.IsBound))
                foreach (XYZ p in new[] { end.GetEndPoint(0), end.GetEndPoint(1) })
                {
                    IntersectionResult onA = Project(a, p, true), onB = Project(b, p, true);
                    if (onA.Distance <= 1e-9 && onB.Distance <= 1e-9) Add(onA.Parameter);
                }
            return found;
        }

        private static bool Within(Curve c, double t) => !c.IsBound || (t >= c.GetEndParameter(0) - 1e-9 && t <= c.GetEndParameter(1) + 1e-9);

        /// <summary>The curve cut where the other curves cross it or end on it.</summary>
        internal static List<Curve> Pieces(Curve c, IEnumerable<Curve> others)
        {
            double start = c.GetEndParameter(0), end = c.GetEndParameter(1);
            List<double> cuts = new List<double>();
            foreach (Curve o in others)
            {
                cuts.AddRange(Intersections(c, o).Select(r => r.Parameter));
                foreach (XYZ p in new[] { o.GetEndPoint(0), o.GetEndPoint(1) })
                {
                    IntersectionResult on = Project(c, p, true);
                    if (on.Distance <= PlanPrism.Tolerance) cuts.Add(on.Parameter);
                }
            }
            List<double> sorted = new List<double> { start };
            foreach (double t in cuts.Where(t => t > start + 1e-9 && t < end - 1e-9).OrderBy(t => t))
                if (t - sorted[sorted.Count - 1] > 1e-9) sorted.Add(t);
            if (end - sorted[sorted.Count - 1] <= 1e-9) sorted.RemoveAt(sorted.Count - 1);
            sorted.Add(end);
            List<Curve> pieces = new List<Curve>();
            for (int i = 0; i + 1 < sorted.Count; i++)
            {
                Curve piece = c.Clone();
                piece.MakeBound(sorted[i], sorted[i + 1]);
                pieces.Add(piece);
            }
            return pieces;
        }

        internal static List<Curve> Reversed(List<Curve> loop) => loop.AsEnumerable().Reverse().Select(c => c.CreateReversed()).ToList();

        /// <summary>The curves joined head to tail into closed loops (curves that close no loop are left out).</summary>
        internal static List<List<Curve>> Chain(IEnumerable<Curve> curves)
        {
            List<Curve> left = curves.ToList();
            List<List<Curve>> loops = new List<List<Curve>>();
            while (left.Count > 0)
            {
                List<Curve> loop = new List<Curve> { left[0] };
                left.RemoveAt(0);
                while (!loop[loop.Count - 1].GetEndPoint(1).IsAlmostEqualTo(loop[0].GetEndPoint(0), 1e-6))
                {
                    int next = left.FindIndex(c => c.GetEndPoint(0).IsAlmostEqualTo(loop[loop.Count - 1].GetEndPoint(1), 1e-6));
                    if (next < 0) break;
                    loop.Add(left[next]);
                    left.RemoveAt(next);
                }
                if (loop[loop.Count - 1].GetEndPoint(1).IsAlmostEqualTo(loop[0].GetEndPoint(0), 1e-6)) loops.Add(loop);
            }
            return loops;
        }
    }

    public static class GeometryCreationUtilities
    {
        /// <summary>A prism of the closed horizontal loops, straight up (the stand-in extrudes along Z only).</summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            if (profileLoops == null || extrusionDir == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("An argument is null.");
            if (extrusionDist <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The extrusion distance must be positive.");
            if (!extrusionDir.Normalize().IsAlmostEqualTo(XYZ.BasisZ, 1e-9)) throw new Autodesk.Revit.Exceptions.ArgumentException("The stand-in extrudes horizontal loops straight up only.");
            return PlanPrism.Extrude(profileLoops, extrusionDist).ToSolid();
        }
    }
}
