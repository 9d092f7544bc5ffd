/*
 * Sorts datum names in natural order and spaces their heads along one axis. CompareNames orders
 * names by comparing digit runs as numbers and letters without regard to case. Arrange uses that
 * name order to place heads one after another, each pair separated by the sum of their radii plus
 * a gap.
 */
namespace Zalnetra.LevelBubbleControl
{
    internal static class DatumSpacing
    {
        internal static int CompareNames(string left, string right)
        {
            left = left ?? ""; right = right ?? "";
            int l = 0, r = 0;
            while (l < left.Length && r < right.Length)
            {
                if (char.IsDigit(left[l]) && char.IsDigit(right[r]))
                {
                    int lEnd = l, rEnd = r;
                    while (lEnd < left.Length && char.IsDigit(left[lEnd])) lEnd++;
                    while (rEnd < right.Length && char.IsDigit(right[rEnd])) rEnd++;
                    while (l < lEnd - 1 && char.GetNumericValue(left[l]) == 0) l++;
                    while (r < rEnd - 1 && char.GetNumericValue(right[r]) == 0) r++;
                    if (lEnd - l != rEnd - r) return (lEnd - l).CompareTo(rEnd - r);
                    while (l < lEnd) { int result = char.GetNumericValue(left[l++]).CompareTo(char.GetNumericValue(right[r++])); if (result != 0) return result; }
                }
                else { int result = char.ToUpperInvariant(left[l++]).CompareTo(char.ToUpperInvariant(right[r++])); if (result != 0) return result; }
            }
            // When one name is a prefix of the other, the shorter name comes first. "L007" and
            // "L7" compare equal.
            return (left.Length - l).CompareTo(right.Length - r);
        }

        internal static double[] Arrange(string[] names, double[] positions, double[] radii, double gap)
        {
            if (names.Length != positions.Length || radii.Length != positions.Length || positions.Length < 2 || gap < 0)
                throw new System.ArgumentException("Invalid head group.");
            int[] order = new int[names.Length];
            for (int index = 0; index < order.Length; index++) order[index] = index;
            // Index breaks ties, so equal names keep a fixed order.
            System.Array.Sort(order, (a, b) => { int result = CompareNames(names[a], names[b]); return result == 0 ? a.CompareTo(b) : result; });
            double original = 0;
            for (int index = 1; index < order.Length; index++) original += positions[order[index]] - positions[order[0]];
            // If the heads sit mostly at lower coordinates than the first name, the layout runs in
            // the negative direction, which keeps the name order's sense along the axis.
            double direction = original < -0.000000001 ? -1 : 1;
            // The head at middle keeps its position: the first head with two names, otherwise the
            // second. For example, names A, B and C at 0, 5 and 9 with radius 1 and gap 0.5 give a
            // direction of +1. B stays at 5, A moves to 2.5 and C moves to 7.5.
            int middle = order.Length == 2 ? 0 : 1;
            double[] arranged = (double[])positions.Clone();
            for (int index = middle - 1; index >= 0; index--) arranged[order[index]] = arranged[order[index + 1]] - direction * (radii[order[index]] + radii[order[index + 1]] + gap);
            for (int index = middle + 1; index < order.Length; index++) arranged[order[index]] = arranged[order[index - 1]] + direction * (radii[order[index]] + radii[order[index - 1]] + gap);
            return arranged;
        }
    }
}
