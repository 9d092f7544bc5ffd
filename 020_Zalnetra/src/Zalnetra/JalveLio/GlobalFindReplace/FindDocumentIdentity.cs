/*
 * Two Revit documents count as the same only when both are non-null, still valid and equal.
 */
using Autodesk.Revit.DB;

namespace Zalnetra.JalveLio.GlobalFindReplace
{
    internal static class FindDocumentIdentity
    {
        internal static bool Same(Document left, Document right)
        {
            return left != null && right != null && left.IsValidObject && right.IsValidObject && left.Equals(right);
        }
    }
}
