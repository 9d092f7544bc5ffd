// Stand-in for Revit's ViewSchedule: a view; title block revision schedules are flagged. A schedule
// made for a category can list as fields the parameters its elements (instances and their types) have.
// Its table (TableView, GetTableData) is read from its fields ("Fields": parameter names): the header
// holds its title, the body a row of the field names, then one row per element of its category (by
// id), each cell the element's (or its type's) value.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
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
        public TableSectionData GetSectionData(SectionType section) => new TableSectionData(view.Rows(section));
        public void Dispose() { }
    }

    public class TableSectionData : IDisposable
    {
        private readonly List<string[]> rows;
        internal TableSectionData(List<string[]> rows) { this.rows = rows; }
        public int NumberOfRows => rows.Count;
        public int NumberOfColumns => rows.Count == 0 ? 0 : rows.Max(r => r.Length);
        public int FirstRowNumber => 0;
        public int LastRowNumber => rows.Count - 1;
        public int FirstColumnNumber => 0;
        public int LastColumnNumber => NumberOfColumns - 1;
        public CellType GetCellType(int row, int column) => CellType.Text;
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
            if (section == SectionType.Header) return new List<string[]> { new[] { Name }.Concat(Enumerable.Repeat("", Math.Max(0, fields.Count - 1))).ToArray() };
            if (section != SectionType.Body || fields.Count == 0) return new List<string[]>();
            Document doc = Document;
            var rows = new List<string[]> { fields.ToArray() };
            foreach (Element e in doc.elements.Where(e => !(e is ElementType) && (long)e.category == categoryId).OrderBy(e => e.id))
                rows.Add(fields.Select(f => { Parameter p = e.LookupParameter(f) ?? doc.GetElement(e.GetTypeId())?.LookupParameter(f); return p == null ? "" : p.StorageType == StorageType.String ? p.AsString() ?? "" : p.AsValueString() ?? ""; }).ToArray());
            return rows;
        }
        public ViewSchedule() { viewType = ViewType.Schedule; }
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
    public class ScheduleSheetInstance : Element { }
}
