// Stand-in for Revit's plan view range: each plane lies on the plan's level at an offset the view keeps
// (ViewPlan "ViewRange", by plane name; a plane not given lies on the level).
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum PlanViewPlane { TopClipPlane, CutPlane, BottomClipPlane, UnderlayBottom, ViewDepthPlane }

    public class PlanViewRange : System.IDisposable
    {
        private readonly ElementId levelId;
        private readonly Dictionary<PlanViewPlane, double> offsets;
        internal PlanViewRange(ElementId levelId, Dictionary<PlanViewPlane, double> offsets) { this.levelId = levelId; this.offsets = new Dictionary<PlanViewPlane, double>(offsets); }
        public ElementId GetLevelId(PlanViewPlane planViewPlane) => levelId;
        public double GetOffset(PlanViewPlane planViewPlane) { double offset; return offsets.TryGetValue(planViewPlane, out offset) ? offset : 0; }
        public void Dispose() { }
    }
}
