/*
 * Builds a regex from the find text with every metacharacter escaped, so the search is literal.
 * Whole-word boundaries and case-insensitive matching are optional, and each match runs with a 200
 * ms timeout.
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
            if (string.IsNullOrEmpty(settings.Find)) throw new InvalidOperationException("Enter text to find.");
            if (settings.Find.Length > 4096) throw new InvalidOperationException("Search text exceeds 4096 characters.");
            string pattern = Regex.Escape(settings.Find);
            if (settings.WholeWord)
                pattern = "(?<![\\p{L}\\p{N}_])" + pattern + "(?![\\p{L}\\p{N}_])";
            regex = new Regex(pattern, RegexOptions.CultureInvariant |
                (settings.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase),
                TimeSpan.FromMilliseconds(200));
            replacement = settings.Replacement ?? "";
        }
        internal bool Matches(string value) { return value != null && regex.IsMatch(value); }
        internal string Replace(string value)
        {
            // The evaluator returns the replacement text verbatim, so "$" sequences in it are not
            // treated as group references.
            return regex.Replace(value ?? "", match => replacement);
        }
    }
}
