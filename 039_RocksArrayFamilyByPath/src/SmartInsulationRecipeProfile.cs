/*
 * Turns a recipe into a sampled centreline that drawing code can query. The constructor flattens
 * all part paths into one polyline with one station per segment, carrying width, pattern density
 * and side shift in drawing units. At each interior vertex it inserts stations for a rounded arc,
 * a sharp thermal transition, a blend between differing segments, or a single vertex station.
 * Cumulative arc length (distances) and integrated density (phases) let callers convert between
 * distance and phase. At evaluates offset points, and Ribbon builds an outline from At. Thermal
 * corners are recorded as index ranges with exact normals, so At can follow the true arc.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rocks.ArrayFamilyByPath;

internal sealed class RecipeStation
{
    public InsulationPoint2 Point;
    public double Width;
    public double Density;
    public double Shift;

    /// <summary>
    /// This is linear interpolation where t = 0 gives a's values and t = 1 gives b's, and the point
    /// is supplied separately. With widths 10 and 20 at t = .5, the result is 15.
    /// </summary>
    public static RecipeStation Blend(RecipeStation a, RecipeStation b, InsulationPoint2 point, double t) => new RecipeStation
    {
        Point = point,
        Width = a.Width * (1 - t) + b.Width * t,
        Density = a.Density * (1 - t) + b.Density * t,
        Shift = a.Shift * (1 - t) + b.Shift * t
    };
}

/// <summary>
/// Marks the station index range of a thermal-mode corner. The centre, radius and angles are set
/// only when Rounded is true, and they describe the arc that At evaluates exactly.
/// </summary>
internal sealed class ThermalCornerRange
{
    public int StartIndex;
    public int EndIndex;
    public bool Rounded;
    public InsulationPoint2 Center;
    public double Radius;
    public double StartAngle;
    public double SweepAngle;
}

internal sealed class SmartInsulationRecipeProfile
{
    public readonly System.Collections.Generic.List<RecipeStation> Stations = new System.Collections.Generic.List<RecipeStation>();
    public readonly System.Collections.Generic.List<ThermalCornerRange> ThermalCorners = new System.Collections.Generic.List<ThermalCornerRange>();
    public readonly SmartInsulationTypeDefinition DisplayType;
    /// <summary>
    /// Cumulative centreline length at each station, starting at 0.
    /// </summary>
    private double[] distances;
    /// <summary>
    /// Cumulative integral of density over length, so the difference between two entries counts
    /// pattern repetitions between those stations.
    /// </summary>
    private double[] phases;
    /// <summary>
    /// Exact arc normals keyed by station index. These take precedence over the bisector normal
    /// that Normal otherwise computes.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, InsulationPoint2> thermalNormals = new System.Collections.Generic.Dictionary<int, InsulationPoint2>();
    public double Length => distances[distances.Length - 1];
    public double PhaseLength => phases[phases.Length - 1];

    public SmartInsulationRecipeProfile(SmartInsulationRecipe recipe, SmartInsulationTypeLibrary library, double unitsPerMillimeter)
    {
        if (recipe == null || recipe.Parts.Count == 0) throw new System.ArgumentException("A recipe needs at least one part.");
        // ToDictionary throws if the library holds two types with the same Id.
        var definitions = library.Types.ToDictionary(t => t.Id);
        if (recipe.TypeIds.Any(id => !definitions.ContainsKey(id))) throw new System.ArgumentException("A recipe references a missing project type.");
        DisplayType = definitions[recipe.Parts[0].TypeId];
        // Every type in the chain must share the first part's Mode and ColorArgb.
        if (recipe.TypeIds.Any(id => definitions[id].Mode != DisplayType.Mode || definitions[id].ColorArgb != DisplayType.ColorArgb)) throw new System.ArgumentException("One native chain requires one pattern family and color. Width and density may vary by part; different colors or water/thermal mixing need separate chains.");
        var points = new List<InsulationPoint2>();
        var stations = new List<RecipeStation>();
        var partOptions = new List<InsulationDrawOptions>();
        foreach (var part in recipe.Parts)
        {
            var type = definitions[part.TypeId];
            if (type.WidthMillimeters <= 0 || type.DensityPerMeter <= 0) throw new System.ArgumentException("Type width and density must be positive.");
            // Each part must start within 1e-6 of where the previous one ended. Its first point is
            // not added again, because the loop starts at index 1.
            if (points.Count > 0 && (points[points.Count - 1] - part.Path[0]).Length > 1e-6) throw new System.ArgumentException("Recipe parts are not connected.");
            if (points.Count == 0) points.Add(part.Path[0]);
            for (int i = 1; i < part.Path.Count; i++)
            {
                // Zero-length segments are dropped so that every direction can be normalized.
                if ((part.Path[i] - points[points.Count - 1]).Length < 1e-9) continue;
                points.Add(part.Path[i]);
                // stations[k] describes the segment from points[k] to points[k+1]. Density per
                // metre is divided by 1000 × unitsPerMillimeter to give density per drawing unit.
                // Shift is the location's integer value times half the width, so a value of 1
                // moves the centre by half a width.
                stations.Add(new RecipeStation
                {
                    Width = type.WidthMillimeters * unitsPerMillimeter,
                    Density = type.DensityPerMeter / (1000.0 * unitsPerMillimeter),
                    Shift = ((int)part.Options.Location) * type.WidthMillimeters * unitsPerMillimeter * .5
                });
                // EntryOptions applies only to a part's first segment, which is the one whose
                // start vertex is the joint with the previous part.
                partOptions.Add(i == 1 && part.EntryOptions != null ? part.EntryOptions : part.Options);
            }
        }
        if (points.Count < 2) throw new System.ArgumentException("The recipe has no usable path.");
        {
            var closure = points[0] - points[points.Count - 1];
            // A chain whose end returns to its start is rejected.
            if (closure.Length < 1e-8) throw new System.ArgumentException("Closed recipe chains need a separate closure treatment; keep this candidate's mixed chain open.");
        }
        Add(RecipeStation.Blend(stations[0], stations[0], points[0], 0.0));
        for (int i = 1; i < points.Count - 1; i++)
        {
            var incoming = (points[i] - points[i - 1]).Normalized();
            var outgoing = (points[i + 1] - points[i]).Normalized();
            var previous = stations[i - 1]; var next = stations[i]; var options = partOptions[i];
            // The dot product is clamped to [-1, 1] so that rounding error cannot push Acos
            // outside its domain.
            var turn = System.Math.Acos(System.Math.Max(-1, System.Math.Min(1, incoming.X * outgoing.X + incoming.Y * outgoing.Y)));
            if (turn > System.Math.PI - .02) throw new System.ArgumentException("A chain cannot turn back onto itself.");
            var width = System.Math.Max(previous.Width, next.Width);
            // Each side of a vertex may use at most 45% of the shorter adjacent segment. The
            // transitions at two neighbouring vertices therefore cannot overlap.
            var limit = .45 * System.Math.Min((points[i] - points[i - 1]).Length, (points[i + 1] - points[i]).Length);
            // Turns below .09 rad are never rounded. Auto rounds only in thermal mode.
            var rounded = turn >= .09 && (options.Corner == InsulationCorner.Round || (options.Corner == InsulationCorner.Auto && DisplayType.Mode == SmartInsulationMode.Thermal));
            // aligned is true when width, shift or density differs between the two segments, so
            // the change needs a transition zone.
            var aligned = System.Math.Abs(previous.Width - next.Width) > 1e-9 || System.Math.Abs(previous.Shift - next.Shift) > 1e-9 || System.Math.Abs(previous.Density - next.Density) > 1e-9;
            if (rounded)
            {
                // This is the farthest the envelope reaches from the path. The radius must exceed
                // it, or the inner edge would fold.
                var halfForTheta = .5 * width + System.Math.Max(System.Math.Abs(previous.Shift), System.Math.Abs(next.Shift));
                // Auto uses the larger of width and 1.1 × half-extent, capped by the radius whose
                // tangent distance exactly fills the limit.
                var radiusMillimetres = options.Corner == InsulationCorner.Round
                    ? options.RadiusMillimeters * unitsPerMillimeter
                    : System.Math.Min(System.Math.Max(width, halfForTheta * 1.1), limit / System.Math.Tan(turn * .5));
                // This is the tangent length from the vertex to the arc start. With r = 10 and a
                // 90° turn, it is 10.
                var distanceMillimetres = radiusMillimetres * System.Math.Tan(turn * .5);
                if (radiusMillimetres <= halfForTheta || distanceMillimetres > limit + 1e-9) throw new System.ArgumentException("The requested corner radius does not fit the adjoining lengths and insulation envelope. Increase the lengths/radius or reduce width; no radius was silently substituted.");
                var start = points[i] - incoming * distanceMillimetres;
                // sign is +1 for a left turn and -1 for a right turn. The centre lies on the left
                // normal of the incoming direction, scaled by sign.
                double sign = InsulationPoint2.Cross(incoming, outgoing) > 0 ? 1 : -1;
                var center = start + new InsulationPoint2(-incoming.Y, incoming.X) * (radiusMillimetres * sign);
                var startAngle = System.Math.Atan2(start.Y - center.Y, start.X - center.X);
                // The arc uses at least 12 steps, or about 24 per radian of turn.
                int steps = System.Math.Max(12, (int)System.Math.Ceiling(turn * 24));
                int cornerStart = -1;
                for (int n = 0; n <= steps; n++)
                {
                    var t = (double)n / steps;
                    var angle = startAngle + sign * turn * t;
                    Add(RecipeStation.Blend(previous, next, center + new InsulationPoint2(System.Math.Cos(angle), System.Math.Sin(angle)) * radiusMillimetres, t));
                    // The radial direction times -sign points toward the centre on a left turn,
                    // matching the left-hand normal used in At.
                    if (DisplayType.Mode == SmartInsulationMode.Thermal) thermalNormals[Stations.Count - 1] = new InsulationPoint2(System.Math.Cos(angle), System.Math.Sin(angle)) * -sign;
                    if (n == 0) cornerStart = Stations.Count - 1;
                }
                if (DisplayType.Mode == SmartInsulationMode.Thermal) ThermalCorners.Add(new ThermalCornerRange { StartIndex = cornerStart, EndIndex = Stations.Count - 1, Rounded = true, Center = center, Radius = radiusMillimetres, StartAngle = startAngle, SweepAngle = sign * turn });
            }
            else if (DisplayType.Mode == SmartInsulationMode.Thermal && turn >= .09)
            {
                var half = width * .5 + System.Math.Max(System.Math.Abs(previous.Shift), System.Math.Abs(next.Shift));
                // The transition distance grows with tan(turn/2) on sharper turns and is capped by
                // limit. The check that follows rejects a distance too short for the envelope to
                // turn within.
                var distanceMillimetres = System.Math.Min(System.Math.Max(width, half * 1.1) * System.Math.Max(1.0, System.Math.Tan(turn * .5)), limit);
                if (distanceMillimetres <= half * System.Math.Max(System.Math.Sin(turn), System.Math.Tan(turn * .5))) throw new System.ArgumentException("The thermal corner needs more room for a clean transition. Extend the adjoining lengths or reduce the width.");
                // These three stations are a before point with the previous values, the vertex
                // with averaged values, and an after point with the next values.
                Add(RecipeStation.Blend(previous, previous, points[i] - incoming * distanceMillimetres, 0));
                var cornerStart = Stations.Count - 1;
                Add(RecipeStation.Blend(previous, next, points[i], .5));
                Add(RecipeStation.Blend(next, next, points[i] + outgoing * distanceMillimetres, 0));
                // The range is recorded unrounded, so At only uses it to stop the search and then
                // falls back to straight interpolation.
                ThermalCorners.Add(new ThermalCornerRange { StartIndex = cornerStart, EndIndex = Stations.Count - 1 });
            }
            else if (aligned)
            {
                // The change is blended over half the larger width on each side, or less if the
                // limit is smaller.
                var distanceMillimetres = System.Math.Min(width * .5, limit);
                Add(RecipeStation.Blend(previous, previous, points[i] - incoming * distanceMillimetres, 0));
                Add(RecipeStation.Blend(previous, next, points[i], .5));
                Add(RecipeStation.Blend(next, next, points[i] + outgoing * distanceMillimetres, 0));
            }
            else Add(RecipeStation.Blend(previous, next, points[i], .5));
        }
        Add(RecipeStation.Blend(stations[stations.Count - 1], stations[stations.Count - 1], points[points.Count - 1], 0));
        distances = new double[Stations.Count];
        phases = new double[Stations.Count];
        for (int i = 1; i < Stations.Count; i++)
        {
            double length = (Stations[i].Point - Stations[i - 1].Point).Length;
            distances[i] = distances[i - 1] + length;
            // Phase is accumulated with the trapezoid rule. A length of 100 with densities .02 and
            // .04 adds 3.
            phases[i] = phases[i - 1] + length * (Stations[i].Density + Stations[i - 1].Density) * .5;
        }
    }

    private void Add(RecipeStation point)
    {
        // A point within 1e-9 of the last station replaces that station. This keeps zero-length
        // intervals out of the arrays, which later code divides by.
        if (Stations.Count > 0 && (Stations[Stations.Count - 1].Point - point.Point).Length < 1e-9) Stations[Stations.Count - 1] = point;
        else Stations.Add(point);
    }

    /// <summary>
    /// Clamps the phase to the chain, finds the enclosing station interval, and interpolates
    /// distance linearly within it.
    /// </summary>
    public double DistanceAtPhase(double phase)
    {
        phase = System.Math.Max(0, System.Math.Min(PhaseLength, phase));
        int index = Interval(phases, phase);
        double amount = (phase - phases[index - 1]) / (phases[index] - phases[index - 1]);
        return distances[index - 1] + amount * (distances[index] - distances[index - 1]);
    }
    public double PhaseAtStation(int index) => phases[index];
    public double DistanceAtStation(int index) => distances[index];
    /// <summary>
    /// side +1 and -1 select the left and right envelope edges, and side 0 gives the shifted
    /// centreline. inset moves a point from its edge toward the centreline. The distance is clamped
    /// to the chain.
    /// </summary>
    public InsulationPoint2 At(double distance, double side, double inset, bool blendNormals = true)
    {
        distance = System.Math.Max(0, System.Math.Min(Length, distance));
        // ThermalCorners are added in path order, so a binary search by distance finds the corner
        // containing the point, if any.
        int low = 0, high = ThermalCorners.Count - 1;
        while (low <= high)
        {
            int middle = (low + high) / 2;
            var corner = ThermalCorners[middle];
            var startDistance = distances[corner.StartIndex]; var endDistance = distances[corner.EndIndex];
            if (distance < startDistance) high = middle - 1;
            else if (distance > endDistance) low = middle + 1;
            else if (!corner.Rounded) break;
            else
            {
                var t = (distance - startDistance) / (endDistance - startDistance);
                var start = Stations[corner.StartIndex]; var end = Stations[corner.EndIndex];
                var centerShift = start.Shift * (1 - t) + end.Shift * t + side * ((start.Width * (1 - t) + end.Width * t) * .5 - inset);
                var a = corner.StartAngle + corner.SweepAngle * t;
                // Shifting toward the centre shrinks the radius. Sign(SweepAngle) turns a
                // left-hand offset into a radius change for either turn direction.
                return corner.Center + new InsulationPoint2(System.Math.Cos(a), System.Math.Sin(a)) * (corner.Radius - System.Math.Sign(corner.SweepAngle) * centerShift);
            }
        }
        int index = Interval(distances, distance);
        double amount = (distance - distances[index - 1]) / (distances[index] - distances[index - 1]);
        var station = RecipeStation.Blend(Stations[index - 1], Stations[index], Stations[index - 1].Point * (1 - amount) + Stations[index].Point * amount, amount);
        var delta = Stations[index].Point - Stations[index - 1].Point;
        var direction = delta.Normalized();
        var normal = new InsulationPoint2(-direction.Y, direction.X);
        // Exactly at a station, the vertex normal is used. Between stations, when blendNormals is
        // true, the segment normal is eased into the vertex normals over min(width, 45% of the
        // segment) near each end.
        if (amount <= 1e-9) normal = Normal(index - 1);
        else if (amount >= .999999999) normal = Normal(index);
        else if (blendNormals)
        {
            var blendLength = System.Math.Min(station.Width, delta.Length * .45);
            var fromStart = amount * delta.Length;
            if (fromStart < blendLength) normal = Normal(index - 1) * (1 - fromStart / blendLength) + normal * (fromStart / blendLength);
            else
            {
                var toEnd = delta.Length - fromStart;
                if (toEnd < blendLength) { var t = toEnd / blendLength; normal = Normal(index) * (1 - t) + normal * t; }
            }
        }
        var centerLine = station.Shift + side * (station.Width * .5 - inset);
        return station.Point + normal * centerLine;
    }

    /// <summary>
    /// Returns the bisector normal scaled by 1 / cos(half turn), so offsets keep a constant
    /// perpendicular distance from both segments. At a 90° vertex, dot ≈ .707 and the length ≈
    /// 1.414. End stations use their single segment.
    /// </summary>
    private InsulationPoint2 Normal(int index)
    {
        InsulationPoint2 thermal;
        if (thermalNormals.TryGetValue(index, out thermal)) return thermal;
        var previous = index == 0 ? Stations[1].Point - Stations[0].Point : Stations[index].Point - Stations[index - 1].Point;
        var next = index == Stations.Count - 1 ? previous : Stations[index + 1].Point - Stations[index].Point;
        var sum = previous.Normalized() + next.Normalized();
        var tangent = sum.Normalized();
        var dot = tangent.X * previous.Normalized().X + tangent.Y * previous.Normalized().Y;
        // A dot below .25 means a turn sharper than about 151°, where the scaled normal would grow
        // too long.
        if (dot < .25) throw new System.ArgumentException("The sharp corner is too acute for a clean insulation envelope.");
        var length = 1.0 / dot;
        return new InsulationPoint2(-tangent.Y, tangent.X) * length;
    }

    /// <summary>
    /// Returns the index i with values[i-1] ≤ value ≤ values[i]. The bitwise complement of a
    /// negative BinarySearch result is the insertion point, and clamping to [1, Length-1] keeps i -
    /// 1 valid at both ends.
    /// </summary>
    private static int Interval(double[] values, double value)
    {
        int found = System.Array.BinarySearch(values, value);
        if (found < 0) found = ~found;
        return System.Math.Max(1, System.Math.Min(values.Length - 1, found));
    }

    /// <summary>
    /// Samples the start, every station distance strictly inside the range, and the end. It walks
    /// the left edge forward and the right edge backward, giving one closed outline order with
    /// unblended normals.
    /// </summary>
    public IList<InsulationPoint2> Ribbon(double start, double end, double inset)
    {
        var samples = new List<double> { start };
        samples.AddRange(distances.Where(s => s > start + 1e-9 && s < end - 1e-9));
        samples.Add(end);
        var top = samples.Select(s => At(s, 1, inset, false)).ToList();
        top.AddRange(samples.AsEnumerable().Reverse().Select(s => At(s, -1, inset, false)));
        return top;
    }
}
