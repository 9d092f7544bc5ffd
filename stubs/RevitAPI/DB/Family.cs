// Stand-in for Revit's loadable families in a project: Family (which keeps its family document,
// opened by Document.EditFamily and replaced by Document.LoadFamily), its types (FamilySymbol) and
// their placed instances (FamilyInstance).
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
        public Category FamilyCategory => Category;
        internal override string NameScope => "family";
    }

    public class FamilySymbol : ElementType
    {
        [JsonProperty("FamilyId")] internal long familyId = -1;

        public Family Family => document?.GetElement(new ElementId(familyId)) as Family;
        internal override bool DependsOn(long other) => base.DependsOn(other) || familyId == other;
    }

    public class FamilyInstance : Element
    {
        public FamilySymbol Symbol => document?.GetElement(new ElementId(typeId)) as FamilySymbol;
    }
}
