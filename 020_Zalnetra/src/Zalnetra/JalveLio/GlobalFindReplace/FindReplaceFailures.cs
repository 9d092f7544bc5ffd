/*
 * Joins every failure message's description into Reason and rolls the transaction back whenever
 * any message appears; with no messages, processing simply continues.
 */
using Autodesk.Revit.DB;
namespace Zalnetra.JalveLio.GlobalFindReplace;
using System.Linq;
sealed class FindReplaceFailures:IFailuresPreprocessor
{
    internal string? Reason;
    public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
    { var messages=accessor.GetFailureMessages(); if(messages.Count==0) return FailureProcessingResult.Continue; Reason=string.Join("; ",messages.Select(m=>m.GetDescriptionText())); return FailureProcessingResult.ProceedWithRollBack; }
}
