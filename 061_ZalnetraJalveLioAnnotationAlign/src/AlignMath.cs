/*
 * Represents an alignment reference as a normalised line X·x + Y·y = C in view coordinates. From
 * it the code works out how far a set of annotation body points must move along the line's normal
 * to sit on the line. Value projects the points and picks their minimum, maximum or midpoint by
 * mode, and Shift subtracts that value from C. AlignItem holds one grid row.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalnetra.JalveLio.AnnotationAlign
{
    internal struct Point2
    {
        internal double X, Y;
        internal Point2(double x, double y) { X = x; Y = y; }
    }

    internal sealed class AlignLine
    {
        internal readonly double X, Y, C;
        /// <summary>
        /// Scales the coefficients to a unit normal and flips the signs so that X is positive, or Y
        /// is positive when X is near zero. Either direction of the same line then gives equal
        /// coefficients for Same. Example: (0, −2, −6) becomes (0, 1, 3).
        /// </summary>
        internal AlignLine(double x, double y, double c)
        {
            double norm = Math.Sqrt(x * x + y * y);
            if (double.IsNaN(norm) || double.IsInfinity(norm) || norm < 1e-10 || double.IsNaN(c) || double.IsInfinity(c))
                throw new InvalidOperationException("Reference has no usable line in this view.");
            x /= norm; y /= norm; c /= norm;
            if (x < -1e-10 || (Math.Abs(x) <= 1e-10 && y < 0)) { x = -x; y = -y; c = -c; }
            X = x; Y = y; C = c;
        }
        internal static AlignLine Through(Point2 a, Point2 b)
        {
            // The normal is perpendicular to a→b and C is the normal dotted with a, so both points
            // satisfy the equation; two coincident points give a zero normal and the constructor
            // throws.
            return new AlignLine(b.Y - a.Y, a.X - b.X, (b.Y - a.Y) * a.X + (a.X - b.X) * a.Y);
        }
        internal double Value(IEnumerable<Point2> points, string mode)
        {
            var values = points.Select(p => X * p.X + Y * p.Y).ToArray();
            if (values.Length == 0 || values.Any(v => double.IsNaN(v) || double.IsInfinity(v)))
                throw new InvalidOperationException("Invalid annotation body bounds.");
            return mode == "Left / Bottom" ? values.Min() : mode == "Right / Top" ? values.Max() :
                mode == "Center" ? (values.Min() + values.Max()) / 2.0 : throw new InvalidOperationException("Choose Left / Bottom, Right / Top or Center.");
        }
        /// <summary>
        /// Example: with C = 3 and a body maximum of 1 under Right / Top, the shift is 2 along the
        /// normal.
        /// </summary>
        internal double Shift(IEnumerable<Point2> points, string mode) { return C - Value(points, mode); }
        internal bool Same(AlignLine other)
        {
            return other != null && Math.Abs(X - other.X) < 1e-9 && Math.Abs(Y - other.Y) < 1e-9 && Math.Abs(C - other.C) < 1e-7;
        }
    }

    internal sealed class AlignItem
    {
        internal string UniqueId, Category, Name;
        internal long Id;
        /// <summary>
        /// New rows start as Selected with an empty Reason, which the form counts as ready for
        /// alignment.
        /// </summary>
        internal string State = "Selected", Reason = "";
    }
}
