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
        [JsonProperty("Geometry")] internal List<GeometryObject> geometry;
        [JsonProperty("MaterialIds")] internal List<long> materialIds;
        /// <summary>Extensible storage: each schema's field values, by schema GUID.</summary>
        [JsonProperty("Entities")] internal Dictionary<Guid, Dictionary<string, string>> entities;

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
        public ParameterSet Parameters => new ParameterSet(parameters);

        public ElementId GetTypeId() => new ElementId(typeId);
        public Parameter get_Parameter(BuiltInParameter p) => parameters.FirstOrDefault(x => x.builtIn == p);
        public Parameter get_Parameter(Guid guid) => parameters.FirstOrDefault(x => x.IsShared && new Guid(x.guid) == guid);
        public Parameter LookupParameter(string name) => parameters.FirstOrDefault(x => x.name == name);
        /// <summary>The box of its solids and meshes, else of its location.</summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view)
        {
            List<XYZ> points = (geometry ?? new List<GeometryObject>()).SelectMany(g => (g as Solid)?.Points() ?? (g as Mesh)?.vertices ?? new List<XYZ>()).ToList();
            return points.Count > 0 ? AnnotationGeometry.Box(points) : location?.Bounds();
        }
        public virtual GeometryElement get_Geometry(Options options) => geometry == null ? null : new GeometryElement(geometry);
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => (materialIds ?? new List<long>()).Select(i => new ElementId(i)).ToList();
        /// <summary>The edge or face a sub-element reference names, numbered across the element's solids (null: no such geometry).</summary>
        public virtual GeometryObject GetGeometryObjectFromReference(Reference reference)
        {
            List<Solid> solids = geometry?.OfType<Solid>().ToList() ?? new List<Solid>();
            List<GeometryObject> items = reference.kind == "SURFACE" ? solids.SelectMany(s => s.faces).Cast<GeometryObject>().ToList() : solids.SelectMany(s => s.Edges.Cast<GeometryObject>()).ToList();
            return reference.index >= 0 && reference.index < items.Count ? items[reference.index] : null;
        }

        public Autodesk.Revit.DB.ExtensibleStorage.Entity GetEntity(Autodesk.Revit.DB.ExtensibleStorage.Schema schema)
        {
            Dictionary<string, string> values;
            return entities != null && entities.TryGetValue(schema.GUID, out values) ? new Autodesk.Revit.DB.ExtensibleStorage.Entity(schema, values) : new Autodesk.Revit.DB.ExtensibleStorage.Entity();
        }
        public void SetEntity(Autodesk.Revit.DB.ExtensibleStorage.Entity entity)
        {
            document?.EnsureModifiable();
            (entities = entities ?? new Dictionary<Guid, Dictionary<string, string>>())[entity.Schema.GUID] = new Dictionary<string, string>(entity.values);
        }

        /// <summary>Whether the view shows this element, so that it could be hidden there.</summary>
        public bool CanBeHidden(View view) => category != BuiltInCategory.INVALID && FilteredElementCollector.IsVisibleIn(this, view);
        public void Dispose() { }

        /// <summary>Name scope in which Revit keeps names unique (null: names may repeat).</summary>
        internal virtual string NameScope => category == BuiltInCategory.OST_VolumeOfInterest ? "scope-box" : null;
        /// <summary>Whether deleting the element with this id deletes this one too.</summary>
        internal virtual bool DependsOn(long other) => typeId == other || ownerViewId == other;
        /// <summary>Moves the element's geometry (ElementTransformUtils); subclasses move what they keep.</summary>
        internal virtual void MoveBy(XYZ delta) { document?.EnsureModifiable(); location?.Move(delta); }

        internal void Attach(Document doc)
        {
            document = doc;
            foreach (Parameter p in parameters) p.Owner = this;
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
        public ElementId Id => new ElementId(parent != null ? subcategoryId : (long)BuiltInCategory);
        public CategoryType CategoryType => parent != null ? parent.CategoryType : BuiltInCategory == BuiltInCategory.OST_Viewports || BuiltInCategory == BuiltInCategory.OST_Dimensions || BuiltInCategory == BuiltInCategory.OST_TextNotes ? CategoryType.Annotation : CategoryType.Model;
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
