/*
 * Connects two recipes into one chain. It picks the closest pair of endpoints and orients both
 * recipes so the first ends and the second begins at that pair. It then makes the two terminal
 * parts meet, either by snapping them together or by extending or trimming straight terminal
 * segments to their intersection. The given corner options become the entry options of the second
 * recipe's first part, and that part's parts are appended to the first.
 */
namespace Rocks.ArrayFamilyByPath;

internal static class SmartInsulationRecipeJoiner
{
    public static SmartInsulationRecipe Join(SmartInsulationRecipe first, SmartInsulationRecipe second, InsulationDrawOptions corner, double tolerance)
    {
        var a = first.Copy();
        var b = second.Copy();
        // Index 0 holds a recipe's start point and index 1 its end point.
        var aEnds = new[] { a.Path[0], a.Path[a.Path.Count - 1] };
        var bEnds = new[] { b.Path[0], b.Path[b.Path.Count - 1] };
        int ai = 0, bi = 0;
        var best = double.MaxValue;
        var next = double.MaxValue;
        for (int i = 0; i < 2; i++)
            for (int j = 0; j < 2; j++)
            {
                var distance = (aEnds[i] - bEnds[j]).Length;
                // best and next track the smallest and second-smallest of the four endpoint
                // distances.
                if (distance < best) { next = best; best = distance; ai = i; bi = j; }
                else next = System.Math.Min(next, distance);
            }
        // Ambiguous choices are refused. With distances 5 and 5.05 and a tolerance of 0.1, the
        // join throws instead of guessing.
        if (next - best <= tolerance) throw new System.ArgumentException("More than one endpoint pair is equally close. Trim the intended ends nearer to one another first.");
        // Reversal leaves a's chosen end last and b's chosen end first, so the joint is always a's
        // end meeting b's start.
        if (ai == 0) a = Reverse(a);
        if (bi == 1) b = Reverse(b);
        var lastPart = a.Parts[a.Parts.Count - 1];
        var nextPart = b.Parts[0];
        var joint = lastPart.Path[lastPart.Path.Count - 1];
        var nextStart = nextPart.Path[0];
        if ((joint - nextStart).Length > tolerance)
        {
            // Only two-point terminal parts can be moved to an intersection; curved parts must
            // already meet within tolerance.
            if (lastPart.Path.Count != 2 || nextPart.Path.Count != 2) throw new System.ArgumentException("Curved terminal parts must meet before joining; automatic trim/extend currently supports straight terminal parts.");
            var aDirection = (lastPart.Path[lastPart.Path.Count - 1] - lastPart.Path[0]).Normalized();
            var bDirection = (nextPart.Path[1] - nextStart).Normalized();
            var cross = InsulationPoint2.Cross(aDirection, bDirection);
            if (System.Math.Abs(cross) < 1e-6) throw new System.ArgumentException("The selected terminal lines are parallel and do not meet.");
            // This is the line-line intersection: the distance along aDirection is cross(nextStart
            // - joint, bDirection) / cross(aDirection, bDirection).
            var intersection = joint + aDirection * (InsulationPoint2.Cross(nextStart - joint, bDirection) / cross);
            var beforeJoin = intersection - lastPart.Path[0];
            var afterJoin = nextPart.Path[1] - intersection;
            // The projections check that the intersection lies ahead of a's start and behind b's
            // end. Otherwise moving the endpoints would flip or collapse a segment.
            if (beforeJoin.X * aDirection.X + beforeJoin.Y * aDirection.Y <= tolerance || afterJoin.X * bDirection.X + afterJoin.Y * bDirection.Y <= tolerance) throw new System.ArgumentException("The intersection would reverse or remove a terminal part. Trim the intended ends before joining.");
            lastPart.Path[lastPart.Path.Count - 1] = intersection;
            nextPart.Path[0] = intersection;
        }
        else nextPart.Path[0] = joint;
        // The profile reads EntryOptions for the vertex at a part's start, so this sets how the
        // new joint is cornered.
        nextPart.EntryOptions = corner.Copy();
        a.Parts.AddRange(b.Parts);
        return a;
    }

    private static SmartInsulationRecipe Reverse(SmartInsulationRecipe recipe) => recipe.Reversed();
}
