/*
 * Reports whether Revit documents are still usable and whether two references point to the same
 * document. Any exception from the Revit checks is turned into false, so callers always get a
 * plain answer.
 */
using System;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Services
{
    internal static class RevitDocumentIdentity
    {
        public static bool IsLive(Document document)
        {
            try
            {
                return document != null && document.IsValidObject;
            }
            catch
            {
                return false;
            }
        }

        public static bool AreSame(Document first, Document second)
        {
            if (!IsLive(first) || !IsLive(second))
            {
                return false;
            }

            if (ReferenceEquals(first, second))
            {
                return true;
            }

            try
            {
                // Equals is tried in both directions so either side can confirm the match. Both
                // documents must already be live, so a closed document never matches anything,
                // including itself.
                return first.Equals(second) || second.Equals(first);
            }
            catch
            {
                return false;
            }
        }
    }
}
