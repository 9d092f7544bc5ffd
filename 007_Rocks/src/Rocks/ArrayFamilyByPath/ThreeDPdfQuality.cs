/*
 * Names three geometry detail levels for 3D PDF export, numbered 0 to 2.
 */
namespace Rocks.ArrayFamilyByPath
{
    internal enum ThreeDPdfQuality
    {
        Balanced = 0,
        Detailed = 1,
        Maximum = 2
    }
}
