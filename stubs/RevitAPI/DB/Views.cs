// Stand-in for Revit's views, sheets and viewports. A view keeps its template and zoom (the corners
// its UIView last showed); a plan its level and view range offsets; a 3D view its section box and
// orientation.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public enum TemporaryViewMode { TemporaryHideIsolate, TemporaryViewProperties }
    public enum DisplayStyle { Undefined, Wireframe, HLR, Shading, ShadingWithEdges, Rendering, Realistic, FlatColors, RealisticWithEdges }

    public enum ViewDuplicateOption { Duplicate, AsDependent, WithDetailing }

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
        [JsonProperty("CropBoxVisible")] internal bool cropBoxVisible;
        [JsonProperty("DisplayStyle")] internal DisplayStyle displayStyle = DisplayStyle.HLR;
        [JsonProperty("DetailLevel")] internal ViewDetailLevel detailLevel = ViewDetailLevel.Medium;
        /// <summary>The crop box in the view's own axes (right, up, towards the viewer, from its origin).</summary>
        [JsonProperty("CropBox")] internal BoundingBoxXYZ cropBox;
        /// <summary>Stand-in only: the crop region's loops, corners in order in model coordinates (none: the crop box's rectangle).</summary>
        [JsonProperty("CropShape")] internal List<List<XYZ>> cropShape;
        /// <summary>Stand-in only: where each split crop region is drawn, from its place in the model (none: not split).</summary>
        [JsonProperty("SplitOffsets")] internal List<XYZ> splitOffsets;
        [JsonProperty("SketchPlaneId")] internal long sketchPlaneId = -1;
        /// <summary>What the view is zoomed to (min and max corners; null: it shows all it holds).</summary>
        [JsonProperty("ZoomCorners")] internal XYZ[] zoomCorners;
        /// <summary>Temporary hide/isolate: the elements, or else the categories, left visible (both null: off).</summary>
        [JsonProperty("TemporaryIsolatedIds")] internal List<long> isolatedIds;
        [JsonProperty("TemporaryIsolatedCategories")] internal List<long> isolatedCategories;
        /// <summary>The view a dependent view belongs to (-1: the view is not dependent).</summary>
        [JsonProperty("PrimaryViewId", DefaultValueHandling = DefaultValueHandling.Ignore), System.ComponentModel.DefaultValue(-1L)] internal long primaryViewId = -1;
        /// <summary>Visibility/Graphics: hidden categories (or all model ones), the filters applied, the template governing them.</summary>
        [JsonProperty("HiddenCategories")] internal List<long> hiddenCategories;
        [JsonProperty("AreModelCategoriesHidden")] internal bool modelCategoriesHidden;
        [JsonProperty("Filters")] internal List<ViewFilterSetting> filters;
        [JsonProperty("ViewTemplateId")] internal long viewTemplateId = -1;
        /// <summary>Stand-in only: its detail elements moved to the front or back, back first.</summary>
        [JsonProperty("DrawOrder")] internal List<long> drawOrder = new List<long>();
        /// <summary>Of a template: the settings it leaves to its views.</summary>
        [JsonProperty("NonControlledTemplateParameterIds")] internal List<long> nonControlled;
        /// <summary>Workset visibility set in this view (by workset id); a workset not named uses its global setting.</summary>
        [JsonProperty("WorksetVisibility")] internal Dictionary<int, WorksetVisibility> worksetVisibility;

        public ViewType ViewType => viewType;
        public bool IsTemplate => isTemplate;
        /// <summary>Templates, browsers and placeholder sheets cannot be printed or exported.</summary>
        public bool CanBePrinted => !isTemplate && viewType != ViewType.ProjectBrowser && viewType != ViewType.SystemBrowser && !(this is ViewSheet sheet && sheet.IsPlaceholder);
        public ViewDetailLevel DetailLevel { get => detailLevel; set { document?.EnsureModifiable(); detailLevel = value; } }
        public DisplayStyle DisplayStyle { get => displayStyle; set { document?.EnsureModifiable(); displayStyle = value; } }

        public int Scale { get => scale; set { document?.EnsureModifiable(); scale = value; } }
        public XYZ Origin => origin;
        public XYZ RightDirection => rightDirection;
        public XYZ UpDirection => upDirection;
        public ElementId GetPrimaryViewId() => new ElementId(primaryViewId);
        /// <summary>The view's work plane (null when it has none).</summary>
        public SketchPlane SketchPlane
        {
            get => document?.GetElement(new ElementId(sketchPlaneId)) as SketchPlane;
            set { document?.EnsureModifiable(); sketchPlaneId = value == null ? -1 : value.id; }
        }
        /// <summary>Towards the viewer: right x up.</summary>
        /// <summary>Stored only when given; otherwise straight out of the view plane (right × up).</summary>
        public XYZ ViewDirection => viewDirection ?? rightDirection.CrossProduct(upDirection).Normalize();
        internal override string NameScope => isTemplate ? "template" : "view:" + viewType;

        public bool CropBoxActive { get => cropBoxActive; set { document?.EnsureModifiable(); cropBoxActive = value; } }
        public bool CropBoxVisible { get => cropBoxVisible; set { document?.EnsureModifiable(); cropBoxVisible = value; } }
        /// <summary>Set in the view's own axes: its corners are kept, the view's axes stay.</summary>
        public BoundingBoxXYZ CropBox
        {
            get => cropBox == null ? null : new BoundingBoxXYZ { Min = cropBox.Min, Max = cropBox.Max, Transform = ViewTransform };
            set { document?.EnsureModifiable(); cropBox = new BoundingBoxXYZ { Min = value.Min, Max = value.Max }; }
        }
        /// <summary>Graphic views other than templates and sheets can be duplicated.</summary>
        public bool CanViewBeDuplicated(ViewDuplicateOption option) => !isTemplate && !(this is ViewSheet) && AreGraphicsOverridesAllowed();
        /// <summary>A copy of the view with its settings, hidden elements and overrides; with detailing, the elements it owns are copied too.</summary>
        public ElementId Duplicate(ViewDuplicateOption option)
        {
            document.EnsureModifiable();
            if (!CanViewBeDuplicated(option)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view cannot be duplicated.");
            View copy = ModelFile.Clone(this);
            copy.id = 0; copy.uniqueId = null;
            for (int n = 1; copy.name == name || document.elements.Any(e => e.NameScope == NameScope && e.name == copy.name); n++) copy.name = name + " Copy " + n;
            document.AddElement(copy);
            if (option == ViewDuplicateOption.WithDetailing)
                foreach (Element owned in document.elements.Where(e => e.ownerViewId == id).ToList()) { Element c = ModelFile.Clone(owned); c.id = 0; c.uniqueId = null; c.ownerViewId = copy.id; document.AddElement(c); }
            return copy.Id;
        }
        public ViewCropRegionShapeManager GetCropRegionShapeManager() => new ViewCropRegionShapeManager(this);
        /// <summary>A template of the same view type fits the view.</summary>
        public bool IsValidViewTemplate(ElementId templateId) => document.GetElement(templateId) is View template && template.isTemplate && template.viewType == viewType;
        /// <summary>The crop box on paper (its corners divided by the scale), in the view's own axes.</summary>
        public BoundingBoxUV Outline => cropBox == null ? null : new BoundingBoxUV(cropBox.Min.X / scale, cropBox.Min.Y / scale, cropBox.Max.X / scale, cropBox.Max.Y / scale);

        /// <summary>Stand-in only: a new view of the type, named after it and numbered, with a crop box and a viewer's clipping parameters.</summary>
        internal static T New<T>(Document document, ElementId viewFamilyTypeId, ViewFamily family, ViewType viewType, T view) where T : View
        {
            document.EnsureModifiable();
            ViewFamilyType type = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
            if (type == null || type.ViewFamily != family) throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a " + family + " view family type.");
            view.viewType = viewType; view.typeId = type.id; view.category = BuiltInCategory.OST_Views;
            int n = 1;
            while (document.elements.Any(e => e.NameScope == "view:" + viewType && e.name == type.Name + " " + n)) n++;
            view.name = type.Name + " " + n;
            if (view.cropBox == null) view.cropBox = new BoundingBoxXYZ { Min = new XYZ(-10, -10, -10), Max = new XYZ(10, 10, 0) };
            view.parameters.Add(new Parameter { name = "Far Clipping", builtIn = BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING, storage = StorageType.Integer, value = 0L });
            view.parameters.Add(new Parameter { name = "Far Clip Offset", builtIn = BuiltInParameter.VIEWER_BOUND_OFFSET_FAR, storage = StorageType.Double, value = -view.cropBox.Min.Z });
            view.parameters.Add(new Parameter { name = "Annotation Crop", builtIn = BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE, storage = StorageType.Integer, value = 0L });
            return document.AddElement(view);
        }
        internal Transform ViewTransform { get { Transform t = Transform.Identity; t.Origin = origin; t.BasisX = rightDirection; t.BasisY = upDirection; t.BasisZ = ViewDirection; return t; } }

        /// <summary>Views that draw model graphics take element overrides; schedules, reports and browsers do not.</summary>
        public bool AreGraphicsOverridesAllowed()
            => viewType != ViewType.Undefined && viewType != ViewType.Schedule && viewType != ViewType.ColumnSchedule && viewType != ViewType.PanelSchedule
               && viewType != ViewType.ProjectBrowser && viewType != ViewType.SystemBrowser && viewType != ViewType.Report && viewType != ViewType.CostReport
               && viewType != ViewType.LoadsReport && viewType != ViewType.PresureLossReport;
        /// <summary>Graphic views that are not templates take temporary hide/isolate.</summary>
        public bool CanUseTemporaryVisibilityModes() => !isTemplate && AreGraphicsOverridesAllowed();
        public ElementId ViewTemplateId { get => new ElementId(viewTemplateId); set { document?.EnsureModifiable(); viewTemplateId = value.Value; } }
        /// <summary>A template controls the categories and filters shown, less those it leaves to its views.</summary>
        public ICollection<ElementId> GetTemplateParameterIds() => isTemplate ? new[] { BuiltInParameter.VIS_GRAPHICS_CATEGORIES, BuiltInParameter.VIS_GRAPHICS_FILTERS, BuiltInParameter.VIS_GRAPHICS_WORKSETS }.Select(p => new ElementId(p)).ToList() : new List<ElementId>();
        public ICollection<ElementId> GetNonControlledTemplateParameterIds() => (nonControlled ?? new List<long>()).Select(i => new ElementId(i)).ToList();
        public bool AreModelCategoriesHidden => modelCategoriesHidden;
        public bool CanCategoryBeHidden(ElementId categoryId) => AreGraphicsOverridesAllowed() && Category.GetCategory(document, categoryId) != null;
        public bool GetCategoryHidden(ElementId categoryId) => hiddenCategories != null && hiddenCategories.Contains(categoryId.Value);
        public ICollection<ElementId> GetFilters() => (filters ?? new List<ViewFilterSetting>()).Select(f => new ElementId(f.filterId)).ToList();
        public bool GetIsFilterEnabled(ElementId filterId) => Filter(filterId).enabled;
        public bool GetFilterVisibility(ElementId filterId) => Filter(filterId).visible;
        private ViewFilterSetting Filter(ElementId filterId)
            => filters?.FirstOrDefault(f => f.filterId == filterId.Value) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is not applied to the view.");
        /// <summary>The stand-in keeps no temporary view properties.</summary>
        public bool IsInTemporaryViewMode(TemporaryViewMode mode) => mode == TemporaryViewMode.TemporaryHideIsolate && IsTemporaryHideIsolateActive();
        public WorksetVisibility GetWorksetVisibility(WorksetId worksetId)
            => worksetVisibility != null && worksetVisibility.TryGetValue(worksetId.IntegerValue, out WorksetVisibility v) ? v : WorksetVisibility.UseGlobalSetting;
        public void SetWorksetVisibility(WorksetId worksetId, WorksetVisibility visible)
        {
            if (document?.GetWorksetTable().GetWorkset(worksetId) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The workset is not in the document.");
            document.EnsureModifiable();
            (worksetVisibility ?? (worksetVisibility = new Dictionary<int, WorksetVisibility>()))[worksetId.IntegerValue] = visible;
        }
        public bool IsTemporaryHideIsolateActive() => isolatedIds != null || isolatedCategories != null;
        public void DisableTemporaryViewMode(TemporaryViewMode mode) { if (mode == TemporaryViewMode.TemporaryHideIsolate) isolatedIds = isolatedCategories = null; }
        public void IsolateElementsTemporary(ICollection<ElementId> elementIds)
        {
            RequireTemporaryModes();
            isolatedIds = elementIds.Select(i => i.Value).ToList();
            isolatedCategories = null;
        }
        public void IsolateCategoriesTemporary(ICollection<ElementId> categoryIds)
        {
            RequireTemporaryModes();
            if (categoryIds.Any(c => !CanCategoryBeHiddenTemporary(c))) throw new Autodesk.Revit.Exceptions.ArgumentException("A category cannot be isolated in this view.");
            isolatedCategories = categoryIds.Select(i => i.Value).ToList();
            isolatedIds = null;
        }
        public bool CanCategoryBeHiddenTemporary(ElementId categoryId) => CanUseTemporaryVisibilityModes() && Category.GetCategory(document, categoryId) != null;
        public bool IsElementVisibleInTemporaryViewMode(TemporaryViewMode mode, ElementId elementId)
        {
            Element e = document?.GetElement(elementId);
            if (e == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
            if (mode != TemporaryViewMode.TemporaryHideIsolate || !IsTemporaryHideIsolateActive()) return true;
            return isolatedIds != null ? isolatedIds.Contains(e.id) : isolatedCategories.Contains((long)e.category);
        }
        private void RequireTemporaryModes()
        {
            if (!CanUseTemporaryVisibilityModes()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view does not support temporary hide/isolate.");
        }

        /// <summary>Hides elements in the view (HiddenIds); an element the view cannot show or hide is refused.</summary>
        public void HideElements(ICollection<ElementId> elementIds)
        {
            document.EnsureModifiable();
            foreach (ElementId id in elementIds)
            {
                Element e = document.GetElement(id);
                if (e == null || !e.CanBeHidden(this)) throw new Autodesk.Revit.Exceptions.ArgumentException("An element cannot be hidden in this view.");
                if (!hidden.Contains(e.id)) hidden.Add(e.id);
            }
        }
        public void UnhideElements(ICollection<ElementId> elementIds)
        {
            document.EnsureModifiable();
            hidden.RemoveAll(id => elementIds.Any(e => e.Value == id));
        }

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

    /// <summary>Stand-in only: a filter applied to a view, on (enabled) and showing its elements (visible) unless set.</summary>
    internal class ViewFilterSetting
    {
        [JsonProperty("FilterId")] internal long filterId;
        [JsonProperty("Enabled")] internal bool enabled = true;
        [JsonProperty("Visible")] internal bool visible = true;
    }

    public enum PlanViewPlane { CutPlane, ViewDepthPlane }

    public class ViewPlan : View
    {
        /// <summary>Each plane's offset from the view's level, in feet.</summary>
        [JsonProperty("ViewRange")] internal Dictionary<PlanViewPlane, double> range = new Dictionary<PlanViewPlane, double>();
        public PlanViewRange GetViewRange() => new PlanViewRange(levelId, range);
        /// <summary>A floor or structural plan of the level, looking down.</summary>
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            Level level = document.GetElement(levelId) as Level;
            if (level == null) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            ViewFamily family = (document.GetElement(viewFamilyTypeId) as ViewFamilyType)?.ViewFamily ?? ViewFamily.Invalid;
            ViewPlan plan = New(document, viewFamilyTypeId, family == ViewFamily.StructuralPlan ? ViewFamily.StructuralPlan : ViewFamily.FloorPlan,
                family == ViewFamily.StructuralPlan ? ViewType.EngineeringPlan : ViewType.FloorPlan, new ViewPlan { levelId = level.id, origin = new XYZ(0, 0, level.Elevation) });
            plan.parameters.Add(new Parameter { name = "Annotation Crop", builtIn = BuiltInParameter.VIEW_PLAN_SHOW_ANNOTATION_CROP, storage = StorageType.Integer, value = 0L });
            document.AddElement(new CropRegion { ownerViewId = plan.id, category = BuiltInCategory.OST_Viewers });
            return plan;
        }
        /// <summary>The level the plan shows (its LevelId).</summary>
        public Level GenLevel => document?.GetElement(LevelId) as Level;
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
        public XYZ EyePosition => eye;
        public XYZ UpDirection => up;
        public XYZ ForwardDirection => forward;
    }

    public class View3D : View
    {
        [JsonProperty("IsPerspective")] internal bool perspective;
        [JsonProperty("IsSectionBoxActive")] internal bool sectionBoxActive;
        [JsonProperty("SectionBox")] internal BoundingBoxXYZ sectionBox;
        [JsonProperty("Orientation")] internal ViewOrientation3D orientation = new ViewOrientation3D(new XYZ(-1, -1, 1), new XYZ(1, 1, 2).Normalize(), new XYZ(1, 1, -1).Normalize());
        /// <summary>A locked view keeps its saved orientation (none saved: its current one).</summary>
        [JsonProperty("IsLocked")] internal bool locked;
        [JsonProperty("SavedOrientation")] internal ViewOrientation3D savedOrientation;

        public bool IsPerspective => perspective;
        public bool IsSectionBoxActive { get => sectionBoxActive; set { document?.EnsureModifiable(); sectionBoxActive = value; } }
        public BoundingBoxXYZ GetSectionBox() => sectionBox;
        public void SetSectionBox(BoundingBoxXYZ box) { document?.EnsureModifiable(); sectionBox = new BoundingBoxXYZ { Min = box.Min, Max = box.Max }; }
        public ViewOrientation3D GetOrientation() => orientation;
        public void SetOrientation(ViewOrientation3D value)
        {
            if (locked) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view is locked.");
            document?.EnsureModifiable(); orientation = value;
        }
        public bool IsLocked => locked;
        public ViewOrientation3D GetSavedOrientation() => savedOrientation ?? orientation;
        public void Unlock() { document?.EnsureModifiable(); locked = false; }
        public void SaveOrientationAndLock() { document?.EnsureModifiable(); savedOrientation = orientation; locked = true; }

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
    public class ViewSection : View
    {
        /// <summary>A section whose axes are the box's transform (X right, Y up, Z towards the viewer) and whose crop is the box.</summary>
        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            Transform t = sectionBox.Transform ?? Transform.Identity;
            return New(document, viewFamilyTypeId, ViewFamily.Section, ViewType.Section, new ViewSection
            {
                origin = t.Origin, rightDirection = t.BasisX, upDirection = t.BasisY, viewDirection = t.BasisZ,
                cropBox = new BoundingBoxXYZ { Min = new XYZ(sectionBox.Min.X, sectionBox.Min.Y, -sectionBox.Max.Z), Max = new XYZ(sectionBox.Max.X, sectionBox.Max.Y, -sectionBox.Min.Z) },
                cropBoxActive = true,
            });
        }
    }
    public class ViewDrafting : View { }

    public class ViewSheet : View
    {
        [JsonProperty("SheetNumber")] internal string sheetNumber = "";
        [JsonProperty("IsPlaceholder")] internal bool isPlaceholder;
        /// <summary>The sheet's extent in sheet feet (an A1 sheet when not given).</summary>
        [JsonProperty("Outline")] internal BoundingBoxUV outline = new BoundingBoxUV(0, 0, 841 / 304.8, 594 / 304.8);
        public ViewSheet() { viewType = ViewType.DrawingSheet; }

        public string SheetNumber
        {
            get => sheetNumber;
            set
            {
                document?.EnsureModifiable();
                if (document != null && document.elements.OfType<ViewSheet>().Any(s => s != this && string.Equals(s.sheetNumber, value, StringComparison.OrdinalIgnoreCase)))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The sheet number is already in use.");
                sheetNumber = value;
            }
        }
        /// <summary>A new sheet, with an instance of the title block type when one is given.</summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            document.EnsureModifiable();
            FamilySymbol titleBlock = titleBlockTypeId == ElementId.InvalidElementId ? null : document.GetElement(titleBlockTypeId) as FamilySymbol;
            if (titleBlockTypeId != ElementId.InvalidElementId && titleBlock == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The title block type is not in the document.");
            int n = document.elements.OfType<ViewSheet>().Count() + 1;
            while (document.elements.OfType<ViewSheet>().Any(s => s.sheetNumber == "S" + n)) n++;
            ViewSheet sheet = document.AddElement(new ViewSheet { name = "Unnamed", sheetNumber = "S" + n, scale = 1, category = BuiltInCategory.OST_Sheets });
            if (titleBlock != null)
            {
                FamilyInstance block = FamilyInstance.Place(document, titleBlock, XYZ.Zero, 0, -1, null, -1);
                block.ownerViewId = sheet.id;
            }
            return sheet;
        }
        public bool IsPlaceholder => isPlaceholder;
        public BoundingBoxUV Outline => outline;
        public ISet<ElementId> GetAllViewports() => new HashSet<ElementId>(document.elements.OfType<Viewport>().Where(v => v.sheetId == id).Select(v => v.Id));
    }

    public enum ViewportRotation { None, Clockwise, Counterclockwise }

    public class Viewport : Element
    {
        [JsonProperty("ViewId")] internal long viewId = -1;
        [JsonProperty("SheetId")] internal long sheetId = -1;
        [JsonProperty("Center")] internal XYZ center = XYZ.Zero;

        internal override bool DependsOn(long other) => base.DependsOn(other) || viewId == other || sheetId == other;

        public ElementId ViewId => new ElementId(viewId);
        public ElementId SheetId => new ElementId(sheetId);
        public XYZ GetBoxCenter() => center;
        public void SetBoxCenter(XYZ point) { document.EnsureModifiable(); center = point; }
        /// <summary>The viewport's box on the sheet: its view's crop on paper, around the centre.</summary>
        public Outline GetBoxOutline()
        {
            BoundingBoxUV paper = (document.GetElement(ViewId) as View)?.Outline ?? new BoundingBoxUV(-0.05, -0.05, 0.05, 0.05);
            double halfU = (paper.Max.U - paper.Min.U) / 2, halfV = (paper.Max.V - paper.Min.V) / 2;
            return new Outline(new XYZ(center.X - halfU, center.Y - halfV, 0), new XYZ(center.X + halfU, center.Y + halfV, 0));
        }
        /// <summary>The document's viewport types.</summary>
        public ICollection<ElementId> GetValidTypes() => document.elements.OfType<ElementType>().Where(t => t.category == BuiltInCategory.OST_Viewports).Select(t => t.Id).ToList();
        [JsonProperty("Rotation")] internal ViewportRotation rotation;
        public ViewportRotation Rotation { get => rotation; set { document.EnsureModifiable(); rotation = value; } }

        /// <summary>
        /// A view goes on a sheet once (a legend on many); sheets, templates and schedules do not go
        /// on as viewports.
        /// </summary>
        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId)
        {
            View view = document.GetElement(viewId) as View;
            return document.GetElement(viewSheetId) is ViewSheet && view != null && !(view is ViewSheet) && !view.isTemplate && view.viewType != ViewType.Schedule
                && (view.viewType == ViewType.Legend || !document.elements.OfType<Viewport>().Any(v => v.viewId == view.id));
        }

        /// <summary>Places the view on the sheet with its box centred on the point.</summary>
        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            document.EnsureModifiable();
            if (!CanAddViewToSheet(document, viewSheetId, viewId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be added to this sheet.");
            return document.AddElement(new Viewport { viewId = viewId.Value, sheetId = viewSheetId.Value, center = point, ownerViewId = viewSheetId.Value, category = BuiltInCategory.OST_Viewports });
        }
    }

    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        internal Reference(ElementId id, XYZ point) { ElementId = id; GlobalPoint = point; }
        /// <summary>A sub-element reference: edge ("LINEAR") or face ("SURFACE") number index of the element.</summary>
        internal Reference(ElementId id, int index, string kind) { ElementId = id; this.index = index; this.kind = kind; }
        internal Reference(ElementId id, XYZ point, int index, string kind) : this(id, index, kind) { GlobalPoint = point; }
        internal readonly int index = -1;
        internal readonly string kind;
        /// <summary>An element of a linked model, seen through the link instance ElementId names.</summary>
        internal Reference(ElementId linkInstanceId, ElementId linkedElementId) { ElementId = linkInstanceId; LinkedElementId = linkedElementId; }
        public ElementId ElementId { get; }
        public ElementId LinkedElementId { get; } = ElementId.InvalidElementId;
        public XYZ GlobalPoint { get; }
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
