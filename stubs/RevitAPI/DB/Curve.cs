// Stand-in for Revit's curves: Line (bound or unbound) and Arc, with real vector maths. A curve
// also measures points for the dimensions drawn along it (see Dimension).
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public abstract class Curve : GeometryObject
    {
        public abstract bool IsBound { get; }
        public abstract XYZ GetEndPoint(int index);
        /// <summary>Points along the curve; a bound line's are its ends.</summary>
        public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };

        /// <summary>Set when the curve is read from an element's geometry with references computed.</summary>
        internal Element owner;
        internal int index;
        public Reference GetEndPointReference(int end)
        {
            if (end != 0 && end != 1) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("end");
            return owner == null || !IsBound ? null : new Reference(owner.Id, index * 2 + end, "END");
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
    }

    public class Arc : Curve
    {
        [JsonProperty("Center")] internal XYZ center = XYZ.Zero;
        [JsonProperty("Radius")] internal double radius = 1;
        [JsonProperty("XDirection")] internal XYZ xDirection = XYZ.BasisX;
        [JsonProperty("YDirection")] internal XYZ yDirection = XYZ.BasisY;

        public override bool IsBound => false;
        public override XYZ GetEndPoint(int index) => throw new Autodesk.Revit.Exceptions.InvalidOperationException("The arc is unbound.");

        internal override double ParameterOf(XYZ point) => Math.Atan2((point - center).DotProduct(yDirection), (point - center).DotProduct(xDirection));
        internal override XYZ PointAt(double parameter) => center + xDirection * (radius * Math.Cos(parameter)) + yDirection * (radius * Math.Sin(parameter));
        internal override XYZ SideAt(double parameter, XYZ viewDirection) => (PointAt(parameter) - center).Normalize();
    }
}
