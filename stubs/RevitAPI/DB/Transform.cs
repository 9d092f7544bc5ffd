// Stand-in for Revit's Transform: an origin and three basis vectors, with real maths.
namespace Autodesk.Revit.DB
{
    public class Transform : System.IDisposable
    {
        private Transform() { }
        public static Transform Identity => new Transform { Origin = XYZ.Zero, BasisX = XYZ.BasisX, BasisY = XYZ.BasisY, BasisZ = XYZ.BasisZ };
        public static Transform CreateTranslation(XYZ vector) { Transform t = Identity; t.Origin = vector; return t; }
        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public XYZ OfVector(XYZ v) => BasisX.Multiply(v.X).Add(BasisY.Multiply(v.Y)).Add(BasisZ.Multiply(v.Z));
        public XYZ OfPoint(XYZ p) => Origin.Add(OfVector(p));
        /// <summary>This transform after the other: (this × right).OfPoint(p) = this.OfPoint(right.OfPoint(p)).</summary>
        public Transform Multiply(Transform right) => new Transform { Origin = OfPoint(right.Origin), BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ) };
        public Transform Inverse
        {
            get
            {
                // The inverse basis is made of the cross products of the basis over the determinant (its rows).
                double det = BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
                if (System.Math.Abs(det) < 1e-12) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transform cannot be inverted.");
                XYZ r0 = BasisY.CrossProduct(BasisZ) / det, r1 = BasisZ.CrossProduct(BasisX) / det, r2 = BasisX.CrossProduct(BasisY) / det;
                Transform t = new Transform { BasisX = new XYZ(r0.X, r1.X, r2.X), BasisY = new XYZ(r0.Y, r1.Y, r2.Y), BasisZ = new XYZ(r0.Z, r1.Z, r2.Z) };
                t.Origin = t.OfVector(Origin).Multiply(-1);
                return t;
            }
        }
        public void Dispose() { }
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);
        public double Determinant => BasisX.CrossProduct(BasisY).DotProduct(BasisZ);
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
