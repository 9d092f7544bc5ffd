/*
 * Fixed string rules that decide which modes and scopes are accepted, and which queue items each
 * stage still needs to handle.
 */
using Autodesk.Revit.DB;
using System.Windows.Forms;

namespace Zalnetra.InPlaceFamilies {
    internal static class ReFamilyQueue {
        internal static bool SupportsMode(string mode) {
            return mode == "Assembly" || mode == "Independent";
        }
        internal static bool SupportsScope(string scope) {
            return scope == "Selected" || scope == "All in Current View" ||
                scope == "Whole Project";
        }
        internal static bool CanRequestDeletion(string status) {
            return status == "Created" || status == "Passed";
        }
        internal static bool OpenReviewAfter(string stage) {
            return stage == "Check";
        }
        /// <summary>
        /// Pauses only in the Create stage, when two consecutive values are equal and non-empty.
        /// </summary>
        internal static bool PauseForRepeatedFailure(string stage,
            string previous, string current) {
            return stage == "Create" && !string.IsNullOrEmpty(current) &&
                previous == current;
        }
        /// <summary>
        /// An item that has already been attempted is never needed again. In Create, a Pending or
        /// Failed item is needed. In Check, any item not Deleted is needed. In Delete, only a
        /// Created or Passed item is needed. Other stages need nothing.
        /// </summary>
        internal static bool Needs(string stage, string status, bool attempted) {
            if (attempted) return false;
            return stage == "Create" ? status == "Pending" || status ==
                "Failed" : stage == "Check" ? status != "Deleted" :
                stage == "Delete" && CanRequestDeletion(status);
        }
    }
}
