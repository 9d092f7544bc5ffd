/*
 * Builds an escaped, literal regex from the find text, optionally case-insensitive and whole-word,
 * with a 200 ms match timeout, and replaces each match with the replacement text unchanged.
 */
using System;
using System.Text.RegularExpressions;

namespace Zalnetra.JalveLio.GlobalFindReplace
{
    internal sealed class LiteralReplacement
    {
        private readonly Regex regex;
        private readonly string replacement;

        internal LiteralReplacement(FindSettings settings)
        {
            // Empty find text and text over 4096 characters both throw, so no instance exists
            // without a usable pattern.
            if (string.IsNullOrEmpty(settings.Find))
                throw new InvalidOperationException("Enter text to find.");
            if (settings.Find.Length > 4096)
                throw new InvalidOperationException("Search text exceeds 4096 characters.");
            string pattern = Regex.Escape(settings.Find);
            // Revit names routinely continue across underscores.
            if (settings.WholeWord)
                pattern = "(?<![\\p{L}\\p{N}_])" + pattern + "(?![\\p{L}\\p{N}_])";
            regex = new Regex(pattern, RegexOptions.CultureInvariant | (settings.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase), TimeSpan.FromMilliseconds(200));
            // Keep dollar and backslash as text.
            replacement = settings.Replacement ?? "";
        }

        internal bool Matches(string value)
        {
            return value != null && regex.IsMatch(value);
        }

        internal string Replace(string value)
        {
            // Null input becomes an empty string, and every non-overlapping match is replaced.
            return regex.Replace(value ?? "", match => replacement);
        }
    }
}
