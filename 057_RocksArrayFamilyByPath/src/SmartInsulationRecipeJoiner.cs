/*
 * Merges two recipes into one open chain by meeting their closest pair of endpoints. All four
 * endpoint pairings are measured. The best pairing must beat the runner-up by more than the
 * tolerance, otherwise the choice is ambiguous and rejected. The copies are reversed as needed so
 * the meeting ends sit at the end of the left recipe and the start of the right one. A gap wider
 * than the tolerance is closed by trimming or extending two straight terminal segments to their
 * intersection; a smaller gap is closed by snapping. The given corner options become the entry
 * options of the right recipe's first part, and its parts are then appended to the left recipe.
 */
using System;
using System.Linq;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>Connects two recipe model lines, using the closest endpoint pair to choose order and orientation.</summary>
    internal static class SmartInsulationRecipeJoiner
    {
        /// <summary>Joins the closest endpoint pair of <paramref name="first"/> and <paramref name="second"/>.</summary>
        public static SmartInsulationRecipe Join(
            SmartInsulationRecipe first, SmartInsulationRecipe second, InsulationDrawOptions corner, double tolerance)
        {
            SmartInsulationRecipe left = first.Copy();
            SmartInsulationRecipe right = second.Copy();
            // Uses the recipe-level Path, so only the outer start and end points of each recipe
            // are compared.
            InsulationPoint2[] leftEnds = { left.Path[0], left.Path.Last() };
            InsulationPoint2[] rightEnds = { right.Path[0], right.Path.Last() };
            int leftIndex = 0, rightIndex = 0;
            // best holds the smallest of the four distances and second2 the second smallest. Each
            // candidate either displaces best, pushing the old best down, or competes for second
            // place.
            double best = double.MaxValue, second2 = double.MaxValue;
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    double distance = (leftEnds[i] - rightEnds[j]).Length;
                    // Example: distances 1, 5, 2 and 8 in loop order leave best = 1 and second2 =
                    // 2, a margin of 1.
                    if (distance < best)
                    {
                        second2 = best;
                        best = distance;
                        leftIndex = i;
                        rightIndex = j;
                    }
                    else
                    {
                        second2 = Math.Min(second2, distance);
                    }
                }
            }
            // A margin at or below the tolerance means two pairings are practically equally close,
            // so no pairing is chosen.
            if (second2 - best <= tolerance)
            {
                throw new ArgumentException("More than one endpoint pair is equally close. Trim the intended ends nearer to one another first.");
            }
            // Index 0 means the left recipe's start is the meeting end. Reversing it moves that
            // point to the end.
            if (leftIndex == 0)
            {
                left = Reverse(left);
            }
            // Index 1 means the right recipe's end is the meeting end. Reversing it moves that
            // point to the start.
            if (rightIndex == 1)
            {
                right = Reverse(right);
            }
            InsulationRecipePart firstPart = left.Parts.Last();
            InsulationRecipePart secondPart = right.Parts[0];
            InsulationPoint2 joint = firstPart.Path.Last();
            InsulationPoint2 delta = joint - secondPart.Path[0];
            if (delta.Length > tolerance)
            {
                // Trim or extend is only computed for two-point parts, whose single direction
                // defines a line.
                if (firstPart.Path.Count != 2 || secondPart.Path.Count != 2)
                {
                    throw new ArgumentException("Curved terminal parts must meet before joining; automatic trim/extend currently supports straight terminal parts.");
                }
                InsulationPoint2 firstDirection = (joint - firstPart.Path[0]).Normalized();
                InsulationPoint2 secondDirection = (secondPart.Path[1] - secondPart.Path[0]).Normalized();
                // For unit directions the cross product is the sine of the angle between them, so
                // a near-zero value means near-parallel lines.
                double cross = InsulationPoint2.Cross(firstDirection, secondDirection);
                if (Math.Abs(cross) < 1e-6)
                {
                    throw new ArgumentException("The selected terminal lines are parallel and do not meet.");
                }
                // Solves joint + s·d1 = p0 + u·d2 for s. Example: the first part runs (0,0)→(4,0)
                // and the second (6,1)→(6,5). Then d1 = (1,0), d2 = (0,1), cross = 1 and
                // Cross((2,1), d2) = 2, giving corrected = (6,0).
                InsulationPoint2 corrected = joint + firstDirection * (InsulationPoint2.Cross(secondPart.Path[0] - joint, secondDirection) / cross);
                InsulationPoint2 firstChange = corrected - firstPart.Path[0];
                InsulationPoint2 secondChange = secondPart.Path[1] - corrected;
                // The corrected point must stay ahead of the first part's start and behind the
                // second part's end, along their own directions. Otherwise a segment would flip or
                // shrink to nothing. In the example the dot products are 6 and 5, so the join is
                // accepted.
                if (firstChange.X * firstDirection.X + firstChange.Y * firstDirection.Y <= tolerance || secondChange.X * secondDirection.X + secondChange.Y * secondDirection.Y <= tolerance)
                {
                    throw new ArgumentException("The intersection would reverse or remove a terminal part. Trim the intended ends before joining.");
                }
                firstPart.Path[firstPart.Path.Count - 1] = corrected;
                secondPart.Path[0] = corrected;
            }
            else
            {
                // Snapping makes the two parts share an exact point, which the profile's
                // connectivity check requires.
                secondPart.Path[0] = joint;
            }
            // The profile reads a part's entry options at the vertex where that part begins, so
            // these options shape the corner at the new joint.
            secondPart.EntryOptions = corner.Copy();
            left.Parts.AddRange(right.Parts);
            return left;
        }

        /// <summary>
        /// Thin wrapper over the recipe's own Reversed.
        /// </summary>
        private static SmartInsulationRecipe Reverse(SmartInsulationRecipe recipe)
        {
            return recipe.Reversed();
        }
    }
}
