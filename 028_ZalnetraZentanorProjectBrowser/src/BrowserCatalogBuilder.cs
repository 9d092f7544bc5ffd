/*
 * Reads every non-template view of a Revit document into a sorted flat list of BrowserItem records
 * and wraps it in a BrowserSnapshot, together with a document key and a context key. The context
 * key comes from a ConditionalWeakTable, so each live Document object keeps one random key while
 * it exists, and BrowserActions compares against it to detect that the project changed. Items are
 * classified as sheet, schedule, legend or plain view, and their text is cleaned of line breaks.
 * BrowserItem offers a case-insensitive substring search over its fields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace Zalnetra.ZentanorProjectBrowser
{
    internal static class BrowserCatalogBuilder
    {
        private static readonly ConditionalWeakTable<Document, Context> contexts = new ConditionalWeakTable<Document, Context>();
        private sealed class Context { internal readonly string Key = Guid.NewGuid().ToString("N"); }
        /// <summary>
        /// GetValue creates a Context on the first request and returns the same key for that
        /// Document object afterwards. The weak table does not keep the document alive.
        /// </summary>
        internal static string ContextKey(Document document) { return contexts.GetValue(document, delegate { return new Context(); }).Key; }

        public static BrowserSnapshot Build(Document document)
        {
            // With no document, the status text is carried in the snapshot's title.
            if (document == null) return BrowserSnapshot.Empty("No project is open");
            List<BrowserItem> items = new List<BrowserItem>();
            FilteredElementCollector collector = new FilteredElementCollector(document).OfClass(typeof(View));
            foreach (Element element in collector)
            {
                View view = element as View; if (view == null || view.IsTemplate) continue;
                try
                {
                    BrowserItemKind kind = BrowserItemKind.View;
                    string number = string.Empty;
                    string sheetNumber = string.Empty;
                    ViewSheet sheet = view as ViewSheet;
                    // Only sheets get a number, and it is copied into both Number and Sheet.
                    if (sheet != null) { kind = BrowserItemKind.Sheet; number = Clean(sheet.SheetNumber); sheetNumber = number; }
                    else if (view is ViewSchedule) kind = BrowserItemKind.Schedule;
                    else if (view.ViewType == ViewType.Legend) kind = BrowserItemKind.Legend;
                    items.Add(new BrowserItem(Clean(view.UniqueId), IdValue(view.Id), Clean(view.Name), kind, Clean(view.ViewType.ToString()), number, sheetNumber));
                }
                catch { } // one malformed Revit element cannot abort the panel
            }
            items.Sort(CompareItems);
            return new BrowserSnapshot(DocumentKey(document), Clean(document.Title), items) { ContextKey = ContextKey(document), SourceDocument = document };
        }

        /// <summary>
        /// Sorts by the kind enum's order, then by number, then by name, ignoring case. Non-sheets
        /// have an empty number, so within their kind they sort by name alone.
        /// </summary>
        private static int CompareItems(BrowserItem left, BrowserItem right)
        {
            int kind = left.Kind.CompareTo(right.Kind); if (kind != 0) return kind;
            int number = StringComparer.OrdinalIgnoreCase.Compare(left.Number, right.Number); if (number != 0) return number;
            return StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name);
        }

        /// <summary>
        /// Reads the id through reflection: first the Int64 Value property, then IntegerValue. A
        /// null id, or neither property, gives -1. For example, Value 12345 returns 12345.
        /// </summary>
        internal static long IdValue(ElementId id)
        {
            if (id == null) return -1;
            PropertyInfo current = id.GetType().GetProperty("Value"); object value;
            if (current != null) { value = current.GetValue(id, null); if (value != null) return Convert.ToInt64(value); }
            PropertyInfo legacy = id.GetType().GetProperty("IntegerValue"); object old = legacy == null ? null : legacy.GetValue(id, null);
            return old == null ? -1L : Convert.ToInt64(old);
        }

        private static string DocumentKey(Document document)
        {
            // Prefers the project information's unique id, and any exception from reading it falls
            // through to the path, then to an "untitled:" key built from the title.
            try { if (document.ProjectInformation != null && !string.IsNullOrWhiteSpace(document.ProjectInformation.UniqueId)) return document.ProjectInformation.UniqueId; } catch { }
            if (!string.IsNullOrWhiteSpace(document.PathName)) return document.PathName;
            return "untitled:" + Clean(document.Title);
        }

        /// <summary>
        /// Null or whitespace becomes empty, and CR and LF become spaces before trimming, so
        /// "A\r\nB " becomes "A  B".
        /// </summary>
        private static string Clean(string value) { return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Replace('\r', ' ').Replace('\n', ' ').Trim(); }
    }

    internal sealed class BrowserItem
    {
        public BrowserItem(string uniqueId, long elementId, string name, BrowserItemKind kind, string typeName, string number, string sheet)
        { UniqueId = uniqueId ?? string.Empty; ElementId = elementId; Name = name ?? string.Empty; Kind = kind; TypeName = typeName ?? string.Empty; Number = number ?? string.Empty; Sheet = sheet ?? string.Empty; }
        public string UniqueId { get; private set; }
        public long ElementId { get; private set; }
        public string Name { get; private set; }
        public BrowserItemKind Kind { get; private set; }
        public string TypeName { get; private set; }
        public string Number { get; private set; }
        public string Sheet { get; private set; }
        /// <summary>
        /// An empty query matches every item. The element id is searched as decimal text, so "123"
        /// matches id 51234.
        /// </summary>
        public bool Matches(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return true;
            return Contains(Name, query) || Contains(TypeName, query) || Contains(Number, query) || Contains(Sheet, query) || Contains(Kind.ToString(), query) || Contains(ElementId.ToString(), query);
        }
        private static bool Contains(string value, string query) { return !string.IsNullOrEmpty(value) && value.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0; }
    }

    internal sealed class BrowserSnapshot
    {
        /// <summary>
        /// Null arguments become empty strings or an empty list, so readers never see null here.
        /// </summary>
        public BrowserSnapshot(string documentKey, string documentTitle, IList<BrowserItem> items) { DocumentKey = documentKey ?? string.Empty; DocumentTitle = documentTitle ?? string.Empty; Items = items ?? new List<BrowserItem>(); }
        internal object SourceDocument { get; set; }
        internal string ContextKey { get; set; }
        public string DocumentKey { get; private set; }
        public string DocumentTitle { get; private set; }
        public IList<BrowserItem> Items { get; private set; }
        public static BrowserSnapshot Empty(string status) { return new BrowserSnapshot(string.Empty, status, new List<BrowserItem>()); }
    }
}
