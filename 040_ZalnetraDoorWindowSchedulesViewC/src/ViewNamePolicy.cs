/*
 * Builds view names. Clean replaces control characters and reserved punctuation with hyphens, then
 * trims. BaseName takes the parameter value, or the type name when that is blank, fits it within
 * 200 characters together with "-suffix", and appends the suffix. Unique adds a counter against a
 * set of names already taken.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    internal static class ViewNamePolicy
    {
        internal static string Clean(string value)
        {
            StringBuilder builder = new StringBuilder(); string text = (value ?? "").Trim();
            foreach (char character in text) builder.Append(char.IsControl(character) || "\\:{}[]|;<>?`~".IndexOf(character) >= 0 ? '-' : character);
            return builder.ToString().Trim();
        }
        internal static string BaseName(string parameterValue, string typeName, string suffix)
        {
            string name = Clean(string.IsNullOrWhiteSpace(parameterValue) ? typeName : parameterValue);
            // If cleaning leaves nothing, "Opening" is used instead.
            if (string.IsNullOrWhiteSpace(name)) name = "Opening";
            string cleanSuffix = Clean(suffix);
            // Leaves room for the hyphen and the suffix. For example, suffix "PL" gives a maximum
            // of 197, so the full name is at most 200 characters.
            int maximum = Math.Max(1, 200 - (cleanSuffix.Length == 0 ? 0 : cleanSuffix.Length + 1));
            if (name.Length > maximum)
            {
                // Steps back one character so the cut never splits a surrogate pair.
                if (maximum > 0 && char.IsHighSurrogate(name[maximum - 1])) maximum--;
                name = name.Substring(0, maximum).TrimEnd();
            }
            return name + (cleanSuffix.Length == 0 ? "" : "-" + cleanSuffix);
        }
        internal static string Unique(string baseName, ISet<string> used)
        {
            if (!used.Contains(baseName)) return baseName;
            // Counters start at 2 and are padded to two digits, as in "Door-PL-02". Counters of
            // 100 or more are wider.
            for (long suffix = 2; suffix <= used.Count + 2; suffix++)
            {
                string candidate = baseName + "-" + suffix.ToString("D2", System.Globalization.CultureInfo.InvariantCulture);
                if (!used.Contains(candidate)) return candidate;
            }
            throw new InvalidOperationException("Unable to reserve a unique view name.");
        }
    }
}
