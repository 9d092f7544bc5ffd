/*
 * Builds a plan of validated output names and paths for exporting Revit sheets to PDF and DWG,
 * without exporting anything, though the writability check may create the output folders. Build
 * checks the request and resolves the PDF and DWG folders. It then renders each selected sheet's
 * base name through the naming engine with a per-document cache and flags duplicate names. Finally
 * PlanPaths assigns file paths, using one case-insensitive reserved-name set that the combined PDF
 * and every sheet share. Problems are collected as Error, Warning or Information issues on the
 * plan or on each item rather than thrown; only the metadata-only guard throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class SmartExportPlanBuilder
    {
        /// <summary>
        /// One engine instance serves every Build call on this builder.
        /// </summary>
        private readonly NamingTemplateEngine namingEngine;
        /// <summary>
        /// Optional shared cache, reused only when it matches the document being planned; otherwise
        /// Build creates a fresh one.
        /// </summary>
        private readonly SmartExporterDocumentCache documentCache;

        /// <summary>
        /// With no cache supplied, each Build call creates its own per-document cache.
        /// </summary>
        public SmartExportPlanBuilder() : this(null) { }
        internal SmartExportPlanBuilder(SmartExporterDocumentCache documentCache)
        {
            namingEngine = new NamingTemplateEngine();
            this.documentCache = documentCache;
        }

        public SmartExportPlan Build(Document document, SmartExportRequest request, bool validateOutputWritable)
        {
            // The public overload always consults the filesystem for existing targets.
            return Build(document, request, validateOutputWritable, true);
        }
        internal SmartExportPlan Build(Document document, SmartExportRequest request, bool validateOutputWritable, bool inspectExistingFiles)
        {
            // Numbered copies pick names against File.Exists, and the writable check writes a
            // probe file, so planning with inspectExistingFiles false throws for either of them
            // before any issue is collected.
            if (!inspectExistingFiles && (validateOutputWritable || (request != null && request.OverwritePolicy == SmartExporterOverwritePolicy.CreateNumberedCopy)))
                throw new InvalidOperationException("Metadata-only planning cannot choose numbered copies or validate filesystem access.");
            SmartExportPlan plan = new SmartExportPlan();
            // A null document or request yields a plan with one error, no items and empty folders.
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

            // Request problems are recorded but do not stop planning, so per-sheet issues are
            // still reported alongside them.
            ValidateRequest(document, request, plan, validateOutputWritable);
            // A supplied cache that does not match this document is ignored rather than reused.
            SmartExporterDocumentCache cache = documentCache != null && documentCache.Matches(document) ? documentCache : new SmartExporterDocumentCache(document);
            string outputFolder = GetNormalizedFolder(request.OutputFolder, plan);
            // Example: request folder " C:\Out " with subfolders resolves to C:\Out, giving
            // C:\Out\PDF here and C:\Out\CAD for DWG; without subfolders both formats share
            // C:\Out. A blank or invalid folder leaves both empty.
            plan.PdfOutputFolder = string.IsNullOrWhiteSpace(outputFolder) ? string.Empty : request.UseFormatSubfolders ? Path.Combine(outputFolder, "PDF") : outputFolder;
            plan.DwgOutputFolder = string.IsNullOrWhiteSpace(outputFolder) ? string.Empty : request.UseFormatSubfolders ? Path.Combine(outputFolder, "CAD") : outputFolder;
            // Only the folders for the chosen formats are probed, and each failing folder adds its
            // own issue.
            if (validateOutputWritable && !string.IsNullOrWhiteSpace(outputFolder))
            {
                if (request.ExportPdf) ValidateWritableFolder(plan.PdfOutputFolder, plan);
                if (request.ExportDwg) ValidateWritableFolder(plan.DwgOutputFolder, plan);
            }

            // A null sheet list is treated as empty; ValidateRequest has already reported it.
            foreach (ElementId id in request.SheetIds ?? Enumerable.Empty<ElementId>())
            {
                ViewSheet sheet = document.GetElement(id) as ViewSheet;
                if (sheet == null)
                {
                    // A missing sheet adds a plan-level error and produces no item.
                    plan.Issues.Add(Error("A selected sheet no longer exists in the document."));
                    continue;
                }

                SmartExportPlanItem item = new SmartExportPlanItem();
                item.Sheet = sheet;
                // Every sheet's context shares the same cache, and its Resolve method is handed to
                // the engine as the token resolver.
                RevitNamingContext context = new RevitNamingContext(document, sheet, cache);
                NamingRenderResult rendered = namingEngine.Render(request.NamingTemplate, context.Resolve);
                item.RenderedBaseName = rendered.FileName;
                // PlannedBaseName starts as the rendered name and may be replaced by a numbered
                // variant in PlanPaths.
                item.PlannedBaseName = rendered.FileName;

                // Per-sheet names become filenames only for DWG output or separate PDFs; in a
                // PDF-only combined run, token and template problems are not reported because no
                // per-sheet file is written.
                bool requiresFileName = request.ExportDwg || request.PdfOutputMode == SmartExporterPdfOutputMode.SeparateFiles;
                // Printability is checked whatever the output mode.
                if (!sheet.CanBePrinted)
                    item.Issues.Add(Error(sheet.SheetNumber + " is not printable."));
                if (requiresFileName && rendered.UnknownTokens.Count > 0)
                    item.Issues.Add(Error(sheet.SheetNumber + " has unknown token(s): " + string.Join(", ", rendered.UnknownTokens.ToArray()) + "."));
                List<string> filenameTemplateErrors = requiresFileName ? rendered.TemplateErrors : new List<string>();
                foreach (string templateError in filenameTemplateErrors)
                    item.Issues.Add(Error(templateError));
                if (requiresFileName && rendered.MissingTokens.Count > 0)
                    item.Issues.Add(Error(sheet.SheetNumber + " has empty or missing value(s): " + string.Join(", ", rendered.MissingTokens.ToArray()) + "."));
                // Sanitized characters only warn; the item can still be exported.
                if (requiresFileName && rendered.WasSanitized)
                    item.Issues.Add(new ExportValidationIssue(ExportIssueSeverity.Warning, sheet.SheetNumber + " contains filename characters that will be sanitized."));
                plan.Items.Add(item);
            }
            // Duplicate rendered names matter only under the same condition that makes per-sheet
            // names into filenames.
            if (request.ExportDwg || request.PdfOutputMode == SmartExporterPdfOutputMode.SeparateFiles)
                AddDuplicateNameErrors(plan);
            // Paths are planned even for items with errors, so every item gets paths.
            PlanPaths(plan, request, plan.PdfOutputFolder, plan.DwgOutputFolder, inspectExistingFiles);
            return plan;
        }

        private static void ValidateRequest(Document document, SmartExportRequest request, SmartExportPlan plan, bool validateOutputWritable)
        {
            if (request.SheetIds == null || request.SheetIds.Count == 0)
                plan.Issues.Add(Error("Select at least one sheet."));
            if (!request.ExportPdf && !request.ExportDwg)
                plan.Issues.Add(Error("Choose PDF, DWG, or both."));
            if (request.ExportPdf && !RevitExportCompatibility.SupportsPdfExport(document))
                plan.Issues.Add(Error(RevitExportCompatibility.GetPdfUnavailableReason(document)));
            if (request.ExportPdf && request.PdfOutputMode == SmartExporterPdfOutputMode.CombinedFile && string.IsNullOrWhiteSpace(request.CombinedPdfFileName))
                plan.Issues.Add(Error("Enter a filename for the combined PDF."));
            if (string.IsNullOrWhiteSpace(request.OutputFolder))
                plan.Issues.Add(Error("Choose an output folder."));
        }

        private static string GetNormalizedFolder(string outputFolder, SmartExportPlan plan)
        {
            // A blank folder returns empty without an issue here, because ValidateRequest already
            // reports it.
            if (string.IsNullOrWhiteSpace(outputFolder)) return string.Empty;
            // Any GetFullPath exception becomes an issue carrying its message, and the empty
            // result blanks both format folders.
            try { return Path.GetFullPath(outputFolder.Trim()); }
            catch (Exception ex)
            {
                plan.Issues.Add(Error("The output folder is invalid: " + ex.Message));
                return string.Empty;
            }
        }

        private static void ValidateWritableFolder(string outputFolder, SmartExportPlan plan)
        {
            // The probe stays null until a path is built, so the cleanup only deletes a file this
            // call named.
            string probe = null;
            try
            {
                string normalized = Path.GetFullPath(outputFolder.Trim());
                // The folder is created if it does not exist, so a successful check leaves the PDF
                // or CAD subfolder in place.
                Directory.CreateDirectory(normalized);
                // A fresh GUID in the name plus FileMode.CreateNew means the probe never opens an
                // existing file; it throws instead.
                probe = Path.Combine(normalized, ".zentanor-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
                using (FileStream stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None)) stream.WriteByte(0);
            }
            catch (Exception ex)
            {
                plan.Issues.Add(Error("The output folder is not writable: " + ex.Message));
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(probe))
                {
                    // A failed delete is ignored; the writability result has already been decided.
                    try { if (File.Exists(probe)) File.Delete(probe); } catch { }
                }
            }
        }

        private static void AddDuplicateNameErrors(SmartExportPlan plan)
        {
            // Which names count as duplicates is left to ExportNameConflictResolver; every item
            // whose name is in its result gets the error, not just the later ones.
            List<string> duplicates = ExportNameConflictResolver.FindDuplicates(plan.Items.Select(delegate(SmartExportPlanItem item) { return item.RenderedBaseName; }));
            // Membership ignores case, so a reported "A-101" also flags an item named "a-101".
            HashSet<string> duplicateSet = new HashSet<string>(duplicates, StringComparer.OrdinalIgnoreCase);
            foreach (SmartExportPlanItem item in plan.Items)
            {
                if (duplicateSet.Contains(item.RenderedBaseName))
                    item.Issues.Add(Error("Duplicate rendered filename '" + item.RenderedBaseName + "'. Adjust the naming template or sheet parameter values."));
            }
        }

        private static void PlanPaths(SmartExportPlan plan, SmartExportRequest request, string pdfOutputFolder, string dwgOutputFolder, bool inspectExistingFiles)
        {
            // One reserved set is shared by the combined PDF and all sheets, so names claimed
            // earlier are visible to later calls.
            HashSet<string> reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool combined = request.ExportPdf && request.PdfOutputMode == SmartExporterPdfOutputMode.CombinedFile;
            if (combined && !string.IsNullOrWhiteSpace(request.CombinedPdfFileName))
            {
                string combinedBase = request.CombinedPdfFileName.Trim();
                // Example: "Issue Set.PDF " trims and strips the extension case-insensitively to
                // "Issue Set"; ".pdf" is appended again below.
                if (combinedBase.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) combinedBase = combinedBase.Substring(0, combinedBase.Length - 4);
                FileNameSanitizeResult sanitizedCombined = FileNameSanitizer.Sanitize(combinedBase);
                string combinedName = sanitizedCombined.Value;
                if (sanitizedCombined.Changed) plan.Issues.Add(new ExportValidationIssue(ExportIssueSeverity.Warning, "The combined PDF filename contains characters that will be sanitized."));
                // The true/false flags claim the name for PDF only, since the combined run writes
                // no DWG under this name.
                if (request.OverwritePolicy == SmartExporterOverwritePolicy.CreateNumberedCopy) combinedName = ExportNameConflictResolver.ChooseAvailableBaseName(pdfOutputFolder, dwgOutputFolder, combinedName, true, false, reserved, File.Exists);
                else ExportNameConflictResolver.Reserve(pdfOutputFolder, dwgOutputFolder, combinedName, true, false, reserved);
                // With an empty PDF folder, Path.Combine yields just the file name.
                plan.CombinedPdfPath = Path.Combine(pdfOutputFolder, combinedName + ".pdf");
            }

            foreach (SmartExportPlanItem item in plan.Items)
            {
                string candidate = item.RenderedBaseName;
                // A numbered name is chosen only for error-free items when both folders are known;
                // otherwise the rendered name is reserved unchanged. The PDF flag is false in
                // combined mode because no per-sheet PDF is written.
                if (!item.HasErrors && request.OverwritePolicy == SmartExporterOverwritePolicy.CreateNumberedCopy && !string.IsNullOrWhiteSpace(pdfOutputFolder) && !string.IsNullOrWhiteSpace(dwgOutputFolder))
                    candidate = ExportNameConflictResolver.ChooseAvailableBaseName(pdfOutputFolder, dwgOutputFolder, candidate, request.ExportPdf && !combined, request.ExportDwg, reserved, File.Exists);
                else ExportNameConflictResolver.Reserve(pdfOutputFolder, dwgOutputFolder, candidate, request.ExportPdf && !combined, request.ExportDwg, reserved);
                item.PlannedBaseName = candidate;

                if (request.ExportPdf)
                {
                    // In combined mode every item points at the one combined PDF path.
                    item.PdfPath = combined ? plan.CombinedPdfPath : Path.Combine(pdfOutputFolder, candidate + ".pdf");
                    AddLongPathNotice(item, item.PdfPath);
                }
                if (request.ExportDwg)
                {
                    item.DwgPath = Path.Combine(dwgOutputFolder, candidate + ".dwg");
                    AddLongPathNotice(item, item.DwgPath);
                }

                // Existing-file notices are per item only for separate files; a combined run gets
                // a single plan-level notice below.
                if (!combined)
                {
                    if (inspectExistingFiles)
                        AddExistingPairNotice(item, request);
                }
            }

            if (combined && inspectExistingFiles)
                AddCombinedRunNotice(plan, request);
        }

        private static void AddCombinedRunNotice(SmartExportPlan plan, SmartExportRequest request)
        {
            // The case-insensitive set counts a path shared by several items only once.
            HashSet<string> targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(plan.CombinedPdfPath)) targets.Add(plan.CombinedPdfPath);
            foreach (SmartExportPlanItem item in plan.Items) if (!string.IsNullOrWhiteSpace(item.DwgPath)) targets.Add(item.DwgPath);
            // Example: the combined PDF and 2 of 5 DWGs already exist, so existing is 3.
            int existing = targets.Count(File.Exists);
            if (existing == 0) return;
            // Other policies, such as numbered copies, add no notice here.
            if (request.OverwritePolicy == SmartExporterOverwritePolicy.SkipExisting)
                plan.Issues.Add(new ExportValidationIssue(ExportIssueSeverity.Information, existing + " combined-run target(s) exist; the combined PDF and all DWGs will be skipped together."));
            else if (request.OverwritePolicy == SmartExporterOverwritePolicy.ReplaceExisting)
                plan.Issues.Add(new ExportValidationIssue(ExportIssueSeverity.Warning, existing + " combined-run target(s) will be backed up and replaced as one operation."));
        }

        private static void AddExistingPairNotice(SmartExportPlanItem item, SmartExportRequest request)
        {
            // The count is 0, 1 or 2, one for each chosen format whose target file exists.
            int existing = 0;
            if (request.ExportPdf && File.Exists(item.PdfPath)) existing++;
            if (request.ExportDwg && File.Exists(item.DwgPath)) existing++;
            if (existing == 0) return;

            if (request.OverwritePolicy == SmartExporterOverwritePolicy.SkipExisting)
                item.Issues.Add(new ExportValidationIssue(ExportIssueSeverity.Information, existing + " paired target(s) exist; PDF and DWG will both be skipped."));
            else if (request.OverwritePolicy == SmartExporterOverwritePolicy.ReplaceExisting)
                item.Issues.Add(new ExportValidationIssue(ExportIssueSeverity.Warning, existing + " paired target(s) will be backed up and replaced together."));
        }

        private static void AddLongPathNotice(SmartExportPlanItem item, string path)
        {
            // Paths of exactly 240 characters pass; 241 or more add a warning.
            if (!string.IsNullOrWhiteSpace(path) && path.Length > 240)
                item.Issues.Add(new ExportValidationIssue(ExportIssueSeverity.Warning, "The planned path is longer than 240 characters and may be rejected by Revit."));
        }

        /// <summary>
        /// Shorthand for an Error-severity issue.
        /// </summary>
        private static ExportValidationIssue Error(string message) { return new ExportValidationIssue(ExportIssueSeverity.Error, message); }
    }
}
