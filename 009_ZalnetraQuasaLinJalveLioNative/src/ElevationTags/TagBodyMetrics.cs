/*
 * Carries four readonly doubles, a width, a height and an X and a Y offset, which are set once by
 * the constructor and never change afterwards.
 */
namespace Zalnetra.QuasaLin.JalveLioNative.ElevationTags
{
    internal struct TagBodyMetrics
    {
        internal readonly double Width;
        internal readonly double Height;
        internal readonly double OffsetX;
        internal readonly double OffsetY;

        internal TagBodyMetrics(double width, double height, double offsetX, double offsetY)
        { Width = width; Height = height; OffsetX = offsetX; OffsetY = offsetY; }
    }
}
