/*
 * Creates linear dimensions in one Revit transaction. They run from selected lighting fixtures to
 * wall faces and between fixtures aligned on the same axis, and are then consolidated. The outcome
 * for each fixture and each chain is reported back. Execute checks the document, the active plan
 * view, the selection, the dimension type and the millimetre inputs before anything is written.
 * Deduplicated lights and walls then feed face and fixture-record collection, then per-fixture
 * horizontal and vertical dimensions, then aligned chains, then a merge pass. Any exception rolls
 * the transaction back and clears the result's dimension list, and collected failure messages are
 * appended to diagnostics on both paths.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Zalnetra.QuasaLin.JalveLioNative.LightingDim
{
    internal static class LightingRun
    {
        /// <summary>
        /// Keeps the first element for each id number, in input order, and drops nulls; a null
        /// sequence gives an empty list. Example: elements with ids 5, 7, 5 give a list of the
        /// elements 5 and 7.
        /// </summary>
        static List<Element> Unique(IEnumerable<Element> input)
        {
            List<Element> output = new List<Element>();
            HashSet<long> ids = new HashSet<long>();
            if (input == null) return output;
            foreach (Element element in input)
                if (element != null && ids.Add(LightingGeometry.IdNumber(element.Id))) output.Add(element);
            return output;
        }
        /// <summary>
        /// Does not let exceptions escape: every failure ends up as text in FatalError, and
        /// Committed is set to true only after Commit reports Committed. Tolerance and offset
        /// arrive in millimetres and are converted to feet before each geometry call.
        /// </summary>
        internal static LightingRunResult Execute(Document document, View view, IEnumerable<Element> lights,
            IEnumerable<Element> walls, DimensionType type, double toleranceMm, double offsetMm,
            bool allowEmptyWalls)
        {
            LightingRunResult result = new LightingRunResult();
            result.ToleranceMm = toleranceMm;
            result.OffsetMm = offsetMm;
            LightingFailureCollector failures = new LightingFailureCollector();
            Transaction transaction = null;
            try
            {
                if (document == null || document.IsFamilyDocument)
                    throw new InvalidOperationException("Open a Revit project, not the Family Editor.");
                if (view == null || view.IsTemplate || !(view is ViewPlan))
                    throw new InvalidOperationException("Activate a floor plan or reflected ceiling plan.");
                // IsModifiable is true while another transaction or edit is open, and starting a
                // second transaction then would fail, so that state is rejected before any work.
                if (document.IsReadOnly || document.IsModifiable)
                    throw new InvalidOperationException("Finish the current edit command and use an editable project.");
                List<Element> lightList = Unique(lights);
                List<Element> wallList = Unique(walls);
                // The && binds tighter than ||, so this reads "no lights, or no walls while empty
                // walls are not allowed"; with allowEmptyWalls set, zero walls passes.
                if (lightList.Count == 0 || wallList.Count == 0 && !allowEmptyWalls)
                    throw new InvalidOperationException("Select at least one lighting fixture and one target wall.");
                if (type == null || type.StyleType != DimensionStyleType.Linear)
                    throw new InvalidOperationException("Select a linear dimension type.");
                if (Double.IsNaN(toleranceMm) || Double.IsInfinity(toleranceMm) || toleranceMm < 0.0 ||
                    Double.IsNaN(offsetMm) || Double.IsInfinity(offsetMm))
                    throw new InvalidOperationException("The alignment tolerance and line offset must be finite millimetre values.");

                // Horizontal dimensions measure along right with up as the cross axis, and
                // vertical dimensions swap the two, as the AxisDimension calls below show.
                XYZ right = view.RightDirection.Normalize();
                XYZ up = view.UpDirection.Normalize();
                List<LightingFaceRecord> faces = LightingGeometry.TargetFaces(document, wallList, right, up);
                if (faces.Count == 0 && !allowEmptyWalls)
                    throw new InvalidOperationException("No dimensionable planar outer faces were found in the selected walls.");
                // Existing dimensions are read before the transaction starts. The same dictionary
                // goes to every creation and merge call, and the snapshot taken from it is
                // compared with the committed dimensions in FinalCounts.
                Dictionary<string, Dimension> existing =
                    LightingDimensionsCore.Existing(document, view, type);
                var before = LightingMerge.Snapshot(existing.Values);
                List<LightingFixtureRecord> fixtureRecords =
                    LightingDimensionsCore.FixtureRecords(document, view, lightList);
                List<Dimension> createdDimensions = new List<Dimension>();
                HashSet<long> createdIds = new HashSet<long>();
                transaction = new Transaction(document, "ZENTANOR | Lighting Dimensions");
                TransactionStatus status = transaction.Start();
                if (status != TransactionStatus.Started)
                    throw new InvalidOperationException("Revit could not start the dimension transaction.");
                FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
                // The preprocessor collects Revit failure messages, so they can be reported
                // whether the commit succeeds or rolls back.
                options.SetFailuresPreprocessor(failures);
                options.SetClearAfterRollback(true);
                transaction.SetFailureHandlingOptions(options);
                Dictionary<long, LightingFixtureRecord> recordById =
                    new Dictionary<long, LightingFixtureRecord>();
                // A later record with the same id overwrites an earlier one. A light with no
                // record is still listed in Fixtures, with an Error and no dimensions.
                foreach (var record in fixtureRecords) recordById[record.Id] = record;
                foreach (Element light in lightList)
                {
                    long elementId = LightingGeometry.IdNumber(light.Id);
                    LightingFixtureResult fixtureResult = new LightingFixtureResult();
                    fixtureResult.ElementId = elementId;
                    result.Fixtures.Add(fixtureResult);
                    LightingFixtureRecord record;
                    if (!recordById.TryGetValue(elementId, out record))
                    {
                        fixtureResult.Error = "Could not determine the element centre.";
                        continue;
                    }
                    fixtureResult.Horizontal = LightingDimensionsCore.AxisDimension(document, view, "horizontal", faces,
                        record, right, up, true, record.Horizontal, type,
                        LightingGeometry.MillimetersToFeet(offsetMm), existing);
                    // createdIds.Add returns false for an id already seen, so a dimension returned
                    // by more than one step enters createdDimensions only once.
                    if (fixtureResult.Horizontal.Dimension != null &&
                        createdIds.Add(LightingGeometry.IdNumber(fixtureResult.Horizontal.Dimension.Id)))
                        createdDimensions.Add(fixtureResult.Horizontal.Dimension);
                    // Regenerates so the vertical pass works on model geometry that includes the
                    // horizontal dimension just created.
                    document.Regenerate();
                    fixtureResult.Vertical = LightingDimensionsCore.AxisDimension(document, view, "vertical", faces,
                        record, up, right, false, record.Vertical, type,
                        LightingGeometry.MillimetersToFeet(offsetMm), existing);
                    if (fixtureResult.Vertical.Dimension != null &&
                        createdIds.Add(LightingGeometry.IdNumber(fixtureResult.Vertical.Dimension.Id)))
                        createdDimensions.Add(fixtureResult.Vertical.Dimension);
                }
                document.Regenerate();
                // The true flag selects horizontal chains; both tolerance and offset are converted
                // from millimetres to feet.
                result.HorizontalChains.AddRange(LightingDimensionsCore.AlignedChains(document, view, fixtureRecords, true,
                    LightingGeometry.MillimetersToFeet(toleranceMm),
                    LightingGeometry.MillimetersToFeet(offsetMm),
                    type, existing));
                foreach (LightingChainResult chain in result.HorizontalChains)
                    if (chain.Dimension != null &&
                        createdIds.Add(LightingGeometry.IdNumber(chain.Dimension.Id)))
                        createdDimensions.Add(chain.Dimension);
                document.Regenerate();
                result.VerticalChains.AddRange(LightingDimensionsCore.AlignedChains(document, view, fixtureRecords, false,
                    LightingGeometry.MillimetersToFeet(toleranceMm),
                    LightingGeometry.MillimetersToFeet(offsetMm),
                    type, existing));
                foreach (LightingChainResult chain in result.VerticalChains)
                    if (chain.Dimension != null &&
                        createdIds.Add(LightingGeometry.IdNumber(chain.Dimension.Id)))
                        createdDimensions.Add(chain.Dimension);
                document.Regenerate();
                // The merge receives every newly created dimension, and its Dimensions list
                // becomes the reported result after commit.
                result.Merge = LightingMerge.Merge(document, view, createdDimensions,
                    fixtureRecords, faces, type, existing);
                document.Regenerate();

                // Commit can return another status when failures force a rollback; the exception
                // then carries the collected failure messages into FatalError.
                status = transaction.Commit();
                if (status != TransactionStatus.Committed)
                    throw new InvalidOperationException("Revit rolled back the dimension batch. " + String.Join(" | ", failures.Messages));
                result.Committed = true;
                result.Dimensions.AddRange(result.Merge.Dimensions);
                result.FinalCounts = LightingMerge.FinalCounts(result.Dimensions, before);
                result.Diagnostics.Add("Continuous-chain consolidation: " + result.Merge.Chains.Count + " line(s); " +
                    result.Merge.RemovedCount + " separate piece(s) replaced.");
                if (wallList.Count == 0)
                    result.Diagnostics.Add("All selected walls were excluded; only aligned lighting chains were attempted.");
            }
            catch (Exception ex)
            {
                // Rolls back only while the transaction is still Started; after a failed commit it
                // is no longer Started, so no second rollback is tried. A rollback error is stored
                // as a warning and does not replace the original error, and the dimension list is
                // cleared so a failed batch reports none.
                result.FatalError = ex.ToString();
                if (transaction != null && transaction.GetStatus() == TransactionStatus.Started)
                {
                    try { transaction.RollBack(); }
                    catch (Exception rollbackEx) { result.Diagnostics.Add("Rollback warning: " + rollbackEx.Message); }
                }
                result.Dimensions.Clear();
                result.Diagnostics.Add("Batch not committed. No successful result is claimed.");
            }
            finally
            {
                // Runs after success and after failure, so failure messages are always reported
                // and the transaction is always disposed.
                result.Diagnostics.AddRange(failures.Messages);
                if (transaction != null) transaction.Dispose();
            }
            return result;
        }
    }
}
