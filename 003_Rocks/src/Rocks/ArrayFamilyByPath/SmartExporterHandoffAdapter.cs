/*
 * Freezes an approved export plan into a handoff request and re-checks it before a worker exports.
 * Freeze copies the request settings into a clone of the session state and stores them with the
 * planned sheets, paths, Revit version and model identity. Serialize and Deserialize convert the
 * request to and from JSON and validate it both ways. On the worker side, BuildExecutionRequest
 * rebuilds an export request from the frozen settings after checking the version, model identity,
 * output paths and that each sheet can still be printed. ValidatePlan then requires the rebuilt
 * plan to match the frozen names and paths item by item. The shared variants require a UNC output
 * root, and the Local variants also accept a drive root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using Autodesk.Revit.DB;
using ZENTANOR.Contracts.ExportHandoff;
namespace Rocks.ArrayFamilyByPath{
 internal static class SmartExporterHandoffAdapter{
  /// <summary>
  /// The plan item count must equal the requested sheet count, so a plan that dropped sheets cannot
  /// be frozen. SelectedSheetUniqueIds follows plan order, which ValidateOutputPaths later compares
  /// ordinally, position by position, with the frozen sheet list.
  /// </summary>
  internal static ExportHandoffRequest Freeze(Document document,SmartExportRequest request,SmartExportPlan plan,SmartExporterSessionState state){if(plan==null||plan.HasErrors||request==null||plan.Items.Count!=request.SheetIds.Count)throw new InvalidOperationException("A validated complete export plan is required for handoff.");var difference=state.Clone();difference.OutputFolder=request.OutputFolder;difference.NamingTemplate=request.NamingTemplate;difference.ExportPdf=request.ExportPdf;difference.ExportDwg=request.ExportDwg;difference.PdfPresetName=request.PdfPresetName;difference.DwgPresetName=request.DwgPresetName;difference.KeepDwgPcpFiles=request.KeepDwgPcpFiles;difference.OverwritePolicy=request.OverwritePolicy;difference.PdfSetup=request.PdfSetup==null?null:request.PdfSetup.Clone();difference.UseFormatSubfolders=request.UseFormatSubfolders;difference.PdfOutputMode=request.PdfOutputMode;difference.CombinedPdfFileName=request.CombinedPdfFileName;difference.SelectedSheetUniqueIds=plan.Items.Select(i=>i.Sheet.UniqueId).ToList();return new ExportHandoffRequest(1,Guid.NewGuid().ToString("D"),document.Application.VersionNumber,SmartExporterModelReference.Capture(document),SmartExporterSettingsCodec.SerializeProjectState(difference),plan.Items.Select(i=>new ExportHandoffSheet(i.Sheet.UniqueId,i.Sheet.SheetNumber,i.Sheet.Name,i.PlannedBaseName,i.PdfPath,i.DwgPath)).ToList(),plan.CombinedPdfPath);}
  internal static string Serialize(ExportHandoffRequest request){request.Validate();using(var m=new MemoryStream()){new DataContractJsonSerializer(typeof(ExportHandoffRequest)).WriteObject(m,request);return Encoding.UTF8.GetString(m.ToArray());}}
  internal static ExportHandoffRequest Deserialize(string json){using(var m=new MemoryStream(Encoding.UTF8.GetBytes(json))){var r=(ExportHandoffRequest)new DataContractJsonSerializer(typeof(ExportHandoffRequest)).ReadObject(m);if(r==null)throw new InvalidOperationException("Missing export handoff.");r.Validate();return r;}}
  internal static SmartExportSummary Execute(Document document,ExportHandoffRequest frozen,IList<string> approvedSheetUniqueIds,SmartExportExecutionOptions options){return ExecuteCore(document,frozen,approvedSheetUniqueIds,options,true);}
  internal static SmartExportSummary ExecuteLocal(Document document,ExportHandoffRequest frozen,IList<string> approvedSheetUniqueIds,SmartExportExecutionOptions options){return ExecuteCore(document,frozen,approvedSheetUniqueIds,options,false);}
  /// <summary>
  /// Sheets are resolved and approval is checked before the core runs. ValidatePlan is handed to
  /// ExecuteValidated as a callback over the plan it builds.
  /// </summary>
  private static SmartExportSummary ExecuteCore(Document document,ExportHandoffRequest frozen,IList<string> approvedSheetUniqueIds,SmartExportExecutionOptions options,bool requireSharedOutput){var request=BuildExecutionRequest(document,frozen,approvedSheetUniqueIds,requireSharedOutput);var selected=SelectApprovedSheets(frozen,approvedSheetUniqueIds);return new SmartExporterCore().ExecuteValidated(document,request,options,plan=>ValidatePlan(frozen,selected,plan));}
  internal static void Validate(Document document,ExportHandoffRequest frozen,IList<string> approvedSheetUniqueIds){ValidateCore(document,frozen,approvedSheetUniqueIds,true);}
  internal static void ValidateLocal(Document document,ExportHandoffRequest frozen,IList<string> approvedSheetUniqueIds){ValidateCore(document,frozen,approvedSheetUniqueIds,false);}
  /// <summary>
  /// Only Error-severity issues block, and their messages are joined into one exception, one per
  /// line. Warnings pass through.
  /// </summary>
  private static void ValidateCore(Document document,ExportHandoffRequest frozen,IList<string> approvedSheetUniqueIds,bool requireSharedOutput){var request=BuildExecutionRequest(document,frozen,approvedSheetUniqueIds,requireSharedOutput);var plan=new SmartExporterCore().BuildPlan(document,request,true);if(plan.HasErrors)throw new InvalidOperationException(string.Join(Environment.NewLine,plan.AllIssues().Where(i=>i.Severity==ExportIssueSeverity.Error).Select(i=>i.Message).ToArray()));ValidatePlan(frozen,SelectApprovedSheets(frozen,approvedSheetUniqueIds),plan);}
  /// <summary>
  /// The combined-PDF flag in the settings must agree with RequiresSingleTask. Each approved sheet
  /// is looked up by UniqueId in the current document, and a deleted, non-sheet or unprintable
  /// element aborts the whole request. Sheet ids are added in frozen order.
  /// </summary>
  private static SmartExportRequest BuildExecutionRequest(Document document,ExportHandoffRequest frozen,IList<string> approvedSheetUniqueIds,bool requireSharedOutput){frozen.Validate();ValidateOutputPaths(frozen,requireSharedOutput);if(document==null||!document.IsValidObject||document.Application.VersionNumber!=frozen.RevitMajorVersion||SmartExporterModelReference.Capture(document).StableIdentity!=frozen.Model.StableIdentity)throw new InvalidOperationException("Export handoff model or Revit version mismatch.");var sheets=SelectApprovedSheets(frozen,approvedSheetUniqueIds);var state=SmartExporterSettingsCodec.DeserializeState(frozen.SettingsJson);if((state.ExportPdf&&state.PdfOutputMode==SmartExporterPdfOutputMode.CombinedFile)!=frozen.RequiresSingleTask)throw new InvalidOperationException("Combined output grouping does not match the frozen request.");var request=new SmartExportRequest{OutputFolder=state.OutputFolder,NamingTemplate=state.NamingTemplate,ExportPdf=state.ExportPdf,ExportDwg=state.ExportDwg,PdfPresetName=state.PdfPresetName,DwgPresetName=state.DwgPresetName,KeepDwgPcpFiles=state.KeepDwgPcpFiles,OverwritePolicy=state.OverwritePolicy,PdfSetup=state.PdfSetup,UseFormatSubfolders=state.UseFormatSubfolders,PdfOutputMode=state.PdfOutputMode,CombinedPdfFileName=state.CombinedPdfFileName};foreach(var item in sheets){var sheet=document.GetElement(item.UniqueId) as ViewSheet;if(sheet==null||!sheet.CanBePrinted)throw new InvalidOperationException("An approved sheet is no longer printable: "+item.SheetNumber);request.SheetIds.Add(sheet.Id);}return request;}
  internal static IList<string> GetRequiredSharedPaths(ExportHandoffRequest frozen){return ValidateOutputPaths(frozen,true);}
  internal static void ValidateLocalOutputPaths(ExportHandoffRequest frozen){ValidateOutputPaths(frozen,false);}
  /// <summary>
  /// Folder examples: "C:\Exports" passes, "C:Exports" fails because its third character is not a
  /// separator, "Exports" is not rooted, and paths starting "\\?\" or "\\.\" are rejected. For
  /// shared output, "\\server\share" trims to "server\share", which has 2 parts and passes, while
  /// "\\server" has 1 and fails. The returned list names the PDF folder and the CAD folder, merged
  /// into one entry when they are equal ignoring case.
  /// </summary>
  private static IList<string> ValidateOutputPaths(ExportHandoffRequest frozen,bool requireSharedOutput){frozen.Validate();var state=SmartExporterSettingsCodec.DeserializeState(frozen.SettingsJson);if(!state.ExportPdf&&!state.ExportDwg)throw new InvalidOperationException("No export format is selected.");if(state.SelectedSheetUniqueIds==null||!state.SelectedSheetUniqueIds.SequenceEqual(frozen.Sheets.Select(s=>s.UniqueId),StringComparer.Ordinal))throw new InvalidOperationException("Frozen sheet identities and settings do not match.");if((state.ExportPdf&&state.PdfOutputMode==SmartExporterPdfOutputMode.CombinedFile)!=frozen.RequiresSingleTask)throw new InvalidOperationException("Frozen combined output grouping is inconsistent.");var folder=state.OutputFolder??string.Empty;if(string.IsNullOrWhiteSpace(folder)||!Path.IsPathRooted(folder)||(!folder.StartsWith(@"\\",StringComparison.Ordinal)&&(folder.Length<3||!char.IsLetter(folder[0])||folder[1]!=':'))||folder.StartsWith(@"\\?\",StringComparison.Ordinal)||folder.StartsWith(@"\\.\",StringComparison.Ordinal)||(folder.Length>1&&folder[1]==':'&&(folder.Length<3||(folder[2]!='\\'&&folder[2]!='/'))))throw new InvalidOperationException("An absolute local or shared output folder is required; device paths are not supported.");var root=Path.GetFullPath(folder);if(requireSharedOutput&&(!root.StartsWith(@"\\",StringComparison.Ordinal)||root.Trim('\\').Split('\\').Length<2))throw new InvalidOperationException("Distributed execution requires a shared UNC output folder (\\\\server\\share). Choose one before preparing remote devices.");var pdfFolder=state.UseFormatSubfolders?Path.Combine(root,"PDF"):root;var dwgFolder=state.UseFormatSubfolders?Path.Combine(root,"CAD"):root;foreach(var sheet in frozen.Sheets){CheckFrozenPath(sheet.PdfPath,state.ExportPdf,pdfFolder,".pdf");CheckFrozenPath(sheet.DwgPath,state.ExportDwg,dwgFolder,".dwg");if(frozen.RequiresSingleTask&&!SamePath(sheet.PdfPath,frozen.CombinedPdfPath))throw new InvalidOperationException("Frozen combined PDF paths differ.");}var folders=new List<string>();if(state.ExportPdf)folders.Add(pdfFolder);if(state.ExportDwg&&!folders.Contains(dwgFolder,StringComparer.OrdinalIgnoreCase))folders.Add(dwgFolder);return folders.AsReadOnly();}
  /// <summary>
  /// An unselected format must have no path. A selected path must be rooted, carry the given
  /// extension and sit directly in the format folder, since a subfolder fails the directory
  /// comparison.
  /// </summary>
  private static void CheckFrozenPath(string path,bool required,string folder,string extension){if(!required){if(!string.IsNullOrWhiteSpace(path))throw new InvalidOperationException("An unselected format has a frozen output path.");return;}if(string.IsNullOrWhiteSpace(path)||!Path.IsPathRooted(path)||!string.Equals(Path.GetExtension(path),extension,StringComparison.OrdinalIgnoreCase)||!SamePath(Path.GetDirectoryName(path),folder))throw new InvalidOperationException("Frozen output path does not match the approved format/folder.");}
  /// <summary>
  /// Approved ids must be nonempty, distinct and all present in the handoff. A combined-PDF handoff
  /// must be taken whole. The result keeps frozen order: approving ["b","a"] against frozen a, b
  /// returns a, then b.
  /// </summary>
  internal static IList<ExportHandoffSheet> SelectApprovedSheets(ExportHandoffRequest frozen,IList<string> ids){frozen.Validate();if(ids==null||ids.Count==0||ids.Distinct(StringComparer.Ordinal).Count()!=ids.Count)throw new InvalidOperationException("Worker requires a distinct, nonempty approved sheet set.");var wanted=new HashSet<string>(ids,StringComparer.Ordinal);var selected=frozen.Sheets.Where(s=>wanted.Contains(s.UniqueId)).ToList();if(selected.Count!=ids.Count||(frozen.RequiresSingleTask&&selected.Count!=frozen.SheetCount))throw new InvalidOperationException("Worker selection is outside the handoff or splits a combined PDF task.");return selected;}
  /// <summary>
  /// Items are compared by index, so the rebuilt plan must list sheets in the same order as the
  /// selection.
  /// </summary>
  private static void ValidatePlan(ExportHandoffRequest frozen,IList<ExportHandoffSheet> selected,SmartExportPlan plan){if(plan.Items.Count!=selected.Count||!SamePath(plan.CombinedPdfPath,frozen.CombinedPdfPath))throw new InvalidOperationException("Worker plan does not match the frozen output grouping.");for(int i=0;i<selected.Count;i++){var item=plan.Items[i];var expected=selected[i];if(item.Sheet.UniqueId!=expected.UniqueId||item.PlannedBaseName!=expected.PlannedBaseName||!SamePath(item.PdfPath,expected.PdfPath)||!SamePath(item.DwgPath,expected.DwgPath))throw new InvalidOperationException("Worker output changed after approval: "+expected.SheetNumber);}}
  /// <summary>
  /// Two blank paths count as equal and one blank path does not. Otherwise both are expanded to
  /// full paths and compared ignoring case.
  /// </summary>
  private static bool SamePath(string first,string second){if(string.IsNullOrWhiteSpace(first)||string.IsNullOrWhiteSpace(second))return string.IsNullOrWhiteSpace(first)&&string.IsNullOrWhiteSpace(second);return string.Equals(Path.GetFullPath(first),Path.GetFullPath(second),StringComparison.OrdinalIgnoreCase);}
 }
 /// <summary>
 /// Holds the receiver passed to Configure; a later call replaces it.
 /// </summary>
 public static class SmartExporterHandoffModule{ public static void Configure(ZENTANOR.Contracts.ExportHandoff.IExportHandoffReceiver receiver){ Receiver=receiver; } internal static ZENTANOR.Contracts.ExportHandoff.IExportHandoffReceiver Receiver{get;private set;} }
}
