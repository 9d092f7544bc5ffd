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
        [JsonProperty("HostId")] internal long hostId = -1;

        public FamilySymbol Symbol => document?.GetElement(new ElementId(typeId)) as FamilySymbol;
        /// <summary>Whether it has been mirrored (an odd number of mirrors).</summary>
        public bool Mirrored => mirrored;
        public Element Host => document?.GetElement(new ElementId(hostId));
        /// <summary>Its placement: turned by its location's rotation about Z, X reversed when mirrored.</summary>
        public Transform GetTransform()
        {
            LocationPoint point = location as LocationPoint;
            Transform t = Transform.CreateRotationAtPoint(XYZ.BasisZ, point?.Rotation ?? 0, XYZ.Zero);
            t.Origin = point?.Point ?? XYZ.Zero;
            if (mirrored) t.BasisX = t.BasisX.Negate();
            return t;
        }
        /// <summary>A group member goes with its group.</summary>
        internal override bool DependsOn(long other) => base.DependsOn(other) || GroupId.Value == other;
    }
}
