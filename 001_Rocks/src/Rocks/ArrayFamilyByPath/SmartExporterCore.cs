/*
 * Guards overwrite-sensitive multi-format export and gives one entry point for planning and
 * running exports. SafeExportBatch.Prepare looks at all target paths of one paired delivery
 * together. If none exist, the caller may write straight away; otherwise, depending on the
 * overwrite policy, it skips, reports failure, or moves every existing target aside to a uniquely
 * named backup. The caller writes only while ShouldExport is true and then calls Commit to delete
 * the backups; disposing without Commit deletes the written targets and moves the backups back.
 * SmartExporterCore creates one plan builder, shares it with the export service, and sends browser
 * selections to the mixed-source service.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Owns every change made to an existing export format set until its
    /// multi-format delivery reaches a committed outcome.
    /// </summary>
    internal sealed class SafeExportBatch : IDisposable
    {
        /// <summary>
        /// Blank paths are dropped and case-only duplicates collapse, so "C:\A.pdf" and "c:\a.pdf"
        /// are handled once.
        /// </summary>
        private readonly List<string> targetPaths;
        /// <summary>
        /// Maps each original target path to where its existing file was moved. Only moves that
        /// succeeded are recorded.
        /// </summary>
        private readonly Dictionary<string, string> backups;
        /// <summary>
        /// Set by Commit. Once it is true, Rollback and Dispose leave the disk alone.
        /// </summary>
        private bool completed;
        /// <summary>
        /// Stops a second pass, for example Dispose calling Rollback after Prepare's failure path
        /// has already rolled back.
        /// </summary>
        private bool rolledBack;
        /// <summary>
        /// Rollback deletes target paths only when this is true. It stays false on the skip,
        /// numbered-copy and staging-failure paths, so disposing those batches never deletes
        /// existing files the caller did not write.
        /// </summary>
        private bool preparedForExport;

        private SafeExportBatch(IEnumerable<string> targetPaths, bool shouldExport)
        {
            this.targetPaths = targetPaths
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            backups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ShouldExport = shouldExport;
        }

        public bool ShouldExport { get; private set; }

        /// <summary>
        /// Call once per paired delivery before writing, and dispose the returned batch on every
        /// path.
        /// </summary>
        public static SafeExportBatch Prepare(
            IEnumerable<string> targetPaths,
            SmartExporterOverwritePolicy policy,
            SmartExportSummary summary)
        {
            SafeExportBatch batch = new SafeExportBatch(targetPaths, true);

            // The first time a Format Set is exported, no safe batch transaction
            // is needed.
            if (!batch.targetPaths.Exists(File.Exists))
            {
                // With no target on disk there is nothing to back up. Marking the batch prepared
                // still lets a failed write have its partial outputs removed on dispose.
                batch.preparedForExport = true;
                return batch;
            }

            // SkipExisting applies to the pair as a whole: one existing target, such as a PDF,
            // also stops the DWG.
            if (policy == SmartExporterOverwritePolicy.SkipExisting)
            {
                foreach (string path in batch.targetPaths)
                {
                    summary.Skipped.Add(path + " - paired export skipped because at least one target exists.");
                }

                batch.ShouldExport = false;
                return batch;
            }

            // A numbered copy cannot be chosen at this point, so every target is reported as
            // failed and nothing is moved or written.
            if (policy == SmartExporterOverwritePolicy.CreateNumberedCopy)
            {
                summary.FailedOutputs.AddRange(batch.targetPaths);
                summary.Failed.Add("A paired target appeared after preview; PDF and DWG were both stopped to avoid overwriting.");
                batch.ShouldExport = false;
                return batch;
            }

            // Any other policy overwrites. Each existing target is moved aside before the caller
            // writes anything.
            foreach (string path in batch.targetPaths)
            {
                if (!File.Exists(path))
                {
                    continue;
                }

                // The backup stays in the same folder, named from the target path, a fixed marker
                // and 32 hex digits, so repeated runs never pick the same name.
                string backup = path + ".zentanor-backup-" + Guid.NewGuid().ToString("N");
                try
                {
                    File.Move(path, backup);
                    // Recorded only after the move succeeds, so Rollback restores exactly the
                    // files that were moved.
                    batch.backups[path] = backup;
                }
                catch (Exception ex)
                {
                    // preparedForExport is still false here, so this rollback only moves earlier
                    // backups back and deletes no target.
                    string cleanup = batch.Rollback();
                    summary.FailedOutputs.AddRange(batch.targetPaths);
                    summary.Failed.Add(path + " - could not stage the paired export: " + ex.Message);
                    if (!string.IsNullOrWhiteSpace(cleanup))
                    {
                        summary.Warnings.Add(cleanup);
                    }

                    batch.ShouldExport = false;
                    return batch;
                }
            }

            // Only now can the caller begin writing. Disposing before
            // Commit restores all staged files and removes partial outputs.
            batch.preparedForExport = true;
            return batch;
        }

        /// <summary>
        /// Marks the batch completed before cleanup, so a later Dispose does nothing even when a
        /// backup cannot be deleted. Backups that could not be deleted are reported in one
        /// space-joined message, which is empty when all were removed.
        /// </summary>
        public string Commit()
        {
            completed = true;
            List<string> cleanupProblems = new List<string>();
            foreach (string backup in backups.Values)
            {
                try
                {
                    if (File.Exists(backup))
                    {
                        File.Delete(backup);
                    }
                }
                catch (Exception ex)
                {
                    cleanupProblems.Add("Temporary backup retained at " + backup + " - " + ex.Message);
                }
            }

            return string.Join(" ", cleanupProblems.ToArray());
        }

        /// <summary>
        /// Returns an empty string once the batch is committed or already rolled back. Otherwise it
        /// first deletes written targets (only when prepared) and then restores backups; the order
        /// matters because a backup moves back only when its target path is free.
        /// </summary>
        public string Rollback()
        {
            if (completed || rolledBack)
            {
                return string.Empty;
            }

            rolledBack = true;
            List<string> problems = new List<string>();
            foreach (string path in preparedForExport ? targetPaths : Enumerable.Empty<string>())
            {
                try
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch (Exception ex)
                {
                    problems.Add("Partial export could not be removed: " + path + " - " + ex.Message);
                }
            }

            foreach (KeyValuePair<string, string> restore in backups)
            {
                if (!File.Exists(restore.Value))
                {
                    continue;
                }

                // A target that survived its delete is not overwritten. The original stays at the
                // backup path and that location is reported.
                if (File.Exists(restore.Key))
                {
                    problems.Add("Original file retained at " + restore.Value + ".");
                    continue;
                }

                try
                {
                    File.Move(restore.Value, restore.Key);
                }
                catch (Exception ex)
                {
                    problems.Add("Original file must be recovered from " + restore.Value + " - " + ex.Message);
                }
            }

            return string.Join(" ", problems.ToArray());
        }

        /// <summary>
        /// Rollback's problem text is discarded here, so callers that need it must call Rollback
        /// themselves before disposing.
        /// </summary>
        public void Dispose()
        {
            if (!completed)
            {
                Rollback();
            }
        }
    }
    /// <summary>
    /// Facade over the plan builder and the export services.
    /// </summary>
    internal sealed class SmartExporterCore
    {
        /// <summary>
        /// The same builder instance goes to the export service, so preview plans and plans built
        /// during execution share one document cache.
        /// </summary>
        private readonly SmartExportPlanBuilder planBuilder;
        private readonly SmartExportService exportService;

        /// <summary>
        /// Passes a null document cache to the plan builder.
        /// </summary>
        public SmartExporterCore()
            : this(null)
        {
        }

        internal SmartExporterCore(SmartExporterDocumentCache documentCache)
        {
            planBuilder = new SmartExportPlanBuilder(documentCache);
            exportService = new SmartExportService(planBuilder);
        }

        public SmartExportPlan BuildPlan(Document document, SmartExportRequest request, bool validateOutputWritable)
        {
            return planBuilder.Build(document, request, validateOutputWritable);
        }

        /// <summary>
        /// Passes false for the output-writability check and false for the builder's further flag.
        /// </summary>
        internal SmartExportPlan BuildMetadataOnlyPlan(Document document, SmartExportRequest request)
        {
            return planBuilder.Build(document, request, false, false);
        }

        internal SmartExportSummary ExecuteValidated(
            Document document,
            SmartExportRequest request,
            SmartExportExecutionOptions options,
            Action<SmartExportPlan> validateApprovedPlan)
        {
            // The callback is mandatory on this path; the public Execute overloads pass none.
            if (validateApprovedPlan == null)
            {
                throw new ArgumentNullException("validateApprovedPlan");
            }

            // Unlike Execute, this does not look at IsBrowserSelection and always goes through the
            // standard export service.
            return exportService.Execute(document, request, options, validateApprovedPlan);
        }

        public SmartExportSummary Execute(Document document, SmartExportRequest request)
        {
            // Browser selections intentionally use a separate mixed-source path.
            if (request != null && request.IsBrowserSelection)
            {
                // Browser selections go to MixedExportService with null options. A null request
                // falls through to the standard service.
                return MixedExportService.Execute(document, request, null);
            }

            return exportService.Execute(document, request);
        }

        public SmartExportSummary Execute(Document document, SmartExportRequest request, SmartExportExecutionOptions options)
        {
            if (request != null && request.IsBrowserSelection)
            {
                // Same routing as the overload above, except the caller's options are passed on.
                return MixedExportService.Execute(document, request, options);
            }

            return exportService.Execute(document, request, options);
        }
    }
}
