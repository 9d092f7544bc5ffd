using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Zalnetra.PdfPro
{
    /// <summary>Reads page numbers and ranges typed by the user, such as "1,3-5".</summary>
    internal static class PdfPageRanges
    {
        /// <summary>
        /// Returns zero-based page indexes in the order typed, each once. Numbers are one-based and
        /// must lie within 1..pageCount; a range runs upwards ("5-3" is refused).
        /// </summary>
        internal static int[] Parse(string text, int pageCount)
        {
            string usage = "Enter page numbers or ranges from 1 to " + pageCount + ", for example 1,3-5.";
            var pages = new List<int>();
            foreach (string part in (text ?? string.Empty).Split(','))
            {
                string[] bounds = part.Split('-');
                int first, last;
                if (bounds.Length > 2 || !Page(bounds[0], pageCount, out first)) throw new FormatException(usage);
                last = first;
                if (bounds.Length == 2 && (!Page(bounds[1], pageCount, out last) || last < first)) throw new FormatException(usage);
                for (int page = first; page <= last; page++) pages.Add(page - 1);
            }
            return pages.Distinct().ToArray();
        }

        private static bool Page(string text, int pageCount, out int page)
        {
            return int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out page) && page >= 1 && page <= pageCount;
        }
    }
}
