// Stand-in for the element behind a subcategory of a built-in category (e.g. a line style under
// Lines). Category.GetCategory(document, id) gives the subcategory for its id.
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    /// <summary>Stand-in only: Revit gives this element no public class of its own.</summary>
    public class SubcategoryElement : Element
    {
        [JsonProperty("Parent")] internal BuiltInCategory parent = BuiltInCategory.INVALID;
        [JsonProperty("LineColor")] internal Color lineColor;
        [JsonProperty("LineWeight")] internal int? lineWeight;
        [JsonProperty("LinePatternId")] internal long? linePatternId;
        internal override string NameScope => "subcategory:" + (long)parent;
        internal override bool DependsOn(long other) => base.DependsOn(other) || (long)parent == other;
    }

    public class CategoryNameMap : System.Collections.Generic.IEnumerable<Category>
    {
        private readonly System.Collections.Generic.List<Category> items;
        internal CategoryNameMap(System.Collections.Generic.IEnumerable<Category> items) { this.items = new System.Collections.Generic.List<Category>(items); }
        public System.Collections.Generic.IEnumerator<Category> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
