// Stand-in for Revit's Transform: an origin and three basis vectors, with real maths.
namespace Autodesk.Revit.DB
{
    public class Transform
    {
        private Transform() { }
        public static Transform Identity => new Transform { Origin = XYZ.Zero, BasisX = XYZ.BasisX, BasisY = XYZ.BasisY, BasisZ = XYZ.BasisZ };
        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public XYZ OfVector(XYZ v) => BasisX.Multiply(v.X).Add(BasisY.Multiply(v.Y)).Add(BasisZ.Multiply(v.Z));
        public XYZ OfPoint(XYZ p) => Origin.Add(OfVector(p));
        public double Determinant => BasisX.CrossProduct(BasisY).DotProduct(BasisZ);
        /// <summary>This transform applied after the other one.</summary>
        public Transform Multiply(Transform right) => new Transform { Origin = OfPoint(right.Origin), BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ) };
        public static Transform CreateTranslation(XYZ vector) { Transform t = Identity; t.Origin = vector; return t; }
        /// <summary>A turn by angle (radians, right-handed) about an axis through a point.</summary>
        internal static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            XYZ k = axis.Normalize();
            // Rodrigues' formula for each basis vector.
            System.Func<XYZ, XYZ> turn = v => v * System.Math.Cos(angle) + k.CrossProduct(v) * System.Math.Sin(angle) + k * (k.DotProduct(v) * (1 - System.Math.Cos(angle)));
            Transform t = new Transform { Origin = XYZ.Zero, BasisX = turn(XYZ.BasisX), BasisY = turn(XYZ.BasisY), BasisZ = turn(XYZ.BasisZ) };
            t.Origin = origin - t.OfVector(origin);
            return t;
        }
    }
}
