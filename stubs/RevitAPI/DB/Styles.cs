// Stand-in for Revit's graphics styles and browser organizations (parameter elements: ParameterElement.cs).
// A graphics style draws the category or subcategory it names (a line style: a subcategory of Lines).
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public enum GraphicsStyleType { Projection, Cut }

    public class GraphicsStyle : Element
    {
        [JsonProperty("StyleCategoryId")] internal long styleCategoryId = -1;
        [JsonProperty("GraphicsStyleType")] internal GraphicsStyleType styleType;
        public GraphicsStyleType GraphicsStyleType => styleType;
        public Category GraphicsStyleCategory => document == null ? null : Category.GetCategory(document, new ElementId(styleCategoryId));
    }
    public class BrowserOrganization : Element { }
}
