// Stand-in for Revit's type classes that carry little beyond ElementType here: view family types
// (their family), text note and filled region types (their fill; dimension types: Dimension.cs).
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
    public class FilledRegionType : ElementType
    {
        [JsonProperty("IsMasking")] internal bool masking;
        [JsonProperty("ForegroundPatternId")] internal long foregroundPatternId = -1;
        [JsonProperty("ForegroundPatternColor")] internal Color foregroundColor = new Color(0, 0, 0);
        [JsonProperty("BackgroundPatternId")] internal long backgroundPatternId = -1;
        public bool IsMasking { get => masking; set { document?.EnsureModifiable(); masking = value; } }
        public ElementId ForegroundPatternId { get => new ElementId(foregroundPatternId); set { document?.EnsureModifiable(); foregroundPatternId = value.Value; } }
        public Color ForegroundPatternColor { get => foregroundColor; set { document?.EnsureModifiable(); foregroundColor = value; } }
        public ElementId BackgroundPatternId { get => new ElementId(backgroundPatternId); set { document?.EnsureModifiable(); backgroundPatternId = value.Value; } }
        internal override void Remap(System.Func<long, long> map) { base.Remap(map); foregroundPatternId = map(foregroundPatternId); backgroundPatternId = map(backgroundPatternId); }
    }
}
