/*
 * Builds a coordinate frame for a view by projecting model points onto its normalized right, up
 * and view directions, measured from the view origin. This gives plane coordinates x and y and a
 * depth z. The projection constructor reads all eight crop-box corners to find the 2D bounds and
 * the depth range. Rectangle, Intersects and Loops all pass through BoxPoints or Project to bring
 * bounding boxes and curve loops into that frame. Small holder types carry room data and skip
 * notes, and ElevationRevit converts ids and points to arrays.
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
		internal Point3(double x, double y, double z) { X = x; Y = y; Z = z; }
	}

	internal static class ElevationRevit
	{
		/// <summary>
		/// Equals 1 / 304.8, the number of feet in one millimetre.
		/// </summary>
		internal const double FeetPerMillimeter = 0.0032808398950131233;
		internal static long Id(ElementId value) { return value.Value; }
		internal static ElementId ElementId(long value) { return new ElementId(value); }
		internal static double[] Array(Point2 point) { return new[] { point.X, point.Y }; }
		internal static double[] Array(Point3 point) { return new[] { point.X, point.Y, point.Z }; }
		internal static double[] Array(Rect2 rect) { return new[] { rect.Left, rect.Bottom, rect.Right, rect.Top }; }
	}

	internal sealed class ElevationProjection
	{
		internal readonly View View;
		internal readonly XYZ Origin, Right, Up, Normal;
		internal readonly Rect2 Bounds;
		internal readonly double ZMin, ZMax;

		internal ElevationProjection(View view)
		{
			// Normalized axes make each dot product a distance in feet along that axis.
			View = view; Origin = view.Origin; Right = view.RightDirection.Normalize();
			Up = view.UpDirection.Normalize(); Normal = view.ViewDirection.Normalize();
			BoundingBoxXYZ crop = view.CropBox;
			if (crop == null) throw new InvalidOperationException("This view has no usable crop box.");
			// Projects all eight crop corners through the crop box's own transform.
			var points = BoxPoints(crop, null);
			double minX = double.PositiveInfinity, minY = double.PositiveInfinity, zMin = double.PositiveInfinity;
			double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity, zMax = double.NegativeInfinity;
			foreach (var point in points)
			{
				minX = Math.Min(minX, point.X); maxX = Math.Max(maxX, point.X);
				minY = Math.Min(minY, point.Y); maxY = Math.Max(maxY, point.Y);
				zMin = Math.Min(zMin, point.Z); zMax = Math.Max(zMax, point.Z);
			}
			Bounds = new Rect2(minX, minY, maxX, maxY);
			try
			{
				Parameter depth = view.get_Parameter(BuiltInParameter.VIEWER_BOUND_ACTIVE_FAR);
				// When the far-bound parameter reads 0, zMin is pushed to -1e10 so depth is open
				// behind the view. A failure to read it leaves the crop depth unchanged.
				if (depth != null && depth.AsInteger() == 0) zMin = -1e10;
			}
			catch (Exception) { }
			// The depth range must be positive, so a flat crop box is rejected.
			if (zMax - zMin < 1e-7) throw new InvalidOperationException("The view has an invalid depth range.");
			ZMin = zMin; ZMax = zMax;
		}

		internal Point3 Project(XYZ point)
		{
			var local = point.Subtract(Origin);
			// Example: a point at Origin + 3·Right + 2·Up projects to (3, 2, 0). Unproject maps it
			// back.
			return new Point3(local.DotProduct(Right), local.DotProduct(Up), local.DotProduct(Normal));
		}

		internal XYZ Unproject(double x, double y, double z) { return Origin.Add(Right.Multiply(x)).Add(Up.Multiply(y)).Add(Normal.Multiply(z)); }

		internal List<Point3> BoxPoints(BoundingBoxXYZ box, Transform outer)
		{
			// The outer transform is applied after the box's own transform, so boxes nested in
			// another frame land in model space.
			Transform transform = outer == null ? box.Transform : outer.Multiply(box.Transform);
			var result = new List<Point3>(8);
			foreach (double xValue in new[] { box.Min.X, box.Max.X })
			foreach (double yValue in new[] { box.Min.Y, box.Max.Y })
			foreach (double zValue in new[] { box.Min.Z, box.Max.Z })
				result.Add(Project(transform.OfPoint(new XYZ(xValue, yValue, zValue))));
			return result;
		}

		/// <summary>
		/// Returns the axis-aligned rectangle around the eight projected corners, so a rotated box
		/// gives a larger rectangle.
		/// </summary>
		internal Rect2 Rectangle(BoundingBoxXYZ box)
		{
			var points = BoxPoints(box, null);
			double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
			double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
			foreach (var point in points) { minX = Math.Min(minX, point.X); maxX = Math.Max(maxX, point.X);
				minY = Math.Min(minY, point.Y); maxY = Math.Max(maxY, point.Y); }
			return new Rect2(minX, minY, maxX, maxY);
		}

		internal bool Intersects(BoundingBoxXYZ box)
		{
			if (box == null) return false;
			var points = BoxPoints(box, null);
			double minX = double.PositiveInfinity, minY = double.PositiveInfinity, minZ = double.PositiveInfinity;
			double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity, maxZ = double.NegativeInfinity;
			foreach (var point in points)
			{
				minX = Math.Min(minX, point.X); maxX = Math.Max(maxX, point.X);
				minY = Math.Min(minY, point.Y); maxY = Math.Max(maxY, point.Y);
				minZ = Math.Min(minZ, point.Z); maxZ = Math.Max(maxZ, point.Z);
			}
			// The overlap test is inclusive on all three axes against the crop bounds and depth
			// range, so a box that only touches the bounds still counts.
			return maxX >= Bounds.Left && minX <= Bounds.Right && maxY >= Bounds.Bottom && minY <= Bounds.Top && maxZ >= ZMin && minZ <= ZMax;
		}

		internal List<List<double[]>> Loops(IEnumerable<CurveLoop> loops)
		{
			var result = new List<List<double[]>>();
			foreach (var loop in loops)
			{
				var polygon = new List<double[]>();
				// Tessellation repeats shared endpoints between curves, so a point within 1e-9
				// (Manhattan distance) of the previous one is dropped.
				foreach (var curve in loop) foreach (var point3 in curve.Tessellate())
				{
					var point = Project(point3); double[] value = { point.X, point.Y };
					if (polygon.Count == 0 || Math.Abs(value[0] - polygon[polygon.Count - 1][0]) + Math.Abs(value[1] - polygon[polygon.Count - 1][1]) > 1e-9) polygon.Add(value);
				}
				// Loops left with fewer than three distinct points are discarded.
				if (polygon.Count >= 3) result.Add(polygon);
			}
			return result;
		}
	}

	internal sealed class ElevationRoomContext
	{
		internal Room Room;
		internal Solid Solid;
		internal BoundingBoxXYZ Box;
		internal XYZ Seed;
	}

	internal sealed class ElevationNote
	{
		/// <summary>
		/// Holds the host element id that the note's reason refers to.
		/// </summary>
		internal long Id;
		internal string Reason;
	}
}
