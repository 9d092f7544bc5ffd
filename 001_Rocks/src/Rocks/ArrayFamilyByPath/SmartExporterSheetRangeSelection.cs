/*
 * Computes the contiguous, inclusive run of row indices between an anchor row and a clicked row,
 * in either direction, as used for shift-click range selection.
 */
using System;
using System.Collections.Generic;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Pure DataGrid-style range selection used by the sheet preview.
    /// </summary>
    internal static class SmartExporterSheetRangeSelection
    {
        /// <summary>
        /// For example, itemCount 10, anchor 5 and target 2 give [2, 3, 4, 5]. Only a negative
        /// count throws.
        /// </summary>
        internal static IList<int> GetInclusiveIndices(int itemCount, int anchorIndex, int targetIndex)
        {
            if (itemCount < 0)
            {
                throw new ArgumentOutOfRangeException("itemCount");
            }
            // Any index outside 0..itemCount-1 gives an empty list, so with itemCount 0 every call
            // is empty.
            if (anchorIndex < 0 || targetIndex < 0 || anchorIndex >= itemCount || targetIndex >= itemCount)
            {
                return new int[0];
            }

            int start = Math.Min(anchorIndex, targetIndex);
            int end = Math.Max(anchorIndex, targetIndex);
            List<int> indices = new List<int>(end - start + 1);
            for (int index = start; index <= end; index++)
            {
                indices.Add(index);
            }
            return indices.AsReadOnly();
        }
    }
}
