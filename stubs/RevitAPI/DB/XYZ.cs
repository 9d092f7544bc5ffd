// Stand-in for Revit's XYZ: real vector maths in feet.
using System;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ BasisX = new XYZ(1, 0, 0);
        public static readonly XYZ BasisY = new XYZ(0, 1, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);

        [JsonProperty] private readonly double x;
        [JsonProperty] private readonly double y;
        [JsonProperty] private readonly double z;

        public XYZ(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

        public double X => x;
        public double Y => y;
        public double Z => z;

        public XYZ Add(XYZ o) => new XYZ(x + o.x, y + o.y, z + o.z);
        public XYZ Subtract(XYZ o) => new XYZ(x - o.x, y - o.y, z - o.z);
        public XYZ Multiply(double f) => new XYZ(x * f, y * f, z * f);
        /// <summary>
        /// Dividing by zero gives infinities or NaN in this stub, while Revit throws when the
        /// divisor is almost zero.
        /// </summary>
        public XYZ Divide(double f) => new XYZ(x / f, y / f, z / f);
        public XYZ Negate() => new XYZ(-x, -y, -z);
        public double DotProduct(XYZ o) => x * o.x + y * o.y + z * o.z;
        public XYZ CrossProduct(XYZ o) => new XYZ(y * o.z - z * o.y, z * o.x - x * o.z, x * o.y - y * o.x);
        public double GetLength() => Math.Sqrt(x * x + y * y + z * z);
        public XYZ Normalize() { double l = GetLength(); return l == 0 ? new XYZ(0, 0, 0) : Divide(l); }
        public double DistanceTo(XYZ o) => Subtract(o).GetLength();
        public bool IsZeroLength() => GetLength() < 1e-9;
        public bool IsAlmostEqualTo(XYZ o) => IsAlmostEqualTo(o, 1e-9);
        public bool IsAlmostEqualTo(XYZ o, double tolerance) => DistanceTo(o) <= tolerance;

        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator *(XYZ a, double f) => a.Multiply(f);
        public static XYZ operator /(XYZ a, double f) => a.Divide(f);
        public static XYZ operator -(XYZ a) => a.Negate();
        /// <summary>The angle between the two vectors, from 0 to pi.</summary>
        public double AngleTo(XYZ o) => Math.Atan2(CrossProduct(o).GetLength(), DotProduct(o));

        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", x, y, z);
    }
}
