/*
 * Holds the planned data for one room edge: gap intervals, positions, per-group reference choices
 * and evidence text. Choices has the list-of-groups shape that RoomNativeDimensions.Create and
 * CandidateSets take.
 */
using System.Collections.Generic;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions
{
    internal sealed class RoomSidePlan
    {
        internal readonly PhysicalRoomEdge Edge;
        internal readonly List<Interval> Gaps;
        internal readonly double[] Positions;
        internal readonly List<List<ReferenceChoice>> Choices;
        internal readonly List<string> Evidence;
        internal RoomSidePlan(PhysicalRoomEdge edge, List<Interval> gaps, double[] positions, List<List<ReferenceChoice>> choices, List<string> evidence)
        {
            Edge = edge; Gaps = gaps; Positions = positions; Choices = choices; Evidence = evidence;
        }
    }
}
