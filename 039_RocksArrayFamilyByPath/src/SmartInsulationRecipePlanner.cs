/*
 * Describes insulation recipes as ordered parts, each a point path with a type id and side
 * options, and rebuilds them from loose parts. Assemble first groups the part paths into chains
 * with SmartInsulationChains.Join. It then walks each chain from its first point, picking the
 * unused part whose start or end meets the current point and flipping that part when it matched at
 * its end. Reversing a part flips both its path and its side.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rocks.ArrayFamilyByPath;

internal sealed class InsulationDrawOptions
{
    public InsulationLocation Location;
    public InsulationCorner Corner;
    /// <summary>
    /// Copies all three fields into a new instance, so the copy can be edited without touching the
    /// source.
    /// </summary>
    public InsulationDrawOptions Copy()
    {
        return new InsulationDrawOptions
        {
            Location = Location, Corner = Corner,
            RadiusMillimeters = RadiusMillimeters
        };
    }
    public double RadiusMillimeters = 100;
}

internal sealed class InsulationRecipePart
{
    public string TypeId;
    public IList<InsulationPoint2> Path;
    /// <summary>
    /// Options for the join with the preceding part; Assemble and Reversed fill it for every part
    /// after the first, and Reversed clears it on the first.
    /// </summary>
    public InsulationDrawOptions EntryOptions;
    public InsulationDrawOptions Options = new InsulationDrawOptions();
    public int CaptureOrder;
    public InsulationRecipePart Copy(bool reverse)
    {
        List<InsulationPoint2> points = Path.ToList();
        InsulationDrawOptions options = Options.Copy();
        if (reverse)
        {
            points.Reverse();
            // Negating the integer value swaps the side, because left and right trade places when
            // the path runs the other way.
            options.Location = (InsulationLocation)(-(int)options.Location);
        }
        return new InsulationRecipePart
        {
            TypeId = TypeId, Path = points, Options = options,
            EntryOptions = EntryOptions == null ? null : EntryOptions.Copy(),
            CaptureOrder = CaptureOrder
        };
    }
}

internal sealed class SmartInsulationRecipe
{
    public readonly List<InsulationRecipePart> Parts = new List<InsulationRecipePart>();
    public IEnumerable<string> TypeIds
    {
        get { return Parts.Select(p => p.TypeId).Distinct(); }
    }
    public IList<InsulationPoint2> Path
    {
        get
        {
            List<InsulationPoint2> points = new List<InsulationPoint2>();
            foreach (InsulationRecipePart part in Parts)
                foreach (InsulationPoint2 point in part.Path)
                {
                    // A point within 1e-9 of the previous one, such as a joint repeated at the
                    // start of the next part, is dropped.
                    if (points.Count == 0 || (points[points.Count - 1] - point).Length > 1e-9)
                        points.Add(point);
                }
            return points;
        }
    }

    public SmartInsulationRecipe Copy()
    {
        SmartInsulationRecipe copy = new SmartInsulationRecipe();
        copy.Parts.AddRange(Parts.Select(p => p.Copy(false)));
        return copy;
    }

    // Reversing changes the numeric side sign. Options bound to a boundary
    // remain at that boundary, which is why this is not LINQ-only: each moved
    // boundary receives an explicit copy of the caller's exposed options.
    public SmartInsulationRecipe Reversed()
    {
        SmartInsulationRecipe result = new SmartInsulationRecipe();
        result.Parts.AddRange(Parts.AsEnumerable().Reverse().Select(p => p.Copy(true)));
        // The new first part enters from nothing, so it has no entry options. For example, A, B, C
        // become C', B', A'; B' takes C's entry options from the B–C join, and A' takes B's from
        // the A–B join, falling back to that part's own Options.
        result.Parts[0].EntryOptions = null;
        for (int count = 1; count < result.Parts.Count; count++)
        {
            InsulationRecipePart originalNext = Parts[Parts.Count - count];
            result.Parts[count].EntryOptions =
                (originalNext.EntryOptions ?? originalNext.Options).Copy();
        }
        return result;
    }

    public static IList<SmartInsulationRecipe> Assemble(
        IList<InsulationRecipePart> input, double tolerance)
    {
        List<IList<InsulationPoint2>> spines =
            input.Select(p => p.Path).ToList();
        // Join rejects branching ends and parts with fewer than two points before any matching
        // happens.
        IList<IList<InsulationPoint2>> chains = SmartInsulationChains.Join(spines, tolerance);
        List<SmartInsulationRecipe> recipes = new List<SmartInsulationRecipe>();
        HashSet<int> used = new HashSet<int>();
        Dictionary<string, List<int>> endpointBuckets = new Dictionary<string, List<int>>();
        // Each part is listed under the cells of both its ends; the search below also checks the
        // eight neighbouring cells, the same way Join's grid does.
        for (int i = 0; i < input.Count; i++)
            foreach (InsulationPoint2 endpoint in new[] { input[i].Path[0], input[i].Path.Last() })
            {
                string key = Bucket(endpoint, tolerance, 0, 0);
                List<int> indexes;
                if (!endpointBuckets.TryGetValue(key, out indexes))
                {
                    indexes = new List<int>();
                    endpointBuckets.Add(key, indexes);
                }
                indexes.Add(i);
            }
        foreach (IList<InsulationPoint2> spine in chains)
        {
            SmartInsulationRecipe recipe = new SmartInsulationRecipe();
            InsulationPoint2 cursor = spine[0];
            while (true)
            {
                int next = -1;
                bool reversed = false;
                for (int dx = -1; dx <= 1 && next < 0; dx++)
                    for (int dy = -1; dy <= 1 && next < 0; dy++)
                    {
                        List<int> indexes;
                        if (!endpointBuckets.TryGetValue(Bucket(cursor, tolerance, dx, dy), out indexes))
                            continue;
                        foreach (int candidate in indexes)
                        {
                            // Each candidate's start is tried before its end, so a part is
                            // reversed only when its start does not match but its end does.
                            if (used.Contains(candidate)) continue;
                            if ((input[candidate].Path[0] - cursor).Length <= tolerance)
                            { next = candidate; break; }
                            if ((input[candidate].Path[input[candidate].Path.Count - 1] - cursor).Length <= tolerance)
                            { next = candidate; reversed = true; break; }
                        }
                    }
                if (next < 0) break;
                InsulationRecipePart part = input[next].Copy(reversed);
                if (recipe.Parts.Count > 0)
                {
                    InsulationRecipePart previous = recipe.Parts[recipe.Parts.Count - 1];
                    // The join's options come from whichever of the two parts has the higher
                    // CaptureOrder; on a tie, the incoming part's own options win.
                    InsulationDrawOptions ownedBy = part.CaptureOrder >= previous.CaptureOrder
                        ? part.Options : previous.Options;
                    part.EntryOptions = ownedBy.Copy();
                }
                recipe.Parts.Add(part);
                used.Add(next);
                // The walk follows endpoint matches from the spine's first point, not the spine's
                // own points, and stops when no unused part touches the cursor.
                cursor = part.Path[part.Path.Count - 1];
            }
            if (recipe.Parts.Count > 0)
                recipes.Add(recipe);
        }
        // Every input part must be reached from some chain start; any part left over raises an
        // error.
        if (used.Count != input.Count)
            throw new ArgumentException("Some recipe parts could not be connected.");
        return recipes;
    }

    private static string Bucket(
        InsulationPoint2 point, double tolerance, int dx, int dy)
    {
        // Uses the same cell scheme as Join's grid, shifted by dx and dy; with tolerance 0.5, the
        // point (1.2, -0.1) and shift (1, 0) give 3:-1.
        return ((long)Math.Floor(point.X / tolerance) + dx) + ":" +
               ((long)Math.Floor(point.Y / tolerance) + dy);
    }
}
