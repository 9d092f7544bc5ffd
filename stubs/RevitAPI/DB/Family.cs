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

        public Family Family => document?.GetElement(new ElementId(familyId)) as Family;
        internal override string NameScope => "symbol:" + familyId;
        internal override bool DependsOn(long other) => base.DependsOn(other) || familyId == other;
    }

    public class FamilyInstance : Element
    {
        [JsonProperty("Mirrored")] internal bool mirrored;

        public FamilySymbol Symbol => document?.GetElement(new ElementId(typeId)) as FamilySymbol;
        /// <summary>Whether it has been mirrored (an odd number of mirrors).</summary>
        public bool Mirrored => mirrored;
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
