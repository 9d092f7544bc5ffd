// Stand-in for Revit's type classes that carry little beyond ElementType here: view family types
// (their family), text note and filled region types (dimension types: Dimension.cs).
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public enum ViewFamily { Invalid, ThreeDimensional, FloorPlan, StructuralPlan, Elevation, Section }

    public class ViewFamilyType : ElementType
    {
        [JsonProperty("ViewFamily")] internal ViewFamily viewFamily;
        public ViewFamily ViewFamily => viewFamily;
    }
    public class TextNoteType : ElementType { }
    public class FilledRegionType : ElementType { }
}
