/*
 * Decides whether two Revit documents are the same model. Both must be non-null and valid, and the
 * same object matches at once. Otherwise trimmed paths are compared ignoring case, and hash code
 * and exact title decide only when both paths are empty.
 */
using System;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    internal static class SmartExporterDocumentIdentity
    {
        public static bool Matches( Document expected, Document active )
        {
            if( expected == null || active == null || !expected.IsValidObject || !active.IsValidObject ) return false;
            if( object.ReferenceEquals( expected, active ) ) return true;
            string expectedPath = ( expected.PathName ?? string.Empty ).Trim();
            string activePath = ( active.PathName ?? string.Empty ).Trim();
            // If either path is non-empty, both must be non-empty and equal, so a saved model
            // never matches an unsaved one.
            if( expectedPath.Length != 0 || activePath.Length != 0 )
                return expectedPath.Length != 0
                    && activePath.Length != 0
                    && string.Equals( expectedPath, activePath, StringComparison.OrdinalIgnoreCase );
            return expected.GetHashCode() == active.GetHashCode()
                && string.Equals( expected.Title, active.Title, StringComparison.Ordinal );
        }
    }
}
