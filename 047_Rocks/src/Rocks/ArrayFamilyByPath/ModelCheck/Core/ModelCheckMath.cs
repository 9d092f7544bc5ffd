/*
 * Pure helpers for the check rules. They cover decimal-precision tests in millimetres, direction
 * angles folded to a half turn and compared with the nearest allowed axis, a tiny-length
 * threshold, and invariant-culture formatting for messages. Decimal-place counts are clamped to 0
 * through 6. Angle increments are raised to at least 0.000001 degrees, so zero or negative
 * settings cannot divide by zero.
 */
using System;
using System.Globalization;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Core
{
    internal static class ModelCheckMath
    {
        public static bool HasTooManyDecimals(double value, int allowedDecimalPlaces)
        {
            // Example: 12.3456 with 2 places rounds to 12.35, and the 0.0044 gap exceeds the
            // tolerance, so it is flagged. The tolerance is 0.0001 at 0 places, 0.00001 at 1 place
            // and 0.000001 from 2 places up, which absorbs floating-point noise.
            int allowed = Math.Max(0, Math.Min(6, allowedDecimalPlaces));
            double rounded = Math.Round(value, allowed, MidpointRounding.AwayFromZero);
            double tolerance = Math.Max(0.000001, Math.Pow(10.0, -(allowed + 4)));
            return Math.Abs(value - rounded) > tolerance;
        }

        public static double NormalizeHalfTurnDegrees(double angleDegrees)
        {
            // C# % keeps the sign of the dividend, so -30 stays -30 and the addition makes it 150.
            // Results lie in [0, 180), which treats opposite directions as one axis.
            double normalized = angleDegrees % 180.0;
            if (normalized < 0.0)
            {
                normalized += 180.0;
            }

            return normalized;
        }

        public static double GetAxisDeviationDegrees(double angleDegrees, double incrementDegrees)
        {
            double increment = Math.Max(0.000001, incrementDegrees);
            double normalized = NormalizeHalfTurnDegrees(angleDegrees);
            // Example with 45-degree steps: 179 gives 179/45 ≈ 3.98, which rounds to 4, i.e. 180,
            // and folds to 0. The raw gap of 179 then becomes min(179, 1) = 1 degree, which is why
            // the last line measures the shorter way round. Math.Round rounds halves to even,
            // which only changes which axis GetNearestAxisDegrees reports.
            double nearest = NormalizeHalfTurnDegrees(Math.Round(normalized / increment) * increment);
            double difference = Math.Abs(normalized - nearest) % 180.0;
            return Math.Min(difference, 180.0 - difference);
        }

        public static double GetNearestAxisDegrees(double angleDegrees, double incrementDegrees)
        {
            double increment = Math.Max(0.000001, incrementDegrees);
            double normalized = NormalizeHalfTurnDegrees(angleDegrees);
            return NormalizeHalfTurnDegrees(Math.Round(normalized / increment) * increment);
        }

        public static bool IsOffAxis(double angleDegrees, double incrementDegrees, double toleranceDegrees)
        {
            // The deviation must be strictly greater than the tolerance; a negative tolerance is
            // treated as 0.
            return GetAxisDeviationDegrees(angleDegrees, incrementDegrees) > Math.Max(0.0, toleranceDegrees);
        }

        public static bool IsTinyLength(double lengthMillimeters, double thresholdMillimeters)
        {
            // Strict less-than, so a length equal to the threshold is not tiny; a negative
            // threshold becomes 0.
            return lengthMillimeters < Math.Max(0.0, thresholdMillimeters);
        }

        public static double GetZalnetraStepMillimeters(int decimalPlaces)
        {
            // Example: 2 places gives 0.01, and 0 places gives 1.
            int places = Math.Max(0, Math.Min(6, decimalPlaces));
            return Math.Pow(10.0, -places);
        }

        public static double GetNearestAllowedMillimeters(double value, int decimalPlaces)
        {
            int places = Math.Max(0, Math.Min(6, decimalPlaces));
            // AwayFromZero rounding: 2.5 at 0 places gives 3, and -2.5 gives -3.
            return Math.Round(value, places, MidpointRounding.AwayFromZero);
        }

        public static string FormatZalnetraMillimeters(int decimalPlaces)
        {
            int places = Math.Max(0, Math.Min(6, decimalPlaces));
            double stepMillimeters = GetZalnetraStepMillimeters(places);
            // Example: 2 places formats 0.01 as "0.01 mm", and 0 places gives "1 mm".
            string format = places == 0 ? "0" : "0." + new string('0', places);
            return stepMillimeters.ToString(format, CultureInfo.InvariantCulture) + " mm";
        }

        /// <summary>
        /// Formats an original model value for user-facing message text. Six significant fractional
        /// digits are enough to distinguish real sub-millimeter geometry without implying a zalnetra
        /// level that Revit may have rounded away.
        /// </summary>
        public static string FormatReadableMillimeters(double value)
        {
            // Each # digit drops trailing zeros, so 12.5 prints as "12.5 mm". The invariant
            // culture keeps a period as the decimal separator.
            return value.ToString("0.######", CultureInfo.InvariantCulture) + " mm";
        }

        /// <summary>
        /// Formats a coordinate/length value with up to twelve fractional digits.
        /// </summary>
        public static string FormatMillimeters(double value)
        {
            return value.ToString("0.############", CultureInfo.InvariantCulture) + " mm";
        }

        public static string FormatDegrees(double value)
        {
            return value.ToString("0.######", CultureInfo.InvariantCulture) + "°";
        }
    }
}
