/*
 * Turns arbitrary text into a usable Windows file base name and reports whether anything changed.
 * Sanitize trims the text, replaces forbidden characters, collapses whitespace, substitutes a
 * placeholder for an empty result, prefixes reserved device names and caps the length, in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class FileNameSanitizeResult
    {
        public FileNameSanitizeResult(string value, bool changed)
        {
            Value = value;
            Changed = changed;
        }

        public string Value { get; private set; }
        public bool Changed { get; private set; }
    }

    internal static class FileNameSanitizer
    {
        /// <summary>
        /// The cap applies to the cleaned name alone, not to any extension added later.
        /// </summary>
        private const int MaximumBaseNameLength = 180;
        private static readonly Regex WhiteSpace = new Regex(@"\s+", RegexOptions.Compiled);
        private static readonly HashSet<string> ReservedNames = BuildReservedNames();

        public static FileNameSanitizeResult Sanitize(string raw)
        {
            string source = raw ?? string.Empty;
            StringBuilder builder = new StringBuilder(source.Length);
            string trimmed = source.Trim();
            for (int index = 0; index < trimmed.Length; index++)
            {
                char current = trimmed[index];
                // Control characters and the characters Windows forbids in file names each become
                // one underscore, so "A/B:C" turns into "A_B_C".
                if (current < ' ' || current == '<' || current == '>' || current == ':' || current == '"' || current == '/' || current == '\\' || current == '|' || current == '?' || current == '*') builder.Append('_');
                else builder.Append(current);
            }

            // Runs of whitespace become a single space, and trailing dots and spaces are removed.
            string result = WhiteSpace.Replace(builder.ToString(), " ").Trim().TrimEnd('.', ' ');

            if (string.IsNullOrWhiteSpace(result)) result = "UNNAMED";

            string baseNamePart = result;
            int firstDot = result.IndexOf('.');
            if (firstDot >= 0) baseNamePart = result.Substring(0, firstDot);
            // The device-name check looks only at the part before the first dot and ignores case,
            // so "con.txt" becomes "_con.txt" while "console" is kept.
            if (ReservedNames.Contains(baseNamePart)) result = "_" + result;

            if (result.Length > MaximumBaseNameLength)
            {
                // Trailing dots and spaces are trimmed again because the cut can leave them at the
                // end.
                result = result.Substring(0, MaximumBaseNameLength).TrimEnd('.', ' ');
            }

            // Changed compares with the raw input, so trimming surrounding spaces alone counts as
            // a change.
            return new FileNameSanitizeResult(result, !string.Equals(source, result, StringComparison.Ordinal));
        }

        private static HashSet<string> BuildReservedNames()
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            names.Add("CON"); names.Add("PRN"); names.Add("AUX"); names.Add("NUL");
            // Adds COM1 to COM9 and LPT1 to LPT9.
            for (int number = 1; number <= 9; number++)
            {
                names.Add("COM" + number);
                names.Add("LPT" + number);
            }
            return names;
        }
    }
}
