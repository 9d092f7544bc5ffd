/*
 * Validates review input and turns marks stored as 0..1 page fractions into counts, lengths and
 * areas in real units. Distance scales fractions by the page size in points. CalibrationFactor
 * turns a known length between two points into millimetres per point. Measure then divides by the
 * target unit's millimetres. ValidateShape enforces point counts per kind and distinct points, and
 * for areas it requires a simple, non-degenerate polygon. All rule failures surface as
 * InvalidDataException through Require.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Zalnetra.PdfPro.Review {
    public static class ReviewGeometry {
        internal static void Require(bool valid, string message) { if (!valid) throw new InvalidDataException(message); }
        internal static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        /// <summary>
        /// Doubles as the unit check: any unlisted value throws.
        /// </summary>
        public static double MillimetersPerUnit(ReviewUnit unit) {
            switch (unit) {
                case ReviewUnit.Millimeters: return 1;
                case ReviewUnit.Centimeters: return 10;
                case ReviewUnit.Meters: return 1000;
                case ReviewUnit.Inches: return 25.4;
                case ReviewUnit.Feet: return 304.8;
                default: throw new InvalidDataException("Unknown measurement unit.");
            }
        }

        public static string UnitLabel(ReviewKind kind, ReviewUnit unit) {
            if (kind == ReviewKind.Count) return "count";
            if (kind == ReviewKind.Note) return string.Empty;
            // Indexes by the unit's numeric value, so it relies on units 0..4 being in this order;
            // other values throw IndexOutOfRangeException.
            string name = new[] { "mm", "cm", "m", "in", "ft" }[(int)unit];
            return kind == ReviewKind.Area ? name + "^2" : name;
        }

        public static void ValidatePage(PdfPageInfo page) {
            Require(page != null && Finite(page.WidthPoints) && Finite(page.HeightPoints) && page.WidthPoints > 0 && page.HeightPoints > 0,
                "Invalid displayed page dimensions.");
        }

        internal static void ValidatePoint(ReviewPoint point) {
            Require(point != null && Finite(point.X) && Finite(point.Y) && point.X >= 0 && point.X <= 1 && point.Y >= 0 && point.Y <= 1,
                "Review coordinates must remain inside the displayed page.");
        }

        /// <summary>
        /// Converts fractions back to points per axis, since width and height scale differently.
        /// </summary>
        private static double Distance(ReviewPoint a, ReviewPoint b, PdfPageInfo page) {
            double dx = (b.X - a.X) * page.WidthPoints, dy = (b.Y - a.Y) * page.HeightPoints;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Returns millimetres per point. For example, two points 0.1 apart horizontally on a
        /// 600-point-wide page are 60 points apart; a known length of 3 m gives 3000 / 60 = 50 mm
        /// per point.
        /// </summary>
        public static double CalibrationFactor(ReviewCalibration calibration, PdfPageInfo page) {
            ValidatePage(page);
            Require(calibration != null, "Calibrate this page before measuring lengths or areas.");
            ValidatePoint(calibration.Start); ValidatePoint(calibration.End);
            Require(Finite(calibration.KnownLength) && calibration.KnownLength > 0 && calibration.KnownLength <= 1e12, "Enter a positive, finite known length.");
            double rawDistance = Distance(calibration.Start, calibration.End, page);
            Require(rawDistance > 1e-6, "Calibration needs two distinct points.");
            double factor = calibration.KnownLength * MillimetersPerUnit(calibration.Unit) / rawDistance;
            Require(Finite(factor) && factor > 0, "Invalid calibration factor.");
            return factor;
        }

        public static void ValidateShape(ReviewKind kind, IList<ReviewPoint> points) {
            Require(Enum.IsDefined(typeof(ReviewKind), kind), "Unknown review tool.");
            // Every kind needs 1 to 1,000 points; the checks below add per-kind minimums.
            Require(points != null && points.Count > 0 && points.Count <= 1000, "Use between 1 and 1,000 points per mark.");
            foreach (ReviewPoint point in points) ValidatePoint(point);
            Require(kind != ReviewKind.Length || points.Count >= 2, "A length needs at least two points.");
            Require(kind != ReviewKind.Area || points.Count >= 3, "An area needs at least three vertices.");
            Require(kind != ReviewKind.Note || points.Count == 1, "A note needs one anchor point.");
            // A note has a single point, so the duplicate and polygon checks do not apply.
            if (kind == ReviewKind.Note) return;
            // Compares every pair, so a repeated closing click on the first point is rejected.
            for (int i = 0; i < points.Count; i++)
                for (int j = i + 1; j < points.Count; j++)
                    Require(Math.Abs(points[i].X - points[j].X) > 1e-9 || Math.Abs(points[i].Y - points[j].Y) > 1e-9,
                        "Repeated points are not allowed. Finish the shape without clicking its first point again.");
            if (kind != ReviewKind.Area) return;
            // The shoelace sum gives twice the signed area in fraction units, which is enough to
            // detect collinear outlines.
            double twiceArea = 0;
            for (int i = 0; i < points.Count; i++) {
                ReviewPoint a = points[i], b = points[(i + 1) % points.Count];
                twiceArea += a.X * b.Y - (b.X * a.Y);
                // Skips adjacent edges and the first and last edges, because those share a vertex.
                // Every other pair of edges must neither cross nor touch.
                for (int j = i + 1; j < points.Count; j++)
                    if (j != i + 1 && !(i == 0 && j == points.Count - 1))
                        Require(!Intersects(a, b, points[j], points[(j + 1) % points.Count]), "Self-crossing or touching area boundaries are not supported.");
            }
            Require(Math.Abs(twiceArea) > 1e-12, "The area boundary is degenerate.");
        }

        /// <summary>
        /// Positive when c lies counter-clockwise of a→b, negative when clockwise, and near zero
        /// when collinear.
        /// </summary>
        private static double Cross(ReviewPoint a, ReviewPoint b, ReviewPoint c) { return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X); }
        /// <summary>
        /// True when p is collinear with a and b within 1e-12 and lies inside their bounding box.
        /// </summary>
        private static bool OnSegment(ReviewPoint a, ReviewPoint b, ReviewPoint p) {
            return Math.Abs(Cross(a, b, p)) < 1e-12 &&
                p.X >= Math.Min(a.X, b.X) - 1e-12 && p.X <= Math.Max(a.X, b.X) + 1e-12 &&
                p.Y >= Math.Min(a.Y, b.Y) - 1e-12 && p.Y <= Math.Max(a.Y, b.Y) + 1e-12;
        }
        /// <summary>
        /// A proper crossing needs each segment's endpoints on opposite sides of the other segment;
        /// touching and collinear overlap are caught by OnSegment.
        /// </summary>
        private static bool Intersects(ReviewPoint a, ReviewPoint b, ReviewPoint c, ReviewPoint d) {
            double c1 = Cross(a, b, c), c2 = Cross(a, b, d), c3 = Cross(c, d, a), c4 = Cross(c, d, b);
            return (c1 * c2 < 0 && c3 * c4 < 0) || OnSegment(a, b, c) || OnSegment(a, b, d) || OnSegment(c, d, a) || OnSegment(c, d, b);
        }

        public static double? Measure(ReviewKind kind, IList<ReviewPoint> points, ReviewUnit unit, PdfPageInfo page, ReviewCalibration calibration) {
            // The MillimetersPerUnit call here only validates the unit before any work is done.
            ValidatePage(page); ValidateShape(kind, points); MillimetersPerUnit(unit);
            if (kind == ReviewKind.Note) return null;
            if (kind == ReviewKind.Count) return points.Count;
            // Units per point: 50 mm per point measured in centimetres gives 50 / 10 = 5.
            double scale = CalibrationFactor(calibration, page) / MillimetersPerUnit(unit), result = 0;
            // Sums consecutive segments only; lengths are open polylines with no closing edge.
            if (kind == ReviewKind.Length) for (int i = 1; i < points.Count; i++) result += Distance(points[i - 1], points[i], page) * scale;
            else {
                for (int i = 0; i < points.Count; i++) {
                    ReviewPoint a = points[i], b = points[(i + 1) % points.Count];
                    result += a.X * b.Y - b.X * a.Y;
                }
                // Half the shoelace sum times W × H gives points squared, and scale squared turns
                // that into square units. For example, a 0.01 fraction area on a 600×800 page is
                // 4800 pt², which at 5 cm per point is 120,000 cm².
                result = Math.Abs(result) * .5 * page.WidthPoints * page.HeightPoints * scale * scale;
            }
            Require(Finite(result) && result > 0, "Invalid measurement result.");
            return result;
        }
    }
}
