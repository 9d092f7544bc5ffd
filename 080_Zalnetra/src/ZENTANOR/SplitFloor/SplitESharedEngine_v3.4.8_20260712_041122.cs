/*
 * Enums for split curve kinds and how a split line is obtained.
 */
namespace ZENTANOR.SplitFloor
{
    internal enum SplitCurveKind
    {
        Line,
        Arc,
        Ellipse,
        Spline
    }

    internal enum SplitLineMode
    {
        None,
        DrawLine,
        PickLine
    }
}
