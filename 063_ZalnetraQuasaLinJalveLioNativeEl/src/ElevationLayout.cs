/*
 * Holds small 2D value types and pure helpers for placing tag bodies. It covers a label text
 * filter, rectangle validity checks, overlap tests with clearance, and tag body size and offset
 * measured from the tag head. Rect2 stores Left, Bottom, Right and Top, and counts as valid only
 * when Right exceeds Left and Top exceeds Bottom.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Zalnetra.QuasaLin.JalveLioNative.ElevationTags {
    internal struct Point2 {
        internal readonly double X, Y;
        internal Point2(double x, double y) { X = x; Y = y; }
    }

    internal struct Rect2 {
        internal readonly double Left, Bottom, Right, Top;
        internal Rect2(double left, double bottom, double right, double top) {
            Left = left; Bottom = bottom; Right = right; Top = top;
        }
    }

    internal struct TagBodyMetrics {
        internal readonly double Width, Height, OffsetX, OffsetY;
        internal TagBodyMetrics(double width, double height, double offsetX, double offsetY) {
            Width = width; Height = height; OffsetX = offsetX; OffsetY = offsetY;
        }
    }

    internal static class ElevationLayout {
        /// <summary>
        /// NFKC-normalizes the text, removes format characters such as zero-width joiners, and
        /// trims it. It rejects empty text and any text holding '?' or the Arabic question mark,
        /// then requires at least one letter or digit. Examples: "A-1" passes, "12?" fails, and
        /// "--" fails.
        /// </summary>
        internal static bool ValidText(object value) {
            if (value == null) return false;
            string text = Convert.ToString(value, CultureInfo.InvariantCulture)
                .Normalize(NormalizationForm.FormKC);
            var builder = new StringBuilder(text.Length);
            foreach (char c in text)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.Format) builder.Append(c);
            text = builder.ToString().Trim();
            if (text.Length == 0) return false;
            foreach (char c in text) if (c == '?' || c == '؟') return false;
            foreach (char c in text) if (char.IsLetterOrDigit(c)) return true;
            return false;
        }

        /// <summary>
        /// A valid rectangle has all four values finite and a width and height above zero.
        /// </summary>
        internal static bool GoodRect(Rect2 rect) {
            return !double.IsNaN(rect.Left) && !double.IsNaN(rect.Bottom) &&
                !double.IsNaN(rect.Right) && !double.IsNaN(rect.Top) &&
                !double.IsInfinity(rect.Left) && !double.IsInfinity(rect.Bottom) &&
                !double.IsInfinity(rect.Right) && !double.IsInfinity(rect.Top) &&
                rect.Right > rect.Left && rect.Top > rect.Bottom;
        }

        /// <summary>
        /// The rectangles are compared as if padded by clearance. The 1e-9 term makes edges exactly
        /// clearance apart count as not overlapping. Example: first.Left 5 and second.Right 4 with
        /// clearance 1 tests 5 &lt; 5 - 1e-9, which is false, so they do not overlap.
        /// </summary>
        internal static bool Overlaps(Rect2 first, Rect2 second, double clearance) {
            return first.Left < second.Right + clearance - 1e-9 &&
                first.Right > second.Left - clearance + 1e-9 &&
                first.Bottom < second.Top + clearance - 1e-9 &&
                first.Top > second.Bottom - clearance + 1e-9;
        }

        internal static bool FreeOf(Rect2 rect, IEnumerable<Rect2> obstacles, double clearance) {
            // An invalid rectangle is never free, whatever the obstacles are.
            if (!GoodRect(rect)) return false;
            foreach (Rect2 obstacle in obstacles)
                if (Overlaps(rect, obstacle, clearance)) return false;
            return true;
        }

        /// <summary>
        /// Offsets run from the head to the body's centre. Example: rect (0,0,4,2) with head (1,1)
        /// gives width 4, height 2 and offset (1,0). Invalid bounds throw.
        /// </summary>
        internal static TagBodyMetrics BodyMetrics(Rect2 rect, Point2 head) {
            if (!GoodRect(rect)) throw new ArgumentException(
                "The tag body has no reliable bounds.");
            return new TagBodyMetrics(rect.Right - rect.Left, rect.Top - rect.Bottom,
                (rect.Left + rect.Right) * 0.5 - head.X,
                (rect.Bottom + rect.Top) * 0.5 - head.Y);
        }

        /// <summary>
        /// Gives the axis-aligned box of a segment, padded on every side by halfWidth. Example:
        /// (0,0) to (3,4) with halfWidth 0.5 gives (-0.5,-0.5,3.5,4.5). For a diagonal segment this
        /// covers more than the stroke itself.
        /// </summary>
        internal static Rect2 SegmentBox(Point2 first, Point2 second, double halfWidth) {
            return new Rect2(Math.Min(first.X, second.X) - halfWidth,
                Math.Min(first.Y, second.Y) - halfWidth,
                Math.Max(first.X, second.X) + halfWidth,
                Math.Max(first.Y, second.Y) + halfWidth);
        }
    }
}
