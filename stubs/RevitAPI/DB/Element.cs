// Stand-in for Revit's Element: what a model file holds for each element (id, unique id, name,
// category, type, owner view, parameters, location), attached to its Document.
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
        public bool Pinned { get => pinned; set { document?.EnsureModifiable(); pinned = value; } }
        public Location Location => location;
        /// <summary>The group this element is a member of (invalid when none).</summary>
        public ElementId GroupId => document?.elements.OfType<Group>().FirstOrDefault(g => g.memberIds.Contains(id))?.Id ?? ElementId.InvalidElementId;
        public ParameterSet Parameters => new ParameterSet(parameters);

        public ElementId GetTypeId() => new ElementId(typeId);
        public Parameter get_Parameter(BuiltInParameter p) => parameters.FirstOrDefault(x => x.builtIn == p);
        public Parameter get_Parameter(Guid guid) => parameters.FirstOrDefault(x => x.IsShared && new Guid(x.guid) == guid);
        public Parameter LookupParameter(string name) => parameters.FirstOrDefault(x => x.name == name);
        public virtual BoundingBoxXYZ get_BoundingBox(View view) => location != null ? location.Bounds() : geometry != null ? GeometryBox() : null;
        /// <summary>The edge or face a sub-element reference names (null: the element has no such geometry).</summary>
        public virtual GeometryObject GetGeometryObjectFromReference(Reference reference) => OwnGeometry(reference);

        /// <summary>Its own geometry (null: none); with references computed, its faces and curve ends are numbered in order.</summary>
        public virtual GeometryElement get_Geometry(Options options)
        {
            if (geometry == null) return null;
            int faces = 0, curves = 0;
            foreach (GeometryObject item in geometry)
            {
                Solid solid = item as Solid;
                Curve curve = item as Curve;
                if (solid != null) foreach (Face face in solid.faces) face.Reference = options.ComputeReferences ? new Reference(Id, faces++, "SURFACE") : null;
                if (curve != null) { curve.owner = options.ComputeReferences ? this : null; curve.index = curves++; }
            }
            return new GeometryElement(geometry.Where(g => options.IncludeNonVisibleObjects || g.Visibility != Visibility.Invisible));
        }

        private BoundingBoxXYZ GeometryBox()
        {
            List<XYZ> points = geometry.OfType<Solid>().SelectMany(s => s.faces).SelectMany(f => f.loops).SelectMany(l => l).Concat(geometry.OfType<Curve>().Where(c => c.IsBound))
                .SelectMany(c => c.Tessellate()).Concat(geometry.OfType<Mesh>().SelectMany(m => m.vertices)).Concat(geometry.OfType<PolyLine>().SelectMany(p => p.points)).ToList();
            return points.Count == 0 ? null : AnnotationGeometry.Box(points);
        }

        /// <summary>A face of the element's solids ("SURFACE") or the curve an end belongs to ("END").</summary>
        internal GeometryObject OwnGeometry(Reference reference)
        {
            if (geometry == null || reference.index < 0) return null;
            if (reference.kind == "SURFACE") return geometry.OfType<Solid>().SelectMany(s => s.faces).ElementAtOrDefault(reference.index);
            return reference.kind == "END" ? geometry.OfType<Curve>().ElementAtOrDefault(reference.index / 2) : null;
        }

        /// <summary>Where a reference to this element's geometry lies: a point of the face, the curve's end.</summary>
        internal XYZ PointOf(Reference reference)
        {
            GeometryObject g = OwnGeometry(reference);
            if (g is PlanarFace) return ((PlanarFace)g).Origin;
            return g is Curve ? ((Curve)g).GetEndPoint(reference.index % 2) : null;
        }

        public bool IsHidden(View view) => view.hidden.Contains(id);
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
