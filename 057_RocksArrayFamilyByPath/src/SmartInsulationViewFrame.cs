/*
 * Converts between 3D model points and 2D coordinates in the plane spanned by a view's right and
 * up directions, anchored at the view origin or at a given point. ToPlane drops the component
 * along the view depth, and ToWorld puts a 2D point back on the plane through the origin, so a
 * round trip flattens depth. Sample turns a curve into a polyline in that plane: a line gives its
 * two endpoints, and any other curve is cut into four parameter quarters, each split recursively
 * until it is straight enough.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>Projects selected model points into the active view's sketch plane.</summary>
    internal sealed class SmartInsulationViewFrame
    {
        /// <summary>
        /// Revit's right and up directions are perpendicular, so dot products with the normalized
        /// axes give plane coordinates. Example: with origin (0,0,0), right (1,0,0) and up (0,0,1),
        /// the point (2,5,3) maps to (2,3), and ToWorld returns (2,0,3).
        /// </summary>
        private readonly XYZ _origin, _x, _y;

        public SmartInsulationViewFrame(View view, XYZ origin = null)
        {
            _origin = origin ?? view.Origin;
            _x = view.RightDirection.Normalize();
            _y = view.UpDirection.Normalize();
        }

        public InsulationPoint2 ToPlane(XYZ point)
        {
            XYZ offset = point - _origin;
            return new InsulationPoint2(offset.DotProduct(_x), offset.DotProduct(_y));
        }

        public XYZ ToWorld(InsulationPoint2 point)
        {
            return _origin + _x * point.X + _y * point.Y;
        }

        public IList<InsulationPoint2> Sample(
            Curve curve,
            double width,
            double repeatsPerFoot)
        {
            if (curve is Line)
                return new List<InsulationPoint2> { ToPlane(curve.GetEndPoint(0)), ToPlane(curve.GetEndPoint(1)) };

            const int quarterArcs = 4;
            // The tolerance is 0.5% of the width with a floor of 1e-7, so a width of 0.1 allows a
            // deviation of 0.0005.
            double error = Math.Max(1e-7, width * 0.005);
            var points = new List<InsulationPoint2>();
            for (int i = 0; i < quarterArcs; i++)
            {
                double from = i / (double)quarterArcs;
                double to = (i + 1) / (double)quarterArcs;
                InsulationPoint2 first = Evaluate(curve, from);
                InsulationPoint2 last = Evaluate(curve, to);
                // Only the very first point is added here; every accepted span then appends its
                // end point, so shared ends are not doubled.
                if (points.Count == 0)
                    points.Add(first);
                SampleSpan(curve, from, to, first, last, error, 0, points);
            }
            return points;
        }

        private InsulationPoint2 Evaluate(Curve curve, double t)
        {
            // A bound curve takes the normalized parameter as given, while an unbound one such as
            // a full circle scales it by the period.
            return ToPlane(curve.Evaluate(
                curve.IsBound ? t : t * curve.Period, curve.IsBound));
        }

        private void SampleSpan(
            Curve curve,
            double from,
            double to,
            InsulationPoint2 first,
            InsulationPoint2 last,
            double error,
            int depth,
            List<InsulationPoint2> points)
        {
            double mid = (from + to) / 2.0;
            InsulationPoint2 midPoint = Evaluate(curve, mid);
            InsulationPoint2 quarter1 = Evaluate(curve, (from + mid) / 2.0);
            InsulationPoint2 quarter3 = Evaluate(curve, (mid + to) / 2.0);
            // Deviation is the largest gap between the curve's quarter, middle and three-quarter
            // points and the matching points on the straight chord.
            double deviation = Math.Max((midPoint - ((first + last) * 0.5)).Length,
                Math.Max((quarter1 - ((first * 0.75) + (last * 0.25))).Length,
                         (quarter3 - ((first * 0.25) + (last * 0.75))).Length));
            InsulationPoint2 a = midPoint - first;
            InsulationPoint2 b = last - midPoint;
            InsulationPoint2 dirA = a.Normalized();
            InsulationPoint2 dirB = b.Normalized();
            double cornerCos = dirA.X * dirB.X + dirA.Y * dirB.Y;
            // cos(0.04) is about 0.9992, so a span is accepted only if its two halves also turn by
            // less than about 2.3 degrees.
            if (deviation <= error && cornerCos >= Math.Cos(0.04))
            {
                // Points closer than 1e-10 to the last kept point are skipped, to avoid
                // zero-length segments.
                if ((last - points[points.Count - 1]).Length > 1e-10)
                    points.Add(last);
                return;
            }
            // Either limit stops the recursion with an error: a depth of 20 halvings, or 10000
            // collected points.
            if (depth >= 20 || points.Count >= 10000)
                throw new InvalidOperationException(
                    "This curve is too complex to sample accurately. Split the " +
                    "path into shorter chains.");
            SampleSpan(curve, from, mid, first, midPoint, error, depth + 1, points);
            SampleSpan(curve, mid, to, midPoint, last, error, depth + 1, points);
        }
    }
}
