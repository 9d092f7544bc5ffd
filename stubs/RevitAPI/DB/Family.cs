// Stand-in for Revit's families: a Family (named in its category), its types (FamilySymbol) and
// their placed instances (FamilyInstance).
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public class Family : Element
    {
        [JsonProperty("FamilyCategory")] internal BuiltInCategory familyCategory = BuiltInCategory.INVALID;
        public Category FamilyCategory => document?.GetCategory(familyCategory);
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
        public FamilySymbol Symbol => document?.GetElement(GetTypeId()) as FamilySymbol;
    }
}
