/*
 * Data types for the sheet exporter: storage roots, a file-naming template model that converts
 * between text and parts, PDF settings, the saved session state, per-sheet list rows, the export
 * request, the validation plan and the run summary. Most are plain property bags. The Clone
 * methods copy settings so that edits to a copy do not reach the original; the session copy also
 * duplicates its nested PDF setup and lists. The plan and its items report errors by scanning
 * their issue lists, and the summary derives its error state from its failure lists.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
namespace Rocks.ArrayFamilyByPath
{
    internal static class SmartExporterStorage
    {
        /// <summary>
        /// Each root is read from the environment on every access, not cached.
        /// </summary>
        internal static string TemporaryRoot { get { return System.IO.Path.GetTempPath(); } }
        /// <summary>
        /// Settings live in a fixed tool-specific subfolder under the user's local application data
        /// folder.
        /// </summary>
        internal static string SettingsRoot { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"EXAMPLECO","RevitToolbar","SmartExporter"); } }
        internal static string ExportRoot { get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } }
    }

    internal sealed class NamingSystemComponent
    {
        public string DisplayName{get;set;}
        public string TemplateText{get;set;}
        public string SeparatorAfter{get;set;}
        public NamingSystemComponent Clone(){ return new NamingSystemComponent{DisplayName=DisplayName,TemplateText=TemplateText,SeparatorAfter=SeparatorAfter}; }
    }

    /// <summary>
    /// A naming template split into a prefix, ordered token parts each followed by their own
    /// separator, and a suffix.
    /// </summary>
    internal sealed class NamingSystemDefinition
    {
        public NamingSystemDefinition(){Components=new List<NamingSystemComponent>();}
        public string Prefix{get;set;}
        public string Suffix{get;set;}
        public List<NamingSystemComponent> Components{get;private set;}
        /// <summary>
        /// Joins Prefix, each token with its following separator, and Suffix, treating nulls as
        /// empty; for text built by Parse this gives back the parsed template.
        /// </summary>
        public string ToTemplate()
        {
            var builder=new System.Text.StringBuilder();
            builder.Append(Prefix??string.Empty);
            foreach(var component in Components){builder.Append(component.TemplateText??string.Empty);builder.Append(component.SeparatorAfter??string.Empty);}
            builder.Append(Suffix??string.Empty);
            return builder.ToString();
        }
        public static NamingSystemDefinition Parse(string template)
        {
            // A blank or whitespace-only template falls back to the default three-token pattern.
            string full=string.IsNullOrWhiteSpace(template)?"{ProjectNumber}_{SheetNumber}_{SheetName}":template;
            var result=new NamingSystemDefinition();
            // A token is a brace pair with at least one character and no inner braces, so "{}" and
            // nested braces are left as plain text.
            var matches=TokenRegex.Matches(full);
            // Text with no tokens becomes the prefix alone, with no parts.
            if(matches.Count==0){result.Prefix=full; return result;}
            result.Prefix=full.Substring(0,matches[0].Index);
            for(int i=0;i<matches.Count;i++)
            {
                var match=matches[i];
                int start=match.Index+match.Length;
                // Text between two tokens belongs to the earlier token's separator. For example,
                // "A-{SheetNumber}_{SheetName}.x" gives Prefix "A-", SheetNumber with "_", and
                // SheetName with "".
                int end=i+1<matches.Count?matches[i+1].Index:full.Length;
                string separator=full.Substring(start,end-start);
                // Text after the last token goes to Suffix instead of a separator, so ".x" in the
                // example becomes the suffix.
                if(i==matches.Count-1){result.Suffix=separator;separator=string.Empty;}
                result.Components.Add(new NamingSystemComponent{DisplayName=GetDisplayName(match.Value),TemplateText=match.Value,SeparatorAfter=separator});
            }
            return result;
        }
        private static string GetDisplayName(string token)
        {
            string clean=(token??string.Empty).Trim('{','}');
            int separatorIndex=clean.IndexOf(':');
            // "{Param:Width}" becomes "Param · Width". A colon at the first or last position skips
            // this split and falls to the camel-case rule, which turns "{SheetNumber}" into "Sheet
            // Number".
            if(separatorIndex>0&&separatorIndex<clean.Length-1) return clean.Substring(0,separatorIndex)+" · "+clean.Substring(separatorIndex+1);
            return System.Text.RegularExpressions.Regex.Replace(clean,"([a-z])([A-Z])","$1 $2");
        }
        /// <summary>
        /// Built once and shared by every Parse call.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex TokenRegex=new System.Text.RegularExpressions.Regex("\\{[^{}]+\\}",System.Text.RegularExpressions.RegexOptions.Compiled);
    }
    /// <summary>
    /// PDF settings. Enabled controls whether the raster service reads ColorDepth and RasterQuality
    /// at all; when it is false, colour and 600 DPI are used.
    /// </summary>
    internal sealed class SmartExporterPdfSetup
    {
        public bool Enabled{get;set;}
        public string BasePresetName{get;set;}
        public string ColorDepth{get;set;}
        public string PageOrientation{get;set;}
        public string PaperPlacement{get;set;}
        public string PaperFormat{get;set;}
        public string PaperSizeName{get;set;}
        public string ZoomType{get;set;}
        public int ZoomPercentage{get;set;}
        public string RasterQuality{get;set;}
        public string ExportQuality{get;set;}
        public bool AlwaysUseRaster{get;set;}
        public bool HideCropBoundaries{get;set;}
        public bool HideScopeBoxes{get;set;}
        public bool HideReferencePlanes{get;set;}
        public bool HideUnreferencedViewTags{get;set;}
        public bool ReplaceHalftoneWithThinLines{get;set;}
        public bool MaskCoincidentLines{get;set;}
        public bool ViewLinksInBlue{get;set;}
        public bool StopOnError{get;set;}
        /// <summary>
        /// Every member is a value type or string, so a field-by-field copy fully separates the
        /// clone.
        /// </summary>
        public SmartExporterPdfSetup Clone()
        {
            return new SmartExporterPdfSetup
            {
                Enabled=Enabled,
                BasePresetName=BasePresetName,
                ColorDepth=ColorDepth,
                PageOrientation=PageOrientation,
                PaperPlacement=PaperPlacement,
                PaperFormat=PaperFormat,
                PaperSizeName=PaperSizeName,
                ZoomType=ZoomType,
                ZoomPercentage=ZoomPercentage,
                RasterQuality=RasterQuality,
                ExportQuality=ExportQuality,
                AlwaysUseRaster=AlwaysUseRaster,
                HideCropBoundaries=HideCropBoundaries,
                HideScopeBoxes=HideScopeBoxes,
                HideReferencePlanes=HideReferencePlanes,
                HideUnreferencedViewTags=HideUnreferencedViewTags,
                ReplaceHalftoneWithThinLines=ReplaceHalftoneWithThinLines,
                MaskCoincidentLines=MaskCoincidentLines,
                ViewLinksInBlue=ViewLinksInBlue,
                StopOnError=StopOnError
            };
        }
    }

    /// <summary>
    /// Everything the exporter window saves and restores between runs, from output options to list
    /// filters, sort order and sheet selection.
    /// </summary>
    internal sealed class SmartExporterSessionState
    {
        public string OutputFolder{get;set;}
        public string NamingTemplate{get;set;}
        public bool ExportPdf{get;set;}
        public bool ExportDwg{get;set;}
        public string PdfPresetName{get;set;}
        public string DwgPresetName{get;set;}
        public bool KeepDwgPcpFiles{get;set;}
        public SmartExporterOverwritePolicy OverwritePolicy{get;set;}
        public SmartExporterPdfSetup PdfSetup{get;set;}
        public string SheetSetName{get;set;}
        public bool UseFormatSubfolders{get;set;}
        public SmartExporterPdfOutputMode PdfOutputMode{get;set;}
        public string CombinedPdfFileName{get;set;}
        public List<string> SelectedSheetUniqueIds{get;set;}
        public string SearchText{get;set;}
        public string SheetFilterParameter{get;set;}
        public string SheetFilterOperator{get;set;}
        public string SheetFilterValue{get;set;}
        public List<string> VisibleSheetParameterColumns{get;set;}
        public string SheetSortColumn{get;set;}
        public bool SheetSortAscending{get;set;}
        public string ActiveProfilePath{get;set;}
        /// <summary>
        /// PdfSetup and both lists are copied, not shared, and nulls stay null, so editing the
        /// clone's selection leaves the original unchanged.
        /// </summary>
        public SmartExporterSessionState Clone()
        {
            return new SmartExporterSessionState
            {
                OutputFolder=OutputFolder,
                NamingTemplate=NamingTemplate,
                ExportPdf=ExportPdf,
                ExportDwg=ExportDwg,
                PdfPresetName=PdfPresetName,
                DwgPresetName=DwgPresetName,
                KeepDwgPcpFiles=KeepDwgPcpFiles,
                OverwritePolicy=OverwritePolicy,
                PdfSetup=PdfSetup==null?null:PdfSetup.Clone(),
                SheetSetName=SheetSetName,
                UseFormatSubfolders=UseFormatSubfolders,
                PdfOutputMode=PdfOutputMode,
                CombinedPdfFileName=CombinedPdfFileName,
                SelectedSheetUniqueIds=SelectedSheetUniqueIds==null?null:new List<string>(SelectedSheetUniqueIds),
                SearchText=SearchText,
                SheetFilterParameter=SheetFilterParameter,
                SheetFilterOperator=SheetFilterOperator,
                SheetFilterValue=SheetFilterValue,
                VisibleSheetParameterColumns=VisibleSheetParameterColumns==null?null:new List<string>(VisibleSheetParameterColumns),
                SheetSortColumn=SheetSortColumn,
                SheetSortAscending=SheetSortAscending,
                ActiveProfilePath=ActiveProfilePath
            };
        }
    }

    /// <summary>
    /// One row in the sheet list. The internal fields carry the formats, naming result and reason
    /// used by the mixed export path.
    /// </summary>
    internal sealed class SheetExportItem
    {
        public bool IsChecked{get;set;}
        public ElementId SheetId{get;set;}
        public string UniqueId{get;set;}
        public string SheetNumber{get;set;}
        public string SheetName{get;set;}
        public string Revision{get;set;}
        public string PaperSize{get;set;}
        public string Orientation{get;set;}
        public bool CanBePrinted{get;set;}
        public string PreviewName{get;set;}
        public string PreviewStatus{get;set;}
        public IDictionary<string,string> ParameterValues{get;set;}
        internal MixedFormat Formats;
        internal string ItemKind;
        internal string TransferReason;
        /// <summary>
        /// The name is built on every read, so it follows changes to SheetNumber or SheetName.
        /// </summary>
        public string DisplayName{get{return SheetNumber+" - "+SheetName;}}
        internal string MixedPlannedName;
        internal string MixedNameReason;
    }

    internal sealed class SmartExportRequest
    {
        /// <summary>
        /// SheetIds is created here and has a private setter, so callers fill this list instead of
        /// replacing it.
        /// </summary>
        public SmartExportRequest(){SheetIds=new List<ElementId>();}
        public List<ElementId> SheetIds{get;private set;}
        public string OutputFolder{get;set;}
        public string NamingTemplate{get;set;}
        public bool ExportPdf{get;set;}
        public bool ExportDwg{get;set;}
        public string PdfPresetName{get;set;}
        public string DwgPresetName{get;set;}
        public bool KeepDwgPcpFiles{get;set;}
        public SmartExporterOverwritePolicy OverwritePolicy{get;set;}
        public SmartExporterPdfSetup PdfSetup{get;set;}
        public bool UseFormatSubfolders{get;set;}
        public SmartExporterPdfOutputMode PdfOutputMode{get;set;}
        public string CombinedPdfFileName{get;set;}
        internal bool IsBrowserSelection;
        internal MixedFormat AdditionalFormats;
        internal string[] ExactUniqueIds;
        internal Dictionary<string,string> ExpectedMixedNames;
    }

    internal sealed class ExportValidationIssue
    {
        public ExportValidationIssue(ExportIssueSeverity severity,string message)
        {
            Severity=severity;
            // A null message is stored as empty, so ToString never returns null.
            Message=message??string.Empty;
        }
        public ExportIssueSeverity Severity{get;private set;}
        public string Message{get;private set;}
        public override string ToString(){return Message;}
    }

    internal sealed class SmartExportPlanItem
    {
        public SmartExportPlanItem(){Issues=new List<ExportValidationIssue>();}
        public ViewSheet Sheet{get;set;}
        public string RenderedBaseName{get;set;}
        public string PlannedBaseName{get;set;}
        public string PdfPath{get;set;}
        public string DwgPath{get;set;}
        public List<ExportValidationIssue> Issues{get;private set;}
        /// <summary>
        /// Only Error severity counts; other severities leave the item exportable.
        /// </summary>
        public bool HasErrors{get{return Issues.Exists(issue=>issue.Severity==ExportIssueSeverity.Error);}}
    }

    internal sealed class SmartExportPlan
    {
        public SmartExportPlan()
        {
            Items=new List<SmartExportPlanItem>();
            Issues=new List<ExportValidationIssue>();
        }
        public List<SmartExportPlanItem> Items{get;private set;}
        public List<ExportValidationIssue> Issues{get;private set;}
        public string PdfOutputFolder{get;set;}
        public string DwgOutputFolder{get;set;}
        public string CombinedPdfPath{get;set;}
        /// <summary>
        /// Plan-level issues are checked first, then each item's issues; any Error blocks the plan.
        /// </summary>
        public bool HasErrors
        {
            get
            {
                if(Issues.Exists(issue=>issue.Severity==ExportIssueSeverity.Error))return true;
                return Items.Exists(item=>item.HasErrors);
            }
        }
        /// <summary>
        /// Issues are produced lazily, plan-level ones first and then each item's in list order;
        /// changing the lists during enumeration throws.
        /// </summary>
        public IEnumerable<ExportValidationIssue> AllIssues()
        {
            foreach(var issue in Issues) yield return issue;
            foreach(var item in Items) foreach(var issue in item.Issues) yield return issue;
        }
    }

    internal sealed class SmartExportSummary
    {
        public SmartExportSummary()
        {
            Exported=new List<string>();
            Skipped=new List<string>();
            Failed=new List<string>();
            FailedOutputs=new List<string>();
            Warnings=new List<string>();
            ValidationIssues=new List<string>();
        }
        public List<string> Exported{get;private set;}
        public List<string> Skipped{get;private set;}
        public List<string> Failed{get;private set;}
        public List<string> FailedOutputs{get;private set;}
        /// <summary>
        /// Repeated paths are counted once, ignoring case, so ["a.pdf", "A.PDF", "b.dwg"] gives 2.
        /// The set is rebuilt on every read.
        /// </summary>
        public int FailedOutputCount{get{return new System.Collections.Generic.HashSet<string>(FailedOutputs,StringComparer.OrdinalIgnoreCase).Count;}}
        public List<string> Warnings{get;private set;}
        public List<string> ValidationIssues{get;private set;}
        public bool Cancelled{get;set;}
        /// <summary>
        /// Skipped items, warnings and cancellation do not count as errors; only failures or
        /// validation issues do.
        /// </summary>
        public bool HasErrors{get{return Failed.Count>0||ValidationIssues.Count>0;}}
    }
}
