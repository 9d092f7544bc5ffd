/*
 * Turns a validated recipe into a sampled centerline of stations, each carrying width, item
 * density and lateral shift in model units. The constructor checks the types and the path, then
 * handles each interior vertex in one of four ways: sampling a circular arc, inserting a thermal
 * transition, inserting a thickness transition, or adding a single averaged station. It finishes
 * by building cumulative arc-length and phase tables that every query relies on. At maps a
 * distance, side and inset to an offset point. It follows the exact arc inside rounded thermal
 * corners and otherwise interpolates stations with blended miter normals. DistanceAtPhase inverts
 * the phase table so items repeat by density, and Ribbon traces one side forward and the other
 * back to form an outline.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// One centerline sample. Width and Shift are in model units, and Density is items per model
    /// unit.
    /// </summary>
    internal sealed class RecipeStation
    {
        public InsulationPoint2 Point;
        public double Width;
        public double Density;
        public double Shift;

        /// <summary>
        /// Linearly interpolates width, density and shift by t, but takes the point as given.
        /// Blending a station with itself at t = 0 copies its values onto a new point.
        /// </summary>
        public static RecipeStation Blend(RecipeStation a, RecipeStation b, InsulationPoint2 point, double t)
        {
            return new RecipeStation
            {
                Point = point,
                Width = a.Width * (1 - t) + b.Width * t,
                Density = a.Density * (1 - t) + b.Density * t,
                Shift = a.Shift * (1 - t) + b.Shift * t
            };
        }
    }

    /// <summary>
    /// Span of station indices covering one thermal corner. Rounded spans also store the arc
    /// center, radius, start angle and signed sweep that At uses; unrounded spans only mark the
    /// range, and At falls back to station interpolation inside them.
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

    /// <summary>Exact non-closed parameter model for a multi-part, multi-width insulation chain.</summary>
    internal sealed class SmartInsulationRecipeProfile
    {
        public readonly SmartInsulationTypeDefinition DisplayType;
        public readonly List<RecipeStation> Stations = new List<RecipeStation>();
        public readonly List<ThermalCornerRange> ThermalCorners = new List<ThermalCornerRange>();
        /// <summary>
        /// Maps the station index of each sampled thermal-arc point to an exact radial normal.
        /// Normal uses this entry in place of the computed miter.
        /// </summary>
        private readonly Dictionary<int, InsulationPoint2> thermalNormals = new Dictionary<int, InsulationPoint2>();
        /// <summary>
        /// distances and phases run parallel to Stations, holding cumulative arc length and
        /// cumulative item count.
        /// </summary>
        private double[] distances;
        private double[] phases;

        /// <summary>Gets the total length in model units.</summary>
        public double Length { get { return distances[distances.Length - 1]; } }

        /// <summary>Gets the total item-phase length.</summary>
        public double PhaseLength { get { return phases[phases.Length - 1]; } }

        /// <summary>Validates a connected, non-closed recipe and prepares exact arc length and phase tables.</summary>
        public SmartInsulationRecipeProfile(SmartInsulationRecipe recipe, SmartInsulationTypeLibrary library, double unitsPerMillimeter)
        {
            if (recipe == null || recipe.Parts.Count == 0)
            {
                throw new ArgumentException("A recipe needs at least one part.");
            }
            // ToDictionary throws if the library holds two types with the same Id.
            Dictionary<string, SmartInsulationTypeDefinition> definitions = library.Types.ToDictionary(t => t.Id);
            if (recipe.TypeIds.Any(id => !definitions.ContainsKey(id)))
            {
                throw new ArgumentException("A recipe references a missing project type.");
            }
            // The first part's type fixes the mode and color that every other part must match.
            DisplayType = definitions[recipe.Parts[0].TypeId];
            if (recipe.TypeIds.Any(id =>
                definitions[id].Mode != DisplayType.Mode ||
                definitions[id].ColorArgb != DisplayType.ColorArgb))
            {
                throw new ArgumentException("One native chain requires one pattern family and color. Width and density may vary by part; different colors or water/thermal mixing need separate chains.");
            }
            var points = new List<InsulationPoint2>();
            // Entry k describes the segment from points[k] to points[k+1], so this list always has
            // one element fewer than points.
            var definitionsByStation = new List<RecipeStation>();
            var optionsByStation = new List<InsulationDrawOptions>();
            foreach (InsulationRecipePart part in recipe.Parts)
            {
                SmartInsulationTypeDefinition type = definitions[part.TypeId];
                if (type.WidthMillimeters <= 0 || type.DensityPerMeter <= 0)
                {
                    throw new ArgumentException("Type width and density must be positive.");
                }
                // Each part must start within 1e-6 of the previous end. Its first point is then
                // skipped by the loop below, so the shared vertex appears once.
                if (points.Count > 0 && (points[points.Count - 1] - part.Path[0]).Length > 1e-6)
                {
                    throw new ArgumentException("Recipe parts are not connected.");
                }
                if (points.Count == 0)
                {
                    points.Add(part.Path[0]);
                }
                for (int index = 1; index < part.Path.Count; index++)
                {
                    // Points closer than 1e-9 to the last kept point are dropped together with
                    // their segment entries, which keeps the three lists aligned.
                    if ((part.Path[index] - points[points.Count - 1]).Length >= 1e-9)
                    {
                        points.Add(part.Path[index]);
                        // Example at 1 unit per mm: a 100 mm type with 2 items per meter gives
                        // Width 100, Density 0.002, and Shift 50 for a location value of 1.
                        definitionsByStation.Add(new RecipeStation
                        {
                            Width = type.WidthMillimeters * unitsPerMillimeter,
                            Density = type.DensityPerMeter / (1000d * unitsPerMillimeter),
                            Shift = (int)part.Options.Location * type.WidthMillimeters * unitsPerMillimeter * 0.5,
                        });
                        // Entry options replace the part options only for the part's first
                        // segment. Because vertex i reads optionsByStation[i], they govern the
                        // corner where the part begins.
                        optionsByStation.Add(index == 1 && part.EntryOptions != null ? part.EntryOptions : part.Options);
                    }
                }
            }
            if (points.Count < 2)
            {
                throw new ArgumentException("The recipe has no usable path.");
            }
            // A chain whose ends coincide is rejected, so every profile stays open.
            if ((points[0] - points[points.Count - 1]).Length < 1e-8)
            {
                throw new ArgumentException("Closed recipe chains need a separate closure treatment; keep this candidate's mixed chain open.");
            }
            // The first station copies the first segment's values at the first point.
            Add(RecipeStation.Blend(definitionsByStation[0], definitionsByStation[0], points[0], 0));
            for (int index = 1; index < points.Count - 1; index++)
            {
                InsulationPoint2 inDirection = (points[index] - points[index - 1]).Normalized();
                InsulationPoint2 outDirection = (points[index + 1] - points[index]).Normalized();
                RecipeStation before = definitionsByStation[index - 1];
                RecipeStation after = definitionsByStation[index];
                InsulationDrawOptions entry = optionsByStation[index];
                // The turn angle comes from the clamped dot product of the unit directions.
                // Clamping keeps rounding error from pushing Acos outside [-1, 1]. The angle is 0
                // for straight on and π for a full reversal.
                double turn = Math.Acos(Math.Max(-1, Math.Min(1, inDirection.X * outDirection.X + inDirection.Y * outDirection.Y)));
                if (turn > Math.PI - 0.05)
                {
                    throw new ArgumentException("A chain cannot turn back onto itself.");
                }
                double maxWidth = Math.Max(before.Width, after.Width);
                // Each corner may use at most 45% of its shorter adjoining segment, so two corners
                // sharing a segment cannot overlap (0.45 + 0.45 < 1).
                double approachLimit = 0.45 * Math.Min((points[index] - points[index - 1]).Length, (points[index + 1] - points[index]).Length);
                // Turns below 0.09 rad are treated as straight. An arc is used for Round corners,
                // and for Automatic corners in Thermal mode.
                bool circular = turn >= 0.09 && (entry.Corner == InsulationCorner.Round ||
                    (entry.Corner == InsulationCorner.Automatic && DisplayType.Mode == SmartInsulationMode.Thermal));
                bool changesThickness = Math.Abs(before.Width - after.Width) > 1e-9
                    || Math.Abs(before.Shift - after.Shift) > 1e-9
                    || Math.Abs(before.Density - after.Density) > 1e-9;
                if (circular)
                {
                    double maxShift = maxWidth * 0.5 + Math.Max(Math.Abs(before.Shift), Math.Abs(after.Shift));
                    // Round uses the requested radius. Automatic uses the larger of maxWidth and
                    // 1.1·maxShift, capped at the radius whose tangent length equals
                    // approachLimit.
                    double radius = entry.Corner == InsulationCorner.Round
                        ? entry.RadiusMillimeters * unitsPerMillimeter
                        : Math.Min(Math.Max(maxWidth, maxShift * 1.1), approachLimit / Math.Tan(turn / 2));
                    // Example: a 90° turn with radius 10 gives tangent length 10. Adjoining
                    // lengths of 30 and 40 give approachLimit 13.5, so the arc fits.
                    double tangentLength = radius * Math.Tan(turn / 2);
                    // The radius must exceed the largest offset so the inner edge keeps a positive
                    // radius, and the tangent points must fit within the approach limit.
                    if (radius <= maxShift || tangentLength > approachLimit + 1e-9)
                    {
                        throw new ArgumentException("The requested corner radius does not fit the adjoining lengths and insulation envelope. Increase the lengths/radius or reduce width; no radius was silently substituted.");
                    }
                    InsulationPoint2 arcStart = points[index] - inDirection * tangentLength;
                    double turnSign = InsulationPoint2.Cross(inDirection, outDirection) > 0 ? 1 : -1;
                    // The center lies one radius from the arc start along the left normal for a
                    // left turn (turnSign +1), or along the right normal for a right turn.
                    InsulationPoint2 center = arcStart + new InsulationPoint2(-inDirection.Y, inDirection.X) * (radius * turnSign);
                    double startAngle = Math.Atan2(arcStart.Y - center.Y, arcStart.X - center.X);
                    // At least 12 samples, about 24 per radian. Example: a 90° turn gives
                    // ceil(1.5708·24) = 38.
                    int samples = Math.Max(12, (int)Math.Ceiling(turn * 24));
                    int thermalStart = -1;
                    for (int sample = 0; sample <= samples; sample++)
                    {
                        double fraction = sample / (double)samples;
                        double angle = startAngle + turnSign * turn * fraction;
                        Add(RecipeStation.Blend(before, after, center + new InsulationPoint2(Math.Cos(angle), Math.Sin(angle)) * radius, fraction));
                        if (DisplayType.Mode == SmartInsulationMode.Thermal)
                        {
                            // The radial unit vector times -turnSign points to the same side as
                            // the left-hand normal used elsewhere. This keeps positive shifts on
                            // one consistent side through the arc.
                            thermalNormals[Stations.Count - 1] = new InsulationPoint2(Math.Cos(angle), Math.Sin(angle)) * -turnSign;
                        }
                        if (sample == 0)
                        {
                            // The index is taken after Add, so it is correct even if sample 0
                            // replaced a coincident previous station.
                            thermalStart = Stations.Count - 1;
                        }
                    }
                    if (DisplayType.Mode == SmartInsulationMode.Thermal)
                    {
                        // Ranges are appended in path order, which the binary search in At relies
                        // on.
                        ThermalCorners.Add(new ThermalCornerRange
                        {
                            StartIndex = thermalStart,
                            EndIndex = Stations.Count - 1,
                            Rounded = true,
                            Center = center,
                            Radius = radius,
                            StartAngle = startAngle,
                            SweepAngle = turnSign * turn
                        });
                    }
                }
                else if (DisplayType.Mode == SmartInsulationMode.Thermal && turn >= 0.09)
                {
                    // Thermal corners without an arc get a straight transition. Its length grows
                    // with tan(turn/2) and is capped by the approach limit.
                    double maxShift = maxWidth * 0.5 + Math.Max(Math.Abs(before.Shift), Math.Abs(after.Shift));
                    double transitionLength = Math.Min(Math.Max(maxWidth, maxShift * 1.1) * Math.Max(1, Math.Tan(turn / 2)), approachLimit);
                    // The transition must be longer than the offset projected by the turn,
                    // otherwise the side lines would fold back.
                    if (transitionLength <= maxShift * Math.Max(Math.Sin(turn), Math.Tan(turn / 2)))
                    {
                        throw new ArgumentException("The thermal corner needs more room for a clean transition. Extend the adjoining lengths or reduce the width.");
                    }
                    // Hold the old section before the corner, blend at the corner and hold the new
                    // section after it. Thickness and lateral shift transition across this range.
                    Add(RecipeStation.Blend(before, before, points[index] - inDirection * transitionLength, 0));
                    int startIndex = Stations.Count - 1;
                    Add(RecipeStation.Blend(before, after, points[index], .5));
                    Add(RecipeStation.Blend(after, after, points[index] + outDirection * transitionLength, 0));
                    // An unrounded range, so At interpolates stations inside it.
                    ThermalCorners.Add(new ThermalCornerRange { StartIndex = startIndex, EndIndex = Stations.Count - 1 });
                }
                else if (changesThickness)
                {
                    // Keep the old section's thickness and shift up to the approach, blend at the
                    // corner, then keep the new section's values after it.
                    double transitionLength = Math.Min(maxWidth * .5, approachLimit);
                    Add(RecipeStation.Blend(before, before, points[index] - inDirection * transitionLength, 0));
                    Add(RecipeStation.Blend(before, after, points[index], .5));
                    Add(RecipeStation.Blend(after, after, points[index] + outDirection * transitionLength, 0));
                }
                else
                {
                    // Unchanged sections at a gentle or sharp non-arc corner need only one
                    // averaged station. Normal then supplies a miter there.
                    Add(RecipeStation.Blend(before, after, points[index], .5));
                }
            }
            // The last station copies the last segment's values at the final point.
            Add(RecipeStation.Blend(definitionsByStation.Last(), definitionsByStation.Last(), points.Last(), 0));

            distances = new double[Stations.Count];
            phases = new double[Stations.Count];
            for (int index = 1; index < Stations.Count; index++)
            {
                double step = (Stations[index].Point - Stations[index - 1].Point).Length;
                distances[index] = distances[index - 1] + step;
                // Phase integrates density with the trapezoid rule. Example: a step of 100 between
                // densities 0.002 and 0.004 adds 0.3 items.
                phases[index] = phases[index - 1] + step * (Stations[index].Density + Stations[index - 1].Density) * .5;
            }
        }

        private void Add(RecipeStation point)
        {
            // A station that coincides with the previous one replaces it rather than
            // leaving a duplicate centerline station.
            if (Stations.Count > 0 && (Stations[Stations.Count - 1].Point - point.Point).Length < 1e-9)
            {
                Stations[Stations.Count - 1] = point;
                return;
            }
            Stations.Add(point);
        }

        /// <summary>Returns the arc length at an item-repeat phase.</summary>
        public double DistanceAtPhase(double phase)
        {
            // Clamping keeps the phase inside the table so Interval always brackets it.
            phase = Math.Max(0, Math.Min(PhaseLength, phase));
            int right = Interval(phases, phase);
            // Phase and distance are both linear within a station interval, so the same fraction
            // maps one to the other.
            double fraction = (phase - phases[right - 1]) / (phases[right] - phases[right - 1]);
            return distances[right - 1] + fraction * (distances[right] - distances[right - 1]);
        }

        /// <summary>Returns the cumulative phase at one station.</summary>
        public double PhaseAtStation(int index)
        {
            return phases[index];
        }

        /// <summary>Returns the arc length at one station.</summary>
        public double DistanceAtStation(int index)
        {
            return distances[index];
        }

        /// <summary>Returns a local departure. A side absorbs one-half of the local variable width and lateral shift.</summary>
        public InsulationPoint2 At(double distance, double side, double inset, bool blendNormals = true)
        {
            // Clamping keeps the distance on the chain, so the ends reuse the end stations.
            distance = Math.Max(0, Math.Min(Length, distance));
            // Binary search over the path-ordered thermal ranges finds the one containing the
            // distance, if any.
            int low = 0, high = ThermalCorners.Count - 1;
            while (low <= high)
            {
                int middle = (low + high) / 2;
                ThermalCornerRange range = ThermalCorners[middle];
                double start = distances[range.StartIndex], end = distances[range.EndIndex];
                if (distance < start)
                {
                    high = middle - 1;
                }
                else if (distance > end)
                {
                    low = middle + 1;
                }
                else
                {
                    // An unrounded range leaves the search and falls through to station
                    // interpolation.
                    if (!range.Rounded)
                    {
                        break;
                    }
                    double fraction = (distance - start) / (end - start);
                    RecipeStation station = Stations[range.StartIndex], other = Stations[range.EndIndex];
                    // Offset from the centerline is the interpolated shift, plus side times half
                    // the interpolated width less the inset.
                    double shift = station.Shift * (1 - fraction) + other.Shift * fraction
                        + side * ((station.Width * (1 - fraction) + other.Width * fraction) * .5 - inset);
                    double angle = range.StartAngle + range.SweepAngle * fraction;
                    // A positive offset on a left turn moves toward the center, so it shrinks the
                    // radius. The sign of the sweep flips this for right turns.
                    return range.Center + new InsulationPoint2(Math.Cos(angle), Math.Sin(angle)) * (range.Radius - Math.Sign(range.SweepAngle) * shift);
                }
            }
            int interval = Interval(distances, distance);
            double localFraction = (distance - distances[interval - 1]) / (distances[interval] - distances[interval - 1]);
            RecipeStation width = RecipeStation.Blend(Stations[interval - 1], Stations[interval],
                (Stations[interval - 1].Point * (1 - localFraction) + Stations[interval].Point * localFraction), localFraction);
            InsulationPoint2 tangent = Stations[interval].Point - Stations[interval - 1].Point;
            InsulationPoint2 direction = tangent.Normalized();
            InsulationPoint2 outwardNormal = new InsulationPoint2(-direction.Y, direction.X);
            // Exactly at a station, that station's miter or thermal normal is used.
            if (localFraction <= 1e-9)
            {
                outwardNormal = Normal(interval - 1);
            }
            else if (localFraction >= 1 - 1e-9)
            {
                outwardNormal = Normal(interval);
            }
            else if (blendNormals)
            {
                // Within min(width, 45% of the interval) of a station, the normal blends linearly
                // between the station normal and the segment normal. Example: width 10 on a
                // 100-long interval gives a neighborhood of 10, so a point 5 in is a half-and-half
                // blend.
                double neighborhood = Math.Min(width.Width, tangent.Length * .45);
                double distanceIntoInterval = localFraction * tangent.Length;
                if (distanceIntoInterval < neighborhood)
                {
                    outwardNormal = Normal(interval - 1) * (1 - distanceIntoInterval / neighborhood) + outwardNormal * (distanceIntoInterval / neighborhood);
                }
                else if (tangent.Length - distanceIntoInterval < neighborhood)
                {
                    double next = (tangent.Length - distanceIntoInterval) / neighborhood;
                    outwardNormal = Normal(interval) * (1 - next) + outwardNormal * next;
                }
            }
            // Positive side offsets along the left-hand normal, and inset pulls the edge back
            // toward the centerline.
            double shiftFromCenter = width.Shift + side * (width.Width * .5 - inset);
            return width.Point + outwardNormal * shiftFromCenter;
        }

        /// <summary>
        /// Returns the miter normal scaled by 1/cos, so an offset d along it stays at perpendicular
        /// distance d from both adjoining segments.
        /// </summary>
        private InsulationPoint2 Normal(int index)
        {
            InsulationPoint2 thermal;
            if (thermalNormals.TryGetValue(index, out thermal))
            {
                return thermal;
            }
            // At the ends only one segment exists, so it serves as both previous and next.
            InsulationPoint2 previous = index == 0 ? Stations[1].Point - Stations[0].Point : Stations[index].Point - Stations[index - 1].Point;
            InsulationPoint2 next = index == Stations.Count - 1 ? previous : Stations[index + 1].Point - Stations[index].Point;
            InsulationPoint2 bisector = previous.Normalized() + next.Normalized();
            InsulationPoint2 direction = bisector.Normalized();
            double cos = direction.X * previous.Normalized().X + direction.Y * previous.Normalized().Y;
            // cos is the cosine of half the turn, so values below 0.25 mean a turn of roughly 151°
            // or more.
            if (cos < .25)
            {
                throw new ArgumentException("The sharp corner is too acute for a clean insulation envelope.");
            }
            return new InsulationPoint2(-direction.Y, direction.X) * (1 / cos);
        }

        /// <summary>
        /// Returns the right index of the interval that brackets value, clamped to [1, Length-1].
        /// Example with values {0, 10, 20}: 15 gives 2, 10 gives 1, and 0 gives 0, which is clamped
        /// to 1.
        /// </summary>
        private static int Interval(double[] values, double value)
        {
            int found = Array.BinarySearch(values, value);
            if (found < 0)
            {
                found = ~found;
            }
            return Math.Max(1, Math.Min(values.Length - 1, found));
        }

        /// <summary>Returns a first side, stations, then reverse side.</summary>
        public System.Collections.Generic.IList<InsulationPoint2> Ribbon(double start, double end, double inset)
        {
            // Samples start, every station distance strictly inside the range, then end, so the
            // outline keeps every corner vertex.
            var stations = new List<double> { start };
            stations.AddRange(distances.Where(s => s > start + 1e-9 && s < end - 1e-9));
            stations.Add(end);
            // Blending is turned off so each side passes exactly through the station miters.
            var result = stations.Select(s => At(s, 1, inset, false)).ToList();
            // The opposite side is walked backward, so the points run around the outline in one
            // continuous order.
            result.AddRange(stations.AsEnumerable().Reverse().Select(s => At(s, -1, inset, false)));
            return result;
        }
    }
}
