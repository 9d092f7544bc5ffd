/*
 * Compares two saved view-settings signatures, each a '|'-separated list of text entries, and
 * returns the name of the first setting that differs, or null when none does. ChangedSetting
 * checks fixed positions in order: the flags, then optionally camera and crop geometry, then the
 * template, style, detail and section-box entries, then a variable tail of category and filter
 * entries. Geometric entries are "x,y,z" strings that Vector parses with the invariant culture and
 * compares with small absolute tolerances.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Zalnetra.JalveLio.Animation {
    internal static class FrameFence {
        const double PositionTolerance = 1e-6, DirectionTolerance = 1e-8;
        internal static string ChangedSetting(string expected, string current, bool requireOutputFrame) {
            string[] a = Parts(expected), b = Parts(current);
            // With fewer than 16 entries the fixed header is incomplete, so the comparison stops
            // before any index can go out of range.
            if (a.Length < 16 || b.Length < 16) return "saved scene settings";
            if (a[0] != b[0]) return "projection type";
            if (a[1] != b[1]) return "crop activation";
            // Camera and crop geometry are checked only when requireOutputFrame is set. The crop
            // box is checked only while crop is "True", and its depth axis only when entry 0 is
            // "True".
            if (requireOutputFrame && !SameCamera(a, b)) return "camera orientation or position";
            if (requireOutputFrame && a[1] == "True" && !SameBox(a, b, 6, a[0] == "True")) return "crop bounds";
            if (a[12] != b[12]) return "view template";
            if (a[13] != b[13]) return "visual style";
            if (a[14] != b[14]) return "detail level";
            if (a[15] != b[15]) return "section box activation";
            // When the section box is on, entries 16 to 21 hold its geometry and the visibility
            // tail starts at 22; otherwise the tail starts at 16.
            int start = a[15] == "True" ? 22 : 16;
            if (a.Length < start || b.Length < start) return "saved scene settings";
            if (start == 22 && !SameBox(a, b, 16, true)) return "section box bounds";
            if (!SameVisibility(a, b, start, "category=", true)) return "category visibility";
            if (!SameVisibility(a, b, start, "filter=", false)) return "view filters";
            return null;
        }
        static string[] Parts(string signature) { return (signature ?? "").Split('|'); }
        /// <summary>
        /// Compares, in order, the entries carrying prefix. For categories only entries ending in
        /// ",True" count, so other category entries may change freely.
        /// </summary>
        static bool SameVisibility(string[] before, string[] after, int start, string prefix, bool hiddenCategoriesOnly = false) {
            Func<string, bool> visible = x => x.StartsWith(prefix, StringComparison.Ordinal) && (!hiddenCategoriesOnly || x.EndsWith(",True", StringComparison.Ordinal));
            return before.Skip(start).Where(visible).SequenceEqual(after.Skip(start).Where(visible));
        }
        /// <summary>
        /// Directions in entries 4 and 5 must match within 1e-8. When entry 0 is "True" the
        /// position must stay put; otherwise the camera may slide along entry 5. The component of
        /// its move along that axis is removed and the rest must vanish. Example: with forward
        /// (0,0,2), a move of (0,0,5) gives fraction 10/4 = 2.5 and leaves (0,0,0), so it passes; a
        /// move of (1,0,0) fails.
        /// </summary>
        static bool SameCamera(string[] before, string[] after) {
            if (!Near(Vector(before[4]), Vector(after[4]), DirectionTolerance) || !Near(Vector(before[5]), Vector(after[5]), DirectionTolerance)) return false;
            double[] inputPosition = Vector(before[3]), result = Vector(after[3]);
            if (before[0] == "True") return Near(inputPosition, result, PositionTolerance);
            double[] forward = Vector(before[5]), translation = new double[] { result[0] - inputPosition[0], result[1] - inputPosition[1], result[2] - inputPosition[2] };
            double fraction = Dot(translation, forward) / Dot(forward, forward);
            for (int axis = 0; axis < 3; axis++) translation[axis] -= fraction * forward[axis];
            return Near(translation, new double[3], PositionTolerance);
        }
        /// <summary>
        /// Entries start and start+1 are the bounds, start+2 is the origin and start+3 to start+5
        /// are the axes. A moved origin is accepted if each bound shifts to compensate: if the
        /// origin moves 2 along the x axis, both x bounds must drop by 2.
        /// </summary>
        static bool SameBox(string[] before, string[] after, int start, bool includeDepth) {
            for (int axis = 0; axis < 3; axis++) {
                double[] direction = Vector(before[start + 3 + axis]);
                if (!Near(direction, Vector(after[start + 3 + axis]), DirectionTolerance)) return false;
                if (axis == 2 && !includeDepth) continue;
                double[] origin = Vector(before[start + 2]), resultOrigin = Vector(after[start + 2]);
                double[] translation = new double[] { resultOrigin[0] - origin[0], resultOrigin[1] - origin[1], resultOrigin[2] - origin[2] };
                double expected = Dot(translation, direction);
                for (int bound = 0; bound < 2; bound++) if (Math.Abs(Vector(before[start + bound])[axis] - Vector(after[start + bound])[axis] - expected) > PositionTolerance) return false;
            }
            return true;
        }
        static double[] Vector(string value) {
            string[] parts = value.Split(',');
            double[] result = new double[3];
            if (parts.Length != 3) throw new FormatException("The scene has invalid frame coordinates.");
            // Malformed or non-finite coordinates throw FormatException rather than counting as a
            // difference.
            for (int i = 0; i < 3; i++) if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out result[i]) || !SceneValidation.Finite(result[i])) throw new FormatException("The scene has invalid frame coordinates.");
            return result;
        }
        static bool Near(double[] a, double[] b, double tolerance) { return a.Zip(b, (x, y) => Math.Abs(x - y) <= tolerance).All(near => near); }
        static double Dot(double[] a, double[] b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }
    }
}
