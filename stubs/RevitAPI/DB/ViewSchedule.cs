// Stand-in for Revit's ViewSchedule: a view; title block revision schedules are flagged. A schedule
// made for a category can list as fields the parameters its elements (instances and their types) have.
// Its table is the text it shows (`"Header"`, `"Body"`: rows of cell texts; `"GraphicCells"`: body cells
// [row, column] that show graphics); it is placed on sheets as schedule instances.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public class ViewSchedule : View
    {
        [JsonProperty("IsTitleblockRevisionSchedule")] internal bool titleblockRevision;
        [JsonProperty("CategoryId")] internal long categoryId = -1;
        public ViewSchedule() { viewType = ViewType.Schedule; }
        [JsonProperty("Header")] internal List<List<string>> header = new List<List<string>>();
        [JsonProperty("Body")] internal List<List<string>> body = new List<List<string>>();
        [JsonProperty("GraphicCells")] internal List<int[]> graphicCells = new List<int[]>();
        public bool IsTitleblockRevisionSchedule => titleblockRevision;
        public TableData GetTableData() => new TableData(this);
        public string GetCellText(SectionType sectionType, int row, int column)
        {
            List<List<string>> rows = sectionType == SectionType.Header ? header : sectionType == SectionType.Body ? body : null;
            if (rows == null || row < 0 || row >= rows.Count || column < 0 || column >= new TableSectionData(this, sectionType).NumberOfColumns) throw new Autodesk.Revit.Exceptions.ArgumentException("The cell is not in this section.");
            return column < rows[row].Count ? rows[row][column] ?? "" : "";
        }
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

    public enum SectionType { None = -1, Header = 0, Body = 1, Summary = 2, Footer = 3 }
    public enum CellType { Text = 0, ParameterText = 1, Parameter = 2, Graphic = 3, Calculated = 4, CombinedParameter = 5 }

    public class TableData
    {
        private readonly ViewSchedule schedule;
        internal TableData(ViewSchedule schedule) { this.schedule = schedule; }
        public TableSectionData GetSectionData(SectionType sectionType) => new TableSectionData(schedule, sectionType);
    }

    /// <summary>A section of a schedule's table: its rows of cells, numbered from 0.</summary>
    public class TableSectionData
    {
        private readonly ViewSchedule schedule;
        private readonly SectionType section;
        internal TableSectionData(ViewSchedule schedule, SectionType section) { this.schedule = schedule; this.section = section; }
        private List<List<string>> Rows => section == SectionType.Header ? schedule.header : section == SectionType.Body ? schedule.body : new List<List<string>>();
        public int NumberOfRows => Rows.Count;
        public int NumberOfColumns => Rows.Count == 0 ? 0 : Rows.Max(r => r.Count);
        public int FirstRowNumber => 0;
        public int LastRowNumber => NumberOfRows - 1;
        public int FirstColumnNumber => 0;
        public int LastColumnNumber => NumberOfColumns - 1;
        public CellType GetCellType(int row, int column)
        {
            if (row < 0 || row >= NumberOfRows || column < 0 || column >= NumberOfColumns) throw new Autodesk.Revit.Exceptions.ArgumentException("The cell is not in this section.");
            if (section == SectionType.Body && schedule.graphicCells.Any(c => c.Length == 2 && c[0] == row && c[1] == column)) return CellType.Graphic;
            return section == SectionType.Body ? CellType.Parameter : CellType.Text;
        }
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
