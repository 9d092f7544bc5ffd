// Stand-in for Revit's ViewSchedule: a view; title block revision schedules are flagged. A schedule
// made for a category can list as fields the parameters its elements (instances and their types) have.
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
