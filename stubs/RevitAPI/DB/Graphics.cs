// Stand-in for Revit's graphic overrides: Color, OverrideGraphicSettings (kept per element by each
// view, see View.SetElementOverrides).
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public class Color
    {
        [JsonProperty("Red")] private byte red;
        [JsonProperty("Green")] private byte green;
        [JsonProperty("Blue")] private byte blue;
        [JsonConstructor] private Color() { }
        public Color(byte red, byte green, byte blue) { this.red = red; this.green = green; this.blue = blue; }
        public byte Red => red;
        public byte Green => green;
        public byte Blue => blue;
        private bool invalid;
        public static Color InvalidColorValue => new Color { invalid = true };
        public bool IsValid => !invalid;
    }

    public class OverrideGraphicSettings
    {
        [JsonProperty("ProjectionLineColor")] internal Color projectionLineColor;
        [JsonProperty("CutLineColor")] internal Color cutLineColor;
        [JsonProperty("Halftone")] internal bool halftone;
        [JsonProperty("Transparency")] internal int transparency;
        [JsonProperty("SurfaceForegroundPatternId")] internal long surfacePatternId = -1;
        [JsonProperty("SurfaceForegroundPatternColor")] internal Color surfacePatternColor;
        [JsonProperty("SurfaceForegroundPatternVisible")] internal bool surfacePatternVisible = true;
        [JsonProperty("CutForegroundPatternId")] internal long cutPatternId = -1;
        [JsonProperty("CutForegroundPatternColor")] internal Color cutPatternColor;
        [JsonProperty("CutForegroundPatternVisible")] internal bool cutPatternVisible = true;

        public OverrideGraphicSettings() { }
        public OverrideGraphicSettings(OverrideGraphicSettings other) { ModelFile.CopyFields(other, this); }

        /// <summary>No override is an invalid colour, as in Revit.</summary>
        public Color ProjectionLineColor => projectionLineColor ?? Color.InvalidColorValue;
        public bool Halftone => halftone;
        public ElementId SurfaceForegroundPatternId => new ElementId(surfacePatternId);

        public OverrideGraphicSettings SetProjectionLineColor(Color color) { projectionLineColor = color; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { cutLineColor = color; return this; }
        public OverrideGraphicSettings SetHalftone(bool value) { halftone = value; return this; }
        public OverrideGraphicSettings SetSurfaceTransparency(int value)
        {
            if (value < 0 || value > 100) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("Transparency must be between 0 and 100.");
            transparency = value; return this;
        }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { surfacePatternId = id.Value; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { surfacePatternColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool value) { surfacePatternVisible = value; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { cutPatternId = id.Value; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { cutPatternColor = color; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternVisible(bool value) { cutPatternVisible = value; return this; }
    }
}
