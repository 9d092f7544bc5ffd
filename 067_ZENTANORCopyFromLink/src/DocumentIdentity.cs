/*
 * Treats two documents as identical only when both are non-null and Equals agrees.
 */
namespace ZENTANOR.CopyFromLink;

using Autodesk.Revit.DB;

internal static class DocumentIdentity
{
    public static bool Same(Document? first, Document? second)
    {
        return first is not null && second is not null && first.Equals(second);
    }
}
