// Stand-in for Revit's graphics styles and browser organizations (parameter elements: ParameterElement.cs).
namespace Autodesk.Revit.DB
{
    /// <summary>Draws geometry in its category (a subcategory element's id, or a built-in category's number).</summary>
    public class GraphicsStyle : Element
    {
        [Newtonsoft.Json.JsonProperty("StyleCategoryId")] internal long styleCategoryId = -1;
        public Category GraphicsStyleCategory => Category.GetCategory(document, new ElementId(styleCategoryId));
    }
    public class BrowserOrganization : Element { }
}
