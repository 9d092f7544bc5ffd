/*
 * Turns a file-name template such as "{ProjectNumber}_{SheetNumber}_{SheetName}" into a sanitized
 * file name. Render finds each brace token with one regex, parses it into a NamingToken, asks the
 * caller's resolver for its value and substitutes it. Unknown tokens, missing values and brace
 * errors are collected in a NamingRenderResult instead of being thrown. The joined text then goes
 * through FileNameSanitizer, and the result holds both the raw and sanitized forms and whether
 * sanitizing changed anything.
 */
using System;
using System.Text.RegularExpressions;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// A parsed token: SourceText is the trimmed text inside the braces, Kind is its category, and
    /// ParameterName is the name after a prefix such as "Sheet:". Null arguments become empty
    /// strings.
    /// </summary>
    internal sealed class NamingToken
    {
        public NamingToken(string sourceText, NamingTokenKind kind, string parameterName)
        {
            this.SourceText = sourceText ?? string.Empty;
            this.Kind = kind;
            this.ParameterName = parameterName ?? string.Empty;
        }

        public string SourceText { get; private set; }
        public NamingTokenKind Kind { get; private set; }
        public string ParameterName { get; private set; }

        /// <summary>
        /// The source text wrapped in braces again; this is the form recorded in the missing and
        /// unknown token lists.
        /// </summary>
        public string DisplayText
        {
            get { return "{" + this.SourceText + "}"; }
        }
    }

    /// <summary>
    /// The resolver's answer for a token; a found token with a blank value still counts as missing
    /// in Render.
    /// </summary>
    internal sealed class NamingTokenValue
    {
        public NamingTokenValue(bool wasFound, string value)
        {
            this.WasFound = wasFound;
            this.Value = value ?? string.Empty;
        }

        public bool WasFound { get; private set; }
        public string Value { get; private set; }

        public static NamingTokenValue Found(string value)
        {
            return new NamingTokenValue(true, value);
        }

        public static NamingTokenValue Missing()
        {
            return new NamingTokenValue(false, string.Empty);
        }
    }

    /// <summary>
    /// IsValid is true only when all three problem lists are empty; RawValue and FileName are
    /// filled in either way.
    /// </summary>
    internal sealed class NamingRenderResult
    {
        public NamingRenderResult()
        {
            this.MissingTokens = new System.Collections.Generic.List<string>();
            this.UnknownTokens = new System.Collections.Generic.List<string>();
            this.TemplateErrors = new System.Collections.Generic.List<string>();
        }

        public string RawValue { get; set; }
        public string FileName { get; set; }
        public bool WasSanitized { get; set; }
        public System.Collections.Generic.List<string> MissingTokens { get; private set; }
        public System.Collections.Generic.List<string> UnknownTokens { get; private set; }
        public System.Collections.Generic.List<string> TemplateErrors { get; private set; }

        public bool IsValid
        {
            get
            {
                return this.MissingTokens.Count == 0 &&
                       this.UnknownTokens.Count == 0 &&
                       this.TemplateErrors.Count == 0;
            }
        }
    }

    internal sealed class NamingTemplateEngine
    {
        public const string DefaultTemplate = "{ProjectNumber}_{SheetNumber}_{SheetName}";

        /// <summary>
        /// Matches a brace pair with at least one non-brace character inside, so "{}" and the outer
        /// braces of nested pairs are never taken as tokens.
        /// </summary>
        private static readonly Regex TokenRegex = new Regex(
            @"\{(?<token>[^{}]+)\}",
            RegexOptions.Compiled);

        /// <summary>
        /// Throws only for a null resolver; a blank or whitespace template falls back to
        /// DefaultTemplate.
        /// </summary>
        public NamingRenderResult Render(string template, Func<NamingToken, NamingTokenValue> resolver)
        {
            if (resolver == null) { throw new ArgumentNullException("resolver"); }

            string effectiveTemplate = string.IsNullOrWhiteSpace(template) ? DefaultTemplate : template;
            NamingRenderResult result = new NamingRenderResult();
            // Removing every well-formed token leaves only stray braces. Example:
            // "A_{}_{SheetName" keeps "{}" and "{", which gives one template error, and "{{X}}"
            // leaves its outer pair.
            string templateWithoutTokens = TokenRegex.Replace(effectiveTemplate, string.Empty);
            if (templateWithoutTokens.IndexOf('{') >= 0 || templateWithoutTokens.IndexOf('}') >= 0)
            {
                result.TemplateErrors.Add("The naming template contains an unmatched or empty brace.");
            }

            // Unknown tokens and missing values become empty text, so rendering always finishes.
            // Example: with ProjectNumber "P1" and SheetNumber unresolved,
            // "{ProjectNumber}_{SheetNumber}" renders "P1_" and MissingTokens holds
            // "{SheetNumber}".
            string rawValue = TokenRegex.Replace(effectiveTemplate, delegate(Match match)
            {
                NamingToken token = ParseToken(match.Groups["token"].Value.Trim());
                if (token.Kind == NamingTokenKind.Unknown)
                {
                    AddUnique(result.UnknownTokens, token.DisplayText);
                    return string.Empty;
                }

                // A null answer from the resolver is treated as missing; a found value is trimmed
                // before it is substituted.
                NamingTokenValue value = resolver(token) ?? NamingTokenValue.Missing();
                if (!value.WasFound || string.IsNullOrWhiteSpace(value.Value))
                {
                    AddUnique(result.MissingTokens, token.DisplayText);
                    return string.Empty;
                }

                return value.Value.Trim();
            });

            result.RawValue = rawValue;
            FileNameSanitizeResult sanitized = FileNameSanitizer.Sanitize(rawValue);
            result.FileName = sanitized.Value;
            result.WasSanitized = sanitized.Changed;
            return result;
        }

        /// <summary>
        /// Fixed token names match case-insensitively. Otherwise a View:, Sheet:, Project: or
        /// TitleBlock: prefix yields a parameter token; for example, "sheet: Drawn By" gives
        /// SheetParameter with ParameterName "Drawn By". Anything else, including a prefix with no
        /// name after it, is Unknown.
        /// </summary>
        internal static NamingToken ParseToken(string tokenText)
        {
            string text = (tokenText ?? string.Empty).Trim();
            if (text.Equals("ProjectNumber", StringComparison.OrdinalIgnoreCase)) return new NamingToken(text, NamingTokenKind.ProjectNumber, string.Empty);
            if (text.Equals("ProjectName", StringComparison.OrdinalIgnoreCase)) return new NamingToken(text, NamingTokenKind.ProjectName, string.Empty);
            if (text.Equals("SheetNumber", StringComparison.OrdinalIgnoreCase)) return new NamingToken(text, NamingTokenKind.SheetNumber, string.Empty);
            if (text.Equals("SheetName", StringComparison.OrdinalIgnoreCase)) return new NamingToken(text, NamingTokenKind.SheetName, string.Empty);
            if (text.Equals("CurrentRevision", StringComparison.OrdinalIgnoreCase)) return new NamingToken(text, NamingTokenKind.CurrentRevision, string.Empty);
            if (text.Equals("ViewName", StringComparison.OrdinalIgnoreCase)) return new NamingToken(text, NamingTokenKind.ViewName, string.Empty);
            if (text.Equals("ViewId", StringComparison.OrdinalIgnoreCase)) return new NamingToken(text, NamingTokenKind.ViewId, string.Empty);
            if (text.Equals("ViewType", StringComparison.OrdinalIgnoreCase)) return new NamingToken(text, NamingTokenKind.ViewType, string.Empty);

            NamingToken parsed = ParseParameterToken(text, "View:", NamingTokenKind.ViewParameter);
            if (parsed != null) return parsed;
            parsed = ParseParameterToken(text, "Sheet:", NamingTokenKind.SheetParameter);
            if (parsed != null) return parsed;
            parsed = ParseParameterToken(text, "Project:", NamingTokenKind.ProjectParameter);
            if (parsed != null) return parsed;
            parsed = ParseParameterToken(text, "TitleBlock:", NamingTokenKind.TitleBlockParameter);
            if (parsed != null) return parsed;

            return new NamingToken(text, NamingTokenKind.Unknown, string.Empty);
        }

        private static NamingToken ParseParameterToken(string text, string prefix, NamingTokenKind kind)
        {
            if (!text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
            string parameterName = text.Substring(prefix.Length).Trim();
            return parameterName.Length == 0 ? new NamingToken(text, NamingTokenKind.Unknown, string.Empty) : new NamingToken(text, kind, parameterName);
        }


        /// <summary>
        /// Adds the value only if no case-insensitive equal is already present, so the first
        /// spelling seen is kept.
        /// </summary>
        private static void AddUnique(System.Collections.Generic.List<string> values, string value)
        {
            if (!values.Exists(delegate(string existing) { return string.Equals(existing, value, StringComparison.OrdinalIgnoreCase); })) values.Add(value);
        }
    }
}
