/*
 * Declares plain result containers for a lighting dimension run: one per fixture, holding its
 * horizontal and vertical axis results, and one per run, gathering dimensions, chains, merge
 * outcome, counts and diagnostics. It also declares an IFailuresPreprocessor, which Revit calls
 * with the failures raised while a transaction that carries it in its failure handling options is
 * committed.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Zalnetra.QuasaLin.JalveLioNative.LightingDim
{
internal sealed class LightingFixtureResult { internal long ElementId; internal LightingAxisResult Horizontal; internal LightingAxisResult Vertical; internal string Error; }
internal sealed class LightingRunResult { internal readonly List<Dimension> Dimensions = new List<Dimension>(); internal readonly List<LightingFixtureResult> Fixtures = new List<LightingFixtureResult>(); internal readonly List<LightingChainResult> HorizontalChains = new List<LightingChainResult>(); internal readonly List<LightingChainResult> VerticalChains = new List<LightingChainResult>(); internal readonly List<string> Diagnostics = new List<string>(); internal LightingMergeResult Merge; internal Dictionary<string, int> FinalCounts; internal string FatalError; internal bool Committed; internal double OffsetMm; internal double ToleranceMm; }

// Records every failure message. Any error rolls the transaction back;
// warnings only let it continue.
internal sealed class LightingFailureCollector : IFailuresPreprocessor
{
    /// <summary>
    /// Messages is never cleared, so a collector used for a second transaction still holds the
    /// texts from the first.
    /// </summary>
    internal readonly List<string> Messages = new List<string>();
    public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
    {
        bool hasError = false;
        // The loop never stops early, so Messages ends up with the text of every failure in the
        // batch, warnings included.
        foreach (FailureMessageAccessor failure in accessor.GetFailureMessages()) { Messages.Add(failure.GetDescriptionText()); if (failure.GetSeverity() == FailureSeverity.Error) hasError = true; }
        return hasError ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
    }
}
}
