/*
 * Converts between Revit model coordinates and a frame tied to a view. In that frame x follows the
 * view's right direction, y its up direction and z its view direction, all measured in feet from
 * the view origin. The constructor projects the crop box corners to get the 2D bounds and the
 * depth range. The other methods reuse Project to turn boxes into rectangles, test overlap with
 * that volume, and flatten curve loops into 2D polylines. ElevationRevit holds unit and id
 * helpers, and the remaining types are plain data holders.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Zalnetra.QuasaLin.JalveLioNative.ElevationTags
{
    internal struct Point3
    {
        internal readonly double X, Y, Z;
        internal Point3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    internal static class ElevationRevit
    {
        /// <summary>
        /// Revit measures length in feet, and one foot is 304.8 mm, so multiplying millimetres by
        /// this gives feet. For example, 304.8 mm becomes 1.0 ft.
        /// </summary>
        internal const double FeetPerMillimeter = 1.0 / 304.8;

        internal static long Id(ElementId value)
        {
            // ElementId.Value is a 64-bit integer, and that number is what travels in the JSON
            // records.
            return value.Value;
        }

        internal static ElementId ElementId(long value)
        {
            return new ElementId(value);
        }

        internal static double[] Array(Point2 point)
        {
            return new[] { point.X, point.Y };
        }

        internal static double[] Array(Point3 point)
        {
            return new[] { point.X, point.Y, point.Z };
        }

        /// <summary>
        /// The order is left, bottom, right, top, the same order ElevationPlacement reads and
        /// writes boxes in.
        /// </summary>
        internal static double[] Array(Rect2 rect)
        {
            return new[] { rect.Left, rect.Bottom, rect.Right, rect.Top };
        }
    }

    internal sealed class ElevationProjection
    {
        internal readonly View View;
        internal readonly XYZ Origin, Right, Up, Normal;
        internal readonly Rect2 Bounds;
        internal readonly double ZMin, ZMax;

        /// <summary>
        /// The directions are normalized so that dot products in Project give distances in feet.
        /// </summary>
        internal ElevationProjection(View view)
        {
            View = view;
            Origin = view.Origin;
            Right = view.RightDirection.Normalize();
            Up = view.UpDirection.Normalize();
            Normal = view.ViewDirection.Normalize();
            BoundingBoxXYZ crop = view.CropBox;
            if (crop == null)
            {
                throw new InvalidOperationException("This view has no usable crop box.");
            }
            // The crop box corners go through the box's own transform before projection.
            List<Point3> bounds = BoxPoints(crop, null);
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity,
                minZ = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity,
                maxZ = double.NegativeInfinity;
            foreach (Point3 point in bounds)
            {
                minX = Math.Min(minX, point.X);
                maxX = Math.Max(maxX, point.X);
                minY = Math.Min(minY, point.Y);
                maxY = Math.Max(maxY, point.Y);
                minZ = Math.Min(minZ, point.Z);
                maxZ = Math.Max(maxZ, point.Z);
            }
            Bounds = new Rect2(minX, minY, maxX, maxY);
            // When the far clipping parameter reads 0, ZMin is set to -1e10, so depth tests have
            // effectively no lower limit. If reading the parameter throws, the crop box depth is
            // kept.
            const BuiltInParameter limit = BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING;
            try
            {
                Parameter depth = view.get_Parameter(limit);
                if (depth != null && depth.AsInteger() == 0)
                {
                    minZ = -1e10;
                }
            }
            catch (Exception)
            {
            }
            // A depth range under 1e-7 ft is rejected, because everything later compares depths
            // against ZMin and ZMax.
            if (maxZ - minZ < 1e-7)
            {
                throw new InvalidOperationException("The view has an invalid depth range.");
            }
            ZMin = minZ;
            ZMax = maxZ;
        }

        internal Point3 Project(XYZ point)
        {
            XYZ delta = point.Subtract(Origin);
            return new Point3(delta.DotProduct(Right), delta.DotProduct(Up),
                delta.DotProduct(Normal));
        }

        /// <summary>
        /// Reverses Project for a view's perpendicular axes: Unproject on the result of Project(p)
        /// gives back p.
        /// </summary>
        internal XYZ Unproject(double x, double y, double z)
        {
            return Origin.Add(Right.Multiply(x)).Add(Up.Multiply(y))
                .Add(Normal.Multiply(z));
        }

        /// <summary>
        /// Returns the box's eight corners. An outer transform is applied after the box's own
        /// transform.
        /// </summary>
        internal List<Point3> BoxPoints(BoundingBoxXYZ box, Transform outer)
        {
            Transform transform = outer == null ? box.Transform : outer.Multiply(box.Transform);
            List<Point3> points = new List<Point3>(8);
            foreach (double x in new[] { box.Min.X, box.Max.X })
            foreach (double y in new[] { box.Min.Y, box.Max.Y })
            foreach (double z in new[] { box.Min.Z, box.Max.Z })
            {
                points.Add(Project(transform.OfPoint(new XYZ(x, y, z))));
            }
            return points;
        }

        /// <summary>
        /// The result is the axis-aligned rectangle around the projected corners. For a box rotated
        /// relative to the view, it is larger than the box outline.
        /// </summary>
        internal Rect2 Rectangle(BoundingBoxXYZ box)
        {
            List<Point3> points = BoxPoints(box, null);
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            foreach (Point3 point in points)
            {
                minX = Math.Min(minX, point.X);
                maxX = Math.Max(maxX, point.X);
                minY = Math.Min(minY, point.Y);
                maxY = Math.Max(maxY, point.Y);
            }
            return new Rect2(minX, minY, maxX, maxY);
        }

        /// <summary>
        /// The bounds are inclusive, so a box that only touches the view volume counts as
        /// intersecting. A null box gives false.
        /// </summary>
        internal bool Intersects(BoundingBoxXYZ box)
        {
            if (box == null)
            {
                return false;
            }
            List<Point3> points = BoxPoints(box, null);
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double minZ = double.PositiveInfinity, maxX = double.NegativeInfinity;
            double maxY = double.NegativeInfinity, maxZ = double.NegativeInfinity;
            foreach (Point3 point in points)
            {
                minX = Math.Min(minX, point.X);
                maxX = Math.Max(maxX, point.X);
                minY = Math.Min(minY, point.Y);
                maxY = Math.Max(maxY, point.Y);
                minZ = Math.Min(minZ, point.Z);
                maxZ = Math.Max(maxZ, point.Z);
            }
            return !(maxX < Bounds.Left) && !(minX > Bounds.Right)
                && !(maxY < Bounds.Bottom) && !(minY > Bounds.Top)
                && !(maxZ < ZMin) && !(minZ > ZMax);
        }

        /// <summary>
        /// Each curve is tessellated and projected. A point within 1e-9 (sum of |dx| and |dy|) of
        /// the previous one is dropped, so an endpoint shared by consecutive curves appears once.
        /// Loops that end with fewer than three points are left out.
        /// </summary>
        internal List<List<double[]>> Loops(IEnumerable<CurveLoop> loops)
        {
            List<List<double[]>> result = new List<List<double[]>>();
            foreach (CurveLoop loop in loops)
            {
                List<double[]> polyline = new List<double[]>();
                foreach (Curve curve in loop)
                {
                    foreach (XYZ point in curve.Tessellate())
                    {
                        Point3 value = Project(point);
                        double[] item = new[] { value.X, value.Y };
                        if (polyline.Count == 0 || Math.Abs(item[0] - polyline[polyline.Count - 1][0])
                            + Math.Abs(item[1] - polyline[polyline.Count - 1][1]) > 1e-9)
                        {
                            polyline.Add(item);
                        }
                    }
                }
                if (polyline.Count >= 3)
                {
                    result.Add(polyline);
                }
            }
            return result;
        }
    }

    internal sealed class ElevationRoomContext
    {
        /// <summary>
        /// Placement passes Room and Solid to ElevationRooms.InsideOnRay when positioning room
        /// tags.
        /// </summary>
        internal Room Room;
        internal Solid Solid;
        internal BoundingBoxXYZ Box;
        internal XYZ Seed;
    }

    internal sealed class ElevationNote
    {
        /// <summary>
        /// The host id of a record that was not placed, paired with the reason text.
        /// </summary>
        internal long Id;
        internal string Reason;
    }
}
