/*
 * Builds the CSV text of a scan report: a header, a status row, one row per issue, then one row
 * per item detail, with every cell quoted.
 */
using System;
using System.Linq;
using System.Text;

namespace Zalnetra.GroupExclusions
{
    internal static class ReportCsv
    {
        internal static string Escape(string value)
        {
            value = value ?? "";
            // Values that start with =, +, -, @, tab or carriage return get a leading apostrophe
            // so spreadsheets read them as text; "=A1" becomes "'=A1".
            if (value.Length > 0 && "=+-@\t\r".IndexOf(value[0]) >= 0) value = "'" + value;
            // Inner quotes are doubled, so a"b becomes "a""b".
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        internal static string Write(ScanReport report, bool stale)
        {
            var text = new StringBuilder("Record,Category,Family,Type,Original ID,Section,Property,Value\r\n");
            Action<string[]> row = values => text.AppendLine(string.Join(",", values.Select(Escape).ToArray()));
            // Stale wins over Complete.
            row(new[] { "Report", "", "", "", "", "Status", "Analysis", stale ? "Stale - refresh required" :
                report.Complete ? "Complete" : "Incomplete" });
            foreach (string issue in report.Issues) row(new[] { "Issue", "", "", "", "", "Status", "Unresolved selection", issue });
            int index = 0;
            foreach (var item in report.Items)
            {
                // Numbering starts at 1 and is shared by all detail rows of one item; an item with
                // no details uses up a number but writes no row.
                index++;
                foreach (var detail in item.Details)
                    row(new[] { index.ToString(), item.Category, item.Family, item.Type, item.ElementId, detail.Section, detail.Property, detail.Value });
            }
            return text.ToString();
        }
    }
}
