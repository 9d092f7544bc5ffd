/*
 * Exports the sheets of a validated plan from a Revit document to PDF, DWG or both, and records
 * every result in one shared summary. Execute builds the plan and stops early when it has errors.
 * Otherwise it sends the run either to one combined-PDF batch (plus per-sheet DWGs) or to one
 * paired batch per sheet. Each batch wraps its target paths in a SafeExportBatch that is committed
 * only when every expected file exists, and rolled back otherwise. A nested progress reporter
 * counts stages per run and per sheet and passes start and complete events to a tracker.
 */
namespace Rocks.ArrayFamilyByPath
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using Autodesk.Revit.DB;

	/// <summary>
	/// Holds no per-run state: each Execute call creates its own summary, plan and progress
	/// reporter.
	/// </summary>
	internal sealed class SmartExportService
	{
		/// <summary>
		/// Never null once constructed, because the internal constructor rejects null.
		/// </summary>
		private readonly SmartExportPlanBuilder planBuilder;

		public SmartExportService() : this(new SmartExportPlanBuilder())
		{
		}

		/// <summary>
		/// A null builder is rejected here, not at the first Execute.
		/// </summary>
		internal SmartExportService(SmartExportPlanBuilder planBuilder)
		{
			if (planBuilder == null)
			{
				throw new ArgumentNullException("planBuilder");
			}

			this.planBuilder = planBuilder;
		}

		public SmartExportSummary Execute(Document document, SmartExportRequest request)
		{
			return Execute(document, request, null);
		}

		public SmartExportSummary Execute(Document document, SmartExportRequest request, SmartExportExecutionOptions options)
		{
			return Execute(document, request, options, null);
		}

		/// <summary>
		/// validateApprovedPlan sees only a plan with no errors, and runs before any file is
		/// touched; an exception it throws leaves the call with nothing exported.
		/// </summary>
		internal SmartExportSummary Execute(Document document, SmartExportRequest request, SmartExportExecutionOptions options, Action<SmartExportPlan> validateApprovedPlan)
		{
			SmartExportSummary summary = new SmartExportSummary();
			SmartExportPlan plan = planBuilder.Build(document, request, true);

			// Only Error-severity messages are copied into the summary; other issues are dropped,
			// and nothing is exported.
			if (plan.HasErrors)
			{
				foreach (ExportValidationIssue issue in plan.AllIssues())
				{
					if (issue.Severity == ExportIssueSeverity.Error)
					{
						summary.ValidationIssues.Add(issue.Message);
					}
				}

				return summary;
			}

			if (validateApprovedPlan != null)
			{
				validateApprovedPlan(plan);
			}

			// One quality warning per plan item is added before any export starts, in both
			// combined and separate PDF modes.
			if (request.ExportPdf && RevitExportCompatibility.GetPdfBackend(document) == PdfExportBackend.BrivotoRaster)
			{
				foreach (SmartExportPlanItem item in plan.Items)
				{
					summary.Warnings.Add(BrivotoLegacyRasterService.DescribeQuality(item.Sheet, request.PdfSetup));
				}
			}

			// The reporter reads the same request fields as the branch below, so its stage total
			// matches the path taken.
			SmartExportProgressReporter progress =
				new SmartExportProgressReporter(request, plan, options);
			if (request.ExportPdf &&
				request.PdfOutputMode == SmartExporterPdfOutputMode.CombinedFile)
			{
				ExportCombinedRun(document, request, plan, summary, progress);
				return summary;
			}

			// Cancellation is checked only between sheets, so a sheet already started finishes its
			// pair, and pairs committed earlier stay exported.
			foreach (SmartExportPlanItem item in plan.Items)
			{
				// Once cancelled, no later pair is started.
				if (progress.IsCancellationRequested())
				{
					summary.Cancelled = true;
					summary.Warnings.Add("Export cancelled safely before the next sheet.");
					break;
				}

				ExportPair(document, request, item, summary, progress);
			}

			return summary;
		}

		private static void ExportCombinedRun(
			Document document,
			SmartExportRequest request,
			SmartExportPlan plan,
			SmartExportSummary summary,
			SmartExportProgressReporter progress)
		{
			// The combined PDF and every DWG form one batch, so a failure in any one of them rolls
			// back all of them.
			List<string> trackedTargets = new List<string>();
			trackedTargets.Add(plan.CombinedPdfPath);
			if (request.ExportDwg)
			{
				foreach (SmartExportPlanItem item in plan.Items)
				{
					trackedTargets.Add(item.DwgPath);
				}
			}

			using (SafeExportBatch safeBatch =
				SafeExportBatch.Prepare(trackedTargets, request.OverwritePolicy, summary))
			{
				// Each stage still gets a Start before its Skipped completion, so the tracker sees
				// every counted stage open and close.
				if (!safeBatch.ShouldExport)
				{
					progress.Start(null, "Combined PDF");
					progress.Complete(null, "Combined PDF", SmartExportProgressOutcome.Skipped);
					foreach (SmartExportPlanItem item in plan.Items)
					{
						if (request.ExportDwg)
						{
							progress.Start(item, "DWG");
							progress.Complete(item, "DWG", SmartExportProgressOutcome.Skipped);
						}
					}

					return;
				}

				List<string> formatFailures = new List<string>();
				// Kept separate from the failure list, so a cancelled run is neither reported as
				// failed nor checked for missing files.
				bool cancelled = false;
				try
				{
					List<ElementId> sheetIds = new List<ElementId>();
					// Sheet ids keep plan order, and the combined PDF receives them in that order.
					foreach (SmartExportPlanItem item in plan.Items)
					{
						sheetIds.Add(item.Sheet.Id);
					}

					progress.Start(null, "Combined PDF");
					// A false result adds a failure that begins with the target path; the engine's
					// warnings go straight into summary.Warnings.
					if (
						!progress.RunProduction(
							() => BrivotoPdfEngine.Export(
								document,
								Path.GetDirectoryName(plan.CombinedPdfPath),
								Path.GetFileNameWithoutExtension(plan.CombinedPdfPath),
								sheetIds,
								request.PdfPresetName,
								request.PdfSetup,
								summary.Warnings.Add
							)
						)
					)
					{
						formatFailures.Add(
							plan.CombinedPdfPath +
							" - Revit did not create the expected combined PDF."
						);
					}

					if (request.ExportDwg)
					{
						foreach (SmartExportPlanItem item in plan.Items)
						{
							// Cancellation between DWG sheets is thrown and caught below, so the
							// combined PDF already written is rolled back too.
							if (progress.IsCancellationRequested())
							{
								throw new OperationCanceledException(
									"Export cancelled safely before the next DWG sheet."
								);
							}

							progress.Start(item, "DWG");
							if (!progress.RunProduction(() => ExportDwg(document, request, item)))
							{
								formatFailures.Add(
									item.DwgPath +
									" - Revit did not create the expected DWG."
								);
							}
						}
					}
				}
				catch (OperationCanceledException cancellation)
				{
					cancelled = true;
					summary.Warnings.Add(cancellation.Message);
				}
				catch (Exception exception)
				{
					// This message carries no path prefix, so the existence check below still adds
					// one message for each missing target.
					formatFailures.Add("Combined export failed: " + exception.Message);
				}

				// A target gets a message only when it is absent and no earlier failure starts
				// with its path. For example, after "C:\out\A.dwg - Revit did not create the
				// expected DWG." a missing C:\out\A.dwg adds nothing more.
				foreach (string target in cancelled ? new List<string>() : trackedTargets)
				{
					if (
						!File.Exists(target) &&
						!formatFailures.Exists(
							delegate(string failure)
							{
								return failure.StartsWith(
									target,
									StringComparison.OrdinalIgnoreCase
								);
							}
						)
					)
					{
						formatFailures.Add(target + " - expected output was not created.");
					}
				}

				// On cancellation the batch is rolled back and stages close as Skipped; nothing is
				// added to Failed or Exported.
				if (cancelled)
				{
					string rollbackFailure = safeBatch.Rollback();
					summary.Cancelled = true;
					if (!string.IsNullOrWhiteSpace(rollbackFailure))
					{
						summary.Warnings.Add(rollbackFailure);
					}

					progress.Complete(null, "Combined PDF", SmartExportProgressOutcome.Skipped);
					foreach (SmartExportPlanItem item in plan.Items)
					{
						if (request.ExportDwg)
						{
							progress.Complete(item, "DWG", SmartExportProgressOutcome.Skipped);
						}
					}

					return;
				}

				// FailedOutputs lists every tracked target, including files that were created and
				// then rolled back.
				if (formatFailures.Count > 0)
				{
					string rollbackFailure = safeBatch.Rollback();
					summary.Failed.AddRange(formatFailures);
					summary.FailedOutputs.AddRange(trackedTargets);
					if (!string.IsNullOrWhiteSpace(rollbackFailure))
					{
						summary.Warnings.Add(rollbackFailure);
					}

					progress.Complete(null, "Combined PDF", SmartExportProgressOutcome.Failed);
					foreach (SmartExportPlanItem item in plan.Items)
					{
						if (request.ExportDwg)
						{
							progress.Complete(item, "DWG", SmartExportProgressOutcome.Failed);
						}
					}

					return;
				}

				// Commit returns a cleanup message, which is added as a warning only after
				// progress has completed.
				string staleCleanupFailure = safeBatch.Commit();
				summary.Exported.AddRange(trackedTargets);
				if (request.ExportDwg)
				{
					foreach (SmartExportPlanItem item in plan.Items)
					{
						// PCP companion files are handled only after a successful commit, so a
						// rolled-back DWG keeps its companions.
						DwgCompanionFileCleaner.DeletePcpAfterSuccessfulExport(
							item.DwgPath,
							request.KeepDwgPcpFiles,
							summary.Warnings.Add
						);
					}
				}
				progress.Complete(null, "Combined PDF", SmartExportProgressOutcome.Succeeded);
				foreach (SmartExportPlanItem item in plan.Items)
				{
					if (request.ExportDwg)
					{
						progress.Complete(item, "DWG", SmartExportProgressOutcome.Succeeded);
					}
				}
				if (!string.IsNullOrWhiteSpace(staleCleanupFailure))
				{
					summary.Warnings.Add(staleCleanupFailure);
				}
			}
		}

		/// <summary>
		/// Exports one sheet's PDF and DWG as one batch, so that both are kept or both are rolled
		/// back.
		/// </summary>
		private static void ExportPair(Document document, SmartExportRequest request, SmartExportPlanItem item, SmartExportSummary summary, SmartExportProgressReporter progress)
		{
			List<string> trackedTargets = new List<string>();
			if (request.ExportPdf)
			{
				trackedTargets.Add(item.PdfPath);
			}

			if (request.ExportDwg)
			{
				trackedTargets.Add(item.DwgPath);
			}

			using (SafeExportBatch safeBatch = SafeExportBatch.Prepare(trackedTargets, request.OverwritePolicy, summary))
			{
				if (!safeBatch.ShouldExport)
				{
					if (request.ExportPdf)
					{
						progress.Start(item, "PDF");
						progress.Complete(item, "PDF", SmartExportProgressOutcome.Skipped);
					}

					if (request.ExportDwg)
					{
						progress.Start(item, "DWG");
						progress.Complete(item, "DWG", SmartExportProgressOutcome.Skipped);
					}

					return;
				}

				List<string> formatFailures = new List<string>();
				try
				{
					// PDF runs before DWG, so an exception during the PDF also prevents the DWG
					// from being attempted.
					if (request.ExportPdf)
					{
						progress.Start(item, "PDF");
						if (!progress.RunProduction(() => ExportPdf(document, request, item, summary.Warnings.Add)))
						{
							formatFailures.Add(item.PdfPath + " - Revit did not create the expected PDF.");
						}
					}

					if (request.ExportDwg)
					{
						progress.Start(item, "DWG");
						if (!progress.RunProduction(() => ExportDwg(document, request, item)))
						{
							formatFailures.Add(item.DwgPath + " - Revit did not create the expected DWG.");
						}
					}
				}
				catch (Exception exception)
				{
					// This failure begins with the sheet number, not a path, so the check below
					// still reports each missing file.
					formatFailures.Add(item.Sheet.SheetNumber + " - paired export failed: " + exception.Message);
				}

				// This path has no cancellation check, because cancellation is tested only in
				// Execute, between pairs.
				foreach (string target in trackedTargets)
				{
					if (!File.Exists(target) && !formatFailures.Exists(delegate(string failure) { return failure.StartsWith(target, StringComparison.OrdinalIgnoreCase); }))
					{
						formatFailures.Add(target + " - expected paired file was not created.");
					}
				}

				if (formatFailures.Count > 0)
				{
					string rollbackFailure = safeBatch.Rollback();
					summary.Failed.AddRange(formatFailures);
					summary.FailedOutputs.AddRange(trackedTargets);
					if (!string.IsNullOrWhiteSpace(rollbackFailure))
					{
						summary.Warnings.Add(rollbackFailure);
					}

					if (request.ExportPdf)
					{
						progress.Complete(item, "PDF", SmartExportProgressOutcome.Failed);
					}

					if (request.ExportDwg)
					{
						progress.Complete(item, "DWG", SmartExportProgressOutcome.Failed);
					}

					return;
				}

				string staleCleanupFailure = safeBatch.Commit();
				summary.Exported.AddRange(trackedTargets);
				if (request.ExportDwg)
				{
					DwgCompanionFileCleaner.DeletePcpAfterSuccessfulExport(
						item.DwgPath,
						request.KeepDwgPcpFiles,
						summary.Warnings.Add
					);
				}
				if (request.ExportPdf)
				{
					progress.Complete(item, "PDF", SmartExportProgressOutcome.Succeeded);
				}
				if (request.ExportDwg)
				{
					progress.Complete(item, "DWG", SmartExportProgressOutcome.Succeeded);
				}
				if (!string.IsNullOrWhiteSpace(staleCleanupFailure))
				{
					summary.Warnings.Add(staleCleanupFailure);
				}
			}
		}

		/// <summary>
		/// The planned path is split into folder and extension-less name for the engine call; the
		/// engine's warnings go to report.
		/// </summary>
		private static bool ExportPdf(
			Document document,
			SmartExportRequest request,
			SmartExportPlanItem item,
			Action<string> report)
		{
			return BrivotoPdfEngine.Export(
				document,
				Path.GetDirectoryName(item.PdfPath),
				Path.GetFileNameWithoutExtension(item.PdfPath),
				item.Sheet.Id,
				request.PdfPresetName,
				request.PdfSetup,
				report
			);
		}

		/// <summary>
		/// DWG options come from the named preset on each call and are disposed once the one-sheet
		/// export returns.
		/// </summary>
		private static bool ExportDwg(Document document, SmartExportRequest request, SmartExportPlanItem item)
		{
			using (DWGExportOptions options = ExportPresetService.CreateDwgOptions(document, request.DwgPresetName))
			{
				List<ElementId> sheetIds = new List<ElementId>();
				sheetIds.Add(item.Sheet.Id);
				return document.Export(
					Path.GetDirectoryName(item.DwgPath),
					Path.GetFileNameWithoutExtension(item.DwgPath),
					sheetIds,
					options
				);
			}
		}

		/// <summary>
		/// Turns export stages into tracker calls, with a stage total for the whole run and a
		/// percentage for each sheet.
		/// </summary>
		private sealed class SmartExportProgressReporter
		{
			private readonly SmartExportProgressTracker tracker;
			/// <summary>
			/// Counts only the per-sheet stages, because a combined PDF is not tied to any one
			/// sheet.
			/// </summary>
			private readonly int formatsPerSheet;
			/// <summary>
			/// Completed stages per sheet, keyed by UniqueId with ordinal comparison.
			/// </summary>
			private readonly Dictionary<string, int> completedBySheet;

			public SmartExportProgressReporter(
				SmartExportRequest request,
				SmartExportPlan plan,
				SmartExportExecutionOptions options)
			{
				bool combinedPdf = request.ExportPdf &&
					request.PdfOutputMode == SmartExporterPdfOutputMode.CombinedFile;
				// For example, 10 sheets with separate PDFs and DWGs give 20 stages; a combined
				// PDF with DWGs gives 1 + 10 = 11.
				int pdfStages = combinedPdf ? 1 :
					request.ExportPdf ? plan.Items.Count : 0;
				int dwgStages = request.ExportDwg ? plan.Items.Count : 0;
				this.tracker =
					new SmartExportProgressTracker(
						pdfStages + dwgStages,
						options
					);
				// Separate PDF plus DWG gives 2; combined PDF plus DWG gives 1; combined PDF alone
				// gives 0.
				this.formatsPerSheet = (request.ExportPdf && !combinedPdf ? 1 : 0) +
					(request.ExportDwg ? 1 : 0);
				this.completedBySheet =
					new Dictionary<string, int>(StringComparer.Ordinal);
			}

			public bool RunProduction(Func<bool> export)
			{
				return this.tracker.RunProduction(export);
			}

			public bool IsCancellationRequested()
			{
				return this.tracker.IsCancellationRequested();
			}

			public void Start(SmartExportPlanItem item, string outputType)
			{
				this.tracker.Start(
					GetSheetNumber(item),
					GetSheetName(item),
					outputType,
					GetCurrentSheetPercent(item, false)
				);
			}

			public void Complete(
				SmartExportPlanItem item,
				string outputType,
				SmartExportProgressOutcome outcome)
			{
				this.tracker.Complete(
					GetSheetNumber(item),
					GetSheetName(item),
					outputType,
					outcome,
					GetCurrentSheetPercent(item, true)
				);
			}

			/// <summary>
			/// Start reads the count without changing it, while Complete increments it first. With
			/// two formats: PDF start 0, PDF complete 50, DWG start 50, DWG complete 100. A null
			/// item (the combined PDF) reads 0 at start and 100 at completion, and zero formats
			/// always read 100.
			/// </summary>
			private int GetCurrentSheetPercent(
				SmartExportPlanItem item,
				bool completeStage)
			{
				if (item == null || item.Sheet == null)
				{
					return completeStage ? 100 : 0;
				}

				string sheetKey = item.Sheet.UniqueId;
				int completed;
				if (!this.completedBySheet.TryGetValue(sheetKey, out completed))
				{
					completed = 0;
				}

				if (completeStage)
				{
					completed++;
					this.completedBySheet[sheetKey] = completed;
				}

				// Math.Min caps the value at 100 when a sheet completes more stages than
				// formatsPerSheet.
				return this.formatsPerSheet > 0
					? Math.Min(100, completed * 100 / this.formatsPerSheet)
					: 100;
			}

			/// <summary>
			/// A null item stands for the combined PDF stage, which has no single sheet.
			/// </summary>
			private static string GetSheetNumber(SmartExportPlanItem item)
			{
				return item != null && item.Sheet != null
					? item.Sheet.SheetNumber
					: "All selected sheets";
			}

			private static string GetSheetName(SmartExportPlanItem item)
			{
				return item != null && item.Sheet != null
					? item.Sheet.Name
					: "Combined PDF";
			}
		}
	}
}
