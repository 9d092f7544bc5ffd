/*
 * Turns a naming template made of literal text and brace-delimited tokens into a file name. Render
 * uses the default template when the given one is blank, records stray braces, then replaces each
 * token: ParseToken classifies the token text and the caller's resolver supplies its value.
 * Problems go into the NamingRenderResult instead of throwing, and the bad token renders as empty
 * text. The joined text is then passed through FileNameSanitizer, whose output becomes the file
 * name.
 */
using System;
using System.Text.RegularExpressions;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class NamingTemplateEngine
    {
        public const string DefaultTemplate = "{ProjectNumber}_{SheetNumber}_{SheetName}";

        /// <summary>
        /// Matches a brace pair holding at least one character and no nested brace, so an empty
        /// pair "{}" is never matched and is left for the stray-brace check.
        /// </summary>
        private static readonly Regex TokenRegex = new Regex("\\{(?<token>[^{}]+)\\}", RegexOptions.Compiled);

        public NamingRenderResult Render(string template, Func<NamingToken, NamingTokenValue> resolver)
        {
            if (resolver == null)
            {
                throw new ArgumentNullException("resolver");
            }

            string effectiveTemplate = string.IsNullOrWhiteSpace(template) ? DefaultTemplate : template;
            NamingRenderResult result = new NamingRenderResult();
            // Removing every well-formed token leaves only unmatched braces; for example
            // "A_{SheetName}_{}" becomes "A__{}", which still holds a brace, so one error is
            // recorded while rendering carries on.
            string strayBraceProbe = TokenRegex.Replace(effectiveTemplate, string.Empty);
            if (strayBraceProbe.IndexOf('{') >= 0 || strayBraceProbe.IndexOf('}') >= 0)
            {
                result.TemplateErrors.Add("The naming template contains an unmatched or empty brace.");
            }

            string rendered = TokenRegex.Replace(effectiveTemplate, delegate(Match match)
            {
                NamingToken token = ParseToken(match.Groups["token"].Value.Trim());
                if (token.Kind == NamingTokenKind.Unknown)
                {
                    AddUnique(result.UnknownTokens, token.DisplayText);
                    // Unknown tokens render as nothing rather than as their raw text, so the name
                    // stays usable while IsValid turns false.
                    return string.Empty;
                }

                // A null from the resolver is replaced by NamingTokenValue.Missing(); a value that
                // was not found or is blank is then recorded in MissingTokens and rendered as
                // empty text.
                NamingTokenValue value = resolver(token) ?? NamingTokenValue.Missing();
                if (!value.WasFound || string.IsNullOrWhiteSpace(value.Value))
                {
                    AddUnique(result.MissingTokens, token.DisplayText);
                    return string.Empty;
                }

                // Only the value is trimmed; separators come from the literal template text, so
                // "{SheetNumber}_{SheetName}" with " A101 " and "Plan" gives "A101_Plan".
                return value.Value.Trim();
            });

            result.RawValue = rendered;
            // RawValue keeps the unsanitized text, and WasSanitized carries the sanitizer's own
            // report of whether it changed that text.
            FileNameSanitizeResult sanitized = FileNameSanitizer.Sanitize(rendered);
            result.FileName = sanitized.Value;
            result.WasSanitized = sanitized.Changed;
            return result;
        }

        /// <summary>
        /// Built-in names match case-insensitively but keep the text as written; prefixed forms
        /// carry the parameter name as the third argument, and anything else, including a prefix
        /// with no name, is Unknown.
        /// </summary>
        internal static NamingToken ParseToken(string tokenText)
        {
            string text = (tokenText ?? string.Empty).Trim();

            if (text.Equals("ProjectNumber", StringComparison.OrdinalIgnoreCase)) return new NamingToken(text, NamingTokenKind.ProjectNumber, string.Empty);
            if (text.Equals("ProjectName", StringComparison.OrdinalIgnoreCase)) return new NamingToken(text, NamingTokenKind.ProjectName, string.Empty);
            if (text.Equals("SheetNumber", StringComparison.OrdinalIgnoreCase)) return new NamingToken(text, NamingTokenKind.SheetNumber, string.Empty);
            if (text.Equals("SheetName", StringComparison.OrdinalIgnoreCase)) return new NamingToken(text, NamingTokenKind.SheetName, string.Empty);
            if (text.Equals("CurrentRevision", StringComparison.OrdinalIgnoreCase)) return new NamingToken(text, NamingTokenKind.CurrentRevision, string.Empty);

            NamingToken parameter = ParseParameterToken(text, "Sheet:", NamingTokenKind.SheetParameter);
            if (parameter != null) return parameter;
            parameter = ParseParameterToken(text, "Project:", NamingTokenKind.ProjectParameter);
            if (parameter != null) return parameter;
            parameter = ParseParameterToken(text, "TitleBlock:", NamingTokenKind.TitleBlockParameter);
            if (parameter != null) return parameter;

            return new NamingToken(text, NamingTokenKind.Unknown, string.Empty);
        }

        private static NamingToken ParseParameterToken(string text, string prefix, NamingTokenKind kind)
        {
            if (!text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // "Sheet: Drawn By" with prefix "Sheet:" yields the name "Drawn By"; "Sheet:" alone is
            // Unknown rather than a parameter with an empty name.
            string name = text.Substring(prefix.Length).Trim();
            if (name.Length == 0)
            {
                return new NamingToken(text, NamingTokenKind.Unknown, string.Empty);
            }

            return new NamingToken(text, kind, name);
        }

        /// <summary>
        /// Entries differing only in case are kept once, with the first spelling added, so a token
        /// repeated in a template is reported once.
        /// </summary>
        private static void AddUnique(System.Collections.Generic.List<string> values, string value)
        {
            if (!values.Exists(delegate(string existing) { return string.Equals(existing, value, StringComparison.OrdinalIgnoreCase); }))
            {
                values.Add(value);
            }
        }
    }
}
