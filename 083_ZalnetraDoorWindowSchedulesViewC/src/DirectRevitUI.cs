/*
 * Defines the JSON data contracts for an opening type identity and a per-view creation choice,
 * along with a small list-item holder. PortableTypeIdentity pairs a display Label with a
 * normalized Key, so identities that differ only in case or surrounding spaces compare equal.
 * PortableViewChoice can be cloned into an independent instance.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.IFC;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.Windows.Forms;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;namespace Zalnetra.DoorWindowSchedules.ViewCreator{[DataContract]public sealed class PortableTypeIdentity
{[DataMember(Name="category",Order=1)]public string Category;[DataMember(Name="family",Order=2)]public string Family;[DataMember(Name="type",Order=3)]public string Type;
    /// <summary>
    /// Each part is normalized before joining, so category " Doors ", family "single" and a null
    /// type give the key "DOORS|SINGLE|".
    /// </summary>
    public string Key{get{return Normalize(Category)+"|"+Normalize(Family)+"|"+Normalize(Type);}}public string Label{get{return Category+" | "+Family+" | "+Type;}}
    /// <summary>
    /// A null value becomes the empty string, so Key never throws on missing parts.
    /// </summary>
    internal static string Normalize(string value){return(value??"").Trim().ToUpperInvariant();}
}
/// <summary>
/// ToString returns Label, so a list or combo box bound to these items shows the label while code
/// reads Key.
/// </summary>
sealed class TypeParameterOption
{internal string Key;internal string Label;public override string ToString(){return Label;}}
[DataContract]public sealed class PortableViewChoice{
/// <summary>
/// EmitDefaultValue=false leaves a null template, name parameter or suffix out of the serialized
/// output. Clone copies every field into a new instance, so editing the copy leaves the source
/// unchanged.
/// </summary>
[DataMember(Name="enabled",Order=1)]public bool Enabled;[DataMember(Name="viewFamily",Order=2)]public string ViewFamily;[DataMember(Name="viewType",Order=3)]public string ViewType;[DataMember(Name="template",Order=4,EmitDefaultValue=false)]public string Template;[DataMember(Name="nameParameter",Order=5,EmitDefaultValue=false)]public string NameParameter;[DataMember(Name="nameSuffix",Order=6,EmitDefaultValue=false)]public string NameSuffix;public PortableViewChoice Clone(){return new PortableViewChoice{Enabled=Enabled,ViewFamily=ViewFamily,ViewType=ViewType,Template=Template,NameParameter=NameParameter,NameSuffix=NameSuffix};}}
}
