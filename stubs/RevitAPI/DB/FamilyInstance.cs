// Stand-in for Revit's FamilyInstance and FamilySymbol: a placed instance names its type (a
// FamilySymbol) by TypeId and keeps whether it has been mirrored (an odd number of mirrors).
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public class FamilySymbol : ElementType { }

    public class FamilyInstance : Element
    {
        [JsonProperty("Mirrored")] internal bool mirrored;

        public FamilySymbol Symbol => document?.GetElement(GetTypeId()) as FamilySymbol;
        public bool Mirrored => mirrored;
        /// <summary>A group member goes with its group.</summary>
        internal override bool DependsOn(long other) => base.DependsOn(other) || GroupId.Value == other;
    }
}
