// Stand-in for Revit's Transform: an origin and three basis vectors, with real maths.
using System;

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

        public static Transform CreateTranslation(XYZ vector) { Transform t = Identity; t.Origin = vector; return t; }
        /// <summary>A turn by an angle about an axis through a point (right-hand rule).</summary>
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            XYZ k = axis.Normalize();
            Func<XYZ, XYZ> turn = v => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            Transform t = new Transform { BasisX = turn(XYZ.BasisX), BasisY = turn(XYZ.BasisY), BasisZ = turn(XYZ.BasisZ), Origin = XYZ.Zero };
            t.Origin = origin - t.OfVector(origin);
            return t;
        }
        /// <summary>This transform applied after the other one.</summary>
        public Transform Multiply(Transform right) => new Transform { Origin = OfPoint(right.Origin), BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ) };
        public Transform Inverse
        {
            get
            {
                // The rows of the inverse matrix are the basis vectors' pairwise cross products over the determinant.
                double det = BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
                XYZ r0 = BasisY.CrossProduct(BasisZ) / det, r1 = BasisZ.CrossProduct(BasisX) / det, r2 = BasisX.CrossProduct(BasisY) / det;
                Transform t = new Transform { BasisX = new XYZ(r0.X, r1.X, r2.X), BasisY = new XYZ(r0.Y, r1.Y, r2.Y), BasisZ = new XYZ(r0.Z, r1.Z, r2.Z), Origin = XYZ.Zero };
                t.Origin = t.OfVector(Origin).Negate();
                return t;
            }
        }
    }
}
