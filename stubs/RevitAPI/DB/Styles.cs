// Stand-in for Revit's graphics styles and browser organizations (parameter elements: ParameterElement.cs).
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public enum GraphicsStyleType { Projection, Cut }

    public class GraphicsStyle : Element
    {
        /// <summary>The (sub)category whose graphics the style gives.</summary>
        [JsonProperty("CategoryId")] internal long categoryId = -1;
        public Category GraphicsStyleCategory => document == null ? null : Category.GetCategory(document, new ElementId(categoryId));
    }
    public class BrowserOrganization : Element { }
}
