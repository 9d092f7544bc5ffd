/*
 * Reports export progress to caller-supplied callbacks. SmartExportProgressTracker counts
 * completed stages and their outcomes. Each Start or Complete call publishes a new
 * SmartExportProgress snapshot through the options' ProgressChanged callback; the options also
 * supply cancellation polling and notice of when production starts and stops.
 */
using System;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// A snapshot built by the tracker for each published update.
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
    /// Every callback is optional; the tracker skips any that are null.
    /// </summary>
    internal sealed class SmartExportExecutionOptions
    {
        public Action<SmartExportProgress> ProgressChanged { get; set; }
        public Func<bool> IsCancellationRequested { get; set; }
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
            // A negative total clamps to 0, which the published overall percent reports as 100.
            this.totalStages = Math.Max(0, totalStages);
            this.options = options;
        }
        /// <summary>
        /// Signals production on before the export and off afterwards, even if the export throws,
        /// and returns the export's own result.
        /// </summary>
        public bool RunProduction(Func<bool> export)
        {
            NotifyProduction(true);
            try { return export(); }
            finally { NotifyProduction(false); }
        }
        private void NotifyProduction(bool active)
        {
            // A throwing notifier is ignored so it cannot replace the export's result or
            // exception.
            try { if (options != null && options.ProductionChanged != null) options.ProductionChanged(active); }
            catch { }
        }
        /// <summary>
        /// Reports false when no options or callback is supplied.
        /// </summary>
        public bool IsCancellationRequested() { return options != null && options.IsCancellationRequested != null && options.IsCancellationRequested(); }
        public void Start(string sheetNumber, string sheetName, string outputType) { Start(sheetNumber, sheetName, outputType, 0); }
        /// <summary>
        /// Start only publishes; it leaves every counter unchanged.
        /// </summary>
        public void Start(string sheetNumber, string sheetName, string outputType, int currentSheetPercent) { Publish(sheetNumber, sheetName, outputType, currentSheetPercent); }
        public void Complete(string sheetNumber, string sheetName, string outputType, SmartExportProgressOutcome outcome) { Complete(sheetNumber, sheetName, outputType, outcome, 100); }
        public void Complete(string sheetNumber, string sheetName, string outputType, SmartExportProgressOutcome outcome, int currentSheetPercent)
        {
            // Counters are updated before publishing, and any outcome other than Succeeded or
            // Skipped counts as failed.
            completedStages++;
            if (outcome == SmartExportProgressOutcome.Succeeded) succeeded++;
            else if (outcome == SmartExportProgressOutcome.Skipped) skipped++;
            else failed++;
            Publish(sheetNumber, sheetName, outputType, currentSheetPercent);
        }

        private void Publish(string sheetNumber, string sheetName, string outputType, int currentSheetPercent)
        {
            if (options == null || options.ProgressChanged == null) return;
            // Overall percent uses integer division: 3 of 8 stages gives 300 / 8 = 37. The sheet
            // percent is clamped to 0–100, and null text becomes empty.
            options.ProgressChanged(new SmartExportProgress
            {
                SheetNumber = sheetNumber ?? string.Empty,
                SheetName = sheetName ?? string.Empty,
                OutputType = outputType ?? string.Empty,
                CurrentSheetPercent = Math.Max(0, Math.Min(100, currentSheetPercent)),
                OverallPercent = totalStages == 0 ? 100 : Math.Min(100, completedStages * 100 / totalStages),
                SucceededCount = succeeded,
                SkippedCount = skipped,
                FailedCount = failed,
                CompletedStages = completedStages,
                TotalStages = totalStages
            });
        }
    }
}
