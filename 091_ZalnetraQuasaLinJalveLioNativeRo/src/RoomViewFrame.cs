/*
 * Converts between model coordinates and a 2D frame built from a plan view's right and up
 * directions. Points are placed at the view level's elevation unless another elevation is given.
 */
using System;
using Autodesk.Revit.DB;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions
{
    internal sealed class RoomViewFrame
    {
        internal readonly XYZ Right;
        internal readonly XYZ Up;
        internal readonly double Elevation;

        internal RoomViewFrame(ViewPlan view)
        {
            Right = view.RightDirection.Normalize();
            Up = view.UpDirection.Normalize();
            // Tilted axes would mix height into the 2D coordinates, so any Z component above 1e-6
            // is rejected.
            if (Math.Abs(Right.Z) > 1e-6 || Math.Abs(Up.Z) > 1e-6)
            {
                throw new ArgumentException("Only horizontal floor plans are supported in v0.1.");
            }
            Elevation = view.GenLevel.ProjectElevation;
        }

        /// <summary>
        /// Projects onto the axes with no origin shift, and Z is dropped.
        /// </summary>
        internal Point2 Uv(XYZ point) { return new Point2(point.DotProduct(Right), point.DotProduct(Up)); }

        internal XYZ Xyz(Point2 point, double? elevation)
        {
            XYZ value = Right.Multiply(point.X).Add(Up.Multiply(point.Y));
            // With right (1,0,0), up (0,1,0) and no elevation, (2,3) becomes (2,3,Elevation).
            return new XYZ(value.X, value.Y, elevation ?? Elevation);
        }

        internal XYZ Vector(Point2 vector) { return Right.Multiply(vector.X).Add(Up.Multiply(vector.Y)); }
    }
}
