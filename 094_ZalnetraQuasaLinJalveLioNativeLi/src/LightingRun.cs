/*
 * Runs one lighting-dimension batch in a Revit plan view and reports the outcome. Execute first
 * checks its inputs and gathers the target wall faces, the existing dimensions of the chosen type
 * and the fixture records. It then opens one transaction in which it creates horizontal and
 * vertical dimensions for each fixture, adds aligned chains along both axes, and passes every
 * created dimension to LightingMerge before committing. LightingFailureCollector is attached to
 * that transaction, so Revit failure texts reach the diagnostics and any error-level failure turns
 * the commit into a rollback. Each outcome, including a failure, comes back as a LightingRunResult
 * and is not thrown.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.QuasaLin.JalveLioNative.LightingDim
{
	/// <summary>
	/// Error is set only when no fixture record matched the element id, and in that case both axis
	/// results stay null.
	/// </summary>
	internal sealed class LightingFixtureResult
	{
		internal long ElementId;
		internal string Error;
		internal LightingAxisResult Horizontal;
		internal LightingAxisResult Vertical;
	}

	/// <summary>
	/// Committed, Dimensions and FinalCounts are filled only after a successful commit. On an
	/// exception, FatalError holds the full exception text and Dimensions is cleared, while Merge
	/// and the chain lists may be partly filled.
	/// </summary>
	internal sealed class LightingRunResult
	{
		internal readonly List<Dimension> Dimensions = new List<Dimension>();
		internal readonly List<LightingFixtureResult> Fixtures = new List<LightingFixtureResult>();
		internal readonly List<LightingChainResult> HorizontalChains = new List<LightingChainResult>();
		internal readonly List<LightingChainResult> VerticalChains = new List<LightingChainResult>();
		internal readonly List<string> Diagnostics = new List<string>();
		internal LightingMergeResult Merge;
		internal Dictionary<string, int> FinalCounts;
		internal string FatalError;
		internal bool Committed;
		internal double OffsetMm;
		internal double ToleranceMm;
	}

	internal sealed class LightingFailureCollector : IFailuresPreprocessor
	{
		internal readonly List<string> Messages = new List<string>();

		/// <summary>
		/// Records every failure description and rolls the transaction back if at least one failure
		/// has error severity; warnings alone let the commit continue.
		/// </summary>
		public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
		{
			bool hasError = false;
			foreach (FailureMessageAccessor failure in accessor.GetFailureMessages())
			{
				Messages.Add(failure.GetDescriptionText());
				if (failure.GetSeverity() == FailureSeverity.Error) hasError = true;
			}
			return hasError ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
		}
	}

	internal static class LightingRun
	{
		/// <summary>
		/// Drops null elements and repeated id numbers, keeping the first occurrence in input
		/// order; a null sequence gives an empty list. For example, ids 5, 7, 5 become 5, 7.
		/// </summary>
		private static List<Element> Unique(IEnumerable<Element> input)
		{
			List<Element> result = new List<Element>();
			HashSet<long> seen = new HashSet<long>();
			if (input == null) return result;
			foreach (Element element in input)
			{
				if (element != null && seen.Add(LightingGeometry.IdNumber(element.Id))) result.Add(element);
			}
			return result;
		}

		/// <summary>
		/// The existing-dimension dictionary is read before the transaction and then shared by
		/// every creation call and by Merge. The document is regenerated after each creation step,
		/// before the next one starts.
		/// </summary>
		internal static LightingRunResult Execute(Document document, View view, IEnumerable<Element> lights, IEnumerable<Element> walls, DimensionType type, double toleranceMm, double offsetMm, bool allowEmptyWalls)
		{
			LightingRunResult result = new LightingRunResult();
			result.ToleranceMm = toleranceMm;
			result.OffsetMm = offsetMm;
			LightingFailureCollector collector = new LightingFailureCollector();
			Transaction transaction = null;
			try
			{
				if (document == null || document.IsFamilyDocument) throw new InvalidOperationException("Open a Revit project, not the Family Editor.");
				if (view == null || view.IsTemplate || !(view is ViewPlan)) throw new InvalidOperationException("Activate a floor plan or reflected ceiling plan.");
				// IsModifiable is true while a transaction is already open, which would prevent
				// this method from starting its own.
				if (document.IsReadOnly || document.IsModifiable) throw new InvalidOperationException("Finish the current edit command and use an editable project.");
				List<Element> fixtures = Unique(lights);
				List<Element> selectedWalls = Unique(walls);
				// && binds tighter than ||, so having no fixtures always fails, while having no
				// walls fails only when allowEmptyWalls is false.
				if (fixtures.Count == 0 || selectedWalls.Count == 0 && !allowEmptyWalls) throw new InvalidOperationException("Select at least one lighting fixture and one target wall.");
				if (type == null || type.StyleType != DimensionStyleType.Linear) throw new InvalidOperationException("Select a linear dimension type.");
				// The offset may be negative because it is signed, but the tolerance must be zero
				// or more.
				if (double.IsNaN(toleranceMm) || double.IsInfinity(toleranceMm) || toleranceMm < 0 || double.IsNaN(offsetMm) || double.IsInfinity(offsetMm))
					throw new InvalidOperationException("The alignment tolerance and line offset must be finite millimetre values.");

				XYZ horizontal = view.RightDirection.Normalize();
				XYZ vertical = view.UpDirection.Normalize();
				List<LightingFaceRecord> faces = LightingGeometry.TargetFaces(document, selectedWalls, horizontal, vertical);
				if (faces.Count == 0 && !allowEmptyWalls) throw new InvalidOperationException("No dimensionable planar outer faces were found in the selected walls.");
				Dictionary<string, Dimension> existing = LightingDimensionsCore.Existing(document, view, type);
				// Taken before any change so that FinalCounts can compare the committed dimensions
				// with their state before the batch.
				Dictionary<long, Tuple<XYZ, XYZ>> beforeSnapshot = LightingMerge.Snapshot(existing.Values);
				List<LightingFixtureRecord> fixtureRecords = LightingDimensionsCore.FixtureRecords(document, view, fixtures);
				List<Dimension> requested = new List<Dimension>();
				HashSet<long> requestedIds = new HashSet<long>();

				transaction = new Transaction(document, "ZENTANOR | Lighting Dimensions");
				if (transaction.Start() != TransactionStatus.Started) throw new InvalidOperationException("Revit could not start the dimension transaction.");
				FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
				options.SetFailuresPreprocessor(collector);
				// Failures are cleared after a rollback and not left posted in the document.
				options.SetClearAfterRollback(true);
				transaction.SetFailureHandlingOptions(options);

				// A later record with the same Id overwrites an earlier one, and fixtures are then
				// matched to records by element id number.
				Dictionary<long, LightingFixtureRecord> fixtureById = new Dictionary<long, LightingFixtureRecord>();
				foreach (LightingFixtureRecord fixture in fixtureRecords) fixtureById[fixture.Id] = fixture;
				// Iterates the de-duplicated elements, not the records, so every selected fixture
				// gets a result entry even when it has no record.
				foreach (Element source in fixtures)
				{
					long sourceId = LightingGeometry.IdNumber(source.Id);
					LightingFixtureResult fixtureResult = new LightingFixtureResult();
					fixtureResult.ElementId = sourceId;
					result.Fixtures.Add(fixtureResult);
					LightingFixtureRecord record;
					if (fixtureById.TryGetValue(sourceId, out record) == false)
					{
						fixtureResult.Error = "Could not determine the element centre.";
						continue;
					}
					// The horizontal axis is the measuring direction here and the vertical axis
					// the second one. The offset is converted from millimetres to feet, Revit's
					// internal length unit.
					fixtureResult.Horizontal = LightingDimensionsCore.AxisDimension(document, view, "horizontal", faces, record, horizontal, vertical, true, record.Horizontal, type, LightingGeometry.MillimetersToFeet(offsetMm), existing);
					// requestedIds keeps a dimension that is returned by more than one call from
					// being handed to the merge twice.
					if (fixtureResult.Horizontal.Dimension != null && requestedIds.Add(LightingGeometry.IdNumber(fixtureResult.Horizontal.Dimension.Id))) requested.Add(fixtureResult.Horizontal.Dimension);
					document.Regenerate();
					// Same call with the two axes swapped and the flag set to false, for the
					// vertical measurement.
					fixtureResult.Vertical = LightingDimensionsCore.AxisDimension(document, view, "vertical", faces, record, vertical, horizontal, false, record.Vertical, type, LightingGeometry.MillimetersToFeet(offsetMm), existing);
					if (fixtureResult.Vertical.Dimension != null && requestedIds.Add(LightingGeometry.IdNumber(fixtureResult.Vertical.Dimension.Id))) requested.Add(fixtureResult.Vertical.Dimension);
				}
				document.Regenerate();
				// Builds chains across fixture records along the horizontal axis; the tolerance is
				// converted to feet like the offset.
				result.HorizontalChains.AddRange(LightingDimensionsCore.AlignedChains(document, view, fixtureRecords, true, LightingGeometry.MillimetersToFeet(toleranceMm), LightingGeometry.MillimetersToFeet(offsetMm), type, existing));
				foreach (LightingChainResult chain in result.HorizontalChains)
				{
					if (chain.Dimension != null && requestedIds.Add(LightingGeometry.IdNumber(chain.Dimension.Id))) requested.Add(chain.Dimension);
				}
				document.Regenerate();
				result.VerticalChains.AddRange(LightingDimensionsCore.AlignedChains(document, view, fixtureRecords, false, LightingGeometry.MillimetersToFeet(toleranceMm), LightingGeometry.MillimetersToFeet(offsetMm), type, existing));
				foreach (LightingChainResult chain in result.VerticalChains)
				{
					if (chain.Dimension != null && requestedIds.Add(LightingGeometry.IdNumber(chain.Dimension.Id))) requested.Add(chain.Dimension);
				}
				document.Regenerate();
				// Continuous chains composed of conservative lighting centres are the editable
				// output. A complete aligned run becomes one Revit line; do not show it beside
				// the older fixture-to-fixture pieces that Revit has now consolidated.
				result.Merge = LightingMerge.Merge(document, view, requested, fixtureRecords, faces, type, existing);
				document.Regenerate();
				// The commit fails when the collector returned ProceedWithRollBack; the catch
				// below then reports the collected failure texts.
				TransactionStatus status = transaction.Commit();
				if (status != TransactionStatus.Committed)
				{
					throw new InvalidOperationException("Revit rolled back the dimension batch. " + string.Join(" | ", collector.Messages.ToArray()));
				}
				result.Committed = true;
				result.Dimensions.AddRange(result.Merge.Dimensions);
				result.FinalCounts = LightingMerge.FinalCounts(result.Dimensions, beforeSnapshot);
				result.Diagnostics.Add("Continuous-chain consolidation: " + result.Merge.Chains.Count + " line(s); " + result.Merge.RemovedCount + " separate piece(s) replaced.");
				// Reachable only with allowEmptyWalls, because an empty wall selection otherwise
				// throws during validation.
				if (selectedWalls.Count == 0) result.Diagnostics.Add("All selected walls were excluded; only aligned lighting chains were attempted.");
			}
			catch (Exception ex)
			{
				result.FatalError = ex.ToString();
				// Rollback is attempted only while the transaction is still open; after a failed
				// commit its status is no longer Started.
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
				// Runs on success and on failure, so warnings from a committed batch also reach
				// Diagnostics; after a failed commit the same texts appear here and in FatalError.
				result.Diagnostics.AddRange(collector.Messages);
				if (transaction != null) transaction.Dispose();
			}
			return result;
		}
	}
}
