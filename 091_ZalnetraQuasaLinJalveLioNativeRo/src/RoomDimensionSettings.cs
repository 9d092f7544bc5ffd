/*
 * Holds three dimension offsets in feet, which the constructor validates.
 */
using System;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions
{
    internal sealed class RoomDimensionSettings
    {
        internal readonly double Toward, Away, Gap;
        /// <summary>
        /// Each value must be finite and between 1 and 5000 mm after conversion, and toward must be
        /// at least away. For example, toward 10 mm with away 20 mm throws.
        /// </summary>
        internal RoomDimensionSettings(double toward, double away, double gap)
        {
            double minimum = RoomRevitContext.MillimetersToFeet(1.0);
            double maximum = RoomRevitContext.MillimetersToFeet(5000.0);
            foreach (var value in new[] { toward, away, gap })
                if (double.IsNaN(value) || double.IsInfinity(value) || value < minimum || value > maximum)
                    throw new ArgumentException("Dimension offsets must be between 1 and 5000 mm.");
            if (toward < away)
                throw new ArgumentException("The text-toward-wall distance must be at least the text-away distance.");
            Toward = toward; Away = away; Gap = gap;
        }
    }
}
