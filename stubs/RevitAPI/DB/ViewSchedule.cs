// Stand-in for Revit's ViewSchedule: a view; title block revision schedules are flagged. A schedule
// made for a category can list as fields the parameters its elements (instances and their types) have.
// Its table (TableView, GetTableData) is the text it shows (`"Header"`, `"Body"`: rows of cell texts;
// `"GraphicCells"`: body cells [row, column] that show graphics), else read from its fields ("Fields":
// parameter names): the header holds its title, the body a row of the field names, then one row per
// element of its category (by id), each cell the element's (or its type's) value. It is placed on
// sheets as schedule instances.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Every table read goes through the view's Rows: GetCellText calls it directly, while
    /// GetTableData wraps the view in a TableData whose GetSectionData builds a TableSectionData
    /// from one section's rows, adding the schedule's graphic cells only for the body. Rows of a
    /// plain TableView or panel schedule are empty; if a schedule's stored header or body has rows,
    /// both stored lists replace the field-built table, so a stored body alone leaves no header.
    /// Summary and footer are always empty.
    /// </summary>
    public enum SectionType { None = -1, Header = 0, Body = 1, Summary = 2, Footer = 3 }
    public enum CellType { Text, Parameter, ParameterText, Graphic, CombinedParameter, Calculated, Inherited }

    public class TableView : View
    {
        internal virtual List<string[]> Rows(SectionType section) => new List<string[]>();
        public string GetCellText(SectionType section, int row, int column)
        {
            List<string[]> rows = Rows(section);
            return row >= 0 && row < rows.Count && column >= 0 && column < rows[row].Length ? rows[row][column] : throw new Autodesk.Revit.Exceptions.ArgumentException("The cell is outside the section.");
        }
    }

    public class PanelScheduleView : TableView
    {
        public TableData GetTableData() => new TableData(this);
    }

    public class TableData : IDisposable
    {
        private readonly TableView view;
        internal TableData(TableView view) { this.view = view; }
        public TableSectionData GetSectionData(SectionType section) => new TableSectionData(view.Rows(section), section == SectionType.Body ? (view as ViewSchedule)?.graphicCells : null);
        public void Dispose() { }
    }

    public class TableSectionData : IDisposable
    {
        private readonly List<string[]> rows;
        private readonly List<int[]> graphicCells;
        internal TableSectionData(List<string[]> rows, List<int[]> graphicCells = null) { this.rows = rows; this.graphicCells = graphicCells ?? new List<int[]>(); }
        public int NumberOfRows => rows.Count;
        /// <summary>
        /// Rows may differ in length here, so the count is the longest row's and GetCellType
        /// accepts columns past a shorter row's end; in Revit every row of a section has the
        /// section's column count.
        /// </summary>
        public int NumberOfColumns => rows.Count == 0 ? 0 : rows.Max(r => r.Length);
        public int FirstRowNumber => 0;
        public int LastRowNumber => rows.Count - 1;
        public int FirstColumnNumber => 0;
        public int LastColumnNumber => NumberOfColumns - 1;
        public CellType GetCellType(int row, int column)
        {
            if (row < 0 || row >= NumberOfRows || column < 0 || column >= NumberOfColumns) throw new Autodesk.Revit.Exceptions.ArgumentException("The cell is not in this section.");
            return graphicCells.Any(c => c.Length == 2 && c[0] == row && c[1] == column) ? CellType.Graphic : CellType.Text;
        }
        public void Dispose() { }
    }

    public class ViewSchedule : TableView
    {
        [JsonProperty("IsTitleblockRevisionSchedule")] internal bool titleblockRevision;
        [JsonProperty("CategoryId")] internal long categoryId = -1;
        [JsonProperty("Fields")] internal List<string> fields = new List<string>();
        public TableData GetTableData() => new TableData(this);
        internal override List<string[]> Rows(SectionType section)
        {
            if (header.Count > 0 || body.Count > 0) return (section == SectionType.Header ? header : section == SectionType.Body ? body : new List<List<string>>()).Select(r => r.Select(c => c ?? "").ToArray()).ToList();
            if (section == SectionType.Header) return new List<string[]> { new[] { Name }.Concat(Enumerable.Repeat("", Math.Max(0, fields.Count - 1))).ToArray() };
            if (section != SectionType.Body || fields.Count == 0) return new List<string[]>();
            Document doc = Document;
            var rows = new List<string[]> { fields.ToArray() };
            foreach (Element e in doc.elements.Where(e => !(e is ElementType) && (long)e.category == categoryId).OrderBy(e => e.id))
                rows.Add(fields.Select(f => { Parameter p = e.LookupParameter(f) ?? doc.GetElement(e.GetTypeId())?.LookupParameter(f); return p == null ? "" : p.StorageType == StorageType.String ? p.AsString() ?? "" : p.AsValueString() ?? ""; }).ToArray());
            return rows;
        }
        public ViewSchedule() { viewType = ViewType.Schedule; }
        [JsonProperty("Header")] internal List<List<string>> header = new List<List<string>>();
        [JsonProperty("Body")] internal List<List<string>> body = new List<List<string>>();
        [JsonProperty("GraphicCells")] internal List<int[]> graphicCells = new List<int[]>();
        public bool IsTitleblockRevisionSchedule => titleblockRevision;
        public ScheduleDefinition Definition => new ScheduleDefinition(this);

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
        {
            document.EnsureModifiable();
            Category category = Category.GetCategory(document, categoryId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The category is not in the document.");
            string name = category.Name + " Schedule";
            for (int n = 2; document.elements.OfType<ViewSchedule>().Any(v => v.name == name); n++) name = category.Name + " Schedule " + n;
            return document.AddElement(new ViewSchedule { name = name, categoryId = categoryId.Value });
        }
    }

    public class ScheduleDefinition
    {
        private readonly ViewSchedule schedule;
        internal ScheduleDefinition(ViewSchedule schedule) { this.schedule = schedule; }
        /// <summary>Each parameter (by id) that an element of the category or its type has, once.</summary>
        public IList<SchedulableField> GetSchedulableFields()
        {
            Document doc = schedule.Document;
            IEnumerable<Element> elements = doc.elements.Where(e => !(e is ElementType) && (long)e.category == schedule.categoryId);
            return elements.Concat(elements.Select(e => doc.GetElement(e.GetTypeId())).Where(t => t != null)).SelectMany(e => e.AllParameters)
                .Select(p => p.Id).Distinct().Select(id => new SchedulableField(id)).ToList();
        }
    }

    public class SchedulableField
    {
        internal SchedulableField(ElementId parameterId) { ParameterId = parameterId; }
        public ElementId ParameterId { get; }
    }

    /// <summary>A schedule placed on a sheet (not model geometry).</summary>
    public class ScheduleSheetInstance : Element
    {
        [JsonProperty("ScheduleId")] internal long scheduleId = -1;
        [JsonProperty("Point")] internal XYZ point = XYZ.Zero;
        internal override bool DependsOn(long other) => base.DependsOn(other) || scheduleId == other || ownerViewId == other;
        public ElementId ScheduleId => new ElementId(scheduleId);
        public XYZ Point => point;

        /// <summary>Places the schedule on the sheet at the point (a schedule may stand on many sheets).</summary>
        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            document.EnsureModifiable();
            if (!(document.GetElement(viewSheetId) is ViewSheet) || !(document.GetElement(scheduleId) is ViewSchedule schedule) || schedule.isTemplate || schedule.titleblockRevision)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The schedule cannot be placed on this sheet.");
            return document.AddElement(new ScheduleSheetInstance { scheduleId = scheduleId.Value, point = origin, ownerViewId = viewSheetId.Value, name = schedule.name });
        }
    }
}
