/*
 * Compares two Revit documents, returning false when either is null or invalid, or when the
 * comparison throws.
 */
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    internal static class SmartInsulationDocumentIdentity
    {
        public static bool Matches(Document expected, Document active)
        {
            if (expected == null || active == null)
                return false;
            try { return expected.IsValidObject && active.IsValidObject && expected.Equals(active); }
            catch { return false; }
        }
    }
}
