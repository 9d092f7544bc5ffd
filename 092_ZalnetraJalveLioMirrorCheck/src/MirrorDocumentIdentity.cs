/*
 * Decides whether two Document references denote the same open Revit document. Same accepts direct
 * equality; otherwise it needs matching identity and exactly one open non-linked document carrying
 * that identity.
 */
namespace Zalnetra.JalveLio.MirrorCheck
{
    internal static class MirrorDocumentIdentity
    {
        internal static bool Same(
            Autodesk.Revit.ApplicationServices.Application application,
            Autodesk.Revit.DB.Document expected, Autodesk.Revit.DB.Document active)
        {
            // A null or invalidated document never matches.
            if (expected == null || active == null || !expected.IsValidObject || !active.IsValidObject) return false;

            if (ReferenceEquals(expected, active) || expected.Equals(active)) return true;
            // Fast rejection before scanning every open document.
            if (!SameIdentity(expected, active)) return false;

            int instances = 0;
            // With two open non-linked documents sharing path, title and unique id, the match is
            // ambiguous and returns false as soon as the second appears.
            foreach (Autodesk.Revit.DB.Document candidate in application.Documents)
                if (candidate.IsValidObject && !candidate.IsLinked && SameIdentity(expected, candidate) &&
                    ++instances > 1) return false;
            return instances == 1;
        }

        private static bool SameIdentity(Autodesk.Revit.DB.Document a, Autodesk.Revit.DB.Document b)
        {
            if (a.IsFamilyDocument != b.IsFamilyDocument || a.IsLinked != b.IsLinked ||
                !string.Equals(a.PathName, b.PathName, System.StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(a.Title, b.Title, System.StringComparison.Ordinal)) return false;
            // Family documents compare their owner family, and projects compare their project
            // information element.
            Autodesk.Revit.DB.Element left = a.IsFamilyDocument ? a.OwnerFamily : a.ProjectInformation;
            Autodesk.Revit.DB.Element right = b.IsFamilyDocument ? b.OwnerFamily : b.ProjectInformation;
            // An empty UniqueId never counts as a match, even when both sides are empty.
            return left != null && right != null && !string.IsNullOrEmpty(left.UniqueId) &&
                string.Equals(left.UniqueId, right.UniqueId, System.StringComparison.Ordinal);
        }
    }
}
