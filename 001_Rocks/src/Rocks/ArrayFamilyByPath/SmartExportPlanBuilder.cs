/*
 * Turns a sheet export request and a Revit document into a plan: one item per existing sheet, each
 * with rendered and planned base names, PDF and DWG paths, and its own issues, plus plan-level
 * issues. Build checks the request, normalizes the output folder, can probe that folder for write
 * access, renders each sheet's name through the naming engine, and flags duplicate names.
 * PlanPaths then reserves every name in one case-insensitive set shared by the combined PDF and
 * all items, so planned targets stay apart. Problems are collected as Error, Warning or
 * Information issues rather than thrown, except for one contradictory argument combination.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Planning reads the document and, when allowed, the filesystem, but exports nothing.
    /// </summary>
    internal sealed class SmartExportPlanBuilder
    {
        private readonly NamingTemplateEngine namingEngine;
        /// <summary>
        /// May be null; Build reuses it only when it matches the document being planned and
        /// otherwise builds a fresh cache for that call.
        /// </summary>
        private readonly SmartExporterDocumentCache documentCache;

        /// <summary>
        /// Passing null means every Build call creates its own document cache.
        /// </summary>
        public SmartExportPlanBuilder() : this(null)
        {
        }

        internal SmartExportPlanBuilder(SmartExporterDocumentCache documentCache)
        {
            namingEngine = new NamingTemplateEngine();
            this.documentCache = documentCache;
        }

        public SmartExportPlan Build(Document document, SmartExportRequest request, bool validateOutputWritable)
        {
            // The public overload always inspects existing files, so numbered copies and the write
            // probe are allowed.
            return Build(document, request, validateOutputWritable, true);
        }

        internal SmartExportPlan Build(
            Document document,
            SmartExportRequest request,
            bool validateOutputWritable,
            bool inspectExistingFiles)
        {
            // Without file inspection, CreateNumberedCopy would still reach
            // ChooseAvailableBaseName with File.Exists, and the write probe touches the disk, so
            // these combinations are rejected as a caller error instead of becoming a plan issue.
            if (!inspectExistingFiles && (validateOutputWritable ||
                (request != null && request.OverwritePolicy == SmartExporterOverwritePolicy.CreateNumberedCopy)))
            {
                throw new InvalidOperationException(
                    "Metadata-only planning cannot choose numbered copies or validate filesystem access.");
            }

            SmartExportPlan plan = new SmartExportPlan();
            // A null document or request returns a plan with one error and no items.
            if (document == null)
            {
                plan.Issues.Add(Error("No active Revit document is available."));
                return plan;
            }

            if (request == null)
            {
                plan.Issues.Add(Error("No export request was supplied."));
                return plan;
            }

            // ValidateRequest only adds issues and never stops planning, so item-level problems
            // are still reported alongside request errors.
            ValidateRequest(document, request, plan, validateOutputWritable);
            SmartExporterDocumentCache cache = documentCache != null && documentCache.Matches(document) ?
                documentCache : new SmartExporterDocumentCache(document);

            // A blank folder gives an empty string; a path that cannot be normalized adds an error
            // and also gives an empty string.
            string outputFolder = GetNormalizedFolder(request.OutputFolder, plan);
            // Example: folder C:\Out with format subfolders gives C:\Out\PDF and C:\Out\CAD;
            // without them, both formats share C:\Out.
            plan.PdfOutputFolder = string.IsNullOrWhiteSpace(outputFolder) ? string.Empty :
                request.UseFormatSubfolders ? Path.Combine(outputFolder, "PDF") : outputFolder;
            plan.DwgOutputFolder = string.IsNullOrWhiteSpace(outputFolder) ? string.Empty :
                request.UseFormatSubfolders ? Path.Combine(outputFolder, "CAD") : outputFolder;

            // Only the folders for enabled formats are probed, and only when a folder was
            // resolved.
            if (validateOutputWritable && !string.IsNullOrWhiteSpace(outputFolder))
            {
                if (request.ExportPdf) ValidateWritableFolder(plan.PdfOutputFolder, plan);
                if (request.ExportDwg) ValidateWritableFolder(plan.DwgOutputFolder, plan);
            }

            foreach (ElementId sheetId in request.SheetIds)
            {
                ViewSheet sheet = document.GetElement(sheetId) as ViewSheet;
                if (sheet == null)
                {
                    // A missing sheet becomes a plan-level error and gets no item.
                    plan.Issues.Add(Error("A selected sheet no longer exists in the document."));
                    continue;
                }

                SmartExportPlanItem item = new SmartExportPlanItem { Sheet = sheet };
                RevitNamingContext context = new RevitNamingContext(document, sheet, cache);
                NamingRenderResult render = namingEngine.Render(request.NamingTemplate, context.Resolve);
                item.RenderedBaseName = render.FileName;
                // PlannedBaseName starts as the rendered name and may be replaced by a numbered
                // variant in PlanPaths.
                item.PlannedBaseName = render.FileName;

                // Per-sheet names only become filenames for DWG output or separate PDFs; a
                // combined-PDF-only run takes its one name from CombinedPdfFileName, so token
                // problems are not reported then.
                bool exportsAnyFileName = request.ExportDwg ||
                    request.PdfOutputMode == SmartExporterPdfOutputMode.SeparateFiles;
                // Printability is checked whatever the output mode.
                if (!sheet.CanBePrinted)
                {
                    item.Issues.Add(Error(sheet.SheetNumber + " is not printable."));
                }

                if (exportsAnyFileName && render.UnknownTokens.Count > 0)
                {
                    item.Issues.Add(Error(sheet.SheetNumber + " has unknown token(s): " +
                        string.Join(", ", render.UnknownTokens.ToArray()) + "."));
                }

                // Template errors are skipped through an empty list when no per-sheet filename is
                // written.
                foreach (string templateError in exportsAnyFileName ?
                    render.TemplateErrors : new List<string>())
                    item.Issues.Add(Error(templateError));

                if (exportsAnyFileName && render.MissingTokens.Count > 0)
                {
                    item.Issues.Add(Error(sheet.SheetNumber + " has empty or missing value(s): " +
                        string.Join(", ", render.MissingTokens.ToArray()) + "."));
                }

                // Sanitizing is a warning, not an error, so the sheet can still export under the
                // cleaned name.
                if (exportsAnyFileName && render.WasSanitized)
                {
                    item.Issues.Add(new ExportValidationIssue(
                        ExportIssueSeverity.Warning,
                        sheet.SheetNumber + " contains filename characters that will be sanitized."));
                }

                plan.Items.Add(item);
            }

            // Duplicate names matter only when per-sheet files are written.
            if (request.ExportDwg ||
                request.PdfOutputMode == SmartExporterPdfOutputMode.SeparateFiles)
                AddDuplicateNameErrors(plan);
            // Paths are planned for items with errors too, so they can still be shown; those items
            // keep their rendered name and are never renumbered.
            PlanPaths(plan, request, plan.PdfOutputFolder, plan.DwgOutputFolder, inspectExistingFiles);
            return plan;
        }

        private static void ValidateRequest(
            Document document, SmartExportRequest request, SmartExportPlan plan, bool validateOutputWritable)
        {
            // Each check is independent, so several errors can build up from a single request.
            if (request.SheetIds == null || request.SheetIds.Count == 0)
                plan.Issues.Add(Error("Select at least one sheet."));

            if (!request.ExportPdf && !request.ExportDwg)
                plan.Issues.Add(Error("Choose PDF, DWG, or both."));

            if (request.ExportPdf && !RevitExportCompatibility.SupportsPdfExport(document))
                plan.Issues.Add(Error(RevitExportCompatibility.GetPdfUnavailableReason(document)));

            if (request.ExportPdf &&
                request.PdfOutputMode == SmartExporterPdfOutputMode.CombinedFile &&
                string.IsNullOrWhiteSpace(request.CombinedPdfFileName))
                plan.Issues.Add(Error("Enter a filename for the combined PDF."));

            if (string.IsNullOrWhiteSpace(request.OutputFolder))
            {
                plan.Issues.Add(Error("Choose an output folder."));
                return;
            }
        }

        private static string GetNormalizedFolder(string outputFolder, SmartExportPlan plan)
        {
            if (string.IsNullOrWhiteSpace(outputFolder)) return string.Empty;
            // Input is trimmed before GetFullPath, which resolves a relative path against the
            // process's current directory; any exception it throws becomes an error carrying the
            // exception message.
            try { return Path.GetFullPath(outputFolder.Trim()); }
            catch (Exception ex) { plan.Issues.Add(Error("The output folder is invalid: " + ex.Message)); return string.Empty; }
        }

        /// <summary>
        /// Creates the folder if it does not exist, writes one byte to a uniquely named probe file,
        /// then deletes it; any failure along the way adds one error.
        /// </summary>
        private static void ValidateWritableFolder(string outputFolder, SmartExportPlan plan)
        {
            string probe = null;
            try
            {
                outputFolder = Path.GetFullPath(outputFolder.Trim());
                Directory.CreateDirectory(outputFolder);
                // The "N" format gives 32 hex digits with no dashes, and FileMode.CreateNew makes
                // the open fail rather than overwrite a file that is already there.
                probe = Path.Combine(outputFolder, ".zentanor-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
                using (FileStream stream = new FileStream(probe, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                    stream.WriteByte(0);
            }
            catch (Exception ex)
            {
                plan.Issues.Add(Error("The output folder is not writable: " + ex.Message));
            }
            finally
            {
                // Cleanup failures are swallowed so a failed delete cannot replace the real result
                // of the probe.
                if (!string.IsNullOrWhiteSpace(probe)) { try { if (File.Exists(probe)) File.Delete(probe); } catch { } }
            }
        }

        private static void AddDuplicateNameErrors(SmartExportPlan plan)
        {
            // The duplicates go into a case-insensitive set, so if "A-101" is reported, an item
            // rendered as "a-101" matches too; every item that shares the name is flagged,
            // including the first one.
            HashSet<string> duplicates = new HashSet<string>(
                ExportNameConflictResolver.FindDuplicates(plan.Items.Select(item => item.RenderedBaseName)),
                StringComparer.OrdinalIgnoreCase);
            foreach (SmartExportPlanItem item in plan.Items)
            {
                if (duplicates.Contains(item.RenderedBaseName))
                {
                    item.Issues.Add(Error("Duplicate rendered filename '" + item.RenderedBaseName +
                        "'. Adjust the naming template or sheet parameter values."));
                }
            }
        }

        private static void PlanPaths(
            SmartExportPlan plan,
            SmartExportRequest request,
            string pdfOutputFolder,
            string dwgOutputFolder,
            bool inspectExistingFiles)
        {
            // Names claimed so far, compared case-insensitively, so each item and the combined PDF
            // avoid names already taken earlier in the same plan.
            HashSet<string> reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool combined = request.ExportPdf && request.PdfOutputMode == SmartExporterPdfOutputMode.CombinedFile;
            // Example: " Set.PDF " is trimmed to "Set.PDF", loses the extension to give "Set", and
            // is then sanitized.
            if (combined && !string.IsNullOrWhiteSpace(request.CombinedPdfFileName))
            {
                string combinedBase = request.CombinedPdfFileName.Trim();
                if (combinedBase.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    combinedBase = combinedBase.Substring(0, combinedBase.Length - 4);
                FileNameSanitizeResult sanitized = FileNameSanitizer.Sanitize(combinedBase);
                combinedBase = sanitized.Value;
                if (sanitized.Changed)
                    plan.Issues.Add(new ExportValidationIssue(ExportIssueSeverity.Warning,
                        "The combined PDF filename contains characters that will be sanitized."));
                // Only the PDF folder matters for the combined file, so PDF is passed as true and
                // DWG as false.
                if (request.OverwritePolicy == SmartExporterOverwritePolicy.CreateNumberedCopy)
                    combinedBase = ExportNameConflictResolver.ChooseAvailableBaseName(
                        pdfOutputFolder, dwgOutputFolder, combinedBase, true, false, reserved, File.Exists);
                else
                    ExportNameConflictResolver.Reserve(
                        pdfOutputFolder, dwgOutputFolder, combinedBase, true, false, reserved);
                plan.CombinedPdfPath = Path.Combine(pdfOutputFolder, combinedBase + ".pdf");
            }

            foreach (SmartExportPlanItem item in plan.Items)
            {
                string current = item.RenderedBaseName;
                // Numbered copies are chosen only for error-free items and only when both folders
                // are set; in every other case the rendered name is reserved unchanged.
                if (!item.HasErrors && request.OverwritePolicy == SmartExporterOverwritePolicy.CreateNumberedCopy &&
                    !string.IsNullOrWhiteSpace(pdfOutputFolder) && !string.IsNullOrWhiteSpace(dwgOutputFolder))
                {
                    current = ExportNameConflictResolver.ChooseAvailableBaseName(
                        pdfOutputFolder, dwgOutputFolder, current, request.ExportPdf && !combined,
                        request.ExportDwg, reserved, File.Exists);
                }
                else
                {
                    ExportNameConflictResolver.Reserve(
                        pdfOutputFolder, dwgOutputFolder, current,
                        request.ExportPdf && !combined, request.ExportDwg, reserved);
                }

                item.PlannedBaseName = current;
                if (request.ExportPdf)
                {
                    // In combined mode every item's PdfPath points at the same combined file.
                    item.PdfPath = combined ? plan.CombinedPdfPath :
                        Path.Combine(pdfOutputFolder, current + ".pdf");
                    AddLongPathNotice(item, item.PdfPath);
                }
                if (request.ExportDwg)
                {
                    item.DwgPath = Path.Combine(dwgOutputFolder, current + ".dwg");
                    AddLongPathNotice(item, item.DwgPath);
                }

                // Separate mode gets a notice per item; combined mode gets a single plan-level
                // notice after the loop instead.
                if (!combined && inspectExistingFiles) AddExistingPairNotice(item, request);
            }

            if (combined && inspectExistingFiles) AddCombinedRunNotice(plan, request);
        }

        /// <summary>
        /// Gathers the combined PDF and every item's DWG into one set of paths, so a path that
        /// appears twice is counted only once, then counts how many already exist.
        /// </summary>
        private static void AddCombinedRunNotice(SmartExportPlan plan, SmartExportRequest request)
        {
            HashSet<string> targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(plan.CombinedPdfPath)) targets.Add(plan.CombinedPdfPath);
            foreach (SmartExportPlanItem item in plan.Items)
                if (!string.IsNullOrWhiteSpace(item.DwgPath)) targets.Add(item.DwgPath);

            int existing = targets.Count(File.Exists);
            if (existing == 0) return;
            // Policies other than SkipExisting and ReplaceExisting add no notice here.
            if (request.OverwritePolicy == SmartExporterOverwritePolicy.SkipExisting)
            {
                plan.Issues.Add(new ExportValidationIssue(ExportIssueSeverity.Information,
                    existing + " combined-run target(s) exist; the combined PDF and all DWGs will be skipped together."));
            }
            else if (request.OverwritePolicy == SmartExporterOverwritePolicy.ReplaceExisting)
            {
                plan.Issues.Add(new ExportValidationIssue(ExportIssueSeverity.Warning,
                    existing + " combined-run target(s) will be backed up and replaced as one operation."));
            }
        }

        private static void AddExistingPairNotice(SmartExportPlanItem item, SmartExportRequest request)
        {
            // Counts 0 to 2 existing targets for this item's PDF and DWG pair.
            int existing = 0;
            if (request.ExportPdf && File.Exists(item.PdfPath)) existing++;
            if (request.ExportDwg && File.Exists(item.DwgPath)) existing++;
            if (existing == 0) return;

            if (request.OverwritePolicy == SmartExporterOverwritePolicy.SkipExisting)
            {
                item.Issues.Add(new ExportValidationIssue(
                    ExportIssueSeverity.Information,
                    existing + " paired target(s) exist; PDF and DWG will both be skipped."));
            }
            else if (request.OverwritePolicy == SmartExporterOverwritePolicy.ReplaceExisting)
            {
                item.Issues.Add(new ExportValidationIssue(
                    ExportIssueSeverity.Warning,
                    existing + " paired target(s) will be backed up and replaced together."));
            }
        }

        private static void AddLongPathNotice(SmartExportPlanItem item, string path)
        {
            // Paths of more than 240 characters get a warning but are still planned.
            if (!string.IsNullOrWhiteSpace(path) && path.Length > 240)
                item.Issues.Add(new ExportValidationIssue(ExportIssueSeverity.Warning,
                    "The planned path is longer than 240 characters and may be rejected by Revit."));
        }

        private static ExportValidationIssue Error(string message)
        {
            return new ExportValidationIssue(ExportIssueSeverity.Error, message);
        }
    }
}
