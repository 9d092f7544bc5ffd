/*
 * Carries the results for one edge: gap intervals, references each paired with a double, and
 * evidence strings. The constructor keeps the given lists themselves and does not copy them.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions
{
    internal sealed class RoomMaterialResult
    {
        internal readonly List<Interval> Gaps;
        internal readonly List<KeyValuePair<double, Reference>> EdgeReferences;
        internal readonly List<string> Evidence;
        internal RoomMaterialResult(List<Interval> gaps, List<KeyValuePair<double, Reference>> edgeReferences, List<string> evidence)
        {
            Gaps = gaps; EdgeReferences = edgeReferences; Evidence = evidence;
        }
    }
}
