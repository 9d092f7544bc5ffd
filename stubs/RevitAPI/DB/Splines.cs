// Stand-in for Revit's splines: a Hermite spline through its control points, kept as plainly as its
// callers allow: straight spans between the points (the raw parameter is the length along them).
// NurbSpline.CreateCurve gives the same curve.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public class HermiteSpline : Curve
    {
        [JsonProperty("ControlPoints")] internal List<XYZ> points = new List<XYZ>();

        public IList<XYZ> ControlPoints => points.ToList();
        public static HermiteSpline Create(IList<XYZ> controlPoints, bool periodic)
        {
            if (controlPoints == null || controlPoints.Count < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("A spline needs two control points.");
            if (periodic) throw new Autodesk.Revit.Exceptions.ArgumentException("Periodic splines are not drawn by this stand-in.");
            for (int i = 1; i < controlPoints.Count; i++)
                if (controlPoints[i].IsAlmostEqualTo(controlPoints[i - 1])) throw new Autodesk.Revit.Exceptions.ArgumentException("Adjacent control points coincide.");
            return new HermiteSpline { points = controlPoints.ToList() };
        }

        public override bool IsBound => true;
        public override XYZ GetEndPoint(int index) => index == 0 ? points[0] : index == 1 ? points[points.Count - 1] : throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index");
        public override double Length => Enumerable.Range(1, points.Count - 1).Sum(i => points[i].DistanceTo(points[i - 1]));
        public override Curve CreateTransformed(Transform transform) => new HermiteSpline { points = points.Select(transform.OfPoint).ToList() };
        /// <summary>
        /// Only the control points come back, whereas Revit's tessellation of a spline adds points
        /// along its curved spans between them.
        /// </summary>
        public override IList<XYZ> Tessellate() => points.ToList();
        public override Curve CreateReversed() => new HermiteSpline { points = Enumerable.Reverse(points).ToList() };
        public override void MakeBound(double startParameter, double endParameter) => throw new Autodesk.Revit.Exceptions.InvalidOperationException("The stand-in's splines keep their ends.");

        internal override double StartParameter => 0;
        internal override double EndParameter => Length;
        /// <summary>The span holding a length along the points, and how far into it.</summary>
        private int Span(double parameter, out double into)
        {
            into = Math.Max(0, parameter);
            for (int i = 1; i < points.Count; i++)
            {
                double span = points[i].DistanceTo(points[i - 1]);
                if (into <= span || i == points.Count - 1) return i;
                into -= span;
            }
            return 1;
        }
        internal override XYZ PointAt(double parameter) { int i = Span(parameter, out double into); return points[i - 1] + (points[i] - points[i - 1]).Normalize() * into; }
        internal override XYZ DerivativeAt(double parameter, int order) => order == 1 ? (points[Span(parameter, out _)] - points[Span(parameter, out _) - 1]).Normalize() : XYZ.Zero;
        internal override double ParameterOf(XYZ point)
        {
            double best = double.MaxValue, at = 0, along = 0;
            for (int i = 1; i < points.Count; i++)
            {
                XYZ d = (points[i] - points[i - 1]).Normalize();
                double span = points[i].DistanceTo(points[i - 1]), t = Math.Max(0, Math.Min(span, (point - points[i - 1]).DotProduct(d)));
                double distance = (points[i - 1] + d * t).DistanceTo(point);
                if (distance < best) { best = distance; at = along + t; }
                along += span;
            }
            return at;
        }
        internal override XYZ SideAt(double parameter, XYZ viewDirection) => viewDirection.CrossProduct(DerivativeAt(parameter, 1)).Normalize();
    }
}
