/*
 * Builds sampled outlines for insulation laid along a profile path. Thermal produces one zig-zag
 * polyline. Straight stretches are filled by repeating the reference curves from
 * SmartInsulationThermalReference, scaled along the path's phase and placed on the path through
 * At. Each entry in ThermalCorners is replaced by a corner pattern that either follows a rounded
 * path or bends through the intersection of the corner's two edge lines. Stretch and corner
 * outputs are joined with consecutive duplicate points removed. Waterproof instead returns closed
 * loops: one ribbon for the whole length plus one inner ribbon per repeat.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rocks.ArrayFamilyByPath
{
    internal static class SmartInsulationRecipePlanner
    {
        public const double WaterproofRailMillimeters = 0.3;

        /// <summary>
        /// Uses the corner-aware builder only when the profile lists thermal corners; otherwise the
        /// whole phase range 0..PhaseLength becomes one span.
        /// </summary>
        public static System.Collections.Generic.IList<InsulationPoint2> Thermal(SmartInsulationRecipeProfile path)
        {
            if (path.ThermalCorners.Count > 0) return ThermalWithCorners(path);
            return ThermalSpan(path, 0, path.PhaseLength);
        }

        /// <summary>
        /// Samples the repeating pattern over one phase interval. Reference X values are in pattern
        /// units: the start cap covers 0..0.5, each repeat adds 1, and the closing DownLeft plus
        /// end cap add 0.5, so the span holds repeats + 0.5 units.
        /// </summary>
        private static System.Collections.Generic.IList<InsulationPoint2> ThermalSpan(
            SmartInsulationRecipeProfile path, double startPhase, double endPhase)
        {
            var span = endPhase - startPhase;
            // The count is the span minus the half unit of caps, rounded and at least one; e.g. a
            // span of 10.3 gives round(9.8) = 10 repeats, and a span of 0.4 still gives 1.
            var repeats = Math.Max(1, (int)Math.Round(span - .5));
            if (repeats > 1500) throw new ArgumentException("The complete thermal recipe exceeds 1500 repeats.");
            // Stretches pattern units so that repeats + 0.5 units fill the span exactly; for span
            // 10.3 and 10 repeats each unit is 10.3 / 10.5 ≈ 0.981 phase.
            var phaseScale = span / (repeats + .5);
            var result = new List<InsulationPoint2>();
            // Shared appender that converts reference points to path points and writes them into
            // the captured result list.
            Action<IList<InsulationPoint2>, double> append = (reference, origin) =>
            {
                // Each reference table begins where the previous one ends, so its first point is
                // skipped except for the very first table.
                for (var i = result.Count == 0 ? 0 : 1; i < reference.Count; i++)
                {
                    // Reference X plus the repeat origin is scaled and offset into path phase and
                    // then turned into a distance; reference Y, within ±0.5, is doubled before
                    // being passed as the lateral argument to At.
                    var point = path.At(path.DistanceAtPhase(startPhase + (origin + reference[i].X) * phaseScale),
                        reference[i].Y * 2, 0, true);
                    // Drops a point within 1e-9 of the last one kept, so coincident joins do not
                    // create zero-length segments.
                    if (result.Count == 0 || (result.Last() - point).Length > 1e-9) result.Add(point);
                }
            };
            append(SmartInsulationThermalReference.StartCap, 0);
            // Per repeat the curves chain: DownLeft from (0.5, 1/3) to (0, -1/3), Bottom to (1,
            // -1/3), UpLeft back to (0.5, 1/3), and Top to (1.5, 1/3), which is the next repeat's
            // DownLeft start at origin + 1.
            for (var repeat = 0; repeat < repeats; repeat++)
            {
                append(SmartInsulationThermalReference.DownLeft, repeat);
                append(SmartInsulationThermalReference.Bottom, repeat);
                append(SmartInsulationThermalReference.UpLeft, repeat);
                append(SmartInsulationThermalReference.Top, repeat);
            }
            // The closing leg and cap use origin = repeats: DownLeft runs from repeats + 0.5 back
            // to repeats, and EndCap, which starts at (0, -1/3), continues from there to repeats +
            // 0.5, the end of the span.
            append(SmartInsulationThermalReference.DownLeft, repeats);
            append(SmartInsulationThermalReference.EndCap, repeats);
            return result;
        }

        /// <summary>
        /// Alternates straight spans and corners in list order. Each span runs from the phase where
        /// the previous corner ended to the phase of the next corner's start station, and a final
        /// span finishes at PhaseLength. Corners must therefore be sorted and non-overlapping by
        /// station for the spans to run forward.
        /// </summary>
        private static System.Collections.Generic.IList<InsulationPoint2> ThermalWithCorners(SmartInsulationRecipeProfile path)
        {
            // Checked up front because each span checks only itself; 1500.5 is the 1500-repeat
            // limit plus the half unit of caps.
            if (path.PhaseLength > 1500.5)
                throw new ArgumentException("The complete thermal recipe exceeds 1500 repeats.");
            var result = new List<InsulationPoint2>();
            double position = 0;
            foreach (var corner in path.ThermalCorners)
            {
                // AppendDistinct removes the shared point where a span ends and the corner begins.
                AppendDistinct(result, ThermalSpan(path, position, path.PhaseAtStation(corner.StartIndex)));
                AppendDistinct(result, ThermalCorner(path, corner));
                position = path.PhaseAtStation(corner.EndIndex);
            }
            AppendDistinct(result, ThermalSpan(path, position, path.PhaseLength));
            return result;
        }

        /// <summary>
        /// Builds the pattern across one corner between its start and end stations.
        /// SmartInsulationThermalPlanner.Create receives a straight unit segment, the argument 1
        /// and the corner's phase length. Each returned point is read as X = fraction along the
        /// corner and Y = offset across, then placed either on the path itself (rounded) or on two
        /// straight legs meeting at an apex (sharp).
        /// </summary>
        internal static IList<InsulationPoint2> ThermalCorner(SmartInsulationRecipeProfile path, ThermalCornerRange corner)
        {
            var start = path.DistanceAtStation(corner.StartIndex);
            var end = path.DistanceAtStation(corner.EndIndex);
            var cornerPhase = path.PhaseAtStation(corner.EndIndex) - path.PhaseAtStation(corner.StartIndex);
            var local = SmartInsulationThermalPlanner.Create(
                new[] { new InsulationPoint2(0, 0), new InsulationPoint2(1, 0) }, 1, cornerPhase);
            // Edge points at lateral -1 and +1 at both ends of the corner; they anchor the
            // straight legs of a sharp corner.
            var startOuter = path.At(start, -1, 0, true);
            var startInner = path.At(start, 1, 0, true);
            var endOuter = path.At(end, -1, 0, true);
            var endInner = path.At(end, 1, 0, true);
            var innerApex = new InsulationPoint2();
            var outerApex = new InsulationPoint2();
            if (!corner.Rounded)
            {
                // Direction of the first segment leaving the start station and of the last segment
                // entering the end station.
                var incoming = (path.Stations[corner.StartIndex + 1].Point - path.Stations[corner.StartIndex].Point).Normalized();
                var outgoing = (path.Stations[corner.EndIndex].Point - path.Stations[corner.EndIndex - 1].Point).Normalized();
                var denominator = InsulationPoint2.Cross(incoming, outgoing);
                // Line intersection: moving from the start edge point along incoming by t =
                // Cross(endPoint - startPoint, outgoing) / Cross(incoming, outgoing) lands on the
                // line through the end edge point along outgoing. This is done once for each edge.
                innerApex = startInner + incoming * (InsulationPoint2.Cross(endInner - startInner, outgoing) / denominator);
                outerApex = startOuter + incoming * (InsulationPoint2.Cross(endOuter - startOuter, outgoing) / denominator);
            }
            var result = new List<InsulationPoint2>(local.Count);
            foreach (var point in local)
            {
                var along = point.X;
                // Reference Y within ±0.5 becomes -1..1 with the sign flipped, matching the -1/+1
                // arguments used for the edge points.
                var across = -point.Y * 2;
                InsulationPoint2 sampled;
                if (corner.Rounded)
                {
                    // Rounded corners follow the path itself, interpolating distance linearly from
                    // start to end.
                    sampled = path.At(start + (end - start) * along, across, 0, true);
                }
                else
                {
                    // The first half of along runs from start to apex and the second half from
                    // apex to end, each rescaled to 0..1; e.g. along 0.25 is the midpoint of the
                    // first leg and along 0.75 the midpoint of the second.
                    var towardsApex = along < .5 ? along * 2 : along * 2 - 1;
                    var lineInner = along < .5 ? startInner * (1 - towardsApex) + innerApex * towardsApex :
                        innerApex * (1 - towardsApex) + endInner * towardsApex;
                    var lineOuter = along < .5 ? startOuter * (1 - towardsApex) + outerApex * towardsApex :
                        outerApex * (1 - towardsApex) + endOuter * towardsApex;
                    // Blends the two edge legs: across -1 gives the outer-leg point, +1 the inner,
                    // and 0 the midpoint between them.
                    sampled = lineOuter * ((1 - across) * .5) + lineInner * ((1 + across) * .5);
                }
                // Same 1e-9 duplicate filter as in the spans.
                if (result.Count == 0 || (result.Last() - sampled).Length > 1e-9) result.Add(sampled);
            }
            return result;
        }

        /// <summary>
        /// Appends points while skipping any within 1e-9 of the last point already in result,
        /// including at the join between the two lists.
        /// </summary>
        private static void AppendDistinct(List<InsulationPoint2> result, IList<InsulationPoint2> points)
        {
            foreach (var point in points)
                if (result.Count == 0 || (result.Last() - point).Length > 1e-9) result.Add(point);
        }

        /// <summary>
        /// Builds the waterproof plan as closed loops from path.Ribbon. Loop 0 is the ribbon over
        /// the whole length with a rail argument of 0. Each repeat then adds one ribbon covering
        /// the middle half of that repeat's phase window.
        /// </summary>
        public static WaterproofRibbonPlan Waterproof(SmartInsulationRecipeProfile path, double railWidth)
        {
            // The rail width must be positive and every station wider than two rails; otherwise an
            // exception is thrown before any geometry is built.
            if (railWidth <= 0 || path.Stations.Any(item => item.Width <= 2 * railWidth))
                throw new ArgumentException("Insulation width must exceed twice the border thickness.");
            // Rounds the phase length with no cap allowance, at least one; e.g. PhaseLength 4.2
            // gives 4 repeats, each window 1.05 phase long.
            var repeats = Math.Max(1, (int)Math.Round(path.PhaseLength));
            if (repeats > 5000)
                throw new ArgumentException("The complete waterproof recipe exceeds 5000 repeats.");
            var loops = new List<InsulationLoop2> { new InsulationLoop2(path.Ribbon(0, path.Length, 0)) };
            for (var repeat = 0; repeat < repeats; repeat++)
            {
                // Quarter and three-quarter points of the repeat's window; with PhaseLength 4.2
                // and 4 repeats, repeat 0 spans phase 0.2625 to 0.7875, converted to path
                // distances.
                var negative = path.DistanceAtPhase((repeat + .25) * path.PhaseLength / repeats);
                var positive = path.DistanceAtPhase((repeat + .75) * path.PhaseLength / repeats);
                loops.Add(new InsulationLoop2(path.Ribbon(negative, positive, railWidth)));
            }
            return new WaterproofRibbonPlan(loops, repeats);
        }
    }

    /// <summary>
    /// Reference curves in pattern coordinates: X runs along the path in units where one repeat is
    /// 1, and Y runs across within ±0.5. In the order ThermalSpan appends them, each table's last
    /// point equals the next table's first point.
    /// </summary>
    internal static class SmartInsulationThermalReference
    {
        public static readonly InsulationPoint2[] StartCap = new[]
        {
            new InsulationPoint2(0.0000000000, 0.5000000000), new InsulationPoint2(0.0269849314, 0.4996235161), new InsulationPoint2(0.0538917020, 0.4985278408), new InsulationPoint2(0.0806553281, 0.4967598300), new InsulationPoint2(0.1072220658, 0.4943609301), new InsulationPoint2(0.1335463851, 0.4913670577), new InsulationPoint2(0.1595883743, 0.4878086966), new InsulationPoint2(0.1853115069, 0.4837110926), new InsulationPoint2(0.2106806699, 0.4790944700), new InsulationPoint2(0.2356603420, 0.4739742205), new InsulationPoint2(0.2602128006, 0.4683610331), new InsulationPoint2(0.2842955038, 0.4622611353), new InsulationPoint2(0.3078615966, 0.4556755654), new InsulationPoint2(0.3308535934, 0.4486009500), new InsulationPoint2(0.3532023156, 0.4410286938), new InsulationPoint2(0.3748218879, 0.4329447713), new InsulationPoint2(0.3956035894, 0.4243293553), new InsulationPoint2(0.4154071955, 0.4151565462), new InsulationPoint2(0.4340486042, 0.4053945253), new InsulationPoint2(0.4512820949, 0.3950068585), new InsulationPoint2(0.4667753613, 0.3839565413), new InsulationPoint2(0.4800766540, 0.3722160835), new InsulationPoint2(0.4905795320, 0.3597897552), new InsulationPoint2(0.4975099670, 0.3467563598), new InsulationPoint2(0.5000000000, 0.3333333333),
        };

        public static readonly InsulationPoint2[] DownLeft = new[]
        {
            new InsulationPoint2(0.5000000000, 0.3333333333), new InsulationPoint2(0.4972088921, 0.3033630057), new InsulationPoint2(0.4891783808, 0.2736282217), new InsulationPoint2(0.4765171387, 0.2442970436), new InsulationPoint2(0.4598881112, 0.2154636064), new InsulationPoint2(0.4399410430, 0.1871596820), new InsulationPoint2(0.4172745307, 0.1593710614), new InsulationPoint2(0.3924217210, 0.1320528432), new InsulationPoint2(0.3658508121, 0.1051412314), new InsulationPoint2(0.3379731624, 0.0785616340), new InsulationPoint2(0.3091544837, 0.0522337606), new InsulationPoint2(0.2797267610, 0.0260745865), new InsulationPoint2(0.2499996251, -0.0000003282), new InsulationPoint2(0.2202728690, -0.0260749125), new InsulationPoint2(0.1908451542, -0.0522340862), new InsulationPoint2(0.1620264213, -0.0785620214), new InsulationPoint2(0.1341486785, -0.1051417305), new InsulationPoint2(0.1075776704, -0.1320534829), new InsulationPoint2(0.0827247933, -0.1593718423), new InsulationPoint2(0.0600582801, -0.1871605689), new InsulationPoint2(0.0401113030, -0.2154645163), new InsulationPoint2(0.0234824579, -0.2442978390), new InsulationPoint2(0.0108214476, -0.2736287069), new InsulationPoint2(0.0027911079, -0.3033630057), new InsulationPoint2(0.0000000000, -0.3333333333),
        };

        public static readonly InsulationPoint2[] Bottom = new[]
        {
            new InsulationPoint2(0.0000000000, -0.3333333333), new InsulationPoint2(0.0090375190, -0.3599245691), new InsulationPoint2(0.0321747054, -0.3843531522), new InsulationPoint2(0.0643791447, -0.4060981372), new InsulationPoint2(0.1025467629, -0.4252974932), new InsulationPoint2(0.1448984659, -0.4421708867), new InsulationPoint2(0.1903720596, -0.4568793371), new InsulationPoint2(0.2382841037, -0.4695073983), new InsulationPoint2(0.2881559372, -0.4800709360), new InsulationPoint2(0.3396113833, -0.4885248132), new InsulationPoint2(0.3923126331, -0.4947695883), new InsulationPoint2(0.4459105322, -0.4986573548), new InsulationPoint2(0.5000000000, -0.5000000000), new InsulationPoint2(0.5540895265, -0.4986573519), new InsulationPoint2(0.6076875497, -0.4947695708), new InsulationPoint2(0.6603889292, -0.4885247690), new InsulationPoint2(0.7118443994, -0.4800708728), new InsulationPoint2(0.7617160630, -0.4695073588), new InsulationPoint2(0.8096279404, -0.4568793371), new InsulationPoint2(0.8551015341, -0.4421708867), new InsulationPoint2(0.8974532371, -0.4252974932), new InsulationPoint2(0.9356208553, -0.4060981372), new InsulationPoint2(0.9678252946, -0.3843531522), new InsulationPoint2(0.9909624810, -0.3599245691), new InsulationPoint2(1.0000000000, -0.3333333333),
        };

        public static readonly InsulationPoint2[] UpLeft = new[]
        {
            new InsulationPoint2(1.0000000000, -0.3333333333), new InsulationPoint2(0.9972088921, -0.3033630057), new InsulationPoint2(0.9891783808, -0.2736282217), new InsulationPoint2(0.9765171387, -0.2442970436), new InsulationPoint2(0.9598881112, -0.2154636064), new InsulationPoint2(0.9399410430, -0.1871596820), new InsulationPoint2(0.9172745307, -0.1593710614), new InsulationPoint2(0.8924217210, -0.1320528432), new InsulationPoint2(0.8658508121, -0.1051412314), new InsulationPoint2(0.8379731624, -0.0785616340), new InsulationPoint2(0.8091544837, -0.0522337606), new InsulationPoint2(0.7797267610, -0.0260745865), new InsulationPoint2(0.7499996251, 0.0000003282), new InsulationPoint2(0.7202728690, 0.0260749125), new InsulationPoint2(0.6908451542, 0.0522340862), new InsulationPoint2(0.6620264213, 0.0785620214), new InsulationPoint2(0.6341486785, 0.1051417305), new InsulationPoint2(0.6075776704, 0.1320534829), new InsulationPoint2(0.5827247933, 0.1593718423), new InsulationPoint2(0.5600582801, 0.1871605689), new InsulationPoint2(0.5401113030, 0.2154645163), new InsulationPoint2(0.5234824579, 0.2442978390), new InsulationPoint2(0.5108214476, 0.2736287069), new InsulationPoint2(0.5027911079, 0.3033630057), new InsulationPoint2(0.5000000000, 0.3333333333),
        };

        public static readonly InsulationPoint2[] Top = new[]
        {
            new InsulationPoint2(0.5000000000, 0.3333333333), new InsulationPoint2(0.5090375190, 0.3599245691), new InsulationPoint2(0.5321747054, 0.3843531522), new InsulationPoint2(0.5643791447, 0.4060981372), new InsulationPoint2(0.6025467629, 0.4252974932), new InsulationPoint2(0.6448984659, 0.4421708867), new InsulationPoint2(0.6903720596, 0.4568793371), new InsulationPoint2(0.7382841037, 0.4695073983), new InsulationPoint2(0.7881559372, 0.4800709360), new InsulationPoint2(0.8396113833, 0.4885248132), new InsulationPoint2(0.8923126331, 0.4947695883), new InsulationPoint2(0.9459105322, 0.4986573548), new InsulationPoint2(1.0000000000, 0.5000000000), new InsulationPoint2(1.0540895265, 0.4986573519), new InsulationPoint2(1.1076875497, 0.4947695708), new InsulationPoint2(1.1603889292, 0.4885247690), new InsulationPoint2(1.2118443994, 0.4800708728), new InsulationPoint2(1.2617160630, 0.4695073588), new InsulationPoint2(1.3096279404, 0.4568793371), new InsulationPoint2(1.3551015341, 0.4421708867), new InsulationPoint2(1.3974532371, 0.4252974932), new InsulationPoint2(1.4356208553, 0.4060981372), new InsulationPoint2(1.4678252946, 0.3843531522), new InsulationPoint2(1.4909624810, 0.3599245691), new InsulationPoint2(1.5000000000, 0.3333333333),
        };

        public static readonly InsulationPoint2[] EndCap = new[]
        {
            new InsulationPoint2(0.0000000000, -0.3333333333), new InsulationPoint2(0.0024901690, -0.3467567318), new InsulationPoint2(0.0094206893, -0.3597900737), new InsulationPoint2(0.0199235494, -0.3722162880), new InsulationPoint2(0.0332247195, -0.3839566048), new InsulationPoint2(0.0487177837, -0.3950067793), new InsulationPoint2(0.0659510312, -0.4053943212), new InsulationPoint2(0.0845922003, -0.4151562494), new InsulationPoint2(0.1043956078, -0.4243290041), new InsulationPoint2(0.1251771889, -0.4329444083), new InsulationPoint2(0.1467971281, -0.4410284959), new InsulationPoint2(0.1691457841, -0.4486007490), new InsulationPoint2(0.1921377571, -0.4556753758), new InsulationPoint2(0.2157038707, -0.4622609688), new InsulationPoint2(0.2397871717, -0.4683610264), new InsulationPoint2(0.2643395776, -0.4739742031), new InsulationPoint2(0.2893192560, -0.4790944556), new InsulationPoint2(0.3146884653, -0.4837110878), new InsulationPoint2(0.3404116257, -0.4878086966), new InsulationPoint2(0.3664536149, -0.4913670577), new InsulationPoint2(0.3927779342, -0.4943609301), new InsulationPoint2(0.4193446719, -0.4967598300), new InsulationPoint2(0.4461082980, -0.4985278408), new InsulationPoint2(0.4730150686, -0.4996235161), new InsulationPoint2(0.5000000000, -0.5000000000),
        };
    }
}
