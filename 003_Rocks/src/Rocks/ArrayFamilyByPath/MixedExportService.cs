/*
 * Exports a selection of Revit elements, given by unique id, to PDF, DWG, PNG, XLSX or TSV. Each
 * item and format is sent either to the existing sheet exporter or to a local staged route.
 * Selections made only of sheets, with PNG not requested, go to SmartExportService as one request.
 * Otherwise each item-and-format pair becomes one progress stage. The local route writes into a
 * fresh staging folder under the target, admits only the expected files, hands them to
 * MixedPublication and cleans the stage in a finally block. Outcomes accumulate in one
 * SmartExportSummary, and cancellation and progress flow through the optional callbacks in the
 * options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Rocks.ArrayFamilyByPath.MixedTables;
namespace Rocks.ArrayFamilyByPath {
 /// <summary>Heterogeneous sheet bridge over the existing sheet services.</summary>
 internal static class MixedExportService {
  /// <summary>
  /// Problems with the whole request come back as validation issues rather than exceptions: an
  /// empty selection, an invalid document or a document in the middle of a transaction. A bad
  /// output folder throws from ValidateFolder instead. Errors in a single stage are caught and
  /// recorded, so one failing item does not stop the rest.
  /// </summary>
  internal static SmartExportSummary Execute(Document doc, SmartExportRequest request, SmartExportExecutionOptions options) {
   var result = new SmartExportSummary();

   if (request.ExactUniqueIds == null || request.ExactUniqueIds.Length == 0) { result.ValidationIssues.Add("No items selected; an empty transfer never exports all."); return result; }
   // IsModifiable is true while a transaction is open, so native export is attempted only on an
   // idle document.
   if (!doc.IsValidObject || doc.IsModifiable) { result.ValidationIssues.Add("An idle current document is required for native export."); return result; }
   // Throws for a blank or relative folder before any work starts; the normalized path it returns
   // is not used here.
   MixedOutputFiles.ValidateFolder(request.OutputFolder);

   // Fast path: when every id resolves to a sheet and PNG is not requested, the whole job goes to
   // the sheet exporter as one request, which can include a combined PDF. An id that no longer
   // resolves fails the ViewSheet test and sends the job down the mixed route.
   if (request.ExactUniqueIds.All(uid => doc.GetElement(uid) is ViewSheet) && (request.AdditionalFormats & MixedFormat.Png) == 0) {
    var sheetRequest = LegacyAggregate(request);
    foreach (string uid in request.ExactUniqueIds) sheetRequest.SheetIds.Add(doc.GetElement(uid).Id);
    return new SmartExportService().Execute(doc, sheetRequest, options);
   }
   // A combined PDF exists only on the fast path, so a mixed selection refuses it before anything
   // is exported.
   if (request.ExportPdf && request.PdfOutputMode == SmartExporterPdfOutputMode.CombinedFile) {
    result.ValidationIssues.Add("Combined PDF is not available for mixed non-sheet selections; choose Separate files. Nothing was exported."); return result;
   }

   var formats = request.AdditionalFormats | (request.ExportPdf ? MixedFormat.Pdf : MixedFormat.None) | (request.ExportDwg ? MixedFormat.Dwg : MixedFormat.None);
   var items = request.ExactUniqueIds.Select(uid => MixedExportApi.Describe(doc, uid)).ToArray();
   // Each item counts one stage per requested format it supports, and at least one stage so
   // unsupported items still advance progress. Example: an item supporting Pdf and Png, with Pdf,
   // Dwg and Png requested, counts 2; an item supporting none of them counts 1.
   int total = items.Sum(item => Math.Max(1, MixedCapabilityPolicy.Values(item.Formats & formats).Count()));
   int done = 0;
   foreach (var item in items) {
    string id = item.UniqueId;
    // Cancellation is checked before each item and before each format; a break from the inner loop
    // returns here, and this check then ends the outer loop.
    if (Cancel(options)) { result.Cancelled = true; break; }
    var selected = MixedCapabilityPolicy.Values(item.Formats & formats).ToArray();
    // An item that supports no format at all is recorded as a failure; one whose formats simply
    // were not chosen is a skip. The item's own transfer reason, when present, replaces the
    // generic message, and its single stage is still reported.
    if (selected.Length == 0) { string message = item.SheetName + ": not exported — " + (string.IsNullOrEmpty(item.TransferReason) ? "No chosen format applies. Available: " + MixedCapabilityPolicy.Describe(item.Formats) : item.TransferReason); if (item.Formats == MixedFormat.None) result.Failed.Add(message); else result.Skipped.Add(message); Notify(options, item, MixedFormat.None, ++done, total, result); continue; }
    foreach (var format in selected) {
     if (Cancel(options)) { result.Cancelled = true; break; }
     // target starts as the output folder so the finally block has a value even if the view lookup
     // fails. stage stays null until a staging folder exists, so Cleanup never runs for delegated
     // sheet stages.
     string stage = null, target = request.OutputFolder;
     try {
      // The view is looked up again for each format, so a view deleted after the preview fails
      // only that stage.
      var view = doc.GetElement(id) as View; if (view == null) throw new InvalidOperationException("Selected view no longer exists.");
      string name = MixedNaming.Resolve(doc, view, request.NamingTemplate);
      // When preview names were supplied, a missing entry or a different resolved name fails the
      // stage, so no file lands under a name that was not previewed.
      if (request.ExpectedMixedNames != null) { string expected; if (!request.ExpectedMixedNames.TryGetValue(id, out expected) || expected != name) throw new InvalidOperationException("Naming changed after preview. Refresh before exporting."); }
      // Sheet PDF and DWG stages reuse the sheet exporter for one sheet in separate-file mode and
      // merge its summary. The continue still runs the finally block, where stage is null, and
      // skips the common progress line because progress is reported here.
      if (view is ViewSheet && (format == MixedFormat.Pdf || format == MixedFormat.Dwg)) { var child = LegacyRequest(request, view.Id, format); var nested = new SmartExportService().Execute(doc, child, options); Merge(result, nested); Notify(options, item, format, ++done, total, result); continue; }
      // Output goes to the per-format subfolder when that option is on. The staging folder is
      // created directly inside that target, which is the folder Publish and Cleanup are given.
      target = MixedOutputFiles.PreviewFolder(request, format); stage = MixedOutputFiles.CreateStage(target);
      var produced = new List<string>(); bool nativeOk = true;
      // Production(true) here and Production(false) in the finally bracket only the file-writing
      // work for observers.
      Production(options, true);
      // Schedule and panel schedule views are exported from their table contents. Only Xlsx, Tsv
      // and Png have a route for them, so any other format throws.
      try { if (view is ViewSchedule || view is PanelScheduleView) { var table = MixedExportApi.ReadTable(view);
       if (format == MixedFormat.Xlsx) produced.Add(ScheduleTableFiles.WriteWorkbook(stage, name, table));
       else if (format == MixedFormat.Tsv) produced.Add(MixedExportApi.WriteTsv(stage, name, table));
       else if (format == MixedFormat.Png) { ScheduleTableFiles.WriteImages(stage, name, table); produced.AddRange(Directory.GetFiles(stage, "*.png").OrderBy(path => path, StringComparer.OrdinalIgnoreCase)); }
       else throw new InvalidOperationException("Schedule format unavailable.");
      } else if (format == MixedFormat.Pdf) { nativeOk = RevitExportCompatibility.ExportPdf(doc, stage, name, view.Id, request.PdfPresetName, request.PdfSetup); produced.Add(Path.Combine(stage, name + ".pdf")); }
      else if (format == MixedFormat.Dwg) { using (var dwgOptions = ExportPresetService.CreateDwgOptions(doc, request.DwgPresetName)) { dwgOptions.MergedViews = true; nativeOk = doc.Export(stage, name, new List<ElementId> { view.Id }, dwgOptions); } produced.Add(Path.Combine(stage, name + ".dwg")); }
      else if (format == MixedFormat.Png) {
       // Exports only this view as PNG, fitted horizontally to 2400 pixels at 150 DPI. The written
       // file name is not predicted from FilePath; instead the stage is searched afterwards.
       using (var imageOptions = new ImageExportOptions { ExportRange = ExportRange.SetOfViews, FilePath = Path.Combine(stage, "view"), HLRandWFViewsFileType = ImageFileType.PNG, ShadowViewsFileType = ImageFileType.PNG, ShouldCreateWebSite = false, ZoomType = ZoomFitType.FitToPage, PixelSize = 2400, ImageResolution = ImageResolution.DPI_150, FitDirection = FitDirectionType.Horizontal }) { imageOptions.SetViewsAndSheets(new List<ElementId> { view.Id }); doc.ExportImage(imageOptions); }
       produced.AddRange(Directory.GetFiles(stage, "*.png"));
       // Zero or several PNG files fail the stage before anything is renamed.
       if (produced.Count != 1) throw new InvalidOperationException("Native image export did not produce exactly one view image.");
       // Walks the file chunk by chunk, so a truncated or corrupt image fails the stage instead of
       // being published.
       using (var file = File.OpenRead(produced[0])) ScheduleTableFiles.ValidatePng(file);
       string final = Path.Combine(stage, name + ".png");
       // Renamed to the resolved name only if it does not already have it; the names are compared
       // case-insensitively.
       if (!string.Equals(produced[0], final, StringComparison.OrdinalIgnoreCase)) { File.Move(produced[0], final); produced[0] = final; }
      } else throw new InvalidOperationException("No native route for the requested format.");
      } finally { Production(options, false); }
      // PDF and DWG paths were added to produced without checking, so a false native result
      // rejects them here. Files that are missing or empty are caught later by Publish.
      if (!nativeOk) throw new InvalidOperationException("Revit reported native export failure; no staged file was admitted.");
      if (produced.Count == 0) throw new IOException("No output was produced.");
      // Any stage file that is neither expected output nor a .pcp file, or any subfolder at all,
      // fails the whole stage rather than publishing only part of the output.
      var unexpected = Directory.GetFiles(stage).Where(f => !produced.Contains(f, StringComparer.OrdinalIgnoreCase) && !f.EndsWith(".pcp", StringComparison.OrdinalIgnoreCase)).ToArray();
      if (unexpected.Length > 0 || Directory.GetDirectories(stage).Length > 0) throw new IOException("Native export generated unhandled companion content; primary output was not published.");
      // .pcp files join the published set only for DWG when KeepDwgPcpFiles is set; otherwise they
      // stay in the stage and Cleanup deletes them.
      if (format == MixedFormat.Dwg && request.KeepDwgPcpFiles) produced.AddRange(Directory.GetFiles(stage, "*.pcp"));
      // Publish moves all produced files into the target as one group and returns their final
      // paths; its own skips and warnings go straight into result.
      result.Exported.AddRange(MixedPublication.Publish(produced, target, request.OverwritePolicy, result));
     } catch (Exception ex) { result.Failed.Add(item.SheetName + " / " + format + ": " + Root(ex).Message); }
     finally { if (stage != null) MixedOutputFiles.Cleanup(stage, target, result); }
     // One progress report per item-and-format stage, whether the stage succeeded or failed.
     Notify(options, item, format, ++done, total, result);
    }
   }
   return result;
  }
  /// <summary>
  /// Follows InnerException to the innermost exception, so the failure line shows the underlying
  /// cause rather than a wrapper.
  /// </summary>
  static Exception Root(Exception e) { while (e.InnerException != null) e = e.InnerException; return e; }
  static bool Cancel(SmartExportExecutionOptions o) { return o != null && o.IsCancellationRequested != null && o.IsCancellationRequested(); }
  /// <summary>
  /// Observer exceptions are swallowed, so a faulty listener cannot abort an export or replace the
  /// original error while the finally block runs.
  /// </summary>
  static void Production(SmartExportExecutionOptions o, bool active) { try { if (o != null && o.ProductionChanged != null) o.ProductionChanged(active); } catch { } }
  /// <summary>
  /// Reports a finished stage. OverallPercent uses integer division, so 3 of 8 stages gives 37. An
  /// observer exception becomes a warning instead of failing the export.
  /// </summary>
  static void Notify(SmartExportExecutionOptions o, SheetExportItem item, MixedFormat format, int done, int total, SmartExportSummary result) { if (o == null || o.ProgressChanged == null) return; try { o.ProgressChanged(new SmartExportProgress { SheetName = item.SheetName, SheetNumber = item.SheetNumber, OutputType = format.ToString(), CurrentSheetPercent = 100, OverallPercent = total == 0 ? 0 : 100 * done / total, SucceededCount = result.Exported.Count, SkippedCount = result.Skipped.Count, FailedCount = result.Failed.Count, CompletedStages = done, TotalStages = total }); } catch (Exception e) { result.Warnings.Add("Progress observer failed: " + e.Message); } }
  /// <summary>
  /// Appends every list of the nested summary and ORs its cancellation flag, so a cancelled
  /// delegated run also marks the whole run as cancelled.
  /// </summary>
  static void Merge(SmartExportSummary into, SmartExportSummary from) { into.Exported.AddRange(from.Exported); into.Skipped.AddRange(from.Skipped); into.Failed.AddRange(from.Failed); into.FailedOutputs.AddRange(from.FailedOutputs); into.ValidationIssues.AddRange(from.ValidationIssues); into.Warnings.AddRange(from.Warnings); into.Cancelled |= from.Cancelled; }
  /// <summary>
  /// Builds the fast-path request. The single null sheet id from LegacyRequest is cleared so the
  /// caller can add every sheet. Both format flags and the caller's PDF output mode are restored,
  /// and that mode may be a combined file.
  /// </summary>
  static SmartExportRequest LegacyAggregate(SmartExportRequest r) { var child = LegacyRequest(r, null, r.ExportPdf ? MixedFormat.Pdf : MixedFormat.Dwg); child.SheetIds.Clear(); child.ExportPdf = r.ExportPdf; child.ExportDwg = r.ExportDwg; child.PdfOutputMode = r.PdfOutputMode; return child; }
  /// <summary>
  /// Copies the caller's settings into a one-format request, always in separate-file mode. PdfSetup
  /// is cloned so the nested run works on its own copy. SheetIds = { id } adds to the collection
  /// the new object already holds.
  /// </summary>
  static SmartExportRequest LegacyRequest(SmartExportRequest r, ElementId id, MixedFormat f) => new SmartExportRequest { OutputFolder = r.OutputFolder, NamingTemplate = r.NamingTemplate, ExportPdf = f == MixedFormat.Pdf, ExportDwg = f == MixedFormat.Dwg, PdfPresetName = r.PdfPresetName, DwgPresetName = r.DwgPresetName, PdfSetup = r.PdfSetup == null ? null : r.PdfSetup.Clone(), KeepDwgPcpFiles = r.KeepDwgPcpFiles, UseFormatSubfolders = r.UseFormatSubfolders, PdfOutputMode = SmartExporterPdfOutputMode.SeparateFiles, CombinedPdfFileName = r.CombinedPdfFileName, OverwritePolicy = r.OverwritePolicy, SheetIds = { id } };
 }
}
