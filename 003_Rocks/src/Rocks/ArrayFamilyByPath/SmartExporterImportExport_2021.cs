/*
 * Holds export settings for file names and PDF output. NamingSystemDefinition.Parse splits a
 * file-name pattern into a literal prefix, a list of components, and a suffix; each component is
 * one braced token plus the literal text up to the next token. ToTemplate joins these parts back
 * together, so for a non-blank pattern ToTemplate(Parse(p)) returns p. Callers can rename, reorder
 * or remove components between the two calls. SmartExporterPdfSetup is a plain set of properties
 * whose Clone gives an independent copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>One renamable, droppable segment of the ordered filename source.</summary>
    internal sealed class NamingSystemComponent
    {
        public string DisplayName { get; set; }
        public string TemplateText { get; set; }
        public string SeparatorAfter { get; set; }
        /// <summary>
        /// Copies all three strings; strings are immutable, so the copy can be edited without
        /// touching the original.
        /// </summary>
        public NamingSystemComponent Clone() { return new NamingSystemComponent { DisplayName = DisplayName, TemplateText = TemplateText, SeparatorAfter = SeparatorAfter }; }
    }

    /// <summary>Converts editable components into the deterministic SmartExporter pattern language.</summary>
    internal sealed class NamingSystemDefinition
    {
        public NamingSystemDefinition() { Components = new System.Collections.Generic.List<NamingSystemComponent>(); }
        public string Prefix { get; set; }
        public string Suffix { get; set; }
        /// <summary>
        /// The list is created in the constructor and can only be replaced privately, so it is
        /// never null and callers edit it in place.
        /// </summary>
        public System.Collections.Generic.List<NamingSystemComponent> Components { get; private set; }

        public string ToTemplate()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append(Prefix ?? string.Empty);
            // A null prefix, token, separator or suffix counts as empty.
            foreach (var component in Components) { builder.Append(component.TemplateText ?? string.Empty); builder.Append(component.SeparatorAfter ?? string.Empty); }
            builder.Append(Suffix ?? string.Empty);
            return builder.ToString();
        }

        /// <summary>
        /// Matches a brace pair with at least one non-brace character inside, so '{}' and nested
        /// braces are not tokens and stay literal text.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex TokenRegex = new System.Text.RegularExpressions.Regex(@"\{[^{}]+\}", System.Text.RegularExpressions.RegexOptions.Compiled);

        public static NamingSystemDefinition Parse(string template)
        {
            // Blank or whitespace input falls back to the default pattern. It parses to an empty
            // prefix, the tokens ProjectNumber, SheetNumber and SheetName with '_' after the first
            // two, and an empty suffix.
            var source = string.IsNullOrWhiteSpace(template) ? "{ProjectNumber}_{SheetNumber}_{SheetName}" : template;
            var result = new NamingSystemDefinition();
            var matches = TokenRegex.Matches(source);
            // A pattern with no tokens is kept whole as the prefix with no components; Suffix
            // stays null, which ToTemplate treats as empty.
            if (matches.Count == 0) { result.Prefix = source; return result; }
            result.Prefix = source.Substring(0, matches[0].Index);
            for (var index = 0; index < matches.Count; index++)
            {
                var match = matches[index];
                var after = match.Index + match.Length;
                // Each separator runs from the end of this token to the start of the next one, or
                // to the end of the text for the last token.
                var next = index + 1 < matches.Count ? matches[index + 1].Index : source.Length;
                var separator = source.Substring(after, next - after);
                if (index == matches.Count - 1)
                {
                    // The text after the last token becomes the suffix.
                    result.Suffix = separator;
                    separator = string.Empty;
                }
                result.Components.Add(new NamingSystemComponent { DisplayName = GetDisplayName(match.Value), TemplateText = match.Value, SeparatorAfter = separator });
            }
            return result;
        }

        private static string GetDisplayName(string token)
        {
            // Trim removes any run of leading and trailing braces.
            var body = (token ?? string.Empty).Trim('{', '}');
            var colon = body.IndexOf(':');
            // A colon that is not at either end splits the body, so 'Param:Issue' shows as 'Param
            // · Issue'. Otherwise camel case is spaced, so 'SheetNumber' becomes 'Sheet Number'.
            if (colon > 0 && colon < body.Length - 1) { return body.Substring(0, colon) + " · " + body.Substring(colon + 1); }
            return System.Text.RegularExpressions.Regex.Replace(body, "([a-z])([A-Z])", "$1 $2");
        }
    }

    /// <summary>In-memory PDF setup.</summary>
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
        /// Copies each of the twenty properties; all are strings or value types, so changes to the
        /// copy do not reach the original.
        /// </summary>
        public SmartExporterPdfSetup Clone() { return new SmartExporterPdfSetup { Enabled = Enabled, BasePresetName = BasePresetName, ColorDepth = ColorDepth, PageOrientation = PageOrientation, PaperPlacement = PaperPlacement, PaperFormat = PaperFormat, PaperSizeName = PaperSizeName, ZoomType = ZoomType, ZoomPercentage = ZoomPercentage, RasterQuality = RasterQuality, ExportQuality = ExportQuality, AlwaysUseRaster = AlwaysUseRaster, HideCropBoundaries = HideCropBoundaries, HideScopeBoxes = HideScopeBoxes, HideReferencePlanes = HideReferencePlanes, HideUnreferencedViewTags = HideUnreferencedViewTags, ReplaceHalftoneWithThinLines = ReplaceHalftoneWithThinLines, MaskCoincidentLines = MaskCoincidentLines, ViewLinksInBlue = ViewLinksInBlue, StopOnError = StopOnError }; }
    }
}
