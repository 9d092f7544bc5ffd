// Stand-in for Revit's curves: Line (bound or unbound), Arc, Ellipse and NurbSpline, with real vector
// maths. A line's raw parameter is its length from the origin, an arc's the angle from its X direction.
// Arcs and ellipses are periodic; only a line can be made unbound. Projection and intersection are
// computed numerically (PlanRegions.cs), intersections in plan. A
// curve also measures points for the dimensions drawn along it (see Dimension).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public abstract class Curve : GeometryObject, IDisposable
    {
        public abstract bool IsBound { get; }
        public abstract XYZ GetEndPoint(int index);
        public abstract double Length { get; }
        public abstract Curve CreateTransformed(Transform transform);
        /// <summary>Points along the curve from its start to its end.</summary>
        public abstract IList<XYZ> Tessellate();

        /// <summary>Set when the curve is read from an element's geometry with references computed.</summary>
        internal Element owner;
        internal int index;
        public Reference GetEndPointReference(int end)
        {
            if (end != 0 && end != 1) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("end");
            return owner == null || !IsBound ? null : new Reference(owner.Id, index * 2 + end, "END");
        }

        public double GetEndParameter(int index)
        {
            if (!IsBound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is unbound.");
            if (index != 0 && index != 1) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index");
            return index == 0 ? StartParameter : EndParameter;
        }
        /// <summary>On an unbound curve a normalized parameter is the raw one.</summary>
        public double ComputeRawParameter(double normalizedParameter) => !IsBound ? normalizedParameter : GetEndParameter(0) + normalizedParameter * (GetEndParameter(1) - GetEndParameter(0));
        /// <summary>The curve element this curve is the geometry of (CurveElement.GeometryCurve), else null.</summary>
        internal Reference reference;
        public Reference Reference => reference;
        public XYZ Evaluate(double parameter, bool normalized) => PointAt(normalized ? ComputeRawParameter(parameter) : parameter);
        /// <summary>The point (Origin) and the first and second derivatives (BasisX, BasisY) at a parameter.</summary>
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double raw = normalized ? ComputeRawParameter(parameter) : parameter;
            double scale = normalized ? GetEndParameter(1) - GetEndParameter(0) : 1;
            Transform t = Transform.Identity;
            t.Origin = PointAt(raw);
            t.BasisX = DerivativeAt(raw, 1) * scale;
            t.BasisY = DerivativeAt(raw, 2) * (scale * scale);
            t.BasisZ = XYZ.Zero;
            return t;
        }
        public abstract Curve CreateReversed();
        public Curve Clone() => (Curve)MemberwiseClone();
        public abstract void MakeBound(double startParameter, double endParameter);
        public void Dispose() { }
        public virtual bool IsCyclic => false;
        public virtual double Period => throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is not periodic.");
        public virtual void MakeUnbound() => throw new Autodesk.Revit.Exceptions.InvalidOperationException("This curve cannot be made unbound.");
        /// <summary>The nearest point of the curve (of its bound part), with its raw parameter.</summary>
        public IntersectionResult Project(XYZ point) => PlanMath.Project(this, point, true);
        /// <summary>The points where the curves cross or touch in plan; none: Disjoint and a null array.</summary>
        public SetComparisonResult Intersect(Curve curve, out IntersectionResultArray resultArray)
        {
            // Only Disjoint or Overlap come back here, even for curves that share a stretch, where
            // Revit can also report Subset, Superset or Equal.
            List<IntersectionResult> found = PlanMath.Intersections(this, curve);
            resultArray = found.Count == 0 ? null : new IntersectionResultArray(found);
            return found.Count == 0 ? SetComparisonResult.Disjoint : SetComparisonResult.Overlap;
        }

        internal abstract double StartParameter { get; }
        internal abstract double EndParameter { get; }
        /// <summary>The first or second derivative of the point by the raw parameter.</summary>
        internal abstract XYZ DerivativeAt(double parameter, int order);
        internal static void CheckBounds(double startParameter, double endParameter)
        {
            if (endParameter <= startParameter) throw new Autodesk.Revit.Exceptions.ArgumentException("The end parameter must follow the start parameter.");
        }

        /// <summary>Where a point falls along the curve: a length on a line, an angle on an arc.</summary>
        internal abstract double ParameterOf(XYZ point);
        internal abstract XYZ PointAt(double parameter);
        /// <summary>The in-view side on which dimension text sits at a parameter.</summary>
        internal abstract XYZ SideAt(double parameter, XYZ viewDirection);
    }

    public class Line : Curve
    {
        [JsonProperty("Origin")] internal XYZ origin = XYZ.Zero;
        [JsonProperty("Direction")] internal XYZ direction = XYZ.BasisX;
        [JsonProperty("Length")] internal double? length;

        public XYZ Origin => origin;
        public XYZ Direction => direction.Normalize();
        public override bool IsBound => length.HasValue;
        public override double Length => length ?? double.PositiveInfinity;
        /// <summary>
        /// The length is copied unchanged and the direction is normalized, so a transform that
        /// scales moves the origin but leaves the line as long as before, whereas Revit scales the
        /// whole line.
        /// </summary>
        public override Curve CreateTransformed(Transform transform) => new Line { origin = transform.OfPoint(origin), direction = transform.OfVector(Direction).Normalize(), length = length };
        public override IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
        /// <summary>Stand-in only: a model file may give a bound line by its two end points.</summary>
        [JsonProperty("Points")] private XYZ[] Points { get => null; set { Line l = CreateBound(value[0], value[1]); origin = l.origin; direction = l.direction; length = l.length; } }

        public override XYZ GetEndPoint(int index)
        {
            if (!IsBound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The line is unbound.");
            if (index != 0 && index != 1) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index");
            return index == 0 ? origin : origin + Direction * length.Value;
        }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            double distance = endpoint1.DistanceTo(endpoint2);
            // Revit's short curve tolerance (about 0.8 mm).
            if (distance < 0.00256) throw new Autodesk.Revit.Exceptions.ArgumentException("Curve length is too small for Revit's tolerance.");
            return new Line { origin = endpoint1, direction = (endpoint2 - endpoint1).Normalize(), length = distance };
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction)
        {
            if (direction.IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentException("The direction is zero.");
            return new Line { origin = origin, direction = direction.Normalize() };
        }

        internal override double ParameterOf(XYZ point) => (point - origin).DotProduct(Direction);
        internal override XYZ PointAt(double parameter) => origin + Direction * parameter;
        internal override XYZ SideAt(double parameter, XYZ viewDirection) => viewDirection.CrossProduct(Direction).Normalize();

        internal override double StartParameter => 0;
        internal override double EndParameter => length ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The line is unbound.");
        internal override XYZ DerivativeAt(double parameter, int order) => order == 1 ? Direction : XYZ.Zero;
        public override Curve CreateReversed() => CreateBound(GetEndPoint(1), GetEndPoint(0));
        public override void MakeBound(double startParameter, double endParameter)
        {
            CheckBounds(startParameter, endParameter);
            origin = PointAt(startParameter);
            length = endParameter - startParameter;
        }
        public override void MakeUnbound() => length = null;
    }

    public class Arc : Curve
    {
        [JsonProperty("Center")] internal XYZ center = XYZ.Zero;
        [JsonProperty("Radius")] internal double radius = 1;
        [JsonProperty("XDirection")] internal XYZ xDirection = XYZ.BasisX;
        [JsonProperty("YDirection")] internal XYZ yDirection = XYZ.BasisY;
        /// <summary>A bound arc runs from its start angle to its end angle (radians from XDirection towards YDirection); without them it is the whole circle.</summary>
        [JsonProperty("StartAngle")] internal double? startAngle;
        [JsonProperty("EndAngle")] internal double? endAngle;

        public XYZ Center => center;
        public XYZ XDirection => xDirection;
        public XYZ YDirection => yDirection;
        public double Radius => radius;
        public override bool IsCyclic => true;
        public override double Period => 2 * Math.PI;
        /// <summary>The arc from one end to the other through a point on it (turning about the side it turns round).</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ a = end1 - end0, b = pointOnArc - end0, normal = b.CrossProduct(a);
            if (normal.GetLength() < 1e-9 * Math.Max(1, a.GetLength() * b.GetLength())) throw new Autodesk.Revit.Exceptions.ArgumentException("The three points lie on a line.");
            // The circumcentre of the three points.
            XYZ centre = end0 + (normal.CrossProduct(b) * a.DotProduct(a) + a.CrossProduct(normal) * b.DotProduct(b)) / (2 * normal.DotProduct(normal));
            XYZ x = (end0 - centre).Normalize(), y = normal.Normalize().CrossProduct(x);
            Arc arc = new Arc { center = centre, radius = end0.DistanceTo(centre), xDirection = x, yDirection = y, startAngle = 0 };
            double end = arc.ParameterOf(end1);
            arc.endAngle = end <= 0 ? end + 2 * Math.PI : end;
            return arc;
        }
        /// <summary>X direction × Y direction: the side from which the arc runs counter-clockwise.</summary>
        public XYZ Normal => xDirection.CrossProduct(yDirection).Normalize();
        public override bool IsBound => startAngle.HasValue && endAngle.HasValue;
        public override double Length => radius * (IsBound ? endAngle.Value - startAngle.Value : 2 * Math.PI);
        public override Curve CreateTransformed(Transform transform)
            => new Arc { center = transform.OfPoint(center), radius = radius * transform.OfVector(xDirection).GetLength(), xDirection = transform.OfVector(xDirection).Normalize(), yDirection = transform.OfVector(yDirection).Normalize(), startAngle = startAngle, endAngle = endAngle };
        public override XYZ GetEndPoint(int index)
        {
            if (!IsBound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The arc is unbound.");
            if (index != 0 && index != 1) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index");
            return PointAt(index == 0 ? startAngle.Value : endAngle.Value);
        }
        /// <summary>A point every 7.5 degrees or less, both ends included (a whole circle closes on its start).</summary>
        public override IList<XYZ> Tessellate()
        {
            double from = startAngle ?? 0, to = endAngle ?? 2 * Math.PI;
            int steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(to - from) / (Math.PI / 24)));
            return Enumerable.Range(0, steps + 1).Select(i => PointAt(from + (to - from) * i / steps)).ToList();
        }

        internal override double ParameterOf(XYZ point) => Math.Atan2((point - center).DotProduct(yDirection), (point - center).DotProduct(xDirection));
        internal override XYZ PointAt(double parameter) => center + xDirection * (radius * Math.Cos(parameter)) + yDirection * (radius * Math.Sin(parameter));
        internal override XYZ SideAt(double parameter, XYZ viewDirection) => (PointAt(parameter) - center).Normalize();

        internal override double StartParameter => startAngle ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The arc is unbound.");
        internal override double EndParameter => endAngle ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The arc is unbound.");
        internal override XYZ DerivativeAt(double parameter, int order) => order == 1
            ? (yDirection * Math.Cos(parameter) - xDirection * Math.Sin(parameter)) * radius
            : (xDirection * Math.Cos(parameter) + yDirection * Math.Sin(parameter)) * -radius;
        /// <summary>The same arc run the other way: with Y flipped, angle a is the old angle -a.</summary>
        public override Curve CreateReversed() => new Arc { center = center, radius = radius, xDirection = xDirection, yDirection = yDirection * -1, startAngle = -EndParameter, endAngle = -StartParameter };
        public override void MakeBound(double startParameter, double endParameter)
        {
            CheckBounds(startParameter, endParameter);
            startAngle = startParameter;
            endAngle = endParameter;
        }
    }

    public class Ellipse : Curve
    {
        [JsonProperty("Center")] internal XYZ center = XYZ.Zero;
        [JsonProperty("RadiusX")] internal double radiusX = 1;
        [JsonProperty("RadiusY")] internal double radiusY = 1;
        [JsonProperty("XDirection")] internal XYZ xDirection = XYZ.BasisX;
        [JsonProperty("YDirection")] internal XYZ yDirection = XYZ.BasisY;
        [JsonProperty("StartParameter")] internal double startParameter;
        [JsonProperty("EndParameter")] internal double endParameter = 2 * Math.PI;

        public override bool IsBound => true;
        /// <summary>
        /// Any index other than 0 gives the end point here, while Revit throws an
        /// ArgumentOutOfRangeException for an index that is not 0 or 1.
        /// </summary>
        public override XYZ GetEndPoint(int index) => PointAt(index == 0 ? startParameter : endParameter);
        public override bool IsCyclic => true;
        public override double Period => 2 * Math.PI;
        public XYZ Center => center;
        public double RadiusX => radiusX;
        public double RadiusY => radiusY;
        public XYZ XDirection => xDirection;
        public XYZ YDirection => yDirection;
        public static Curve CreateCurve(XYZ center, double xRadius, double yRadius, XYZ xAxis, XYZ yAxis, double startParameter, double endParameter)
        {
            if (xRadius <= 0 || yRadius <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The radii must be positive.");
            if (Math.Abs(xAxis.Normalize().DotProduct(yAxis.Normalize())) > 1e-9) throw new Autodesk.Revit.Exceptions.ArgumentException("The axes must be perpendicular.");
            CheckBounds(startParameter, endParameter);
            return new Ellipse { center = center, radiusX = xRadius, radiusY = yRadius, xDirection = xAxis.Normalize(), yDirection = yAxis.Normalize(), startParameter = startParameter, endParameter = endParameter };
        }
        /// <summary>
        /// Sums 64 chords between evenly spaced parameters, which is never longer than the true arc
        /// length that Revit gives, and is a little shorter on a curved stretch.
        /// </summary>
        public override double Length => Enumerable.Range(0, 64).Sum(i => PointAt(Step(i)).DistanceTo(PointAt(Step(i + 1))));
        public override Curve CreateTransformed(Transform transform)
            => new Ellipse { center = transform.OfPoint(center), radiusX = radiusX * transform.OfVector(xDirection).GetLength(), radiusY = radiusY * transform.OfVector(yDirection).GetLength(), xDirection = transform.OfVector(xDirection).Normalize(), yDirection = transform.OfVector(yDirection).Normalize(), startParameter = startParameter, endParameter = endParameter };
        public override IList<XYZ> Tessellate() => Enumerable.Range(0, 49).Select(i => PointAt(startParameter + (endParameter - startParameter) * i / 48)).ToList();
        private double Step(int i) => startParameter + (endParameter - startParameter) * i / 64;

        internal override double ParameterOf(XYZ point) => Math.Atan2((point - center).DotProduct(yDirection) / radiusY, (point - center).DotProduct(xDirection) / radiusX);
        internal override XYZ PointAt(double parameter) => center + xDirection * (radiusX * Math.Cos(parameter)) + yDirection * (radiusY * Math.Sin(parameter));
        internal override XYZ SideAt(double parameter, XYZ viewDirection) => (PointAt(parameter) - center).Normalize();

        internal override double StartParameter => startParameter;
        internal override double EndParameter => endParameter;
        internal override XYZ DerivativeAt(double parameter, int order) => order == 1
            ? yDirection * (radiusY * Math.Cos(parameter)) - xDirection * (radiusX * Math.Sin(parameter))
            : (xDirection * (radiusX * Math.Cos(parameter)) + yDirection * (radiusY * Math.Sin(parameter))) * -1;
        /// <summary>The same ellipse run the other way: with Y flipped, parameter a is the old parameter -a.</summary>
        public override Curve CreateReversed() => new Ellipse { center = center, radiusX = radiusX, radiusY = radiusY, xDirection = xDirection, yDirection = yDirection * -1, startParameter = -endParameter, endParameter = -startParameter };
        public override void MakeBound(double startParameter, double endParameter)
        {
            CheckBounds(startParameter, endParameter);
            this.startParameter = startParameter;
            this.endParameter = endParameter;
        }
    }

    public enum SetComparisonResult { Disjoint, Overlap, Subset, Superset, Equal }

    public class IntersectionResultArray : IEnumerable<IntersectionResult>
    {
        private readonly List<IntersectionResult> results;
        internal IntersectionResultArray(IEnumerable<IntersectionResult> results) { this.results = results.ToList(); }
        public int Size => results.Count;
        public IntersectionResult get_Item(int index) => results[index];
        public IEnumerator<IntersectionResult> GetEnumerator() => results.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// A B-spline by its control points and weights (degree up to 3, clamped uniform knots from 0 to 1),
    /// evaluated by de Boor's algorithm; derivatives by central differences.
    /// </summary>
    public class NurbSpline : Curve
    {
        /// <summary>
        /// Returns a copy of the Hermite spline itself, not a NurbSpline, whereas Revit builds a
        /// new NURBS curve from it.
        /// </summary>
        public static Curve CreateCurve(HermiteSpline hermiteSpline) => hermiteSpline.Clone();
        [JsonProperty("ControlPoints")] internal List<XYZ> controlPoints = new List<XYZ>();
        [JsonProperty("Weights")] internal List<double> weights;
        [JsonProperty("Degree")] internal int degree = 3;
        [JsonProperty("Knots")] internal List<double> knots;
        [JsonProperty("StartParameter")] internal double start;
        [JsonProperty("EndParameter")] internal double end = 1;

        public static NurbSpline CreateCurve(IList<XYZ> controlPoints, IList<double> weights)
        {
            if (controlPoints == null || weights == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("An argument is null.");
            if (controlPoints.Count < 2 || weights.Count != controlPoints.Count || weights.Any(w => w <= 0)) throw new Autodesk.Revit.Exceptions.ArgumentException("The control points or weights are not valid.");
            NurbSpline spline = new NurbSpline { controlPoints = controlPoints.ToList(), weights = weights.ToList(), degree = Math.Min(3, controlPoints.Count - 1) };
            spline.knots = spline.Clamped();
            return spline;
        }
        private List<double> Clamped()
        {
            int spans = controlPoints.Count - degree;
            return Enumerable.Repeat(0.0, degree).Concat(Enumerable.Range(0, spans + 1).Select(i => (double)i / spans)).Concat(Enumerable.Repeat(1.0, degree)).ToList();
        }
        private List<double> Knots => knots ?? (knots = Clamped());
        public IList<XYZ> CtrlPoints => controlPoints.ToList();
        public override bool IsBound => true;
        /// <summary>
        /// Any index other than 0 gives the end point here, while Revit throws an
        /// ArgumentOutOfRangeException for an index that is not 0 or 1.
        /// </summary>
        public override XYZ GetEndPoint(int index) => PointAt(index == 0 ? start : end);
        public override double Length { get { List<XYZ> p = Fine(); return Enumerable.Range(0, p.Count - 1).Sum(i => p[i].DistanceTo(p[i + 1])); } }
        private List<XYZ> Fine() { List<double> t = PlanMath.Samples(this, start, end); return t.Select(PointAt).ToList(); }
        public override IList<XYZ> Tessellate() => Fine();
        public override Curve CreateTransformed(Transform transform) { NurbSpline c = (NurbSpline)Clone(); c.controlPoints = controlPoints.Select(transform.OfPoint).ToList(); return c; }
        public override Curve CreateReversed()
        {
            List<double> k = Knots;
            double sum = k[0] + k[k.Count - 1];
            return new NurbSpline { controlPoints = controlPoints.AsEnumerable().Reverse().ToList(), weights = (weights ?? controlPoints.Select(p => 1.0).ToList()).AsEnumerable().Reverse().ToList(), degree = degree, knots = k.Select(x => sum - x).Reverse().ToList(), start = sum - end, end = sum - start };
        }
        public override void MakeBound(double startParameter, double endParameter)
        {
            CheckBounds(startParameter, endParameter);
            if (startParameter < Knots[0] - 1e-9 || endParameter > Knots[Knots.Count - 1] + 1e-9) throw new Autodesk.Revit.Exceptions.ArgumentException("The parameters lie outside the spline.");
            start = startParameter; end = endParameter;
        }
        internal override double StartParameter => start;
        internal override double EndParameter => end;
        internal override double ParameterOf(XYZ point) => PlanMath.Project(this, point, true).Parameter;
        internal override XYZ PointAt(double t)
        {
            List<double> k = Knots;
            int n = controlPoints.Count, p = degree;
            t = Math.Max(k[p], Math.Min(k[n], t));
            int span = p;
            while (span < n - 1 && t >= k[span + 1]) span++;
            // De Boor in homogeneous coordinates (x w, y w, z w, w).
            double[][] d = Enumerable.Range(0, p + 1).Select(j =>
            {
                XYZ c = controlPoints[j + span - p]; double w = weights == null ? 1 : weights[j + span - p];
                return new[] { c.X * w, c.Y * w, c.Z * w, w };
            }).ToArray();
            for (int r = 1; r <= p; r++)
                for (int j = p; j >= r; j--)
                {
                    double denominator = k[j + 1 + span - r] - k[j + span - p];
                    double a = denominator == 0 ? 0 : (t - k[j + span - p]) / denominator;
                    for (int q = 0; q < 4; q++) d[j][q] = (1 - a) * d[j - 1][q] + a * d[j][q];
                }
            return new XYZ(d[p][0] / d[p][3], d[p][1] / d[p][3], d[p][2] / d[p][3]);
        }
        internal override XYZ DerivativeAt(double t, int order)
        {
            const double h = 1e-5;
            return order == 1 ? (PointAt(t + h) - PointAt(t - h)) / (2 * h) : (PointAt(t + h) - PointAt(t) * 2 + PointAt(t - h)) / (h * h);
        }
        internal override XYZ SideAt(double parameter, XYZ viewDirection) => viewDirection.CrossProduct(DerivativeAt(parameter, 1)).Normalize();
    }

    /// <summary>Curves in the order appended.</summary>
    public class CurveArray : IEnumerable<Curve>
    {
        private readonly List<Curve> curves = new List<Curve>();
        public void Append(Curve curve) => curves.Add(curve);
        public int Size => curves.Count;
        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
