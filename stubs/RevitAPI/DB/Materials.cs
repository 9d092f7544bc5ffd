// Stand-in for Revit's materials, appearance and physical/thermal assets and color fill schemes:
// named elements.
namespace Autodesk.Revit.DB
{
    public class Material : Element
    {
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
