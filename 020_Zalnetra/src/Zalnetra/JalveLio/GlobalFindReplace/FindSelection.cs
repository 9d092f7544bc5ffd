/*
 * Tracks checked rows by Key and keeps the last toggled row index as an anchor for Shift ranges.
 * Toggle gives every checkable row in the range the opposite of the destination's current state.
 * All sets every checkable row and clears the anchor.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Zalnetra.JalveLio.GlobalFindReplace
{
    internal sealed class FindSelection
    {
        internal readonly HashSet<string> Checked = new HashSet<string>(StringComparer.Ordinal);
        private int anchor = -1;

        internal void ResetAnchor()
        {
            anchor = -1;
        }

        internal void Toggle(System.Collections.Generic.IList<FindRow> rows, int destination, bool shift)
        {
            if (destination < 0 || destination >= rows.Count || !rows[destination].CanCheck)
                return;
            bool value = !Checked.Contains(rows[destination].Key);
            // Example: with the anchor at 2 and unchecked row 5, a Shift toggle checks the
            // checkable rows from 2 to 5.
            int first = shift && anchor >= 0 ? Math.Min(anchor, destination) : destination;
            int last = shift && anchor >= 0 ? Math.Max(anchor, destination) : destination;
            for (int i = first; i <= last; i++)
                if (rows[i].CanCheck)
                { if (value) Checked.Add(rows[i].Key); else Checked.Remove(rows[i].Key); }
            anchor = destination;
        }

        internal void All(IEnumerable<FindRow> rows, bool value)
        {
            foreach (FindRow row in rows.Where(r => r.CanCheck))
                if (value) Checked.Add(row.Key); else Checked.Remove(row.Key);
            anchor = -1;
        }
    }
}
