/*
 * Plain data types for the exporter: a file-naming template split into token components, PDF
 * options, saved session state, one entry per sheet, the request handed to the export core and a
 * validation message. NamingSystemDefinition.Parse breaks a template into the text before the
 * first token, one component per {token} carrying the text after it, and a trailing suffix.
 * ToTemplate joins these back in the same order. The Clone methods copy nested setups and lists,
 * so editing a clone leaves the source unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// One {token} of a naming template, with its label and the literal text that follows it up to
    /// the next token.
    /// </summary>
    internal sealed class NamingSystemComponent
    {
        public string DisplayName { get; set; }
        public string TemplateText { get; set; }
        /// <summary>
        /// Text between this token and the next one. Parse leaves it empty on the last component,
        /// whose trailing text goes to Suffix instead.
        /// </summary>
        public string SeparatorAfter { get; set; }

        public NamingSystemComponent Clone()
        {
            return new NamingSystemComponent
            {
                DisplayName = DisplayName,
                TemplateText = TemplateText,
                SeparatorAfter = SeparatorAfter
            };
        }
    }

    internal sealed class NamingSystemDefinition
    {
        /// <summary>
        /// Matches a brace pair holding at least one non-brace character, for example
        /// "{SheetNumber}" but not "{}".
        /// </summary>
        private static readonly Regex TokenRegex = new Regex( @"\{[^{}]+\}", RegexOptions.Compiled );

        public NamingSystemDefinition()
        {
            Components = new List<NamingSystemComponent>();
        }

        public string Prefix { get; set; }
        public string Suffix { get; set; }
        /// <summary>
        /// Parse appends components left to right, and ToTemplate reads them back in that order.
        /// </summary>
        public List<NamingSystemComponent> Components { get; private set; }

        /// <summary>
        /// Appends Prefix, then each component's token and separator, then Suffix, treating nulls
        /// as empty. A definition from Parse therefore rebuilds exactly the text it parsed.
        /// </summary>
        public string ToTemplate()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append( Prefix ?? string.Empty );
            foreach( NamingSystemComponent component in Components )
            {
                builder.Append( component.TemplateText ?? string.Empty );
                builder.Append( component.SeparatorAfter ?? string.Empty );
            }
            builder.Append( Suffix ?? string.Empty );
            return builder.ToString();
        }

        public static NamingSystemDefinition Parse( string template )
        {
            // A null or blank template falls back to the project-number, sheet-number, sheet-name
            // pattern.
            string value = string.IsNullOrWhiteSpace( template ) ? "{ProjectNumber}_{SheetNumber}_{SheetName}" : template;
            NamingSystemDefinition definition = new NamingSystemDefinition();
            MatchCollection matches = TokenRegex.Matches( value );
            // Text without any token becomes the prefix alone, with no components.
            if( matches.Count == 0 )
            {
                definition.Prefix = value;
                return definition;
            }

            definition.Prefix = value.Substring( 0, matches[0].Index );
            for( int index = 0; index < matches.Count; index++ )
            {
                Match match = matches[index];
                int separatorStart = match.Index + match.Length;
                // The separator runs from the end of this token to the start of the next, or to
                // the end of the text. For example, "A-{X}_{Y}.pdf" gives prefix "A-", then {X}
                // with separator "_", then {Y} with an empty separator and suffix ".pdf".
                int separatorEnd = index + 1 < matches.Count ? matches[index + 1].Index : value.Length;
                string separator = value.Substring( separatorStart, separatorEnd - separatorStart );
                if( index == matches.Count - 1 )
                {
                    definition.Suffix = separator;
                    separator = string.Empty;
                }
                definition.Components.Add( new NamingSystemComponent
                {
                    DisplayName = GetDisplayName( match.Value ),
                    TemplateText = match.Value,
                    SeparatorAfter = separator
                } );
            }
            return definition;
        }

        private static string GetDisplayName( string token )
        {
            // Braces are stripped. A "name:detail" token is shown as "name · detail", but a colon
            // at either end does not count. Otherwise camel case is split, so "{SheetNumber}"
            // becomes "Sheet Number".
            string value = ( token ?? string.Empty ).Trim( '{', '}' );
            int separator = value.IndexOf( ':' );
            if( separator > 0 && separator < value.Length - 1 )
                return value.Substring( 0, separator ) + " · " + value.Substring( separator + 1 );
            return Regex.Replace( value, "([a-z])([A-Z])", "$1 $2" );
        }
    }

    /// <summary>
    /// Option values for a PDF export, with choices such as color depth and zoom type held as
    /// strings.
    /// </summary>
    internal sealed class SmartExporterPdfSetup
    {
        public bool Enabled { get; set; }
        public string BasePresetName { get; set; }
        public string ColorDepth { get; set; }
        public string PageOrientation { get; set; }
        public string PaperPlacement { get; set; }
        public string PaperFormat { get; set; }
        public string PaperSizeName { get; set; }
        public string ZoomType { get; set; }
        public int ZoomPercentage { get; set; }
        public string RasterQuality { get; set; }
        public string ExportQuality { get; set; }
        public bool AlwaysUseRaster { get; set; }
        public bool HideCropBoundaries { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideReferencePlanes { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
        public bool ReplaceHalftoneWithThinLines { get; set; }
        public bool MaskCoincidentLines { get; set; }
        public bool ViewLinksInBlue { get; set; }
        public bool StopOnError { get; set; }

        /// <summary>
        /// Every property is a bool, int or string, so this member-by-member copy shares nothing
        /// mutable.
        /// </summary>
        public SmartExporterPdfSetup Clone()
        {
            return new SmartExporterPdfSetup
            {
                Enabled = Enabled,
                BasePresetName = BasePresetName,
                ColorDepth = ColorDepth,
                PageOrientation = PageOrientation,
                PaperPlacement = PaperPlacement,
                PaperFormat = PaperFormat,
                PaperSizeName = PaperSizeName,
                ZoomType = ZoomType,
                ZoomPercentage = ZoomPercentage,
                RasterQuality = RasterQuality,
                ExportQuality = ExportQuality,
                AlwaysUseRaster = AlwaysUseRaster,
                HideCropBoundaries = HideCropBoundaries,
                HideScopeBoxes = HideScopeBoxes,
                HideReferencePlanes = HideReferencePlanes,
                HideUnreferencedViewTags = HideUnreferencedViewTags,
                ReplaceHalftoneWithThinLines = ReplaceHalftoneWithThinLines,
                MaskCoincidentLines = MaskCoincidentLines,
                ViewLinksInBlue = ViewLinksInBlue,
                StopOnError = StopOnError
            };
        }
    }

    /// <summary>
    /// Export settings plus sheet selection, search, filter, sort and column choices kept between
    /// sessions.
    /// </summary>
    internal sealed class SmartExporterSessionState
    {
        public string OutputFolder { get; set; }
        public string NamingTemplate { get; set; }
        public bool ExportPdf { get; set; }
        public bool ExportDwg { get; set; }
        public string PdfPresetName { get; set; }
        public string DwgPresetName { get; set; }
        public bool KeepDwgPcpFiles { get; set; }
        public SmartExporterOverwritePolicy OverwritePolicy { get; set; }
        public SmartExporterPdfSetup PdfSetup { get; set; }
        public string SheetSetName { get; set; }
        public bool UseFormatSubfolders { get; set; }
        public SmartExporterPdfOutputMode PdfOutputMode { get; set; }
        public string CombinedPdfFileName { get; set; }
        public List<string> SelectedSheetUniqueIds { get; set; }
        public string SearchText { get; set; }
        public string SheetFilterParameter { get; set; }
        public string SheetFilterOperator { get; set; }
        public string SheetFilterValue { get; set; }
        public List<string> VisibleSheetParameterColumns { get; set; }
        public string SheetSortColumn { get; set; }
        public bool SheetSortAscending { get; set; }
        public string ActiveProfilePath { get; set; }

        /// <summary>
        /// PdfSetup and both lists are copied rather than shared, and they stay null when null. The
        /// remaining members are assigned directly.
        /// </summary>
        public SmartExporterSessionState Clone()
        {
            return new SmartExporterSessionState
            {
                OutputFolder = OutputFolder,
                NamingTemplate = NamingTemplate,
                ExportPdf = ExportPdf,
                ExportDwg = ExportDwg,
                PdfPresetName = PdfPresetName,
                DwgPresetName = DwgPresetName,
                KeepDwgPcpFiles = KeepDwgPcpFiles,
                OverwritePolicy = OverwritePolicy,
                PdfSetup = PdfSetup == null ? null : PdfSetup.Clone(),
                SheetSetName = SheetSetName,
                UseFormatSubfolders = UseFormatSubfolders,
                PdfOutputMode = PdfOutputMode,
                CombinedPdfFileName = CombinedPdfFileName,
                SelectedSheetUniqueIds = SelectedSheetUniqueIds == null ? null : new List<string>( SelectedSheetUniqueIds ),
                SearchText = SearchText,
                SheetFilterParameter = SheetFilterParameter,
                SheetFilterOperator = SheetFilterOperator,
                SheetFilterValue = SheetFilterValue,
                VisibleSheetParameterColumns = VisibleSheetParameterColumns == null ? null : new List<string>( VisibleSheetParameterColumns ),
                SheetSortColumn = SheetSortColumn,
                SheetSortAscending = SheetSortAscending,
                ActiveProfilePath = ActiveProfilePath
            };
        }
    }

    /// <summary>
    /// One sheet listed for export, with its ids, displayed text fields and a map of parameter
    /// values.
    /// </summary>
    internal sealed class SheetExportItem
    {
        public bool IsChecked { get; set; }
        public ElementId SheetId { get; set; }
        public string UniqueId { get; set; }
        public string SheetNumber { get; set; }
        public string SheetName { get; set; }
        public string Revision { get; set; }
        public string PaperSize { get; set; }
        public string Orientation { get; set; }
        public bool CanBePrinted { get; set; }
        public string PreviewName { get; set; }
        public string PreviewStatus { get; set; }
        public IDictionary<string, string> ParameterValues { get; set; }
        /// <summary>
        /// Joins number and name with " - ", for example "A101 - Plans". A null part becomes empty
        /// text.
        /// </summary>
        public string DisplayName { get { return SheetNumber + " - " + SheetName; } }
    }

    /// <summary>
    /// Settings and sheet ids for one export run. SheetIds starts empty and can be filled but not
    /// replaced.
    /// </summary>
    internal sealed class SmartExportRequest
    {
        public SmartExportRequest()
        {
            SheetIds = new List<ElementId>();
        }

        public string OutputFolder { get; set; }
        public string NamingTemplate { get; set; }
        public bool ExportPdf { get; set; }
        public bool ExportDwg { get; set; }
        public string PdfPresetName { get; set; }
        public string DwgPresetName { get; set; }
        public bool KeepDwgPcpFiles { get; set; }
        public SmartExporterOverwritePolicy OverwritePolicy { get; set; }
        public SmartExporterPdfSetup PdfSetup { get; set; }
        public bool UseFormatSubfolders { get; set; }
        public SmartExporterPdfOutputMode PdfOutputMode { get; set; }
        public string CombinedPdfFileName { get; set; }
        public List<ElementId> SheetIds { get; private set; }
    }

    /// <summary>
    /// A severity and a message. A null message is stored as empty, so ToString never returns null.
    /// </summary>
    internal sealed class ExportValidationIssue
    {
        public ExportValidationIssue( ExportIssueSeverity severity, string message )
        {
            Severity = severity;
            Message = message ?? string.Empty;
        }

        public ExportIssueSeverity Severity { get; private set; }
        public string Message { get; private set; }
        public override string ToString() { return Message; }
    }
}
