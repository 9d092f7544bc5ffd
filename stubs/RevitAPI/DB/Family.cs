// Stand-in for Revit's loadable families in a project: Family (which keeps its family document,
// opened by Document.EditFamily and replaced by Document.LoadFamily), its types (FamilySymbol) and
// their placed instances (FamilyInstance), which keep whether they have been mirrored. A family is
// named in its category (FamilyCategory, else its own Category).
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
        public Category FamilyCategory => document?.GetCategory(familyCategory != BuiltInCategory.INVALID ? familyCategory : category);
        internal override string NameScope => "family";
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
        internal override string NameScope => "symbol:" + familyId;
        internal override bool DependsOn(long other) => base.DependsOn(other) || familyId == other;
        internal override void Remap(System.Func<long, long> map) { base.Remap(map); familyId = map(familyId); }
    }

    /// <summary>An element placed by a transform (family instances).</summary>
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
        public MEPModel MEPModel => connectors == null ? null : new MEPModel(this);
        /// <summary>A transform that reflects mirrors the instance once more.</summary>
        internal override void TransformBy(Transform transform)
        {
            base.TransformBy(transform);
            if (transform.Determinant < 0) mirrored = !mirrored;
            foreach (Connector c in connectors ?? new System.Collections.Generic.List<Connector>()) c.TransformBy(transform);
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
            return new GeometryElement(new[] { new GeometryInstance(type, t) });
        }
        /// <summary>A group member goes with its group.</summary>
        internal override bool DependsOn(long other) => base.DependsOn(other) || GroupId.Value == other;
    }
}
