/*
 * Names three request kinds: applying, refreshing and parsing a number.
 */
namespace ZENTANOR.FilterSelectionPlus.Revit
{
    internal enum FilterSelectionRequestKind
    {
        Apply,
        Refresh,
        ParseNumber
    }
}
