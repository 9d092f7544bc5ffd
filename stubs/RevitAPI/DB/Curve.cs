// Stand-in for Revit's curves: Line (bound or unbound) and Arc (bound when its end angles are
// given), with real vector maths. A line's raw parameter is its length from the origin, an arc's the
// angle from its X direction. A curve also measures points for the dimensions drawn along it (see
// Dimension).
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public abstract class Curve : GeometryObject, IDisposable
    {
        public abstract bool IsBound { get; }
        public abstract XYZ GetEndPoint(int index);

        public double GetEndParameter(int index)
        {
            if (!IsBound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is unbound.");
            if (index != 0 && index != 1) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index");
            return index == 0 ? StartParameter : EndParameter;
        }
        public double Length => Math.Abs(GetEndParameter(1) - GetEndParameter(0)) * LengthPerParameter;
        public double ComputeRawParameter(double normalizedParameter) => GetEndParameter(0) + normalizedParameter * (GetEndParameter(1) - GetEndParameter(0));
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
        /// <summary>Points along the curve: a line's ends, an arc every 10 degrees or less.</summary>
        public IList<XYZ> Tessellate()
        {
            int steps = this is Line ? 1 : Math.Max(1, (int)Math.Ceiling(Math.Abs(EndParameter - StartParameter) / (Math.PI / 18)));
            List<XYZ> points = new List<XYZ>();
            for (int i = 0; i <= steps; i++) points.Add(PointAt(StartParameter + (EndParameter - StartParameter) * i / steps));
            return points;
        }
        public void Dispose() { }

        internal abstract double StartParameter { get; }
        internal abstract double EndParameter { get; }
        internal abstract double LengthPerParameter { get; }
        /// <summary>The first or second derivative of the point by the raw parameter.</summary>
        internal abstract XYZ DerivativeAt(double parameter, int order);
        /// <summary>A copy of the curve moved by a transform.</summary>
        internal abstract Curve Transformed(Transform transform);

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
        internal override double LengthPerParameter => 1;
        internal override XYZ DerivativeAt(double parameter, int order) => order == 1 ? Direction : XYZ.Zero;
        public override Curve CreateReversed() => CreateBound(GetEndPoint(1), GetEndPoint(0));
        public override void MakeBound(double startParameter, double endParameter)
        {
            if (endParameter <= startParameter) throw new Autodesk.Revit.Exceptions.ArgumentException("The end parameter must follow the start parameter.");
            origin = PointAt(startParameter);
            length = endParameter - startParameter;
        }
        internal override Curve Transformed(Transform transform) => new Line { origin = transform.OfPoint(origin), direction = transform.OfVector(Direction), length = length };
    }

    public class Arc : Curve
    {
        [JsonProperty("Center")] internal XYZ center = XYZ.Zero;
        [JsonProperty("Radius")] internal double radius = 1;
        [JsonProperty("XDirection")] internal XYZ xDirection = XYZ.BasisX;
        [JsonProperty("YDirection")] internal XYZ yDirection = XYZ.BasisY;

        [JsonProperty("StartAngle")] internal double? startAngle;
        [JsonProperty("EndAngle")] internal double? endAngle;

        public override bool IsBound => startAngle.HasValue && endAngle.HasValue;
        public override XYZ GetEndPoint(int index) => PointAt(GetEndParameter(index));

        internal override double ParameterOf(XYZ point) => Math.Atan2((point - center).DotProduct(yDirection), (point - center).DotProduct(xDirection));
        internal override XYZ PointAt(double parameter) => center + xDirection * (radius * Math.Cos(parameter)) + yDirection * (radius * Math.Sin(parameter));
        internal override XYZ SideAt(double parameter, XYZ viewDirection) => (PointAt(parameter) - center).Normalize();

        internal override double StartParameter => startAngle ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The arc is unbound.");
        internal override double EndParameter => endAngle ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The arc is unbound.");
        internal override double LengthPerParameter => radius;
        internal override XYZ DerivativeAt(double parameter, int order) => order == 1
            ? (yDirection * Math.Cos(parameter) - xDirection * Math.Sin(parameter)) * radius
            : (xDirection * Math.Cos(parameter) + yDirection * Math.Sin(parameter)) * -radius;
        /// <summary>The same arc run the other way: with Y flipped, angle a is the old angle -a.</summary>
        public override Curve CreateReversed() => new Arc { center = center, radius = radius, xDirection = xDirection, yDirection = yDirection * -1, startAngle = -EndParameter, endAngle = -StartParameter };
        public override void MakeBound(double startParameter, double endParameter)
        {
            if (endParameter <= startParameter) throw new Autodesk.Revit.Exceptions.ArgumentException("The end parameter must follow the start parameter.");
            startAngle = startParameter;
            endAngle = endParameter;
        }
        internal override Curve Transformed(Transform transform)
            => new Arc { center = transform.OfPoint(center), radius = radius, xDirection = transform.OfVector(xDirection), yDirection = transform.OfVector(yDirection), startAngle = startAngle, endAngle = endAngle };
    }
}
