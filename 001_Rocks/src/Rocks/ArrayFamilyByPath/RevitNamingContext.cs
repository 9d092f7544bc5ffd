/*
 * Turns naming tokens into text for one sheet, reading built-in sheet and project values, named
 * parameters on the sheet or on project information, or parameters of the sheet's first title
 * block. A lookup that finds nothing returns a Missing value instead of throwing, and parameter
 * values are turned into text according to their storage type. The title block is fetched through
 * the document cache on first need and kept for the life of the context.
 */
using Autodesk.Revit.DB;
using System.Globalization;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Resolves typed naming tokens against one sheet. Sheets do not all share parameters,
    /// so every lookup is soft and unresolved tokens are reported as missing.
    /// </summary>
    internal sealed class RevitNamingContext
    {
        private readonly Document document;
        private readonly ViewSheet sheet;
        private readonly SmartExporterDocumentCache documentCache;
        private FamilyInstance titleBlock;
        private bool titleBlockResolved;

        public RevitNamingContext(Document document, ViewSheet sheet)
            : this(document, sheet, null)
        {
        }

        public RevitNamingContext(Document document, ViewSheet sheet, SmartExporterDocumentCache documentCache)
        {
            this.document = document;
            this.sheet = sheet;
            // A supplied cache is kept only if it matches the document; otherwise a new one is
            // made, or none when the document is null. With no cache, title block tokens resolve
            // as Missing.
            this.documentCache = documentCache != null && documentCache.Matches(document)
                ? documentCache
                : (document == null ? null : new SmartExporterDocumentCache(document));
        }

        public NamingTokenValue Resolve(NamingToken token)
        {
            // Null inputs give Missing before any kind is checked, and a kind with no branch below
            // also ends as Missing.
            if (token == null || document == null || sheet == null) return NamingTokenValue.Missing();
            // View and sheet kinds overlap: ViewName and SheetName both return the sheet name, and
            // ViewParameter and SheetParameter both look up a named parameter on the sheet.
            if (token.Kind == NamingTokenKind.ViewName) return NamingTokenValue.Found(sheet.Name);
            // The id passes through MixedExportApi.Id and is formatted with the invariant culture,
            // so its digits do not depend on the user's locale.
            if (token.Kind == NamingTokenKind.ViewId) return NamingTokenValue.Found(MixedExportApi.Id(sheet.Id).ToString(CultureInfo.InvariantCulture));
            if (token.Kind == NamingTokenKind.ViewType) return NamingTokenValue.Found(sheet.ViewType.ToString());
            if (token.Kind == NamingTokenKind.ViewParameter) return FromParameter(sheet.LookupParameter(token.ParameterName));
            if (token.Kind == NamingTokenKind.SheetNumber) return NamingTokenValue.Found(sheet.SheetNumber);
            if (token.Kind == NamingTokenKind.SheetName) return NamingTokenValue.Found(sheet.Name);
            if (token.Kind == NamingTokenKind.CurrentRevision) return FromParameter(sheet.get_Parameter(BuiltInParameter.SHEET_CURRENT_REVISION));
            if (token.Kind == NamingTokenKind.ProjectNumber) return FromParameter(document.ProjectInformation.get_Parameter(BuiltInParameter.PROJECT_NUMBER));
            if (token.Kind == NamingTokenKind.ProjectName) return FromParameter(document.ProjectInformation.get_Parameter(BuiltInParameter.PROJECT_NAME));
            if (token.Kind == NamingTokenKind.SheetParameter) return FromParameter(sheet.LookupParameter(token.ParameterName));
            if (token.Kind == NamingTokenKind.ProjectParameter) return FromParameter(document.ProjectInformation.LookupParameter(token.ParameterName));
            if (token.Kind == NamingTokenKind.TitleBlockParameter)
            {
                FamilyInstance primaryTitleBlock = GetTitleBlock();
                return FromParameter(primaryTitleBlock == null ? null : primaryTitleBlock.LookupParameter(token.ParameterName));
            }
            return NamingTokenValue.Missing();
        }

        private FamilyInstance GetTitleBlock()
        {
            // The flag is set before the lookup, so a sheet without a title block is searched once
            // and the null result is kept instead of being fetched again for every token.
            if (!titleBlockResolved)
            {
                titleBlockResolved = true;
                titleBlock = documentCache == null ? null : documentCache.GetFirstTitleBlock(sheet);
            }
            return titleBlock;
        }

        /// <summary>
        /// String parameters give their raw text. Integer parameters prefer the display string and
        /// fall back to the plain number when that is blank. Other storage types use the display
        /// string. Any parameter that is found yields Found, even if its text is null or empty.
        /// </summary>
        private static NamingTokenValue FromParameter(Parameter parameter)
        {
            if (parameter == null) return NamingTokenValue.Missing();
            string text;
            if (parameter.StorageType == StorageType.String) text = parameter.AsString();
            else if (parameter.StorageType == StorageType.Integer)
            {
                text = parameter.AsValueString();
                if (string.IsNullOrWhiteSpace(text)) text = parameter.AsInteger().ToString();
            }
            else text = parameter.AsValueString();
            return NamingTokenValue.Found(text);
        }
    }
}
