/*
 * Compares two Revit documents for identity, answering false whenever either is null or no longer
 * valid.
 */
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    internal static class SmartInsulationDocumentIdentity
    {
        public static bool Matches(Document expected, Document active)
        {
            if (expected == null || active == null)
            {
                return false;
            }

            try
            {
                // IsValidObject is checked first, so Equals only runs on two documents that are
                // still valid.
                return expected.IsValidObject
                    && active.IsValidObject
                    && expected.Equals(active);
            }
            catch
            {
                return false;
            }
        }
    }
}
