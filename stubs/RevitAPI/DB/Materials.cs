// Stand-in for Revit's materials, appearance and physical/thermal assets and color fill schemes:
// named elements.
namespace Autodesk.Revit.DB
{
    public class Material : Element
    {
        [Newtonsoft.Json.JsonProperty("Color")] internal Color color = new Color(127, 127, 127);
        [Newtonsoft.Json.JsonProperty("Transparency")] internal int transparency;
        [Newtonsoft.Json.JsonProperty("Shininess")] internal int shininess;
        [Newtonsoft.Json.JsonProperty("Smoothness")] internal int smoothness = 50;
        [Newtonsoft.Json.JsonProperty("UseRenderAppearanceForShading")] internal bool useRenderAppearance;
        /// <summary>
        /// These values are read-only in this stub, while Revit's Material lets Color,
        /// Transparency, Shininess, Smoothness and UseRenderAppearanceForShading be set.
        /// </summary>
        public Color Color => color;
        public int Transparency => transparency;
        public int Shininess => shininess;
        public int Smoothness => smoothness;
        public bool UseRenderAppearanceForShading => useRenderAppearance;
        internal override string NameScope => "material";
    }

    public class AppearanceAssetElement : Element
    {
        internal override string NameScope => "appearance-asset";
    }

    public class PropertySetElement : Element
    {
        internal override string NameScope => "property-set";
    }

    public class ColorFillScheme : Element { }
}
