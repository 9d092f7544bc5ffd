using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    /// <summary>The three outputs made per opening type, in creation order.</summary>
    internal enum RequestedViewKind { Plan, Elevation, Section }

    /// <summary>
    /// The scope flags in the scope form's bit order: bit 0 Doors, bit 1 Windows, bit 2 Curtain
    /// Wall Doors, bit 3 Curtain Wall Windows.
    /// </summary>
    [Flags]
    internal enum OpeningScope { None = 0, Doors = 1, Windows = 2, CurtainWallDoors = 4, CurtainWallWindows = 8 }

    /// <summary>The failure levels the transaction policy weighs.</summary>
    public enum FailureLevel { Warning, Error }

    /// <summary>The outcome of one opening type and view kind.</summary>
    internal sealed class ViewCreationResult
    {
        internal string TypeLabel;
        internal RequestedViewKind Kind;
        internal ElementId ViewId;
        internal string Status;
        internal bool Committed;
        internal bool StopProcessing;
        internal string NonBlockingIssues;
        public override string ToString() { return TypeLabel + " | " + Kind + " | " + Status; }
    }

    internal static class CollectionCore
    {
        /// <summary>The scope flag of an instance of the category, in an ordinary or curtain wall.</summary>
        internal static OpeningScope Classify(string category, bool curtain)
        {
            bool door = category == "Doors";
            return curtain ? (door ? OpeningScope.CurtainWallDoors : OpeningScope.CurtainWallWindows)
                : (door ? OpeningScope.Doors : OpeningScope.Windows);
        }

        /// <summary>
        /// The rows a click changes: with Shift and a valid anchor every row from the anchor to the
        /// clicked one, otherwise the clicked row alone.
        /// </summary>
        internal static IEnumerable<int> InclusiveRange(int anchor, int index, int count, bool shift)
        {
            if (!shift || anchor < 0 || anchor >= count) return new[] { index };
            int first = Math.Min(anchor, index), last = Math.Max(anchor, index);
            return Enumerable.Range(first, last - first + 1);
        }
    }

    internal static class TransactionOutcomeCore
    {
        internal static bool IsCommitted(string outcome) { return outcome == "Committed"; }

        /// <summary>
        /// A rolled-back item leaves the model as it was, so the batch goes on; any other outcome
        /// leaves the transaction's state unknown and stops the batch.
        /// </summary>
        internal static bool MustStop(string outcome) { return !IsCommitted(outcome) && outcome != "RolledBack"; }
    }

    internal static class ChoiceFallbackCore
    {
        /// <summary>The saved value while the model still offers it, else null (the caller's default).</summary>
        internal static string AvailableOrDefault(string saved, IEnumerable<string> available)
        {
            return saved != null && available.Contains(saved, StringComparer.Ordinal) ? saved : null;
        }

        /// <summary>
        /// The saved keys the model still offers, in their order; every available key (and select
        /// all) when all was chosen or none of the saved keys is left.
        /// </summary>
        internal static List<string> AvailableSelectionOrAll(IEnumerable<string> saved, IEnumerable<string> available,
            bool selectAll, out bool normalizedSelectAll)
        {
            List<string> all = available.ToList();
            List<string> kept = selectAll ? new List<string>()
                : (saved ?? Enumerable.Empty<string>()).Where(key => all.Contains(key, StringComparer.Ordinal)).Distinct(StringComparer.Ordinal).ToList();
            normalizedSelectAll = selectAll || kept.Count == 0;
            return normalizedSelectAll ? all : kept;
        }
    }
}
