// Stand-in for Revit's Element: what a model file holds for each element (id, unique id, name,
// category, type, owner view, parameters, location, geometry, materials, extensible storage
// entities), attached to its Document.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public class Element : IDisposable
    {
        [JsonProperty("Id")] internal long id;
        [JsonProperty("UniqueId")] internal string uniqueId;
        [JsonProperty("Name")] internal string name = "";
        [JsonProperty("Category")] internal BuiltInCategory category = BuiltInCategory.INVALID;
        [JsonProperty("TypeId")] internal long typeId = -1;
        [JsonProperty("OwnerViewId")] internal long ownerViewId = -1;
        [JsonProperty("Pinned")] internal bool pinned;
        [JsonProperty("Parameters")] internal List<Parameter> parameters = new List<Parameter>();
        [JsonProperty("Location")] internal Location location;
        [JsonProperty("Entities")] internal List<ExtensibleStorage.Entity> entities;
        // Written only when set, so that snapshots of the model stay small.
        [JsonProperty("LevelId", DefaultValueHandling = DefaultValueHandling.Ignore), System.ComponentModel.DefaultValue(-1L)] internal long levelId = -1;
        [JsonProperty("MaterialIds")] internal List<long> materialIds;
        [JsonProperty("PaintMaterialIds")] internal List<long> paintMaterialIds;
        [JsonProperty("CreatedPhaseId", DefaultValueHandling = DefaultValueHandling.Ignore), System.ComponentModel.DefaultValue(-1L)] internal long createdPhaseId = -1;
        [JsonProperty("DemolishedPhaseId", DefaultValueHandling = DefaultValueHandling.Ignore), System.ComponentModel.DefaultValue(-1L)] internal long demolishedPhaseId = -1;
        [JsonProperty("DesignOptionId", DefaultValueHandling = DefaultValueHandling.Ignore), System.ComponentModel.DefaultValue(-1L)] internal long designOptionId = -1;
        /// <summary>What the element monitors through Copy/Monitor: "Link", "Local" or nothing.</summary>
        [JsonProperty("Monitoring")] internal string monitoring;
        [JsonProperty("Geometry")] internal List<GeometryObject> geometry;
        [JsonProperty("WorksetId", DefaultValueHandling = DefaultValueHandling.Ignore)] internal int worksetId;
        /// <summary>Who created, last changed and now owns the element in a workshared model (WorksharingUtils), and how central's copy stands.</summary>
        [JsonProperty("Worksharing")] internal WorksharingTooltipInfo worksharing;
        [JsonProperty("CentralStatus")] internal ModelUpdatesStatus? centralStatus;

        [JsonIgnore] internal Document document;

        public ElementId Id => new ElementId(id);
        public string UniqueId => uniqueId;
        public Document Document => document;
        public bool IsValidObject => document != null && document.Contains(id);
        public virtual string Name
        {
            get => name;
            set { document?.EnsureModifiable(); document?.CheckNameFree(this, value); name = value; }
        }
        public Category Category => document?.GetCategory(category);
        public ElementId OwnerViewId => new ElementId(ownerViewId);
        public bool ViewSpecific => ownerViewId >= 0;
        public bool Pinned { get => pinned; set { document?.EnsureModifiable(); pinned = value; } }
        public Location Location => location;
        /// <summary>The group this element is a member of (invalid when none).</summary>
        public ElementId GroupId => document?.elements.OfType<Group>().FirstOrDefault(g => g.memberIds.Contains(id))?.Id ?? ElementId.InvalidElementId;
        public ParameterSet Parameters => new ParameterSet(AllParameters);
        public IList<Parameter> GetOrderedParameters() => AllParameters.ToList();
        /// <summary>The parameters the element has by this name (a name may repeat).</summary>
        public IList<Parameter> GetParameters(string name) => AllParameters.Where(x => x.Definition.Name == name).ToList();
        /// <summary>Its own parameters and those Revit computes for it (see FamilyInstance).</summary>
        internal virtual IEnumerable<Parameter> AllParameters => parameters;
        public WorksetId WorksetId => new WorksetId(worksetId);
        /// <summary>The stand-in's geometry is the element's own: no other element generates it.</summary>
        public ICollection<ElementId> GetGeneratingElementIds(GeometryObject geometryObject) => new List<ElementId>();
        public ElementId LevelId => new ElementId(levelId);
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => ((returnPaintMaterials ? paintMaterialIds : materialIds) ?? new List<long>()).Select(i => new ElementId(i)).ToList();
        /// <summary>The assembly the element is a member of (invalid when none).</summary>
        public ElementId AssemblyInstanceId => document?.elements.OfType<AssemblyInstance>().FirstOrDefault(a => a.memberIds.Contains(id))?.Id ?? ElementId.InvalidElementId;
        public DesignOption DesignOption => document?.GetElement(new ElementId(designOptionId)) as DesignOption;
        public bool IsMonitoringLinkElement() => monitoring == "Link";
        public bool IsMonitoringLocalElement() => monitoring == "Local";
        /// <summary>Elements with a phase of creation take part in phasing.</summary>
        public bool HasPhases() => createdPhaseId > 0;
        public bool ArePhasesModifiable() => HasPhases();
        public ElementId CreatedPhaseId { get => new ElementId(createdPhaseId); set { SetPhase(value, ref createdPhaseId); } }
        public ElementId DemolishedPhaseId { get => new ElementId(demolishedPhaseId); set { SetPhase(value, ref demolishedPhaseId); } }
        private void SetPhase(ElementId value, ref long field)
        {
            if (!ArePhasesModifiable() || (value.Value > 0 && !(document?.GetElement(value) is Phase))) throw new Autodesk.Revit.Exceptions.ArgumentException("The phase cannot be set.");
            document?.EnsureModifiable();
            field = value.Value;
        }
        /// <summary>The elements that go when this one is deleted (its instances, owned elements...), passing the filter.</summary>
        public IList<ElementId> GetDependentElements(ElementFilter filter)
            => document.elements.Where(e => e.id != id && e.DependsOn(id) && (filter == null || filter.PassesFilter(e))).Select(e => e.Id).ToList();

        public ElementId GetTypeId() => new ElementId(typeId);
        /// <summary>Gives the element another type of the same kind; returns the id it now has.</summary>
        public ElementId ChangeTypeId(ElementId typeId)
        {
            document.EnsureModifiable();
            ElementType type = document.GetElement(typeId) as ElementType, current = document.GetElement(GetTypeId()) as ElementType;
            if (type == null || (current != null && type.GetType() != current.GetType())) throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not valid for this element.");
            this.typeId = type.id;
            return Id;
        }
        public Parameter get_Parameter(BuiltInParameter p) => AllParameters.FirstOrDefault(x => x.builtIn == p);
        public Parameter get_Parameter(Guid guid) => AllParameters.FirstOrDefault(x => x.IsShared && new Guid(x.guid) == guid);
        public Parameter LookupParameter(string name) => AllParameters.FirstOrDefault(x => x.name == name);
        /// <summary>The box of its own geometry, else of its location.</summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view) => GeometryBox(Shape) ?? location?.Bounds();
        /// <summary>The edge or face a sub-element reference names (null: the element has no such geometry).</summary>
        public virtual GeometryObject GetGeometryObjectFromReference(Reference reference) => OwnGeometry(reference);

        /// <summary>Its own geometry (null: none); with references computed, its faces and curve ends are numbered in order.</summary>
        public virtual GeometryElement get_Geometry(Options options)
        {
            List<GeometryObject> geometry = Shape;
            if (geometry == null) return null;
            int faces = 0, curves = 0;
            List<Edge> edges = geometry.OfType<Solid>().SelectMany(s => s.Edges.Cast<Edge>()).ToList();
            foreach (GeometryObject item in geometry)
            {
                Solid solid = item as Solid;
                Curve curve = item as Curve;
                if (solid != null) foreach (Face face in solid.faces) { face.Reference = options.ComputeReferences ? new Reference(Id, faces++, "SURFACE") : null; face.elementEdges = options.ComputeReferences ? edges : null; }
                if (curve != null) { curve.owner = options.ComputeReferences ? this : null; curve.index = curves++; }
            }
            return new GeometryElement(geometry.Where(g => options.IncludeNonVisibleObjects || g.Visibility != Visibility.Invisible));
        }

        /// <summary>The geometry the element has: the model file's (a wall's: its box unless the file gives its own).</summary>
        internal virtual List<GeometryObject> Shape => geometry;

        private static BoundingBoxXYZ GeometryBox(List<GeometryObject> geometry)
        {
            if (geometry == null) return null;
            List<XYZ> points = geometry.OfType<Solid>().SelectMany(s => s.faces).SelectMany(f => f.loops).SelectMany(l => l).Concat(geometry.OfType<Curve>().Where(c => c.IsBound))
                .SelectMany(c => c.Tessellate()).Concat(geometry.OfType<Mesh>().SelectMany(m => m.vertices)).Concat(geometry.OfType<PolyLine>().SelectMany(p => p.points)).ToList();
            return points.Count == 0 ? null : AnnotationGeometry.Box(points);
        }

        /// <summary>A face ("SURFACE") or edge ("LINEAR") numbered across the element's solids, or the curve an end belongs to ("END").</summary>
        internal GeometryObject OwnGeometry(Reference reference)
        {
            List<GeometryObject> geometry = Shape;
            if (geometry == null || reference.index < 0) return null;
            if (reference.kind == "SURFACE") return get_Geometry(new Options { ComputeReferences = true, IncludeNonVisibleObjects = true })?.OfType<Solid>().SelectMany(s => s.faces).ElementAtOrDefault(reference.index);
            if (reference.kind == "LINEAR") return geometry.OfType<Solid>().SelectMany(s => s.Edges.Cast<GeometryObject>()).ElementAtOrDefault(reference.index);
            return reference.kind == "END" ? geometry.OfType<Curve>().ElementAtOrDefault(reference.index / 2) : null;
        }

        /// <summary>Where a reference to this element's geometry lies: a point of the face, the curve's end.</summary>
        internal XYZ PointOf(Reference reference)
        {
            GeometryObject g = OwnGeometry(reference);
            if (g is PlanarFace) return ((PlanarFace)g).Origin;
            return g is Curve ? ((Curve)g).GetEndPoint(reference.index % 2) : null;
        }

        /// <summary>The entity of the schema stored on the element; an invalid one where there is none.</summary>
        public ExtensibleStorage.Entity GetEntity(ExtensibleStorage.Schema schema)
            => entities?.FirstOrDefault(e => e.schemaId == schema.GUID)?.Copy() ?? new ExtensibleStorage.Entity();
        public void SetEntity(ExtensibleStorage.Entity entity)
        {
            if (!entity.IsValid()) throw new Autodesk.Revit.Exceptions.ArgumentException("The entity has no schema.");
            document?.EnsureModifiable();
            if (entities == null) entities = new List<ExtensibleStorage.Entity>();
            entities.RemoveAll(e => e.schemaId == entity.schemaId);
            entities.Add(entity.Copy());
        }

        /// <summary>Hidden in the view by element (View.HideElements).</summary>
        public bool IsHidden(View view) => view.hidden.Contains(id);
        /// <summary>Whether the view shows this element, so that it could be hidden there, or hides it already.</summary>
        public bool CanBeHidden(View view) => category != BuiltInCategory.INVALID && (IsHidden(view) || FilteredElementCollector.IsVisibleIn(this, view));
        public void Dispose() { }

        /// <summary>Name scope in which Revit keeps names unique (null: names may repeat).</summary>
        internal virtual string NameScope => category == BuiltInCategory.OST_VolumeOfInterest ? "scope-box" : null;
        /// <summary>Whether deleting the element with this id deletes this one too.</summary>
        internal virtual bool DependsOn(long other) => typeId == other || ownerViewId == other;
        /// <summary>Moves the element's geometry (ElementTransformUtils); subclasses move what they keep.</summary>
        internal virtual void MoveBy(XYZ delta) { document?.EnsureModifiable(); location?.Move(delta); }
        /// <summary>Moves the element by a rigid transform (ElementTransformUtils rotations and copies).</summary>
        internal virtual void TransformBy(Transform transform) { document?.EnsureModifiable(); location?.TransformBy(transform); }
        /// <summary>Points the element's references to other elements at new ids (copies into another document).</summary>
        internal virtual void Remap(Func<long, long> map)
        {
            typeId = map(typeId); levelId = map(levelId); designOptionId = map(designOptionId);
            createdPhaseId = map(createdPhaseId); demolishedPhaseId = map(demolishedPhaseId);
            materialIds = materialIds?.Select(map).ToList(); paintMaterialIds = paintMaterialIds?.Select(map).ToList();
        }

        internal void Attach(Document doc)
        {
            document = doc;
            foreach (Parameter p in parameters) p.Owner = this;
            if (entities != null) foreach (ExtensibleStorage.Entity e in entities) e.RegisterSchema();
        }
    }

    public class ElementType : Element
    {
        [JsonProperty("FamilyName")] internal string familyName = "";
        public string FamilyName => familyName;
        [JsonProperty("CanBeRenamed")] internal bool canBeRenamed = true;
        public virtual bool CanBeRenamed => canBeRenamed;
        public override string Name
        {
            get => base.Name;
            set { if (!CanBeRenamed) throw new Autodesk.Revit.Exceptions.InvalidOperationException("This type cannot be renamed."); base.Name = value; }
        }
        internal override string NameScope => "type:" + GetType().Name + ":" + category + ":" + familyName;
        /// <summary>A copy of the type (its parameters and values) under a new name.</summary>
        public virtual ElementType Duplicate(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name is empty.");
            document.EnsureModifiable();
            ElementType copy = ModelFile.Clone(this);
            copy.id = 0; copy.uniqueId = null; copy.name = name;
            document.CheckNameFree(copy, name);
            return document.AddElement(copy);
        }
    }

    public class ProjectInfo : Element { }

    public class Category
    {
        internal Category(Document doc, BuiltInCategory id, string name) { this.doc = doc; BuiltInCategory = id; Name = name; }
        private Category(Document doc, SubcategoryElement element, Category parent) : this(doc, BuiltInCategory.INVALID, element.name) { subcategoryId = element.id; this.parent = parent; }
        private readonly Document doc;
        private readonly long subcategoryId;
        private readonly Category parent;
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }
        /// <summary>A subcategory's line graphics (its element's); a category's own are black, weight 1, solid.</summary>
        public Color LineColor { get => Subcategory?.lineColor ?? new Color(0, 0, 0); set { Edited().lineColor = value; } }
        public int? GetLineWeight(GraphicsStyleType graphicsStyleType) => Subcategory?.lineWeight ?? 1;
        public void SetLineWeight(int lineWeight, GraphicsStyleType graphicsStyleType) => Edited().lineWeight = lineWeight;
        private SubcategoryElement Edited()
        {
            if (Subcategory == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Only a subcategory's graphics can be set here.");
            doc.EnsureModifiable();
            return Subcategory;
        }
        public ElementId GetLinePatternId(GraphicsStyleType graphicsStyleType) => new ElementId(Subcategory?.linePatternId ?? -1);
        private SubcategoryElement Subcategory => parent == null ? null : doc.GetElement(new ElementId(subcategoryId)) as SubcategoryElement;
        public ElementId Id => new ElementId(parent != null ? subcategoryId : (long)BuiltInCategory);
        /// <summary>The tag categories (named "...Tags").</summary>
        public bool IsTagCategory => parent == null && BuiltInCategory.ToString().EndsWith("Tags", StringComparison.Ordinal);
        public CategoryType CategoryType => parent != null ? parent.CategoryType : BuiltInCategory == BuiltInCategory.OST_Viewports || BuiltInCategory == BuiltInCategory.OST_Dimensions || BuiltInCategory == BuiltInCategory.OST_TextNotes || IsTagCategory ? CategoryType.Annotation
            : BuiltInCategory == BuiltInCategory.OST_ProjectInformation ? CategoryType.Internal : CategoryType.Model;
        public Category Parent => parent;
        public CategoryNameMap SubCategories => new CategoryNameMap(doc.elements.OfType<SubcategoryElement>().Where(e => (long)e.parent == Id.Value).OrderBy(e => e.id).Select(e => new Category(doc, e, this)));
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType type) => doc.elements.OfType<GraphicsStyle>().FirstOrDefault(s => s.styleCategoryId == Id.Value && s.styleType == type);
        public static Category GetCategory(Document document, ElementId id)
        {
            if (id.Value < 0) return document.GetCategory((BuiltInCategory)id.Value);
            SubcategoryElement element = document.GetElement(id) as SubcategoryElement;
            Category parent = element == null ? null : GetCategory(document, new ElementId((long)element.parent));
            return parent == null ? null : new Category(document, element, parent);
        }
    }
}
