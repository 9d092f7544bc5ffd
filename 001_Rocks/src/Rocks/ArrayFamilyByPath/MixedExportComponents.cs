/*
 * Decides which output formats each selected Revit element can produce and exports it to files.
 * `MixedExportApi.Describe` classifies every unique id through `MixedCapabilityPolicy` into a
 * preview item with allowed formats or a rejection reason. `MixedExportService.Execute` then
 * either hands an all-sheet selection to `SmartExportService`, or exports each item and format
 * separately. Each non-sheet output is written into a fresh staging folder created by
 * `MixedOutputFiles`, checked for stray content, published, and then cleaned up. `MixedNaming`
 * builds file names, and `MixedFormatMemory` persists the chosen extra formats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Rocks.ArrayFamilyByPath.MixedTables;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Pure decision rules that map element facts to a `MixedFormat` flag set and render it as
    /// text.
    /// </summary>
    static class MixedCapabilityPolicy
    {
        /// <summary>
        /// Rejection checks come first, so a missing element, a non-view, a template or a
        /// placeholder yields None before anything else. Schedules get only the table formats (PNG,
        /// XLSX, TSV), whether or not they are printable. Other printable views get DWG and PNG,
        /// plus PDF only when native PDF is supported or the legacy sheet PDF route applies to a
        /// sheet. For example, a sheet with `nativePdf` false and `legacySheetPdf` true gives
        /// Dwg|Png|Pdf, while a plan view under the same flags gives Dwg|Png.
        /// </summary>
        internal static MixedFormat Classify(bool exists, bool view, bool template, bool placeholder,
            bool schedule, bool printable, bool nativePdf, bool sheet, bool legacySheetPdf)
        {
            if (!exists || !view || template || placeholder) return MixedFormat.None;
            if (schedule) return MixedFormat.Png | MixedFormat.Xlsx | MixedFormat.Tsv;
            if (!printable) return MixedFormat.None;
            return MixedFormat.Dwg | MixedFormat.Png | (nativePdf || (sheet && legacySheetPdf) ? MixedFormat.Pdf : 0);
        }
        /// <summary>
        /// Joins the set flags in `Values` order, labelling the two table formats as displayed
        /// text. For example, Pdf|Tsv becomes "PDF, TSV (displayed text)".
        /// </summary>
        internal static string Describe(MixedFormat formats)
        {
            return string.Join(", ", Values(formats).Select(f => f == MixedFormat.Tsv
                ? "TSV (displayed text)" : f == MixedFormat.Xlsx ? "XLSX (displayed text)" : f.ToString().ToUpperInvariant()).ToArray());
        }
        /// <summary>
        /// Yields the set flags in the fixed order PDF, DWG, PNG, XLSX, TSV, so every listing and
        /// export loop walks formats in that order.
        /// </summary>
        internal static IEnumerable<MixedFormat> Values(MixedFormat formats)
        {
            foreach (var value in new[] { MixedFormat.Pdf, MixedFormat.Dwg, MixedFormat.Png, MixedFormat.Xlsx, MixedFormat.Tsv })
                if ((formats & value) != 0) yield return value;
        }
    }

    /// <summary>
    /// Revit-facing helpers that describe a selection item, read schedule cells as text and write
    /// TSV files.
    /// </summary>
    static class MixedExportApi
    {
        /// <summary>
        /// Reads the numeric value of an element id. `MixedNaming` uses it for the `{ViewId}`
        /// token.
        /// </summary>
        internal static long Id(ElementId id) { return id.Value; }
        /// <summary>
        /// Never throws. Any exception becomes a rejected item with no formats, and the exception
        /// message becomes both its reason and its preview text.
        /// </summary>
        internal static SheetExportItem Describe(Document document, string uid)
        {
            // Defaults describe a rejected entry labelled by its raw id, so a null or missing id
            // still produces a displayable row.
            var item = new SheetExportItem { UniqueId = uid ?? "", SheetName = uid ?? "(null identity)", SheetNumber = "Rejected", TransferReason = "" };
            try
            {
                // A blank id skips the lookup and is treated as a missing element.
                var element = string.IsNullOrWhiteSpace(uid) ? null : document.GetElement(uid);
                var view = element as View;
                var sheet = view as ViewSheet;
                // Panel schedules count as schedules here, so they receive table formats rather
                // than DWG or PDF.
                bool schedule = view is ViewSchedule || view is PanelScheduleView;
                item.Formats = MixedCapabilityPolicy.Classify(element != null, view != null, view != null && view.IsTemplate,
                    sheet != null && sheet.IsPlaceholder, schedule, view != null && view.CanBePrinted,
                    RevitExportCompatibility.SupportsNativePdf(document), sheet != null,
                    sheet != null && RevitExportCompatibility.SupportsPdfExport(document));
                // The reasons follow the same precedence as `Classify`, so the first failing check
                // explains the None result. A view that passes these checks and has formats keeps
                // an empty reason.
                if (element == null) item.TransferReason = "Identity is missing in the current document.";
                else if (view == null) item.TransferReason = "This element has no supported native view/schedule export route.";
                else if (view.IsTemplate) item.TransferReason = "View templates are not exportable content.";
                else if (sheet != null && sheet.IsPlaceholder) item.TransferReason = "Placeholder sheets cannot be exported.";
                else if (item.Formats == MixedFormat.None) item.TransferReason = "This view is not printable/exportable through the supported routes.";
                if (element != null)
                {
                    item.SheetId = element.Id;
                    item.SheetName = element.Name;
                    // The sheet-number column is reused as a kind label for non-sheets:
                    // "Schedule", the view type name, or the element's type name.
                    item.SheetNumber = sheet != null ? sheet.SheetNumber : schedule ? "Schedule" : view != null ? view.ViewType.ToString() : element.GetType().Name;
                    item.ItemKind = sheet != null ? "Sheet" : view is PanelScheduleView ? "Panel schedule" : schedule ? "Schedule" : "View";
                    item.CanBePrinted = view != null && view.CanBePrinted;
                }
                // Items are checked even when rejected. `Execute` then reports them as failed or
                // skipped instead of silently dropping them.
                item.IsChecked = true;
                // A rejected item shows its reason. An accepted one lists its formats plus a
                // caveat that depends on whether it is a schedule.
                item.PreviewStatus = item.TransferReason.Length > 0 ? item.TransferReason : MixedCapabilityPolicy.Describe(item.Formats) + (schedule ? "; graphic cells are rejected, not flattened" : "; native export may reject current mode/modules");
            }
            catch (Exception ex) { item.Formats = MixedFormat.None; item.IsChecked = true; item.TransferReason = ex.Message; item.PreviewStatus = ex.Message; }
            return item;
        }
        /// <summary>
        /// Builds a flat text grid by appending every row of each non-empty section in order, each
        /// row holding that section's columns.
        /// </summary>
        internal static ScheduleTable ReadTable(View view)
        {
            // Both casts are needed: the schedule or panel supplies table data and section
            // metadata, while the `TableView` supplies the displayed cell text.
            var schedule = view as ViewSchedule; var panel = view as PanelScheduleView; var table = view as TableView;
            if (table == null || (schedule == null && panel == null)) throw new InvalidOperationException("No supported displayed-table route for this view.");
            var result = new ScheduleTable { Title = view.Name };
            // Panel schedules read only Header and Body. Regular schedules also read Summary and
            // Footer. The `using` blocks dispose the table and section data after reading.
            using (var data = schedule != null ? schedule.GetTableData() : panel.GetTableData())
                foreach (var section in panel == null ? new[] { SectionType.Header, SectionType.Body } : new[] { SectionType.Header, SectionType.Body, SectionType.Summary, SectionType.Footer })
                    using (var sectionData = data.GetSectionData(section))
                    {
                        // Empty sections are skipped rather than adding blank rows.
                        if (sectionData.NumberOfRows == 0 || sectionData.NumberOfColumns == 0) continue;
                        // The row count is accumulated across sections as a `long`, with caps of
                        // 1,048,576 total rows and 16,384 columns per section. Exceeding either
                        // cap throws instead of writing a partial table.
                        if ((long)result.Rows.Count + sectionData.NumberOfRows > 1048576L || sectionData.NumberOfColumns > 16384) throw new InvalidOperationException("Table exceeds supported dimensions; no truncated table was created.");
                        for (int row = sectionData.FirstRowNumber; row <= sectionData.LastRowNumber; row++)
                        {
                            var cells = new List<string>();
                            for (int col = sectionData.FirstColumnNumber; col <= sectionData.LastColumnNumber; col++)
                            {
                                // A single graphic cell aborts the whole table, because a
                                // text-only export would drop its content.
                                if (sectionData.GetCellType(row, col) == CellType.Graphic) throw new InvalidOperationException("Schedule contains graphic cells; a displayed-text export would lose content.");
                                // Null cell text is stored as an empty string, so rows never
                                // contain nulls.
                                cells.Add(table.GetCellText(section, row, col) ?? "");
                            }
                            result.Rows.Add(cells.ToArray());
                        }
                    }
            // A table whose sections were all empty is an error rather than an empty file.
            if (result.Rows.Count == 0) throw new InvalidOperationException("Schedule has no readable cells.");
            return result;
        }
        /// <summary>
        /// `CreateNew` makes the write fail if the file already exists. The stream is UTF-8 with a
        /// byte-order mark.
        /// </summary>
        internal static string WriteTsv(string folder, string name, ScheduleTable table)
        {
            var path = System.IO.Path.Combine(folder, name + ".tsv");
            using (var stream = new System.IO.FileStream(path, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
            using (var writer = new System.IO.StreamWriter(stream, new System.Text.UTF8Encoding(true)))
                foreach (var row in table.Rows) writer.WriteLine(string.Join("\t", row.Select(c => "\"" + (c ?? "").Replace("\"", "\"\"") + "\"").ToArray()));
            return path;
        }
    }

    /// <summary>
    /// Runs a mixed selection, collecting exported paths, skips, failures, warnings and
    /// cancellation into one summary.
    /// </summary>
    static class MixedExportService
    {
        /// <summary>
        /// The checks run first and return without exporting anything. After that, each item's
        /// allowed formats are intersected with the requested ones, and every resulting format is
        /// one progress stage.
        /// </summary>
        internal static SmartExportSummary Execute(Document doc, SmartExportRequest request, SmartExportExecutionOptions options)
        {
            var result = new SmartExportSummary();
            // An empty selection returns a validation issue, so it can never fall back to
            // exporting everything.
            if (request.ExactUniqueIds == null || request.ExactUniqueIds.Length == 0) { result.ValidationIssues.Add("No items selected; an empty transfer never exports all."); return result; }
            // Export requires a valid document that is not currently modifiable.
            if (!doc.IsValidObject || doc.IsModifiable) { result.ValidationIssues.Add("An idle current document is required for native export."); return result; }
            MixedOutputFiles.ValidateFolder(request.OutputFolder);
            // A selection counts as all sheets only if every id resolves to a `ViewSheet`, so any
            // missing id or non-sheet forces the mixed path. Requesting PNG also forces the mixed
            // path.
            bool allSheets = request.ExactUniqueIds.All(uid => doc.GetElement(uid) is ViewSheet) && (request.AdditionalFormats & MixedFormat.Png) == 0;
            // The whole sheet-only request is delegated to `SmartExportService` in one call, which
            // keeps combined-PDF support.
            if (allSheets) { var legacy = LegacyAggregate(request); foreach (var uid in request.ExactUniqueIds) legacy.SheetIds.Add(doc.GetElement(uid).Id); return new SmartExportService().Execute(doc, legacy, options); }
            // Combined PDF is rejected for mixed selections before any export runs.
            if (request.ExportPdf && request.PdfOutputMode == SmartExporterPdfOutputMode.CombinedFile) { result.ValidationIssues.Add("Combined PDF is not available for mixed non-sheet selections; choose Separate files. Nothing was exported."); return result; }
            // The PDF and DWG booleans are folded into the same flag set as the additional
            // formats.
            var formats = request.AdditionalFormats | (request.ExportPdf ? MixedFormat.Pdf : 0) | (request.ExportDwg ? MixedFormat.Dwg : 0);
            var described = request.ExactUniqueIds.Select(uid => MixedExportApi.Describe(doc, uid)).ToArray();
            // Each item counts as at least one stage, even with nothing to export. For example, an
            // item allowing Pdf|Png when Pdf|Png|Xlsx is requested counts 2, and a rejected item
            // counts 1.
            int total = described.Sum(item => Math.Max(1, MixedCapabilityPolicy.Values(item.Formats & formats).Count())), done = 0;
            foreach (var item in described)
            {
                var uid = item.UniqueId;
                // Cancellation is checked before each item and again before each format. Work
                // already finished stays in the summary.
                if (Cancel(options)) { result.Cancelled = true; break; }
                var outputs = MixedCapabilityPolicy.Values(item.Formats & formats).ToArray();
                // An item with no formats at all is recorded as failed. One whose formats simply
                // weren't chosen is recorded as skipped. Either way it consumes its one progress
                // stage.
                if (outputs.Length == 0) { var reason = item.SheetName + ": not exported — " + (string.IsNullOrEmpty(item.TransferReason) ? "No chosen format applies. Available: " + MixedCapabilityPolicy.Describe(item.Formats) : item.TransferReason); if (item.Formats == MixedFormat.None) result.Failed.Add(reason); else result.Skipped.Add(reason); Notify(options, item, MixedFormat.None, ++done, total, result); continue; }
                foreach (var format in outputs)
                {
                    // Both `stage` and `folder` are reset per format. `folder` stays at the output
                    // root until a staging folder is created, so the `finally` cleanup only runs
                    // for a stage this iteration made.
                    if (Cancel(options)) { result.Cancelled = true; break; }
                    string stage = null, folder = request.OutputFolder;
                    try
                    {
                        // The view is looked up again by id because it may have been deleted since
                        // `Describe` ran.
                        var view = doc.GetElement(uid) as View; if (view == null) throw new InvalidOperationException("Selected view no longer exists.");
                        var name = MixedNaming.Resolve(doc, view, request.NamingTemplate);
                        // When preview names were supplied, a missing or changed name aborts this
                        // output instead of writing under an unexpected file name.
                        if (request.ExpectedMixedNames != null) { string expected; if (!request.ExpectedMixedNames.TryGetValue(uid, out expected) || expected != name) throw new InvalidOperationException("Naming changed after preview. Refresh before exporting."); }
                        bool ok;
                        // Sheet PDF and DWG go through `SmartExportService` one sheet and format
                        // at a time, and the child summary is merged. Progress is reported here
                        // because `continue` skips the later `Notify`; with `stage` still null,
                        // the `finally` does nothing.
                        if (view is ViewSheet && (format == MixedFormat.Pdf || format == MixedFormat.Dwg)) { var legacy = LegacyRequest(request, view.Id, format); var child = new SmartExportService().Execute(doc, legacy, options); Merge(result, child); Notify(options, item, format, ++done, total, result); continue; }
                        // The staging folder sits inside the final (possibly format-specific)
                        // folder, so publishing moves files within that same folder tree.
                        folder = MixedOutputFiles.PreviewFolder(request, format); stage = MixedOutputFiles.CreateStage(folder);
                        // The production callback is switched on only around the native or table
                        // writing, and the inner `finally` always switches it back off.
                        var produced = new List<string>(); ok = true; Production(options, true);
                        try
                        {
                            if (view is ViewSchedule || view is PanelScheduleView)
                            {
                                var table = MixedExportApi.ReadTable(view);
                                // Every schedule format starts from the same displayed-text table,
                                // so a graphic cell or an oversized table fails all three formats
                                // alike.
                                if (format == MixedFormat.Xlsx) produced.Add(ScheduleTableFiles.WriteWorkbook(stage, name, table, null));
                                else if (format == MixedFormat.Tsv) produced.Add(MixedExportApi.WriteTsv(stage, name, table));
                                else if (format == MixedFormat.Png) { ScheduleTableFiles.WriteImages(stage, name, table, null); produced.AddRange(System.IO.Directory.GetFiles(stage, "*.png").OrderBy(path => path, StringComparer.OrdinalIgnoreCase)); }
                                else throw new InvalidOperationException("Schedule format unavailable.");
                            }
                            else if (format == MixedFormat.Pdf) { ok = RevitExportCompatibility.ExportPdf(doc, stage, name, view.Id, request.PdfPresetName, request.PdfSetup); produced.Add(System.IO.Path.Combine(stage, name + ".pdf")); }
                            else if (format == MixedFormat.Dwg) { using (var dwgOptions = ExportPresetService.CreateDwgOptions(doc, request.DwgPresetName)) { dwgOptions.MergedViews = true; ok = doc.Export(stage, name, new List<ElementId> { view.Id }, dwgOptions); } produced.Add(System.IO.Path.Combine(stage, name + ".dwg")); }
                            else if (format == MixedFormat.Png)
                            {
                                // `FilePath` is only a base inside the stage. Revit picks the
                                // actual file name, which is why the single file found is renamed
                                // afterward.
                                var imageOptions = new ImageExportOptions { ExportRange = ExportRange.SetOfViews, FilePath = System.IO.Path.Combine(stage, "view"), HLRandWFViewsFileType = ImageFileType.PNG, ShadowViewsFileType = ImageFileType.PNG, ShouldCreateWebSite = false, ZoomType = ZoomFitType.FitToPage, PixelSize = 2400, ImageResolution = ImageResolution.DPI_150, FitDirection = FitDirectionType.Horizontal };
                                try { imageOptions.SetViewsAndSheets(new List<ElementId> { view.Id }); doc.ExportImage(imageOptions); }
                                finally { if (imageOptions != null) imageOptions.Dispose(); }
                                // Exactly one PNG must appear, otherwise the output is rejected
                                // rather than guessing which file belongs to the view.
                                produced.AddRange(System.IO.Directory.GetFiles(stage, "*.png")); if (produced.Count != 1) throw new InvalidOperationException("Native image export did not produce exactly one view image.");
                                // The image is validated before being renamed or published.
                                using (var image = System.IO.File.OpenRead(produced[0])) ScheduleTableFiles.ValidatePng(image);
                                // The rename is skipped when the file already has the target name,
                                // compared case-insensitively.
                                var final = System.IO.Path.Combine(stage, name + ".png"); if (!string.Equals(produced[0], final, StringComparison.OrdinalIgnoreCase)) { System.IO.File.Move(produced[0], final); produced[0] = final; }
                            }
                            else throw new InvalidOperationException("No native route for the requested format.");
                        }
                        finally { Production(options, false); }
                        // A false result from the native export rejects the output even if a file
                        // appeared in the stage.
                        if (!ok) throw new InvalidOperationException("Revit reported native export failure; no staged file was admitted.");
                        if (produced.Count == 0) throw new System.IO.IOException("No output was produced.");
                        // The stage may hold only the produced files and .pcp files. Any other
                        // file, or any subfolder, blocks publication.
                        if (System.IO.Directory.GetFiles(stage).Where(f => !produced.Contains(f, StringComparer.OrdinalIgnoreCase) && !f.EndsWith(".pcp", StringComparison.OrdinalIgnoreCase)).ToArray().Length != 0 || System.IO.Directory.GetDirectories(stage).Length != 0) throw new System.IO.IOException("Native export generated unhandled companion content; primary output was not published.");
                        // .pcp files are published only for DWG when the user asked to keep them.
                        // Otherwise they stay in the stage and are removed by cleanup.
                        if (format == MixedFormat.Dwg && request.KeepDwgPcpFiles) produced.AddRange(System.IO.Directory.GetFiles(stage, "*.pcp"));
                        // Publication uses the final folder and the overwrite policy. Only the
                        // paths it returns count as exported.
                        result.Exported.AddRange(MixedPublication.Publish(produced, folder, request.OverwritePolicy, result, null));
                    }
                    catch (Exception exception) { result.Failed.Add(item.SheetName + " / " + format + ": " + Root(exception).Message); }
                    finally { if (stage != null) MixedOutputFiles.Cleanup(stage, folder, result); }
                    Notify(options, item, format, ++done, total, result);
                }
            }
            return result;
        }
        /// <summary>
        /// Walks to the innermost exception so the failure message names the underlying cause.
        /// </summary>
        static Exception Root(Exception exception) { while (exception.InnerException != null) exception = exception.InnerException; return exception; }
        /// <summary>
        /// Cancellation is requested only when both the options and the callback exist and the
        /// callback returns true.
        /// </summary>
        static bool Cancel(SmartExportExecutionOptions o) { return o != null && o.IsCancellationRequested != null && o.IsCancellationRequested(); }
        /// <summary>
        /// Exceptions from the production observer are swallowed so they can't interrupt an export.
        /// </summary>
        static void Production(SmartExportExecutionOptions o, bool active) { try { if (o != null && o.ProductionChanged != null) o.ProductionChanged(active); } catch { } }
        /// <summary>
        /// Reports each stage as 100% done for the current sheet. Overall percent uses integer
        /// division; for example, 3 of 8 stages gives 37.
        /// </summary>
        static void Notify(SmartExportExecutionOptions o, SheetExportItem item, MixedFormat format, int done, int total, SmartExportSummary result)
        {
            try { if (o != null && o.ProgressChanged != null) o.ProgressChanged(new SmartExportProgress { SheetName = item.SheetName, SheetNumber = item.SheetNumber, OutputType = format.ToString(), CurrentSheetPercent = 100, OverallPercent = total == 0 ? 0 : (100 * done / total), SucceededCount = result.Exported.Count, SkippedCount = result.Skipped.Count, FailedCount = result.Failed.Count, CompletedStages = done, TotalStages = total }); }
            catch (Exception exception) { result.Warnings.Add("Progress observer failed: " + exception.Message); }
        }
        /// <summary>
        /// Concatenates every list from the child summary and ORs the cancellation flag, so a
        /// cancelled child marks the whole run cancelled.
        /// </summary>
        static void Merge(SmartExportSummary into, SmartExportSummary from)
        { into.Exported.AddRange(from.Exported); into.Skipped.AddRange(from.Skipped); into.Failed.AddRange(from.Failed); into.FailedOutputs.AddRange(from.FailedOutputs); into.ValidationIssues.AddRange(from.ValidationIssues); into.Warnings.AddRange(from.Warnings); into.Cancelled |= from.Cancelled; }
        /// <summary>
        /// `LegacyRequest` always adds its id (null here), so the list is cleared before the caller
        /// adds the real sheet ids. Both format flags and the original PDF output mode are restored
        /// because the aggregate call exports everything at once.
        /// </summary>
        static SmartExportRequest LegacyAggregate(SmartExportRequest r) { var q = LegacyRequest(r, null, r.ExportPdf ? MixedFormat.Pdf : MixedFormat.Dwg); q.SheetIds.Clear(); q.ExportPdf = r.ExportPdf; q.ExportDwg = r.ExportDwg; q.PdfOutputMode = r.PdfOutputMode; return q; }
        /// <summary>
        /// Builds a single-format, separate-files request for one element, copying the output,
        /// naming, preset and overwrite settings.
        /// </summary>
        static SmartExportRequest LegacyRequest(SmartExportRequest r, ElementId id, MixedFormat f)
        {
            var q = new SmartExportRequest
            {
                OutputFolder = r.OutputFolder,
                NamingTemplate = r.NamingTemplate,
                ExportPdf = f == MixedFormat.Pdf,
                ExportDwg = f == MixedFormat.Dwg,
                PdfPresetName = r.PdfPresetName,
                DwgPresetName = r.DwgPresetName,
                PdfSetup = r.PdfSetup == null ? null : r.PdfSetup.Clone(),
                KeepDwgPcpFiles = r.KeepDwgPcpFiles,
                UseFormatSubfolders = r.UseFormatSubfolders,
                PdfOutputMode = SmartExporterPdfOutputMode.SeparateFiles,
                CombinedPdfFileName = r.CombinedPdfFileName,
                OverwritePolicy = r.OverwritePolicy
            };
            q.SheetIds.Add(id);
            return q;
        }
    }

    /// <summary>
    /// Persists the chosen format flags as a single invariant-culture integer in the settings
    /// folder.
    /// </summary>
    static class MixedFormatMemory
    {
        static string PathName { get { return System.IO.Path.Combine(SmartExporterStorage.SettingsRoot, "mixed-formats.txt"); } }
        /// <summary>
        /// A missing file, unreadable text or non-integer content all yield None. Parsed values are
        /// masked with the same constant that `Save` applies, so other bits are dropped.
        /// </summary>
        internal static MixedFormat Load(string file = null)
        { try { int value; if (int.TryParse(System.IO.File.ReadAllText(file ?? PathName), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value)) return (MixedFormat)(value & 0x1C); } catch { } return MixedFormat.None; }
        /// <summary>
        /// Writes to a uniquely named `.pending` file, then replaces or moves it over the target,
        /// so the target is only swapped for a fully written file. The `finally` deletes any
        /// leftover temporary file.
        /// </summary>
        internal static void Save(MixedFormat formats, string file = null)
        { var path = System.IO.Path.GetFullPath(file ?? PathName); System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)); var temp = path + "." + Guid.NewGuid().ToString("N") + ".pending"; try { using (var stream = new System.IO.FileStream(temp, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None)) using (var writer = new System.IO.StreamWriter(stream)) writer.Write(((int)formats & 0x1C).ToString(System.Globalization.CultureInfo.InvariantCulture)); if (System.IO.File.Exists(path)) System.IO.File.Replace(temp, path, null); else System.IO.File.Move(temp, path); } finally { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); } }
    }

    /// <summary>
    /// Resolves export file names from a naming template for both sheets and other views.
    /// </summary>
    static class MixedNaming
    {
        /// <summary>
        /// Sheets use the full sheet naming context. Other views answer only view and project
        /// tokens, and every other token kind is reported as missing.
        /// </summary>
        internal static string Resolve(Document doc, View view, string template)
        {
            if (view == null) throw new InvalidOperationException("View no longer exists.");
            var sheet = view as ViewSheet;
            var render = sheet != null ? (Func<NamingToken, NamingTokenValue>)(new RevitNamingContext(doc, sheet).Resolve) : token =>
            {
                if (token.Kind == NamingTokenKind.ViewName) return NamingTokenValue.Found(view.Name);
                if (token.Kind == NamingTokenKind.ViewId) return NamingTokenValue.Found(MixedExportApi.Id(view.Id).ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (token.Kind == NamingTokenKind.ViewType) return NamingTokenValue.Found(view.ViewType.ToString());
                if (token.Kind == NamingTokenKind.ViewParameter) return ParameterValue(view.LookupParameter(token.ParameterName));
                if (token.Kind == NamingTokenKind.ProjectParameter) return ParameterValue(doc.ProjectInformation.LookupParameter(token.ParameterName));
                if (token.Kind == NamingTokenKind.ProjectName) return ParameterValue(doc.ProjectInformation.get_Parameter(BuiltInParameter.PROJECT_NAME));
                if (token.Kind == NamingTokenKind.ProjectNumber) return ParameterValue(doc.ProjectInformation.get_Parameter(BuiltInParameter.PROJECT_NUMBER));
                return NamingTokenValue.Missing();
            };
            var rendered = new NamingTemplateEngine().Render(template, render);
            // An invalid render or a blank name throws with the combined template, unknown-token
            // and missing-token messages, so sheet-only tokens on a plain view stop the export.
            if (!rendered.IsValid || string.IsNullOrWhiteSpace(rendered.FileName)) throw new InvalidOperationException("Naming needs attention: " + string.Join("; ", rendered.TemplateErrors.Concat(rendered.UnknownTokens).Concat(rendered.MissingTokens).ToArray()) + ". Non-sheet items support {ViewName}, {ViewId}, {ViewType} and {View:parameter}; sheet-only tokens are not substituted silently.");
            return rendered.FileName;
        }
        /// <summary>
        /// A parameter that isn't found is reported as missing. String parameters return raw text,
        /// and all other types return their formatted display value.
        /// </summary>
        static NamingTokenValue ParameterValue(Parameter p) { return p == null ? NamingTokenValue.Missing() : NamingTokenValue.Found(p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()); }
    }

    /// <summary>
    /// Validates output folders, computes preview paths, and creates and removes staging folders.
    /// </summary>
    static class MixedOutputFiles
    {
        /// <summary>
        /// Relative or blank paths are rejected. Trailing separators are trimmed except on a bare
        /// root; for example, `C:\Out\` becomes `C:\Out`, while `C:\` stays unchanged.
        /// </summary>
        internal static string ValidateFolder(string folder)
        { if (string.IsNullOrWhiteSpace(folder) || !System.IO.Path.IsPathRooted(folder)) throw new InvalidOperationException("Choose an absolute output folder."); var full = System.IO.Path.GetFullPath(folder); var root = System.IO.Path.GetPathRoot(full); return full.Length <= root.Length ? full : full.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar); }
        /// <summary>
        /// With format subfolders, DWG goes to "CAD" and every other format to its upper-case name,
        /// such as "PDF".
        /// </summary>
        internal static string PreviewFolder(SmartExportRequest request, MixedFormat format) { return request.UseFormatSubfolders ? System.IO.Path.Combine(request.OutputFolder ?? "", format == MixedFormat.Dwg ? "CAD" : format.ToString().ToUpperInvariant()) : request.OutputFolder ?? ""; }
        /// <summary>
        /// Table PNGs show a pagination placeholder in the preview, because `ReadTable` output may
        /// be written as several image parts.
        /// </summary>
        internal static string PreviewPath(SmartExportRequest request, string name, MixedFormat format, bool table) { string extension = format == MixedFormat.Png && table ? "[-partN if paginated].png" : "." + format.ToString().ToLowerInvariant(); return System.IO.Path.Combine(PreviewFolder(request, format), name + extension); }
        /// <summary>
        /// Each call makes a new uniquely named, dot-prefixed folder directly inside the validated
        /// output folder, which is the shape the cleanup step requires.
        /// </summary>
        internal static string CreateStage(string folder)
        { var exact = ValidateFolder(folder); System.IO.Directory.CreateDirectory(exact); var stage = System.IO.Path.Combine(exact, ".zentanor-export-" + Guid.NewGuid().ToString("N")); System.IO.Directory.CreateDirectory(stage); return stage; }
        /// <summary>
        /// Cleanup only touches a directory whose parent is exactly the validated folder and whose
        /// name starts with ".zentanor-export-". Files named "preserved-original-" are kept and reported
        /// as warnings. Subdirectories that resolve outside the stage or are reparse points stop
        /// the cleanup instead of being deleted.
        /// </summary>
        internal static void Cleanup(string stage, string folder, SmartExportSummary summary)
        { if (stage == null) return; var exact = ValidateFolder(folder); var owned = System.IO.Path.GetFullPath(stage); if (!string.Equals(System.IO.Path.GetDirectoryName(owned), exact, StringComparison.OrdinalIgnoreCase) || !System.IO.Path.GetFileName(owned).StartsWith(".zentanor-export-", StringComparison.Ordinal)) throw new InvalidOperationException("Refusing cleanup outside the owned export staging directory."); try
            { if (!System.IO.Directory.Exists(owned)) return; foreach (var file in System.IO.Directory.GetFiles(owned)) if (System.IO.Path.GetFileName(file).StartsWith("preserved-original-", StringComparison.Ordinal)) summary.Warnings.Add("Preserved original retained: " + file); else System.IO.File.Delete(file); foreach (var directory in System.IO.Directory.GetDirectories(owned)) { var full = System.IO.Path.GetFullPath(directory); if (!full.StartsWith(owned + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || (System.IO.File.GetAttributes(full) & System.IO.FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Refusing redirected/outside staging cleanup."); System.IO.Directory.Delete(full, true); } if (!System.IO.Directory.EnumerateFileSystemEntries(owned).Any()) System.IO.Directory.Delete(owned); }
              catch (Exception exception) { summary.Warnings.Add("Owned staging cleanup pending: " + owned + " — " + exception.Message); } }
    }
}
