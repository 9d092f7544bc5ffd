/*
 * Declares two enums: the array spacing methods, and the kinds of selection or run request,
 * starting with None.
 */
namespace Rocks.ArrayFamilyByPath
{
    internal enum ArrayMethod
    {
        ByCount,
        ByDistance
    }

    internal enum ArraySelectionRequest
    {
        None,
        SourceElement,
        PathElement,
        SourceCurrent,
        SourceArea,
        PathChain,
        PathCurrent,
        PathArea,
        Run
    }
}
