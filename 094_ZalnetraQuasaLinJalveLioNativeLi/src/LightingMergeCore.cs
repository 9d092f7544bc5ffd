/*
 * Plain data holders. LightingMergeResult gathers a removed count, dimensions, warnings and
 * LightingMergeDetail entries, each with axis, state, element and dimension ids, reference and
 * segment counts and replaced ids; its lists start empty, never null.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Zalnetra.QuasaLin.JalveLioNative.LightingDim {
    internal sealed class LightingMergeDetail {
        internal string Axis;
        internal string State;
        internal ElementId ElementId;
        internal long DimensionId;
        internal int ReferenceCount;
        internal int SegmentCount;
        internal readonly List<long> ReplacedIds=new List<long>();
    }

    internal sealed class LightingMergeResult {
        internal int RemovedCount;
        internal readonly List<Dimension> Dimensions=new List<Dimension>();
        internal readonly List<LightingMergeDetail> Chains=new List<LightingMergeDetail>();
        internal readonly List<string> Warnings=new List<string>();
    }
}
