// Stand-in for Revit's views, sheets and viewports. A view keeps its crop box, template, temporary
// isolation and zoom (the corners its UIView last showed); a plan its level and view range offsets; a
// 3D view its section box and orientation.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, ProjectBrowser, Report, DraftingView, Legend, EngineeringPlan, AreaPlan, Section, Detail, CostReport, LoadsReport, PresureLossReport, ColumnSchedule, PanelSchedule, Walkthrough, Rendering, SystemBrowser }

    public class View : Element
    {
        [JsonProperty("ViewType")] internal ViewType viewType = ViewType.FloorPlan;
        [JsonProperty("IsTemplate")] internal bool isTemplate;
        [JsonProperty("Scale")] internal int scale = 100;
        [JsonProperty("HiddenIds")] internal List<long> hidden = new List<long>();
        [JsonProperty("ViewDirection")] internal XYZ viewDirection;
        [JsonProperty("ElementOverrides")] internal Dictionary<long, OverrideGraphicSettings> overrides = new Dictionary<long, OverrideGraphicSettings>();
        [JsonProperty("Origin")] internal XYZ origin = XYZ.Zero;
        [JsonProperty("RightDirection")] internal XYZ rightDirection = XYZ.BasisX;
        [JsonProperty("UpDirection")] internal XYZ upDirection = XYZ.BasisY;
        [JsonProperty("CropBoxActive")] internal bool cropBoxActive;
        [JsonProperty("CropBox")] internal BoundingBoxXYZ cropBox;
        [JsonProperty("ViewTemplateId")] internal long templateId = -1;
        [JsonProperty("TemporaryIsolated")] internal List<long> isolated;
        [JsonProperty("ZoomCorners")] internal List<XYZ> zoom;

        public ViewType ViewType => viewType;
        public bool IsTemplate => isTemplate;
        public int Scale { get => scale; set { document?.EnsureModifiable(); scale = value; } }
        public XYZ Origin => origin;
        public XYZ RightDirection => rightDirection;
        public XYZ UpDirection => upDirection;
        /// <summary>Towards the viewer: right x up.</summary>
        /// <summary>Stored only when given; otherwise straight out of the view plane (right × up).</summary>
        public XYZ ViewDirection => viewDirection ?? rightDirection.CrossProduct(upDirection).Normalize();
        internal override string NameScope => isTemplate ? "template" : "view:" + viewType;
        public bool CropBoxActive => cropBoxActive;
        public BoundingBoxXYZ CropBox => cropBox;
        public ElementId ViewTemplateId { get => new ElementId(templateId); set { document?.EnsureModifiable(); templateId = value.Value; } }
        /// <summary>Shows only these elements until the temporary mode ends.</summary>
        public void IsolateElementsTemporary(ICollection<ElementId> ids) { document?.EnsureModifiable(); isolated = ids.Select(i => i.Value).ToList(); }

        /// <summary>Views that draw model graphics take element overrides; schedules, reports and browsers do not.</summary>
        public bool AreGraphicsOverridesAllowed()
            => viewType != ViewType.Undefined && viewType != ViewType.Schedule && viewType != ViewType.ColumnSchedule && viewType != ViewType.PanelSchedule
               && viewType != ViewType.ProjectBrowser && viewType != ViewType.SystemBrowser && viewType != ViewType.Report && viewType != ViewType.CostReport
               && viewType != ViewType.LoadsReport && viewType != ViewType.PresureLossReport;
        public OverrideGraphicSettings GetElementOverrides(ElementId id)
        {
            OverrideGraphicSettings s;
            return overrides.TryGetValue(id.Value, out s) ? new OverrideGraphicSettings(s) : new OverrideGraphicSettings();
        }
        public void SetElementOverrides(ElementId id, OverrideGraphicSettings settings)
        {
            if (!AreGraphicsOverridesAllowed()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view does not allow graphic overrides.");
            if (document?.GetElement(id) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
            document.EnsureModifiable();
            overrides[id.Value] = new OverrideGraphicSettings(settings);
        }
    }

    public enum PlanViewPlane { CutPlane, ViewDepthPlane }

    public class ViewPlan : View
    {
        [JsonProperty("LevelId")] internal long levelId = -1;
        /// <summary>Each plane's offset from the view's level, in feet.</summary>
        [JsonProperty("ViewRange")] internal Dictionary<PlanViewPlane, double> range = new Dictionary<PlanViewPlane, double>();
        public PlanViewRange GetViewRange() => new PlanViewRange(levelId, range);
    }

    public class PlanViewRange : IDisposable
    {
        private readonly long levelId;
        private readonly Dictionary<PlanViewPlane, double> offsets;
        internal PlanViewRange(long levelId, Dictionary<PlanViewPlane, double> offsets) { this.levelId = levelId; this.offsets = offsets; }
        public ElementId GetLevelId(PlanViewPlane plane) => new ElementId(levelId);
        public double GetOffset(PlanViewPlane plane) { double offset; return offsets.TryGetValue(plane, out offset) ? offset : 0; }
        public void Dispose() { }
    }

    public class ViewOrientation3D
    {
        [JsonProperty("EyePosition")] internal XYZ eye;
        [JsonProperty("UpDirection")] internal XYZ up;
        [JsonProperty("ForwardDirection")] internal XYZ forward;
        [JsonConstructor] private ViewOrientation3D() { }
        internal ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection) { eye = eyePosition; up = upDirection; forward = forwardDirection; }
    }

    public class View3D : View
    {
        [JsonProperty("IsPerspective")] internal bool perspective;
        [JsonProperty("IsSectionBoxActive")] internal bool sectionBoxActive;
        [JsonProperty("SectionBox")] internal BoundingBoxXYZ sectionBox;
        [JsonProperty("Orientation")] internal ViewOrientation3D orientation = new ViewOrientation3D(new XYZ(-1, -1, 1), new XYZ(1, 1, 2).Normalize(), new XYZ(1, 1, -1).Normalize());

        public bool IsPerspective => perspective;
        public bool IsSectionBoxActive { get => sectionBoxActive; set { document?.EnsureModifiable(); sectionBoxActive = value; } }
        public BoundingBoxXYZ GetSectionBox() => sectionBox;
        public void SetSectionBox(BoundingBoxXYZ box) { document?.EnsureModifiable(); sectionBox = new BoundingBoxXYZ { Min = box.Min, Max = box.Max }; }
        public ViewOrientation3D GetOrientation() => orientation;
        public void SetOrientation(ViewOrientation3D value) { document?.EnsureModifiable(); orientation = value; }

        /// <summary>A new isometric 3D view of a 3D view family type, with its phase parameters.</summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            document.EnsureModifiable();
            if ((document.GetElement(viewFamilyTypeId) as ViewFamilyType)?.ViewFamily != ViewFamily.ThreeDimensional) throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a 3D view family type.");
            return document.AddElement(new View3D
            {
                viewType = ViewType.ThreeD, typeId = viewFamilyTypeId.Value, name = "3D View " + (document.elements.OfType<View3D>().Count() + 1),
                parameters = { new Parameter { name = "Phase", builtIn = BuiltInParameter.VIEW_PHASE, storage = StorageType.ElementId, value = -1L },
                               new Parameter { name = "Phase Filter", builtIn = BuiltInParameter.VIEW_PHASE_FILTER, storage = StorageType.ElementId, value = -1L } },
            });
        }
    }
    public class ViewSection : View { }
    public class ViewDrafting : View { }

    public class ViewSheet : View
    {
        [JsonProperty("SheetNumber")] internal string sheetNumber = "";
        public ViewSheet() { viewType = ViewType.DrawingSheet; }
    }

    public class Viewport : Element
    {
        [JsonProperty("ViewId")] internal long viewId = -1;
        [JsonProperty("SheetId")] internal long sheetId = -1;
        [JsonProperty("Center")] internal XYZ center = XYZ.Zero;

        internal override bool DependsOn(long other) => base.DependsOn(other) || viewId == other || sheetId == other;

    }

    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        internal Reference(ElementId id, XYZ point) { ElementId = id; GlobalPoint = point; }
        /// <summary>A sub-element reference: edge ("LINEAR") or face ("SURFACE") number index of the element.</summary>
        internal Reference(ElementId id, int index, string kind) { ElementId = id; this.index = index; this.kind = kind; }
        /// <summary>An element of a linked document, through the link instance that shows it.</summary>
        internal Reference(ElementId linkInstanceId, ElementId linkedId) { ElementId = linkInstanceId; LinkedElementId = linkedId; }
        internal readonly int index = -1;
        internal readonly string kind;
        public ElementId ElementId { get; }
        public XYZ GlobalPoint { get; }
        public ElementId LinkedElementId { get; } = ElementId.InvalidElementId;
        public string ConvertToStableRepresentation(Document document)
        {
            string uniqueId = document.GetElement(ElementId)?.UniqueId;
            return index < 0 || uniqueId == null ? uniqueId : uniqueId + ":" + index + ":" + kind;
        }
        public static Reference ParseFromStableRepresentation(Document document, string representation)
        {
            string[] parts = (representation ?? "").Split(':');
            Element e = document.GetElement(parts[0]);
            if (e == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The representation names no element of this document.");
            return parts.Length == 3 ? new Reference(e.Id, int.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture), parts[2]) : new Reference(e);
        }
    }
}
