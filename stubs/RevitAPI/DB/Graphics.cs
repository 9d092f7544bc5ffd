// Stand-in for Revit's graphic overrides: Color, OverrideGraphicSettings (kept per element by each
// view, see View.SetElementOverrides): lines, surface and cut patterns, halftone, transparency,
// detail level.
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Reading Red, Green or Blue of InvalidColorValue gives 0 in this stub, where Revit throws
    /// InvalidOperationException for an invalid colour; the channels here are also read-only, while
    /// Revit's Color lets them be set.
    /// </summary>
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

    public class OverrideGraphicSettings : System.IDisposable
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
        [JsonProperty("ProjectionLinePatternId")] internal long projectionLinePatternId = -1;
        [JsonProperty("ProjectionLineWeight")] internal int projectionLineWeight = InvalidPenNumber;
        [JsonProperty("SurfaceBackgroundPatternId")] internal long surfaceBackgroundPatternId = -1;
        [JsonProperty("SurfaceBackgroundPatternColor")] internal Color surfaceBackgroundPatternColor;
        [JsonProperty("SurfaceBackgroundPatternVisible")] internal bool surfaceBackgroundPatternVisible = true;
        [JsonProperty("CutLinePatternId")] internal long cutLinePatternId = -1;
        [JsonProperty("CutLineWeight")] internal int cutLineWeight = InvalidPenNumber;
        [JsonProperty("CutBackgroundPatternId")] internal long cutBackgroundPatternId = -1;
        [JsonProperty("CutBackgroundPatternColor")] internal Color cutBackgroundPatternColor;
        [JsonProperty("CutBackgroundPatternVisible")] internal bool cutBackgroundPatternVisible = true;
        [JsonProperty("DetailLevel")] internal ViewDetailLevel detailLevel = ViewDetailLevel.Undefined;

        /// <summary>A line weight that is not overridden.</summary>
        public const int InvalidPenNumber = -1;

        public OverrideGraphicSettings() { }
        public OverrideGraphicSettings(OverrideGraphicSettings other) { ModelFile.CopyFields(other, this); }
        /// <summary>
        /// Dispose does nothing in this stub, where Revit's releases the unmanaged object behind
        /// the settings.
        /// </summary>
        public void Dispose() { }

        /// <summary>No override is an invalid colour, as in Revit.</summary>
        public Color ProjectionLineColor => projectionLineColor ?? Color.InvalidColorValue;
        public bool Halftone => halftone;
        public ElementId SurfaceForegroundPatternId => new ElementId(surfacePatternId);
        public Color SurfaceForegroundPatternColor => surfacePatternColor ?? Color.InvalidColorValue;
        public bool IsSurfaceForegroundPatternVisible => surfacePatternVisible;
        public ElementId SurfaceBackgroundPatternId => new ElementId(surfaceBackgroundPatternId);
        public Color SurfaceBackgroundPatternColor => surfaceBackgroundPatternColor ?? Color.InvalidColorValue;
        public bool IsSurfaceBackgroundPatternVisible => surfaceBackgroundPatternVisible;
        public int Transparency => transparency;
        public ElementId ProjectionLinePatternId => new ElementId(projectionLinePatternId);
        public int ProjectionLineWeight => projectionLineWeight;
        public ElementId CutLinePatternId => new ElementId(cutLinePatternId);
        public Color CutLineColor => cutLineColor ?? Color.InvalidColorValue;
        public int CutLineWeight => cutLineWeight;
        public ElementId CutForegroundPatternId => new ElementId(cutPatternId);
        public Color CutForegroundPatternColor => cutPatternColor ?? Color.InvalidColorValue;
        public bool IsCutForegroundPatternVisible => cutPatternVisible;
        public ElementId CutBackgroundPatternId => new ElementId(cutBackgroundPatternId);
        public Color CutBackgroundPatternColor => cutBackgroundPatternColor ?? Color.InvalidColorValue;
        public bool IsCutBackgroundPatternVisible => cutBackgroundPatternVisible;
        public ViewDetailLevel DetailLevel => detailLevel;

        /// <summary>
        /// Each colour setter here stores a null colour, which the getters then read back as
        /// InvalidColorValue; Revit throws ArgumentNullException for a null colour instead.
        /// </summary>
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { projectionLineColor = color; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { cutLineColor = color; return this; }
        public OverrideGraphicSettings SetHalftone(bool value) { halftone = value; return this; }
        public OverrideGraphicSettings SetSurfaceTransparency(int value)
        {
            if (value < 0 || value > 100) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("Transparency must be between 0 and 100.");
            transparency = value; return this;
        }
        /// <summary>
        /// Each pattern id setter here takes any id, where Revit accepts only an invalid id or the
        /// id of a fill pattern element (a line pattern element for the line pattern setters) and
        /// throws ArgumentException otherwise.
        /// </summary>
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { surfacePatternId = id.Value; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { surfacePatternColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool value) { surfacePatternVisible = value; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { cutPatternId = id.Value; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { cutPatternColor = color; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternVisible(bool value) { cutPatternVisible = value; return this; }
        public OverrideGraphicSettings SetSurfaceBackgroundPatternId(ElementId id) { surfaceBackgroundPatternId = id.Value; return this; }
        public OverrideGraphicSettings SetSurfaceBackgroundPatternColor(Color color) { surfaceBackgroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceBackgroundPatternVisible(bool value) { surfaceBackgroundPatternVisible = value; return this; }
        public OverrideGraphicSettings SetCutBackgroundPatternId(ElementId id) { cutBackgroundPatternId = id.Value; return this; }
        public OverrideGraphicSettings SetCutBackgroundPatternColor(Color color) { cutBackgroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetCutBackgroundPatternVisible(bool value) { cutBackgroundPatternVisible = value; return this; }
        public OverrideGraphicSettings SetProjectionLinePatternId(ElementId id) { projectionLinePatternId = id.Value; return this; }
        public OverrideGraphicSettings SetCutLinePatternId(ElementId id) { cutLinePatternId = id.Value; return this; }
        public OverrideGraphicSettings SetProjectionLineWeight(int weight) => SetWeight(weight, ref projectionLineWeight);
        public OverrideGraphicSettings SetCutLineWeight(int weight) => SetWeight(weight, ref cutLineWeight);
        public OverrideGraphicSettings SetDetailLevel(ViewDetailLevel level) { detailLevel = level; return this; }

        /// <summary>Pens run from 1 to 16; InvalidPenNumber clears the override.</summary>
        private OverrideGraphicSettings SetWeight(int weight, ref int field)
        {
            if (weight != InvalidPenNumber && (weight < 1 || weight > 16)) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("A line weight is a pen number from 1 to 16.");
            field = weight; return this;
        }
    }
}
