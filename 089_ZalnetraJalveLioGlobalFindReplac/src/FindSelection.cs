/*
 * Tracks checked rows by Key rather than by index, together with the index of the last toggled
 * row, which serves as the anchor for Shift ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalnetra.JalveLio.GlobalFindReplace
{
    internal sealed class FindSelection
    {
        internal readonly HashSet<string> Checked = new HashSet<string>(StringComparer.Ordinal);
        private int anchor = -1;
        internal void ResetAnchor() { anchor = -1; }
        internal void Toggle(IList<FindRow> rows, int destination, bool shift)
        {
            if (destination < 0 || destination >= rows.Count || !rows[destination].CanCheck)
                return;
            // The new value comes from the clicked row. With Shift held and an anchor set, every
            // checkable row between the anchor and the clicked row gets that value; for example,
            // anchor 2 and click 5 sets rows 2 to 5.
            bool value = !Checked.Contains(rows[destination].Key);
            int start = shift && anchor >= 0 ? Math.Min(anchor, destination) : destination;
            int end = shift && anchor >= 0 ? Math.Max(anchor, destination) : destination;
            for (int i = start; i <= end; i++)
                if (rows[i].CanCheck)
                {
                    if (value) Checked.Add(rows[i].Key); else Checked.Remove(rows[i].Key);
                }
            anchor = destination;
        }
        internal void All(IEnumerable<FindRow> rows, bool value)
        {
            foreach (FindRow row in rows.Where(r => r.CanCheck))
                if (value) Checked.Add(row.Key); else Checked.Remove(row.Key);
            // Bulk changes clear the anchor, so the next Shift toggle affects only the clicked
            // row.
            anchor = -1;
        }
    }
}
