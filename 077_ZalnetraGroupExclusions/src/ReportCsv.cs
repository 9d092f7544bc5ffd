/*
 * Builds a CSV text report from a scan result, and defines small helpers for picking groups,
 * holding reference state and signalling an unconfirmed rollback. Write emits a header, one status
 * row, one row per issue, then one row per detail of each item, passing every field through
 * Escape.
 */
using System;
using System.Collections.Generic; using System.IO; using System.Linq; using System.Text; using System.Windows.Forms;
using Autodesk.Revit.DB; using Autodesk.Revit.UI; using Autodesk.Revit.UI.Selection;
namespace Zalnetra.GroupExclusions {
/// <summary>
/// Escape prefixes a quote to values starting with = + - @ tab or CR, then doubles inner quotes, so
/// =SUM becomes "'=SUM". A stale report outranks Complete; items without details still advance the
/// record index.
/// </summary>
internal static class ReportCsv { internal static string Escape(string value) { value = value ?? ""; if (value.Length > 0 && "=+-@\t\r".IndexOf(value[0]) >= 0) value = "'" + value; return "\"" + value.Replace("\"", "\"\"") + "\""; } internal static string Write(ScanReport report, bool stale) { var text = new StringBuilder("Record,Category,Family,Type,Original ID,Section,Property,Value\r\n"); Action<string[]> add = values => text.AppendLine(string.Join(",", values.Select(Escape).ToArray())); add(new[] { "Report", "", "", "", "", "Status", "Analysis", stale ? "Stale - refresh required" : report.Complete ? "Complete" : "Incomplete" }); foreach (var issue in report.Issues) add(new[] { "Issue", "", "", "", "", "Status", "Unresolved selection", issue }); int index = 0; foreach (var item in report.Items) { index++; foreach (var row in item.Details) add(new[] { index.ToString(), item.Category, item.Family, item.Type, item.ElementId, row.Section, row.Property, row.Value }); } return text.ToString(); } }
/// <summary>
/// Only Group elements can be picked, and AllowReference rejects every sub-element reference.
/// </summary>
internal sealed class GroupFilter : ISelectionFilter { public bool AllowElement(Element element) { return element is Group; } public bool AllowReference(Reference reference, XYZ point) { return false; } }
internal sealed class ReferenceSnapshot { public List<Member> Members; public double Rotation; public string Source; }
internal sealed class ReferenceRollbackException : Exception { internal ReferenceRollbackException() : base("Reference rollback was not confirmed. Analysis stopped.") { } }
}
