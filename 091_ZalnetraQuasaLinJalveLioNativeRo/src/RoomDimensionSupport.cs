/*
 * Collects Revit failure texts during a transaction, and records the ids of created dimensions
 * together with their expected segment lengths.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions
{
    internal sealed class RoomFailureCollector : IFailuresPreprocessor
    {
        internal readonly List<string> Messages = new List<string>();
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            foreach (var failure in accessor.GetFailureMessages())
                Messages.Add(failure.GetDescriptionText());
            // Every failure message, warnings included, is recorded and forces rollback. Messages
            // is never cleared, so reusing the collector accumulates texts.
            return Messages.Count > 0 ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
        }
    }

    internal sealed class RoomCreatedDimensions
    {
        internal readonly List<ElementId> Ids = new List<ElementId>();
        /// <summary>
        /// Expected[i] belongs to Ids[i]. Add copies the sequence, so later changes by the caller
        /// do not reach it.
        /// </summary>
        internal readonly List<List<double>> Expected = new List<List<double>>();
        internal void Add(Dimension dimension, IEnumerable<double> expected)
        {
            Ids.Add(dimension.Id);
            Expected.Add(new List<double>(expected));
        }
    }
}
