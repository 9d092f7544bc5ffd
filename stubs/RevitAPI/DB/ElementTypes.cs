// Stand-in for Revit's type classes that carry nothing beyond ElementType here: view family,
// text note and filled region types (dimension types: Dimension.cs); a view type names its view family.
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public class ViewFamilyType : ElementType
    {
        [JsonProperty("ViewFamily")] internal ViewFamily viewFamily;
        public ViewFamily ViewFamily => viewFamily;
    }
    public class TextNoteType : ElementType { }
    public class FilledRegionType : ElementType { }
}
