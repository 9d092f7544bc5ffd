// Stand-in for Revit's loadable families in a project: Family (which keeps its family document,
// opened by Document.EditFamily and replaced by Document.LoadFamily), its types (FamilySymbol) and
// their placed instances (FamilyInstance), which keep whether they have been mirrored. A family is
// named in its category (FamilyCategory, else its own Category). A type without geometry of its own
// shows its family document's: its free-form solids and the instances of families nested in it that
// are not shared; an instance of a shared nested family is placed as an element of its own (a
// subcomponent, moved and deleted with its parent). An instance with solid geometry has the Volume
// Revit computes (HOST_VOLUME_COMPUTED). An instance's centre planes are its references (GetReferences).
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public class Family : Element
    {
        [JsonProperty("IsEditable")] internal bool isEditable = true;
        [JsonProperty("IsInPlace")] internal bool isInPlace;
        [JsonProperty("FamilyDocument")] internal Document familyDocument;

        public bool IsEditable => isEditable;
        public bool IsInPlace => isInPlace;
        [JsonProperty("FamilyCategory")] internal BuiltInCategory familyCategory = BuiltInCategory.INVALID;
        /// <summary>Set in the family's own document (its owner family), to a model category.</summary>
        public Category FamilyCategory
        {
            get => document?.GetCategory(familyCategory != BuiltInCategory.INVALID ? familyCategory : category);
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("FamilyCategory");
                if (document == null || document.OwnerFamily != this) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The category is set in the family document.");
                if (value.CategoryType != CategoryType.Model || value.Parent != null) throw new Autodesk.Revit.Exceptions.ArgumentException("A family takes a model category.");
                document.EnsureModifiable();
                familyCategory = value.BuiltInCategory;
                foreach (Element e in document.elements.OfType<FreeFormElement>()) e.category = familyCategory;
            }
        }
        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(document.elements.OfType<FamilySymbol>().Where(s => s.familyId == id).Select(s => s.Id));
        internal override string NameScope => "family";
        internal bool IsShared => parameters.Any(p => p.builtIn == BuiltInParameter.FAMILY_SHARED && p.AsInteger() == 1);
        [JsonIgnore] internal bool indexed;
        /// <summary>The family document kept with the family, its elements known by id.</summary>
        internal Document Definition
        {
            get
            {
                if (familyDocument != null && !indexed) { familyDocument.Reindex(); indexed = true; }
                return familyDocument;
            }
        }
    }

    public class FamilySymbol : ElementType
    {
        [JsonProperty("FamilyId")] internal long familyId = -1;
        [JsonProperty("IsActive")] internal bool isActive = true;
        /// <summary>A tag type: the tagged element's parameter its label shows (none: the element's name).</summary>
        [JsonProperty("Label")] internal string label;

        public bool IsActive => isActive;
        public void Activate() { document?.EnsureModifiable(); isActive = true; }

        public Family Family => document?.GetElement(new ElementId(familyId)) as Family;
        /// <summary>Its own geometry, else its family document's (free-form solids, instances of nested families that are not shared).</summary>
        public override GeometryElement get_Geometry(Options options)
        {
            GeometryElement own = base.get_Geometry(options);
            Document definition = Family?.Definition;
            if (own != null || definition == null) return own;
            List<GeometryObject> items = new List<GeometryObject>();
            foreach (Element e in definition.elements)
            {
                FamilyInstance nested = e as FamilyInstance;
                if (nested != null) { if (nested.superComponentId < 0 && nested.Symbol?.Family?.IsShared == false && nested.get_Geometry(options) is GeometryElement g) items.AddRange(g); }
                else if (e.geometry != null) items.AddRange(e.geometry);
            }
            return items.Count == 0 ? null : new GeometryElement(items);
        }
        internal override string NameScope => "symbol:" + familyId;
        internal override bool DependsOn(long other) => base.DependsOn(other) || familyId == other;
        internal override void Remap(System.Func<long, long> map) { base.Remap(map); familyId = map(familyId); }
    }

    public enum FamilyInstanceReferenceType { Left, CenterLeftRight, Right, Front, CenterFrontBack, Back, Bottom, CenterElevation, Top, NotAReference, StrongReference, WeakReference }

    /// <summary>An element placed by a transform (a family's instance).</summary>
    public abstract class Instance : Element
    {
        public virtual Transform GetTransform() => Transform.Identity;
    }

    public class FamilyInstance : Instance
    {
        [JsonProperty("Mirrored")] internal bool mirrored;
        [JsonProperty("HostId", DefaultValueHandling = DefaultValueHandling.Ignore), System.ComponentModel.DefaultValue(-1L)] internal long hostId = -1;
        [JsonProperty("SuperComponentId", DefaultValueHandling = DefaultValueHandling.Ignore), System.ComponentModel.DefaultValue(-1L)] internal long superComponentId = -1;
        /// <summary>An MEP family's connectors (see MEPModel).</summary>
        [JsonProperty("Connectors")] internal System.Collections.Generic.List<Connector> connectors;

        public FamilySymbol Symbol => document?.GetElement(new ElementId(typeId)) as FamilySymbol;
        /// <summary>Whether it has been mirrored (an odd number of mirrors).</summary>
        public bool Mirrored => mirrored;
        /// <summary>+Y turned by the location's rotation.</summary>
        public XYZ FacingOrientation => location is LocationPoint p ? new XYZ(-System.Math.Sin(p.Rotation), System.Math.Cos(p.Rotation), 0) : XYZ.BasisY;
        /// <summary>+X turned by the location's rotation, reversed when mirrored.</summary>
        public XYZ HandOrientation => (location is LocationPoint p ? new XYZ(System.Math.Cos(p.Rotation), System.Math.Sin(p.Rotation), 0) : XYZ.BasisX) * (mirrored ? -1 : 1);
        /// <summary>The family's frame in the model: hand, facing and up through the location point.</summary>
        public override Transform GetTransform()
        {
            Transform t = Transform.Identity;
            t.Origin = (location as LocationPoint)?.Point ?? XYZ.Zero; t.BasisX = HandOrientation; t.BasisY = FacingOrientation;
            return t;
        }
        public Element Host => document?.GetElement(new ElementId(hostId));
        public Element SuperComponent => document?.GetElement(new ElementId(superComponentId));
        /// <summary>The instances of shared families nested in its family, placed with it.</summary>
        public ICollection<ElementId> GetSubComponentIds() => document.elements.OfType<FamilyInstance>().Where(i => i.superComponentId == id).Select(i => i.Id).ToList();
        private IEnumerable<FamilyInstance> SubComponents => document?.elements.OfType<FamilyInstance>().Where(i => i.superComponentId == id).ToList() ?? new List<FamilyInstance>();
        /// <summary>
        /// The family's reference planes of a kind: its centre planes (left/right square to its hand
        /// direction, front/back to its facing) through its location; the stand-in's families have no others.
        /// </summary>
        public IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType)
            => referenceType == FamilyInstanceReferenceType.CenterLeftRight || referenceType == FamilyInstanceReferenceType.CenterFrontBack
                ? new List<Reference> { new Reference(Id, (int)referenceType, "INSTANCE") } : new List<Reference>();
        /// <summary>The named reference plane of its family (null when it has none), at the plane's place in the model.</summary>
        public Reference GetReferenceByName(string name)
        {
            ReferencePlane plane = Symbol?.Family?.Definition?.elements.OfType<ReferencePlane>().FirstOrDefault(p => p.name == name);
            return plane == null ? null : new Reference(Id, GetTransform().OfPoint(plane.bubbleEnd));
        }
        /// <summary>A centre plane reference (GetReferences) is a plane through the location.</summary>
        public override GeometryObject GetGeometryObjectFromReference(Reference reference)
        {
            if (reference.kind != "INSTANCE") return base.GetGeometryObjectFromReference(reference);
            Transform t = GetTransform();
            return reference.index == (int)FamilyInstanceReferenceType.CenterLeftRight ? new PlanarFace(t.BasisX, t.Origin)
                : reference.index == (int)FamilyInstanceReferenceType.CenterFrontBack ? new PlanarFace(t.BasisY, t.Origin) : null;
        }
        public MEPModel MEPModel => connectors == null ? null : new MEPModel(this);
        /// <summary>A transform that reflects mirrors the instance once more.</summary>
        internal override void TransformBy(Transform transform)
        {
            base.TransformBy(transform);
            if (transform.Determinant < 0) mirrored = !mirrored;
            foreach (Connector c in connectors ?? new System.Collections.Generic.List<Connector>()) c.TransformBy(transform);
            foreach (FamilyInstance child in SubComponents) child.TransformBy(transform);
        }
        internal override void MoveBy(XYZ delta)
        {
            base.MoveBy(delta);
            foreach (FamilyInstance child in SubComponents) child.MoveBy(delta);
        }
        /// <summary>
        /// The Volume Revit computes for an instance of a model family it knows (in-place, or with its
        /// family document): its solids' volume, no value where it has none.
        /// </summary>
        internal override IEnumerable<Parameter> AllParameters
        {
            get
            {
                Family family = Symbol?.Family;
                if (parameters.Any(p => p.builtIn == BuiltInParameter.HOST_VOLUME_COMPUTED) || family == null || !(family.isInPlace || family.familyDocument != null) || Category?.CategoryType != CategoryType.Model) return parameters;
                double volume = Solids(get_Geometry(new Options())).Sum(s => s.Volume);
                return parameters.Concat(new[] { new Parameter { name = "Volume", builtIn = BuiltInParameter.HOST_VOLUME_COMPUTED, storage = StorageType.Double, value = volume > 0 ? (object)volume : null, readOnly = true, spec = SpecTypeId.Volume.TypeId, Owner = this } });
            }
        }
        internal static IEnumerable<Solid> Solids(GeometryElement geometry)
            => geometry == null ? Enumerable.Empty<Solid>() : geometry.SelectMany(o => o is GeometryInstance i ? Solids(i.GetInstanceGeometry()) : o is Solid s ? new[] { s } : Enumerable.Empty<Solid>());
        /// <summary>Around its solids where it has some, else its place.</summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            List<BoundingBoxXYZ> boxes = Solids(get_Geometry(new Options())).Select(s => s.GetBoundingBox()).ToList();
            if (boxes.Count == 0) return base.get_BoundingBox(view);
            return new BoundingBoxXYZ { Min = new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z)), Max = new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z)) };
        }
        internal override void Remap(System.Func<long, long> map)
        {
            base.Remap(map); hostId = map(hostId); superComponentId = map(superComponentId);
            foreach (Connector c in connectors ?? new System.Collections.Generic.List<Connector>()) c.Remap(map);
        }
        /// <summary>Its own geometry, else its type's placed at its location point, turned by its rotation about Z.</summary>
        public override GeometryElement get_Geometry(Options options)
        {
            GeometryElement own = base.get_Geometry(options), type = Symbol?.get_Geometry(options);
            if (own != null || type == null) return own;
            Transform t = Transform.Identity;
            LocationPoint at = location as LocationPoint;
            if (at != null) { t.Origin = at.point; t.BasisX = new XYZ(System.Math.Cos(at.rotation), System.Math.Sin(at.rotation), 0); t.BasisY = new XYZ(-System.Math.Sin(at.rotation), System.Math.Cos(at.rotation), 0); }
            return new GeometryElement(new[] { new GeometryInstance(type, t, typeId) });
        }
        /// <summary>
        /// Places an instance of the type: its family's instance parameters with the family's values
        /// (or the values given), then, as their own elements, the instances of the shared families
        /// nested in its family document, moved with it. Those families must be in the document.
        /// </summary>
        internal static FamilyInstance Place(Document doc, FamilySymbol symbol, XYZ point, double rotation, long level, IEnumerable<Parameter> values, long superComponent)
        {
            Family family = symbol.Family;
            Document definition = family?.Definition;
            List<Parameter> own = values?.Select(p => { Parameter copy = ModelFile.Clone(p); copy.associatedId = -1; return copy; }).ToList() ?? definition?.elements.OfType<ParameterElement>().Where(p => p.isInstance).Select(p => FamilyValue(p)).ToList() ?? new List<Parameter>();
            FamilyInstance placed = doc.AddElement(new FamilyInstance
            {
                typeId = symbol.id, category = family?.FamilyCategory?.BuiltInCategory ?? symbol.category, levelId = level, superComponentId = superComponent,
                location = new LocationPoint { point = point, rotation = rotation }, parameters = own,
            });
            if (definition == null) return placed;
            Transform frame = Transform.CreateRotationAtPoint(XYZ.BasisZ, rotation, XYZ.Zero);
            frame.Origin = point;
            foreach (FamilyInstance nested in definition.elements.OfType<FamilyInstance>().Where(i => i.superComponentId < 0 && i.Symbol?.Family?.IsShared == true).ToList())
            {
                FamilySymbol type = doc.elements.OfType<FamilySymbol>().FirstOrDefault(s => s.name == nested.Symbol.name && s.Family?.name == nested.Symbol.Family.name)
                    ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The shared nested family " + nested.Symbol.Family.name + " is not loaded.");
                LocationPoint at = nested.location as LocationPoint ?? new LocationPoint();
                Place(doc, type, frame.OfPoint(at.point), rotation + at.rotation, level, nested.parameters, placed.id);
            }
            return placed;
        }
        /// <summary>An element's parameter for a family parameter, with the family's value.</summary>
        internal static Parameter FamilyValue(ParameterElement p) => new Parameter
        {
            name = p.name, guid = (p as SharedParameterElement)?.guid, spec = p.dataType, storage = FamilyManager.StorageOf(p.dataType),
            value = p.value, userModifiable = p.userModifiable,
        };
        /// <summary>A group member goes with its group, a subcomponent with its parent, a hosted instance with its host.</summary>
        internal override bool DependsOn(long other) => base.DependsOn(other) || GroupId.Value == other || superComponentId == other || hostId == other;
    }
}
