/*
 * Runs an export plan and reports progress. Execute rebuilds the plan with the write probe turned
 * on, returns only its error messages if it has any errors, hands an approved plan to an optional
 * callback, and adds raster-quality warnings. It then runs either one combined run or per-sheet
 * pairs, checking for cancellation before each sheet. The tracker counts stages, one for each file
 * planned (a combined PDF counts once), and publishes snapshots through optional callbacks; the
 * reporter turns plan items into sheet labels and percentages within a sheet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// CurrentSheetPercent measures progress across one sheet's formats, and OverallPercent
    /// measures progress across all stages.
    /// </summary>
    internal sealed class SmartExportProgress
    {
        public string SheetNumber { get; set; }
        public string SheetName { get; set; }
        public string OutputType { get; set; }
        public int CurrentSheetPercent { get; set; }
        public int OverallPercent { get; set; }
        public int SucceededCount { get; set; }
        public int SkippedCount { get; set; }
        public int FailedCount { get; set; }
        public int CompletedStages { get; set; }
        public int TotalStages { get; set; }
    }

    /// <summary>
    /// Every callback is optional: a null callback means no reports and no cancellation.
    /// </summary>
    internal sealed class SmartExportExecutionOptions
    {
        public Action<SmartExportProgress> ProgressChanged { get; set; }
        public Func<bool> IsCancellationRequested { get; set; }
        /// <summary>
        /// Gets true before each export call and false after it.
        /// </summary>
        public Action<bool> ProductionChanged { get; set; }
    }

    internal sealed class SmartExportProgressTracker
    {
        private readonly SmartExportExecutionOptions options;
        private readonly int totalStages;
        private int completedStages;
        private int succeeded;
        private int skipped;
        private int failed;

        public SmartExportProgressTracker(int totalStages, SmartExportExecutionOptions options)
        {
            // A negative total is clamped to 0, which Publish reports as 100% overall.
            this.totalStages = Math.Max(0, totalStages);
            this.options = options;
        }

        /// <summary>
        /// The false notification sits in finally, so it is sent even when the export throws; the
        /// exception still propagates to the caller.
        /// </summary>
        public bool RunProduction(Func<bool> export)
        {
            NotifyProduction(true);
            try { return export(); }
            finally { NotifyProduction(false); }
        }

        /// <summary>
        /// Callback exceptions are swallowed so a failing handler cannot stop an export or hide the
        /// export's own exception.
        /// </summary>
        private void NotifyProduction(bool active)
        {
            try
            {
                if (options != null && options.ProductionChanged != null)
                    options.ProductionChanged(active);
            }
            catch { }
        }

        public bool IsCancellationRequested()
        {
            return options != null && options.IsCancellationRequested != null && options.IsCancellationRequested();
        }

        public void Start(string sheetNumber, string sheetName, string outputType)
        {
            // A stage that starts without an explicit figure begins at 0% within its sheet.
            Start(sheetNumber, sheetName, outputType, 0);
        }

        public void Start(string sheetNumber, string sheetName, string outputType, int currentSheetPercent)
        {
            Publish(sheetNumber, sheetName, outputType, currentSheetPercent);
        }

        public void Complete(string sheetNumber, string sheetName, string outputType, SmartExportProgressOutcome outcome)
        {
            Complete(sheetNumber, sheetName, outputType, outcome, 100);
        }

        public void Complete(
            string sheetNumber,
            string sheetName,
            string outputType,
            SmartExportProgressOutcome outcome,
            int currentSheetPercent)
        {
            // Any outcome other than Succeeded or Skipped is counted as a failure.
            completedStages++;
            if (outcome == SmartExportProgressOutcome.Succeeded) succeeded++;
            else if (outcome == SmartExportProgressOutcome.Skipped) skipped++;
            else failed++;
            Publish(sheetNumber, sheetName, outputType, currentSheetPercent);
        }

        private void Publish(string sheetNumber, string sheetName, string outputType, int currentSheetPercent)
        {
            if (options == null || options.ProgressChanged == null) return;
            // Integer division rounds down, so 3 of 8 stages gives 37; Min caps the figure if more
            // stages complete than were counted.
            int percent = totalStages == 0 ? 100 : Math.Min(100, completedStages * 100 / totalStages);
            // Each publish sends a new snapshot; null labels become empty strings and the sheet
            // percentage is clamped to 0 to 100.
            options.ProgressChanged(new SmartExportProgress
            {
                SheetNumber = sheetNumber ?? string.Empty,
                SheetName = sheetName ?? string.Empty,
                OutputType = outputType ?? string.Empty,
                CurrentSheetPercent = Math.Max(0, Math.Min(100, currentSheetPercent)),
                OverallPercent = percent,
                SucceededCount = succeeded,
                SkippedCount = skipped,
                FailedCount = failed,
                CompletedStages = completedStages,
                TotalStages = totalStages
            });
        }
    }

    internal sealed partial class SmartExportService
    {
        private readonly SmartExportPlanBuilder planBuilder;

        public SmartExportService() : this(new SmartExportPlanBuilder())
        {
        }

        internal SmartExportService(SmartExportPlanBuilder planBuilder)
        {
            if (planBuilder == null) throw new ArgumentNullException("planBuilder");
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

        internal SmartExportSummary Execute(
            Document document,
            SmartExportRequest request,
            SmartExportExecutionOptions options,
            Action<SmartExportPlan> validateApprovedPlan)
        {
            SmartExportSummary summary = new SmartExportSummary();
            // Passing true makes planning create and probe the output folders, and this overload
            // also inspects existing files.
            SmartExportPlan plan = planBuilder.Build(document, request, true);
            // Only Error-severity messages reach the summary on this path, and nothing is
            // exported.
            if (plan.HasErrors)
            {
                foreach (ExportValidationIssue issue in plan.AllIssues())
                    if (issue.Severity == ExportIssueSeverity.Error)
                        summary.ValidationIssues.Add(issue.Message);
                return summary;
            }

            // Runs after the error check and before any export, so the callback only ever sees an
            // error-free plan.
            if (validateApprovedPlan != null) validateApprovedPlan(plan);

            if (request.ExportPdf && RevitExportCompatibility.GetPdfBackend(document) == PdfExportBackend.BrivotoRaster)
            {
                foreach (SmartExportPlanItem pdfItem in plan.Items)
                    summary.Warnings.Add(BrivotoLegacyRasterService.DescribeQuality(pdfItem.Sheet, request.PdfSetup));
            }

            SmartExportProgressReporter progressReporter = new SmartExportProgressReporter(request, plan, options);
            // A combined run handles all sheets and returns here, skipping the per-sheet loop.
            if (request.ExportPdf && request.PdfOutputMode == SmartExporterPdfOutputMode.CombinedFile)
            {
                ExportCombinedRun(document, request, plan, summary, progressReporter);
                return summary;
            }

            foreach (SmartExportPlanItem item in plan.Items)
            {
                // Cancellation is checked only before each sheet starts, never while a sheet is
                // being exported.
                if (progressReporter.IsCancellationRequested())
                {
                    summary.Cancelled = true;
                    summary.Warnings.Add("Export cancelled safely before the next sheet.");
                    break;
                }
                ExportPair(document, request, item, summary, progressReporter);
            }

            return summary;
        }

        private sealed class SmartExportProgressReporter
        {
            private readonly SmartExportProgressTracker tracker;
            private readonly int formatsPerSheet;
            private readonly Dictionary<string, int> completedBySheet;

            public SmartExportProgressReporter(
                SmartExportRequest request,
                SmartExportPlan plan,
                SmartExportExecutionOptions options)
            {
                bool combinedPdf = request.ExportPdf && request.PdfOutputMode == SmartExporterPdfOutputMode.CombinedFile;
                // Example: with 5 sheets, separate PDFs plus DWG give 10 stages, a combined PDF
                // plus DWG gives 1 + 5 = 6, and a combined PDF alone gives 1.
                int stages = (combinedPdf ? 1 : request.ExportPdf ? plan.Items.Count : 0) + (request.ExportDwg ? plan.Items.Count : 0);
                tracker = new SmartExportProgressTracker(stages, options);
                // A combined PDF is not counted as one of a sheet's formats, so with DWG it leaves
                // one format per sheet.
                formatsPerSheet = (request.ExportPdf && !combinedPdf ? 1 : 0) + (request.ExportDwg ? 1 : 0);
                // Completed formats per sheet, keyed by the sheet's UniqueId.
                completedBySheet = new Dictionary<string, int>(StringComparer.Ordinal);
            }

            public bool RunProduction(Func<bool> export) { return tracker.RunProduction(export); }
            public bool IsCancellationRequested() { return tracker.IsCancellationRequested(); }

            public void Start(SmartExportPlanItem item, string outputType)
            {
                tracker.Start(GetSheetNumber(item), GetSheetName(item), outputType, GetCurrentSheetPercent(item, false));
            }

            public void Complete(SmartExportPlanItem item, string outputType, SmartExportProgressOutcome outcome)
            {
                tracker.Complete(GetSheetNumber(item), GetSheetName(item), outputType, outcome,
                    GetCurrentSheetPercent(item, true));
            }

            private int GetCurrentSheetPercent(SmartExportPlanItem item, bool completeStage)
            {
                // A stage with no sheet, such as the combined PDF, reports 0% when it starts and
                // 100% when it completes.
                if (item == null || item.Sheet == null) return completeStage ? 100 : 0;
                string key = item.Sheet.UniqueId;
                int completed;
                if (!completedBySheet.TryGetValue(key, out completed)) completed = 0;
                if (completeStage)
                {
                    completed++;
                    completedBySheet[key] = completed;
                }
                // Example: with 2 formats per sheet, the first completion reports 50 and the
                // second reports 100.
                return formatsPerSheet <= 0 ? 100 : Math.Min(100, completed * 100 / formatsPerSheet);
            }

            private static string GetSheetNumber(SmartExportPlanItem item)
            {
                // These fallback labels name the combined stage, which has no single sheet.
                return item != null && item.Sheet != null ? item.Sheet.SheetNumber : "All selected sheets";
            }

            private static string GetSheetName(SmartExportPlanItem item)
            {
                return item != null && item.Sheet != null ? item.Sheet.Name : "Combined PDF";
            }
        }

        private static bool ExportPdf(
            Document document,
            SmartExportRequest request,
            SmartExportPlanItem item,
            Action<string> report)
        {
            // Splits the planned PdfPath into its folder and base name and passes the engine this
            // one sheet's id.
            return BrivotoPdfEngine.Export(document, Path.GetDirectoryName(item.PdfPath),
                Path.GetFileNameWithoutExtension(item.PdfPath), item.Sheet.Id,
                request.PdfPresetName, request.PdfSetup, report);
        }

        private static bool ExportDwg(Document document, SmartExportRequest request, SmartExportPlanItem item)
        {
            // The using block disposes the options once the export returns.
            using (DWGExportOptions options = ExportPresetService.CreateDwgOptions(document, request.DwgPresetName))
            {
                List<ElementId> ids = new List<ElementId>();
                ids.Add(item.Sheet.Id);
                // Exports only this item's sheet and returns the result of Revit's Export call.
                return document.Export(Path.GetDirectoryName(item.DwgPath),
                    Path.GetFileNameWithoutExtension(item.DwgPath), ids, options);
            }
        }
    }
}
