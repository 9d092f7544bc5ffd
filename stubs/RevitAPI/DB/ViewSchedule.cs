// Stand-in for Revit's ViewSchedule: a view; title block revision schedules are flagged.
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public class ViewSchedule : View
    {
        [JsonProperty("IsTitleblockRevisionSchedule")] internal bool titleblockRevision;
        public ViewSchedule() { viewType = ViewType.Schedule; }
        public bool IsTitleblockRevisionSchedule => titleblockRevision;
    }

    /// <summary>A schedule placed on a sheet (not model geometry).</summary>
    public class ScheduleSheetInstance : Element { }
}
