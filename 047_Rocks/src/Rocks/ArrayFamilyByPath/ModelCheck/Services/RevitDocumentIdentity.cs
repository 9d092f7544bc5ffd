/*
 * Checks that Revit documents are still valid and compares two handles for the same document,
 * turning any exception into false.
 */
using System;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Services
{
    internal static class RevitDocumentIdentity
    {
        public static bool IsLive(Document document)
        {
            try { return document != null && document.IsValidObject; }
            catch { return false; }
        }

        public static bool AreSame(Document first, Document second)
        {
            if (!IsLive(first) || !IsLive(second)) return false;
            if (object.ReferenceEquals(first, second)) return true;

            // Both directions are tried, and a throw from either call yields false.
            try { return first.Equals(second) || second.Equals(first); }
            catch { return false; }
        }
    }
}
