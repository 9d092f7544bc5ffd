// Stand-in for Revit's ParameterElement and SharedParameterElement. In a family document each
// family parameter is kept as one of these elements: its definition (name, data type, group, and
// for a shared one its GUID and description), how the family binds it (instance or type,
// reporting) and the family's value for it. FamilyManager shows them as FamilyParameters.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public class ParameterElement : Element
    {
        [JsonProperty("DataType")] internal string dataType = "";
        [JsonProperty("Group")] internal string group = "";
        [JsonProperty("IsInstance")] internal bool isInstance;
        [JsonProperty("IsReporting")] internal bool isReporting;
        [JsonProperty("UserModifiable")] internal bool userModifiable = true;
        [JsonProperty("Visible")] internal bool visible = true;
        [JsonProperty("HideWhenNoValue")] internal bool hideWhenNoValue;
        [JsonProperty("Value")] internal object value;
        /// <summary>In a project: the categories the project parameter is bound to (instance or type, by IsInstance).</summary>
        [JsonProperty("BoundCategories")] internal List<BuiltInCategory> boundCategories;

        internal override string NameScope => "parameter";
        public InternalDefinition GetDefinition() => new InternalDefinition(this);
    }

    public class SharedParameterElement : ParameterElement
    {
        [JsonProperty("Guid")] internal string guid;
        [JsonProperty("Description")] internal string description = "";

        public Guid GuidValue => new Guid(guid);
        public string GetDescription() => description ?? "";

        public static SharedParameterElement Lookup(Document document, Guid guid)
            => document.elements.OfType<SharedParameterElement>().FirstOrDefault(e => e.GuidValue == guid);
    }
}
